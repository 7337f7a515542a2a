/*
 * Keeps configuration as an in-memory string dictionary guarded by one lock, built from the conf
 * file the first time Values is read. The typed getters and setters convert through ConfGetString
 * and ConfSetString, and ConfCommitToFile writes the whole dictionary to a given path. Nothing is
 * written back before that call, and the file is never reread, so the registry's UserDefinedDir
 * must already be set when Conf is first read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrilaLix.Common
{
    /// <summary>
    /// The product's conf file as key=value lines. It is loaded once, on first use, from
    /// brilalix.conf in the registry's UserDefinedDir when that file exists; changes stay in
    /// memory until ConfCommitToFile. Missing keys read as "", false and 0.
    /// </summary>
    public static class Conf
    {
        private static readonly object sLock = new object();
        private static Dictionary<string, string> sValues;

        /// <summary>
        /// Only used inside lock(sLock); the getter does no locking of its own.
        /// </summary>
        private static Dictionary<string, string> Values
        {
            get
            {
                if (sValues == null)
                {
                    sValues = new Dictionary<string, string>();
                    string path = Path.Combine(RegistryManager.Instance.UserDefinedDir, "brilalix.conf");
                    // A missing file leaves an empty, non-null dictionary, so loading is not tried
                    // again.
                    if (File.Exists(path))
                    {
                        foreach (string line in File.ReadAllLines(path))
                        {
                            // Each line is split at its first '=', so "a=b=c" gives key "a" and
                            // value "b=c". Lines with no '=', or starting with one, are skipped.
                            // The key is trimmed but the value is kept as is, and a repeated key
                            // keeps its last value.
                            int i = line.IndexOf('=');
                            if (i > 0)
                            {
                                sValues[line.Substring(0, i).Trim()] = line.Substring(i + 1);
                            }
                        }
                    }
                }
                return sValues;
            }
        }

        public static string ConfGetString(string key)
        {
            lock (sLock)
            {
                return Values.TryGetValue(key, out string value) ? value : "";
            }
        }

        public static bool ConfGetBool(string key)
        {
            string value = ConfGetString(key);
            // "1" and "true" in any casing read as true; "yes", "0" and "" read as false.
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static int ConfGetI32(string key)
        {
            // A failed parse leaves 0, so "", "abc" and "3000000000" all read as 0 here; the last
            // of these does parse in ConfGetI64.
            int.TryParse(ConfGetString(key), out int value);
            return value;
        }

        public static long ConfGetI64(string key)
        {
            long.TryParse(ConfGetString(key), out long value);
            return value;
        }

        public static void ConfSetString(string key, string value)
        {
            // Line breaks would split the entry into two lines of the file.
            ConfSetStringUnsafe(key, (value ?? "").Replace("\r", "").Replace("\n", ""));
        }

        /// <summary>
        /// Stores the value as given.
        /// </summary>
        public static void ConfSetStringUnsafe(string key, string value)
        {
            lock (sLock)
            {
                Values[key] = value;
            }
        }

        public static void ConfSetBool(string key, bool value) => ConfSetString(key, value ? "1" : "0");

        public static void ConfSetI32(string key, int value) => ConfSetString(key, value.ToString());

        public static void ConfSetI64(string key, long value) => ConfSetString(key, value.ToString());

        /// <summary>
        /// For example, ["1 x 2", "3 x 4"] is stored as "1 x 2,3 x 4", the comma form that
        /// ConfReader splits.
        /// </summary>
        public static void ConfSetMultiString(string key, List<string> values) => ConfSetString(key, string.Join(",", values));

        /// <summary>
        /// Removes every key of the instance, "bst.instance.&lt;vmName&gt;.*".
        /// </summary>
        public static void ConfDeleteInstance(string vmName)
        {
            string prefix = "bst.instance." + vmName + ".";
            lock (sLock)
            {
                // Matching keys are copied to a list first, because removing from a dictionary
                // while enumerating it throws. The trailing dot in the prefix keeps "Pie64" from
                // matching keys of "Pie64_1".
                foreach (string key in Values.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                {
                    Values.Remove(key);
                }
            }
        }

        public static bool ConfCommitToFile(string path)
        {
            try
            {
                lock (sLock)
                {
                    // Only the given path is written. A failure, such as a missing folder, is
                    // logged and returns false, and the in-memory values stay unchanged.
                    File.WriteAllLines(path, Values.Select(kv => kv.Key + "=" + kv.Value));
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not write conf to {0}: {1}", path, ex.Message);
                return false;
            }
        }
    }
}
