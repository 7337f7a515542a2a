using System;
using System.IO;
using System.Threading;

namespace BrilaLix.Common
{
    /// <summary>
    /// Writes the process's log lines to the one file opened by InitLogAtPath; before that, lines
    /// are dropped. Safe to call from any thread.
    /// </summary>
    public static class Logger
    {
        private static readonly object sLock = new object();
        private static StreamWriter sWriter;
        private static string sTag = "";
        private static bool sLogToConsole;

        public static void InitLogAtPath(string logFilePath, string tag, bool logToConsole)
        {
            lock (sLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
                sWriter?.Dispose();
                sWriter = new StreamWriter(new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    AutoFlush = true
                };
                sTag = tag;
                sLogToConsole = logToConsole;
            }
        }

        public static void Debug(string fmt, params object[] args) => Write("DEBUG", fmt, args);

        public static void Info(string fmt, params object[] args) => Write("INFO", fmt, args);

        public static void Warning(string fmt, params object[] args) => Write("WARNING", fmt, args);

        public static void Error(string fmt, params object[] args) => Write("ERROR", fmt, args);

        private static void Write(string level, string fmt, object[] args)
        {
            // Only a call with arguments is a format string, so a plain message may hold braces.
            string msg = args != null && args.Length > 0 ? string.Format(fmt, args) : fmt;
            lock (sLock)
            {
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}: {4}",
                    DateTime.Now, sTag, Thread.CurrentThread.ManagedThreadId, level, msg);
                sWriter?.WriteLine(line);
                if (sLogToConsole)
                {
                    Console.WriteLine(line);
                }
            }
        }
    }
}
