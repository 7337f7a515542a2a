using System;
using System.IO;
using System.IO.Compression;

namespace BrilaLix.Common
{
    /// <summary>
    /// Install steps shared by the fresh and upgrade paths; none of them throws.
    /// </summary>
    public static class CommonInstallUtils
    {
        /// <summary>
        /// ExitCode 0 on success, 1 when the zip could not be extracted (the reason is logged and
        /// kept in StdErr).
        /// </summary>
        public static CmdRes ExtractZip(string zipPath, string destDir)
        {
            try
            {
                ZipFile.ExtractToDirectory(zipPath, destDir);
                Logger.Info("Extracted {0} to {1}", zipPath, destDir);
                return new CmdRes { ExitCode = 0 };
            }
            catch (Exception ex)
            {
                Logger.Error("Could not extract {0} to {1}: {2}", zipPath, destDir, ex);
                return new CmdRes { ExitCode = 1, StdErr = ex.Message };
            }
        }

        /// <summary>
        /// Logs which processes hold files under the path, using the Sysinternals handle.exe that
        /// ships in the installer's extraction folder.
        /// </summary>
        public static void CheckForActiveHandles(string installerExtractedDir, string path)
        {
            try
            {
                Logger.Info("Checking for open handles on {0}", path);
                RunCommand.RunCmd(Path.Combine(installerExtractedDir, "handle.exe"),
                    string.Format("-accepteula -nobanner \"{0}\"", path), true, true);
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not check for open handles on {0}: {1}", path, ex.Message);
            }
        }
    }
}
