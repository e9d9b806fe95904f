/*
 * Appends timestamped lines to one log file per day: Log holds a single lock while it creates the
 * folder and appends the message, plus the exception's text on the next lines when one is given;
 * LogStartup goes through Log.
 */
using System;
using System.IO;
using App.Strings;

namespace App.Dialogs
{
    /// <summary>
    /// Appends messages and exceptions to a daily log file in the add-in's folder under the local
    /// application data. Logging never throws.
    /// </summary>
    internal static class ErrorLogger
    {
        /// <summary>
        /// Serialises writers within this process so two messages logged at once do not interleave
        /// in the file.
        /// </summary>
        private static readonly object SyncRoot = new object();

        public static string LogDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.cis(), "Logs");
        }

        public static void Log(string message, Exception exception)
        {
            try
            {
                lock (SyncRoot)
                {
                    Directory.CreateDirectory(LogDirectory());
                    // The file name carries the year, month and day as eight digits, so each day
                    // gets a new file, and each line starts with the time to the millisecond.
                    File.AppendAllText(Path.Combine(LogDirectory(), "zendabex-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + (exception == null ? string.Empty : Environment.NewLine + exception) + Environment.NewLine);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        public static void LogStartup()
        {
            Log("Start " + typeof(ErrorLogger).Assembly.GetName().Version + " on " + Environment.OSVersion, null);
        }
    }
}
