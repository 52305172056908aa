/*
 * Runs batch scripts from a Scripts folder beside the executing assembly, blocking until each one
 * finishes, and decodes base64 text as UTF-8.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace Accesskey.Utilities
{
    public static class Utils
    {
        private static readonly string ScriptsFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Scripts\\";

        /// <summary>Runs a batch file through cmd.exe and waits for it; the script reports its own errors.</summary>
        public static void StartProcess(string path)
        {
            // The path is quoted so that a folder with spaces stays a single argument to /c; no
            // window opens and the script's output is not captured.
            var start = new ProcessStartInfo("cmd.exe", "/c \"" + path + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(start))
                process.WaitForExit();
        }

        public static void RestartService()
        {
            StartProcess(ScriptsFolder + "restart-service.bat");
        }

        public static void RestartTagService()
        {
            StartProcess(ScriptsFolder + "restart-tag-service.bat");
        }

        public static string Base64ToString(string base64)
        {
            // Invalid base64 throws FormatException from Convert.FromBase64String.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
    }
}
