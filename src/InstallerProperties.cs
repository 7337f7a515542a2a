/*
 * Holds installer-wide state as static members of one class, so any part of the installer reads
 * and writes the same values without creating instances. It groups directory paths in current,
 * new, old and existing variants, along with campaign, GL, hypervisor and micro-installer values.
 * A few members are derived rather than stored. The registry base path and log file path are built
 * on first read and cached, IsUpgrade keeps IsFreshInstall as its inverse, and PDImageDir is
 * rebuilt from ImageList and InstallerExtractedDir each time it is read. Everything is static and
 * mutable, so a value set earlier in a run is what every later reader sees.
 */
using BrilaLix.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrilaLix.Installer
{
    public class InstallerProperties
    {
        /// <summary>
        /// The two literals differ, so the comparison is always false and the field starts as
        /// "_nxt"; it is a public writable field, but only a value assigned before
        /// RegistryBasePath's first read reaches the cached path.
        /// </summary>
        public static string RegistrySuffix = "nxt".Equals("bgp") ? "" : "_nxt";

        public static string RegistryBasePath
        {
            get
            {
                if (string.IsNullOrEmpty(sRegistryBasePath))
                {
                    // Built lazily on first read and cached; with the suffix fixed this gives
                    // "Software\BrilaLix_nxt".
                    sRegistryBasePath = Path.Combine("Software", "BrilaLix" + RegistrySuffix);
                }

                return sRegistryBasePath;
            }
        }

        public static string PFDir { get; set; } = "";
        public static string PDDir { get; set; } = "";

        // For user data folder changes
        public static string PFDirNew { get; set; } = "";
        public static string PDDirNew { get; set; } = "";

        public static string PDDirOld { get; set; } = "";
        public static string PFDirOld { get; set; } = "";

        public static string PDDirExisting { get; set; } = "";
        public static string PFDirExisting { get; set; } = "";

        /// <summary>
        /// Starts as "" rather than null, which is why RegistryBasePath tests with IsNullOrEmpty;
        /// the first read fills it and later reads return the cached value.
        /// </summary>
        private static string sRegistryBasePath = "";

        public static string InstallerExtractedDir { get; set; } = "";
        public static string DefaultVmName { get; set; } = "";
        public static string VmToLaunch { get; set; } = "";
        public static string OldLogsDir { get; set; } = "";

        public static string CampaignMD5 { get; set; } = "";

        /// <summary>
        /// The setter is private and only the IsUpgrade setter writes it, so it stays true until
        /// IsUpgrade is assigned.
        /// </summary>
        public static bool IsFreshInstall { get; private set; } = true;

        private static bool mIsUpgrade = false;

        public static bool IsUpgrade
        {
            get
            {
                return mIsUpgrade;
            }
            set
            {
                mIsUpgrade = value;
                // Writing true makes IsFreshInstall false and writing false makes it true, so
                // after any write through IsUpgrade the two flags are opposites.
                IsFreshInstall = !value;
            }
        }
        public static bool PreferDedicatedGPU { get; set; } = false;

        //Installer Properties
        public static string GUID { get; set; } = "";
        public static string CampaignName { get; set; } = "";
        public static string ExitUtmCampaign { get; set; } = "";
        public static string CampaignJson { get; set; } = "";
        public static string OldGUID { get; set; } = "";
        public static string CloudHost { get; set; } = "https://cloud.example";

        //For gl
        public static int GLMode { get; set; } = -1;
        public static int GLRenderMode { get; set; } = -1;
        public static string GLRenderer { get; set; } = "";
        public static string GLVendor { get; set; } = "";
        public static string GLVersion { get; set; } = "";

        public static List<string> VmList { get; set; } = null;
        /// <summary>
        /// Both lists start null; PDImageDir calls ToDictionary on ImageList on every read, so it
        /// throws ArgumentNullException until ImageList is set, and ArgumentException if the list
        /// holds the same name twice.
        /// </summary>
        public static List<string> ImageList { get; set; } = null;

        /// <summary>
        /// Image name to the folder the installer extracted that image to,
        /// "&lt;InstallerExtractedDir&gt;\&lt;image&gt;", for every image in ImageList.
        /// </summary>
        public static Dictionary<string, string> PDImageDir =>
            ImageList.ToDictionary(image => image, image => Path.Combine(InstallerExtractedDir, image));

        /// <summary>
        /// VMs whose data the registry and the upgrade carry: the default image on a fresh
        /// install, the old install's VM list on an upgrade.
        /// </summary>
        public static List<string> UpgradableVms { get; } = new List<string>();
        public static bool SameOrHigherVersionInstalled { get; set; } = false;
        public static string OldVersion { get; set; } = string.Empty;

        public static string CurrentLocale { get; set; } = "en-US";

        public static string InstallId { get; set; } = string.Empty;
        public static string InstallerArchitecture { get; set; } = InstallerArchitectures.AMD64;

        public static string MainInstallerFilePath { get; set; } = string.Empty;

        public static string MainInstallerFolderPath { get; set; } = string.Empty;

        public static bool InSilentMode { get; set; }

        public static string OldInstallId { get; set; } = string.Empty;
        /// <summary>
        /// Evaluated once when the class is initialized, giving an "Assets" folder under the
        /// current user's temp path.
        /// </summary>
        public static string FLEAssetsDir { get; set; } = Path.Combine(Path.GetTempPath(), "Assets");
        public static bool UpgradeFromUnificationBuild { get; set; } = true;
        public static bool IgnoreSkipBinaryCommandLine { get; set; } = false;
        public static List<GlProperty> GlCheckOrderList { get; set; } = new List<GlProperty>();

        /// <summary>
        /// Six mode and renderer pairs in a fixed order: all three NATIVE renderers as VULKAN,
        /// DX11, OPENGL, then the same three under COMPATIBILITY; the property has no setter, but
        /// the list it returns can still be changed.
        /// </summary>
        public static List<GlProperty> FallbackGlCheckOrderList { get; } = new List<GlProperty>()
        {
            new GlProperty(){Gl_mode = Common.GLMode.NATIVE, Gl_renderer = Common.GLRenderer.VULKAN},
            new GlProperty(){Gl_mode = Common.GLMode.NATIVE, Gl_renderer = Common.GLRenderer.DX11},
            new GlProperty(){Gl_mode = Common.GLMode.NATIVE, Gl_renderer = Common.GLRenderer.OPENGL},
            new GlProperty(){Gl_mode = Common.GLMode.COMPATIBILITY, Gl_renderer = Common.GLRenderer.VULKAN},
            new GlProperty(){Gl_mode = Common.GLMode.COMPATIBILITY, Gl_renderer = Common.GLRenderer.DX11},
            new GlProperty(){Gl_mode = Common.GLMode.COMPATIBILITY, Gl_renderer = Common.GLRenderer.OPENGL},
        };

        public static bool IsGlCheckOrderResponseCame { get; set; } = false;
        public static Dictionary<string, GlPropertyData> GlModeSupportedDataDict = new Dictionary<string, GlPropertyData>();

        public static bool StartedFromMicroInstaller { get; internal set; } = false;

        public static int IsSSE4Available { get; set; } = -1;
        public static bool IsMicrosoftHyperVEnabled
        {
            get
            {
                // Compares, ignoring case, with the name HypervisorConfMap gives for HYPERV; since
                // CurrentHypervisor never returns null, the comparison runs on "" before any
                // hypervisor is set.
                return string.Equals(CurrentHypervisor, Common.Strings.HypervisorConfMap[Hypervisors.HYPERV],
							StringComparison.InvariantCultureIgnoreCase);
            }
        }

        public static string sCurrentHypervisor = null;
        public static string CurrentHypervisor
        {
            // A null backing field reads as "", so callers get a string even before a value is
            // assigned; writing sCurrentHypervisor directly has the same effect as the setter.
            get => sCurrentHypervisor ?? "";
            set
            {
                sCurrentHypervisor = value;
            }
        }

        public static string AppToLaunch { get; set; } = "bs5";

        private static string sBsxVersion = null;
        /// <summary>
        /// BsxVersion, InstallBSX and BSXInstallerPath only pass values to and from their backing
        /// fields; the two strings stay null and the flag false until they are set.
        /// </summary>
        public static string BsxVersion
        {
            get
            {
                return sBsxVersion;
            }
            set
            {
                sBsxVersion = value;
            }
        }

        private static bool sInstallBSX = false;
        public static bool InstallBSX
        {
            get
            {
                return sInstallBSX;
            }
            set
            {
                sInstallBSX = value;
            }
        }

        private static string sBSXInstallerPath = null;
        public static string BSXInstallerPath
        {
            get
            {
                return sBSXInstallerPath;
            }
            set
            {
                sBSXInstallerPath = value;
            }
        }

        private static string sInstallerLogFilePath = null;
        public static string InstallerLogFilePath
        {
            get
            {
                // Built once on first read and cached, and with no setter the path then stays the
                // same for the rest of the process; this getter only forms the path and does not
                // create the folder.
                if (sInstallerLogFilePath == null)
                {
                    // Resolves the local application data folder of the user running the
                    // installer, so the log location depends on that account.
                    string installerLogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    installerLogFilePath = Path.Combine(installerLogFilePath, "Brilalix");
                    // The log name carries a fixed version, giving for example
                    // "...\Brilalix\BrilaLix-Installer_5.22.166.1003.log" under local app data.
                    sInstallerLogFilePath = Path.Combine(installerLogFilePath, string.Format("BrilaLix-Installer_{0}.log", "5.22.166.1003"));
                }
                return sInstallerLogFilePath;
            }
        }

        /* below are microinstaller specific stuff */
        public static bool VCDependenciesExtracted { get; internal set; } = false;
        /// <summary>
        /// Starts at None, so a code stays there until something assigns a failure.
        /// </summary>
        public static MiFailureCodes FailureCodes { get; set; } = MiFailureCodes.None;
        public static string Country { get; set; } = "";
    }
}
