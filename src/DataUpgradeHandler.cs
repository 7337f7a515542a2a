/*
 * Moves user and virtual machine data from an existing installation's data folder (PDDirExisting)
 * into the new one (PDDirNew) during an upgrade. Large files are hard-linked where possible, and
 * smaller folders are copied. HandleEngineDataUpgrade sets the two static data-directory fields,
 * then runs, in order, the Android instance restore, the user-data restore and the log restore,
 * and these read those fields. Each Android instance folder is renamed to a Nougat32 name, and its
 * .bstk XML and the BstkGlobal.xml registry are rewritten to match. Most failures set a flag in
 * InstallerStats.InstallerComment and are logged. Only the engine path returns a negative code.
 */
namespace BrilaLix.Installer
{
	using BrilaLix.Common;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Text;
	using System.Xml.Serialization;

	/// <summary>
	/// Holds only static members. sOldDataDir and sNewDataDir are shared by the engine-upgrade
	/// methods, so those methods only give correct paths after HandleEngineDataUpgrade has set the
	/// fields.
	/// </summary>
	public class DataUpgradeHandler
	{
		/// <summary>
		/// Engine data folder of the previous install. It is either PDDirExisting\Engine, or
		/// PDDirExisting itself when special handling is on.
		/// </summary>
		private static string sOldDataDir;

		/// <summary>
		/// Always PDDirNew\Engine once HandleEngineDataUpgrade has run.
		/// </summary>
		private static string sNewDataDir;

        /// <summary>
        /// Evaluated once by the static initializer, so a later change to InstallerProperties.PFDir
        /// is not reflected here.
        /// </summary>
        internal static string sPlusDeviceDLLPath = Path.Combine(InstallerProperties.PFDir, "HD-Plus-Devices.dll");

        /// <summary>
        /// Format string for an instance's config file: instance "Android_1" gives
        /// "Android_1.bstk".
        /// </summary>
        private static string sAndroidBstkFileName = "{0}.bstk";

        private static string sAndroidBstkPrevFileName = "{0}.bstk-prev";

		private const string sImageNameToReplace = "Nougat32";

		/// <summary>
		/// Always returns 0. The Promo and Helper links sit in separate try blocks, so an exception
		/// while linking Promo still lets Helper be attempted.
		/// </summary>
		public static int HandleClientDataUpgrade(string srcDir)
		{
			Logger.Info("HandleClientDataUpgrade start");
			try
			{
				string newClientDir = Path.Combine(InstallerProperties.PDDirNew, "Client");
				// A null, empty or missing srcDir skips the step silently, with no flag set.
				if (!string.IsNullOrEmpty(srcDir) && Directory.Exists(srcDir))
				{
					string srcPromoDir = Path.Combine(srcDir, "Promo");
					string destPromoDir = Path.Combine(newClientDir, "Promo");
					// Unlike the Helper step, this step does not check that srcPromoDir exists.
					// That case is left to CreateHardLinkForDirectory.
					if (!CommonInstallUtils.CreateHardLinkForDirectory(srcPromoDir, destPromoDir))
					{
						InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_CREATE_HARDLINK;
						Logger.Warning("Could not create hardlink for {0}", srcPromoDir);
					}
				}
			}
			catch (Exception ex)
			{
				InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_RESTORE_CLIENT_DATA;
				Logger.Warning("Exception in restoring client data. Ex: " + ex.ToString());
			}
			try
			{
				string newClientDir = Path.Combine(InstallerProperties.PDDirNew, "Client");
				if (!string.IsNullOrEmpty(srcDir) && Directory.Exists(srcDir))
				{
					string srcHelperDir = Path.Combine(srcDir, "Helper");
					string destHelperDir = Path.Combine(newClientDir, "Helper");
					if (Directory.Exists(srcHelperDir))
					{
						if (!CommonInstallUtils.CreateHardLinkForDirectory(srcHelperDir, destHelperDir))
						{
							InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_CREATE_HARDLINK;
							Logger.Warning("Could not create hardlink for {0}", srcHelperDir);
						}
					}
				}
			}
			catch (Exception ex)
			{
				InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_RESTORE_HELPER_DATA;
				Logger.Warning("Exception in restoring helper data. Ex: " + ex.ToString());
			}
			Logger.Info("HandleClientDataUpgrade end");
			return 0;
		}

