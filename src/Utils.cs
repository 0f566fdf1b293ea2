using System;
using System.IO;

namespace Dalvavia
{
    /// <summary>
    /// Logging shared by all classes: one line per call, to standard error or, when LogDir is set,
    /// appended to Dalvavia.log in that folder.
    /// </summary>
    public static class Utils
    {
        public enum LogLevels
        {
            Trace,
            Debug,
            Info,
            Warning,
            Error
        }

        /// <summary>
        /// Folder for logs and dumps, ending with a path separator; "" for none.
        /// </summary>
        public static string LogDir = "";

        /// <summary>
        /// Id of this program's debug log, handed on to worker processes.
        /// </summary>
        public static string LogID = "";

        private static readonly object LogLock = new();

        public static void Log(string format, params object[] args)
        {
            Log(LogLevels.Info, format, args);
        }

        /// <summary>
        /// The format is used as plain text when no args are given, since callers pass worker
        /// output as the format.
        /// </summary>
        public static void Log(LogLevels level, string format, params object[] args)
        {
            string text = args == null || args.Length == 0 ? format : String.Format(format, args);
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-7} {2}", DateTime.Now, level, text);
            lock (LogLock)
            {
                if (LogDir == "")
                    Console.Error.WriteLine(line);
                else
                    File.AppendAllText(LogDir + "Dalvavia.log", line + Environment.NewLine);
            }
        }
    }
}
