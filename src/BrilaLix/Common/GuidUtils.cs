using System;

namespace BrilaLix.Common
{
    /// <summary>
    /// Ids of this machine and of this machine's product version, created on first use and kept
    /// under HKLM\Software\BrilaLixGuid.
    /// </summary>
    public static class GuidUtils
    {
        private const string KeyPath = "Software\\BrilaLixGuid";

        public static string BrilaLixMachineId => GetOrCreate("MachineId");

        public static string BrilaLixVersionId => GetOrCreate("VersionMachineId");

        private static string GetOrCreate(string name)
        {
            string id = (string)RegistryUtils.GetRegistryValue(KeyPath, name, "");
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                using (var key = RegistryUtils.InitKey(KeyPath))
                {
                    key.SetValue(name, id);
                }
            }
            return id;
        }
    }
}
