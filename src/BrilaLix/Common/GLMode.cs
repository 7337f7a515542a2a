namespace BrilaLix.Common
{
    /// <summary>
    /// Graphics mode of a guest; NATIVE and AGA are two names of the same mode.
    /// </summary>
    public enum GLMode
    {
        HYBRID = 0,
        NATIVE = 1,
        AGA = 1,
        COMPATIBILITY = 2
    }
}
