using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace BrilaLix.Common
{
    public static class Utils
    {
        /// <summary>
        /// Copies the folder's files and subfolders into dest, creating what is missing; a
        /// missing source throws.
        /// </summary>
        public static void CopyRecursive(string srcDir, string destDir, bool overwrite)
        {
            Directory.CreateDirectory(destDir);
            foreach (string file in Directory.GetFiles(srcDir))
            {
                File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), overwrite);
            }
            foreach (string dir in Directory.GetDirectories(srcDir))
            {
                CopyRecursive(dir, Path.Combine(destDir, Path.GetFileName(dir)), overwrite);
            }
        }

        /// <summary>
        /// Deletes the folder and all below it; a missing folder is no error.
        /// </summary>
        public static void DeleteDirectory(string dir, bool throwError = true)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Logger.Info("Deleting {0}", dir);
                    Directory.Delete(dir, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not delete {0}: {1}", dir, ex.Message);
                if (throwError)
                {
                    throw;
                }
            }
        }

        public static void DeleteDirectory(List<string> dirs, bool throwError)
        {
            foreach (string dir in dirs)
            {
                DeleteDirectory(dir, throwError);
            }
        }

        /// <summary>
        /// Ends the product's running processes (player, multi-instance manager, app), all but
        /// exceptProcess, or the player alone when playerOnly.
        /// </summary>
        public static void KillBrilaLixProcesses(bool waitForExit, string exceptProcess, bool playerOnly)
        {
            string[] names = playerOnly ? new[] { "HD-Player" } : new[] { "HD-Player", "HD-MultiInstanceManager", "Brilalix" };
            foreach (string name in names.Where(n => !string.Equals(n, exceptProcess, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (Process proc in Process.GetProcessesByName(name))
                {
                    try
                    {
                        Logger.Info("Killing {0} ({1})", name, proc.Id);
                        proc.Kill();
                        if (waitForExit)
                        {
                            proc.WaitForExit();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("Could not kill {0}: {1}", name, ex.Message);
                    }
                }
            }
        }

        public static string GetCountry()
        {
            return RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }

        public static string GetCurrentLocale()
        {
            return CultureInfo.CurrentCulture.Name;
        }

        /// <summary>
        /// Runs the CPU probe; exit code 1 means SSSE3 is there.
        /// </summary>
        public static bool CheckSsse3Info(string checkCpuPath)
        {
            return RunCommand.RunCmd(checkCpuPath, "--cmd checkSSSE3").ExitCode == 1;
        }

        public static int GetVideoControllersNum()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
            {
                return searcher.Get().Count;
            }
        }

        /// <summary>
        /// RAM in MB for a guest: the recommended size grows with the machine's RAM, otherwise
        /// the 1024 MB minimum; a 32-bit guest gets at most 3072 MB.
        /// </summary>
        public static int GetAndroidVMMemory(bool recommended, string vmName)
        {
            long totalMB = (long)(Profile.TotalPhysicalMemory / (1024 * 1024));
            int ram = !recommended ? 1024 : totalMB >= 8192 ? 4096 : totalMB >= 4096 ? 2048 : 1024;
            ImageTraits traits = ImageTraits.Get(vmName);
            return traits != null && !traits.Is64Bit ? Math.Min(ram, 3072) : ram;
        }

        /// <summary>
        /// The largest 16:9 guest resolution that fits in three quarters of the primary screen's
        /// width, at least 960 x 540.
        /// </summary>
        public static void GetDefaultGuestResolution(out int width, out int height)
        {
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            width = new[] { 1920, 1600, 1280 }.FirstOrDefault(w => w <= screenWidth * 0.75);
            if (width == 0)
            {
                width = 960;
            }
            height = width * 9 / 16;
        }

        public static string GetUserAgent(string oem, string guid)
        {
            return string.Format("BrilaLix/{0} (Windows NT {1}.{2}; {3}) oem/{4} guid/{5}", "5.22.166.1003",
                Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor,
                Environment.Is64BitOperatingSystem ? "x64" : "x86", oem, guid);
        }

        /// <summary>
        /// Asks the cloud, in one POST of the given values, for the device codes, DNS servers,
        /// ABIs and allocator of a new guest. When that fails, the two country codes come from
        /// the locale and the rest stay empty; isFromCloud tells which happened.
        /// </summary>
        public static void GetCodesAndCountryInfo(out string countryCode, out string simCountryCode,
            out string carrierCode, out string simMcc, out string simMnc, out bool isFromCloud, out string dns1,
            out string dns2, out string abiData, out string cpuSocket, string locale, string email, string androidId,
            string campaignHash, string guid, string vmName, string cloudHost, string campaignName,
            string exitUtmCampaign)
        {
            var data = new Dictionary<string, string>
            {
                { "locale", locale },
                { "email", email },
                { "android_id", androidId },
                { "campaign_hash", campaignHash },
                { "guid", guid },
                { "vmname", vmName },
                { "campaign_name", campaignName },
                { "exit_utm_campaign", exitUtmCampaign }
            };
            JObject reply = null;
            try
            {
                reply = JObject.Parse(HTTP.PostWrapper(url: cloudHost + "/app_player/get_codes_and_country_info",
                    encData: data, loadProxySettings: true, retry: 1, defaultRetryInterval: 0, timeOut: 5000, nvHeaders: null));
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not get country info from the cloud: " + ex.Message);
            }
            isFromCloud = reply != null;
            string fromLocale = (locale ?? "").Contains("-") ? locale.Substring(locale.LastIndexOf('-') + 1).ToUpperInvariant() : "";
            string Read(string name, string fallback) => (string)reply?[name] ?? fallback;
            countryCode = Read("country_code", fromLocale);
            simCountryCode = Read("sim_country_code", fromLocale);
            carrierCode = Read("carrier_code", "");
            simMcc = Read("sim_mcc", "");
            simMnc = Read("sim_mnc", "");
            dns1 = Read("dns1", "");
            dns2 = Read("dns2", "");
            abiData = Read("abi_data", "");
            cpuSocket = Read("cpu_socket", "");
        }
    }
}
