/*
 * Turns the command-line arguments of the Accesskey tool into actions on the local configuration
 * file and on the running service. The stored `Config.Mode` decides which set of verbs is accepted
 * (card, `Suprema` or `ZenlaNia`), and each parsed verb goes to one private `Run…` handler.
 * Handlers that change settings follow the same order: load `Config`, edit it, hand it to
 * `ServiceManager.Service.GlobalConfig`, save it, and only then restart the service. The two
 * update handlers share state with their setter and check helpers through the static
 * `_supremaConfig` and `_zenlaNiaConfig` fields, which must be assigned before those helpers are
 * called.
 */
using Accesskey.Commands;
using CommandLine;
using GrpcClients;
using Suprema.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using ZenlaNia.Configuration;
using ServiceManager = Service.ServiceManager;
using Config = Service.Configuration.Config;
using ZenlaNiaConfig = Service.Configuration.Config.ZenlaNiaConfig;
using SupremaConfig = Service.Configuration.Config.SupremaConfig;

namespace Accesskey.Utilities
{
    /// <summary>
    /// Static command dispatcher; `execute` is the only public entry point, and every handler
    /// reloads `Config` from storage rather than keeping it between calls.
    /// </summary>
    public class CommandParser
    {
        /// <summary>
        /// Folder of the running assembly; the start and stop batch scripts are resolved under its
        /// `Scripts` subfolder, so they are found whatever the process's working directory is.
        /// </summary>
        private static readonly string PATH_TO_CURRENT_DIR = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Working copy of the `ZenlaNiaConfiguration` section during an update;
        /// `RunUpdateZenlaNiaConfigCommandOptions` sets it before `SetZenlaNiaConfigValue` and
        /// `CheckZenlaNiaConfigurations` read or write it, and it is null until that first
        /// assignment.
        /// </summary>
        private static ZenlaNiaConfig _zenlaNiaConfig;
        /// <summary>
        /// Working copy of the `SupremaConfiguration` section during an update; it must be set by
        /// `RunUpdateSupremaConfigCommandOptions` before `SetSupremaConfigValue` or
        /// `CheckSupremaConfigurations` runs, because both use it directly.
        /// </summary>
        private static SupremaConfig _supremaConfig;

        /// <summary>
        /// Builds a CommandLineParser `Parser` with its own help writer, automatic help and
        /// automatic version all switched off, so that any text shown for bad input comes only from
        /// `HandleParseError`.
        /// </summary>
        public static void execute(string[] args)
        {
            Init(new Parser(with =>
            {
                with.HelpWriter = null;
                with.AutoHelp = false;
                with.AutoVersion = false;
            }), args);
        }

