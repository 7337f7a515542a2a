using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using BrilaLix.Common;

namespace BrilaLix.Installer
{
    /// <summary>
    /// Works out which guest images an upgrade must deploy, and sets the default image name as a
    /// side effect.
    /// </summary>
    public class DetectGuestImagesToDeploy
    {
        #region Properties;
        private List<string> ImageList { get; set; }
        #endregion

        #region Constructors;
        public DetectGuestImagesToDeploy()
        {
            ImageList = new List<string>();
        } // End Public Constructor DetectGuestImagesToDeploy;
        #endregion;

        #region Methods;
        internal List<string> DetectWhichGuestImagesDataToUpgrade()
        {
            var guestImageZeroVersion = new System.Version("4.300.0.0");
            var oldVersion = new System.Version(InstallerProperties.OldVersion);

            if (oldVersion < guestImageZeroVersion) // Upgrading from version prior to 4.3xx;
            {
                ImageList.Add("Nougat32");
                InstallerProperties.DefaultVmName = "Nougat32";
            }
            else
            {// Upgrading from 4.3xx or later, use the installed images;
                ImageList = GetInstalledImageList();
            }
            return ImageList;
        } // End method DetectWhichGuestImagesDataToUpgrade;


        internal List<string> GetInstalledImageList()
        {
            var localImageList = ConfReader.InstalledImages;
            // The first installed image becomes the default, or null when no image is installed.
            InstallerProperties.DefaultVmName = localImageList.FirstOrDefault();
            return localImageList;
        } // End method GetInstalledImageList;
        #endregion;
    } // End Public Class DetectGuestImagesToDeploy;
}
