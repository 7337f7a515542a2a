using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BrilaLix.Common
{
    /// <summary>
    /// The UI texts, read from "i18n.&lt;locale&gt;.txt" files of KEY=text lines.
    /// </summary>
    public static class LocaleStrings
    {
        private static readonly Dictionary<string, string> sStrings = new Dictionary<string, string>();

        internal static string LocalesDir { get; private set; } = "";

        /// <summary>
        /// The locale whose file was loaded.
        /// </summary>
        public static string Locale { get; private set; } = "en-US";

        /// <summary>
        /// Loads the file closest to the UI culture; with loadDefault, en-US texts stand behind
        /// the keys that file lacks.
        /// </summary>
        public static void InitLocalization(string localesDir, bool loadDefault)
        {
            LocalesDir = localesDir;
            Locale = Globalization.FindClosestMatchingLocale(CultureInfo.CurrentUICulture.Name);
            sStrings.Clear();
            if (loadDefault)
            {
                Load("en-US");
            }
            Load(Locale);
        }

        private static void Load(string locale)
        {
            string path = Path.Combine(LocalesDir, "i18n." + locale + ".txt");
            if (!File.Exists(path))
            {
                Logger.Warning("No locale file at " + path);
                return;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                {
                    sStrings[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
        }

        /// <summary>
        /// The text of the key, else the fallback when one is given, else the key itself.
        /// </summary>
        public static string GetLocalizedString(string key, string fallback = null)
        {
            if (sStrings.TryGetValue(key, out string text))
            {
                return text;
            }
            return string.IsNullOrEmpty(fallback) ? key : fallback;
        }
    }
}
