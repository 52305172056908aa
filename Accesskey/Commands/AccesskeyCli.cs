using System.Collections.Generic;
using CommandLine;

namespace Accesskey.Commands
{
    #region Command options

    #region Suprema commands

    /// <summary>
    /// Command options for updating the Suprema scanner and matcher configurations.
    /// </summary>
    [Verb("update-suprema-config", HelpText = "Updating the Suprema scanner and matcher configurations.")]
    class UpdateSupremaConfigCommandOptions
    {
        /// <summary>
        /// Values are read as flat pairs, name then value, so an odd count leaves the last name
        /// without a value; a value containing spaces must be quoted to stay one token.
        /// </summary>
        [Option('c', "config", HelpText = "Config items and their values must come in a secquence with a spcae between relatively. " +
            "Available updatable config items are: [AdvancedEnrollmentStatus], [TemplateStandard].\n" +
            "Sample: `Accesskey update-suprema-config -c TemplateStandard \"ISO CARD COMPACT\"`.\n" +
            "Available template standards are: Xperix, SO19794-2, ANSI378, ISO CARD COMPACT, ISO CARD NOMAL.")]
        public IEnumerable<string> SupremaConfig { get; set; }
    }

    /// <summary>
    /// Command options for getting the current Suprema configurations.
    /// </summary>
    [Verb("get-suprema-config", HelpText = "Returns the current Suprema configurations.")]
    class GetSupremaConfigCommandOptions
    {

    }
    #endregion

    #region ZenlaNia commands

    /// <summary>
    /// Command options for updating the ZenlaNia client configurations. 
    /// For updating ZenlaNia configurations you must have ZenlaNia configurations.
    /// </summary>
    [Verb("update-zenlania-config", HelpText = "Updating the ZenlaNia client configurations. The existence of ZenlaNia configurations is mandatory.")]
    class UpdateZenlaNiaConfigCommandOptions
    {
        /// <summary>
        /// Same flat name/value pairing as the Suprema config option.
        /// </summary>
        [Option('c', "config", HelpText = "Config items and their values must come in a secquence with a spcae between relatively. " +
            "Available config items are: [ProxyURL], [ProxyType], [TransactionKey].\n" +
            "Sample: `Accesskeycli update-zenlania-config -c TransactionKey \"null\"`.")]
        public IEnumerable<string> ZenlaNiaConfig { get; set; }
    }

    /// <summary>
    /// Command options for getting the current ZenlaNia client configurations.
    /// </summary>
    [Verb("get-zenlania-config", HelpText = "Returns the current ZenlaNia configurations.")]
    class GetZenlaNiaConfigCommandOptions
    {

    }
    #endregion

    /// <summary>
    /// Command options for setup development server address.
    /// </summary>
    [Verb("dev-mode", HelpText = "Developer command options.")]
    class DevelopmentCommandOptions
    {
        [Option('a', "address", HelpText = "Development server address. (Connecting to the official server if empty)")]
        public string ServerAddress { get; set; }

        /// <summary>
        /// Only declares the flag; nothing shown orders it against --address or --offline, so any
        /// combination is passed through and the handler decides which wins.
        /// </summary>
        [Option('d', "default", HelpText = "Default development environment.")]
        public bool Default { get; set; }

        /// <summary>
        /// Kept as a string, so the parser accepts any value; checking it against auto, offline and
        /// online falls to the handler.
        /// </summary>
        [Option('o', "offline", HelpText = "Offline mode ['auto', 'offline', 'online'].")]
        public string Offline { get; set; }
    }

    /// <summary>
    /// Command options for setup PIN policy.
    /// </summary>
    [Verb("set-pin-policy", HelpText = "Setting the PIN policy. This makes the Accesskey whether require or prohibit the PIN. " +
        "If PIN is required, only contactless cards with PIN are supported, if PIN is prohibited, only PIN-less contactless cards are supported.")]
    class SetPinPolicyCommandOptions
    {
        /// <summary>
        /// No Default is set on the option, so when -p is omitted Policy is null and the handler
        /// has to supply pin_required itself.
        /// </summary>
        [Option('p', "Policy", HelpText = "The PIN policy. Available PIN policies are: [pin_required](default), [pin_prohibited].")]
        public string Policy { get; set; }
    }

    /// <summary>
    /// Command options for getting current PIN policy.
    /// </summary>
    [Verb("get-pin-policy", HelpText = "Getting current PIN policy.")]
    class GetPinPolicyCommandOptions
    {

    }

