using System;
using System.Collections.Generic;
using System.IO;

namespace BrilaLix.Common
{
    public static class Strings
    {
        /// <summary>
        /// Where downloaded setup files (image zips and extracted images) are kept.
        /// </summary>
        public static string BrilaLixSetupFolder { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrilaLixSetup");

        /// <summary>
        /// The image this run installs, sent with statistics and help links.
        /// </summary>
        public static string ImageName { get; set; } = "";

        /// <summary>
        /// The name each hypervisor goes by in the conf's bst.status.hypervisor.
        /// </summary>
        public static Dictionary<Hypervisors, string> HypervisorConfMap { get; } = new Dictionary<Hypervisors, string>
        {
            { Hypervisors.HYPERV, "hyperv" }
        };
    }
}
