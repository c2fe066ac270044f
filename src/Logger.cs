/*
 * Appends one line per call to auth.log in the application's base directory, each with a timestamp
 * and a level tag. The lock keeps concurrent appends from interleaving. Any exception while
 * writing is swallowed, so a failed write never reaches the caller.
 */
using System;
using System.IO;

namespace GreenScreen.Auth
{
    public static class Logger
    {
        private static readonly object Sync = new object();

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message, Exception ex) => Write("ERROR", message + (ex != null ? ": " + ex.Message : ""));

        private static void Write(string level, string message)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auth.log");
                lock (Sync)
                    File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
