using System;
using System.Reflection;

namespace BrilaLix.Installer
{
    /// <summary>
    /// The installer's command line. Each option is named like its field: "-name value" for text
    /// and numbers, "-name" alone for switches.
    /// </summary>
    public class InstallerOpt
    {
        public bool s;
        public string pf;
        public string pd;
        public string pddir;
        public string parentpath;
        public string md5;
        public string country;
        public string defaultImageName = "Pie64";
        public string imageToLaunch;
        public string appToLaunch = "bs5";
        public string bsxVersion;
        public bool installBSX;
        public int isSSE4Available = -1;
        public bool skipShortcuts;
        public bool skipBinaryShortcuts;
        public string ram;
        public string cpu;
        public string deviceProfile;
        public string graphicEngine;
        public string graphicRenderer;

        /// <summary>
        /// Throws on an unknown option, a missing value or a number that does not parse; the
        /// options before it stay set. The image to launch is the default image unless given.
        /// </summary>
        public void Parse(string[] args)
        {
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    FieldInfo field = args[i].StartsWith("-") ? GetType().GetField(args[i].Substring(1),
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) : null;
                    if (field == null)
                    {
                        throw new ArgumentException("Unknown option: " + args[i]);
                    }
                    if (field.FieldType == typeof(bool))
                    {
                        field.SetValue(this, true);
                        continue;
                    }
                    if (++i == args.Length)
                    {
                        throw new ArgumentException("No value for option: " + args[i - 1]);
                    }
                    field.SetValue(this, field.FieldType == typeof(int) ? (object)int.Parse(args[i]) : args[i]);
                }
            }
            finally
            {
                if (string.IsNullOrEmpty(imageToLaunch))
                {
                    imageToLaunch = defaultImageName;
                }
            }
        }
    }
}
