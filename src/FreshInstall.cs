/*
 * Moves each extracted guest image of a fresh install into the Engine folder under the new product
 * data directory. The constructor copies InstallerProperties.DefaultVmName into ImageName and
 * GuestImageToDeploy, writes the same value back, and records the main installer folder.
 * DeployGuestImage reads none of these properties: it walks InstallerProperties.ImageList and
 * looks each name up in InstallerProperties.PDImageDir. It returns 0 when every listed image has
 * been handled and -1 at the first failure.
 */
using System.IO;
using System.Windows.Forms;

using BrilaLix.Common;
using System;

namespace BrilaLix.Installer
{
    public class FreshInstall
    {

        #region Constructors;
        public FreshInstall()
        {
            InitProperties();
        } // End Public Constructor FreshInstall;
        #endregion;

        #region Properties;
        public string ImageName { get; set; }
        public string GuestImageToDeploy { get; private set; }
        public string GuestImageStringFormat { get; private set; }
        public string FullInstallerBaseDir { get; private set; }
        #endregion

        #region Methods;
        private void InitProperties()
        {
            ImageName = InstallerProperties.DefaultVmName;
            GuestImageStringFormat = "{0}_{1}.zip";
            // Must come after the ImageName assignment, since GetGuestImageToDeploy just returns
            // ImageName; the value written back to DefaultVmName is therefore the one read from
            // it.
            GuestImageToDeploy = GetGuestImageToDeploy();
            InstallerProperties.DefaultVmName = GuestImageToDeploy;
            FullInstallerBaseDir = InstallerProperties.MainInstallerFolderPath;
        } // End method InitProperties;

        private string GetGuestImageToDeploy()
        {
            // Fetching image name to deploy;
            return ImageName;
        } // End method GetGuestImageToDeploy;

        internal int DeployGuestImage()
        {
            // Extracted images are moved into the Engine folder;
            Logger.Info("Deploying guest image for fresh install");
            foreach (var imageName in InstallerProperties.ImageList)
            {
                string imageFolder = InstallerProperties.PDImageDir[imageName];
                string engineImageDir = Path.Combine(InstallerProperties.PDDirNew, "Engine\\" + imageName);
                Logger.Info("Guest image path: {0}", imageFolder);
                try
                {
                    // An image whose folder does not exist is skipped without a log entry or
                    // error, so the result can be 0 even when nothing was moved.
                    if (Directory.Exists(imageFolder))
                    {
                        Logger.Info("Moving {0} to {1}", imageFolder, engineImageDir);
                        // Only the parent Engine folder is created, because Directory.Move and the
                        // copy need it to exist; the image folder itself is left for the move or
                        // copy to create.
                        Directory.CreateDirectory(Path.GetDirectoryName(engineImageDir));
                        // Directory.Move works only within one volume, so an image on another
                        // drive is copied and then deleted; a failure is turned into -1 below.
                        if (IOUtils.IsInSameDrive(imageFolder, engineImageDir))
                        {
                            Directory.Move(imageFolder, engineImageDir);
                        }
                        else
                        {
                            Utils.CopyRecursive(imageFolder, engineImageDir, true);
                            Utils.DeleteDirectory(imageFolder, false);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in copying the extracted imageFolder from download dir to Engine. " + e);
                    CommonInstallUtils.CheckForActiveHandles(InstallerProperties.InstallerExtractedDir, imageFolder);
                    CommonInstallUtils.CheckForActiveHandles(InstallerProperties.InstallerExtractedDir, engineImageDir);
                    // Images after the failing one are not attempted, and any image already moved
                    // stays in Engine.
                    return -1;
                }

            }
            return 0;
        } // End Method DeployGuestImage;
        #endregion;
    } // End Public Class FreshInstall;
}
