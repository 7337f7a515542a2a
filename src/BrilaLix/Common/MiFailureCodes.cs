/*
 * Failure codes whose default value, 0, is None.
 */
namespace BrilaLix.Common
{
    public enum MiFailureCodes
    {
        None,
        UnsupportedGPU
    }
}
