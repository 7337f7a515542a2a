using BrilaLix.Common;
using System;
using System.IO;
using System.Reflection;

namespace Installer.Tests
{
    /// <summary>
    /// A temp folder for one test, and a clean slate of the registry keys the installer writes
    /// and of the conf the process has loaded.
    /// </summary>
    internal sealed class TestEnv : IDisposable
    {
        private static readonly string[] sKeys =
        {
            "Software\\BrilaLix_nxt",
            "SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting\\LocalDumps\\HD-Player.exe",
            "SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting\\LocalDumps\\HD-MultiInstanceManager.exe"
        };

        private readonly string mCurrentDirectory = Environment.CurrentDirectory;

        public TestEnv()
        {
            Dir = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Clean();
        }

        public string Dir { get; }

        /// <summary>
        /// A folder below the temp folder, created.
        /// </summary>
        public string Folder(params string[] parts)
        {
            string path = Path.Combine(Dir, Path.Combine(parts));
            Directory.CreateDirectory(path);
            return path;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = mCurrentDirectory;
            Clean();
            Directory.Delete(Dir, true);
        }

        private static void Clean()
        {
            foreach (string key in sKeys)
            {
                RegistryUtils.DeleteKey(key, false);
            }
            RegistryManager.ClearRegistryManagerInstance();
            // Conf loads its file once per process; the next use loads it anew.
            typeof(Conf).GetField("sValues", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
