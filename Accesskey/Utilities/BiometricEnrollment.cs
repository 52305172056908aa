/*
 * Runs a biometric enrollment session against the access-key server for one of two vendors, keyed
 * by the challenge taken from the deep link. The constructor parses the challenge, loads
 * configuration, builds the server client and, for Suprema only, the Suprema client. Enroll then
 * acknowledges the session start and branches by vendor. FinalizeEnrollment and AbortEnrollment
 * both send the stored challenge. Failures ask the user whether to retry, and retries are
 * recursive calls; declining always cancels the server session and then throws.
 */
using Accesskey.Gui.SupremaBiometricEnrollmentGui;
using ZenlaNia;
using Service.Configuration;
using ServerApi.AccessKey;
using Suprema;
using System;
using System.Windows;
using Utils = Service.Utilities.Utils;

namespace Accesskey.Utilities
{
    public partial class BiometricEnrollment
    {
        public enum BiometricThirdParty
        {
            ZenlaNia = 1,
            Suprema = 2
        }

        /// <summary>
        /// Five minutes in milliseconds (5 × 60 × 1000 = 300000), used for both the identify scan
        /// and the enrollment scan.
        /// </summary>
        public readonly int EnrollmentTimeout = 5 * 60 * 1000;

        private Config _accesskeyConfig;
        /// <summary>
        /// Assigned only in the constructor, so every server call and the ZenlaNia enrollment in
        /// one object use the same challenge.
        /// </summary>
        private string _challenge;
        private BiometricThirdParty _thirdParty;


        private ZenlaNiaApi _zenlaNiaApi;
        private SupremaApi _supremaApi;
        private AccessKeyApi _api;
        
        public BiometricEnrollment(string parameters, BiometricThirdParty thirdParty)
        {
            // Throws before any other field is set if the argument lacks the deep-link prefix, so
            // an invalid link never reaches the server.
            _challenge = BiometricEnrollmentUtils.GetEnrollmentChallenge(parameters);
            _thirdParty = thirdParty;
            _accesskeyConfig = Config.Load();
            // Without a Dev section the built-in server address is used; otherwise the Dev address
            // replaces it. The token, proxy and SSL setting come from the same config in both
            // cases.
            if(_accesskeyConfig.Dev == null)
                _api = new AccessKeyApi("https://accesskey-server.example/apis/access-key-cli/v1", _accesskeyConfig.Token, Service.Utilities.Utils.GetProxy(), _accesskeyConfig.SkipSSL);
            else
                _api = new AccessKeyApi(_accesskeyConfig.Dev.ServerAddress, _accesskeyConfig.Token, Service.Utilities.Utils.GetProxy(), _accesskeyConfig.SkipSSL);
            // Only Suprema is prepared here; the ZenlaNia service is created later, inside
            // ZenlaNiaEnroll.
            if (thirdParty == BiometricThirdParty.Suprema)
                InitializeSuprema();
        }
        
        public SupremaApi SupremaApi { get{ return _supremaApi; } }
        /// <summary>
        /// True only when the configured status is exactly 1; any other value means disabled.
        /// </summary>
        public bool IsSupremaAdvancedEnrollmentEnabled { get { if (_accesskeyConfig.SupremaConfiguration.AdvancedEnrollmentStatus == 1) return true; return false; } }

        public void Enroll()
        {
            // The server must acknowledge the start before any vendor work begins; each Yes
            // repeats the acknowledgement.
            if (InitializeEnrollmentSession())
            {
                if (_thirdParty == BiometricThirdParty.Suprema)
                    SupremaEnroll();
                else
                    ZenlaNiaEnroll();
            }
            else
            {
                MessageBoxResult result = MessageBox.Show("Failed to initialize the enrollment session.\nWould you like to try again?",
                                                    "DaldaBex Accesskey", MessageBoxButton.YesNo, MessageBoxImage.Error);
                if (result == MessageBoxResult.Yes)
                    Enroll();
                else
                {
                    AbortEnrollment();
                    throw new Exception("Failed to initialize the enrollment session!");
                }
            }
        }

