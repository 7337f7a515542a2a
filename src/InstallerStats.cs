/*
 * Sends installer telemetry to the stats endpoint on the cloud host. Every payload starts from
 * GetCommonData, which merges fixed fields with install, campaign and upgrade details read from
 * InstallerProperties at call time, plus the accumulated InstallerComment flags. Routine events go
 * through SendStat, either directly or via the serial work queue; early events use a short-timeout
 * post with extra identifying headers, and failures upload a log archive. The launch event's
 * response is parsed on a background thread to fill in campaign details and a GL settings order,
 * which later code reads from InstallerProperties.
 */
using BrilaLix.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace BrilaLix.Installer
{
    public class InstallerStats
    {
        /// <summary>
        /// Rebuilt on every read, so a change to CloudHost affects later sends.
        /// </summary>
        public static string InstallerStatsUrl
        {
            get { return string.Format("{0}{1}", InstallerProperties.CloudHost, "/bs3/stats/unified_install_stats"); }
        }

        /// <summary>
        /// Bit flags: other code ORs failure bits into this field, and its current combined value
        /// goes into every payload's comment field.
        /// </summary>
        public static InstallerComments InstallerComment = InstallerComments.NONE;

        internal static SerialWorkQueue sStatsQueue = new SerialWorkQueue();

        /// <summary>
        /// Returns a fresh dictionary on each call so callers can add keys. Because Dictionary.Add
        /// throws on duplicates, callers add only keys outside the common set. time_since_launch is
        /// in whole seconds by integer division: 2500 ms gives "2".
        /// </summary>
        public static Dictionary<string, string> GetCommonData(string eventName)
        {
            var statsData = new Dictionary<string, string>
            {
                {"event", eventName},
                {"install_id", InstallerProperties.InstallId},
                {"engine_version", "5.22.166.1003"},
                {"client_version", "5.22.166.1003"},
                {"os", Profile.Os},
                {"installer_arch", InstallerProperties.InstallerArchitecture},
                {"guid", InstallerProperties.GUID},
                {"oem", "nxt"},
                {"campaign_hash", InstallerProperties.CampaignMD5},
                {"campaign_name", InstallerProperties.CampaignName},
                {"exit_utm_campaign", InstallerProperties.ExitUtmCampaign},
                {"locale", InstallerProperties.CurrentLocale},
                {"time_since_launch", (App.sClock.ElapsedMilliseconds / 1000).ToString()},
                {"comment", InstallerComment.ToString()},
                {"hypervisor", InstallerProperties.CurrentHypervisor}
            };

            if (InstallerProperties.IsUpgrade)
            {
                statsData.Add("old_guid", InstallerProperties.OldGUID);
                statsData.Add("old_product_version", InstallerProperties.OldVersion);
                statsData.Add("old_install_id", InstallerProperties.OldInstallId);
            }

            return statsData;
        }

        /// <summary>
        /// Collects logs and registry into an archive, uploads it as 7z and deletes it afterwards.
        /// If no archive was produced, the plain installer log is uploaded instead. The event name
        /// depends on whether this run is an upgrade.
        /// </summary>
        internal static void SendInstallFailedEvent(string errorCode)
        {
            InstallerUtils.AttemptToClearSomeSpaceIfShort();
            string eventName = InstallerProperties.IsUpgrade ? "upgrade_failed" : "install_failed";
            string logsZipPath = InstallerUtils.ZipLogsAndRegistry(InstallerProperties.OldLogsDir, InstallerProperties.PDDir, true);
            if (logsZipPath != null && File.Exists(logsZipPath))
            {
                ReportInstallFailedStats(eventName, errorCode, logsZipPath, "application/x-7z-compressed");
                File.Delete(logsZipPath);
            }
            else
            {
                ReportInstallFailedStats(eventName, errorCode, InstallerProperties.InstallerLogFilePath, "text/plain");
            }
        }

        /// <summary>
        /// Headers for early calls: the machine and version identifiers, the image name from
        /// Strings and the VM name passed in.
        /// </summary>
        internal static NameValueCollection GetEarlyHeaders(string imageName)
        {
            return new NameValueCollection()
            {
                {"x_oem", "nxt"},
                {"x_machine_id", GuidUtils.BrilaLixMachineId},
                {"x_version_machine_id", GuidUtils.BrilaLixVersionId},
                {"x_android_image", Strings.ImageName},
                {"vmname", imageName}
            };
        }

        /// <summary>
        /// Returns at once; the send runs later on sStatsQueue with the arguments captured by the
        /// closure, and its response is discarded.
        /// </summary>
        public static void Enqueue(string installEvent, bool isEarlyCall = false, string arg1 = "", string arg2 = "")
        {
            Logger.Info("Enqueue {0}", installEvent);
            sStatsQueue.Enqueue(
                new SerialWorkQueue.Work(
                    () =>
                    {
                        SendStat(installEvent, isEarlyCall, arg1, arg2);
                    }));
        }

        /// <summary>
        /// Early calls use HTTP.PostWrapper with a 5000 ms timeout, no retry and the extra early
        /// headers; other calls use BstHttpClient.Post. Empty arg1 or arg2 values are left out of
        /// the payload. Any exception is logged, and the method returns an empty response rather
        /// than throwing.
        /// </summary>
        public static string SendStat(string installEvent, bool isEarlyCall = false, string arg1 = "", string arg2 = "")
        {
            string response = "";
            try
            {
                Dictionary<string, string> data = GetCommonData(installEvent);
                if (!string.IsNullOrEmpty(arg1)) data.Add("arg1", arg1);
                if (!string.IsNullOrEmpty(arg2)) data.Add("arg2", arg2);

                string imageName = InstallerProperties.DefaultVmName;

                Logger.Info("Sending {0}. IsEarlyCall: {1}", installEvent, isEarlyCall);
                if (isEarlyCall)
                {
                    response = HTTP.PostWrapper(
                        url: InstallerStatsUrl,
                        postData: data,
                        headers: null,
                        retry: false,
                        maxOperationCycle: 3,
                        currentOperationCycleCount: 0,
                        networkTimeout: 5000,
                        extraHeaders: GetEarlyHeaders(imageName),
                        userAgent: Utils.GetUserAgent("nxt", InstallerProperties.GUID));
                }
                else
                {
                    response = BstHttpClient.Post(
                        InstallerStatsUrl,
                        data,
                        imageName,
                        null,
                        false,
                        0,
                        3,
                        0,
                        false,
                        "nxt",
                        InstallerProperties.GUID);
                }
                Logger.Info("Response for event {0}: {1}", installEvent, response);
            }
            catch (Exception e)
            {
                Logger.Warning("Failed to send stats for event: {0}. Ex: {1}", installEvent, e);
            }
            return response;
        }

        /// <summary>
        /// failure_reason is added before the URL is built, so it appears both in the query string
        /// and in the posted data. Upload errors are logged and not rethrown, and only one
        /// operation cycle is allowed.
        /// </summary>
        public static void ReportInstallFailedStats(string installEvent, string errorCode, string filePath, string contentType)
        {
            Dictionary<string, string> data = GetCommonData(installEvent);
            data.Add("failure_reason", errorCode);

            // The same fields are also put in the query string, each value URL-encoded.
            string url = string.Format(CultureInfo.CurrentCulture, InstallerStatsUrl + "?{0}",
                string.Join("&", data.Select(kvp => string.Format(CultureInfo.CurrentCulture, "{0}={1}", kvp.Key, Uri.EscapeDataString(kvp.Value ?? string.Empty))).ToArray()));

            try
            {
                string response = BstHttpClient.HTTPGaeFileUploader(
                    url: url,
                    postData: data,
                    headers: null,
                    filePath: filePath,
                    contentType: contentType,
                    disableProxy: false,
                    vmName: null,
                    guid: InstallerProperties.GUID,
                    maxOperationCycle: 1, currentOperationCycleCount: 0);
                Logger.Debug("Response for install failed logs upload : " + response);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to upload install failed logs.");
                Logger.Error(ex.ToString());
            }
        }

        public static void SendStartEventAfterShowingMainWindowAsync()
        {
            // Runs on a background thread, so the caller is not blocked and the thread does not
            // keep the process alive at exit.
            Thread th = new Thread(() =>
            {
                string response = "";
                if (InstallerProperties.IsUpgrade)
                {
                    response = SendStat("upgrade_launched", true);
                }
                else
                {
                    response = SendStat("install_launched", true);
                }

                Logger.Info("The json response for campaign {0} is {1}",
                    InstallerProperties.CampaignMD5, response);

                try
                {
                    // An empty response from a failed send makes JObject.Parse throw into the
                    // outer catch, so neither the campaign details nor the GL order are set.
                    JObject obj = JObject.Parse(response);
                    // The inner catch stops a fle_obj that lacks campaign_name or
                    // exit_utm_campaign from preventing the GL order parse below. Campaign fields
                    // set here appear in later GetCommonData payloads.
                    try
                    {
                        if (obj.ContainsKey("fle_obj"))
                        {
                            InstallerProperties.CampaignName = obj["fle_obj"]["campaign_name"].ToString();
                            InstallerProperties.ExitUtmCampaign = obj["fle_obj"]["exit_utm_campaign"].ToString();
                            InstallerProperties.CampaignJson = obj["fle_obj"].ToString();
                        }
                        else
                        {
                            Logger.Warning("No FLE obj response for campaign MD5");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to parse response string for campaign name");
                        Logger.Error(ex.ToString());
                    }

                    if (obj.ContainsKey("gl_settings_order"))
                    {
                        // The flag is set only after the list has been filled.
                        JArray settingsOrder = obj["gl_settings_order"].Value<JArray>();
                        InstallerProperties.GlCheckOrderList = settingsOrder.ToObject<List<GlProperty>>();
                        InstallerProperties.IsGlCheckOrderResponseCame = true;
                    }

                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to parse response string for gl order list");
                    Logger.Error(ex.ToString());
                }

            })
            {
                IsBackground = true
            };
            th.Start();
        }

        /// <summary>
        /// Follows the same flow as an early SendStat but posts to the GUID validation endpoint,
        /// with unique_check_id added to the common fields. Errors are logged and an empty response
        /// is returned.
        /// </summary>
        public static string SendGuidValidationStat(string installEvent, string uniqueCheckId, string arg1 = "", string arg2 = "")
        {
            string response = "";
            try
            {
                Dictionary<string, string> data = GetCommonData(installEvent);
                data.Add("unique_check_id", uniqueCheckId);

                if (!string.IsNullOrEmpty(arg1)) data.Add("arg1", arg1);
                if (!string.IsNullOrEmpty(arg2)) data.Add("arg2", arg2);

                string imageName = InstallerProperties.DefaultVmName;

                Logger.Info("Sending {0}", installEvent);
                response = HTTP.PostWrapper(
                    url: string.Format("{0}{1}", InstallerProperties.CloudHost, "/app_player/guid_validation_stats"),
                    postData: data,
                    headers: null,
                    retry: false,
                    maxOperationCycle: 3,
                    currentOperationCycleCount: 0,
                    networkTimeout: 5000,
                    extraHeaders: GetEarlyHeaders(imageName),
                    userAgent: Utils.GetUserAgent("nxt", InstallerProperties.GUID));

                Logger.Info("Response for event {0}: {1}", installEvent, response);
            }
            catch (Exception e)
            {
                Logger.Warning("Failed to send stats for event: {0}. Ex: {1}", installEvent, e);
            }
            return response;
        }
    }
}
