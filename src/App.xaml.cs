/*
 * Bootstraps the installer and decides whether it may run. Main sets the security protocol, starts
 * a clock, opens the log, hooks the global exception handlers, starts the stats queue and takes a
 * single-instance lock. It then parses arguments into the static sOpt, copies them into the shared
 * static InstallerProperties, resolves country and cloud host, loads localization and runs the WPF
 * app with explicit shutdown. OnStartup rejects an unsupported OS or installer bitness, fills
 * paths for a fresh install or an upgrade, and stops on an installed or unsupported version before
 * showing MainWindow. Every exit path runs ExitApplication, which drains the stats queue first.
 */
namespace BrilaLix.Installer
{
    using Common;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Permissions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;

    public partial class App : Application
    {
        /// <summary>
        /// Parsed command-line options, read by startup, path and exception-handling code; Parse
        /// runs in Main before any of those read it.
        /// </summary>
        internal static InstallerOpt sOpt = new InstallerOpt();
        /// <summary>
        /// Created and started before Init because ExitApplication reads IsRunning with no null
        /// check, and the lock check inside Init can already call ExitApplication.
        /// </summary>
        internal static Stopwatch sClock = null;
        /// <summary>
        /// Filled by reference in CheckIfAlreadyRunning, so the lock object stays referenced by a
        /// static field for the whole process.
        /// </summary>
        internal static Mutex sInstallerLock = null;

        /// <summary>
        /// WPF windows need their creating thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Done first so every later web request in the process uses the configured protocol.
            SecurityProtocolTypeExtensions.SetSecurityProtocol();

            sClock = new Stopwatch();
            sClock.Start();

            // Init must come before the argument loop because it opens the log that loop writes
            // to; it may also end the process when another installer holds the lock.
            Init();

            foreach (string arg in args)
            {
                // Raw arguments are logged before parsing so a failed parse can still be diagnosed
                // from the log.
                Logger.Info("arg:::::" + arg);
            }

            try
            {
                // A parse failure is only logged; startup continues with whatever values sOpt
                // already holds.
                sOpt.Parse(args);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse args. Ex : " + ex.Message);
            }

            // These copies are what the rest of the installer reads, so any later change to sOpt
            // is not reflected here.
            InstallerProperties.DefaultVmName = sOpt.defaultImageName;
            InstallerProperties.VmToLaunch = sOpt.imageToLaunch;
            InstallerProperties.IsSSE4Available = sOpt.isSSE4Available;
            InstallerProperties.AppToLaunch = sOpt.appToLaunch;
            InstallerProperties.BsxVersion = sOpt.bsxVersion;
            InstallerProperties.InstallBSX = sOpt.installBSX;

            Strings.ImageName = sOpt.defaultImageName;

            InstallerStats.Enqueue("install_inited");

            // Country priority: the trimmed command-line value, then the customization value, then
            // Utils.GetCountry(); for example, no argument and an empty customization country fall
            // through to Utils.GetCountry().
            if (string.IsNullOrEmpty(sOpt.country))
            {
                InstallerProperties.Country = string.IsNullOrEmpty(Customizations.Instance.Country)
                    ? Utils.GetCountry()
                    : Customizations.Instance.Country;
            }
            else
            {
                InstallerProperties.Country = sOpt.country.Trim();
            }

            // Must follow the country choice, because the host is looked up from
            // InstallerProperties.Country.
            SetCloudHost();

            // The process folder becomes the current directory so relative paths, such as the
            // "64bit" marker file checked in OnStartup, resolve inside the extracted installer
            // folder.
            var installerExtractedDir = AppDomain.CurrentDomain.BaseDirectory;
            Environment.CurrentDirectory = installerExtractedDir;
            InstallerProperties.InstallerExtractedDir = installerExtractedDir;

            // Loaded before the App exists so every dialog built in OnStartup can fetch localized
            // strings.
            LocaleStrings.InitLocalization(Path.Combine(installerExtractedDir, "Locales"), true);

            InstallerStats.Enqueue("install_localization_inited");

            App app = new App();
            app.Startup += App.Application_Startup;
            app.Exit += App.Application_Exit;
            // OnExplicitShutdown keeps the process alive while the message dialogs in OnStartup
            // open and close before MainWindow exists; the process ends only through
            // ExitApplication.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            app.InitializeComponent();
            app.Run();
        }

