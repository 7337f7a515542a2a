namespace BrilaLix.Common
{
    /// <summary>
    /// Results of the pre-install checks and of a rollback. Error codes of all enums are distinct,
    /// and none equals an install step code (-14, -41, -44, -46, -61, -63).
    /// </summary>
    public enum MiErrorCodes
    {
        None = 0,
        GenericCompatibilityIssue = -101,
        NotEnoughRamAvailable = -102,
        NotEnoughSpaceAvailable = -103,
        HWGPUNotSupported = -104,
        OnlyAGASupportedByGPU = -105,
        UnsupportedCpu32 = -106,
        RollbackFresh = -107,
        RollbackPD = -108,
        RollbackPF = -109
    }
}