        /// <summary>
        /// Prints the stored `SupremaConfiguration` section; when that section is missing and the
        /// stored mode is `Suprema`, it instead writes the library's default values, saves them and
        /// restarts the service.
        /// </summary>
        private static void RunGetSupremaConfigCommandOptions(Commands.GetSupremaConfigCommandOptions arg)
        {
            Config config = Config.Load();
            // A missing section is the only case that writes anything; an existing section is
            // printed and never changed.
            if (config.SupremaConfiguration == null)
            {
                // Defaults are written only in the matching mode; in any other mode the handler
                // prints the incompatibility message and returns without saving.
                if (config.Mode == Config.AccesskeyMode.Suprema)
                {
                    Console.WriteLine("No Suprema configuration found. Saving the default values...");
                    try
                    {
                        config.SupremaConfiguration = new Config.SupremaConfig();
                        // A new library `Config` object is the source of the default values copied
                        // field by field below.
                        Suprema.Configuration.Config defaultConfig = new Suprema.Configuration.Config();
                        Console.WriteLine(defaultConfig.TemplateType);

                        config.SupremaConfiguration = new Config.SupremaConfig();

                        // Only `TemplateType`, `Sensitivity`, `DetectCore`, `DetectFake` and
                        // `Brightness` are copied from the defaults onto the new section.
                        config.SupremaConfiguration.TemplateType = defaultConfig.TemplateType;
                        config.SupremaConfiguration.Sensitivity = defaultConfig.Sensitivity;
                        config.SupremaConfiguration.DetectCore = defaultConfig.DetectCore;
                        config.SupremaConfiguration.DetectFake = defaultConfig.DetectFake;

                        config.SupremaConfiguration.Brightness = defaultConfig.Brightness;

                        // The edited config becomes the service's global config before `Save`, so
                        // the saved file and the in-memory copy match.
                        Service.ServiceManager.Service.GlobalConfig = config;
                        Service.ServiceManager.Service.GlobalConfig.Save();

                        Console.WriteLine("Successfully save new Suprema configurations. Service will be restarted automatically to make changes work.");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"Failed in setting new Suprema configurations. Error: {e}");
                        return;
                    }

                    // The restart is reached only after a successful save, because the catch above
                    // returns; a failed restart is only printed, and the saved values stay on
                    // disk.
                    try
                    {
                        Utils.RestartService();
                        Console.WriteLine("Service restarted successfully.");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"Something went wrong while restarting the service. Error: {e}");
                    }
                }
                else
                {
                    Console.WriteLine("This version of Accesskey is not compatible with Suprema. You need to install Evvovia Accesskey Fingerprint Driver for Suprema.");
                    return;
                }
            }
            else
            {
                // The listing is printed as a brace-delimited block; the template code is turned
                // back into a readable name by `BiometricEnrollmentUtils`.
                Console.WriteLine("Suprema configurations:\n{");
                Console.WriteLine("\tTemplate Standard: " + BiometricEnrollmentUtils.GetSupremaEnrollmentTemplateTypeName(config.SupremaConfiguration.TemplateType));
                Console.WriteLine($"\tScanner Sensitivity: {config.SupremaConfiguration.Sensitivity}");
                Console.WriteLine($"\tScanner Brightness: {config.SupremaConfiguration.Brightness}");
                // `DetectCore` is printed as Enabled or Disabled, while `DetectFake` is printed
                // with its raw value.
                string DetectCore = config.SupremaConfiguration.DetectCore ? "Enabled" : "Disabled";
                Console.WriteLine("\tScanner DetectCore feature: " + DetectCore);
                Console.WriteLine($"\tScanner DetectFake feature: {config.SupremaConfiguration.DetectFake}");
                Console.WriteLine("}");
            }
        }

        /// <summary>
        /// Applies name/value pairs to the `SupremaConfiguration` section, validates the whole
        /// section, saves it and restarts the service; the caller must be a Windows administrator.
        /// </summary>
        private static void RunUpdateSupremaConfigCommandOptions(Commands.UpdateSupremaConfigCommandOptions supremaConfigOptions)
        {
            // The list must hold a whole number of pairs: ["TemplateStandard", "X"] (count 2)
            // passes, while a single ["TemplateStandard"] (count 1), an empty list or a null list
            // prints "Invalid option!".
            if (supremaConfigOptions == null || supremaConfigOptions.SupremaConfig == null || supremaConfigOptions.SupremaConfig.Count() == 0 || supremaConfigOptions.SupremaConfig.Count() % 2 != 0)
            {
                Console.WriteLine("Invalid option!");
                return;
            }
            // The administrator check comes after input validation, so malformed input is reported
            // even to users without admin rights.
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                try
                {
                    // A missing section throws into the catch below, which prints the message and
                    // returns before anything is saved or restarted.
                    Config config = Config.Load();
                    if (config.SupremaConfiguration == null)
                    {
                        throw new Exception("No Suprema configuration is found. Make sure you have installed Evvovia Accesskey Fingerprint Driver for Suprema.");
                    }
                    _supremaConfig = config.SupremaConfiguration;

                    // Flat arguments are paired by position: item i is the key and item i+1 the
                    // value, so ["TemplateStandard","A","AdvancedEnrollmentStatus","1"] gives two
                    // entries.
                    List<string> configValueList = supremaConfigOptions.SupremaConfig.ToList();
                    ListDictionary supremaConfigNewValues = new ListDictionary();

                    // Steps by two; the even-count check above guarantees that i+1 is always in
                    // range.
                    for (int i = 0; i < configValueList.Count(); i = i + 2)
                    {
                        // `ListDictionary.Add` throws `ArgumentException` on a repeated key, so
                        // naming the same item twice ends the update through the catch below with
                        // nothing saved.
                        supremaConfigNewValues.Add(configValueList[i], configValueList[i + 1]);
                    }

                    // Each pair is applied in the order given; a setter prints its own error and
                    // returns, so one bad item does not stop the rest from being applied.
                    foreach (DictionaryEntry supremaConfItem in supremaConfigNewValues)
                    {
                        SetSupremaConfigValue(supremaConfItem.Key.ToString(), supremaConfItem.Value.ToString());
                    }

                    // The whole edited section is validated after all pairs are applied; a failed
                    // check throws, and the catch prevents the save.
                    CheckSupremaConfigurations();

                    // Writes the working copy back onto the loaded config, so the saved file holds
                    // the edited section.
                    config.SupremaConfiguration = _supremaConfig;

                    Service.ServiceManager.Service.GlobalConfig = config;
                    Service.ServiceManager.Service.GlobalConfig.Save();
                    Console.WriteLine("Successfully saved new configurations. In order to make changes work service will be restarted automatically.");
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to update Suprema configurations. Error: " + e.Message);
                    return;
                }

                try
                {
                    Utils.RestartService();
                    Console.WriteLine("Service restarted successfully.");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Something went wrong while restarting the service. Error: {e}");
                }
            }
            else
            {
                Console.WriteLine("You do not have administrative permissions!");
            }
        }

        /// <summary>
        /// Prints the stored `ZenlaNiaConfiguration` section; when it is missing and the stored
        /// mode is `ZenlaNia`, it writes the library's defaults, saves them and restarts the
        /// service.
        /// </summary>
        private static void RunGetZenlaNiaConfigCommandOptions(Commands.GetZenlaNiaConfigCommandOptions arg)
        {
            Config config = Config.Load();
            if (config.ZenlaNiaConfiguration == null)
            {
                // The empty section is attached before the mode check, but it is saved only in the
                // matching-mode branch; the other branch returns without saving.
                config.ZenlaNiaConfiguration = new Config.ZenlaNiaConfig();
                if (config.Mode == Config.AccesskeyMode.ZenlaNia)
                {
                    Console.WriteLine("No ZenlaNia configuration found. Saving the default values...");
                    try
                    {
                        // A new library `Config` object supplies the default `ProxyType`,
                        // `ProxyURL` and `TransactionKey` values.
                        ZenlaNia.Configuration.Config defaultConfig = new ZenlaNia.Configuration.Config();

                        config.ZenlaNiaConfiguration.ProxyType = defaultConfig.ProxyType;
                        config.ZenlaNiaConfiguration.ProxyURL = defaultConfig.ProxyURL;
                        config.ZenlaNiaConfiguration.TransactionKey = defaultConfig.TransactionKey;

                        // The section is saved through the service's global config; the restart
                        // that follows runs only if this save did not throw.
                        Service.ServiceManager.Service.GlobalConfig = config;
                        Service.ServiceManager.Service.GlobalConfig.Save();

                        Console.WriteLine("Successfully save new ZenlaNia configurations. Service will be restarted automatically to make changes work.");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"Failed in setting new ZenlaNia configurations. Error: {e}");
                        return;
                    }

                    // A failed restart is reported but does not undo the saved defaults.
                    try
                    {
                        Utils.RestartService();
                        Console.WriteLine("Service restarted successfully.");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"Something went wrong while restarting the service. Error: {e}");
                    }
                }
                else
                {
                    Console.WriteLine("This version of Accesskey is not compatible with ZenlaNia. You need to install Evvovia Accesskey Fingerprint Driver for ZenlaNia.");
                    return;
                }
            }
            else
            {
                // Prints the three stored fields as they are, including the `TransactionKey`
                // value.
                Console.WriteLine("ZenlaNia configurations:\n{");
                Console.WriteLine("\tProxyURL: " + config.ZenlaNiaConfiguration.ProxyURL);
                Console.WriteLine($"\tProxyType: {config.ZenlaNiaConfiguration.ProxyType}");
                Console.WriteLine("\tTransactionKey: " + config.ZenlaNiaConfiguration.TransactionKey);
                Console.WriteLine("}");
            }
        }

        /// <summary>
        /// Applies name/value pairs to the `ZenlaNiaConfiguration` section, validates it, saves it
        /// and restarts the service; it uses the same pairing, duplicate-key and admin rules as the
        /// Suprema update.
        /// </summary>
        private static void RunUpdateZenlaNiaConfigCommandOptions(Commands.UpdateZenlaNiaConfigCommandOptions zenlaniaConfigOptions)
        {
            // Rejects null, empty or odd-length lists: ["ProxyType","1","ProxyURL"] has count 3
            // and prints "Invalid option!".
            if (zenlaniaConfigOptions == null || zenlaniaConfigOptions.ZenlaNiaConfig == null || zenlaniaConfigOptions.ZenlaNiaConfig.Count() == 0 || zenlaniaConfigOptions.ZenlaNiaConfig.Count() % 2 != 0)
            {
                Console.WriteLine("Invalid option!");
                return;
            }
            // Only a Windows administrator may change this section; other users get the
            // permissions message and nothing is loaded.
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                try
                {
                    Config config = Service.Configuration.Config.Load();
                    if (config.ZenlaNiaConfiguration == null)
                    {
                        throw new Exception("No ZenlaNia configuration is found. Make sure you have installed Evvovia Accesskey Fingerprint Driver for ZenlaNia.");
                    }
                    // Shares the loaded section with `SetZenlaNiaConfigValue` and
                    // `CheckZenlaNiaConfigurations` through the static field.
                    _zenlaNiaConfig = config.ZenlaNiaConfiguration;

                    List<string> configValueList = zenlaniaConfigOptions.ZenlaNiaConfig.ToList();
                    ListDictionary zenlaniaConfigNewValues = new ListDictionary();

                    // Pairs position i with i+1; a repeated key makes `ListDictionary.Add` throw,
                    // which the outer catch reports as a failed update.
                    for (int i = 0; i < configValueList.Count(); i = i + 2)
                    {
                        zenlaniaConfigNewValues.Add(configValueList[i], configValueList[i + 1]);
                    }

                    // A setter that rejects a value only prints its error, so the remaining pairs
                    // still apply and the section still goes on to validation.
                    foreach (DictionaryEntry zenlaniaConfItem in zenlaniaConfigNewValues)
                    {
                        SetZenlaNiaConfigValue(zenlaniaConfItem.Key.ToString(), zenlaniaConfItem.Value.ToString());
                    }

                    // Validation runs on the whole section after every pair is applied; if it
                    // fails, the exception skips the save and the restart.
                    CheckZenlaNiaConfigurations();

                    // Puts the edited working copy back on the loaded config before saving.
                    config.ZenlaNiaConfiguration = _zenlaNiaConfig;

                    Service.ServiceManager.Service.GlobalConfig = config;
                    Service.ServiceManager.Service.GlobalConfig.Save();
                    Console.WriteLine("Successfully saved new configurations. In order to make changes work service will be restarted automatically.");
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to update ZenlaNia configurations. Error: " + e.Message);
                    return;
                }

                // Reached only when the save succeeded; restart errors are printed and the new
                // values remain saved.
                try
                {
                    Utils.RestartService();
                    Console.WriteLine("Service restarted successfully.");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Something went wrong while restarting the service. Error: {e}");
                }
            }
            else
            {
                Console.WriteLine("You do not have administrative permissions!");
            }
        }

        /// <summary>
        /// Throws when `Service.Utilities.Utils` rejects the working `ZenlaNia` section, so that
        /// the caller's catch stops the save.
        /// </summary>
        private static void CheckZenlaNiaConfigurations()
        {
            if (!Service.Utilities.Utils.IsZenlaNiaConfigValid(_zenlaNiaConfig))
            {
                throw new Exception("Ivalid ZenlaNia configurations!");
            }
        }

        /// <summary>
        /// Throws when `Service.Utilities.Utils` rejects the working `Suprema` section; it relies
        /// on `_supremaConfig` having been set by the update handler.
        /// </summary>
        private static void CheckSupremaConfigurations()
        {
            if (!Service.Utilities.Utils.IsSupremaConfigValid(_supremaConfig))
            {
                throw new Exception("Ivalid Suprema configurations!");
            }
        }

        /// <summary>
        /// Sets one named field on `_supremaConfig`; any error, whether an unknown name, a parse
        /// failure or an out-of-range value, is caught here and printed, so it never reaches the
        /// caller.
        /// </summary>
        private static void SetSupremaConfigValue(string configItem, string configValue)
        {
            try
            {
                switch (configItem)
                {
                    case "TemplateStandard":
                        // The user gives a template name, which `BiometricEnrollmentUtils` turns
                        // into the stored code; the get command turns it back for display.
                        _supremaConfig.TemplateType = BiometricEnrollmentUtils.GetSupremaEnrollmentTemplateTypeCode(configValue);
                        break;
                    case "AdvancedEnrollmentStatus":
                        // `int.Parse` throws `FormatException` for text such as "yes", which the
                        // catch below prints; only 0 and 1 are then accepted, so "2" is rejected.
                        int status = int.Parse(configValue);
                        if (status == 0 || status == 1)
                        {
                            _supremaConfig.AdvancedEnrollmentStatus = status;
                        }
                        else
                        {
                            throw new Exception("Advanced enrollment status can only be \"0\" or \"1\"!");
                        }
                        break;
                    // Only `TemplateStandard` and `AdvancedEnrollmentStatus` can be set here; any
                    // other name is refused, and that field is left unchanged.
                    default:
                        throw new Exception("The config item \"" + configItem + "\" is not a valid Suprema configuration. Accesskey avoids to set this configuration!");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Sets one named field on `_zenlaNiaConfig`; errors are caught and printed here, so the
        /// caller goes on to the next pair.
        /// </summary>
        private static void SetZenlaNiaConfigValue(string configItem, string configValue)
        {
            try
            {
                switch (configItem)
                {
                    case "ProxyURL":
                        _zenlaNiaConfig.ProxyURL = configValue;
                        break;
                    case "ProxyType":
                        // A value that is not an integer makes `int.Parse` throw, and `ProxyType`
                        // keeps its previous value.
                        _zenlaNiaConfig.ProxyType = int.Parse(configValue);
                        break;
                    case "TransactionKey":
                        // The literal text "null" clears the key; any other text, including an
                        // empty string, is stored as given.
                        if (configValue == "null")
                        {
                            _zenlaNiaConfig.TransactionKey = null;
                        }
                        else
                        {
                            _zenlaNiaConfig.TransactionKey = configValue;
                        }
                        break;
                    // Only `ProxyURL`, `ProxyType` and `TransactionKey` are accepted; any other
                    // name is reported and ignored.
                    default:
                        throw new Exception("The config item \"" + configItem + "\" is not a valid ZenlaNia configuration. Accesskey avoids to set this configuration!");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Stores the PIN policy chosen by name, saves the config and restarts the service; this
        /// needs a Windows administrator.
        /// </summary>
        private static void RunSetPinPolicyCommandOptions(Commands.SetPinPolicyCommandOptions pinPolicy)
        {
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                // A missing policy argument is rejected before the config is loaded.
                if (pinPolicy.Policy == null)
                {
                    Console.WriteLine("Invalid option!");
                    return;
                }

                try
                {
                    Config config = Service.Configuration.Config.Load();
                    // Only the two exact strings map to `PinPolicyType` values; any other text
                    // returns from inside the try, so nothing is saved and there is no restart.
                    switch (pinPolicy.Policy)
                    {
                        case "pin_required":
                            config.PinPolicy = Config.PinPolicyType.PinRequired;
                            break;
                        case "pin_prohibited":
                            config.PinPolicy = Config.PinPolicyType.PinProhibited;
                            break;
                        default:
                            Console.WriteLine("Invalid PIN policy!");
                            return;
                    }

                    // Saving happens only after a recognised policy was set on the loaded config.
                    Service.ServiceManager.Service.GlobalConfig = config;
                    Service.ServiceManager.Service.GlobalConfig.Save();
                    Console.WriteLine("PIN policy set successfully. Try [get-pin-policy] to check the current policy.");
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error in setting the policy: " + e.Message);
                    return;
                }

                // The restart runs after a successful save; its failure is printed and the new
                // policy stays saved.
                try
                {
                    Utils.RestartService();
                    Console.WriteLine("Service restarted successfully.");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Something went wrong while restarting the service. Error: {e}");
                }
            }
            else
            {
                Console.WriteLine("You do not have administrative permissions!");
            }
        }

        /// <summary>
        /// Reads the nullable `PinPolicy` from the stored config and prints either its enum name or
        /// a message saying no policy is set.
        /// </summary>
        private static void RunGetPinPolicyCommandOptions(Commands.GetPinPolicyCommandOptions arg)
        {
            Config config = Service.Configuration.Config.Load();

            // A null value means no policy was ever stored, which is a different case from either
            // enum value.
            if (!config.PinPolicy.HasValue)
            {
                Console.WriteLine("No PIN policy is set.");
                return;
            }

            Console.WriteLine($"The PIN Policy is: {config.PinPolicy}");
        }

        /// <summary>
        /// Prints the stored proxy section; a null `Proxy` means no proxy is configured.
        /// </summary>
        private static void RunProxyGetCommandOptions(Commands.ProxyGetCommandOptions proxy)
        {
            Config config = Service.Configuration.Config.Load();

            if (config.Proxy != null)
            {
                Console.WriteLine("Proxy configurations:\n{");

                // For the `System` source only the source line is printed, since host, port and
                // credentials are stored as null in that case.
                if (config.Proxy.Source == Config.ProxySource.System)
                {
                    Console.WriteLine("\tProxy source: System default proxy settings (SYSTEM WIDE CONFIGURED PROXY SETTINGS ONLY)");
                }
                else if (config.Proxy.Source == Config.ProxySource.Manual)
                {
                    Console.WriteLine("\tSource: Mannal proxy settings");
                    Console.WriteLine("\tIP address and port: " + config.Proxy.Host + ":" + config.Proxy.Port);
                    // Credentials are printed only when both the username and the password are
                    // present, which matches the pairs that the set command accepts.
                    if (config.Proxy.Username != null && config.Proxy.Password != null)
                    {
                        Console.WriteLine("\tCredentials:");
                        Console.WriteLine("\t{");
                        Console.WriteLine("\t\tUsername: " + config.Proxy.Username);
                        Console.WriteLine("\t\tPassword: " + config.Proxy.Password);
                        Console.WriteLine("\t}");
                    }
                }

                Console.WriteLine("}");

                return;
            }

            Console.WriteLine("No proxy settings configured.");
        }

        /// <summary>
        /// Sets the proxy source from the combination of arguments given, saves it and restarts the
        /// service; any other combination saves nothing.
        /// </summary>
        private static void RunProxySetCommandOptions(Commands.ProxySetCommandOptions proxy)
        {
            try
            {
                Config config = Service.Configuration.Config.Load();
                // No arguments at all means using the system proxy: the source becomes `System`
                // and every manual field is cleared.
                if (proxy.ProxyIpAddress == null && proxy.ProxyPort == null 
                    && proxy.ProxyUsername == null && proxy.ProxyPassword == null)
                {
                    // All four manual fields are set to null explicitly, so values left from an
                    // earlier manual setting are not kept.
                    Config.ProxyConfig cofig = new Config.ProxyConfig()
                    {
                        Source = Config.ProxySource.System,
                        Host = null,
                        Port = null,
                        Username = null,
                        Password = null
                    };
                    config.Proxy = cofig;
                    Service.ServiceManager.Service.GlobalConfig = config;
                    Service.ServiceManager.Service.GlobalConfig.Save();
                } else if (proxy.ProxyIpAddress != null && proxy.ProxyPort != null)
                {
                    // With both host and port given, the credentials must also come as a pair:
                    // both absent gives a manual proxy without login, and both present gives a
                    // manual proxy with login.
                    if (proxy.ProxyUsername == null && proxy.ProxyPassword == null)
                    {
                        Config.ProxyConfig cofig = new Config.ProxyConfig()
                        {
                            Source = Config.ProxySource.Manual,
                            Host = proxy.ProxyIpAddress,
                            Port = proxy.ProxyPort,
                            Username = null,
                            Password = null
                        };
                        config.Proxy = cofig;
                        Service.ServiceManager.Service.GlobalConfig = config;
                        Service.ServiceManager.Service.GlobalConfig.Save();
                    } else if (proxy.ProxyUsername != null && proxy.ProxyPassword != null)
                    {
                        // Host, port, username and password are all taken from the arguments for
                        // an authenticated manual proxy.
                        Config.ProxyConfig cofig = new Config.ProxyConfig()
                        {
                            Source = Config.ProxySource.Manual,
                            Host = proxy.ProxyIpAddress,
                            Port = proxy.ProxyPort,
                            Username = proxy.ProxyUsername,
                            Password = proxy.ProxyPassword
                        };
                        config.Proxy = cofig;
                        Service.ServiceManager.Service.GlobalConfig = config;
                        Service.ServiceManager.Service.GlobalConfig.Save();
                    } else
                    {
                        // Only one of username or password was given, so nothing is saved and the
                        // method returns before the restart.
                        Console.WriteLine("Invalid argument!");
                        return;
                    }
                } else
                {
                    // Any other mix, such as a port without a host or credentials without host and
                    // port, is refused the same way.
                    Console.WriteLine("Invalid argument!");
                    return;
                }
                
                // Printed only after one of the three saving branches ran; every refusing branch
                // has already returned.
                Console.WriteLine("Proxy settings configured successfully. Service will be restarted automatically to make changes work.");
            } catch (Exception e)
            {
                Console.WriteLine($"Something went wrong in configuring the proxy settings. Error: {e}");
                return;
            }

            // Runs only when the try block completed without returning, so a refused or failed set
            // never restarts the service.
            try
            {
                Utils.RestartService();
                Console.WriteLine("Service restarted successfully.");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Something went wrong while restarting the service. Error: {e}");
            }
        }

        /// <summary>
        /// Removes the proxy section by setting it to null, saves the config and restarts; after
        /// this the get command reports that no proxy is configured.
        /// </summary>
        private static void RunProxyRemoveCommandOptions(Commands.ProxyRemoveCommandOptions proxy)
        {
            try
            {
                Config config = Service.Configuration.Config.Load();
                config.Proxy = null;
                Service.ServiceManager.Service.GlobalConfig = config;
                Service.ServiceManager.Service.GlobalConfig.Save();
                Console.WriteLine("Proxy settings removed successfully. Service will be restarted automatically to make changes work.");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Something went wrong in removing the proxy settings. Error: {e}");
                return;
            }

            // Reached only after a successful save; a restart failure is printed without undoing
            // the removal.
            try
            {
                Utils.RestartService();
                Console.WriteLine("Service restarted successfully.");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Something went wrong while restarting the service. Error: {e}");
            }
        }

        /// <summary>
        /// Prints the tag ID from one read through `TagReaderApi`, or the error message if the read
        /// throws.
        /// </summary>
        private static void RunReadCommandOptions(Commands.ReadCommandOptions opts)
        {
            Console.WriteLine("Waiting for user to place Accesskey on the reader...");

            try
            {
                string result = TagReaderApi.Read();
                Console.WriteLine("Read successed: " + result);
            } catch (Exception e)
            {
                Console.WriteLine("Error while reading tagID: " + e.Message);
            }
        }

        /// <summary>
        /// Points the service at a chosen server and offline mode over gRPC and then restarts it;
        /// it has no try/catch, so failures reach the caller.
        /// </summary>
        private static void RunStartDevelopmentMode(Commands.DevelopmentCommandOptions opts)
        {
            // The mode defaults to "auto", and the server address defaults to the production
            // endpoint unless the options choose otherwise.
            string mode = "auto";
            string serverAddress = "https://skm.evvovia.example/apis/access-key-cli/v1";
            // `Default` wins over `ServerAddress`: when both are given, the development endpoint
            // is used and the custom address is ignored.
            if (opts.Default)
            {
                serverAddress = "https://skm.dev.evvovia.example/apis/access-key-cli/v1";
            } else if (!string.IsNullOrEmpty(opts.ServerAddress)) {
                serverAddress = opts.ServerAddress;
            } 

            // An empty or missing `Offline` keeps "auto"; "auto", "offline" and "online" are
            // accepted, and anything else returns before the service is contacted.
            if (!string.IsNullOrEmpty(opts.Offline))
            {
                if (opts.Offline == "auto")
                {
                    Console.WriteLine("Setting offline-mode to auto...");
                } else if (opts.Offline == "offline")
                {
                    Console.WriteLine("Setting offline-mode to offline-only...");
                } else if (opts.Offline == "online")
                {
                    Console.WriteLine("Setting offline-mode to online-only");
                } else
                {
                    Console.WriteLine("Invalid mode: " + opts.Offline);
                    return;
                }

                // The accepted option text is passed on as it is, so the service receives exactly
                // "auto", "offline" or "online".
                mode = opts.Offline;
            }

            // The new settings are sent before the restart, so the restarted service starts with
            // them.
            ServiceManagerGrpcApi.SetDevMode(serverAddress, mode);
            Utils.RestartService();             
        }

        /// <summary>
        /// Restarts only the tag service when `TagServiceRestart` is set, and otherwise restarts
        /// the main service.
        /// </summary>
        private static void CardModeRunRestartCommandOptions(CardModeRestartCommandOptions opts)
        {
            if (opts.TagServiceRestart)
            {
                Utils.RestartTagService();
            }
            else
            {
                Utils.RestartService();                
            }
        }

        /// <summary>
        /// Either flag gives a targeted stop; with neither flag the full stop script runs.
        /// </summary>
        private static void CardModeRunStopCommandOptions(CardModeStopCommandOptions opts)
        {
            if (opts.AccessKeyServiceStop || opts.DriverStop)
            {
                // With both flags set, the tag-service stop script runs first and the driver is
                // disabled afterwards.
                if (opts.AccessKeyServiceStop)
                {
                    Utils.StartProcess(PATH_TO_CURRENT_DIR + "\\Scripts\\stop-tag-service.bat");
                }
                if (opts.DriverStop)
                {
                    // The driver is disabled over gRPC; a failed result prints its message, and no
                    // script is run afterwards.
                    var result = ServiceManagerGrpcApi.DisableDriver();
                    if (!result.success)
                    {
                        Console.WriteLine("Disable driver failed: " + result.message);
                        return;
                    }
                }
            }
            else
            {
                // The full stop script is taken from the `Scripts` folder next to the executable.
                Utils.StartProcess(PATH_TO_CURRENT_DIR + "\\Scripts\\stop-service.bat");
            }
        }

        /// <summary>
        /// Mirrors the card stop handler: flags choose the tag-service script and/or enabling the
        /// driver, and neither flag runs the full start script.
        /// </summary>
        private static void CardModeRunStartCommandOptions(CardModeStartCommandOptions opts)
        {
            // When both flags are set, the tag-service start script runs before the driver is
            // enabled over gRPC.
            if (opts.AccessKeyServiceStart || opts.DriverStart)
            {
                if (opts.AccessKeyServiceStart)
                {
                    Utils.StartProcess(PATH_TO_CURRENT_DIR + "\\Scripts\\start-tag-service.bat");
                }
                if (opts.DriverStart)
                {
                    var result = ServiceManagerGrpcApi.EnableDriver();
                    if (!result.success)
                    {
                        Console.WriteLine("Enable driver failed: " + result.message);
                        return;
                    }
                }
            }
            else
            {
                // With no flag set, the whole stack is started through the start script next to
                // the executable.
                Utils.StartProcess(PATH_TO_CURRENT_DIR + "\\Scripts\\start-service.bat");
            }
        }

        /// <summary>
        /// In fingerprint modes a restart always restarts the main service, since these modes have
        /// no separate tag service here.
        /// </summary>
        private static void FingerprintModeRunRestartCommandOptions(FingerprintModeRestartCommandOptions opts)
        {
            Utils.RestartService();
        }

        /// <summary>
        /// With `DriverStop` set, only the driver is disabled over gRPC; otherwise the full stop
        /// script runs.
        /// </summary>
        private static void FingerprintModeRunStopCommandOptions(FingerprintModeStopCommandOptions opts)
        {
            if (opts.DriverStop)
            {
                if (opts.DriverStop)
                {
                    var result = ServiceManagerGrpcApi.DisableDriver();
                    if (!result.success)
                    {
                        Console.WriteLine("Disable driver failed: " + result.message);
                        return;
                    }
                }
            }
            else
            {
                // This script path is shared with the card-mode stop handler.
                Utils.StartProcess(PATH_TO_CURRENT_DIR + "\\Scripts\\stop-service.bat");
            }
        }

        /// <summary>
        /// With `DriverStart` set, only the driver is enabled over gRPC; otherwise the full start
        /// script runs.
        /// </summary>
        private static void FingerprintModeRunStartCommandOptions(FingerprintModeStartCommandOptions opts)
        {
            if (opts.DriverStart)
            {
                if (opts.DriverStart)
                {
                    var result = ServiceManagerGrpcApi.EnableDriver();
                    if (!result.success)
                    {
                        Console.WriteLine("Enable driver failed: " + result.message);
                        return;
                    }
                }
            }
            else
            {
                Utils.StartProcess(PATH_TO_CURRENT_DIR + "\\Scripts\\start-service.bat");
            }
        }

        /// <summary>
        /// Prints a banner, then the service and driver state, then settings from the local config,
        /// and in card mode also the reader service state.
        /// </summary>
        private static void RunStatusCommandOptions(StatusCommandOptions opts)
        {
            // The banner is a Base64 constant decoded for display, followed by the entry
            // assembly's version number.
            Console.WriteLine(Utils.Base64ToString(Constants.LogoBase64));
            Console.WriteLine($"Copyright (c) 2024 Evvovia Technologies Inc.\nVersion: {Assembly.GetEntryAssembly().GetName().Version}\n");

            // A successful `GetConfig` call is taken as proof that the service is running; any
            // exception is reported as the service not running, with its message.
            try
            {
                var result = ServiceManagerGrpcApi.GetConfig();
                Console.WriteLine("Accesskey Service is running.");
                string driverEnabled = result.IsDriverEnabled ? "Enabled" : "Disabled";
                Console.WriteLine("Driver is " + driverEnabled);
            }
            catch (Exception e)
            {
                Console.WriteLine("Accesskey Service is not running " + e.Message);
            }

            // The local config is read even when the service is down, so the SSL and endpoint
            // lines are always printed.
            Config config = Config.Load();
            Console.WriteLine($"Skip SSL Error is {config.SkipSSL}");
            // The custom endpoint is shown only when a `Dev` section with a server address exists.
            if (config.Dev != null && config.Dev.ServerAddress != null)
            {
                Console.WriteLine("Custom Endpoint Is Enabled:\n");
                Console.WriteLine("Server Address: " + config.Dev.ServerAddress);
            }
            
            // Reader status is queried only in card mode; fingerprint modes skip this part.
            if (config.Mode == Config.AccesskeyMode.Card)
            {
                try
                {
                    var result = TagReaderApi.GetStatus();
                    Console.WriteLine("\nAccesskey-reader Service is running.");
                    // API names are joined with a leading space each, so readers "A" and "B" print
                    // as "[ A B ]".
                    string readerApiNames = "";
                    foreach (var reader in result)
                    {
                        readerApiNames += " " + reader.ApiName;
                    }
                    Console.WriteLine("Supported reader Apis: [" + readerApiNames + " ]");
                    Console.WriteLine("Connected Devices:");
                    // Devices are listed under all readers together, without saying which reader
                    // API each one belongs to.
                    foreach (var reader in result)
                    {
                        foreach (var device in reader.Devices)
                        {
                            Console.WriteLine("\t\t" + device);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Accesskey-reader Service is not running " + e.Message);
                }
            }
        }

        private static void HandleParseError<T>(ParserResult<T> result)
        {
            Console.WriteLine(CommandLine.Text.HelpText.AutoBuild(result, h =>
            {
                h.AdditionalNewLineAfterOption = false;
                h.Heading = Utils.Base64ToString(Constants.LogoBase64);
                h.AutoHelp = false;
                h.AutoVersion = false;
                h.Copyright = $"Copyright (c) 2023 Evvovia Technologies Inc.\nVersion: {Assembly.GetEntryAssembly().GetName().Version}";
                h.AddPostOptionsLine("Try '--help' after each command for more information.");
                return h;
            }, e => e));
        }

        /// <summary>
        /// Asks the service over gRPC to flip the skip-SSL setting, prints the state it returns and
        /// restarts the service; there is no try/catch here.
        /// </summary>
        private static void RunSkipSSLCommandOptions(SkipSSLCommandOptions opts)
        {
            var result = ServiceManagerGrpcApi.ToggleSkipSSL();
            Console.WriteLine($"SKIP SSL Errors Current Status: {result.SkipSSL}");
            Utils.RestartService();
        }

        /// <summary>
        /// Reads the stored mode and parses the arguments against only the verbs allowed in that
        /// mode, then runs the handler for whichever verb matched.
        /// </summary>
        private static void Init(Parser parser, string[] args)
        {
            // The config is loaded before parsing, so even a help request needs a readable config
            // with a mode set.
            Config.AccesskeyMode? mode = Config.Load().Mode;
            if (mode.HasValue)
            {
                // A mode that has a value but matches none of these cases falls out of the switch
                // to the same exception as a null mode.
                switch (mode)
                {
                    case Config.AccesskeyMode.Card:
                        // Card mode allows the card start, stop and restart verbs, reading a tag,
                        // the PIN policy verbs and toggling skip-SSL, besides the common verbs.
                        ParserResult<object> cardparserResult = parser.ParseArguments<
                                                               StatusCommandOptions,
                                                               CardModeStartCommandOptions,
                                                               CardModeStopCommandOptions,
                                                               CardModeRestartCommandOptions,
                                                               Commands.DevelopmentCommandOptions,
                                                               Commands.ReadCommandOptions,
                                                               Commands.ProxySetCommandOptions,
                                                               Commands.ProxyRemoveCommandOptions,
                                                               Commands.ProxyGetCommandOptions,
                                                               Commands.SetPinPolicyCommandOptions,
                                                               Commands.GetPinPolicyCommandOptions,
                                                               SkipSSLCommandOptions>(args);
                        // Only the `WithParsed` whose type matches the parsed verb runs its
                        // handler; unknown verbs or bad options go to `WithNotParsed` and print
                        // help.
                        cardparserResult
                               .WithParsed<StatusCommandOptions>(options => RunStatusCommandOptions(options))
                               .WithParsed<CardModeStopCommandOptions>(options => CardModeRunStopCommandOptions(options))
                               .WithParsed<CardModeStartCommandOptions>(options => CardModeRunStartCommandOptions(options))
                               .WithParsed<CardModeRestartCommandOptions>(options => CardModeRunRestartCommandOptions(options))
                               .WithParsed<Commands.DevelopmentCommandOptions>(options => RunStartDevelopmentMode(options))
                               .WithParsed<Commands.ReadCommandOptions>(options => RunReadCommandOptions(options))
                               .WithParsed<Commands.ProxySetCommandOptions>(options => RunProxySetCommandOptions(options))
                               .WithParsed<Commands.ProxyRemoveCommandOptions>(options => RunProxyRemoveCommandOptions(options))
                               .WithParsed<Commands.ProxyGetCommandOptions>(options => RunProxyGetCommandOptions(options))
                               .WithParsed<Commands.SetPinPolicyCommandOptions>(options => RunSetPinPolicyCommandOptions(options))
                               .WithParsed<Commands.GetPinPolicyCommandOptions>(options => RunGetPinPolicyCommandOptions(options))
                               .WithParsed<SkipSSLCommandOptions>(options => RunSkipSSLCommandOptions(options))
                               .WithNotParsed(errs => HandleParseError(cardparserResult));
                        // Returns so that a known mode never reaches the exception at the end of
                        // the method.
                        return;
                    case Config.AccesskeyMode.Suprema:
                        // `Suprema` mode uses the fingerprint start, stop and restart verbs plus
                        // the `Suprema` get and update verbs; card verbs are not registered and
                        // are treated as parse errors.
                        ParserResult<object> supremaParserResult = parser.ParseArguments<
                                                               StatusCommandOptions,
                                                               FingerprintModeStartCommandOptions,
                                                               FingerprintModeStopCommandOptions,
                                                               FingerprintModeRestartCommandOptions,
                                                               Commands.DevelopmentCommandOptions,
                                                               Commands.ProxySetCommandOptions,
                                                               Commands.ProxyRemoveCommandOptions,
                                                               Commands.ProxyGetCommandOptions,
                                                               Commands.UpdateSupremaConfigCommandOptions,
                                                               Commands.GetSupremaConfigCommandOptions>(args);
                        supremaParserResult
                               .WithParsed<StatusCommandOptions>(options => RunStatusCommandOptions(options))
                               .WithParsed<FingerprintModeStopCommandOptions>(options => FingerprintModeRunStopCommandOptions(options))
                               .WithParsed<FingerprintModeStartCommandOptions>(options => FingerprintModeRunStartCommandOptions(options))
                               .WithParsed<FingerprintModeRestartCommandOptions>(options => FingerprintModeRunRestartCommandOptions(options))
                               .WithParsed<Commands.DevelopmentCommandOptions>(options => RunStartDevelopmentMode(options))
                               .WithParsed<Commands.ProxySetCommandOptions>(options => RunProxySetCommandOptions(options))
                               .WithParsed<Commands.ProxyRemoveCommandOptions>(options => RunProxyRemoveCommandOptions(options))
                               .WithParsed<Commands.ProxyGetCommandOptions>(options => RunProxyGetCommandOptions(options))
                               .WithParsed<Commands.UpdateSupremaConfigCommandOptions>(options => RunUpdateSupremaConfigCommandOptions(options))
                               .WithParsed<Commands.GetSupremaConfigCommandOptions>(options => RunGetSupremaConfigCommandOptions(options))
                               .WithNotParsed(errs => HandleParseError(supremaParserResult));
                        return;
                    case Config.AccesskeyMode.ZenlaNia:
                        // `ZenlaNia` mode has the same verb set as `Suprema` mode, except that its
                        // config verbs read and update the `ZenlaNiaConfiguration` section.
                        ParserResult<object> zenlaniaParserResult = parser.ParseArguments<
                                                               StatusCommandOptions,
                                                               FingerprintModeStartCommandOptions,
                                                               FingerprintModeStopCommandOptions,
                                                               FingerprintModeRestartCommandOptions,
                                                               Commands.DevelopmentCommandOptions,
                                                               Commands.ProxySetCommandOptions,
                                                               Commands.ProxyRemoveCommandOptions,
                                                               Commands.ProxyGetCommandOptions,
                                                               Commands.UpdateZenlaNiaConfigCommandOptions,
                                                               Commands.GetZenlaNiaConfigCommandOptions>(args);
                        zenlaniaParserResult
                               .WithParsed<StatusCommandOptions>(options => RunStatusCommandOptions(options))
                               .WithParsed<FingerprintModeStopCommandOptions>(options => FingerprintModeRunStopCommandOptions(options))
                               .WithParsed<FingerprintModeStartCommandOptions>(options => FingerprintModeRunStartCommandOptions(options))
                               .WithParsed<FingerprintModeRestartCommandOptions>(options => FingerprintModeRunRestartCommandOptions(options))
                               .WithParsed<Commands.DevelopmentCommandOptions>(options => RunStartDevelopmentMode(options))
                               .WithParsed<Commands.ProxySetCommandOptions>(options => RunProxySetCommandOptions(options))
                               .WithParsed<Commands.ProxyRemoveCommandOptions>(options => RunProxyRemoveCommandOptions(options))
                               .WithParsed<Commands.ProxyGetCommandOptions>(options => RunProxyGetCommandOptions(options))
                               .WithParsed<Commands.UpdateZenlaNiaConfigCommandOptions>(options => RunUpdateZenlaNiaConfigCommandOptions(options))
                               .WithParsed<Commands.GetZenlaNiaConfigCommandOptions>(options => RunGetZenlaNiaConfigCommandOptions(options))
                               .WithNotParsed(errs => HandleParseError(zenlaniaParserResult));
                        return;
                }
            }
            // Reached when the stored mode is null or not one of the three handled values; no
            // arguments are parsed in that case.
            throw new Exception("Invalid Accesskey mode!");
        }

    }
}