        /// <summary>
        /// Order matters: the log must exist before the handlers or the lock check write to it, and
        /// the stats queue must be started before CheckIfAlreadyRunning, whose exit path stops and
        /// joins it.
        /// </summary>
        private static void Init()
        {
            Logger.InitLogAtPath(InstallerProperties.InstallerLogFilePath, "PeldeLor", false);

            System.Windows.Forms.Application.ThreadException += Application_ThreadException;
            // CatchException sends Windows Forms UI-thread exceptions to
            // Application_ThreadException instead of letting them end the process.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            InstallerStats.sStatsQueue.Start();
            CheckIfAlreadyRunning();
        }

        /// <summary>
        /// Checks if the installer architecture is compatible with it's separate C# dlls.
        /// If the OS bitness and installer architecture (x86 or x64 folder inside Assets/Win10_x86_inst_files)
        /// are both 32 or both 64 bit, returns true.
        /// </summary>
        /// <returns></returns>
        private bool IsInstallerArchitectureCompatible()
        {
            bool is64BitOs = SystemUtils.IsOs64Bit();
            // Installer bitness is taken from a marker file named "64bit" in the current
            // directory, which Main set to the extracted folder; the InstallerArchitecture set
            // here is also used by OnStartup's message and by LogInstallerProperties.
            bool isInstaller64Bit = File.Exists("64bit");
            if (isInstaller64Bit)
            {
                InstallerProperties.InstallerArchitecture = InstallerArchitectures.AMD64;
            }
            else
            {
                InstallerProperties.InstallerArchitecture = InstallerArchitectures.X86;
            }
            // Example: a 64-bit OS with no marker file gives true == false, so the check fails.
            return is64BitOs == isInstaller64Bit;
        }

        #region overrides

        /// <summary>
        /// Raises the System.Windows.Application.Startup event.
        /// </summary>
        /// <param name="e">A System.Windows.StartupEventArgs that contains the event data.</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            Logger.Info("OnStartup");
            
            //checks if windows is a 64 bit system AND is not windows xp

            if (!SystemUtils.IsOs64Bit() || SystemUtils.IsOSWinXP())
            {
                CustomMessageWindow customMessageWindow = new CustomMessageWindow();
                customMessageWindow.TitleTextBlock.Text = LocaleStrings.GetLocalizedString("STRING_INCOMOPATIBLE_ERROR_TITLE");
                customMessageWindow.BodyTextBlock.Text = LocaleStrings.GetLocalizedString("STRING_INCOMOPATIBLE_ERROR_BODY");
                customMessageWindow.AddButton(ButtonColors.Blue, LocaleStrings.GetLocalizedString("STRING_DOWNLOAD_COMPATIBLE_VERSION"), (s, ev) =>
                {
                    InstallerUtils.LaunchHelpArticle("download_compatible_installer_version");
                    ExitApplication((int)CustomErrorCode.OS_AND_INSTALLER_ARCHITECTURE_INCOMPATIBLE);
                });
                customMessageWindow.CloseButtonHandle((s, ev) => ExitApplication((int)CustomErrorCode.OS_AND_INSTALLER_ARCHITECTURE_INCOMPATIBLE));
                customMessageWindow.ShowDialog();
                // Reached if the dialog returns without a handler ending the process;
                // ExitApplication calls Environment.Exit, so nothing below runs on this path.
                ExitApplication((int)CustomErrorCode.OS_AND_INSTALLER_ARCHITECTURE_INCOMPATIBLE);
            }