    /// <summary>
    /// Command options for setup proxy.
    /// </summary>
    [Verb("set-proxy", HelpText = "Setting proxy configurations.")]
    class ProxySetCommandOptions
    {
        /// <summary>
        /// When this and every other option are left out, all properties stay null, and that
        /// all-null state is the signal to fall back to system-wide proxy settings.
        /// </summary>
        [Option('A', "Address", HelpText = "Proxy IP address. (Skipping this option along with the others, makes the AccessKey use the system default proxy settings. " +
            "Note that it only can use system wide configured proxy settings in this case!)")]
        public string ProxyIpAddress { get; set; }

        /// <summary>
        /// Taken as a string, so a non-numeric or out-of-range port gets past the parser and must
        /// be checked where the proxy is built.
        /// </summary>
        [Option('P', "Port", HelpText = "Proxy port number.")]
        public string ProxyPort { get; set; }

        [Option('u', "Username", HelpText = "Proxy username. (If proxy has credentials)")]
        public string ProxyUsername { get; set; }

        /// <summary>
        /// The short names -p and -P differ only in case; CommandLineParser matches them
        /// case-sensitively, so changing the case of either makes it the other option.
        /// </summary>
        [Option('p', "Password", HelpText = "Proxy password. (If proxy has credentials)")]
        public string ProxyPassword { get; set; }
    }

    /// <summary>
    /// Command options for removing proxy.
    /// </summary>
    [Verb("remove-proxy", HelpText = "Removing proxy configurations.")]
    class ProxyRemoveCommandOptions
    {

    }

    /// <summary>
    /// Command options for getting proxy.
    /// </summary>
    [Verb("get-proxy", HelpText = "Getting current proxy configurations.")]
    class ProxyGetCommandOptions
    {

    }

    /// <summary>
    /// Command options for reading card UID.
    /// </summary>
    [Verb("read", HelpText = "Reading the Card UID if a card reader is plugged.")]
    class ReadCommandOptions
    {

    }
    #endregion

    #region Service commands

    /// <summary>
    /// Command options for showing the state of the Accesskey services and the driver.
    /// </summary>
    [Verb("status", HelpText = "Showing the status of the Accesskey service, the driver and, in card mode, the Accesskey-reader service.")]
    class StatusCommandOptions
    {

    }

    /// <summary>
    /// Command options for starting the card mode services. With no option the Accesskey service is started.
    /// </summary>
    [Verb("start", HelpText = "Starting the Accesskey service.")]
    class CardModeStartCommandOptions
    {
        [Option('r', "reader", HelpText = "Starting the Accesskey-reader service only.")]
        public bool AccessKeyServiceStart { get; set; }

        [Option('d', "driver", HelpText = "Enabling the Accesskey driver only.")]
        public bool DriverStart { get; set; }
    }

    /// <summary>
    /// Command options for stopping the card mode services. With no option the Accesskey service is stopped.
    /// </summary>
    [Verb("stop", HelpText = "Stopping the Accesskey service.")]
    class CardModeStopCommandOptions
    {
        [Option('r', "reader", HelpText = "Stopping the Accesskey-reader service only.")]
        public bool AccessKeyServiceStop { get; set; }

        [Option('d', "driver", HelpText = "Disabling the Accesskey driver only.")]
        public bool DriverStop { get; set; }
    }

    /// <summary>
    /// Command options for restarting the card mode services. With no option the Accesskey service is restarted.
    /// </summary>
    [Verb("restart", HelpText = "Restarting the Accesskey service.")]
    class CardModeRestartCommandOptions
    {
        [Option('r', "reader", HelpText = "Restarting the Accesskey-reader service only.")]
        public bool TagServiceRestart { get; set; }
    }

    /// <summary>
    /// Command options for starting the fingerprint mode service. With no option the Accesskey service is started.
    /// </summary>
    [Verb("start", HelpText = "Starting the Accesskey service.")]
    class FingerprintModeStartCommandOptions
    {
        [Option('d', "driver", HelpText = "Enabling the Accesskey driver only.")]
        public bool DriverStart { get; set; }
    }

    /// <summary>
    /// Command options for stopping the fingerprint mode service. With no option the Accesskey service is stopped.
    /// </summary>
    [Verb("stop", HelpText = "Stopping the Accesskey service.")]
    class FingerprintModeStopCommandOptions
    {
        [Option('d', "driver", HelpText = "Disabling the Accesskey driver only.")]
        public bool DriverStop { get; set; }
    }

    /// <summary>
    /// Command options for restarting the fingerprint mode service.
    /// </summary>
    [Verb("restart", HelpText = "Restarting the Accesskey service.")]
    class FingerprintModeRestartCommandOptions
    {

    }

    /// <summary>
    /// Command options for skipping the SSL errors of the server connection.
    /// </summary>
    [Verb("skip-ssl", HelpText = "Toggling whether the SSL certificate errors of the server connection are skipped.")]
    class SkipSSLCommandOptions
    {

    }
    #endregion
}
