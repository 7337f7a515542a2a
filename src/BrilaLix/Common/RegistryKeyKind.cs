/*
 * Two registry hive names; the default value is HKEY_LOCAL_MACHINE.
 */
namespace BrilaLix.Common
{
    public enum RegistryKeyKind
    {
        HKEY_LOCAL_MACHINE,
        HKEY_CURRENT_USER
    }
}
