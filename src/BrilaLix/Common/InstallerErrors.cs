/*
 * Negative installer codes, which ConvertIntToEnumString turns into their member names.
 */
namespace BrilaLix.Common
{
    public enum InstallerErrors
    {
        INSTALL_OLD_CORRUPT_FILES = -301,
        KEEP_EXISTING_AND_QUIT = -302
    }
}
