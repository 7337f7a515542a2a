/*
 * Reports facts about the running Windows system. The computer name, service pack and architecture
 * come from WMI, and the bitness and version checks come from Environment.
 */
using System;
using System.Linq;
using System.Management;

namespace BrilaLix.Common
{
    public static class SystemUtils
    {
        /// <summary>
        /// Reads the computer name, service pack and architecture of the OS through WMI; false
        /// when WMI cannot tell.
        /// </summary>
        public static bool GetOSInfo(out string csName, out string servicePack, out string arch)
        {
            // These are set first, so every out value is "" when the query fails.
            csName = servicePack = arch = "";
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT CSName, CSDVersion, OSArchitecture FROM Win32_OperatingSystem"))
                {
                    // First throws when WMI returns no row, and the catch turns that into false.
                    // CSDVersion is null when no service pack is installed, which is why "?? """
                    // is applied.
                    ManagementBaseObject os = searcher.Get().Cast<ManagementBaseObject>().First();
                    csName = (string)os["CSName"] ?? "";
                    servicePack = (string)os["CSDVersion"] ?? "";
                    arch = (string)os["OSArchitecture"] ?? "";
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not read OS info: " + ex.Message);
                return false;
            }
        }

        public static bool IsOs64Bit() => Environment.Is64BitOperatingSystem;

        public static bool IsOSWin7() => Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1;

        /// <summary>
        /// A major version of 5 matches every minor version, not only XP's.
        /// </summary>
        public static bool IsOSWinXP() => Environment.OSVersion.Version.Major == 5;
    }
}
