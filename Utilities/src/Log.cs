using System;
using System.IO;

namespace Utilities
{
    public enum LogType
    {
        FILE
    }

    public static class Log
    {
        private static object lockObject = new Object();

        /// <summary>
        /// Appends a dated line to the log file; the name is relative, so, like the block list's
        /// data file, it lands in the current working directory.
        /// </summary>
        public static void Info(LogType type, string message)
        {
            lock (lockObject)
            {
                File.AppendAllText("log.txt", string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, message, Environment.NewLine));
            }
        }
    }
}
