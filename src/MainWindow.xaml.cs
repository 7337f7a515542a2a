using BrilaLix.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace BrilaLix.Installer
{
    /// <summary>
    /// The installer's window: it shows one screen at a time (start, folder choice, progress,
    /// finish or error) and runs the install on a worker thread. In silent mode it stays hidden
    /// and the install's result is the exit code.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const int MB_MULTIPLIER = 1024 * 1024;

        /// <summary>
        /// Created before the checks on an upgrade: its image list is the one to install.
        /// </summary>
        private UpgradeInstall mUpgradeInstall;
        private bool mInstalling;
        private int mResult;

        public MainWindow()
        {
            InitializeComponent();
            Closing += MainWindow_Closing;

            mStartInstall.mBrilalixDataLocation.Text = InstallerProperties.PDDir;
            mStartInstall.mInstallNowButton.Click += (s, e) => BeginInstall();
            // An upgrade keeps the existing folders, so only a fresh install may change them.
            Visibility changeVisibility = InstallerProperties.IsUpgrade ? Visibility.Collapsed : Visibility.Visible;
            foreach (FrameworkElement change in new FrameworkElement[] { mStartInstall.mCustomInstallImage, mStartInstall.mCustomInstallLabel })
            {
                change.Visibility = changeVisibility;
                OnClick(change, ShowChooseFolder);
            }

            ChooseInstallFolder choose = mChooseInstallFolder;
            choose.mChooseFolderLabel.Content = L("STRING_CHOOSE_FOLDER");
            choose.mInstallNowLabel.Content = L("STRING_INSTALL_NOW");
            choose.mBackButtonLabel.Content = L("STRING_BACK");
            choose.mBrilalixDataLocation.TextChanged += (s, e) => ShowSpaceAvailable();
            OnClick(choose.mChooseFolderButton, BrowseForFolder);
            OnClick(choose.mChooseFolderLabel, BrowseForFolder);
            OnClick(choose.mInstallNowButton, InstallInChosenFolder);
            OnClick(choose.mInstallNowLabel, InstallInChosenFolder);
            OnClick(choose.mBackButton, () => ShowScreen(mStartInstall));
            OnClick(choose.mBackButtonLabel, () => ShowScreen(mStartInstall));

            mInstallProgress.mInstallProgressStatus.Content = L(InstallerProperties.IsUpgrade ? "STRING_UPGRADING" : "STRING_INSTALLING");
            mInstallProgress.mInstallTips.Text = L("STRING_INSTALL_TIP");
            mInstallFinish.mLaunchBrilaLix.Content = L("STRING_LAUNCH");
            mInstallFinish.mLaunchBrilaLix.Click += (s, e) => LaunchAndExit();
            mInstallError.mSystemRequirementNotMetLabel.Content = L("STRING_SYSTEM_REQUIREMENT_NOT_MET");
            mInstallError.mRestartNowButton.Content = L("STRING_RESTART_NOW");
            mInstallError.mRestartNowButton.Click += (s, e) => RestartWindows();
        }

        /// <summary>
        /// Shows the window, or in silent mode starts the install at once without it.
        /// </summary>
        public void ShowWindow()
        {
            if (InstallerProperties.InSilentMode)
            {
                // The hidden window still owns the checks' and the cleaner's dialogs, and WPF
                // takes an owner only once its handle exists.
                new WindowInteropHelper(this).EnsureHandle();
                BeginInstall();
            }
            else
            {
                Show();
            }
            InstallerStats.SendStartEventAfterShowingMainWindowAsync();
        }

        public void ExitApplication(int exitCode)
        {
            App.ExitApplication(exitCode);
        }

        private static string L(string key) => LocaleStrings.GetLocalizedString(key);

        private static void OnClick(UIElement element, Action action)
        {
            element.MouseLeftButtonUp += (s, e) => action();
        }

        private void ShowScreen(UserControl screen)
        {
            foreach (UserControl each in new UserControl[] { mStartInstall, mChooseInstallFolder, mInstallProgress, mInstallFinish, mInstallError })
            {
                each.Visibility = each == screen ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void ShowChooseFolder()
        {
            mChooseInstallFolder.mBrilalixDataLocation.Text = Path.GetDirectoryName(InstallerProperties.PDDir);
            ShowScreen(mChooseInstallFolder);
        }

        private void BrowseForFolder()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = mChooseInstallFolder.mBrilalixDataLocation.Text })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    mChooseInstallFolder.mBrilalixDataLocation.Text = dialog.SelectedPath;
                }
            }
        }

        private void ShowSpaceAvailable()
        {
            try
            {
                long freeMB = IOUtils.GetAvailableDiskSpaceOfDrive(mChooseInstallFolder.mBrilalixDataLocation.Text) / MB_MULTIPLIER;
                mChooseInstallFolder.mSpaceAvailable.Content = string.Format(L("STRING_SPACE_AVAILABLE"), freeMB);
            }
            catch (Exception)
            {
                // The text is not a usable path yet, e.g. while it is being typed.
                mChooseInstallFolder.mSpaceAvailable.Content = "";
            }
        }

        /// <summary>
        /// The data folder, under its current name, goes into the chosen folder, as with -pd; like
        /// -pd it must be free of disallowed characters.
        /// </summary>
        private void InstallInChosenFolder()
        {
            string pd = Path.Combine(mChooseInstallFolder.mBrilalixDataLocation.Text.Trim(), Path.GetFileName(InstallerProperties.PDDir));
            if (!Path.IsPathRooted(pd) || pd.IndexOfAny(IOUtils.DisallowedCharsInDirs) != -1)
            {
                mChooseInstallFolder.mSpaceAvailable.Content = L("STRING_FOLDER_NOT_ALLOWED");
                return;
            }
            InstallerProperties.PDDir = InstallerProperties.PDDirNew = InstallerProperties.PDDirExisting = pd;
            mStartInstall.mBrilalixDataLocation.Text = pd;
            BeginInstall();
        }

        private void BeginInstall()
        {
            mInstalling = true;
            SetProgress(0);
            ShowScreen(mInstallProgress);
            new Thread(RunInstall) { IsBackground = true }.Start();
        }

        private void SetProgress(int percent)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                mInstallProgress.mInstallProgressPercentage.Content = percent + "%";
                mInstallProgress.mInstallProgressBar.Value = percent;
            }));
        }

        private void RunInstall()
        {
            App.LogInstallerProperties();
            if (InstallerProperties.IsUpgrade)
            {
                mUpgradeInstall = new UpgradeInstall();
                InstallerProperties.ImageList = mUpgradeInstall.GuestImageListToUpgrade;
            }
            SetProgress(5);
            int code = PreInstallChecks.PerformPreInstallChecks(this);
            if (code != 0)
            {
                InstallerStats.SendInstallFailedEvent(InstallerUtils.ConvertIntToEnumString(code));
                Finish(code, true);
                return;
            }
            SetProgress(10);
            // The cleaner may find the old install corrupt and turn the upgrade into a fresh
            // install, which takes the images that App takes for a fresh install.
            if (Cleaner.CleanRemnants(this) && mUpgradeInstall != null)
            {
                InstallerProperties.DefaultVmName = App.sOpt.defaultImageName;
                InstallerProperties.ImageList = new List<string> { InstallerProperties.DefaultVmName, InstallerProperties.VmToLaunch }
                    .Distinct().ToList();
            }
            code = InstallerProperties.IsUpgrade
                ? RunSteps(CopyPayload, mUpgradeInstall.DeployGuestImages, RegistryCreator.CreateBrilaLixRegistry,
                    () => new ImageBasedUpgradeManager().HandleEngineDataUpgrade(), CreateConf, SwapFolders)
                : RunSteps(CopyPayload, () => new FreshInstall().DeployGuestImage(), RegistryCreator.CreateBrilaLixRegistry,
                    CreateConf);
            if (code == 0)
            {
                if (new ComRegistration(InstallerProperties.PFDir).Register() != 0)
                {
                    InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_REGISTER_COM;
                }
                if (InstallerProperties.InstallBSX && File.Exists(InstallerProperties.BSXInstallerPath))
                {
                    Process.Start(InstallerProperties.BSXInstallerPath);
                }
            }
            else
            {
                Logger.Error("Install failed with {0}", code);
                if (InstallerProperties.IsUpgrade)
                {
                    Rollback.RollbackUpgrade();
                }
                else
                {
                    Rollback.RollbackFresh();
                }
                InstallerStats.SendInstallFailedEvent(InstallerUtils.ConvertIntToEnumString(code));
            }
            Finish(code, false);
        }

        /// <summary>
        /// Runs the steps in order, moving the progress bar, and stops at the first one that
        /// returns non-zero.
        /// </summary>
        private int RunSteps(params Func<int>[] steps)
        {
            for (int i = 0; i < steps.Length; i++)
            {
                int code = steps[i]();
                if (code != 0)
                {
                    return code;
                }
                SetProgress(10 + 90 * (i + 1) / steps.Length);
            }
            return 0;
        }

        /// <summary>
        /// Creates the new folders and copies the installer's ProgramFiles and ProgramData
        /// payload folders into them.
        /// </summary>
        private static int CopyPayload()
        {
            try
            {
                foreach (var target in new Dictionary<string, string> { { "ProgramFiles", InstallerProperties.PFDirNew }, { "ProgramData", InstallerProperties.PDDirNew } })
                {
                    Directory.CreateDirectory(target.Value);
                    string payload = Path.Combine(InstallerProperties.InstallerExtractedDir, target.Key);
                    if (Directory.Exists(payload))
                    {
                        Utils.CopyRecursive(payload, target.Value, true);
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                Logger.Error("Could not copy the installer's files: " + e);
                return -1;
            }
        }

        private static int CreateConf()
        {
            return ConfManager.CreateProperties(Path.Combine(InstallerProperties.PDDirNew, "brilalix.conf"));
        }

        /// <summary>
        /// Puts the new folders in place of the existing ones, which become ".old" and are then
        /// deleted; Rollback.RollbackDirectories undoes a swap that stopped halfway.
        /// </summary>
        private static int SwapFolders()
        {
            try
            {
                InstallerUtils.MoveDirectory(InstallerProperties.PFDirExisting, InstallerProperties.PFDirOld);
                InstallerUtils.MoveDirectory(InstallerProperties.PFDirNew, InstallerProperties.PFDirExisting);
                InstallerUtils.MoveDirectory(InstallerProperties.PDDirExisting, InstallerProperties.PDDirOld);
                InstallerUtils.MoveDirectory(InstallerProperties.PDDirNew, InstallerProperties.PDDirExisting);
                Utils.DeleteDirectory(new List<string> { InstallerProperties.PFDirOld, InstallerProperties.PDDirOld }, false);
                return 0;
            }
            catch (Exception e)
            {
                Logger.Error("Could not put the new folders in place: " + e);
                return -1;
            }
        }

        /// <summary>
        /// Ends a silent run with the result as exit code; otherwise shows the finish screen or
        /// the error screen with the code, or with the reasons when a pre-install check failed.
        /// </summary>
        private void Finish(int code, bool preInstallCheckFailed)
        {
            if (InstallerProperties.InSilentMode)
            {
                ExitApplication(code);
            }
            string reason = string.Format(L("STRING_CHECK_FAILED"), InstallerUtils.ConvertIntToEnumString(code));
            if (code == (int)MiErrorCodes.NotEnoughSpaceAvailable)
            {
                PreInstallChecks.IsRequiredDiskSpaceAvailable(out long spaceRequired, out string drive);
                reason = string.Format(L("STRING_DISK_SPACE_REQUIRED"), spaceRequired, drive);
            }
            Dispatcher.Invoke(new Action(() =>
            {
                mInstalling = false;
                mResult = code;
                if (code == 0)
                {
                    ShowScreen(mInstallFinish);
                    return;
                }
                mInstallError.mInstallErrorGrid.Visibility = preInstallCheckFailed ? Visibility.Collapsed : Visibility.Visible;
                mInstallError.mPreInstallErrorGrid.Visibility = preInstallCheckFailed ? Visibility.Visible : Visibility.Collapsed;
                mInstallError.mInstallErrorCode.Content = string.Format(L("STRING_INSTALL_FAILED_CODE"), InstallerUtils.ConvertIntToEnumString(code));
                mInstallError.mPreInstallReason1.Text = reason;
                mInstallError.mPreInstallReason2.Text = L("STRING_RESTART_AND_RETRY");
                ShowScreen(mInstallError);
            }));
        }

        private void LaunchAndExit()
        {
            string player = Path.Combine(InstallerProperties.PFDir, "Brilalix.exe");
            try
            {
                Process.Start(player);
            }
            catch (Exception e)
            {
                Logger.Error("Could not start {0}: {1}", player, e.Message);
            }
            ExitApplication(0);
        }

        private void RestartWindows()
        {
            try
            {
                Process.Start("shutdown.exe", "/r /t 0");
            }
            catch (Exception e)
            {
                Logger.Error("Could not restart Windows: " + e.Message);
            }
        }

        /// <summary>
        /// An install is not stopped halfway; otherwise closing the window ends the installer with
        /// the install's result.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (mInstalling)
            {
                e.Cancel = true;
            }
            else
            {
                ExitApplication(mResult);
            }
        }
    }
}
