/*
 * Undoes a failed install. RollbackFresh removes the new folders, the driver service and the
 * registry entries, then the downloaded images. RollbackUpgrade removes the images and restores
 * each directory from its ".old" backup. Both return 0 on success or an error code.
 */
using BrilaLix.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace BrilaLix.Installer
{
    public class Rollback
    {
        /// <summary>
        /// Deletes all files remaining from an attempted fresh install
        /// </summary>
        public static int RollbackFresh()
        {
            Logger.Info("Fresh installation failed. Starting rollback.");
            // Each cleanup step runs in its own try, so a failure in one still lets the later
            // steps run; this flag collects whether any of them failed.
            bool isFailed = false;
            try
            {
                Logger.Info("Deleting all folders...");
                DeleteAllFolders();
            }
            catch (Exception e)
            {
                isFailed = true;
                InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_DELETE_NEW_DATA;
                Logger.Warning("Failed to delete folders. ex: " + e.ToString());
            }

            try
            {
                Logger.Info("Deleting registered services...");

                ServiceManager.StopAndUninstallDriver("", 15);
            }
            catch (Exception e)
            {
                isFailed = true;
                InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_DELETE_NEW_SERVICE;
                Logger.Warning("failed to delete services. ex: " + e.ToString());
            }

            try
            {
                Logger.Info("Deleting registry hive");
                // Besides the installer's own registry base path, the Windows Error Reporting
                // LocalDumps keys for two player executables are removed.
                string werKey = Path.Combine("SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting", "LocalDumps");
                string[] keys = new string[] {
                            InstallerProperties.RegistryBasePath,
                            Path.Combine(werKey, "HD-Player.exe"),
                            Path.Combine(werKey, "HD-MultiInstanceManager.exe")
                        };
                foreach (string key in keys)
                {
                    RegistryUtils.DeleteKey(key, false);
                }

                // Removes the WER helper module value whose name is the HD-WerHandler.dll path
                // under PFDir.
                RegistryUtils.DeleteValue(Path.Combine("SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting", "RuntimeExceptionHelperModules"), Path.Combine(InstallerProperties.PFDir, "HD-WerHandler.dll"), false);
            }
            catch (Exception e)
            {
                isFailed = true;
                InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_DELETE_NEW_REGISTRY;
                Logger.Warning("Failed to delete registry entry. Ex: {0}", e);
            }

            // Runs outside the error tracking: image deletion failures never change the result.
            DeleteImages();

            if (isFailed)
            {
                Logger.Error("Rollback failed. The system may not be in a clean state.");
                return (int)MiErrorCodes.RollbackFresh;
            }
            Logger.Info("Rollback was successful.");
            return 0;
        }

        /// <summary>
        /// Remove updated directories with old ones
        /// </summary>
        public static int RollbackUpgrade()
        {
            Logger.Info("Upgrade failed. Starting rollback.");
            DeleteImages();
            // Images are deleted before the directories are restored. A nonzero value is the PD or
            // PF rollback code.
            int value = RollbackDirectories();
            if (value != 0)
            {
                return value;
            }
            return 0;
        }

        internal static void DeleteImages()
        {
            Logger.Info("Deleting Images");
            if (InstallerProperties.ImageList != null)
            {
                // Each image is deleted independently, and its errors are swallowed, so one locked
                // file does not stop the rest.
                foreach (string image in InstallerProperties.ImageList)
                {
                    try
                    {
                        string path = MicroInstallerSharedUtils.GetGuestZipPath(image, InstallerProperties.PDDir);
                        if (File.Exists(path))
                            File.Delete(path);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public static void DeleteAllFolders()
        {
            // Only the new ProgramData and Program Files directories are removed.
            List<string> foldersToDelete = new List<string>
            {
                InstallerProperties.PDDirNew,
                InstallerProperties.PFDirNew
            };

            Utils.DeleteDirectory(foldersToDelete, false);
        }

        /// <summary>
        /// Remove updated directories and replace with old ones
        /// </summary>
        public static int RollbackDirectories()
        {
            //Program Data
            try
            {
                Logger.Info("Rolling back ProgramData");
                string origPDDir = InstallerProperties.PDDir;
                string newPDDir = InstallerProperties.PDDirNew;
                // The backup of the existing directory sits beside it with ".old" appended, so an
                // existing path "X" has the backup "X.old".
                string oldPDDir = InstallerProperties.PDDirExisting + ".old";

                if (Directory.Exists(newPDDir))
                {
                    Utils.DeleteDirectory(newPDDir);
                }

                // The original directory is removed only when a backup exists to replace it;
                // without a backup nothing is moved.
                if (Directory.Exists(oldPDDir))
                {
                    if (Directory.Exists(origPDDir))
                    {
                        Utils.DeleteDirectory(origPDDir);
                    }

                    InstallerUtils.MoveDirectory(oldPDDir, InstallerProperties.PDDirExisting);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to rollback PD folders, ex: " + e.ToString());
                // Returning here means the Program Files rollback is never attempted after a
                // ProgramData failure.
                return (int)MiErrorCodes.RollbackPD;
            }

            //Program Files
            try
            {
                Logger.Info("Rolling back ProgramFiles");
                string origPFDir = InstallerProperties.PFDir;
                string newPFDir = InstallerProperties.PFDirNew;
                // Same ".old" backup scheme as ProgramData, applied to the Program Files
                // directories.
                string oldPFDir = InstallerProperties.PFDirExisting + ".old";

                if (Directory.Exists(newPFDir))
                {
                    Utils.DeleteDirectory(newPFDir);
                }

                if (Directory.Exists(oldPFDir))
                {
                    if (Directory.Exists(origPFDir))
                    {
                        Utils.DeleteDirectory(origPFDir);
                    }

                    InstallerUtils.MoveDirectory(oldPFDir, InstallerProperties.PFDirExisting);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to rollback PF folders, ex: " + e.ToString());
                return (int)MiErrorCodes.RollbackPF;
            }
            return 0;
        }
    }
}
