using System;
using System.IO;
using System.Linq;

namespace BrilaLix.Common
{
    public static class IOUtils
    {
        /// <summary>
        /// Characters an install folder must not hold: the space (see the PFDirHasSpace and
        /// PDDirHasSpace exit codes).
        /// </summary>
        public static char[] DisallowedCharsInDirs { get; } = { ' ' };

        public static bool IsInSameDrive(string path1, string path2)
        {
            return string.Equals(Path.GetPathRoot(Path.GetFullPath(path1)), Path.GetPathRoot(Path.GetFullPath(path2)),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Free bytes on the drive of the path; the path itself need not exist.
        /// </summary>
        public static long GetAvailableDiskSpaceOfDrive(string path)
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
        }

        /// <summary>
        /// Bytes of all files below the folder.
        /// </summary>
        public static long GetDirectorySize(string dir)
        {
            return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
    }
}
