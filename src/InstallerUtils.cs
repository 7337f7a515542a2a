using BrilaLix.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;

namespace BrilaLix.Installer
{
    public static class InstallerUtils
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateHardLinkW")]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        public static string GenerateUniqueInstallId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// The enum name of an error or exit code, e.g. -104 gives "HWGPUNotSupported"; a code no
        /// enum names, such as an install step's -61, stays a number.
        /// </summary>
        public static string ConvertIntToEnumString(int code)
        {
            foreach (Type type in new[] { typeof(MiErrorCodes), typeof(CustomErrorCode), typeof(InstallerErrors) })
            {
                if (Enum.IsDefined(type, code))
                {
                    return Enum.GetName(type, code);
                }
            }
            return code.ToString();
        }

        public static void LaunchHelpArticle(string article)
        {
            string url = string.Format("{0}/bs3/{1}?article={2}&oem={3}&locale={4}&image_name={5}",
                InstallerProperties.CloudHost, "help_articles", article, "nxt",
                string.IsNullOrEmpty(Customizations.Instance.HelpArticleLocale)
                    ? Globalization.FindClosestMatchingLocale(System.Threading.Thread.CurrentThread.CurrentCulture.Name)
                    : Customizations.Instance.HelpArticleLocale, Strings.ImageName);
            try
            {
                Process.Start(url);
            }
            catch (Exception ex)
            {
                Logger.Error("Not able to launch the url {0}. Ignoring Ex: {1}", url, ex.Message);
            }
        }

        /// <summary>
        /// Runs HD-GLCheck.exe from the extraction folder once per renderer and mode, passing
        /// "&lt;renderer&gt; &lt;mode&gt;" as numbers; exit code 0 means supported, and the first three
        /// lines of its output are the renderer, vendor and version. Each result goes into
        /// GlModeSupportedDataDict under that same key. False when the program is missing.
        /// </summary>
        public static bool GetGlSupportedDataForAllModes(List<GlProperty> glProperties, out bool isOpenGLSupported)
        {
            isOpenGLSupported = false;
            string glCheck = Path.Combine(InstallerProperties.InstallerExtractedDir, "HD-GLCheck.exe");
            if (!File.Exists(glCheck))
            {
                Logger.Error("GL check program not found: " + glCheck);
                return false;
            }
            foreach (GlProperty glProperty in glProperties)
            {
                string key = $"{(int)glProperty.Gl_renderer} {(int)glProperty.Gl_mode}";
                CmdRes res = RunCommand.RunCmd(glCheck, key, true, true);
                string[] lines = res.StdOut.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                InstallerProperties.GlModeSupportedDataDict[key] = new GlPropertyData
                {
                    glProperty = glProperty,
                    supported = res.ExitCode == 0,
                    glRendererString = lines.ElementAtOrDefault(0) ?? "",
                    glVendor = lines.ElementAtOrDefault(1) ?? "",
                    glVersion = lines.ElementAtOrDefault(2) ?? ""
                };
                isOpenGLSupported |= res.ExitCode == 0 && glProperty.Gl_renderer == GLRenderer.OPENGL;
            }
            return true;
        }

        public static void CreateZipFile(string srcDir, string zipFile)
        {
            if (File.Exists(zipFile))
            {
                File.Delete(zipFile);
            }
            ZipFile.CreateFromDirectory(srcDir, zipFile);
        }

        /// <summary>
        /// Writes every entry of the Windows event log to the file, one line each; a failure is
        /// logged, not thrown.
        /// </summary>
        public static void DumpEventLogs(string logName, string outFile)
        {
            try
            {
                using (EventLog log = new EventLog(logName))
                {
                    File.WriteAllLines(outFile, log.Entries.Cast<EventLogEntry>()
                        .Select(e => $"{e.TimeGenerated:s} {e.EntryType} {e.Source}: {e.Message}"));
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not dump the {0} event log: {1}", logName, ex.Message);
            }
        }

        public static void MoveDirectory(string srcDir, string destDir)
        {
            Logger.Info("Moving {0} to {1}", srcDir, destDir);
            Directory.Move(srcDir, destDir);
        }

        /// <summary>
        /// Deletes the downloaded image zips when the extraction folder's drive is short of space.
        /// </summary>
        public static void AttemptToClearSomeSpaceIfShort()
        {
            try
            {
                if (!PreInstallChecks.SpaceAvailableInInstallerExtractDir())
                {
                    Rollback.DeleteImages();
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not clear space: " + ex.Message);
            }
        }

        /// <summary>
        /// Zips the installer log, the old and new product logs and, if asked, an export of the
        /// product's registry key; returns the zip's path, or null when that fails.
        /// </summary>
        public static string ZipLogsAndRegistry(string oldLogsDir, string pdDir, bool includeRegistry)
        {
            string dir = Path.Combine(Path.GetTempPath(), "BrilaLixInstallLogs");
            try
            {
                Utils.DeleteDirectory(dir);
                Directory.CreateDirectory(dir);
                var files = new List<string> { InstallerProperties.InstallerLogFilePath };
                foreach (string logsDir in new[] { oldLogsDir, Path.Combine(pdDir, "Logs") }.Where(Directory.Exists))
                {
                    files.AddRange(Directory.GetFiles(logsDir));
                }
                foreach (string file in files.Where(File.Exists))
                {
                    // The log files may still be open for writing, by this installer among others.
                    using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var dest = File.Create(Path.Combine(dir, Path.GetFileName(file))))
                    {
                        src.CopyTo(dest);
                    }
                }
                if (includeRegistry)
                {
                    RunCommand.RunCmd("reg.exe", string.Format("export \"HKLM\\{0}\" \"{1}\" /y",
                        InstallerProperties.RegistryBasePath, Path.Combine(dir, "registry.reg")));
                }
                string zipFile = dir + ".zip";
                CreateZipFile(dir, zipFile);
                Utils.DeleteDirectory(dir, false);
                return zipFile;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not zip the logs: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Makes dest a second name of the src file (kernel32's CreateHardLink).
        /// </summary>
        public static bool CreateHardLinkForFile(string src, string dest)
        {
            if (CreateHardLink(dest, src, IntPtr.Zero))
            {
                return true;
            }
            Logger.Error("Could not link {0} to {1}, error {2}", dest, src, Marshal.GetLastWin32Error());
            return false;
        }

        /// <summary>
        /// Copies the old install's logs into the new Logs folder; a failure is logged, not
        /// thrown.
        /// </summary>
        public static void RestoreOldLogs(string oldLogsDir, string newLogsDir, string oldVersion)
        {
            try
            {
                if (Directory.Exists(oldLogsDir))
                {
                    Logger.Info("Restoring the logs of version {0} from {1} to {2}", oldVersion, oldLogsDir, newLogsDir);
                    Utils.CopyRecursive(oldLogsDir, newLogsDir, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not restore old logs: " + ex.Message);
            }
        }
    }
}
