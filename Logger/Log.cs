/*
 * Writes log lines from the whole process to one file under the common application data folder,
 * with one append per call.
 */
using System;
using System.IO;

namespace Logger
{
    /// <summary>Appends timestamped lines with their level to accesskey.log in the config folder.</summary>
    public static class Log
    {
        static readonly object s_lock = new object();
        static readonly string s_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "accesskey", "accesskey.log");

        public static void Info(string message) { Write("INFO", message); }
        public static void Warn(string message) { Write("WARN", message); }
        public static void Error(string message) { Write("ERROR", message); }
        public static void Debug(string message) { Write("DEBUG", message); }

        static void Write(string level, string message)
        {
            // The lock serialises appends from different threads so their lines do not interleave.
            // The folder is created on every write, so a deleted folder is recreated.
            lock (s_lock)
            {
                // Only IOException is swallowed, so a failed disk write never stops the caller;
                // other exception types still propagate.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(s_path));
                    // Each line holds the local time to the millisecond, then the level in
                    // brackets, then the message.
                    File.AppendAllText(s_path, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
                }
                catch (IOException) { }
            }
        }
    }
}
