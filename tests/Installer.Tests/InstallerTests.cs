/*
 * Checks how InstallerOpt.Parse handles options and errors, and which names
 * InstallerUtils.ConvertIntToEnumString gives to error codes.
 */
using BrilaLix.Common;
using BrilaLix.Installer;
using System;
using Xunit;

namespace Installer.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void ParseSetsOptionsByFieldName()
        {
            var opt = new InstallerOpt();
            // Options match field names without the dash: a bare flag sets true, and a value is
            // converted to the field's type, as "1" becomes an int.
            opt.Parse(new[] { "-s", "-pf", "D:\\Apps", "-defaultImageName", "Rvc64", "-isSSE4Available", "1", "-skipShortcuts" });

            Assert.True(opt.s);
            Assert.Equal("D:\\Apps", opt.pf);
            Assert.Equal("Rvc64", opt.defaultImageName);
            // imageToLaunch follows defaultImageName, while appToLaunch keeps its default.
            Assert.Equal("Rvc64", opt.imageToLaunch);
            Assert.Equal(1, opt.isSSE4Available);
            Assert.True(opt.skipShortcuts);
            Assert.Equal("bs5", opt.appToLaunch);
        }

        [Fact]
        public void ParseThrowsOnAMalformedArgumentKeepingTheOptionsBeforeIt()
        {
            var opt = new InstallerOpt();
            // "yes" cannot become an int, so pd, which comes before it, is kept, and -s, which
            // comes after it, is never reached.
            Assert.Throws<FormatException>(() => opt.Parse(new[] { "-pd", "D:\\Data", "-isSSE4Available", "yes", "-s" }));
            Assert.Equal("D:\\Data", opt.pd);
            Assert.False(opt.s);
            Assert.Equal("Pie64", opt.imageToLaunch);

            // An unknown option and an option missing its value both throw ArgumentException.
            Assert.Throws<ArgumentException>(() => new InstallerOpt().Parse(new[] { "-noSuchOption" }));
            Assert.Throws<ArgumentException>(() => new InstallerOpt().Parse(new[] { "-pf" }));
        }

        [Fact]
        public void ConvertIntToEnumStringNamesEveryErrorEnumAndKeepsOtherCodes()
        {
            Assert.Equal("HWGPUNotSupported", InstallerUtils.ConvertIntToEnumString((int)MiErrorCodes.HWGPUNotSupported));
            Assert.Equal("UnhandledException", InstallerUtils.ConvertIntToEnumString((int)CustomErrorCode.UnhandledException));
            Assert.Equal("INSTALL_OLD_CORRUPT_FILES", InstallerUtils.ConvertIntToEnumString((int)InstallerErrors.INSTALL_OLD_CORRUPT_FILES));
            // A code that no enum names comes back as its number.
            Assert.Equal("-61", InstallerUtils.ConvertIntToEnumString(-61));
        }
    }
}
