/*
 * Architecture names as strings: AMD64 in upper case, x86 in lower case.
 */
namespace BrilaLix.Common
{
    public static class InstallerArchitectures
    {
        public const string AMD64 = "AMD64";
        public const string X86 = "x86";
    }
}
