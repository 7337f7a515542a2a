/*
 * Carries an existing installation's engine data into a new installation during an upgrade.
 * HandleEngineDataUpgrade runs the steps in a fixed order. It copies the global manager XML, then
 * walks each VM folder under SrcDataDir and moves its disks and files into the matching folder
 * under DestDataDir, then restores user input-mapping data, and finally restores old logs. VM
 * files are hard-linked rather than copied, and the data disk's real format is worked out from the
 * file list and the VM's .bstk XML. Both directory properties are set in the constructor and
 * shared by every step.
 */
using BrilaLix.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace BrilaLix.Installer
{
    public class ImageBasedUpgradeManager
    {
        /// <summary>
        /// Format strings that take a VM folder name: for a folder named Img they give Img.bstk and
        /// Img.bstk-prev, the VM's config file and the fallback used when that config will not
        /// parse.
        /// </summary>
        private static string sAndroidBstkFileName = "{0}.bstk";
        private static string sAndroidBstkPrevFileName = "{0}.bstk-prev";

        public string SrcDataDir { get; set; }

        /// <summary>
        /// File names that the per-VM loop in CopyAndroidImageData never links across, so the new
        /// install's own copy at the destination is left untouched. Matching is exact and
        /// case-sensitive, and the constructor appends one oem_&lt;image&gt;.cfg entry per image
        /// trait.
        /// </summary>
        private List<string> mRestrictedFilesList = new List<string>
        {
            "fastboot.vdi",
            "Root.vdi",
            "Android.bstk.in",
            "Root.vhd",
            "bzImage_hyperv",
            "initrd_hyperv.img",
            "Data_orig.vhdx",
            "HypervVm.json",
            "root.vhd.bvs"
        };

        public string DestDataDir { get; set; }

        /// <summary>
        /// Both directories come from the old and new product data folders, so InstallerProperties
        /// must already hold them. Example: for an image trait named Img, the restricted list gains
        /// oem_Img.cfg.
        /// </summary>
        public ImageBasedUpgradeManager()
        {
            SrcDataDir = Path.Combine(InstallerProperties.PDDirExisting, "Engine");
            DestDataDir = Path.Combine(InstallerProperties.PDDirNew, "Engine");

            IEnumerable<ImageTraits> imageTraitsList = ImageTraits.GetAll();

            foreach (ImageTraits imageTrait in imageTraitsList)
            {
                mRestrictedFilesList.Add(String.Format("oem_{0}.cfg", imageTrait.Image));
            }
        }

        /// <summary>
        /// Returns 0 on success, -61 when the old manager XML is missing and -46 when any VM's data
        /// fails to carry over; later steps are skipped after either failure. The user data restore
        /// cannot change the result, because its errors are caught inside it. An exception from the
        /// manager copy itself is not caught here.
        /// </summary>
        public int HandleEngineDataUpgrade()
        {
            Logger.Info("HandleEngineDataUpgrade for ImageBased builds start");

            if (!CopyVBoxManagerFile())
            {
                return -61;
            }

            bool flagRestoreImageData = RestoreOldAndroidImageData();
            if (!flagRestoreImageData)
            {
                return -46;
            }

            RestoreOldUserData();
            RestoreOldLogs();
            return 0;
        }

        private void RestoreOldLogs()
        {
            string oldLogsDir = InstallerProperties.OldLogsDir;
            string newLogsDir = Path.Combine(InstallerProperties.PDDirNew, "Logs");

            InstallerUtils.RestoreOldLogs(oldLogsDir, newLogsDir, InstallerProperties.OldVersion);
        }

        /// <summary>
        /// A single try block covers every step, so the first exception ends all later steps, for
        /// example GetFiles throwing when the InputMapper folder is absent. That exception sets the
        /// FAILED_TO_RESTORE_GADGET_DATA bit in the stats comment and is only logged.
        /// </summary>
        private void RestoreOldUserData()
        {
            string sourceUserDataPath = Path.Combine(SrcDataDir, "UserData");
            string destUserDataPath = Path.Combine(DestDataDir, "UserData");
            try
            {
                string sourceSharedFolderPath = Path.Combine(sourceUserDataPath, "SharedFolder");
                string destSharedFolderPath = Path.Combine(destUserDataPath, "SharedFolder");
                Utils.CopyRecursive(sourceSharedFolderPath, destSharedFolderPath, true);

                string sourceInputMapperPath = Path.Combine(sourceUserDataPath, "InputMapper");
                string destInputMapperPath = Path.Combine(destUserDataPath, "InputMapper");

                // Only the top level of InputMapper is scanned, and only names ending exactly in
                // lowercase .cfg are copied. Overwrite is off, so a file already present in the
                // new install makes File.Copy throw; the per-file catch then skips it and the new
                // version is kept.
                string[] files = Directory.GetFiles(sourceInputMapperPath);
                foreach (string filePath in files)
                {
                    try
                    {
                        if (Path.GetExtension(filePath) == ".cfg")
                        {
                            File.Copy(filePath, Path.Combine(destInputMapperPath, Path.GetFileName(filePath)), false);
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }

                string sourceScriptsPath = Path.Combine(sourceUserDataPath, @"InputMapper\UserFiles");
                string destScriptsPath = Path.Combine(destUserDataPath, @"InputMapper\UserFiles");
                Utils.CopyRecursive(sourceScriptsPath, destScriptsPath, true);
                // Scripts saved under the old launcher package name are renamed to the new
                // launcher's name so they still apply after the upgrade; a script already saved
                // under the new name is kept.
                string legacyScript = Path.Combine(destScriptsPath, "com.brilalix.launcher.cfg");
                string newScript = Path.Combine(destScriptsPath, "com.uncube.launcher3.cfg");
                if (File.Exists(legacyScript) && !File.Exists(newScript))
                {
                    File.Move(legacyScript, newScript);
                }

                // Crosshair and UserScripts are optional: each is copied only when it exists in
                // the old install, so their absence does not end the restore.
                string sourceCrosshairPath = Path.Combine(sourceUserDataPath, @"InputMapper\Crosshair");
                if (Directory.Exists(sourceCrosshairPath))
                {
                    string destCrosshairPath = Path.Combine(destUserDataPath, @"InputMapper\Crosshair");
                    Utils.CopyRecursive(sourceCrosshairPath, destCrosshairPath, true);
                }

                string sourceUserScriptsPath = Path.Combine(sourceUserDataPath, @"InputMapper\UserScripts");
                if (Directory.Exists(sourceUserScriptsPath))
                {
                    string destUserScriptsPath = Path.Combine(destUserDataPath, @"InputMapper\UserScripts");
                    Utils.CopyRecursive(sourceUserScriptsPath, destUserScriptsPath, true);
                }

                string sourceMimMetaDataPath = Path.Combine(sourceUserDataPath, "MimMetaData.json");
                string destMimMetaDataPath = Path.Combine(destUserDataPath, "MimMetaData.json");
                if (File.Exists(sourceMimMetaDataPath))
                    File.Copy(sourceMimMetaDataPath, destMimMetaDataPath, true);
            }
            catch (Exception e)
            {
                InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_RESTORE_GADGET_DATA;
                Logger.Warning(e.ToString());
            }
        }

        /// <summary>
        /// Returns false, which fails the upgrade, if listing folders or any VM copy throws; VMs
        /// copied before the failure stay in place. Only subfolders named in
        /// InstallerProperties.VmList are handled. Each is passed to CopyAndroidImageData once per
        /// image trait whose Image is a prefix of the folder name.
        /// </summary>
        private bool RestoreOldAndroidImageData()
        {
            Logger.Info("In image upgrade method RestoreOldAndroidImageData");
            try
            {
                List<string> srcVmDirList = Directory.GetDirectories(SrcDataDir).ToList();
                foreach (string srcVm in srcVmDirList)
                {
                    Logger.Info("Path in engine folder list: " + srcVm);
                    DirectoryInfo srcInfo = new DirectoryInfo(srcVm);
                    string imageName = srcInfo.Name;
                    if (!InstallerProperties.VmList.Contains(imageName))
                        continue;

                    string fullPathToSrcVm = Path.Combine(SrcDataDir, imageName);
                    string fullPathToDestVm = Path.Combine(DestDataDir, imageName);
                    foreach (ImageTraits imageTrait in ImageTraits.GetAll())
                    {
                        if (!imageName.StartsWith(imageTrait.Image))
                            continue;

                        // An exact match marks the default VM. Example: with trait Image Img,
                        // folder Img is the default VM and Img_1 is not, but both start with Img,
                        // so both are copied.
                        bool isDefaultVm = false;
                        if (imageName == imageTrait.Image)
                            isDefaultVm = true;
                        CopyAndroidImageData(imageName, fullPathToSrcVm, fullPathToDestVm, isDefaultVm);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error in copying instance data err: " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks through the HardDisk entries under the Machine's MediaRegistry for one whose
        /// location is Data.vhd or Data.vdi in any case, and returns its format attribute. The
        /// XPath names elements through the bstk prefix, so that namespace must be registered
        /// first. With no match it returns an empty string, which the caller's VDI test does not
        /// match.
        /// </summary>
        private string GetDataFormatFromBstkFile(XmlDocument doc)
        {
            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(doc.NameTable);
            xmlnsManager.AddNamespace("bstk", "http://www.virtualbox.org/");

            XmlNodeList hardDisks = doc.SelectNodes(
                "descendant::bstk:Machine//bstk:MediaRegistry//bstk:HardDisks//bstk:HardDisk",
                xmlnsManager);

            foreach (XmlNode hardDisk in hardDisks)
            {
                if (hardDisk.Attributes["location"].Value.Equals("Data.vhd", StringComparison.InvariantCultureIgnoreCase)
                    || hardDisk.Attributes["location"].Value.Equals("Data.vdi", StringComparison.InvariantCultureIgnoreCase))
                {
                    return hardDisk.Attributes["format"].Value;
                }
            }
            return "";
        }


        /// <summary>
        /// Reads the whole file as text and parses it with XML resolution turned off on both the
        /// document and the reader. Malformed XML or a missing file throws to the caller, and
        /// CopyAndroidImageData uses that to trigger its fallback.
        /// </summary>
        private XmlDocument ReadBStkFile(string filePath)
        {
            string bstkFileStr = File.ReadAllText(filePath);

            XmlDocument doc = new XmlDocument { XmlResolver = null };
            using (StringReader stringReader = new StringReader(bstkFileStr))
            {
                using (XmlReader reader = XmlReader.Create(stringReader,
                    new XmlReaderSettings
                    {
                        XmlResolver = null
                    }))
                {
                    doc.Load(reader);
                    return doc;
                }
            }
        }

        /// <summary>
        /// Failures to link a file or to handle the .bstk throw, and the exception reaches
        /// RestoreOldAndroidImageData.
        /// </summary>
        private void CopyAndroidImageData(string folderName, string srcVmPath, string destVmPath, bool isDefaultVm)
        {
            Logger.Info("In CopyAndroidImageData: {0} src:{1} dest:{2}", folderName, srcVmPath, destVmPath);
            if (!Directory.Exists(destVmPath))
            {
                Directory.CreateDirectory(destVmPath);
            }
            CopyAppCachedata(srcVmPath, destVmPath);
            // The listing is taken before any linking so that disks handled specially can be
            // pruned from it. It holds full paths, which is why later tests compare against
            // Path.Combine(srcVmPath, ...).
            List<string> filesToCopy = Directory.GetFiles(srcVmPath).ToList();

            //Read VBOX file
            string bstkFilePath = Path.Combine(srcVmPath, string.Format(sAndroidBstkFileName, folderName));
            string bstkPrevFilePath = Path.Combine(srcVmPath, string.Format(sAndroidBstkPrevFileName, folderName));
            XmlDocument doc = null;
            try
            {
                doc = ReadBStkFile(bstkFilePath);
            }
            catch (Exception e)
            {
                Logger.Warning("Some error in parsing old vbox file " + bstkFilePath + ", err: " + e.ToString());
                // The .bstk-prev file overwrites the unreadable .bstk in the old folder and is
                // parsed instead. If it is absent or also fails to parse, doc stays null and the
                // method returns after AppCache, leaving this VM's disks and files uncopied
                // without raising an error.
                try
                {
                    if (File.Exists(bstkPrevFilePath))
                    {
                        File.Copy(bstkPrevFilePath, bstkFilePath, true);
                        doc = ReadBStkFile(bstkFilePath);
                    }
                }
                catch (Exception e1)
                {
                    Logger.Error("Unable to parse bstk file as it is corrupt err: " + e1.ToString());
                }
            }
            if (doc == null)
                return;
            bool isOldDataDiskVdi = false;
            bool isOldDataDiskVhd = false;
            // Three cases decide the data disk: a Data.vdi file means VDI; otherwise a Data.vhd
            // that the .bstk lists with format VDI holds VDI content under a .vhd name; otherwise
            // a Data.vhd file means a real VHD. If none match, both flags stay false.
            if (filesToCopy.Contains(Path.Combine(srcVmPath, "Data.vdi"),
                StringComparer.InvariantCultureIgnoreCase))
            {
                Logger.Info("Old data disk is extn : vdi, format : vdi");
                isOldDataDiskVdi = true;
            }
            else if (GetDataFormatFromBstkFile(doc).Equals("VDI", StringComparison.InvariantCultureIgnoreCase))
            {
                Logger.Info("Old data disk is extn : vhd, format : vdi");
                isOldDataDiskVdi = true;
                // The mislabelled disk is linked straight to Data.vdi in the new folder and
                // removed from the list, so the generic loop does not also link it under its old
                // name. The default VM's Data_orig.vhd gets the same treatment.
                if (!InstallerUtils.CreateHardLinkForFile(Path.Combine(srcVmPath, "Data.vhd"),
                    Path.Combine(destVmPath, "Data.vdi")))
                {
                    throw new Exception("Failed to create hard link for " + Path.Combine(srcVmPath, "Data.vhd"));
                }
                filesToCopy.RemoveAll(file => file.Equals(Path.Combine(srcVmPath, "Data.vhd"), StringComparison.InvariantCultureIgnoreCase));

                if (isDefaultVm && File.Exists(Path.Combine(srcVmPath, "Data_orig.vhd")))
                {
                    if (!InstallerUtils.CreateHardLinkForFile(Path.Combine(srcVmPath, "Data_orig.vhd"),
                        Path.Combine(destVmPath, "Data_orig.vdi")))
                    {
                        throw new Exception("Failed to create hard link for " + Path.Combine(srcVmPath, "Data_orig.vhd"));
                    }
                    filesToCopy.RemoveAll(file => file.Equals(Path.Combine(srcVmPath, "Data_orig.vhd"), StringComparison.InvariantCultureIgnoreCase));
                }
            }
            else if (filesToCopy.Contains(Path.Combine(srcVmPath, "Data.vhd"),
                StringComparer.InvariantCultureIgnoreCase))
            {
                Logger.Info("Old data disk is extn : vhd, format : vhd");
                isOldDataDiskVhd = true;
            }

            //Remove either .vhd or .vhdx whichever was there in dest folder before
            if (isOldDataDiskVdi && File.Exists(Path.Combine(destVmPath, "Data.vhd")))
                File.Delete(Path.Combine(destVmPath, "Data.vhd"));
            else if (isOldDataDiskVdi && File.Exists(Path.Combine(destVmPath, "Data.vhdx")))
                File.Delete(Path.Combine(destVmPath, "Data.vhdx"));
            else if (isOldDataDiskVhd && File.Exists(Path.Combine(destVmPath, "Data.vhdx")))
                File.Delete(Path.Combine(destVmPath, "Data.vhdx"));

            // When no old data disk was recognised, the new install's Data.vhdx is duplicated
            // inside the destination as Data_orig.vhdx.
            if (!isOldDataDiskVhd && !isOldDataDiskVdi)
            {
                if (File.Exists(Path.Combine(destVmPath, "Data.vhdx")))
                    File.Copy(Path.Combine(destVmPath, "Data.vhdx"), Path.Combine(destVmPath, "Data_orig.vhdx"));
            }
            //Copy all the files in VM folder
            foreach (string file in filesToCopy)
            {
                string fileName = Path.GetFileName(file);
                // The VM's own .bstk, named after the folder, is never linked; it goes through the
                // config handler together with the disk flags found above.
                if (fileName == string.Format(sAndroidBstkFileName, folderName))
                {
                    HandleAndroidBstkFile(srcVmPath, destVmPath,
                        fileName, folderName, isDefaultVm, isOldDataDiskVdi, isOldDataDiskVhd);
                }
                else
                {
                    // These are substring tests, so any name containing .bstk-prev or .dsgn is
                    // skipped, not only names with those endings.
                    if (fileName.Contains(".bstk-prev") || fileName.Contains(".dsgn"))
                    {
                        continue;
                    }
                    if (mRestrictedFilesList.Contains(fileName))
                    {
                        continue;
                    }

                    string destFile = Path.Combine(destVmPath, fileName);
                    // The destination file is cleared first so that the old install's file takes
                    // the place of whatever the new install put there.
                    if (File.Exists(destFile))
                    {
                        File.Delete(destFile);
                    }

                    if (!InstallerUtils.CreateHardLinkForFile(file, destFile))
                    {
                        throw new Exception("Failed to create hard link for " + file);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a VBoxConfigFileHandler from the old and new .bstk paths, the .bstk-prev path and
        /// the disk flags, then calls FixUuid before ModifyDiskForVdi. Any failure is logged and
        /// rethrown as a new exception naming the destination file, which fails the whole VM data
        /// restore.
        /// </summary>
        private static void HandleAndroidBstkFile(string srcFolder, string destFolder, string fileName,
            string vmName, bool isDefaultVm, bool isOldDataDiskVdi, bool isOldDataDiskVhd)
        {
            Logger.Info("In HandleAndroidBSTKFile for " + vmName);
            string srcFile = Path.Combine(srcFolder, fileName);
            string destFile = Path.Combine(destFolder, fileName);
            try
            {
                string prevFileName = string.Format(sAndroidBstkPrevFileName, vmName);
                string prevFile = Path.Combine(srcFolder, prevFileName);
                VBoxConfigFileHandler vBoxCfgHdlr = new VBoxConfigFileHandler(srcFile,
                    destFile, vmName, prevFile, isOldDataDiskVdi, isOldDataDiskVhd);

                vBoxCfgHdlr.FixUuid(isDefaultVm);
                vBoxCfgHdlr.ModifyDiskForVdi();
            }
            catch (Exception e)
            {
                Logger.Error("An error occured while fixing Android.bstk");
                Logger.Error(e.ToString());
                throw new Exception("Failed to fix paths in " + destFile);
            }
        }

        /// <summary>
        /// AppCache is optional; if the folder is missing, this step is skipped.
        /// </summary>
        private static void CopyAppCachedata(string srcVmPath, string destVmPath)
        {
            Logger.Info("In CopyAppCachedata");
            string srcAppCacheDir = Path.Combine(srcVmPath, "AppCache");
            string destAppCacheDir = Path.Combine(destVmPath, "AppCache");
            if (Directory.Exists(srcAppCacheDir))
            {
                Utils.CopyRecursive(srcAppCacheDir, destAppCacheDir, true);
            }
        }

        /// <summary>
        /// Copies Manager\BstkGlobal.xml across with overwrite. A missing source returns false,
        /// which HandleEngineDataUpgrade turns into -61. File.Copy also needs the destination
        /// Manager folder to exist, and its exceptions are not caught here.
        /// </summary>
        private bool CopyVBoxManagerFile()
        {
            Logger.Info("In CopyVBoxManagerFile");
            string destvBoxManager = System.IO.Path.Combine(DestDataDir, @"Manager\BstkGlobal.xml");
            string srcvBoxManager = System.IO.Path.Combine(SrcDataDir, @"Manager\BstkGlobal.xml");
            if (!File.Exists(srcvBoxManager))
            {
                return false;
            }

            File.Copy(srcvBoxManager, destvBoxManager, true);
            return true;
        }
    }
}