		/// <summary>
		/// Returns 0 on success, -44 when no old data folder is known, or the nonzero code from
		/// RestoreOldAndroidData. User data and logs are restored only after the Android data
		/// succeeds.
		/// </summary>
		public static int HandleEngineDataUpgrade()
		{
			Logger.Info("HandleEngineDataUpgrade start for non-image based");
			DataUpgradeHandler.sOldDataDir = Path.Combine(InstallerProperties.PDDirExisting, "Engine");
			if (InstallerProperties.IsSpecialHandlingForDataDir)
			{
				DataUpgradeHandler.sOldDataDir = InstallerProperties.PDDirExisting;
			}
			DataUpgradeHandler.sNewDataDir = Path.Combine(InstallerProperties.PDDirNew, "Engine");
			// Path.Combine with a non-empty first part never yields an empty string. So this check
			// can only trip on the special-handling branch, when PDDirExisting itself is empty.
			if (string.IsNullOrEmpty(DataUpgradeHandler.sOldDataDir))
			{
				return -44;
			}
			int ret = DataUpgradeHandler.RestoreOldAndroidData();
			if (0 != ret)
			{
				return ret;
			}
			DataUpgradeHandler.RestoreOldUserData();
			DataUpgradeHandler.RestoreOldLogs();
			return 0;
		}

		internal static void RestoreOldUserData()
		{
			string srcUserDataPath = Path.Combine(DataUpgradeHandler.sOldDataDir, "UserData");
			string destUserDataPath = Path.Combine(DataUpgradeHandler.sNewDataDir, "UserData");
			DataUpgradeHandler.RestoreOldUserData(srcUserDataPath, destUserDataPath);
		}

		/// <summary>
		/// Any exception not caught per file ends the whole method early. For example, a missing
		/// InputMapper folder makes GetFiles throw, so UserFiles and UserScripts are not copied,
		/// and the gadget flag is set.
		/// </summary>
		internal static void RestoreOldUserData(string srcUserDataPath, string destUserDataPath)
		{
			try
			{
				string sourceDir = Path.Combine(srcUserDataPath, "SharedFolder");
				string destDir = Path.Combine(destUserDataPath, "SharedFolder");
				Utils.CopyRecursive(sourceDir, destDir, true);
				string srcInputMapperDir = Path.Combine(srcUserDataPath, "InputMapper");
				string destInputMapperDir = Path.Combine(destUserDataPath, "InputMapper");
				string[] files = Directory.GetFiles(srcInputMapperDir);
				foreach (string file in files)
				{
					try
					{
						// The extension check is case-sensitive, so "keys.CFG" is not copied.
						if (Path.GetExtension(file) == ".cfg")
						{
							// overwrite is false, so a .cfg already in the new install makes
							// File.Copy throw. The empty catch then keeps the new file and moves
							// on to the next one.
							File.Copy(file, Path.Combine(destInputMapperDir, Path.GetFileName(file)), false);
						}
					}
					catch
					{
					}
				}
				if (InstallerProperties.KeepOldKeyMappings)
				{
					string srcUserFilesDir = Path.Combine(srcUserDataPath, "InputMapper\\UserFiles");
					string destUserFilesDir = Path.Combine(destUserDataPath, "InputMapper\\UserFiles");
					Utils.CopyRecursive(srcUserFilesDir, destUserFilesDir, true);
				}
				string srcUserScriptsDir = Path.Combine(srcUserDataPath, "InputMapper\\UserScripts");
				if (Directory.Exists(srcUserScriptsDir))
				{
					string destUserScriptsDir = Path.Combine(destUserDataPath, "InputMapper\\UserScripts");
					Utils.CopyRecursive(srcUserScriptsDir, destUserScriptsDir, true);
				}
			}
			catch (Exception ex)
			{
				InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_RESTORE_GADGET_DATA;
				Logger.Warning(ex.ToString());
			}
		}

