using System.Collections.Generic;
using System.IO;
using System.Threading;
using BrilaLix.Common;
using System;

namespace BrilaLix.Installer
{
    public class UpgradeInstall
    {
        #region Constructors;
        public UpgradeInstall()
        {
            InitProperties();
        } // End Public Constructor UpgradeInstall;
        #endregion;

        #region Properties;
        public string ImageName { get; private set; }
        public string GuestImageStringFormat { get; private set; }
        public string FullInstallerBaseDir { get; private set; }
        public List<string> GuestImageListToUpgrade { get; private set; }
        public List<string> GuestImageListToDeploy { get; private set; }
        #endregion

        #region Methods;
        private void InitProperties()
        {
            GuestImageStringFormat = "{0}_{1}.zip";
            FullInstallerBaseDir = InstallerProperties.MainInstallerFolderPath;
            UpdateGuestImageListToUpgrade();
        } // End method InitProperties;

        private void UpdateGuestImageListToUpgrade()
        {
            // Guest images to Deploy is updated based on user's installed guests;
            var guestImagesToDeploy = new DetectGuestImagesToDeploy();
            GuestImageListToUpgrade = guestImagesToDeploy.DetectWhichGuestImagesDataToUpgrade();
        } // End method UpdateGuestImageListToUpgrade;

        internal int DeployGuestImages()
        {
            // Extracted guest images are moved into the Engine folder, or the image zip is extracted there;

            Logger.Info("In DeployGuestImages for upgrade");
            foreach (var imageName in GuestImageListToUpgrade)
            {
                // For Nougat32 this gives Nougat32_5.2.110.1003.zip, looked up first in the main
                // installer folder; the setup-folder fallback is not checked here, only later by
                // File.Exists before unzipping.
                var filename = string.Format(GuestImageStringFormat, imageName, "5.2.110.1003");
                var outputImageZipPath = Path.Combine(FullInstallerBaseDir, filename);
                if (!File.Exists(outputImageZipPath))
                    outputImageZipPath = Path.Combine(Strings.BrilaLixSetupFolder, filename);

                var foldername = string.Format("{0}_{1}", imageName, "5.2.110.1003");
                // Prefer the already extracted image folder, falling back to the setup folder;
                var extractedImagePath = InstallerProperties.PDImageDir[imageName];
                // The fallback folder name carries the same fixed version, e.g.
                // Nougat32_5.2.110.1003 under the setup folder.
                if(! Directory.Exists(extractedImagePath))
                    extractedImagePath = Path.Combine(Strings.BrilaLixSetupFolder, foldername);

                var engineDir = Path.Combine(InstallerProperties.PDDirNew, "Engine");
                var guestFilePath = Path.Combine(engineDir, imageName);

                Logger.Info("Unzipping " + outputImageZipPath + " into " + guestFilePath);

                if (Directory.Exists(extractedImagePath))
                {// Directory is already extracted;
                    try
                    {
                        if (!Directory.Exists(engineDir))
                            Directory.CreateDirectory(engineDir);

                        // Paths count as the same volume when their roots match ignoring case,
                        // e.g. C:\ and c:\. Only then is Directory.Move used; otherwise the folder
                        // is copied and the source deleted.
                        if (string.Equals(Path.GetPathRoot(engineDir), Path.GetPathRoot
                                          (extractedImagePath), StringComparison.InvariantCultureIgnoreCase))
                        {
                            Directory.GetAccessControl(extractedImagePath);
                            Directory.Move(extractedImagePath, guestFilePath);
                        }
                        else
                        {
                            Directory.CreateDirectory(guestFilePath);
                            Utils.CopyRecursive(extractedImagePath,
                                guestFilePath, true);
                            try
                            {
                                // A failed delete of the source is only logged, because by this
                                // point the image has already been copied into Engine.
                                Utils.DeleteDirectory(extractedImagePath);
                            }
                            catch (Exception ex)
                            {
                                Logger.Info("ERROR in deleting folder : " + extractedImagePath + " due to ==" + ex.ToString());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Exception in copying the extracted imageFolder from temp to Engine. " + e);
                        CommonInstallUtils.CheckForActiveHandles(InstallerProperties.InstallerExtractedDir, extractedImagePath);
                        CommonInstallUtils.CheckForActiveHandles(InstallerProperties.InstallerExtractedDir, guestFilePath);
                        // A failure here ends the whole deployment, and images later in the list
                        // are not processed.
                        return -1;
                    }
                }
                else
                {// Directory is not extracted as a folder, so we extract zip to Engine;
                    if (File.Exists(outputImageZipPath))
                    {
                        var res = CommonInstallUtils.ExtractZip(outputImageZipPath, guestFilePath);
                        if (res.ExitCode != 0)
                        {
                            Logger.Error("Error in unzip guestImage " + imageName + " at location " + guestFilePath);
                            // The unzip's nonzero exit code is passed on unchanged as the method's
                            // result.
                            return res.ExitCode;
                        }
                        Logger.Info("Sucessfully deployed GuestImage " + imageName + " at location " + guestFilePath);
                    }
                    else
                    {
                        Logger.Error("GuestImage not present at path " + outputImageZipPath);
                        return -1;
                    }
                }
                try
                {
                    // The image's oem_<name>.cfg is taken out of its folder and placed directly in
                    // Engine, replacing any older copy, e.g. Engine\Nougat32\oem_Nougat32.cfg
                    // moves to Engine\oem_Nougat32.cfg. File.Move fails when the target exists,
                    // hence the delete first.
                    var newOemCfg = Path.Combine(guestFilePath, "oem_" + imageName + ".cfg");
                    var oldOemCfg = Path.Combine(Path.Combine(InstallerProperties.PDDirNew, "Engine"), "oem_" + imageName + ".cfg");
                    Logger.Info(newOemCfg + "  " + oldOemCfg);
                    if (File.Exists(newOemCfg))
                    {
                        if (File.Exists(oldOemCfg))
                        {
                            File.Delete(oldOemCfg);
                        }
                        File.Move(newOemCfg, oldOemCfg);
                    }
                }
                catch(Exception e)
                {
                    // Problems with the cfg file are logged only and do not change the result.
                    Logger.Info("Error in extracting oem.cfg : " + e);
                }
            }
            return 0;
        } // End method DeployGuestImages;
        #endregion;
    } // End Public Class UpgradeInstall;
}
