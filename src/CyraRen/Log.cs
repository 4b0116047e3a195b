/*
 * Appends timestamped INFO and ERROR lines to a single log file under the user's local application
 * data folder, creating the folder on each write. A lock serializes writers within the process.
 * Every failure is swallowed, so code can log from catch blocks without further handling.
 */
using System;
using System.IO;

namespace Zaldalia.Flare
{
    internal static class Log
    {
        private static readonly object Sync = new object();
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zaldalia", "FlarePlugin.log");

        public static void Info(string message) => Write("INFO ", message);

        /// <summary>
        /// The exception's text, including its stack trace, follows the message on the next line.
        /// </summary>
        public static void Error(string message, Exception exception = null) =>
            Write("ERROR", exception == null ? message : message + Environment.NewLine + exception);

        private static void Write(string level, string message)
        {
            try
            {
                lock (Sync)
                {
                    // Recreating the folder on every write means logging resumes even if the
                    // folder was deleted while the host was running.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // Logging must never break the caller.
            }
        }
    }
}