        public bool FinalizeEnrollment(string[] data)
        {
            Logger.Log.Info("Finalizing the enrollment...");
            // The challenge travels with the payload so the server can match the result to the
            // session acknowledged earlier. The boolean comes straight from the server client, and
            // the ZenlaNia callers loop on it.
            return _api.SendBiometricEnrollmentResult(_challenge, data);
        }

        public bool AbortEnrollment()
        {
            Logger.Log.Info("Aborting the enrollment session...");
            return _api.SendBiometricEnrollmentCancel(_challenge);
        }

        public bool InitializeEnrollmentSession()
        {
            Logger.Log.Info("Initializing the enrollment session...");
            // Sends the vendor as its enum value, 1 for ZenlaNia and 2 for Suprema.
            if (_api.SendBiometricEnrollmentStartAcknowledge(_challenge, (int)_thirdParty))
                return true;
            return false;
        }

        private void InitializeSuprema()
        {
            Logger.Log.Info("Initializing Suprema service...");
            // The template type comes straight from the Suprema configuration section, so that
            // section must be present on this path.
            _supremaApi = new SupremaApi(_accesskeyConfig.SupremaConfiguration.TemplateType);
        }

        private void InitializeZenlaNia()
        {
            Logger.Log.Info("Initializing ZenlaNia service...");
            // Any exception thrown while building the client is caught. Without a ZenlaNia section
            // the client gets only the environment; otherwise it also gets the proxy URL, the
            // transaction key and the proxy type, cast to the library's enum.
            try
            {
                // Setting the DaldaBex working environment to On Premise
                if (_accesskeyConfig.ZenlaNiaConfiguration == null)
                    _zenlaNiaApi = new ZenlaNiaApi(ZenlaNiaApi.DaldaBexWorkingEnvironment.Enrollment);
                else
                    _zenlaNiaApi = new ZenlaNiaApi(ZenlaNiaApi.DaldaBexWorkingEnvironment.Enrollment, 
                                    new ZenlaNia.Configuration.Config(_accesskeyConfig.ZenlaNiaConfiguration.ProxyURL, 
                                                                    _accesskeyConfig.ZenlaNiaConfiguration.TransactionKey, 
                                                                    (ZenlaNia.Configuration.Config.ProxyTypeEnum)_accesskeyConfig.ZenlaNiaConfiguration.ProxyType));
            }
            catch (Exception)
            {
                MessageBoxResult result = MessageBox.Show("Failed to initialize the ZenlaNia service.\nWould you like to try again?",
                                                    "DaldaBex Accesskey", MessageBoxButton.YesNo, MessageBoxImage.Error);
                // Yes rebuilds the client through a nested call, which runs its own half-second
                // pause. The outer call pauses again after it returns, so one failure followed by
                // a success waits 2 × 500 = 1000 ms.
                if (result == MessageBoxResult.Yes)
                    InitializeZenlaNia();
                else
                {
                    AbortEnrollment();
                    throw new Exception("Failed to initialize the ZenlaNia service!");
                }
            }
            System.Threading.Thread.Sleep(500);
        }

