using System;
using System.IO;

namespace BrilaLix.Common
{
    /// <summary>
    /// Folder and host rules shared by the micro installer and the full installer.
    /// </summary>
    public static class MicroInstallerSharedUtils
    {
        public static string GetDefaultPFDir(string registrySuffix)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BrilaLix" + registrySuffix);
        }

        public static string GetDefaultPDDir(string registrySuffix)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrilaLix" + registrySuffix);
        }

        /// <summary>
        /// The cloud host: the string value "Host" under the product's key when it is set (which
        /// points a run at another server), else the public cloud.
        /// </summary>
        public static string GetHost(string country, string registryBasePath)
        {
            string host = (string)RegistryUtils.GetRegistryValue(registryBasePath, "Host", "");
            return string.IsNullOrEmpty(host) ? "https://cloud.example" : host;
        }

        /// <summary>
        /// The downloaded zip of an image, e.g. "&lt;pd&gt;\Pie64_5.2.110.1003.zip".
        /// </summary>
        public static string GetGuestZipPath(string imageName, string pdDir)
        {
            return Path.Combine(pdDir, string.Format("{0}_{1}.zip", imageName, "5.2.110.1003"));
        }
    }
}
