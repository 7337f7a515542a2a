/*
 * Maps typed properties onto named values under one registry key through RegistryUtils. The lazily
 * created instance holds no values itself, so after ClearRegistryManagerInstance the next call to
 * Instance simply builds a new object.
 */
namespace BrilaLix.Common
{
    /// <summary>
    /// The product's values under HKLM\Software\BrilaLix_nxt. Each read goes to the registry,
    /// each write is stored at once.
    /// </summary>
    public class RegistryManager
    {
        private const string BaseKeyPath = "Software\\BrilaLix_nxt";
        private static RegistryManager sInstance;

        public static RegistryManager Instance => sInstance ?? (sInstance = new RegistryManager());

        public static void ClearRegistryManagerInstance()
        {
            sInstance = null;
        }

        public string LogDir { get => Get("LogDir"); set => Set("LogDir", value); }
        public string DataDir { get => Get("DataDir"); set => Set("DataDir", value); }
        public string InstallDir { get => Get("InstallDir"); set => Set("InstallDir", value); }
        public string UserDefinedDir { get => Get("UserDefinedDir"); set => Set("UserDefinedDir", value); }
        public string UserGuid { get => Get("UserGuid"); set => Set("UserGuid", value); }
        public string Version { get => Get("Version"); set => Set("Version", value); }
        public string ApiToken { get => Get("ApiToken"); set => Set("ApiToken", value); }

        public bool IsUpgrade
        {
            // Stored as 1 or 0; a missing value reads as 0, which gives false.
            get => (int)RegistryUtils.GetRegistryValue(BaseKeyPath, "IsUpgrade", 0) == 1;
            set => Set("IsUpgrade", value ? 1 : 0);
        }

        private static string Get(string name)
        {
            // A missing value reads as an empty string.
            return (string)RegistryUtils.GetRegistryValue(BaseKeyPath, name, "");
        }

        private static void Set(string name, object value)
        {
            // The key is opened for each write and disposed after it. An int is stored as a DWORD,
            // which is what IsUpgrade reads back.
            using (var key = RegistryUtils.InitKey(BaseKeyPath))
            {
                key.SetValue(name, value);
            }
        }
    }
}