        /// <summary>
        /// Returns true when the user already exists in ZenlaNia and was finalized with that ID,
        /// false when the user cancelled the identify scan so a new enrollment follows; other
        /// outcomes prompt a retry or throw.
        /// </summary>
        private bool ZenlaNiaPreEnroll(int timeout)
        {
            Logger.Log.Info("Pre-enrollment is required. Checking for existence of the user in ZenlaNia database...");
            // Blocks until the scan returns or the timeout passes; only Success and PersonNotFound
            // count as definite answers.
            ZenlaNiaIdentificationResponse identifyStatus = _zenlaNiaApi.Identify(timeout);
            if (identifyStatus.StatusCode == ZenlaNiaStatusCode.Success)
            {
                // The finalize payload is the existing ZenlaNia ID, not the challenge as in a new
                // enrollment.
                string[] finalizeArgumets = new string[] { identifyStatus.ZenlaNiaID };
                // Loops while finalizing fails and the user answers Yes. No cancels the session
                // and throws, and the existing ZenlaNia user is not deleted.
                do
                {
                    if (FinalizeEnrollment(finalizeArgumets))
                    {
                        Logger.Log.Info("ZenlaNia enrollment was successfully done");
                        MessageBox.Show(string.Format("You are successfully enrolled as: \"{0}\".\nClick OK to go back to Panel.", finalizeArgumets[0]),
                                        "DaldaBex Accesskey", MessageBoxButton.OK, MessageBoxImage.Information);
                        return true;
                    }
                } 
                while (MessageBox.Show("Could not finalize the enrollment.\nWould you like to try again?",
                                        "DaldaBex Accesskey", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes);
                AbortEnrollment();
                throw new Exception("Could not finalize the enrollment!");
            }
            else if(identifyStatus.StatusCode == ZenlaNiaStatusCode.PersonNotFound)
            {
                // Hands control back to ZenlaNiaEnroll, which then runs a new enrollment under the
                // challenge.
                return false;
            }
            else
            {
                MessageBoxResult result = MessageBox.Show("Pre-enrollment failed.\nWould you like to try again?",
                                                    "DaldaBex Accesskey", MessageBoxButton.YesNo, MessageBoxImage.Error);
                if (result == MessageBoxResult.Yes)
                    return ZenlaNiaPreEnroll(timeout);
                else
                {
                    AbortEnrollment();
                    throw new Exception("Pre-enrollment failed!");
                }
            }
        }

        private void ZenlaNiaEnroll()
        {
            // The client is rebuilt on every call, including each retry from the failure prompt
            // below, so a retry also repeats the identify step.
            InitializeZenlaNia();
            // True means an existing user was already finalized, so nothing is left to enroll.
            if (ZenlaNiaPreEnroll(EnrollmentTimeout))
                return;

            Logger.Log.Info("Enrolling...");
            // The challenge is used as the ZenlaNia user key, which is why cleanup deletes by the
            // challenge.
            ZenlaNiaStatusCode enrollStatus = _zenlaNiaApi.Enroll(_challenge, EnrollmentTimeout, string.Empty, ZenlaNiaApi.AliasOptions.CheckAliasEnrollAlways);
            // Any other status skips to the retry prompt below without touching the ZenlaNia
            // database.
            if (enrollStatus == ZenlaNiaStatusCode.Success)
            {
                string[] finalizeArgumets = new string[] { _challenge };
                do
                {
                    if (FinalizeEnrollment(finalizeArgumets))
                    {
                        Logger.Log.Info("ZenlaNia enrollment was successfully done");
                        MessageBox.Show("You are successfully enrolled.\nClick OK to go back to Panel.",
                                        "DaldaBex Accesskey", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }
                while (MessageBox.Show("Could not finalize the enrollment.\nWould you like to try again?",
                                        "DaldaBex Accesskey", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes);
                // Once the server session is cancelled, the new ZenlaNia record is removed so a
                // later attempt does not find a stale user.
                AbortEnrollment();
                // The delete waits up to 10000 ms. Whatever its result, the method still throws
                // below; if the record remains, a warning is shown and logged first.
                if (_zenlaNiaApi.DeleteUser(_challenge, 10000) != ZenlaNiaStatusCode.Success)
                {
                    MessageBox.Show("The user was enrolled in ZenlaNia database but could not be deleted.\nMake sure you remove it mannually or do the next attempt with Pre-enrollment!", 
                                        "DaldaBex Accesskey", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Logger.Log.Warn("The user was enrolled in ZenlaNia database but could not be deleted!");
                }
                throw new Exception("Could not fianlize the enrollment!\nIt can be due to the network connection, the enrollment session timeout, or challenge mismatch.");

            }
            MessageBoxResult result = MessageBox.Show("Enrollment failed.\nWould you like to try again?",
                                                    "DaldaBex Accesskey", MessageBoxButton.YesNo, MessageBoxImage.Error);
            if (result == MessageBoxResult.Yes)
                ZenlaNiaEnroll();
            else
            {
                AbortEnrollment();
                throw new Exception("Enrollment failed!");
            }
        }
    }
}
