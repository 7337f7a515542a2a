using System;
using Microsoft.Win32;

namespace BrilaLix.Common
{
    /// <summary>
    /// Reads and writes keys under HKEY_LOCAL_MACHINE, or HKEY_CURRENT_USER where asked.
    /// </summary>
    public static class RegistryUtils
    {
        /// <summary>
        /// Returns the stored value as it is boxed (a DWORD as int, a string as string), or
        /// defaultValue when the key or value is missing.
        /// </summary>
        public static object GetRegistryValue(string keyPath, string valueName, object defaultValue,
            RegistryKeyKind keyKind = RegistryKeyKind.HKEY_LOCAL_MACHINE)
        {
            RegistryKey root = keyKind == RegistryKeyKind.HKEY_CURRENT_USER ? Registry.CurrentUser : Registry.LocalMachine;
            using (RegistryKey key = root.OpenSubKey(keyPath))
            {
                return key == null ? defaultValue : key.GetValue(valueName, defaultValue);
            }
        }

        /// <summary>
        /// Opens the key for writing, creating it and its parents when missing; the caller
        /// disposes it.
        /// </summary>
        public static RegistryKey InitKey(string keyPath)
        {
            return Registry.LocalMachine.CreateSubKey(keyPath);
        }

        public static void DeleteKey(string keyPath, bool throwError)
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not delete key {0}: {1}", keyPath, ex.Message);
                if (throwError)
                {
                    throw;
                }
            }
        }

        public static void DeleteValue(string keyPath, string valueName, bool throwError)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, true))
                {
                    key?.DeleteValue(valueName, false);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not delete value {0} of {1}: {2}", valueName, keyPath, ex.Message);
                if (throwError)
                {
                    throw;
                }
            }
        }
    }
}
