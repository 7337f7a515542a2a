/*
 * Decides whether installation may proceed and returns the first failing error code, or None when
 * every check passes. PerformPreInstallChecks runs the OS, RAM and disk checks unless the
 * installer was started from the micro installer, then settles the GL configuration and finally
 * the SSE4.2 requirement for 64-bit images. The GL values found, or the old ones kept from the
 * registry on upgrade, are written into InstallerProperties through SetInstallerPropertiesForGL.
 * The GL check may block on a modal dialog whose buttons all end the application.
 */
using BrilaLix.Common;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace BrilaLix.Installer
{
    public class PreInstallChecks
    {
        /// <summary>
        /// Bytes per megabyte (1048576); the disk figures are divided by it with integer division,
        /// so partial megabytes are dropped.
        /// </summary>
        private const int MB_MULTIPLIER = 1024 * 1024;

        /// <summary>
        /// Window used as the owner and dispatcher for the GL failure dialog; it is replaced on
        /// every PerformPreInstallChecks call and may be null.
        /// </summary>
        private static MainWindow sInstance;

        /// <summary>
        /// Performs PreInstall Checks. 
        /// 
        /// SSE4 check is also included as a bonus.
        /// </summary>
        /// <returns></returns>
        public static int PerformPreInstallChecks(MainWindow instance = null)
        {
            Logger.Info("Starting PreInstall Checks");
            // Stored before any check runs, because CheckGLSupported reads it later to show its
            // dialog.
            sInstance = instance;
            // The OS, RAM and disk checks run only when the micro installer did not start this
            // process; the GL and SSE4 steps below run in both cases.
            if (!InstallerProperties.StartedFromMicroInstaller)
            {
                // Check OS supported
                if (!IsOSSupported())
                {
                    return (int)MiErrorCodes.GenericCompatibilityIssue;
                }
                // Check RAM avaiable
                if (!IsRequiredRAMAvailable())
                {
                    return (int)MiErrorCodes.NotEnoughRamAvailable;
                }
                // Check space available
                if (InstallerProperties.IsFreshInstall)
                {
                    // The disk check applies only to fresh installs; the required size and drive
                    // it reports through its out values are not used here.
                    if (!IsRequiredDiskSpaceAvailable(out long requiredSpace, out string availableDrive))
                    {
                        return (int)MiErrorCodes.NotEnoughSpaceAvailable;
                    }
                }
            }

            // Check GPU supported
            if (InstallerProperties.IsFreshInstall)
            {
                if (!CheckGLSupported())
                {
                    // The return value depends on the NO_SUPPORT_FOR_AGA flag, which
                    // CheckGLSupported sets when the images need AGA mode and no supported AGA
                    // entry was found.
                    InstallerProperties.FailureCodes = MiFailureCodes.UnsupportedGPU;
                    return (InstallerStats.InstallerComment & InstallerComments.NO_SUPPORT_FOR_AGA) == InstallerComments.NO_SUPPORT_FOR_AGA ?
                            (int)MiErrorCodes.OnlyAGASupportedByGPU : (int)MiErrorCodes.HWGPUNotSupported;
                }
            }
            else
            {
                Logger.Info("Will preserve old GL values");
                // Upgrades skip GL detection and write back the render mode and GL mode already
                // stored in the registry, with blank renderer, vendor and version strings.
                GetOldGLValues(out GLMode glMode, out int glRenderMode);
                SetInstallerPropertiesForGL(glRenderMode, "", "", "", glMode);
            }

            // Bonus: sse4Available config
            if (InstallerProperties.IsSSE4Available == -1)
            {
                InstallerProperties.IsSSE4Available = CheckSSE4Support();
            }

            // 64-bit images are blocked if the cpu does not meet the minimum requirement SSE 4.2
            if (InstallerProperties.IsFreshInstall)
            {
                // Any value other than 1 counts as unsupported, including exit codes from the
                // helper that are neither 0 nor 1. One 64-bit image in the list is enough to fail.
                if (InstallerProperties.IsSSE4Available != 1)
                {
                    foreach (string image in InstallerProperties.ImageList)
                    {
                        if (ImageTraits.Get(image).Is64Bit)
                        {
                            return (int)MiErrorCodes.UnsupportedCpu32;
                        }
                    }
                }
            }
            return (int)MiErrorCodes.None;
        }

        /// <summary>
        /// Runs HD-CheckCpu.exe to determine whether the CPU supports SSE4.2
        /// </summary>
        private static int CheckSSE4Support()
        {
            // A stored 1 or 0 is trusted as a cached answer; any other value, including the
            // default -1, falls through to running the helper executable.
            int isSse42Supported = (int)RegistryUtils.GetRegistryValue("Software\\BrilaLix_nxt", "sse4Available", -1, RegistryKeyKind.HKEY_CURRENT_USER);
            if (isSse42Supported == 1 || isSse42Supported == 0)
            {
                return isSse42Supported;
            }

            string filename = Path.Combine(InstallerProperties.InstallerExtractedDir, "HD-CheckCpu.exe");
            string args = "--cmd checkSSE4";
            // The helper's exit code is returned as is; the caller treats only 1 as supported.
            int exitCode = RunCommand.RunCmd(filename, args).ExitCode;
            return exitCode;
        }

        private static bool IsOSSupported()
        {
            Logger.Info("Checking for supported OS");
            // If the OS information cannot be read, the check is skipped and passes; only the
            // comment flag records it.
            if (SystemUtils.GetOSInfo(out string csName, out string servicePack, out string arch))
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
                // A missing CurrentMajorVersionNumber value reads as 0, which then fails the
                // version 10 test below.
                int currentMajorVersion = (int)rk.GetValue("CurrentMajorVersionNumber", 0);
                int currentMinorVersion = (int)rk.GetValue("CurrentMinorVersionNumber", 0);
                string currentBuildNo = (string)rk.GetValue("CurrentBuildNumber", "0");
                string currentVersion = (string)rk.GetValue("CurrentVersion", "0");
                rk.Close();
                if (currentMajorVersion != 0)
                    currentVersion = currentMajorVersion.ToString() + "." + currentMinorVersion.ToString() + currentBuildNo;
                Logger.Info("OS Info: Name: {0}, Service Pack: {1}, Arch: {2}, Ver: {3}", csName, servicePack, arch, currentVersion);
                // Only the major version decides support, so any build with major version 10 or
                // higher passes.
                if (currentMajorVersion < 10)
                {
                    return false;
                }
                return true;
            }
            else
            {
                InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_GET_OS_INFO;
                Logger.Warning("Could not get OS info, skipping OS checks");
                return true;
            }
        }

        private static void GetOldGLValues(out GLMode glMode, out int glRenderMode)
        {
            // Defaults are set before the try, so the out values stay at render mode 1 and HYBRID
            // if the registry read throws.
            glRenderMode = 1;
            glMode = GLMode.HYBRID;
            try
            {
                //Read it from reg key
                string path = Path.Combine(InstallerProperties.RegistryBasePath, "Guests\\Android\\Config");
                glRenderMode = (int)RegistryUtils.GetRegistryValue(path, "GlRenderMode", 1);
                glMode = (GLMode)RegistryUtils.GetRegistryValue(path, "glMode", (int)GLMode.HYBRID);
            }
            catch
            {
                Logger.Error("Some error while getting old values");
            }
        }

        private static bool CheckGLSupported()
        {
            InstallerStats.Enqueue("install_checks_gl_initing");
            // Used only for logging here.
            int numVideoControllers = Utils.GetVideoControllersNum();
            Logger.Info("Number of video controllers: {0}", numVideoControllers);

            // Waits up to 10 seconds, polling once a second, for the cloud GL order flag; after
            // that it goes on with whatever order lists exist.
            int counter = 10;
            if (!InstallerProperties.IsGlCheckOrderResponseCame)
            {
                Logger.Info("Waiting for gl order cloud response. Retries {0}", counter);
                while (counter > 0 && !InstallerProperties.IsGlCheckOrderResponseCame)
                {
                    counter--;
                    Thread.Sleep(1000);
                }
            }

            // isSuccessful and isOpenGLSupported are separate results: the dialog below depends on
            // the second, the pass or fail result on the first.
            bool isSuccessful = InstallerUtils.GetGlSupportedDataForAllModes(InstallerProperties.FallbackGlCheckOrderList, out bool isOpenGLSupported);
            Logger.Info($"Gl order recieved {InstallerProperties.IsGlCheckOrderResponseCame}, openGlSupported : {isOpenGLSupported}");

            InstallerStats.Enqueue("install_checks_gl_listready", false, string.Join(", ", InstallerProperties.GlCheckOrderList.ConvertAll(x => $"{x.Gl_renderer}, {x.Gl_mode}").ToArray()));
            // The dialog appears only when OpenGL is unsupported and at least one image is not
            // Nougat32 or Nougat64.
            if (!isOpenGLSupported && InstallerProperties.ImageList.Any(item => item != "Nougat32" && item != "Nougat64"))
            {
                // The name shown in the message: Rvc64 is checked first, then Tiramisu64,
                // otherwise the default stays.
                string imageName = "Pie";
                if (InstallerProperties.ImageList.Contains("Rvc64"))
                {
                    imageName = "Red Velvet Cake";
                }
                else if (InstallerProperties.ImageList.Contains("Tiramisu64"))
                {
                    imageName = "Tiramisu";
                }
                // The dialog must be built on the UI thread; Invoke blocks this check until the
                // dialog closes. Without a window, the application's dispatcher is used.
                (sInstance?.Dispatcher ?? Application.Current.Dispatcher).Invoke(new Action(() =>
                {
                    CustomMessageWindow cmw = new CustomMessageWindow();
                    cmw.ContentMaxWidth = 400;
                    cmw.TitleTextBlock.Text = LocaleStrings.GetLocalizedString("STRING_INSTALL_FAIL", "");
                    cmw.BodyTextBlock.Text = string.Format(LocaleStrings.GetLocalizedString("STRING_UPDATE_GRAPHICS_CARD_0", ""), imageName) + Environment.NewLine +
                        LocaleStrings.GetLocalizedString("STRING_UPDATE_GRAPHICS_CARD_1", "");

                    // Every button, and the close button, sets the GL render mode to -1 and exits
                    // with HWGPUNotSupported, so this check does not return normally once the
                    // dialog is shown.
                    cmw.AddButton(ButtonColors.Grey, LocaleStrings.GetLocalizedString("STRING_UPDATE_DRIVERS", ""), (s, ev) =>
                    {
                        InstallerUtils.LaunchHelpArticle("update_graphics_card_drivers");
                        SetInstallerPropertiesForGL(-1);
                        App.ExitApplication((int)MiErrorCodes.HWGPUNotSupported);
                    },
                        null, false, null, true);

                    cmw.AddButton(ButtonColors.Green, LocaleStrings.GetLocalizedString("STRING_DOWNLOAD_NOUGAT", ""), (s, ev) =>
                    {
                        string url = "https://www.brilalix.com/download.html";
                        try
                        {
                            System.Diagnostics.Process.Start(url);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Not able to launch the url {0}. Ignoring Ex: {1}", url, ex.Message);
                        }
                        SetInstallerPropertiesForGL(-1);
                        App.ExitApplication((int)MiErrorCodes.HWGPUNotSupported);
                    },
                        null, false, null, true);

                    cmw.CloseButtonHandle((s, ev) =>
                    {
                        SetInstallerPropertiesForGL(-1);
                        App.ExitApplication((int)MiErrorCodes.HWGPUNotSupported);
                    });

                    // A null sInstance leaves the dialog without an owner.
                    cmw.Owner = sInstance;
                    cmw.ShowDialog();
                }));
            }
            if (!isSuccessful)
            {
                Logger.Error("GLCheck has failed");
                InstallerStats.InstallerComment |= InstallerComments.GL_CHECK_FAILED;

                // Render mode -1 is recorded for every failing GL path.
                SetInstallerPropertiesForGL(-1);
                return false;
            }
            else
            {
                bool onlyAgaSupported = false;
                // Without a Nougat image, only an AGA entry may be chosen from the order list.
                if (!InstallerProperties.ImageList.Contains("Nougat32") && !InstallerProperties.ImageList.Contains("Nougat64"))
                    onlyAgaSupported = true;
                // Default result with mode HYBRID. If no supported entry is found it stays in
                // place, which the AGA test below uses to detect failure.
                GlPropertyData glPropertyData = new GlPropertyData()
                {
                    glProperty = new GlProperty()
                    {
                        Gl_mode = GLMode.HYBRID,
                        Gl_renderer = GLRenderer.OpenGLES
                    },
                    glRendererString = "",
                    glVendor = "",
                    glVersion = "",
                };
                // The cloud order list takes precedence when it has entries; otherwise the
                // fallback list is used.
                var glDataList = InstallerProperties.FallbackGlCheckOrderList;
                if (InstallerProperties.GlCheckOrderList.Count != 0)
                    glDataList = InstallerProperties.GlCheckOrderList;

                foreach (var item in glDataList)
                {
                    // Dictionary key built from the integer renderer and mode separated by a
                    // space; for example renderer value 2 and mode value 1 give "2 1".
                    var gp = $"{(int)item.Gl_renderer} {(int)item.Gl_mode}";
                    if (InstallerProperties.GlModeSupportedDataDict.ContainsKey(gp) &&
                        InstallerProperties.GlModeSupportedDataDict[gp].supported)
                    {
                        // In AGA-only mode, supported entries with other modes are skipped, and
                        // the first supported AGA entry in list order wins.
                        if (onlyAgaSupported)
                        {
                            if (item.Gl_mode == GLMode.AGA)
                            {
                                glPropertyData = InstallerProperties.GlModeSupportedDataDict[gp];
                                break;
                            }
                        }
                        else
                        {
                            // Otherwise the first supported entry in list order is taken.
                            glPropertyData = InstallerProperties.GlModeSupportedDataDict[gp];
                            break;
                        }
                    }
                }

                // Still HYBRID here means no AGA entry was found, because the loop only assigns
                // AGA entries in this mode.
                if (onlyAgaSupported && glPropertyData.glProperty.Gl_mode == GLMode.HYBRID)
                {
                    Logger.Error($"Only AGA mode is supported for android image(s) - {string.Join(", ", InstallerProperties.ImageList)}");
                    InstallerStats.InstallerComment |= InstallerComments.NO_SUPPORT_FOR_AGA;

                    SetInstallerPropertiesForGL(-1);
                    return false;
                }
                Logger.Info($"Successfully set gl mode : {glPropertyData.glProperty.Gl_mode} and gl renderer mode : {glPropertyData.glProperty.Gl_renderer}");
                SetInstallerPropertiesForGL((int)glPropertyData.glProperty.Gl_renderer, glPropertyData.glRendererString, glPropertyData.glVendor, glPropertyData.glVersion, glPropertyData.glProperty.Gl_mode);
                InstallerStats.Enqueue("install_checks_gl_passed", false, $"{glPropertyData.glProperty.Gl_mode}, GLRenderMode: {glPropertyData.glProperty.Gl_renderer} ");
                return true;
            }
        }
        private static void SetInstallerPropertiesForGL(int glRenderMode, string glRenderer = "", string glVendor = "", string glVersion = "", GLMode glMode = GLMode.HYBRID)
        {
            InstallerProperties.GLMode = (int)glMode;
            // When no Nougat image is listed, the stored render mode is always FallbackMode,
            // whatever glRenderMode is passed, including -1.
            if (!InstallerProperties.ImageList.Contains("Nougat32") && !InstallerProperties.ImageList.Contains("Nougat64"))
                InstallerProperties.GLRenderMode = (int)GLRenderer.FallbackMode;
            else
                InstallerProperties.GLRenderMode = glRenderMode;
            InstallerProperties.GLRenderer = glRenderer;
            InstallerProperties.GLVendor = glVendor;
            InstallerProperties.GLVersion = glVersion;
        }

        public static bool IsRequiredDiskSpaceAvailable(out long spaceRequired, out string drive)
        {
            // Initial values for the out parameters; they stay in place if the try block throws.
            spaceRequired = 0;
            drive = "C";

            int fixedSize = 500; // 500 MB
            // 5120 MB per image in the data directory, plus a fixed 500 MB for the install
            // directory. For example, two images give 10240 + 500 = 10740 MB.
            int variableSizeDataDir = 5120 * InstallerProperties.ImageList.Count;
            int totalSizeDataDir = variableSizeDataDir + fixedSize;
            try
            {
                bool isSameDrive = IOUtils.IsInSameDrive(InstallerProperties.PDDirNew, InstallerProperties.PFDirNew);
                Logger.Info("Data and InstallDir same: {0}", isSameDrive);
                Logger.Info("Space required InstallDir: {0} MB", fixedSize);
                Logger.Info("Space required DataDir: {0} MB", variableSizeDataDir);

                if (isSameDrive)
                {
                    long availableSpaceNewDataDir = IOUtils.GetAvailableDiskSpaceOfDrive(InstallerProperties.PFDirNew) / MB_MULTIPLIER;
                    // The reported requirement adds 800 MB when InstallBSX is set, while the pass
                    // test below compares free space with totalSizeDataDir only.
                    spaceRequired = totalSizeDataDir + (InstallerProperties.InstallBSX ? 800 : 0);
                    drive = InstallerProperties.PFDirNew;

                    Logger.Info("{0} > {1}?", availableSpaceNewDataDir, totalSizeDataDir);
                    // The test is strictly greater than: exactly 10740 MB free with two images
                    // fails.
                    return availableSpaceNewDataDir > totalSizeDataDir;
                }
                else
                {
                    // Available space in first drive
                    long availableSpaceDataDir = IOUtils.GetAvailableDiskSpaceOfDrive(InstallerProperties.PDDirNew) / MB_MULTIPLIER;
                    Logger.Info("{0} > {1}?", availableSpaceDataDir, variableSizeDataDir);

                    // With separate drives, the data drive is checked first; if it is short, the
                    // install drive is never examined.
                    if (variableSizeDataDir > availableSpaceDataDir)
                    {
                        spaceRequired = variableSizeDataDir + (InstallerProperties.InstallBSX ? 800 : 0);
                        drive = InstallerProperties.PDDirNew;
                        return false;
                    }
                    else
                    {
                        // Available space in second drive
                        long availableSpaceInstall = IOUtils.GetAvailableDiskSpaceOfDrive(InstallerProperties.PFDirNew) / MB_MULTIPLIER;
                        Logger.Info("{0} > {1}?", availableSpaceInstall, fixedSize);
                        spaceRequired = fixedSize;
                        drive = InstallerProperties.PFDirNew;
                        return availableSpaceInstall > fixedSize;
                    }
                }
            }
            catch (Exception e)
            {
                InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_CHECK_DISK_SPACE;
                Logger.Error("Some error calculating disk space: {0}", e);
            }
            // Reached only when an exception was caught: the check passes and the failure is
            // recorded in the comment flag.
            return true;
        }

        private static bool IsRequiredRAMAvailable()
        {
            try
            {
                Logger.Info("Checking for physical memory");
                // A Ram value that does not parse throws and lands in the catch, which lets
                // installation continue.
                int ramAvailable = int.Parse(Profile.Ram);

                Logger.Info("Available: {0} MB, Required: {1} MB", ramAvailable, 1024);
                // Only a value from 1 to 1023 MB fails; zero or a negative value passes the check.
                if (ramAvailable > 0 && ramAvailable < 1024)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                InstallerStats.InstallerComment |= InstallerComments.FAILED_TO_CHECK_RAM;
                Logger.Warning("Failed to check physical memory, ignoring. Err: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Separate from PerformPreInstallChecks: it checks for more than 500 MB free on the drive
        /// holding the extraction directory, with no exception handling.
        /// </summary>
        internal static bool SpaceAvailableInInstallerExtractDir()
        {
            int requiredSpace = 500; // 500 MB
            long availableSpaceDataDir = IOUtils.GetAvailableDiskSpaceOfDrive(InstallerProperties.InstallerExtractedDir) / MB_MULTIPLIER;
            Logger.Info("installer extract dir space avaialble is: {0} and required is: {1}?", availableSpaceDataDir, requiredSpace);
            return availableSpaceDataDir > requiredSpace;
        }
    }
}
