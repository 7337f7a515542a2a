/*
 * Detects a damaged earlier install and clears leftovers of it before installing. CleanRemnants
 * runs the steps in a fixed order: corruption check, then optional log upload, then killing
 * processes, removing the driver, deleting folders and deleting registry keys. The check may show
 * a blocking dialog, and the user's choice either exits the app or flips the shared static state.
 * That state is sIsCorrupt plus InstallerProperties.IsUpgrade, which is reset to false. Every
 * later step reads that state, so a corrupt upgrade is cleaned like a fresh install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BrilaLix.Common;
using Microsoft.Win32;

namespace BrilaLix.Installer
{
    class Cleaner
    {
        /// <summary>
        /// When true, the corruption check rethrows after prompting, and the delete helpers receive
        /// it as their error flag; it starts false.
        /// </summary>
        static bool sThrowError = false;
        /// <summary>
        /// Set only by ContinueCleaningHandler and returned by CleanRemnants; it also switches on
        /// process killing and driver removal during upgrades.
        /// </summary>
        static bool sIsCorrupt = false;
        static long MB_MULTIPLIER = 1024 * 1024;
        /// <summary>
        /// Thresholds hold byte counts, not megabytes: 20 × 1,048,576 = 20,971,520 bytes here and
        /// 900 × 1,048,576 = 943,718,400 below.
        /// </summary>
        static long sPFThresholdMB = 20 * MB_MULTIPLIER; // 20MB
        static long sPDThresholdMB = 900 * MB_MULTIPLIER; // 900MB
        /// <summary>
        /// Releases the caller of AskUserToContinueCleaningOrExit once the dialog closes; nothing
        /// resets it, so after the first Set later waits return at once.
        /// </summary>
        static ManualResetEvent sLocker = new ManualResetEvent(false);

        /// <summary>
        /// Checks for a corrupt installation, uninstalls current brilalix
        /// driver from the system, kills running brilalix instance, cleans 
        /// PD and PF Directory and removes entries in Registry
        /// </summary>
        /// <returns>true if its a corrupt installation, false otherwise</returns>
        public static bool CleanRemnants(MainWindow ParentWindow)
        {
            // Must run first because it can reset IsUpgrade, which every later step reads.
            CheckAndCleanIfCorruptInstallation(ParentWindow);

            // Logs are zipped before folders are deleted, since CleanFolders may remove the PD
            // directory they come from.
            if (sIsCorrupt) ZipOldLogsAndSendStat();

            KillRunningProcesses();

            RemoveDriver();

            CleanFolders();

            RemoveRegistry();

            InstallerStats.Enqueue("install_conflicts_cleaned", false, "", "");

            return sIsCorrupt;
        }

        /// <summary>
        /// On upgrade, a missing existing folder goes straight to the prompt. Otherwise both folder
        /// sizes are measured and compared with the thresholds. On a fresh install a small folder
        /// is cleaned without asking.
        /// </summary>
        static void CheckAndCleanIfCorruptInstallation(MainWindow ParentWindow)
        {
            try
            {
                if (InstallerProperties.IsUpgrade)
                {
                    if (!Directory.Exists(InstallerProperties.PFDirExisting) || !Directory.Exists(InstallerProperties.PDDirExisting))
                    {
                        Logger.Info("Either directory {0} or {1} don't exists", InstallerProperties.PFDirExisting, InstallerProperties.PDDirExisting);
                        AskUserToContinueCleaningOrExit(ParentWindow);
                        return;
                    }
                }
                // Defaults equal the thresholds, so an absent folder on a fresh install never
                // counts as corrupt; only a measured size below the limit does.
                long PFSize = sPFThresholdMB;
                long PDSize = sPDThresholdMB;
                if (Directory.Exists(InstallerProperties.PFDirExisting))
                {
                    //Get size of PlatformFiles dir and verfiy if above a standard size
                    PFSize = IOUtils.GetDirectorySize(InstallerProperties.PFDirExisting);
                    Logger.Info("PF size: {0}MB", PFSize / MB_MULTIPLIER);
                }
                if (Directory.Exists(InstallerProperties.PDDirExisting))
                {
                    //Get size of PlatformData dir and verfiy if above a standard size
                    PDSize = IOUtils.GetDirectorySize(InstallerProperties.PDDirExisting);
                    Logger.Info("PD size: {0}MB", PDSize / MB_MULTIPLIER);
                }
                // Either folder being small is enough: for example, PF at 15MB gives 15,728,640 <
                // 20,971,520, so the install is flagged even if PD is 2GB.
                if (PFSize < sPFThresholdMB || PDSize < sPDThresholdMB)
                {
                    Logger.Warning("Detected corrupt installation");
                    Logger.Warning("{0} size: {1}MB", InstallerProperties.PFDirExisting, PFSize / MB_MULTIPLIER);
                    Logger.Warning("{0} size: {1}MB", InstallerProperties.PDDirExisting, PDSize / MB_MULTIPLIER);
                    if (InstallerProperties.IsUpgrade)
                        AskUserToContinueCleaningOrExit(ParentWindow);
                    else
                        ContinueCleaningHandler(null, null);
                }
            }
            catch (Exception e)
            {
                Logger.Warning("An error occured while checking for corrupt installation, asking user for clean installation or exit");
                Logger.Warning(e.ToString());
                // Any failure while measuring, such as an unreadable folder, is treated like
                // corruption and the user is asked to clean or quit.
                AskUserToContinueCleaningOrExit(ParentWindow);
                if (sThrowError)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds the dialog through the window's Dispatcher and blocks the caller until it closes.
        /// The green button and the close paths lead to the two handlers below: one continues
        /// cleaning and the other ends the process.
        /// </summary>
        public static void AskUserToContinueCleaningOrExit(MainWindow ParentWindow)
        {
            Logger.Info("Showing popup to user to clean existing installation or exit");
            string bodyText = string.Format("{0}\n{1}: {2}",
                LocaleStrings.GetLocalizedString("STRING_OLD_INSTALLATION_INTERFERING"),
                LocaleStrings.GetLocalizedString("STRING_WARNING"),
                LocaleStrings.GetLocalizedString("STRING_CLEAN_BRILALIX"));
            // Dispatcher.Invoke runs the delegate on the window's thread and returns only after it
            // finishes, so ShowDialog's modal wait happens there.
            ParentWindow.Dispatcher.Invoke(new Action(() =>
            {
                CustomMessageWindow NewWindow = new CustomMessageWindow();
                NewWindow.TitleTextBlock.Text = LocaleStrings.GetLocalizedString("STRING_INSTALLATION_ERROR");
                NewWindow.BodyTextBlock.Text = bodyText;
                NewWindow.AddButton(ButtonColors.Green, LocaleStrings.GetLocalizedString("STRING_UPGRADE_FROM_BS1_CLEAN_OK"), new EventHandler(ContinueCleaningHandler));
                NewWindow.AddButton(ButtonColors.Grey, LocaleStrings.GetLocalizedString("STRING_UPGRADE_FROM_BS1_CLEAN_CANCEL"), new EventHandler(CleanCancelledHandler));
                // Closing the window counts as cancelling, so dismissing the dialog also exits the
                // installer.
                NewWindow.CloseButtonHandle(new EventHandler(CleanCancelledHandler), null);
                NewWindow.Owner = ParentWindow;
                NewWindow.ShowDialog();
                sLocker.Set();
            }));
            sLocker.WaitOne();
        }

        /// <summary>
        /// Order matters here: the upgrade stats are queued while IsUpgrade is still true, and then
        /// ResetInstallerProperties clears it.
        /// </summary>
        static void ContinueCleaningHandler(object sender, EventArgs e)
        {
            Logger.Info("User chose to clean BrilaLix, settings it's properties");
            sIsCorrupt = true;
            if (InstallerProperties.IsUpgrade)
            {
                InstallerStats.Enqueue("upgrade_cleaned", true, "", "");
                InstallerStats.Enqueue("install_launched", true, "", "");
            }
            // Adds the corrupt flag to the existing comment bits without dropping any already set.
            InstallerStats.InstallerComment |= InstallerComments.INSTALLATION_WAS_CORRUPT;
            ResetInstallerProperties();
        }

        /// <summary>
        /// Collects diagnostics into a fresh temp folder, zips it, uploads it as a failure stat,
        /// and removes both the zip and the folder. Each copy has its own try/catch, so one missing
        /// or locked source does not stop the rest, and the outer catch keeps any failure from
        /// reaching CleanRemnants.
        /// </summary>
        static void ZipOldLogsAndSendStat()
        {
            try
            {
                //Zip logs dir and brilalix.conf
                string extractFile = Path.Combine(Path.GetTempPath(), "BstCorruptFiles");
                // Deleting an earlier folder first keeps files from a previous run out of this
                // report.
                if (Directory.Exists(extractFile))
                {
                    Directory.Delete(extractFile, true);
                }
                Directory.CreateDirectory(extractFile);

                string logsDir = Path.Combine(InstallerProperties.PDDir, "Logs");
                if (Directory.Exists(logsDir))
                {
                    try
                    {
                        string toDir = Path.Combine(extractFile, "Logs");
                        Directory.CreateDirectory(toDir);
                        Utils.CopyRecursive(logsDir, toDir, true);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to copy logs dir. Ex : " + e);
                    }
                }

                string instLogsDir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "Brilalix");
                if (Directory.Exists(instLogsDir))
                {
                    try
                    {
                        string toDir = Path.Combine(extractFile, "InstallerLogs");
                        Directory.CreateDirectory(toDir);
                        Utils.CopyRecursive(instLogsDir, toDir, true);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to copy installer logs dir. Ex : " + e);
                    }
                }

                string brilalixConf = Path.Combine(InstallerProperties.PDDir, "brilalix.conf");
                if (File.Exists(brilalixConf))
                {
                    try
                    {
                        File.Copy(brilalixConf, Path.Combine(extractFile, Path.GetFileName(brilalixConf)));
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to copy conf file. Ex : {0}", e);
                    }
                }

                InstallerUtils.DumpEventLogs("Application", Path.Combine(extractFile, "ApplicationEvents.txt"));
                InstallerUtils.DumpEventLogs("System", Path.Combine(extractFile, "SystemEvents.txt"));

                string zipFile = Path.Combine(Path.GetTempPath(), "BstCorruptFiles.zip");
                InstallerUtils.CreateZipFile(extractFile, zipFile);

                // The zip is deleted only after the report call returns, so the upload reads it
                // while it still exists.
                if (zipFile != null && File.Exists(zipFile))
                {
                    InstallerStats.ReportInstallFailedStats("install_old_corrupt_files",
                        InstallerUtils.ConvertIntToEnumString((int)InstallerErrors.INSTALL_OLD_CORRUPT_FILES),
                        zipFile, "application/x-7z-compressed");
                    File.Delete(zipFile);
                }
                else
                {
                    Logger.Error("corrupt files zip(BstCorruptFiles.zip) not found");
                }
                Directory.Delete(extractFile, true);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to send corrupt logs. Ex : " + e);
            }
        }

        static void CleanCancelledHandler(object sender, EventArgs e)
        {
            Logger.Info("User chose to keep the old and possibly corrupt BrilaLix, exiting");
            // Ends the installer with KEEP_EXISTING_AND_QUIT as the exit code; nothing after the
            // dialog runs in this case.
            App.ExitApplication((int)InstallerErrors.KEEP_EXISTING_AND_QUIT);
        }

        /// <summary>
        /// After this, the install proceeds as a fresh one into the standard PF and PD directories
        /// instead of the existing ones.
        /// </summary>
        static void ResetInstallerProperties()
        {
            InstallerProperties.IsUpgrade = false;
            InstallerProperties.PFDirNew = InstallerProperties.PFDir;
            InstallerProperties.PDDirNew = InstallerProperties.PDDir;
        }

        static void RemoveRegistry()
        {
            // The .new and .old keys are always removed; the base key goes only when the run is
            // not an upgrade, including a corrupt upgrade already reset.
            RegistryUtils.DeleteKey(InstallerProperties.RegistryBasePath + ".new", sThrowError);
            RegistryUtils.DeleteKey(InstallerProperties.RegistryBasePath + ".old", sThrowError);
            //If fresh install, remove static reg key actually

            if (!InstallerProperties.IsUpgrade)
            {
                RegistryUtils.DeleteKey(InstallerProperties.RegistryBasePath, sThrowError);
            }
        }

        static void RemoveDriver()
        {
            // A healthy upgrade keeps the driver; a fresh install or a detected corruption
            // uninstalls it. The two arguments are passed through to ServiceManager unchanged.
            if (!InstallerProperties.IsUpgrade || sIsCorrupt)
            {
                ServiceManager.StopAndUninstallDriver("", 15);
            }
        }

        static void KillRunningProcesses()
        {
            if (!InstallerProperties.IsUpgrade || sIsCorrupt)
            {
                Utils.KillBrilaLixProcesses(true, "", false);
            }
        }

        /// <summary>
        /// With PFDir "C:\P", the list always holds "C:\P.new" and "C:\P.old", plus "C:\P" itself
        /// when not upgrading, and the same for PDDir.
        /// </summary>
        static void CleanFolders()
        {
            List<string> pathsToDelete = new List<string>();
            string PFDir = InstallerProperties.PFDir;
            string PDDir = InstallerProperties.PDDir;

            pathsToDelete.Add(string.Format("{0}.new", PFDir));
            pathsToDelete.Add(string.Format("{0}.new", PDDir));

            pathsToDelete.Add(string.Format("{0}.old", PFDir));
            pathsToDelete.Add(string.Format("{0}.old", PDDir));

            //If fresh install, also delete the normal dir
            if (!InstallerProperties.IsUpgrade)
            {
                pathsToDelete.Add(PFDir);
                pathsToDelete.Add(PDDir);
            }
            Utils.DeleteDirectory(pathsToDelete, sThrowError);
        }
    }
}
