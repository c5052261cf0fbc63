// Stand-in for the outside library ZalrevelUserControlsPublic.Tools, which can't be had: the log
// and the dispatcher of the running application.

using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace ZalrevelUserControlsPublic.Tools
{
    /// <summary>
    /// Appends time-stamped lines to a log file named after the process, in the temporary folder.
    /// </summary>
    public static class Log
    {
        private static readonly object _fileLock = new object();
        private static readonly string _path = Path.Combine(Path.GetTempPath(), Process.GetCurrentProcess().ProcessName + ".log");

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(Exception exception, string message)
        {
            Write("ERROR", message + ": " + exception);
        }

        private static void Write(string level, string message)
        {
            lock (_fileLock)
            {
                File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine);
            }
        }
    }

    public static class Tools
    {
        /// <summary>The running application's dispatcher; null when no application runs.</summary>
        public static Dispatcher WindowDispatcher => Application.Current?.Dispatcher;
    }
}
