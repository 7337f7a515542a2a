/*
 * Names installer failures and conditions as bit flags, so several can be combined into one value.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Management;

namespace BrilaLix.Installer
{
    /// <summary>
    /// Each member below has its own bit, so FAILED_TO_CHECK_RAM | FAILED_TO_CHECK_DISK_SPACE gives
    /// 2 | 4 = 6.
    /// </summary>
    [Flags()]
    public enum InstallerComments
    {
        /// <summary>
        /// Zero means no flag is set, and HasFlag(NONE) returns true for any value.
        /// </summary>
        NONE = 0,
        FAILED_TO_GET_OS_INFO = 1 << 0,
        FAILED_TO_CHECK_RAM = 1 << 1,
        FAILED_TO_CHECK_DISK_SPACE = 1 << 2,
        FAILED_TO_REGISTER_COM = 1 << 3,
        FAILED_TO_CREATE_HARDLINK = 1 << 4,
        FAILED_TO_RESTORE_CLIENT_DATA = 1 << 5,
        FAILED_TO_RESTORE_APP_JSON = 1 << 6,
        FAILED_TO_RESTORE_GADGET_DATA = 1 << 7,
        FAILED_TO_CREATE_SHORTCUTS = 1 << 8,
        FAILED_TO_DELETE_OLD_DATA = 1 << 9,
        FAILED_TO_DELETE_OLD_SERVICE = 1 << 10,
        FAILED_TO_DELETE_NEW_DATA = 1 << 11,
        FAILED_TO_DELETE_NEW_SERVICE = 1 << 12,
        FAILED_TO_DELETE_NEW_REGISTRY = 1 << 13,
        INSTALLATION_WAS_CORRUPT = 1 << 14,
        FAILED_TO_RESTORE_HELPER_DATA = 1 << 15,
        GL_CHECK_FAILED = 1 << 16,
        /// <summary>
        /// The highest bit used is 17, well within the default int underlying type.
        /// </summary>
        NO_SUPPORT_FOR_AGA = 1 << 17
    }
}
