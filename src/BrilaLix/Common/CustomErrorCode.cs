namespace BrilaLix.Common
{
    /// <summary>
    /// Exit codes of the installer that are not install steps.
    /// </summary>
    public enum CustomErrorCode
    {
        AlreadyRunning = -201,
        OS_AND_INSTALLER_ARCHITECTURE_INCOMPATIBLE = -202,
        PFDirHasSpace = -203,
        PDDirHasSpace = -204,
        UnhandledException = -205,
        UpgradeNotSupported = -206,
        VersionAlreadyInstalled = -207
    }
}