		private static void RestoreOldLogs()
		{
			string oldLogsDir = InstallerProperties.OldLogsDir;
			string newLogsDir = Path.Combine(InstallerProperties.PDDirNew, "Logs");
			// The version read from the registry is passed on to CommonInstallUtils.RestoreOldLogs
			// together with both log folders.
			string version = CommonInstallUtils.GetVersion(InstallerProperties.RegistryBasePath);
			CommonInstallUtils.RestoreOldLogs(oldLogsDir, newLogsDir, version);
		}

		/// <summary>
		/// Copy errors are only logged. No InstallerComment flag is set, and the caller is not
		/// told.
		/// </summary>
		public static void HandleCefCacheDataUpgrade()
		{
			try
			{
				Logger.Info("Restoring old cef cache data");
				string sourceDir = Path.Combine(InstallerProperties.PDDirExisting, "CefData\\Cache");
				string destDir = Path.Combine(InstallerProperties.PDDirNew, "CefData\\Cache");
				if (Directory.Exists(sourceDir))
				{
					Utils.CopyRecursive(sourceDir, destDir, true);
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Exception in copying cef cache data during upgrade " + ex.ToString());
			}
		}

		public static void HandleBTVInUpgrade()
		{
			try
			{
				Logger.Info("HandleBTVInUpgrade start");
				string sourceDir = Path.Combine(InstallerProperties.PDDirExisting, "BTV");
				string destDir = Path.Combine(InstallerProperties.PDDirNew, "BTV");
				if (Directory.Exists(sourceDir))
				{
					Utils.CopyRecursive(sourceDir, destDir, true);
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Exception in copying btv data during upgrade " + ex.ToString());
			}
		}

		/// <summary>
		/// The VM manager file is handled first. If it is missing, -41 is returned before any
		/// instance folder is touched. Errors caught below map to -14 when the disk is full and to
		/// -46 otherwise.
		/// </summary>
		private static int RestoreOldAndroidData()
		{
			Logger.Info("In RestoreOldAndroidData");
			App.LogInstallerProperties();
			Logger.Info("Value of sOldDataDir :" + DataUpgradeHandler.sOldDataDir);
			try
			{
				if (!DataUpgradeHandler.CopyVBoxManagerFile(DataUpgradeHandler.sOldDataDir, DataUpgradeHandler.sNewDataDir))
				{
					return -41;
				}
				foreach (string oldVmDir in Directory.GetDirectories(DataUpgradeHandler.sOldDataDir))
				{
					Logger.Info("Path in engine folder list :{0}", oldVmDir);
					DirectoryInfo directoryInfo = new DirectoryInfo(oldVmDir);
					string oldVmName = directoryInfo.Name;
					// StartsWith here is culture-sensitive and case-sensitive. Only folders such
					// as "Android" or "Android_2" are restored, and folders like "Manager" are
					// skipped.
					if (!oldVmName.StartsWith("Android"))
					{
						continue;
					}
					string srcVmDir = Path.Combine(DataUpgradeHandler.sOldDataDir, oldVmName);
					// The prebundled VDI UID is always read from the base Android\Android.bstk,
					// even for other instances, and the same UID is passed to each of them.
					string bstkFile = Path.Combine(Path.Combine(DataUpgradeHandler.sOldDataDir, "Android"), string.Format(DataUpgradeHandler.sAndroidBstkFileName, "Android"));
					string prebundledVdiUid = CommonInstallUtils.GetPrebundledVdiUid(bstkFile);
					// Replace changes every occurrence: "Android_2" becomes "Nougat32_2", and
					// "Android" becomes "Nougat32".
					string newVmName = oldVmName.Replace("Android", "Nougat32");
					string destVmDir = Path.Combine(DataUpgradeHandler.sNewDataDir, newVmName);
					DataUpgradeHandler.RestoreAndroidInstances(srcVmDir, destVmDir, oldVmName, newVmName, prebundledVdiUid);
				}
				string newBaseVmDir = Path.Combine(DataUpgradeHandler.sNewDataDir, "Nougat32");
				string filePath = Path.Combine(newBaseVmDir, "Android.bstk.in");
				// The new base instance's Android.bstk.in template is skipped by
				// RestoreAndroidInstances, so it is patched here in place under PDDirNew.
				Utils.ReplaceOldVirtualBoxNamespaceWithNew(filePath);
				return 0;
			}
			catch (Exception ex)
			{
				Logger.Error("Got exception when handling upgrade ex:{0}", ex.ToString());
				if (CommonInstallUtils.IsDiskFull(ex))
				{
					// The free space of the new data drive is logged to help diagnose the
					// disk-full case.
					DriveInfo driveInfo = new DriveInfo(InstallerProperties.PDDirNew);
					long availableFreeSpace = driveInfo.AvailableFreeSpace;
					Logger.Info("SpaceAvailable is {0} in path {1}", availableFreeSpace, InstallerProperties.PDDirNew);
					return -14;
				}
				return -46;
			}
		}

		/// <summary>
		/// Errors are logged and rethrown, so the caller decides whether a gadget failure is fatal.
		/// </summary>
		private static void RestoreGadgetData(string srcUserDataPath, string destUserDataPath)
		{
			try
			{
				string sourceDir = Path.Combine(srcUserDataPath, "Gadget");
				string destGadgetDataDir = Path.Combine(destUserDataPath, "Gadget");
				if (!DataUpgradeHandler.RestoreGadgetDirFiles(sourceDir, destGadgetDataDir))
				{
					InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_RESTORE_APP_JSON;
					Logger.Warning("RestoreAppsJsonFiles returns false");
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Some error occured in copying gadget data err: " + ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// The try wraps the whole loop, so one unreadable or invalid JSON file stops the
		/// processing of all files after it.
		/// </summary>
		private static void HandlingForMacroScriptFiles(string oldUserScriptsFolder)
		{
			try
			{
				string[] files = Directory.GetFiles(RegistryStrings.MacroRecordingsFolderPath);
				foreach (string file in files)
				{
					MacroRecording macroRecording = JsonConvert.DeserializeObject<MacroRecording>(File.ReadAllText(file), Utils.GetSerializerSettings());
					// The comparison trims and lowercases both sides. With file "Farm.json", a
					// Name of " farm" is left as it is, while a Name of "Loop" is rewritten to
					// "Farm".
					if (macroRecording != null && macroRecording.Name != null && !macroRecording.Name.Trim().ToLower().Equals(Path.GetFileNameWithoutExtension(file).Trim()
						.ToLower()))
					{
						macroRecording.Name = Path.GetFileNameWithoutExtension(file);
						JsonSerializerSettings jsonSerializerSettings = Utils.GetSerializerSettings();
						// The settings object comes from GetSerializerSettings. Indented
						// formatting is set only on the copy used for writing.
						jsonSerializerSettings.Formatting = Formatting.Indented;
						string value = JsonConvert.SerializeObject(macroRecording, jsonSerializerSettings);
						// GetFiles returns rooted paths, so Path.Combine returns file itself and
						// the same file is overwritten.
						File.WriteAllText(Path.Combine(RegistryStrings.MacroRecordingsFolderPath, file), value);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Exception in upgrade handling for macro script: " + ex.ToString());
			}
		}

		/// <summary>
		/// The conversion check runs outside the per-file try, so an exception from it reaches the
		/// caller before any file is handled.
		/// </summary>
		private static void HandlingForUserCfgfiles(string oldUserFilesDir, string newUserFilesDir)
		{
			bool isConversionRequired = DataUpgradeHandler.CheckIfConfigConversionRequired();
			foreach (string file in Directory.GetFiles(oldUserFilesDir))
			{
				try
				{
					FileInfo fileInfo = new FileInfo(file);
					string destPath = Path.Combine(newUserFilesDir, fileInfo.Name);
					// Every file is parsed even when it is only converted. One unparsable file
					// is logged and flagged below, and the loop goes on with the rest.
					JObject jObject = JObject.Parse(File.ReadAllText(fileInfo.FullName));
					if (isConversionRequired)
					{
						// Files from installs older than the threshold are converted to version
						// "17" straight into the destination. If conversion fails, the raw file is
						// copied instead, and the version-16 branch is never used for them.
						if (!ConfigConverter.Convert(file, Path.Combine(newUserFilesDir, fileInfo.Name), "17", false, true))
						{
							Logger.Warning("Could not convert file {0}. Copy file to destination folder", fileInfo.Name);
							File.Copy(file, destPath, true);
						}
						continue;
					}
					int? configVersion = ConfigConverter.GetConfigVersion(jObject);
					// A file with no version is copied unchanged. For example, version 14 with an
					// Images array has each ControlSchemes entry's Images converted, and MetaData
					// becomes Comment "Generated automatically from ver 14" and ParserVersion 16.
					if (configVersion.GetValueOrDefault() < 16 && configVersion.HasValue && Utils.CheckIfImagesArrayPresentInCfg(jObject))
					{
						foreach (JObject controlScheme in jObject["ControlSchemes"])
						{
							controlScheme["Images"] = ConfigConverter.ConvertImagesArrayForPV16(controlScheme);
						}
						// The Comment is written before ParserVersion is overwritten, so it
						// records the old parser version. Swapping these two lines would always
						// print 16.
						jObject["MetaData"]["Comment"] = string.Format(CultureInfo.InvariantCulture, "Generated automatically from ver {0}", (int)jObject["MetaData"]["ParserVersion"]);
						jObject["MetaData"]["ParserVersion"] = 16;
						File.WriteAllText(destPath, jObject.ToString());
					}
					else
					{
						File.Copy(file, destPath, true);
					}
				}
				catch (Exception ex)
				{
					InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_RESTORE_GADGET_DATA;
					Logger.Error("Error in upgrading UserFiles" + ex.ToString());
				}
			}
			// The merge step runs even when a file above failed, and blocks until the process
			// exits.
			Process process = new Process();
			process.StartInfo.FileName = Path.Combine(InstallerProperties.PFDirNew, "Brilalix.exe");
			string newPDPath = InstallerProperties.PDDirNew ?? string.Empty;
			// A trailing backslash is doubled so that it does not escape the closing quote on the
			// Windows command line. For example, "C:\PD\" is passed as "C:\PD\\" followed by the
			// quote.
			string arguments = "--mergeCfg --newPDPath \"" + newPDPath + (newPDPath.EndsWith("\\") ? "\\" : string.Empty) + "\"";
			if (isConversionRequired)
			{
				arguments += " --isUpgradeFromImap13";
			}
			process.StartInfo.Arguments = arguments;
			process.Start();
			process.WaitForExit();
			process.Dispose();
		}

		/// <summary>
		/// "4.140.00.0000" parses as 4.140.0.0. For example, an OldVersion of "4.130.10.1002" is
		/// lower, so conversion is required. A null or malformed OldVersion makes the Version
		/// constructor throw.
		/// </summary>
		private static bool CheckIfConfigConversionRequired()
		{
			Version thresholdVersion = new Version("4.140.00.0000");
			Version oldVersion = new Version(InstallerProperties.OldVersion);
			return oldVersion < thresholdVersion;
		}

		/// <summary>
		/// Only top-level files are copied, and existing destination files are overwritten. A
		/// missing sourceDir throws from GetFiles, outside the per-file try.
		/// </summary>
		private static bool RestoreGadgetDirFiles(string sourceDir, string destGadgetDataDir)
		{
			DirectoryInfo directoryInfo = new DirectoryInfo(sourceDir);
			FileInfo[] files = directoryInfo.GetFiles();
			foreach (FileInfo fileInfo in files)
			{
				try
				{
					Logger.Info(fileInfo.FullName + " " + DateTime.Now.ToString());
					string name = fileInfo.Name;
					string fullName = fileInfo.FullName;
					// The "apps_android" prefix is matched case-insensitively, but
					// "systemApps.json" must match exactly. These files are not carried over.
					if (name.ToLower().StartsWith("apps_android") || name.Equals("systemApps.json"))
					{
						continue;
					}
					fileInfo.CopyTo(Path.Combine(destGadgetDataDir, name), true);
				}
				catch (Exception ex)
				{
					Logger.Error("Error while copying Gadget files :{0} {1}", fileInfo.Name, ex.ToString());
				}
			}
			return true;
		}

		/// <summary>
		/// Returns false only when the old BstkGlobal.xml is missing. Otherwise the copy is
		/// rewritten, either through XML deserialization on the special-handling path or by plain
		/// text replacement.
		/// </summary>
		private static bool CopyVBoxManagerFile(string backupDataDir, string dataDir)
		{
			Logger.Info("In CopyVBoxManagerFile");
			string newManagerFile = Path.Combine(dataDir, "Manager\\BstkGlobal.xml");
			string oldManagerFile = Path.Combine(backupDataDir, "Manager\\BstkGlobal.xml");
			if (!File.Exists(oldManagerFile))
			{
				return false;
			}
			File.Copy(oldManagerFile, newManagerFile, true);
			if (InstallerProperties.IsSpecialHandlingForDataDir)
			{
				Logger.Info("Copying BstkGlobal.xml file from {0} to {1}", oldManagerFile, newManagerFile);
				VirtualBox managerConfig = DataUpgradeHandler.GetVBoxManagerSerializedObject(newManagerFile);
				// Entries are renamed by index to the restored instance folders: 0 becomes
				// "Nougat32", 1 becomes "Nougat32_1", and so on. The registry order must match the
				// instance folder numbering. Paths are built under PDDir\Engine.
				for (int i = 0; i < managerConfig.Global.MachineRegistry.MachineEntry.Count; i++)
				{
					string vmName = "Nougat32";
					if (i != 0)
					{
						vmName = $"{vmName}_{i}";
					}
					MachineEntry machineEntry = managerConfig.Global.MachineRegistry.MachineEntry[i];
					string engineDir = Path.Combine(InstallerProperties.PDDir, "Engine");
					// Entry 1, for example, becomes PDDir\Engine\Nougat32_1\Nougat32_1.bstk. Note
					// that the root is PDDir, not PDDirNew.
					machineEntry.Src = Path.Combine(engineDir, $"{vmName}\\{vmName}.bstk");
				}
				DataUpgradeHandler.WriteToVMManagerFile(newManagerFile, managerConfig);
				return true;
			}
			// Turns every "Android" in the copied registry into "Nougat32", which matches the
			// folder renaming done in RestoreOldAndroidData.
			DataUpgradeHandler.FixPathInVmFiles(newManagerFile);
			return true;
		}

		/// <summary>
		/// Only SDCard.vdi and Data.vdi are hard-linked, so these disk images share storage with
		/// the old install instead of being copied. A failed link throws, which stops the remaining
		/// files.
		/// </summary>
		private static void CopyDataAndSdCard(string backupDataDir, string newDataDir, string vm)
		{
			string destVmDir = Path.Combine(newDataDir, vm);
			string srcVmDir = Path.Combine(backupDataDir, vm);
			string[] files = Directory.GetFiles(srcVmDir);
			foreach (string file in files)
			{
				string fileName = Path.GetFileName(file);
				if (!(fileName == "SDCard.vdi") && !(fileName == "Data.vdi"))
				{
					continue;
				}
				if (File.Exists(Path.Combine(destVmDir, fileName)))
				{
					File.Delete(Path.Combine(destVmDir, fileName));
				}
				if (!CommonInstallUtils.CreateHardLinkForFile(file, Path.Combine(destVmDir, Path.GetFileName(file))))
				{
					throw new Exception("Failed to create hard link for " + file);
				}
			}
		}

		private static void RestoreAndroidInstances(string srcPath, string destPath, string oldVmName, string newVmName, string prebundledVdiUid)
		{
			Logger.Info("In Restore Android instances restoring vm:{0} src:{1} to dest:{2}", oldVmName, srcPath, destPath);
            // A folder is created only for non-base instances. For "Android", the destination
            // Nougat32 folder is not created here.
            if (!Directory.Exists(destPath) && oldVmName != "Android")
			{
				Directory.CreateDirectory(destPath);
			}
			string[] files = Directory.GetFiles(srcPath);
			foreach (string file in files)
			{
				string fileName = Path.GetFileName(file);
				if (fileName == string.Format(DataUpgradeHandler.sAndroidBstkFileName, oldVmName))
				{
					DataUpgradeHandler.HandleAndroidBSTKFile(srcPath, destPath, fileName, oldVmName, prebundledVdiUid);
					continue;
				}
				// The .bstk-prev file is used only as a fallback when the instance has no .bstk,
				// and it is then rewritten like the main config file.
				if (fileName == string.Format(DataUpgradeHandler.sAndroidBstkPrevFileName, oldVmName) && !File.Exists(Path.Combine(srcPath, string.Format(DataUpgradeHandler.sAndroidBstkFileName, oldVmName))))
				{
					DataUpgradeHandler.HandleAndroidBSTKFile(srcPath, destPath, fileName, oldVmName, prebundledVdiUid);
					continue;
				}
				// These files are never linked: boot and root images, the prebundled image, the
				// base template and backup, and any name containing "Root_" in any case.
				if (fileName == "fastboot.vdi" || fileName == "Root.vdi" || fileName == "Prebundled.vdi" || fileName == "Android.bstk-prev" || fileName == "Android.bstk.in" || fileName.Contains("Root_", StringComparison.InvariantCultureIgnoreCase))
				{
					continue;
				}
				string destFile = Path.Combine(destPath, fileName);
				if (File.Exists(destFile))
				{
					File.Delete(destFile);
				}
				// Every other file is hard-linked under its unchanged name, after any existing
				// destination file has been deleted. A failure throws to the caller, which ends
				// the whole Android restore with -46.
				if (!CommonInstallUtils.CreateHardLinkForFile(file, Path.Combine(destPath, Path.GetFileName(file))))
				{
					throw new Exception("Failed to create hard link for " + file);
				}
			}
		}

		private static void HandleAndroidBSTKFile(string srcFolder, string destFolder, string fileName, string oldVmName, string prebundledVdiUid)
		{
			string sourceFileName = Path.Combine(srcFolder, fileName);
			// The destination name keeps the suffix: "Android_1.bstk" becomes "Nougat32_1.bstk",
			// and a fallback "Android_1.bstk-prev" becomes "Nougat32_1.bstk-prev".
			string newFileName = fileName.Replace("Android", "Nougat32");
			string newVmName = oldVmName.Replace("Android", "Nougat32");
			string destFileName = Path.Combine(destFolder, newFileName);
			try
			{
				File.Copy(sourceFileName, destFileName, true);
				// The namespace is replaced before VBoxConfigFileHandler edits the file. The
				// text-wide FixPathInVmFiles runs last, after all the XML edits.
				Utils.ReplaceOldVirtualBoxNamespaceWithNew(destFileName);
				VBoxConfigFileHandler vBoxConfigFileHandler = new VBoxConfigFileHandler(sourceFileName, destFileName, oldVmName);
				vBoxConfigFileHandler.FixVmName(newVmName);
				vBoxConfigFileHandler.ModifyPathInAndroidBstkForNewInstallDir(DataUpgradeHandler.sPlusDeviceDLLPath, InstallerProperties.PDDir);
				vBoxConfigFileHandler.FixRootVdiEntry();
				if (!string.IsNullOrEmpty(prebundledVdiUid))
				{
					Logger.Info("Prebundled.vdi present with uid: " + prebundledVdiUid);
					vBoxConfigFileHandler.RemovePrebundleVdiFromBstk(prebundledVdiUid);
				}
				vBoxConfigFileHandler.AddExtraDataItemTSCOffSet();
				DataUpgradeHandler.FixPathInVmFiles(destFileName);
			}
			catch (Exception ex)
			{
				Logger.Error("An error occured while fixing Android.bstk");
				Logger.Error(ex.ToString());
				// The original exception is only logged. The caller receives a new exception that
				// names just the destination file.
				throw new Exception("Failed to fix paths in " + destFileName);
			}
		}

		private static void FixPathInVmFiles(string filePath)
		{
			string content = File.ReadAllText(filePath);
			// The replacement is case-sensitive and applies to the whole text, not only to paths.
			// Any "Android" substring, such as one inside a file name like "Android.bstk", becomes
			// "Nougat32".
			content = content.Replace("Android", "Nougat32");
			File.WriteAllText(filePath, content);
		}

		/// <summary>
		/// Deletes only top-level files before removing the folder. Directory.Delete without the
		/// recursive flag throws if a subfolder remains.
		/// </summary>
		private static void RemoveAllFiles(string path)
		{
			if (!Directory.Exists(path))
			{
				return;
			}
			string[] files = Directory.GetFiles(path);
			foreach (string file in files)
			{
				File.Delete(file);
			}
			Directory.Delete(path);
		}

		/// <summary>
		/// ReadAllText detects the encoding from any byte order mark, and otherwise decodes as
		/// UTF-8. The file is rewritten as UTF-16 little-endian with a byte order mark.
		/// </summary>
		private static void SaveFileInUnicode(string filePath)
		{
			string content = File.ReadAllText(filePath);
			using (StreamWriter streamWriter = new StreamWriter(filePath, false, Encoding.Unicode))
			{
				streamWriter.Write(content);
				streamWriter.Flush();
				streamWriter.Close();
			}
		}

		/// <summary>
		/// Deserialization errors are logged and return null. Errors from the namespace replacement
		/// or from opening the file still reach the caller.
		/// </summary>
		public static VirtualBox GetVirtualBoxSerializedObject(string filePath)
		{
			try
			{
				// A failure to re-encode is only logged, and deserialization goes ahead on the
				// file as it is.
				DataUpgradeHandler.SaveFileInUnicode(filePath);
			}
			catch (Exception ex)
			{
				Logger.Error("Failed to save file in unicode encoding... Err : " + ex.ToString());
			}
			Utils.ReplaceOldVirtualBoxNamespaceWithNew(filePath);
			FileStream fileStream = File.OpenRead(filePath);
			VirtualBox result = null;
			try
			{
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(VirtualBox));
				result = (VirtualBox)xmlSerializer.Deserialize(fileStream);
			}
			catch (Exception ex)
			{
				Logger.Error("An error occured while deserializing: " + ex.Message);
			}
			finally
			{
				fileStream.Close();
			}
			return result;
		}

		public static VirtualBox GetVBoxManagerSerializedObject(string filePath)
		{
			try
			{
				DataUpgradeHandler.SaveFileInUnicode(filePath);
			}
			catch (Exception ex)
			{
				Logger.Error("Failed to save file in unicode encoding... Err : " + ex.ToString());
			}
			Utils.ReplaceOldVirtualBoxNamespaceWithNew(filePath);
			using (FileStream fileStream = File.OpenRead(filePath))
			{
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(VirtualBox));
				// Unlike GetVirtualBoxSerializedObject, a deserialization error is not caught here
				// and reaches the caller; the file is closed either way.
				VirtualBox result = (VirtualBox)xmlSerializer.Deserialize(fileStream);
				return result;
			}
		}

		/// <summary>
		/// The XML is serialized into memory before the old file is deleted, so a serialization
		/// exception leaves the existing file untouched. StringWriter makes the declaration say
		/// utf-16, which matches the Encoding.Unicode writer.
		/// </summary>
		public static void WriteStreamToFile(string newAndroidBstkFile, VirtualBox vBoxConfigNew)
		{
			StringWriter stringWriter = new StringWriter();
			XmlSerializer xmlSerializer = new XmlSerializer(vBoxConfigNew.GetType());
			xmlSerializer.Serialize(stringWriter, vBoxConfigNew);
			if (File.Exists(newAndroidBstkFile))
			{
				File.Delete(newAndroidBstkFile);
			}
			using (StreamWriter streamWriter = new StreamWriter(newAndroidBstkFile, false, Encoding.Unicode))
			{
				streamWriter.Write(stringWriter.ToString());
				streamWriter.Flush();
			}
		}

		/// <summary>
		/// Works the same way as WriteStreamToFile, applied to the BstkGlobal.xml registry:
		/// serialize first, then delete, then write UTF-16.
		/// </summary>
		private static void WriteToVMManagerFile(string newBstkGlobalFile, VirtualBox vmManagerXmlConfig)
		{
			StringWriter stringWriter = new StringWriter();
			XmlSerializer xmlSerializer = new XmlSerializer(vmManagerXmlConfig.GetType());
			xmlSerializer.Serialize(stringWriter, vmManagerXmlConfig);
			if (File.Exists(newBstkGlobalFile))
			{
				File.Delete(newBstkGlobalFile);
			}
			using (StreamWriter streamWriter = new StreamWriter(newBstkGlobalFile, false, Encoding.Unicode))
			{
				streamWriter.Write(stringWriter.ToString());
				streamWriter.Flush();
			}
		}
	}
}
