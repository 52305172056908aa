/*
 * Drives Accesskey.exe as a child mono process and checks the text it prints, with PATH and
 * WINDOWS_SERVICES set so its service calls reach scripts in a temporary folder for this test
 * instance. The constructor writes one .cmd script for the service and one for the reader, deletes
 * the saved config and registers it with an in-process AccesskeyServer. Dispose stops both
 * services, then removes the folder. The config file on disk is shared between the tests and the
 * child, so the tests pair RegisterService with SetMode to keep the script's mode and the saved
 * mode the same.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using Config = Service.Configuration.Config;

namespace Tests
{
    /// <summary>Accesskey.exe as a user runs it, with Windows' cmd.exe and net from stubs/windows.</summary>
    public class CommandLineTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no hyphens, so every test instance gets its
        /// own script folder.
        /// </summary>
        readonly string _services = Path.Combine(Path.GetTempPath(), "services-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Disposed in Dispose only after both services have been stopped.
        /// </summary>
        readonly AccesskeyServer.AccesskeyServer _server = new AccesskeyServer.AccesskeyServer(Stands.FreePort());

        /// <summary>The service and the reader registered for net, the service's config registered with the server stand-in.</summary>
        public CommandLineTests()
        {
            Directory.CreateDirectory(_services);
            // Card mode is the default here. Tests for other modes overwrite AccesskeyService.cmd
            // through RegisterService.
            RegisterService("Card");
            // The reader script sets TAG_READER_CARD, and that value is what the read command must
            // print later as "Read successed: 04A1B2C3".
            File.WriteAllText(Path.Combine(_services, "AccesskeyReaderService.cmd"), string.Format("env TAG_READER_CARD=04A1B2C3 mono \"{0}\"", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TagReaderService.exe")));
            // Deleting first means the status checks on driver, Skip SSL, proxy and PIN policy see
            // a freshly created config.
            File.Delete(Config.GetConfigFileLocation());
            // Registration runs after the delete, so the new config holds this server's address,
            // which status prints as Server Address.
            AccesskeyServer.Registration.Register(_server.AccessKeyAddress);
        }

        public void Dispose()
        {
            // Both stops run even when a test has already stopped the services. Their output is
            // ignored, so a "not started" answer does no harm.
            Run("stop");
            Run("stop", "-r");
            _server.Dispose();
            // The folder is deleted recursively and only after the stops, which still launch
            // through its scripts.
            Directory.Delete(_services, true);
        }

        string Run(params string[] args)
        {
            // Each argument is wrapped in double quotes so a value with spaces stays one argument.
            // For example, Run("stop", "-r") gives mono "<base>/Accesskey.exe" "stop" "-r".
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Accesskey.exe") + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // stubs/windows comes first so its cmd.exe and net are found before any other tool of
            // that name. ':' is the Unix PATH separator.
            start.EnvironmentVariables["PATH"] = Path.Combine(Stands.Root, "stubs", "windows") + ":" + Environment.GetEnvironmentVariable("PATH");
            // The child learns where the .cmd scripts are only through this variable.
            start.EnvironmentVariables["WINDOWS_SERVICES"] = _services;
            // MONO_IOMAP=all lets Mono resolve Windows-style paths, with backslashes and any
            // letter case.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                // Both streams are read to the end before WaitForExit and joined stdout first, so
                // an assertion finds text from either stream.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>The service registered for net as the real program in that mode.</summary>
        void RegisterService(string mode)
        {
            // The mode becomes the last argument to Service.exe. For example, "Card" gives mono
            // "<base>/Service.exe" AccessKey Card.
            File.WriteAllText(Path.Combine(_services, "AccesskeyService.cmd"), string.Format("mono \"{0}\" AccessKey {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Service.exe"), mode));
        }

        /// <summary>
        /// Loads the config, changes only Mode and saves it back.
        /// </summary>
        static void SetMode(Config.AccesskeyMode mode)
        {
            Config config = Config.Load();
            config.Mode = mode;
            config.Save();
        }

        /// <summary>
        /// Steps depend on the state the previous ones left: both services stopped, then started,
        /// driver toggled, Skip SSL flipped, stopped again, and finally the same cycle in another
        /// mode.
        /// </summary>
        [Fact]
        public void ServiceCommandsStartStopRestartAndReport()
        {
            string down = Run("status");
            Assert.Contains("Accesskey Service is not running", down);
            Assert.Contains("Accesskey-reader Service is not running", down);

            // "-r" targets the reader service. Without it the command targets the main service.
            Assert.Contains("started successfully", Run("start"));
            Assert.Contains("started successfully", Run("start", "-r"));
            string up = Run("status");
            Assert.Contains("Accesskey Service is running.", up);
            Assert.Contains("Driver is Enabled", up);
            Assert.Contains("Skip SSL Error is False", up);
            Assert.Contains("Server Address: " + _server.AccessKeyAddress, up);
            Assert.Contains("Supported reader Apis: [ PCSC ]", up);
            Assert.Contains("Stand-in contactless reader", up);
            Assert.Contains("Read successed: 04A1B2C3", Run("read"));

            // "-d" switches only the driver, and status shows its state while the service keeps
            // running.
            Run("stop", "-d");
            Assert.Contains("Driver is Disabled", Run("status"));
            Run("start", "-d");
            Assert.Contains("Driver is Enabled", Run("status"));

            // The fresh config has Skip SSL false, so one call makes it True.
            Assert.Contains("SKIP SSL Errors Current Status: True", Run("skip-ssl"));
            Assert.Contains("Skip SSL Error is True", Run("status"));

            // An unknown -o value is refused. The accepted call is then checked in the saved
            // config itself rather than in printed text.
            Assert.Contains("Invalid mode: sometimes", Run("dev-mode", "-o", "sometimes"));
            Run("dev-mode", "-a", _server.AccessKeyAddress, "-o", "offline");
            Assert.Equal("offline", Config.Load().Dev.Offline);

            Assert.Contains("started successfully", Run("restart", "-r"));
            Assert.Contains("stopped successfully", Run("stop"));
            Assert.Contains("stopped successfully", Run("stop", "-r"));
            // Stopping a service that is already stopped must answer in plain text, with no
            // exception trace.
            string again = Run("stop");
            Assert.Contains("service is not started", again);
            Assert.DoesNotContain("Exception", again);
            Assert.Contains("Accesskey Service is not running", Run("status"));

            // The script and the config mode are rewritten together before the service starts in
            // the new mode.
            RegisterService("Suprema");
            SetMode(Config.AccesskeyMode.Suprema);
            Assert.Contains("started successfully", Run("start"));
            Assert.Contains("started successfully", Run("restart"));
            Assert.Contains("stopped successfully", Run("stop"));
            // In this mode status prints no reader line at all.
            Assert.DoesNotContain("reader", Run("status"));
        }

        [Fact]
        public void ProxyAndPinPolicyCommandsKeepTheirSettings()
        {
            // Proxy and PIN policy start empty because the constructor deleted the config.
            Assert.Contains("No PIN policy is set.", Run("get-pin-policy"));
            Run("set-proxy");
            Assert.Contains("System default proxy settings", Run("get-proxy"));
            // -A and -P set host and port, and get-proxy prints them joined as host:port.
            Run("set-proxy", "-A", "proxy.local", "-P", "3128");
            Assert.Contains("IP address and port: proxy.local:3128", Run("get-proxy"));
            Run("set-proxy", "-A", "proxy.local", "-P", "3128", "-u", "ann", "-p", "secret");
            Assert.Contains("Username: ann", Run("get-proxy"));
            // A username given with no port and no password is refused.
            Assert.Contains("Invalid argument!", Run("set-proxy", "-A", "proxy.local", "-u", "ann"));
            Run("remove-proxy");
            Assert.Contains("No proxy settings configured.", Run("get-proxy"));

            // Policies are written in snake case on the command line and shown as the enum name,
            // so pin_prohibited is printed as PinProhibited.
            Run("set-pin-policy", "-p", "pin_prohibited");
            Assert.Contains("The PIN Policy is: PinProhibited", Run("get-pin-policy"));
            Run("set-pin-policy", "-p", "pin_required");
            Assert.Equal(Config.PinPolicyType.PinRequired, Config.Load().PinPolicy);
            Assert.Contains("Invalid PIN policy!", Run("set-pin-policy", "-p", "sometimes"));
            // set-pin-policy with no -p is a different error from a bad value.
            Assert.Contains("Invalid option!", Run("set-pin-policy"));
            Assert.Contains("Try '--help' after each command", Run("unknown-verb"));
        }

        [Fact]
        public void FingerprintConfigCommandsSaveDefaultsAndCheckUpdates()
        {
            RegisterService("Suprema");
            SetMode(Config.AccesskeyMode.Suprema);
            // With nothing saved for this mode, get writes the defaults, which carry TemplateType
            // 2001.
            Assert.Contains("Saving the default values", Run("get-suprema-config"));
            Assert.Equal(2001, Config.Load().SupremaConfiguration.TemplateType);
            // -c takes name/value pairs. TemplateStandard "ISO CARD COMPACT" is stored as
            // TemplateType 2004 and AdvancedEnrollmentStatus as 1.
            Run("update-suprema-config", "-c", "TemplateStandard", "ISO CARD COMPACT", "AdvancedEnrollmentStatus", "1");
            Assert.Equal(2004, Config.Load().SupremaConfiguration.TemplateType);
            Assert.Equal(1, Config.Load().SupremaConfiguration.AdvancedEnrollmentStatus);
            Assert.Contains("Template Standard: ISO CARD COMPACT", Run("get-suprema-config"));
            // A setting name with no value after it counts as an invalid option.
            Assert.Contains("Invalid option!", Run("update-suprema-config", "-c", "TemplateStandard"));
            // An unknown setting name is refused by name.
            Assert.Contains("not a valid Suprema configuration", Run("update-suprema-config", "-c", "Brightness", "7"));

            RegisterService("ZenlaNia");
            SetMode(Config.AccesskeyMode.ZenlaNia);
            Assert.Contains("Saving the default values", Run("get-zenlania-config"));
            Run("update-zenlania-config", "-c", "ProxyType", "2", "ProxyURL", "http://127.0.0.1:9/WebKeyProxy/WebKeyProxy");
            Assert.Equal(2, Config.Load().ZenlaNiaConfiguration.ProxyType);
            // ProxyType 7 is refused, and the next get still shows the 2 saved before.
            Assert.Contains("Ivalid ZenlaNia configurations!", Run("update-zenlania-config", "-c", "ProxyType", "7"));
            Assert.Contains("ProxyType: 2", Run("get-zenlania-config"));
        }
    }
}
