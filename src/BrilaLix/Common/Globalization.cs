using System;
using System.IO;
using System.Linq;

namespace BrilaLix.Common
{
    public static class Globalization
    {
        /// <summary>
        /// The locale with a texts file that is closest to the one asked for: the same name, else
        /// the same language, else en-US.
        /// </summary>
        public static string FindClosestMatchingLocale(string locale)
        {
            string[] available = Directory.Exists(LocaleStrings.LocalesDir)
                ? Directory.GetFiles(LocaleStrings.LocalesDir, "i18n.*.txt")
                    .Select(f => Path.GetFileNameWithoutExtension(f).Substring("i18n.".Length)).ToArray()
                : new string[0];
            string language = locale.Split('-')[0];
            return available.FirstOrDefault(l => string.Equals(l, locale, StringComparison.OrdinalIgnoreCase))
                ?? available.FirstOrDefault(l => string.Equals(l.Split('-')[0], language, StringComparison.OrdinalIgnoreCase))
                ?? "en-US";
        }
    }
}
