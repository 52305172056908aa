/*
 * Dispatches the process's arguments. A link starting with DeepLinkPrefix starts biometric
 * enrollment in the way the loaded configuration's Mode selects. Any other arguments, including
 * none, go to CommandParser.execute. Enrollment either runs a WPF window on the STA main thread or
 * calls BiometricEnrollment directly, and the NoInlining helpers keep WPF types out of the methods
 * that run on the other paths.
 */
using System;
using System.Runtime.CompilerServices;
using Accesskey.Gui.SupremaBiometricEnrollmentGui;
using Accesskey.Utilities;
using Config = Service.Configuration.Config;

namespace Accesskey
{
    public static class Program
    {
        public const string DeepLinkPrefix = "daldabexak://bio.enrollment/";

        /// <summary>
        /// A daldabexak://bio.enrollment/... link opens the biometric enrollment; anything else is a command.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Only the first argument is checked, so a link given in a later position is handled
            // as a command argument.
            if (args.Length > 0 && args[0].StartsWith(DeepLinkPrefix))
                StartEnrollment(args[0]);
            else
                CommandParser.execute(args);
        }

        /// <summary>Kept apart so that the command line never loads WPF.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartEnrollment(string link)
        {
            switch (Config.Load().Mode)
            {
                case Config.AccesskeyMode.Suprema:
                    StartSupremaWindow(link);
                    break;
                case Config.AccesskeyMode.ZenlaNia:
                    try
                    {
                        new BiometricEnrollment(link, BiometricEnrollment.BiometricThirdParty.ZenlaNia).Enroll();
                    }
                    catch (Exception ex)
                    {
                        // A failed enrollment ends with a logged message rather than an exception,
                        // so Main returns normally.
                        Logger.Log.Error(string.Format("ZenlaNia enrollment ended: {0}", ex.Message));
                    }
                    break;
                default:
                    Console.WriteLine("Biometric enrollment needs the Suprema or the ZenlaNia mode.");
                    break;
            }
        }

        /// <summary>Kept apart so that other modes never load WPF.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartSupremaWindow(string link)
        {
            SupremaBiometricEnrollmentWindow.Arguments = link;
            new System.Windows.Application().Run(new SupremaBiometricEnrollmentWindow());
        }
    }
}
