using System;
using System.Threading;

namespace BrilaLix.Common
{
    /// <summary>
    /// Stops and removes a kernel driver service through Windows' sc.exe.
    /// </summary>
    public static class ServiceManager
    {
        private const string DriverServiceName = "BrilaLixDrv_nxt";
        private const int ServiceDoesNotExist = 1060;
        private const int ServiceNotActive = 1062;

        /// <summary>
        /// An empty name means the product's driver. A service that is not installed is success;
        /// a stop or delete that fails throws. Deletion is attempted even when the service has not
        /// stopped within the timeout: Windows then removes it once it stops.
        /// </summary>
        public static void StopAndUninstallDriver(string name, int timeoutSeconds)
        {
            if (string.IsNullOrEmpty(name))
            {
                name = DriverServiceName;
            }
            if (Is(RunCommand.RunCmd("sc.exe", "query " + name), ServiceDoesNotExist))
            {
                Logger.Info("Service {0} is not installed", name);
                return;
            }
            Check(RunCommand.RunCmd("sc.exe", "stop " + name, true, true), "stop " + name, ServiceNotActive);
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!RunCommand.RunCmd("sc.exe", "query " + name).StdOut.Contains("STOPPED"))
            {
                if (DateTime.UtcNow >= deadline)
                {
                    Logger.Warning("Service {0} did not stop within {1} s", name, timeoutSeconds);
                    break;
                }
                Thread.Sleep(1000);
            }
            Check(RunCommand.RunCmd("sc.exe", "delete " + name, true, true), "delete " + name, ServiceDoesNotExist);
        }

        /// <summary>
        /// sc.exe gives its error both as exit code and as "FAILED &lt;code&gt;:" in its output; the
        /// text counts too, as exit codes above 255 do not survive outside Windows.
        /// </summary>
        private static bool Is(CmdRes res, int code)
        {
            return res.ExitCode == code || res.StdOut.Contains("FAILED " + code + ":");
        }

        private static void Check(CmdRes res, string what, int alsoFine)
        {
            if (res.ExitCode != 0 && !Is(res, alsoFine))
            {
                throw new Exception(string.Format("sc.exe {0} failed with exit code {1}", what, res.ExitCode));
            }
        }
    }
}
