using System;
using System.Linq;
using System.Management;

namespace BrilaLix.Common
{
    /// <summary>
    /// The machine as statistics and guest settings describe it.
    /// </summary>
    public static class Profile
    {
        /// <summary>
        /// Physical memory in bytes, read through WMI.
        /// </summary>
        public static ulong TotalPhysicalMemory
        {
            get
            {
                using (var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                {
                    return (ulong)searcher.Get().Cast<ManagementBaseObject>().First()["TotalPhysicalMemory"];
                }
            }
        }

        /// <summary>
        /// Physical memory in MB, as text.
        /// </summary>
        public static string Ram => (TotalPhysicalMemory / (1024 * 1024)).ToString();

        public static int NumberOfLogicalProcessors => Environment.ProcessorCount;

        public static string Os => Environment.OSVersion.VersionString;
    }
}
