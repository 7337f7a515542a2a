using System;

namespace BrilaLix.Common
{
    /// <summary>
    /// Android ABIs a guest can run, one bit each; ToString lists the names joined by commas.
    /// </summary>
    [Flags]
    public enum AbiValues
    {
        X86 = 1,
        ARMEABI_V7A = 2,
        X86_64 = 4,
        ARM64_V8A = 8
    }
}