            // Only a 64-bit OS reaches this check, because the block above exits otherwise, so it
            // fails only when the marker file is absent and the installer counts as x86.
            if (!IsInstallerArchitectureCompatible())
            {
                Logger.Info("Incompatible installer started. Arch: {0}", InstallerProperties.InstallerArchitecture);
                string msg = LocaleStrings.GetLocalizedString("STRING_INCOMPATIBLE_INSTALLER_STARTED");
                // The message names the build the user should run, which is the opposite of the
                // detected architecture.
                msg = (InstallerProperties.InstallerArchitecture == InstallerArchitectures.AMD64) ? string.Format(msg, "x86 (32-bit)") : string.Format(msg, "x64 (64-bit)");

                // In silent mode no dialog is shown and the process exits with code 0.
                if (!sOpt.s)
                {
                    CustomMessageWindow customMessageWindow = new CustomMessageWindow();
                    customMessageWindow.TitleTextBlock.Text = LocaleStrings.GetLocalizedString("STRING_INCOMPATIBLE_INSTALLER");
                    customMessageWindow.BodyTextBlock.Text = msg;
                    customMessageWindow.AddButton(ButtonColors.Blue,
                    LocaleStrings.GetLocalizedString("STRING_EXIT"), IncompatibleArchExitHandler);
                    customMessageWindow.CloseButtonHandle(IncompatibleArchExitHandler);
                    customMessageWindow.ShowDialog();
                }
                ExitApplication();
            }
            // Sets IsUpgrade and SameOrHigherVersionInstalled, which are tested right below, so it
            // must run before those checks.
            InstallerPropertiesInit();
            // Both branches end the process (silent mode skips the dialog), so MainWindow is
            // reached only for a fresh install or an upgrade from 5.11.10 or later.
            if (InstallerProperties.SameOrHigherVersionInstalled)
            {
                ShowVersionAlreadyInstalledPopupAndExit();
            }
            else if (InstallerProperties.IsUpgrade && !InstallerProperties.UpgradeFromUnificationBuild)
            {
                ShowUpgradeNotSupportedFromInstalledVersionPopupAndExit();
            }
            base.OnStartup(e);
            InstallerStats.Enqueue("install_properties_inited");
            MainWindow mainWindow = new MainWindow();
            mainWindow.ShowWindow();
        }

        /// <summary>
        /// Shared by the Exit button and the window's close button; both exit with code 0.
        /// </summary>
        private void IncompatibleArchExitHandler(object sender, EventArgs e)
        {
            ExitApplication();
        }

        /// <summary>
        /// Order matters: GetPDDir may set StartedFromMicroInstaller, which the FLEAssetsDir step
        /// reads, and IsUpgrade must run before the fresh-or-upgrade split at the end.
        /// </summary>
        private void InstallerPropertiesInit()
        {
            InstallerProperties.PFDir = GetPFDir(sOpt.pf);
            InstallerProperties.PDDir = GetPDDir(sOpt);
            if (sOpt.s || !string.IsNullOrEmpty(sOpt.pddir))
            {
                InstallerProperties.MainInstallerFilePath = sOpt.parentpath;
            }
            // Without a parentpath (a double-click) the image zips and the BSX setup are looked for
            // beside the installer itself.
            InstallerProperties.MainInstallerFolderPath = string.IsNullOrEmpty(sOpt.parentpath)
                ? InstallerProperties.InstallerExtractedDir : Path.GetDirectoryName(sOpt.parentpath);
            InstallerProperties.InSilentMode = sOpt.s;
            InstallerProperties.CampaignMD5 = sOpt.md5;
            if (!InstallerProperties.StartedFromMicroInstaller)
                InstallerProperties.FLEAssetsDir = Path.Combine(InstallerProperties.InstallerExtractedDir, "Assets");
            InstallerProperties.IsUpgrade = IsUpgrade();
            InstallerProperties.CurrentLocale = Utils.GetCurrentLocale();
            InstallerProperties.InstallId = InstallerUtils.GenerateUniqueInstallId();

            // BSX install is switched off when no version was given, because the setup file name
            // is built from it; for example, version 1.2 gives BSX-Setup_1.2.exe in
            // MainInstallerFolderPath.
            if (InstallerProperties.InstallBSX)
            {
                if (string.IsNullOrEmpty(InstallerProperties.BsxVersion))
                    InstallerProperties.InstallBSX = false;
                else
                    InstallerProperties.BSXInstallerPath = Path.Combine(InstallerProperties.MainInstallerFolderPath,
                       "BSX-Setup_" + InstallerProperties.BsxVersion + ".exe");
            }

            if (InstallerProperties.IsUpgrade)
            {
                SetInstallerPropertiesForUpgrade();
            }
            else
            {
                SetInstallerPropertiesForFresh();
            }
        }

        /// <summary>
        /// Fresh install: the new, existing and target directories are all the chosen paths, and
        /// the install gets a new random GUID.
        /// </summary>
        private void SetInstallerPropertiesForFresh()
        {
            InstallerProperties.PFDirNew = InstallerProperties.PFDir;
            InstallerProperties.PDDirNew = InstallerProperties.PDDir;
            InstallerProperties.PDDirExisting = InstallerProperties.PDDir;
            InstallerProperties.PFDirExisting = InstallerProperties.PFDir;
            InstallerProperties.GUID = Guid.NewGuid().ToString();
            // Distinct drops the duplicate when the default image is also the image to launch; for
            // example, "A" and "A" give a one-item list.
            InstallerProperties.ImageList = new List<string> { InstallerProperties.DefaultVmName, InstallerProperties.VmToLaunch }
                .Distinct().ToList();
        }

        /// <summary>
        /// Upgrade: the registry values of the existing install replace any pf or pd paths given on
        /// the command line, and the existing GUID is kept. Trailing backslashes are trimmed so the
        /// suffixes attach to the folder name; for example, C:\X\ becomes C:\X, with C:\X.new and
        /// C:\X.old beside it.
        /// </summary>
        private void SetInstallerPropertiesForUpgrade()
        {
            InstallerProperties.PFDirExisting = RegistryManager.Instance.InstallDir.TrimEnd(new[] { '\\' });
            InstallerProperties.PDDirExisting = RegistryManager.Instance.UserDefinedDir.TrimEnd(new[] { '\\' });

            InstallerProperties.PDDir = InstallerProperties.PDDirExisting;
            InstallerProperties.PDDirNew = InstallerProperties.PDDir + ".new";
            InstallerProperties.PDDirOld = InstallerProperties.PDDirExisting + ".old";

            InstallerProperties.PFDir = InstallerProperties.PFDirExisting;
            InstallerProperties.PFDirNew = InstallerProperties.PFDir + ".new";
            InstallerProperties.PFDirOld = InstallerProperties.PFDirExisting + ".old";

            InstallerProperties.OldLogsDir = RegistryManager.Instance.LogDir;
            InstallerProperties.GUID = RegistryManager.Instance.UserGuid;
            InstallerProperties.OldGUID = InstallerProperties.GUID;
        }

        /// <summary>
        /// With a user root it appends "ProgramFiles" (for example, D:\Apps gives
        /// D:\Apps\ProgramFiles) and ends the process if any char from
        /// IOUtils.DisallowedCharsInDirs appears; without one it uses the shared default for the
        /// registry suffix.
        /// </summary>
        private string GetPFDir(string optPf)
        {
            string pf = string.Empty;
            if (!string.IsNullOrEmpty(optPf))
            {
                pf = Path.Combine(optPf, @"ProgramFiles").TrimEnd(new[] { '\\' });
                if (-1 != pf.IndexOfAny(IOUtils.DisallowedCharsInDirs))
                {
                    Logger.Error("Disallowed character found in PFDir, exiting");
                    ExitApplication((int)CustomErrorCode.PFDirHasSpace);
                }
            }
            else
            {
                pf = MicroInstallerSharedUtils.GetDefaultPFDir(InstallerProperties.RegistrySuffix);
            }
            Logger.Info("Returning PFDir: {0}", pf);
            return pf;
        }

        /// <summary>
        /// Three sources in order: a pd root plus "ProgramData", checked like PFDir; a full pddir
        /// path used as given, which also marks the run as started from the micro installer; then
        /// the shared default.
        /// </summary>
        private string GetPDDir(InstallerOpt opt)
        {
            string pd = string.Empty;
            if (!string.IsNullOrEmpty(opt.pd))
            {
                pd = Path.Combine(opt.pd, @"ProgramData").TrimEnd(new[] { '\\' });
                if (-1 != pd.IndexOfAny(IOUtils.DisallowedCharsInDirs))
                {
                    Logger.Error("Disallowed character found in PDDir, exiting");
                    ExitApplication((int)CustomErrorCode.PDDirHasSpace);
                }
            }
            else if (!string.IsNullOrEmpty(opt.pddir))
            {
                pd = opt.pddir;
                InstallerProperties.StartedFromMicroInstaller = true;
            }
            else
            {
                pd = MicroInstallerSharedUtils.GetDefaultPDDir(InstallerProperties.RegistrySuffix);
            }

            Logger.Info("Returning PDDir: {0}", pd);
            return pd;
        }

        /// <summary>
        /// Static because Main calls it before any App instance exists; it relies on Country having
        /// been set just before.
        /// </summary>
        private static void SetCloudHost()
        {
            string cloudHost = MicroInstallerSharedUtils.GetHost(InstallerProperties.Country, InstallerProperties.RegistryBasePath);
            InstallerStats.Enqueue("install_cloud_host_set", true, cloudHost, "");
            Logger.Info("Setting cloud host: {0}", cloudHost);
            InstallerProperties.CloudHost = cloudHost;
        }

        /// <summary>
        /// True only when a registry version exists and is older than this build, with the last
        /// dotted part dropped from both. Installed 5.21.100.2000 becomes 5.21.100, which is below
        /// 5.22.166, so it is an upgrade. Installed 5.22.166.9999 compares equal and sets
        /// SameOrHigherVersionInstalled. A missing value, a value with no dot, a malformed version
        /// or a registry error all return false through the empty catch.
        /// </summary>
        private bool IsUpgrade()
        {
            try
            {
                string oldVersion = (string)RegistryUtils.GetRegistryValue("Software\\BrilaLix_nxt", "Version", "");
                if (!string.IsNullOrEmpty(oldVersion))
                {
                    InstallerProperties.OldVersion = oldVersion;
                    Logger.Info("Old version: {0}, new version: {1}", oldVersion, "5.22.166.1003");
                    Version oldVersionObject = new Version(oldVersion.Substring(0, oldVersion.LastIndexOf(".")));
                    Version currentVersionObject = new Version("5.22.166.1003".Substring(0, "5.22.166.1003".LastIndexOf(".")));
                    if (currentVersionObject > oldVersionObject)
                    {
                        // Installed versions from 5.11.10 on are marked upgradable; older ones
                        // make OnStartup refuse the upgrade.
                        Version fourPieceUnificationBuild = new Version("5.11.10");
                        InstallerProperties.UpgradeFromUnificationBuild = (fourPieceUnificationBuild <= oldVersionObject);
                        // IgnoreSkipBinaryCommandLine is set only when the option was passed, and
                        // is true only when the installed version is below 5.21.630.
                        if (sOpt.skipBinaryShortcuts)
                            InstallerProperties.IgnoreSkipBinaryCommandLine = new Version("5.21.630") > oldVersionObject;
                        return true;
                    }
                    else
                    {
                        Logger.Warning("Same or higher version already installed.");
                        InstallerProperties.SameOrHigherVersionInstalled = true;
                        return false;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        #endregion

        #region callback

        /// <summary>
        /// Unhandled Exceptions of new Thread in all domains
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Interactive mode only shows the exception text and does not end the process here;
            // silent mode exits with UnhandledException.
            Logger.Info("Current domain exception..." + e.ExceptionObject.ToString());
            InstallerStats.SendInstallFailedEvent(InstallerUtils.ConvertIntToEnumString((int)CustomErrorCode.UnhandledException));

            if (!sOpt.s)
            {
                MessageBox.Show(e.ExceptionObject.ToString());
            }
            else
            {
                ExitApplication((int)CustomErrorCode.UnhandledException);
            }
        }

        /// <summary>
        /// Unhandled Exception of new Thread in same domain
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // Reports the same way as the domain handler; because CatchException is set,
            // interactive mode keeps running after the message box.
            Logger.Info("Current thread exception..." + e.Exception.ToString());
            InstallerStats.SendInstallFailedEvent(InstallerUtils.ConvertIntToEnumString((int)CustomErrorCode.UnhandledException));
            if (!sOpt.s)
            {
                MessageBox.Show(e.Exception.ToString());
            }
            else
            {
                ExitApplication((int)CustomErrorCode.UnhandledException);
            }
        }

        /// <summary>
        /// The validation callback and connection limit set through ServicePointManager apply
        /// process-wide to the HTTP requests made after this point.
        /// </summary>
        private static void Application_Startup(object sender, StartupEventArgs e)
        {
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

            /* To bypass the connectionpool warning */
            ServicePointManager.DefaultConnectionLimit = 1000;
        }

        /// <summary>
        /// A server certificate is accepted only when the platform reported no SSL policy errors.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        #endregion

        #region helper

        private static void CheckIfAlreadyRunning()
        {
            // The Global\ prefix puts the named lock in the session-wide Windows namespace, so a
            // second installer in another session is also detected.
            if (ProcessUtils.CheckAlreadyRunningAndTakeLock("Global\\BrilaLix_Installer_Locknxt", ref sInstallerLock))
            {
                ExitApplication((int)CustomErrorCode.AlreadyRunning);
            }
        }

        /// <summary>
        /// Interactive mode offers Launch (exit code 2) and OK or close (VersionAlreadyInstalled);
        /// silent mode exits at once with VersionAlreadyInstalled.
        /// </summary>
        private void ShowVersionAlreadyInstalledPopupAndExit()
        {
            if (!InstallerProperties.InSilentMode)
            {
                CustomMessageWindow customMessageWindow = new CustomMessageWindow();
                customMessageWindow.TitleTextBlock.Text = LocaleStrings.GetLocalizedString("STRING_VERSION_ALREADY_INSTALLED");
                customMessageWindow.BodyTextBlock.Text = LocaleStrings.GetLocalizedString("STRING_LATEST_VERSION_INSTALLED");
                customMessageWindow.AddButton(ButtonColors.Blue,
                    LocaleStrings.GetLocalizedString("STRING_LAUNCH"), VersionAlreadyInstalledLaunchBSHandler);
                customMessageWindow.AddButton(ButtonColors.White,
                    LocaleStrings.GetLocalizedString("STRING_OK"), VersionAlreadyInstalledHandler);
                customMessageWindow.CloseButtonHandle(VersionAlreadyInstalledHandler);
                customMessageWindow.ShowDialog();
            }
            else
            {
                VersionAlreadyInstalledHandler(null, null);
            }
        }

        private void ShowUpgradeNotSupportedFromInstalledVersionPopupAndExit()
        {
            Logger.Error("Upgrade from this version not supported");
            // Silent mode skips the dialog and exits with UpgradeNotSupported directly.
            if (!InstallerProperties.InSilentMode)
            {
                CustomMessageWindow customMessageWindow = new CustomMessageWindow();
                customMessageWindow.TitleTextBlock.Text = LocaleStrings.GetLocalizedString("STRING_UPGRADE_NOT_SUPPORTED");
                customMessageWindow.BodyTextBlock.Text = LocaleStrings.GetLocalizedString("STRING_UNINSTALL_CURRENT_AND_REINSTALL");
                customMessageWindow.AddButton(ButtonColors.Blue, LocaleStrings.GetLocalizedString("STRING_EXIT"), UpgradeNotSupportedHandler);
                customMessageWindow.CloseButtonHandle(UpgradeNotSupportedHandler);
                customMessageWindow.ShowDialog();
            }
            else
            {
                UpgradeNotSupportedHandler(null, null);
            }
        }

        private void UpgradeNotSupportedHandler(object sender, EventArgs e)
        {
            ExitApplication((int)CustomErrorCode.UpgradeNotSupported);
        }

        internal void VersionAlreadyInstalledHandler(object sender, EventArgs e)
        {
            ExitApplication((int)CustomErrorCode.VersionAlreadyInstalled);
        }

        internal void VersionAlreadyInstalledLaunchBSHandler(object sender, EventArgs e)
        {
            // Nothing is launched in this process; the choice is passed on only through the exit
            // code.
            int exitCode = 2;
            Logger.Info("Will launch BrilaLix (exiting with exit code: {0})", exitCode);
            ExitApplication(exitCode);
        }


        /// <summary>
        /// Runs when WPF shuts down and sends it through ExitApplication, so the stats queue is
        /// drained on this path too.
        /// </summary>
        private static void Application_Exit(object sender, ExitEventArgs e)
        {
            ExitApplication();
        }

        /// <summary>
        /// Stops the clock, then stops and joins the stats queue so its thread finishes before
        /// Environment.Exit ends the process; the call does not return.
        /// </summary>
        public static void ExitApplication(int errorLevel = 0)
        {
            if (sClock.IsRunning)
            {
                sClock.Stop();
            }
            Logger.Info("Waiting for stats queue to join");
            InstallerStats.sStatsQueue.Stop();
            InstallerStats.sStatsQueue.Join();
            System.Environment.Exit(errorLevel);
        }

        /// <summary>
        /// Only writes the current InstallerProperties to the log; the paths of the existing
        /// install are logged only during an upgrade.
        /// </summary>
        internal static void LogInstallerProperties()
        {
            Logger.Info("InstallerProperties");
            Logger.Info("CloudHost: " + InstallerProperties.CloudHost);
            Logger.Info("IsUpgrade: " + InstallerProperties.IsUpgrade.ToString());
            Logger.Info("CampaignMD5: " + InstallerProperties.CampaignMD5);
            Logger.Info("InstallId: " + InstallerProperties.InstallId);
            Logger.Info("IsRunningInSilentMode: " + InstallerProperties.InSilentMode.ToString());
            Logger.Info("InstallerArchitecture: " + InstallerProperties.InstallerArchitecture);
            Logger.Info("PFDir: " + InstallerProperties.PFDir);
            Logger.Info("PDDir: " + InstallerProperties.PDDir);
            Logger.Info("PFDirNew: " + InstallerProperties.PFDirNew);
            Logger.Info("PDDirNew: " + InstallerProperties.PDDirNew);
            if (InstallerProperties.IsUpgrade)
            {
                Logger.Info("PFDirExisting: " + InstallerProperties.PFDirExisting);
                Logger.Info("PDDirExisting: " + InstallerProperties.PDDirExisting);
                Logger.Info("PFDirOld: " + InstallerProperties.PFDirOld);
                Logger.Info("PDDirOld: " + InstallerProperties.PDDirOld);
                Logger.Info("OldLogsDir: " + InstallerProperties.OldLogsDir);
                Logger.Info("OldInstallId: " + InstallerProperties.OldInstallId);
            }
            Logger.Info("InstallerExtractedDir: {0}", InstallerProperties.InstallerExtractedDir);
            Logger.Info("DefaultImageName: {0}", InstallerProperties.DefaultVmName);
            Logger.Info("CampaignMD5: {0}", InstallerProperties.CampaignMD5);
            Logger.Info("IsForcedDedicatedGPU: {0}", InstallerProperties.PreferDedicatedGPU);
            Logger.Info("CampaignName: {0}", InstallerProperties.CampaignName);
            Logger.Info("ExitUtmCampaign: {0}", InstallerProperties.ExitUtmCampaign);
            Logger.Info("IsRunningInSilentMode: {0}", InstallerProperties.InSilentMode);
            Logger.Info("CloudHost: {0}", InstallerProperties.CloudHost);
            Logger.Info("GLMode: {0}", InstallerProperties.GLMode);
            Logger.Info("GLRenderMode: {0}", InstallerProperties.GLRenderMode);
            Logger.Info("GLRenderer: {0}", InstallerProperties.GLRenderer);
            Logger.Info("GLVendor: {0}", InstallerProperties.GLVendor);
            Logger.Info("GLVersion: {0}", InstallerProperties.GLVersion);
            Logger.Info("SameOrHigherVersionInstalled: {0}", InstallerProperties.SameOrHigherVersionInstalled);
            Logger.Info("OldVersion: {0}", InstallerProperties.OldVersion);
            Logger.Info("CurrentLocale: {0}", InstallerProperties.CurrentLocale);
            Logger.Info("InstallerArchitecture: {0}", InstallerProperties.InstallerArchitecture);
            Logger.Info("MainInstallerFilePath: {0}", InstallerProperties.MainInstallerFilePath);
            Logger.Info("MainInstallerFolderPath: {0}", InstallerProperties.MainInstallerFolderPath);
            Logger.Info("IsFreshInstall: {0}", InstallerProperties.IsFreshInstall);
            Logger.Info("FLEAssetsDir: {0}", InstallerProperties.FLEAssetsDir);
            Logger.Info("InstallerProperties End");
        }
        #endregion
    }

}
