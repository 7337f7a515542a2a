/*
 * Builds fresh and upgrade install layouts in a test folder, then points the static
 * InstallerProperties and the registry at them. It runs the install, engine data upgrade and
 * rollback jobs, and checks the resulting files, bstk XML and registry values. InstallerProperties
 * is static and shared by every test, so each test sets its own values before running a job.
 * WriteBstk writes the minimal machine files whose disk entries the upgrade rewrites.
 */
using BrilaLix.Common;
using BrilaLix.Installer;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// The install jobs that run without WPF, called in the order MainWindow calls them, with
    /// InstallerProperties set as App and MainWindow set them.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The namespace of the bstk XML. XPath queries must bind a prefix to it, because
        /// unprefixed names match no namespaced element.
        /// </summary>
        private const string Ns = "http://www.virtualbox.org/";

        [Fact]
        public void FreshInstallDeploysTheExtractedImageAndWritesTheRegistry()
        {
            using (var env = new TestEnv())
            {
                string extracted = env.Folder("extracted");
                // The extracted image is one folder per VM under the extraction folder, holding
                // its root disk.
                File.WriteAllText(Path.Combine(env.Folder("extracted", "Pie64"), "Root.vhd"), "root");
                InstallerProperties.InstallerExtractedDir = extracted;
                InstallerProperties.IsUpgrade = false;
                InstallerProperties.DefaultVmName = InstallerProperties.VmToLaunch = "Pie64";
                InstallerProperties.ImageList = new List<string> { "Pie64" };
                InstallerProperties.PFDir = InstallerProperties.PFDirNew = env.Folder("PF");
                InstallerProperties.PDDir = InstallerProperties.PDDirNew = env.Folder("PD");
                InstallerProperties.GUID = "guid-1";
                // Cleared because the list is static and an earlier test may have filled it.
                InstallerProperties.UpgradableVms.Clear();

                // Both return 0 on success; the image is deployed before the registry is written.
                Assert.Equal(0, new FreshInstall().DeployGuestImage());
                Assert.Equal(0, RegistryCreator.CreateBrilaLixRegistry());

                // The root disk now sits under PD\Engine\Pie64 and the extracted folder is gone,
                // so the image was moved, not copied.
                Assert.Equal("root", File.ReadAllText(Path.Combine(env.Dir, "PD", "Engine", "Pie64", "Root.vhd")));
                Assert.False(Directory.Exists(Path.Combine(extracted, "Pie64")));
                // Deploying records the VM in VmList.
                Assert.Equal(new List<string> { "Pie64" }, InstallerProperties.VmList);
                // Dropping the singleton makes the reads below come from a new instance, though
                // each property reads the registry anyway.
                RegistryManager.ClearRegistryManagerInstance();
                Assert.Equal(InstallerProperties.PDDir, RegistryManager.Instance.UserDefinedDir);
                // InstallDir is stored with a trailing backslash, and UserDefinedDir without one.
                Assert.Equal(InstallerProperties.PFDir + "\\", RegistryManager.Instance.InstallDir);
                Assert.Equal("5.22.166.1003", RegistryManager.Instance.Version);
                Assert.Equal("guid-1", RegistryManager.Instance.UserGuid);
                Assert.False(RegistryManager.Instance.IsUpgrade);
                // A fresh install also writes a dump count of 1 under Windows Error Reporting's
                // LocalDumps key for the player executable.
                Assert.Equal(1, RegistryUtils.GetRegistryValue(
                    "SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting\\LocalDumps\\HD-Player.exe", "DumpCount", 0));
            }
        }

        [Fact]
        public void UpgradeDeploysImagesFromFolderAndZipAndCarriesTheOldVmOver()
        {
            using (var env = new TestEnv())
            {
                // The old install: its registry, conf, logs, VM and user data.
                string oldPD = env.Folder("PD");
                string oldVm = env.Folder("PD", "Engine", "Pie64");
                // The old global settings file; once it is deleted, the engine data upgrade fails.
                File.WriteAllText(Path.Combine(env.Folder("PD", "Engine", "Manager"), "BstkGlobal.xml"), "<old/>");
                File.WriteAllText(Path.Combine(oldPD, "brilalix.conf"), "bst.installed_images=Pie64,Nougat32");
                File.WriteAllText(Path.Combine(env.Folder("PD", "Logs"), "Player.log"), "old log");
                File.WriteAllText(Path.Combine(env.Folder("PD", "Engine", "UserData", "SharedFolder"), "photo.png"), "photo");
                File.WriteAllText(Path.Combine(env.Folder("PD", "Engine", "UserData", "InputMapper"), "game.cfg"), "keys");
                // Scripts under both launcher names, and the metadata restored after them.
                string userFiles = env.Folder("PD", "Engine", "UserData", "InputMapper", "UserFiles");
                File.WriteAllText(Path.Combine(userFiles, "com.brilalix.launcher.cfg"), "legacy");
                File.WriteAllText(Path.Combine(userFiles, "com.uncube.launcher3.cfg"), "current");
                File.WriteAllText(Path.Combine(oldPD, "Engine", "UserData", "MimMetaData.json"), "{}");
                File.WriteAllText(Path.Combine(oldVm, "Data.vhd"), "user data");
                File.WriteAllText(Path.Combine(oldVm, "Root.vhd"), "old root");
                // The old VM's data disk is declared as VDI, although its file is Data.vhd; after
                // the upgrade it is named Data.vdi.
                WriteBstk(Path.Combine(oldVm, "Pie64.bstk"), "{old-root}", "{old-data}", "Data.vhd", "VDI");
                // A clone of the image, whose root disk is the default VM's.
                string oldClone = env.Folder("PD", "Engine", "Pie64_1");
                File.WriteAllText(Path.Combine(oldClone, "Data.vhd"), "clone data");
                // The clone reaches the shared root disk through ..\Pie64\ and keeps its own data
                // disk in VHD format.
                WriteBstk(Path.Combine(oldClone, "Pie64_1.bstk"), "{old-root}", "{clone-data}", "Data.vhd", "VHD", "..\\Pie64\\");
                RegistryManager.Instance.Version = "5.21.700.1000";
                RegistryManager.Instance.UserDefinedDir = oldPD;
                RegistryManager.Instance.LogDir = Path.Combine(oldPD, "Logs") + "\\";
                using (RegistryKey config = RegistryUtils.InitKey("Software\\BrilaLix_nxt\\Config"))
                {
                    // A string array is stored as a multi-string value listing both the VM and its
                    // clone.
                    config.SetValue("VmList", new[] { "Pie64", "Pie64_1" });
                }

                // What this installer brings: Pie64 extracted, Nougat32 as a downloaded zip.
                string newImage = env.Folder("extracted", "Pie64");
                File.WriteAllText(Path.Combine(newImage, "Root.vhd"), "new root");
                File.WriteAllText(Path.Combine(newImage, "Data.vhdx"), "empty data");
                // The new image brings fresh disk uuids; only its root uuid carries into the
                // upgraded machine file.
                WriteBstk(Path.Combine(newImage, "Pie64.bstk"), "{new-root}", "{new-data}", "Data.vhdx", "VHDX");
                string nougat = env.Folder("zip", "Nougat32");
                File.WriteAllText(Path.Combine(nougat, "oem_Nougat32.cfg"), "oem");
                string downloads = env.Folder("downloads");
                // CreateFromDirectory without the base folder puts oem_Nougat32.cfg at the
                // archive's root, and the file ends up directly under the new Engine folder.
                ZipFile.CreateFromDirectory(nougat, Path.Combine(downloads, "Nougat32_5.2.110.1003.zip"));

                // App makes the extraction folder the current one. Mono cannot read a folder's
                // access control, which the same-drive move asks for first, so the extraction
                // folder is given relative here: on another "drive", the image is copied over.
                Environment.CurrentDirectory = env.Dir;
                // This path is relative, so it resolves against the current directory set just
                // above; reversing these two lines would point it somewhere else.
                InstallerProperties.InstallerExtractedDir = "extracted";
                InstallerProperties.MainInstallerFolderPath = downloads;
                InstallerProperties.IsUpgrade = true;
                InstallerProperties.OldVersion = "5.21.700.1000";
                InstallerProperties.PDDir = InstallerProperties.PDDirExisting = oldPD;
                // The upgraded data goes to a sibling folder ending in .new, while the old PD
                // stays in place.
                InstallerProperties.PDDirNew = oldPD + ".new";
                InstallerProperties.PFDir = InstallerProperties.PFDirExisting = env.Folder("PF");
                InstallerProperties.OldLogsDir = RegistryManager.Instance.LogDir;
                InstallerProperties.UpgradableVms.Clear();
                env.Folder("PD.new", "Engine", "Manager");

                var upgrade = new UpgradeInstall();
                // GuestImageListToUpgrade gives Pie64 then Nougat32, the same names in the same
                // order as the old conf's bst.installed_images.
                InstallerProperties.ImageList = upgrade.GuestImageListToUpgrade;
                Assert.Equal(new List<string> { "Pie64", "Nougat32" }, InstallerProperties.ImageList);
                // The deploy, registry and engine data upgrade jobs run in this order, and each
                // returns 0.
                Assert.Equal(0, upgrade.DeployGuestImages());
                Assert.Equal(0, RegistryCreator.CreateBrilaLixRegistry());
                Assert.Equal(0, new ImageBasedUpgradeManager().HandleEngineDataUpgrade());

                string newEngine = Path.Combine(oldPD + ".new", "Engine");
                string newVm = Path.Combine(newEngine, "Pie64");
                // The extracted image folder was moved away, just as in the fresh install.
                Assert.False(Directory.Exists(newImage));
                Assert.Equal("oem", File.ReadAllText(Path.Combine(newEngine, "oem_Nougat32.cfg")));
                Assert.Equal("new root", File.ReadAllText(Path.Combine(newVm, "Root.vhd")));
                // The new root disk replaces the old one, and the new image's empty data disk is
                // dropped.
                Assert.False(File.Exists(Path.Combine(newVm, "Data.vhdx")));
                // The old data disk is a second name of the same file, not a copy.
                File.AppendAllText(Path.Combine(oldVm, "Data.vhd"), " and more");
                Assert.Equal("user data and more", File.ReadAllText(Path.Combine(newVm, "Data.vdi")));
                XmlDocument bstk = new XmlDocument();
                bstk.Load(Path.Combine(newVm, "Pie64.bstk"));
                var ns = new XmlNamespaceManager(bstk.NameTable);
                ns.AddNamespace("b", Ns);
                // In the upgraded machine file, the root disk entry and port 0 carry the new
                // image's root uuid. The data disk keeps its old uuid and its VDI format under the
                // new name.
                Assert.Equal("{new-root}", bstk.SelectSingleNode("//b:HardDisk[@location='Root.vhd']/@uuid", ns).Value);
                Assert.Equal("VDI", bstk.SelectSingleNode("//b:HardDisk[@location='Data.vdi']/@format", ns).Value);
                Assert.Equal("{new-root}", bstk.SelectSingleNode("//b:AttachedDevice[@port='0']/b:Image/@uuid", ns).Value);
                Assert.Equal("{old-data}", bstk.SelectSingleNode("//b:AttachedDevice[@port='1']/b:Image/@uuid", ns).Value);
                // The clone is rewritten too: its port 0 follows the new root uuid, and its data
                // disk keeps both its format and its content.
                bstk.Load(Path.Combine(newEngine, "Pie64_1", "Pie64_1.bstk"));
                Assert.Equal("{new-root}", bstk.SelectSingleNode("//b:AttachedDevice[@port='0']/b:Image/@uuid", ns).Value);
                Assert.Equal("VHD", bstk.SelectSingleNode("//b:HardDisk[@location='Data.vhd']/@format", ns).Value);
                Assert.Equal("clone data", File.ReadAllText(Path.Combine(newEngine, "Pie64_1", "Data.vhd")));
                // Global settings, user data, scripts, metadata and old logs are all carried into
                // the .new folder.
                Assert.Equal("<old/>", File.ReadAllText(Path.Combine(newEngine, "Manager", "BstkGlobal.xml")));
                Assert.Equal("photo", File.ReadAllText(Path.Combine(newEngine, "UserData", "SharedFolder", "photo.png")));
                // Only the current launcher's script is checked here.
                Assert.Equal("current", File.ReadAllText(Path.Combine(newEngine, "UserData", "InputMapper", "UserFiles", "com.uncube.launcher3.cfg")));
                Assert.Equal("{}", File.ReadAllText(Path.Combine(newEngine, "UserData", "MimMetaData.json")));
                Assert.Equal("old log", File.ReadAllText(Path.Combine(oldPD + ".new", "Logs", "Player.log")));

                File.Delete(Path.Combine(oldPD, "Engine", "Manager", "BstkGlobal.xml"));
                // When run again without the old BstkGlobal.xml, the upgrade returns -61 instead
                // of 0.
                Assert.Equal(-61, new ImageBasedUpgradeManager().HandleEngineDataUpgrade());
            }
        }

        [Fact]
        public void RollbackFreshRemovesTheNewFoldersDriverAndRegistry()
        {
            using (var env = new TestEnv())
            {
                // PFDirNew and PDDirNew name the folders that rollback is expected to delete.
                InstallerProperties.PFDir = InstallerProperties.PFDirNew = env.Folder("PF", "bin");
                InstallerProperties.PDDir = InstallerProperties.PDDirNew = env.Folder("PD", "Engine");
                InstallerProperties.ImageList = new List<string> { "Pie64" };
                // A Version value gives rollback some registry content to remove.
                RegistryManager.Instance.Version = "5.22.166.1003";
                Environment.SetEnvironmentVariable("SC_SERVICES_DIR", env.Folder("services"));
                // The driver service must exist before rollback, and creating it has to return
                // exit code 0.
                Assert.Equal(0, RunCommand.RunCmd("sc.exe", "create BrilaLixDrv_nxt type= kernel").ExitCode);

                Assert.Equal(0, Rollback.RollbackFresh());

                Assert.False(Directory.Exists(InstallerProperties.PFDirNew));
                Assert.False(Directory.Exists(InstallerProperties.PDDirNew));
                Assert.Contains("FAILED 1060", RunCommand.RunCmd("sc.exe", "query BrilaLixDrv_nxt").StdOut);
                // The Version value reads back empty, which shows that the registry values were
                // removed.
                Assert.Equal("", (string)RegistryUtils.GetRegistryValue("Software\\BrilaLix_nxt", "Version", ""));
            }
        }

        [Fact]
        public void RollbackUpgradePutsTheOldFoldersBack()
        {
            using (var env = new TestEnv())
            {
                // A swap that stopped halfway: program files swapped, data still beside its copy.
                string pf = env.Folder("PF");
                File.WriteAllText(Path.Combine(env.Folder("PF.old"), "old.exe"), "old");
                File.WriteAllText(Path.Combine(env.Folder("PD"), "brilalix.conf"), "old conf");
                env.Folder("PD.new", "Engine");
                InstallerProperties.PFDir = InstallerProperties.PFDirExisting = pf;
                InstallerProperties.PFDirNew = pf + ".new";
                InstallerProperties.PDDir = InstallerProperties.PDDirExisting = Path.Combine(env.Dir, "PD");
                InstallerProperties.PDDirNew = InstallerProperties.PDDir + ".new";
                InstallerProperties.ImageList = new List<string> { "Pie64" };

                // Rollback moves PF.old back into PF and removes PF.old, then deletes PD.new while
                // PD keeps its contents.
                Assert.Equal(0, Rollback.RollbackUpgrade());

                Assert.Equal("old", File.ReadAllText(Path.Combine(pf, "old.exe")));
                Assert.False(Directory.Exists(pf + ".old"));
                Assert.Equal("old conf", File.ReadAllText(Path.Combine(env.Dir, "PD", "brilalix.conf")));
                Assert.False(Directory.Exists(InstallerProperties.PDDirNew));
            }
        }

        /// <summary>
        /// Writes a minimal machine file with two disks in its media registry: the root at
        /// rootFolder plus Root.vhd, and the data disk as given. They are attached by uuid to ports
        /// 0 and 1, and the machine name is always Pie64, even for the clone.
        /// </summary>
        private static void WriteBstk(string path, string rootUuid, string dataUuid, string dataFile, string dataFormat,
            string rootFolder = "")
        {
            // The placeholders are 0 namespace, 1 root uuid, 2 data uuid, 3 data file, 4 data
            // format and 5 root folder; the root disk is always VHD.
            File.WriteAllText(path, string.Format(
                "<VirtualBox xmlns=\"{0}\"><Machine name=\"Pie64\"><MediaRegistry><HardDisks>" +
                "<HardDisk uuid=\"{1}\" location=\"{5}Root.vhd\" format=\"VHD\"/>" +
                "<HardDisk uuid=\"{2}\" location=\"{3}\" format=\"{4}\"/>" +
                "</HardDisks></MediaRegistry><StorageControllers><StorageController name=\"SATA\">" +
                "<AttachedDevice port=\"0\"><Image uuid=\"{1}\"/></AttachedDevice>" +
                "<AttachedDevice port=\"1\"><Image uuid=\"{2}\"/></AttachedDevice>" +
                "</StorageController></StorageControllers></Machine></VirtualBox>",
                Ns, rootUuid, dataUuid, dataFile, dataFormat, rootFolder));
        }
    }
}
