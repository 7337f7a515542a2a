/*
 * Hypervisor kinds; HYPERV, the only member, is also the default value.
 */
namespace BrilaLix.Common
{
    public enum Hypervisors
    {
        HYPERV
    }
}
