/*
 * Registers or unregisters COM components by running the registrar tool that sits in a given
 * directory with a "-reg" or "-unreg" argument. The tool's exit code is passed straight back to
 * the caller.
 */
using System.IO;

namespace BrilaLix.Common
{
    /// <summary>
    /// Conducts COM Registration and UnRegistration.
    /// </summary>
    public class ComRegistration
    {

        /// <summary>
        /// Path of the COM Registrar command line exe file. It takes either "-reg" or "-unreg" 
        /// parameter to conduct the required operation.
        /// </summary>
        private string mBinPath = "HD-ComRegistrar.exe";

        /// <summary>
        /// COM Registration and UnRegistration.
        /// </summary>
        public ComRegistration(string dir)
        {
            // The constructor replaces the field's initial bare file name, so the tool is always
            // looked up in the directory passed in.
            mBinPath = Path.Combine(dir, "HD-ComRegistrar.exe");
        }

        /// <summary>
        /// This function conducts COM Registration.
        /// </summary>
        /// <returns>
        /// Returns error code that is acquired from command line tool usage.
        /// </returns>
        public int Register()
        {
            Logger.Info("Registering COM components");
            // The caller gets the process exit code unchanged, with no mapping or check. The same
            // holds for Unregister.
            return RunCommand.RunCmd(mBinPath, "-reg", true, false).ExitCode;
        }

        /// <summary>
        /// This function conducts COM UnRegistration.
        /// </summary>
        /// <returns>
        /// Returns error code that is acquired from command line tool usage.
        /// </returns>
        public int Unregister()
        {
            Logger.Info("Unregistering COM components");
            return RunCommand.RunCmd(mBinPath, "-unreg", true, false).ExitCode;
        }
    }
}
