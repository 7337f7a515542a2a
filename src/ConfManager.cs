/*
 * Writes the installer's settings into the shared Conf store and commits them to a file.
 * CreateProperties drives the whole flow. It gathers locale, carrier, DNS and CPU details and sets
 * the keys shared by all installs. It then either seeds a fresh install with per-instance defaults
 * or applies version-gated migrations to an existing one, pulls cloud data, and commits. The
 * private helpers all write into the same Conf state, so later writes overwrite earlier ones and
 * nothing reaches disk until ConfCommitToFile runs. The method returns 0 on success and -63 on
 * failure.
 */
using BrilaLix.Common;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BrilaLix.Installer
{
    public static class ConfManager
    {
        /// <summary>
        /// Fills eight bytes from a new System.Random and formats them as a 64-bit value in exactly
        /// 16 lowercase hex digits. The value is zero-padded, so 0x1F prints as 000000000000001f.
        /// </summary>
        private static string GenerateAndroidId()
        {
            Byte[] b = new Byte[8];
            System.Random r = new System.Random();
            r.NextBytes(b);
            return System.BitConverter.ToUInt64(b, 0).ToString("x16");
        }

        /// <summary>
        /// Returns 0 on success and -63 when a commit fails or any exception is thrown. Every
        /// exception in the body is caught and logged, so callers only ever see the code. A fresh
        /// install returns right after the first commit. An upgrade may run a second pass and
        /// commit again to a different path.
        /// </summary>
        public static int CreateProperties(string confPath)
        {
            int ret = 0;
            Logger.Info("In ConfManager.CreateProperties");
            try
            {
                string locale = LocaleStrings.Locale;
                string countryCode, simCountryCode, carrierCode, simMCC, simMNC;
                bool isFromCloud;
                string dns1, dns2, abiData, cpuSocket;
                bool isSsse3Enabled;
                // Fills the out values from the locale and campaign properties; the two empty
                // strings are passed as they stand. dns1, dns2 and abiData may come back empty and
                // are handled below.
                Utils.GetCodesAndCountryInfo(
                    out countryCode,
                    out simCountryCode,
                    out carrierCode,
                    out simMCC,
                    out simMNC,
                    out isFromCloud,
                    out dns1,
                    out dns2,
                    out abiData,
                    out cpuSocket,
                    locale,
                    "",
                    "",
                    InstallerProperties.CampaignMD5,
                    InstallerProperties.GUID,
                    InstallerProperties.DefaultVmName,
                    InstallerProperties.CloudHost,
                    InstallerProperties.CampaignName,
                    InstallerProperties.ExitUtmCampaign);

                // Runs the CPU check tool from the extracted installer directory. Its result is
                // written to Conf only on a fresh install.
                isSsse3Enabled = Utils.CheckSsse3Info(Path.Combine(InstallerProperties.InstallerExtractedDir, "HD-CheckCpu.exe"));

                // Empty DNS results fall back to fixed addresses, so bst.dns_server and
                // bst.dns_server2 are never written empty.
                dns1 = string.IsNullOrEmpty(dns1) ? "8.8.8.8" : dns1;
                dns2 = string.IsNullOrEmpty(dns2) ? "10.0.2.3" : dns2;

                Conf.ConfSetString("bst.brilalix_cloud_url", InstallerProperties.CloudHost);
                // The secondary cloud URL is always the other host. When CloudHost equals the
                // first fixed host, the delegate host is used; any other CloudHost gets the first
                // fixed host.
                Conf.ConfSetString("bst.brilalix_cloud_url2",
                    string.Equals(InstallerProperties.CloudHost, "https://cloud.example")
                        ? "https://delegate.example"
                        : "https://cloud.example");
                Conf.ConfSetString("bst.brilalix_cdn_url", "https://cdn3.example");
                Conf.ConfSetString("bst.brilalix_eb_url", "https://eb.example");
                Conf.ConfSetString("bst.dns_server", dns1);
                Conf.ConfSetString("bst.dns_server2", dns2);

                // Campaign keys are written only when a value exists, so an empty property leaves
                // whatever value the conf already holds untouched.
                if (!string.IsNullOrEmpty(InstallerProperties.CampaignName))
                {
                    Conf.ConfSetString("bst.campaign_name", InstallerProperties.CampaignName);
                }
                if (!string.IsNullOrEmpty(InstallerProperties.ExitUtmCampaign))
                {
                    Conf.ConfSetString("bst.exit_utm_campaign", InstallerProperties.ExitUtmCampaign);
                }
                if (!string.IsNullOrEmpty(InstallerProperties.CampaignMD5))
                {
                    Conf.ConfSetString("bst.campaign_hash", InstallerProperties.CampaignMD5);
                }
                Conf.ConfSetString("bst.install_id", InstallerProperties.InstallId);
                Conf.ConfSetString("bst.version_machine_id", GuidUtils.BrilaLixVersionId);

                // IsSSE4Available is an int flag, and only the value 1 counts as available.
                Conf.ConfSetBool("bst.status.sse4_available", InstallerProperties.IsSSE4Available == 1);

                if (InstallerProperties.AppToLaunch == "bsx")
                {
                    Conf.ConfSetBool("bst.enable_bsx_app_shortcuts", true);
                }

                // For example, OS version 6.1 gives "Windows NT 6.1; Win64; x64" on a 64-bit
                // system and just "Windows NT 6.1" on a 32-bit one.
                Conf.ConfSetString("bst.host_user_agent", "Windows NT " + Environment.OSVersion.Version.Major.ToString() + "." + Environment.OSVersion.Version.Minor.ToString() + (SystemUtils.IsOs64Bit() ? "; Win64; x64" : ""));

                // bst.system_ram stores ram in megabytes.
                int physicalMemoryMB = (int)(Profile.TotalPhysicalMemory / (1024 * 1024));
                // The division truncates to whole megabytes: 8589934592 bytes is stored as 8192,
                // and so is 8590000000.
                Conf.ConfSetI64("bst.system_ram", physicalMemoryMB);
                // On a fresh install this seeds the global identity, locale and feature keys plus
                // the full per-instance setup. The per-instance setup covers VmToLaunch only;
                // other instances get nothing here.
                if (InstallerProperties.IsFreshInstall)
                {
                    Conf.ConfSetString("bst.status.hypervisor", InstallerProperties.CurrentHypervisor);
                    Conf.ConfSetString("bst.guid", InstallerProperties.GUID);
                    Conf.ConfSetString("bst.machine_id", GuidUtils.BrilaLixMachineId);

                    Conf.ConfSetString("bst.locale", Customizations.Instance.Locale);
                    Conf.ConfSetString("bst.country", InstallerProperties.Country);
                    Conf.ConfSetString("bst.install_date", DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                    Conf.ConfSetBool("bst.prefer_dedicated_gpu", InstallerProperties.PreferDedicatedGPU);
                    Conf.ConfSetMultiString("bst.installed_images", new List<string>() { InstallerProperties.VmToLaunch });
                    Conf.ConfSetBool("bst.status.ssse3_available", isSsse3Enabled);
                    Conf.ConfSetBool("bst.enable_sigin_gamelaunch", Customizations.Instance.EnableGoogleSignInOnGameLaunch);

                    // SetRamAndCpus and SetPerformanceMode both size VmToLaunch from host data and
                    // command-line options. SetPerformanceMode also resets the memory keys it
                    // owns.
                    SetRamAndCpus();
                    Conf.ConfSetString("bst.qt_renderer", SystemUtils.IsOSWin7() ? "Software" : "Auto");
                    SetPerformanceMode();
                    int width, height;
                    // Resolution, carrier and country codes are all keyed per instance under
                    // bst.instance.<VmToLaunch>.
                    Utils.GetDefaultGuestResolution(out width, out height);
                    Conf.ConfSetI32("bst.instance." + InstallerProperties.VmToLaunch + ".fb_width", width);
                    Conf.ConfSetI32("bst.instance." + InstallerProperties.VmToLaunch + ".fb_height", height);
                    Conf.ConfSetString("bst.instance." + InstallerProperties.VmToLaunch + ".device_carrier_code", carrierCode);
                    Conf.ConfSetString("bst.instance." + InstallerProperties.VmToLaunch + ".device_country_code", countryCode);
                    // A device profile given on the command line wins; otherwise the SIM country
                    // code is used.
                    Conf.ConfSetString("bst.instance." + InstallerProperties.VmToLaunch + ".device_profile_code", string.IsNullOrEmpty(App.sOpt.deviceProfile) ? simCountryCode : App.sOpt.deviceProfile);
		    // A command-line graphics engine overrides the installer's choice. Otherwise OpenGL
		    // mode maps to "pga" and any other mode to "aga".
		    Conf.ConfSetString("bst.instance." + InstallerProperties.VmToLaunch + ".graphics_engine", string.IsNullOrEmpty(App.sOpt.graphicEngine) ? (InstallerProperties.GLMode == (int)GraphicsMode.OpenGL ? "pga" : "aga") : App.sOpt.graphicEngine);
                    // The renderer follows the same override rule. Vulkan maps to "vlcn", Gles to
                    // "gl", and every other render mode to "dx".
                    Conf.ConfSetString("bst.instance." + InstallerProperties.VmToLaunch + ".graphics_renderer", string.IsNullOrEmpty(App.sOpt.graphicRenderer) ? (InstallerProperties.GLRenderMode == (int)RenderMode.Vulkan ? "vlcn" : InstallerProperties.GLRenderMode == (int)RenderMode.Gles ? "gl" : "dx") : App.sOpt.graphicRenderer);
                    Conf.ConfSetString("bst.instance." + InstallerProperties.VmToLaunch + ".libc_mem_allocator", cpuSocket);
                    // A new android_id is generated only on a fresh install, and GetConfFromCloud
                    // later reads it back for its request.
                    Conf.ConfSetString("bst.instance." + InstallerProperties.VmToLaunch + ".android_id", GenerateAndroidId());
                    // The allocator is first set from cpuSocket and then read back. If that left
                    // it empty, "jem" is written instead, so the key never ends up empty.
                    if (string.IsNullOrEmpty(Conf.ConfGetString("bst.instance." + InstallerProperties.VmToLaunch + ".libc_mem_allocator")))
                    {
                        Conf.ConfSetString("bst.instance." + InstallerProperties.VmToLaunch + ".libc_mem_allocator", "jem");
                    }

                    if (Customizations.Instance.AddAppPlayerToDisplayName)
                    {
                        Conf.ConfSetString("bst.instance." + InstallerProperties.VmToLaunch + ".display_name", "BrilaLix App Player");
                    }
                    // Desktop shortcuts are turned off either by the skip option or by the
                    // customization. When neither applies, the key is not written at all rather
                    // than being set to true.
                    if (App.sOpt.skipShortcuts)
                    {
                        Conf.ConfSetBool("bst.create_desktop_shortcuts", false);
                    }
                    else if (Customizations.Instance.EnableAppDesktopShortcuts == false)
                    {
                        Conf.ConfSetBool("bst.create_desktop_shortcuts", false);
                    }
                    // Each of these keys is written in one direction only: quick launch only as
                    // true, the others only as false. Otherwise nothing is set.
                    if (Customizations.Instance.EnableQuickLaunch)
                    {
                        Conf.ConfSetBool("bst.feature.quicklaunch", true);
                    }
                    if (Customizations.Instance.BrilaLixXSupported == false)
                    {
                        Conf.ConfSetBool("bst.feature.brilalixX", false);
                    }
                    if (Customizations.Instance.EnableDiscordIntegration == false)
                    {
                        Conf.ConfSetBool("bst.enable_discord_integration", false);
                    }
                    if (Customizations.Instance.EnableDesktopNotifications == false)
                    {
                        Conf.ConfSetBool("bst.instance." + InstallerProperties.VmToLaunch + ".enable_notifications", false);
                    }

                    // abiData is a number string. A value that does not parse is skipped without a
                    // log, and no abi_list is written.
                    if (!string.IsNullOrEmpty(abiData))
                    {
                        if (int.TryParse(abiData, out int abiList))
                        {
                            // AbiValues is used as a flag set. For a 32-bit image both 64-bit
                            // flags are cleared, so only the remaining flag names reach the list.
                            AbiValues abiValue = (AbiValues)abiList;
                            // If instance is 32 bit, add only 32 bit paths
                            if (!ImageTraits.Get(InstallerProperties.VmToLaunch).Is64Bit)
                            {
                                abiValue &= ~AbiValues.ARM64_V8A;
                                abiValue &= ~AbiValues.X86_64;
                            }

                            // ToString on a combined flags value gives comma-separated names such
                            // as "A, B". Splitting on commas and trimming gives one list entry per
                            // name.
                            List<string> abiStringList = new List<string>(abiValue.ToString().Split(new char[] { ',' },
                                        StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()));
                            Conf.ConfSetMultiString("bst.instance." + InstallerProperties.VmToLaunch + ".abi_list",
                                abiStringList);
                        }
                    }
                }
                else
                {
                    // Each block below runs when the previous version is older than its threshold,
                    // so one upgrade can apply several blocks. For example, from 5.10.0 the 5.16,
                    // 5.21.640, 5.21.650 and 5.22.70 blocks run, but not 5.1.100, 5.6 or 5.9,
                    // because minor 10 is above 1, 6 and 9. A malformed OldVersion throws here,
                    // and the method returns -63.
                    Version prevVersion = new Version(InstallerProperties.OldVersion);
                    Version version51100 = new Version("5.1.100");
                    if (prevVersion < version51100)
                    {
                        foreach (string instance in InstallerProperties.VmList)
                        {
                            // An instance whose ASTC decoding mode is "disabled", in any letter
                            // case, is moved to "software"; any other value is left as it is.
                            string astcMode = Conf.ConfGetString("bst.instance." + instance + ".astc_decoding_mode");
                            if (string.Equals(astcMode, "disabled", StringComparison.InvariantCultureIgnoreCase))
                                Conf.ConfSetString("bst.instance." + instance + ".astc_decoding_mode", "software");
                        }
                    }
                    Version version52270 = new Version("5.22.70");
                    if (prevVersion < version52270)
                    {
                        Logger.Info("Setting graphics_renderer in upgrade case");
                        foreach (string instance in InstallerProperties.VmList)
                        {
                            // Every instance is switched to the "vlcn" renderer except those whose
                            // names contain Nougat32 or Nougat64.
                            if (!instance.Contains("Nougat32") && !instance.Contains("Nougat64"))
                            {
                                Conf.ConfSetString("bst.instance." + instance + ".graphics_renderer", "vlcn");
                            }
                        }
                    }
                    Version version5210640 = new Version("5.21.640.0");
                    if (prevVersion < version5210640)
                    {
                        Logger.Info("Setting fresh ram and cpu in upgrade case");
                        // SetRamAndCpus re-sizes only VmToLaunch. MigratePerformanceMode runs
                        // before the check below, so the check reads the migrated mem_pcr and
                        // mem_pcd values.
                        SetRamAndCpus();
                        MigratePerformanceMode();
                        // Swap and pcr on with pcd off marks the old low-memory setup, which is
                        // kept. Only swap is recomputed from Profile.Ram: above 7168 MB it goes
                        // off, otherwise it stays on. Any other combination gets the fresh
                        // SetPerformanceMode result.
                        if (Conf.ConfGetBool("bst.mem_swap_enabled") &&
                            Conf.ConfGetBool("bst.mem_pcr_enabled") &&
                            !Conf.ConfGetBool("bst.mem_pcd_enabled"))
                        {
                            // Old version was in low memory mode, don't override to fresh conf
                            Logger.Info("Older version is in low memory mode, will not overwrite.");
                            if (int.Parse(Profile.Ram) > 7168)
                            {
                                Conf.ConfSetBool("bst.mem_swap_enabled", false);
                            }
                            else
                            {
                                Conf.ConfSetBool("bst.mem_swap_enabled", true);
                            }
                        }
                        else
                        {
                            SetPerformanceMode();
                        }
                    }
                    Version version521650 = new Version("5.21.650");
                    if (prevVersion < version521650)
                    {
                        Conf.ConfSetString("bst.shortcut.show_hide_on_screen_controls", "Shift + Tab");
                    }
                    Version version5600 = new Version("5.6.0.0");
                    if (prevVersion < version5600)
                    {
                        Conf.ConfSetBool("bst.custom_cursor_enabled", true);
                    }
                    if (prevVersion < version5600)
                    {
                        Conf.ConfSetBool("bst.enable_sigin_gamelaunch", Customizations.Instance.EnableGoogleSignInOnGameLaunch);
                    }
                    Version version5900 = new Version("5.9.0.0");
                    // Notifications are written as false on every instance, and only when the
                    // customization disables them; when it enables them, nothing is written.
                    if (prevVersion < version5900 && !Customizations.Instance.EnableDesktopNotifications)
                    {
                        foreach (string instance in InstallerProperties.VmList)
                        {
                            Conf.ConfSetBool("bst.instance." + instance + ".enable_notifications", Customizations.Instance.EnableDesktopNotifications);
                        }
                    }
                    Version version5160 = new Version("5.16.0.0");
                    if (prevVersion < version5160)
                    {
                        // This block runs after the 5.21.640 block. When both apply, the limit
                        // ends at 48, whatever SetPerformanceMode or MigratePerformanceMode wrote.
                        Conf.ConfSetI32("bst.mem_pcr_pclimit", 48);
                    }

                    // Flags each instance whose stored resolution is not in the preset list and
                    // records those sizes.
                    SetCustomResolutionValue();

                    // install_date is only filled in when missing, so an existing date survives
                    // the upgrade.
                    if (string.IsNullOrEmpty(Conf.ConfGetString("bst.install_date")))
                    {
                        Conf.ConfSetString("bst.install_date", DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                    }

                    // Every instance is flagged for first boot after an upgrade.
                    foreach (string instance in InstallerProperties.VmList)
                    {
                        Conf.ConfSetBool("bst.instance." + instance + ".first_boot", true);
                    }

                    foreach (string instance in InstallerProperties.VmList)
                    {
                        // split_ad_enabled is forced off per instance only while programmatic ads
                        // are off globally, and show_times is reset to -1 for all instances.
                        // Mobile notifications switch to 1 only where nowbux sign-in completed and
                        // the value is still -1.
                        if (!Conf.ConfGetBool("bst.enable_programmatic_ads"))
                        {
                            Conf.ConfSetBool("bst.instance." + instance + ".split_ad_enabled", false);
                        }
                        Conf.ConfSetI32("bst.instance." + instance + ".split_ad_show_times", -1);
                        if (Conf.ConfGetBool("bst.instance." + instance + ".nowbux_signin_completed") &&
                            (Conf.ConfGetI32("bst.instance." + instance + ".enable_mobile_notifications") == -1))
                        {
                            Conf.ConfSetI32("bst.instance." + instance + ".enable_mobile_notifications", 1);
                        }
                    }

                    // The popup version marker is reset to "0" on every upgrade.
                    Conf.ConfSetString("bst.do_not_show_noncfu_popup_version", "0");
                }
                // This runs on both the fresh-install and upgrade paths.
                if (Customizations.Instance.ShowCloudInstance)
                {
                    Conf.ConfSetBool("bst.feature.show_cloud_instance", true);
                }
                // Both cloud calls run after the local values are set. That way the identifiers
                // they send are already in Conf, and any cloud properties override local ones.
                // Both calls catch their own errors, so an offline install still reaches the
                // commit.
                GetInCompatibleCpuInfoFromCloud();
                GetConfFromCloud();
                Logger.Info("Brilalix.conf writing to path: {0}", confPath);
                // Nothing is on disk until this commit, and a false result becomes -63.
                ret = Conf.ConfCommitToFile(confPath) ? 0 : -63;

                // Fresh installs and failed commits stop here. Only an upgrade goes on to the
                // shortcut and instance cleanup.
                if (InstallerProperties.IsFreshInstall || ret != 0)
                {
                    return ret;
                }
                if (InstallerProperties.IsUpgrade)
                {
                    Dictionary<string, string> tempConf = new Dictionary<string, string>();
                    // Collects the bst.shortcut.* key/value pairs from the conf copy in PDDir,
                    // splitting each line on '='. A missing file gives an empty set.
                    string tempConfPath = Path.Combine(InstallerProperties.PDDir, "brilalix.conf");
                    if (!File.Exists(tempConfPath))
                    {
                        Logger.Warning("Conf file does not exist at {0}", tempConfPath);
                    }
                    Logger.Info("Reading {0}", Path.GetFileName(tempConfPath));
                    string[] lineArray = File.Exists(tempConfPath) ? File.ReadAllLines(tempConfPath) : new string[0];
                    foreach (string s in lineArray)
                    {
                        if (s.Contains("bst.shortcut."))
                            tempConf.Add(s.Split('=')[0], s.Split('=')[1]);
                    }

                    if (!File.Exists(confPath))
                    {
                        Logger.Warning("Conf file does not exist at {0}", confPath);
                    }
                    Logger.Info("Reading {0}", Path.GetFileName(confPath));
                    // The conf just committed to confPath is read back, so the comparison uses the
                    // final values, including any from the cloud.
                    lineArray = File.ReadAllLines(confPath);

                    bool isModified = false;
                    foreach (string s in lineArray)
                    {
                        if (s.Contains("bst.shortcut."))
                        {
                            // A shortcut key in the new conf that was absent from the old one is
                            // blanked when its value is already bound to another key there. For
                            // example, if the old conf has bst.shortcut.x=Shift + Tab and the new
                            // one adds bst.shortcut.y=Shift + Tab, y is set to an empty string.
                            if (!tempConf.ContainsKey(s.Split('=')[0]))
                            {
                                //Check for same value exist with some other key
                                if (tempConf.Values.Contains(s.Split('=')[1]))
                                {
                                    Conf.ConfSetString(s.Split('=')[0], "");
                                    isModified = true;
                                }
                            }

                        }
                    }
                    // Get the list of instances to be deleted:
                    foreach (string vmName in InstallerProperties.VmList)
                    {
                        // The name of the vm could be Pie64_1 so making
                        // it generic as per that format.
                        string vmNameWithoutSuffix = vmName.Split('_')[0];
                        // For example, Pie64_1 becomes Pie64, and the instance is kept if any
                        // image name starts with Pie64; otherwise its conf entries are deleted.
                        bool gameExist = InstallerProperties.ImageList.Any(name => name.StartsWith(vmNameWithoutSuffix));
                        if (!gameExist)
                        {
                            // This VM has been removed from the latest version
                            Logger.Info("Vm : {0} is not present in installed images", vmNameWithoutSuffix);
                            Conf.ConfDeleteInstance(vmName);
                            isModified = true;
                        }
                    }

                    // Changes from this pass are committed to the conf under PDDirNew, not
                    // confPath. With no changes, the earlier result from the confPath commit
                    // stands.
                    if (isModified)
                    {
                        return Conf.ConfCommitToFile(Path.Combine(InstallerProperties.PDDirNew, "brilalix.conf")) ? 0 : -63;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Some error occured while creating props file " + ex.ToString());
                // Every failure in the body, including version parsing and file reads, reaches the
                // caller only as -63.
                return -63;
            }
            return ret;
        }

        /// <summary>
        /// Posts identifiers for VmToLaunch to the cloud, with matching values sent as headers.
        /// Each key of the JSON "properties" object is then copied into Conf as a string. The call
        /// passes retry 3, a 1000 ms interval and a 5000 ms timeout. Any failure, including a
        /// response with no properties object, is logged and skipped.
        /// </summary>
        private static void GetConfFromCloud()
        {
            try
            {
                string apiUrl = InstallerProperties.CloudHost + "/app_player/get_conf_updates";
                NameValueCollection nv = new NameValueCollection()
                {
                    {"vmname", InstallerProperties.VmToLaunch },
                    {"x_android_id", Conf.ConfGetString("bst.instance."+InstallerProperties.VmToLaunch + ".android_id") },
                    { "x_android_image", InstallerProperties.VmToLaunch },
                    { "x_email", Conf.ConfGetString("bst.brilalix_account_id") },
                    { "x_google_aid" , Conf.ConfGetString("bst.instance."+InstallerProperties.VmToLaunch + ".android_google_ad_id") },
                    { "x_machine_id", GuidUtils.BrilaLixMachineId },
                    { "x_oem", "nxt" },
                    { "x_session_id", Conf.ConfGetI64("bst.instance."+InstallerProperties.VmToLaunch + ".status.session_id").ToString()},
                    { "x_version_machine_id", GuidUtils.BrilaLixVersionId }
                };
                // The body repeats identifiers read from Conf, so it depends on the guid,
                // install_id, locale and machine_id keys that CreateProperties already holds.
                // session_id is sent as the stored 64-bit value in text.
                Dictionary<string, string> data = new Dictionary<string, string>()
                {
                    { "android_id", Conf.ConfGetString("bst.instance."+InstallerProperties.VmToLaunch + ".android_id") },
                    { "android_image", InstallerProperties.VmToLaunch },
                    { "brilalix_account_id", Conf.ConfGetString("bst.brilalix_account_id") },
                    { "campaign_hash", Conf.ConfGetString("bst.campaign_hash") },
                    { "country", Conf.ConfGetString("bst.country")},
                    { "guid", Conf.ConfGetString("bst.guid")},
                    { "hypervisor", Conf.ConfGetString("bst.status.hypervisor") },
                    { "install_id", Conf.ConfGetString("bst.install_id") },
                    { "instance", InstallerProperties.VmToLaunch },
                    { "locale", Conf.ConfGetString("bst.locale")},
                    { "machine_id", Conf.ConfGetString("bst.machine_id")},
                    { "oem", "nxt" },
                    { "player_version", "5.22.166.1003" },
                    { "session_id", Conf.ConfGetI64("bst.instance."+InstallerProperties.VmToLaunch + ".status.session_id").ToString()},
                    { "version_machine_id", Conf.ConfGetString("bst.version_machine_id") }
                };
                Logger.Info("Fetching cloud conf details details");
                string response = HTTP.PostWrapper(
                    url:apiUrl,
                    encData: data, loadProxySettings: false,
                    retry: 3, defaultRetryInterval: 1000,
                    timeOut: 5000, nvHeaders: nv
                );
                JObject jsonResponse = JObject.Parse(response);
                JObject properties = jsonResponse["properties"] as JObject;
                // Keys are taken exactly as the server sends them, so any conf key, including ones
                // set earlier in CreateProperties, can be overwritten.
                foreach (var item in properties)
                {
                    Conf.ConfSetStringUnsafe(item.Key.ToString(), item.Value.ToString());
                }
                Logger.Info("conf successfully updated form cloud");
            }
            catch (Exception ex)
            {
                Logger.Error("Couldn't update conf from cloud. Ex: {0}", ex);
            }
        }

        /// <summary>
        /// RAM and CPU options from the command line win when they parse, but are capped at 4096 MB
        /// and 4 CPUs. Missing or unparsable options fall back to the recommendations. For example,
        /// ram "6000" is stored as 4096, cpu "8" as 4, and no ram option stores
        /// GetAndroidVMMemory's value.
        /// </summary>
        private static void SetRamAndCpus()
        {
            Logger.Info("Attempting to set RAM and CPU");

            int ram = -1;
            int cpus = -1;
            if (!int.TryParse(App.sOpt.ram, out ram)) ram = -1;
            if (!int.TryParse(App.sOpt.cpu, out cpus)) cpus = -1;
            string vmName = InstallerProperties.VmToLaunch;
            int recommended_ram = Utils.GetAndroidVMMemory(true, vmName);
            int recommended_cpu = 2;
            // The recommended CPU count rises from 2 to 4 only for images other than Nougat32, and
            // only when recommended RAM is at least 2048 MB and the host has more than four
            // logical processors.
            if (vmName != "Nougat32")
            {
                if ((recommended_ram >= 2048) && (Profile.NumberOfLogicalProcessors > 4))
                {
                    recommended_cpu = 4;
                }
            }
            ram = ram == -1 ? recommended_ram : Math.Min(ram, 4096);
            cpus = cpus == -1 ? recommended_cpu : Math.Min(cpus, 4);

            Conf.ConfSetI32("bst.instance." + InstallerProperties.VmToLaunch + ".ram", ram);
            Conf.ConfSetI32("bst.instance." + InstallerProperties.VmToLaunch + ".cpus", cpus);
            Logger.Info("Setting RAM: {0}, CPU: {1}", ram, cpus);
        }

        /// <summary>
        /// Chooses a memory mode from host RAM rounded up to a multiple of 1024 MB. For example,
        /// 7000 becomes 7168, which is not above 7168, so a non-Nougat32 image gets swap on with
        /// limit 48. 8000 becomes 8192 and gets limit 80, and 32768 or more turns pcr off. Nougat32
        /// only splits at 4096. Swap is reset to false first, so only the low-memory branch leaves
        /// it on.
        /// </summary>
        private static void SetPerformanceMode()
        {
            int ram = int.Parse(Profile.Ram);
            // Round up to nearest 1024
            ram = (ram + 1023) / 1024 * 1024;
            //Start with default perf mode
            Conf.ConfSetBool("bst.mem_swap_enabled", false);

            string vmName = InstallerProperties.VmToLaunch;
            if (vmName == "Nougat32")
            {
                if (ram > 4096)
                {
                    Logger.Info("Setting High Performance mode for {0}, RAM: {1} MB", vmName, ram);
                    Conf.ConfSetBool("bst.mem_pcr_enabled", false);
                }
                else
                {
                    Logger.Info("Setting Balanced mode for {0}, RAM: {1} MB", vmName, ram);
                    Conf.ConfSetBool("bst.mem_pcr_enabled", true);
                    Conf.ConfSetI32("bst.mem_pcr_pclimit", 80);
                }
            }
            else
            {
                if (ram < 32 * 1024)
                {
                    Conf.ConfSetBool("bst.mem_pcr_enabled", true);
                    if (ram > 7168)
                    {
                        Logger.Info("Setting Balanced mode for {0}, RAM: {1} MB", vmName, ram);
                        Conf.ConfSetI32("bst.mem_pcr_pclimit", 80);
                    }
                    else
                    {
                        Logger.Info("Setting Low Memory mode, swap on for {0}, RAM: {1} MB", vmName, ram);
                        Conf.ConfSetI32("bst.mem_pcr_pclimit", 48);
                        Conf.ConfSetBool("bst.mem_swap_enabled", true);
                    }
                }
                else
                {
                    // The high-performance branches turn pcr off and leave mem_pcr_pclimit at
                    // whatever value it already had.
                    Logger.Info("Setting High Performance mode for {0}, RAM: {1} MB", vmName, ram);
                    Conf.ConfSetBool("bst.mem_pcr_enabled", false);
                }
            }
        }
        /// <summary>
        /// Migrate from old performancd mode to new perofmance mode
        /// </summary>
        private static void MigratePerformanceMode()
        {
            // Only a config with pcd on is changed: pcd goes off, and pcr goes on with limit 80.
            // Otherwise nothing is touched.
            bool customClock = Conf.ConfGetBool("bst.mem_pcd_enabled");
            if (customClock)
            {
                Conf.ConfSetBool("bst.mem_pcd_enabled", false);
                Conf.ConfSetI32("bst.mem_pcr_pclimit", 80);
                Conf.ConfSetBool("bst.mem_pcr_enabled", true);
            }
        }

        /// <summary>
        /// Each instance's width and height form a "W x H" string, which is matched against the
        /// preset list with Contains. For example, 1366 x 768 matches nothing, so that instance is
        /// flagged custom and its size is stored once in bst.custom_resolutions, even if several
        /// instances share it. The list key is written only when at least one custom size exists.
        /// </summary>
        private static void SetCustomResolutionValue()
        {
            List<string> brilalixResolutions = new List<string>()
            {
                "1280 x 720",
                "960 x 540",
                "1920 x 1080",
                "1600 x 900",
                "2560 x 1440",
                "3840 x 2160",
                "720 x 1280",
                "540 x 960",
                "1080 x 1920",
                "900 x 1600",
                "1440 x 2560",
                "2160 x 3840",
                "1680 x 720",
                "2560 x 1080",
                "3440 x 1440",
                "5120 x 2160"
            };

            List<string> customResolutionValues = new List<string>();
            foreach (string vmName in InstallerProperties.VmList)
            {
                string resValue = ConfReader.Guest(vmName).FbWidth + " x " + ConfReader.Guest(vmName).FbHeight;
                string resolution = brilalixResolutions.FirstOrDefault(x => x.Contains(resValue));
                if (resolution != null)
                {
                    // not a custom resolution for this instance.
                    continue;
                }
                Conf.ConfSetBool("bst.instance." + vmName + ".custom_resolution_selected", true);
                if (!customResolutionValues.Contains(resValue))
                {
                    customResolutionValues.Add(resValue);
                }
            }

            if (customResolutionValues.Count() > 0)
            {
                Conf.ConfSetMultiString("bst.custom_resolutions", customResolutionValues);
            }
        }

        /// <summary>
        /// Fetches a list of CPU names from the cloud and writes bst.raw_incompatible_cpu as true
        /// when the local processor name matches one, or false otherwise. The request uses one
        /// retry, no interval and a 5000 ms timeout. On any error, the key is not written.
        /// </summary>
        private static void GetInCompatibleCpuInfoFromCloud()
        {
            try
            {
                Logger.Info("Fetching cpu info list for showing virtualization popup");
                string apiUrl = InstallerProperties.CloudHost + "/app_player/get_rawmode_incompatible_cpu_list";
                Dictionary<string, string> postData = new Dictionary<string, string>()
                {
                    { "android_image", InstallerProperties.VmToLaunch },
                    { "guid", Conf.ConfGetString("bst.guid")},
                    { "install_id", Conf.ConfGetString("bst.install_id") },
                    { "locale", Conf.ConfGetString("bst.locale")},
                    { "machine_id", Conf.ConfGetString("bst.machine_id")},
                    { "oem", "nxt" },
                    { "player_version", "5.22.166.1003" },
                    { "version_machine_id", Conf.ConfGetString("bst.version_machine_id") }
                };

                string data = HTTP.PostWrapper(apiUrl, encData: postData,
                        loadProxySettings: false, retry: 1, defaultRetryInterval: 0,
                        timeOut: 5000,
                        nvHeaders: InstallerStats.GetEarlyHeaders(InstallerProperties.DefaultVmName));

                JObject jsonResponse = JObject.Parse(data);

                bool matchFound = false;
                string version = "";
                //Read CPU version from registry
                using (RegistryKey localMachineRegistry = Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0\\"))
                {
                    if (localMachineRegistry != null)
                    {
                        // Reads the first processor's ProcessorNameString, trimmed. When the
                        // registry key is missing, the name stays empty.
                        version = ((string)localMachineRegistry.GetValue("ProcessorNameString", "")).Trim();
                    }
                }
                Logger.Info("CPU version: {0}", version);

                //Check if cpu version available in cloud list
                foreach (JToken item in jsonResponse["cpu_list"])
                {
                    string cpuValue = item.ToString().Trim();
                    // Entries ending in "*" are prefix rules, compared case-insensitively with the
                    // entry's last two characters removed. Other entries must equal the name
                    // exactly, ignoring case. The first match stops the scan.
                    if (cpuValue.EndsWith("*", StringComparison.InvariantCulture))
                    {
                        if (version.StartsWith(cpuValue.Substring(0, cpuValue.Length - 2), StringComparison.InvariantCultureIgnoreCase))
                        {
                            matchFound = true;
                            Logger.Info("Incompatible cpu matched: cpu: {0}, rule: {1}", version, cpuValue);
                            break;
                        }
                    }
                    else
                    {
                        if (version.Equals(cpuValue, StringComparison.InvariantCultureIgnoreCase))
                        {
                            matchFound = true;
                            Logger.Info("Incompatible cpu matched: cpu: {0}, rule: {1}", version, cpuValue);
                            break;
                        }
                    }
                }
                Conf.ConfSetBool("bst.raw_incompatible_cpu", matchFound);
            }
            catch (Exception ex)
            {
                Logger.Error("Error in fetching incompatible cpu list from cloud, Error: {0}", ex);
            }
        }
    }
}
