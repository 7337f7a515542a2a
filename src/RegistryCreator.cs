/*
 * Writes the installer's settings through the RegistryManager singleton and registers Windows
 * Error Reporting local dump settings. CreateBrilaLixRegistry derives the log, data and install
 * paths from InstallerProperties and fills InstallerProperties.VmList through GetInstalledVmList.
 * It then assigns the settings and calls CreateWerRegistry. Any exception in these steps,
 * including one from the VM list lookup, is logged and reported as -1. On an upgrade the VM list
 * comes from the old VmList registry value; otherwise it comes from DefaultVmName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

using BrilaLix.Common;

namespace BrilaLix.Installer
{
    public class RegistryCreator
    {
        #region Registry-Functions
        private const int CSIDL_COMMON_DOCUMENTS = 46;
        private const int CSIDL_COMMON_PICTURES = 54;

        /// <summary>
        /// Generated once per process when the class is initialised, so repeated calls to
        /// CreateBrilaLixRegistry store the same token.
        /// </summary>
        internal static string apiToken = Guid.NewGuid().ToString();

        #region WER
        private static void CreateWerRegistry()
        {
            const string keyPath = "SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting\\LocalDumps";

            // The parent LocalDumps key is opened and closed first; the per-executable subkeys
            // below hold DumpFolder and DumpCount, and a count of 1 keeps a single dump per
            // program.
            RegistryUtils.InitKey(keyPath).Close();
            var dumpDir = Path.Combine(InstallerProperties.PDDir, "Dumps");

            using (var playerKey = RegistryUtils.InitKey(keyPath + "\\HD-Player.exe"))
            {
                playerKey.SetValue("DumpFolder", Path.Combine(dumpDir, "HD-Player"));
                playerKey.SetValue("DumpCount", 1);
            }

            using (var managerKey = RegistryUtils.InitKey(keyPath + "\\HD-MultiInstanceManager.exe"))
            {
                managerKey.SetValue("DumpFolder", Path.Combine(dumpDir, "HD-MultiInstanceManager"));
                managerKey.SetValue("DumpCount", 1);
            }

            using (var key = RegistryUtils.InitKey(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\RuntimeExceptionHelperModules"))
            {
                // The value name is the handler DLL's full path under the install directory, and
                // its data is 0.
                key.SetValue(Path.Combine(InstallerProperties.PFDir, "HD-WerHandler.dll"), 0);
            }
        } // End CreateWerRegistry;
        #endregion;

        public static int CreateBrilaLixRegistry()
        {
            Logger.Info("Creating BrilaLix registry");
            try
            {
                var productDir = InstallerProperties.PDDir;
                var dataDir = Path.Combine(productDir, "Engine");
                var logDir = Path.Combine(productDir, "Logs");
                var installDir = InstallerProperties.PFDir;
                var userKey = InstallerProperties.GUID;

                InstallerProperties.VmList = GetInstalledVmList();

                RegistryManager.ClearRegistryManagerInstance();
                // Log, data and install paths get a trailing backslash, e.g. a PDDir of C:\Data
                // gives LogDir C:\Data\Logs\, while UserDefinedDir keeps the bare PDDir.
                RegistryManager.Instance.LogDir = logDir + "\\";
                RegistryManager.Instance.DataDir = dataDir + "\\";
                RegistryManager.Instance.InstallDir = installDir + "\\";
                RegistryManager.Instance.UserDefinedDir = productDir;
                RegistryManager.Instance.UserGuid = userKey;
                RegistryManager.Instance.IsUpgrade = InstallerProperties.IsUpgrade;
                RegistryManager.Instance.Version = "5.22.166.1003";
                RegistryManager.Instance.ApiToken = apiToken;
                CreateWerRegistry();
            }
            catch (Exception e)
            {
                Logger.Error("Failed to create registry. Err: " + e);
                return -1;
            }
            return 0;
        } // End CreateBrilaLixRegistry;

        private static List<string> GetInstalledVmList()
        {
            if (InstallerProperties.IsUpgrade)
            {
                const string imageName = "Nougat32";
                var hostConfigKeyPath = Path.Combine(InstallerProperties.RegistryBasePath, "Config");

                // Get VM list from BrilaLix Config

                GetVmListFromPreImageBuild(hostConfigKeyPath, imageName);
            }
            else
            {
                // A fresh install has no earlier VM list, so only the default VM name is added.
                InstallerProperties.UpgradableVms.AddIfNotContain(InstallerProperties.DefaultVmName);
            }
            var vmList = InstallerProperties.UpgradableVms.ToList();

            return vmList;
        } // End GetInstalledVmList;

        private static void GetVmListFromPreImageBuild(string hostConfigKeyPath, string imageName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(hostConfigKeyPath))
            {
                if (key != null)
                {
                    // If the Config key is missing, nothing is added; if the VmList value is
                    // missing, the one-entry default array is used. A value that is not a string
                    // array throws, which CreateBrilaLixRegistry turns into -1.
                    var vmList = (string[])key.GetValue("VmList", new[] { imageName });

                    for (var i = 0; i < vmList.Length; i++)
                    {
                        // Old names are mapped to the image name, e.g. Android_1 becomes
                        // Nougat32_1.
                        vmList[i] = vmList[i].Replace("Android", imageName);
                        InstallerProperties.UpgradableVms.AddIfNotContain(vmList[i]);
                    }
                }
            }

        } // End GetVmListFromPreImageBuild;

        #endregion;
    } // End public Class RegistryCreator;

}
