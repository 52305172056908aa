/*
 * Implements a FIDO authenticator that learns who is present from an external reader: a card tag,
 * an identify call or a fingerprint template. It answers CTAP commands either by forwarding them
 * to a remote REST API or locally from credentials stored for offline use. The constructor
 * normalises and saves the configuration, picks the advertised getInfo and wires the API's
 * response event. Each command returns a keep-alive at once, while a background task caches the
 * key id, picks a route, and either posts the request or sets _offlineResponse for GetResponse to
 * return. Server replies can also pull an offline credential into the local database.
 */
using System;
using System.Linq;
using Logger;
using PeterO.Cbor;
using Service.Configuration;
using System.Security.Cryptography;

using DB.Model;
using Service.ServiceProvider;
using GrpcClients;
using Service.ServiceManager;
using WebSocketSharp;



using ServerApi.AccessKey;

namespace Service.SecurityKeys
{
    public class AccessKeySecurityKey : FidoSecurityKey
    {
        /// <summary>
        /// Cached id of the presented key. Null means the next command must read the reader again.
        /// The command task sets it; the timer, ClearCachedSecurityKeyId and cancel clear it.
        /// </summary>
        private string _securityKeyId = null;
        private AccessKeyApi _api = null;
        private ZenlaNia.ZenlaNiaApi _zenlaNiaApi = null;
        private Suprema.SupremaApi _supremaApi = null;
        private CredentialsSyncProvider _syncProvider = null;
        private AccesskeyOfflineLogSyncProvider _offlineLogSyncProvider = null;
        /// <summary>
        /// Latest server reply for the current TaskID. OnResponse drops replies for other TaskIDs.
        /// GetResponse consumes this value and resets it to null so it is returned only once.
        /// </summary>
        private RestApiResponse? _response = null;
        /// <summary>
        /// Created only when a server public key is configured. Its shared secret decrypts the
        /// private key of first-time offline credentials.
        /// </summary>
        private Encryption.ECDsaCrypto eCDsaCrypto = null;
        /// <summary>
        /// TaskIDs of the most recent getRetries, authentication, registration and clientPin
        /// commands. GetResponse compares the current TaskID against them to decide how long the
        /// cached key id survives.
        /// </summary>
        private UInt16 _lastGetRetriesTaskID = 0;
        private UInt16 _lastAuthenticationTaskID = 0;
        private UInt16 _lastRegistrationTaskID = 0;
        private UInt16 _lastClientPINTaskID = 0;
        /// <summary>
        /// When it elapses, the cached key id and route are forgotten. The interval is reset per
        /// command to 1 s, 10 s or 15 s.
        /// </summary>
        private System.Timers.Timer _securityKeyIdCachingTimer = null;

        private Config.AccesskeyMode _mode;

        /// <summary>
        /// Route fixed for the currently cached key. None means undecided, so the next command with
        /// a key decides it again.
        /// </summary>
        private enum AccesskeyRouteMode
        {
            None,
            Online,
            Offline
        }
        private AccesskeyRouteMode RouteMode;

        /// <summary>
        /// CheckConfigurations must run first because it replaces
        /// ServiceManager.Service.GlobalConfig, which every following line reads.
        /// </summary>
        public AccessKeySecurityKey(Config.AccesskeyMode mode) : base()
        {
            _mode = mode;
            CheckConfigurations();
            // Under PinProhibited the getInfo without clientPin support is advertised. Any other
            // policy advertises clientPin.
            if (ServiceManager.Service.GlobalConfig.PinPolicy == Config.PinPolicyType.PinProhibited)
            {
                UpdateGetInfo(NONE_CLIENTPIN_GETINFO, true);
            }
            else
            {
                UpdateGetInfo(CLIENTPIN_GETINFO, true);
            }


            // With no Dev section the built-in server address is used; otherwise the dev server
            // address is used. Token, proxy and SSL settings are shared by both.
            if (ServiceManager.Service.GlobalConfig.Dev == null)
            {
                _api = new AccessKeyApi("https://skm.accesskey.example/apis/access-key-cli/v1", ServiceManager.Service.GlobalConfig.Token, Utilities.Utils.GetProxy(), ServiceManager.Service.GlobalConfig.SkipSSL);
            }
            else
            {
                _api = new AccessKeyApi(ServiceManager.Service.GlobalConfig.Dev.ServerAddress, ServiceManager.Service.GlobalConfig.Token, Utilities.Utils.GetProxy(), ServiceManager.Service.GlobalConfig.SkipSSL);
            }
            string serverPublicKey = ServiceManager.Service.GlobalConfig.ServerPublicKey;
            // The shared secret is derived once here. Without a server public key, eCDsaCrypto
            // stays null.
            if (serverPublicKey != null && serverPublicKey != "")
            {
                eCDsaCrypto = new Encryption.ECDsaCrypto("com.daldabex.ecdh.default");
                eCDsaCrypto.GenerateSharedSecret(ServiceManager.Service.GlobalConfig.ServerPublicKey);
            }
            // Server replies arrive asynchronously through this event rather than as return values
            // of Process.
            _api.OnResponseEventHandler += OnResponse;

            // Both sync providers talk through the same _api instance as the command path.
            _syncProvider = new CredentialsSyncProvider(_api);
            _offlineLogSyncProvider = new AccesskeyOfflineLogSyncProvider(_api);

            // A reader client is built only for the biometric modes. Card mode reads its id
            // through TagReaderApi, so neither client exists there.
            if (_mode == Config.AccesskeyMode.ZenlaNia)
            {
                Logger.Log.Info("Starting in ZenlaNia mode.");
                Config.ZenlaNiaConfig bc = ServiceManager.Service.GlobalConfig.ZenlaNiaConfiguration;

                _zenlaNiaApi = new ZenlaNia.ZenlaNiaApi(ZenlaNia.ZenlaNiaApi.DaldaBexWorkingEnvironment.Authentication, new ZenlaNia.Configuration.Config(bc.ProxyURL, bc.TransactionKey, (ZenlaNia.Configuration.Config.ProxyTypeEnum)bc.ProxyType));
            }
            else if (_mode == Config.AccesskeyMode.Suprema)
            {
                Logger.Log.Info("Starting in Suprema mode.");
                Config.SupremaConfig sc = ServiceManager.Service.GlobalConfig.SupremaConfiguration;
                _supremaApi = new Suprema.SupremaApi(new Suprema.Configuration.Config(sc.Brightness, sc.Sensitivity, sc.DetectCore, sc.DetectFake, sc.TemplateType));
            }
            else
            {
                Logger.Log.Info("Starting in ContactlessCard mode.");
                Logger.Log.Info(string.Format("The Pin Policy is: {0}", ServiceManager.Service.GlobalConfig.PinPolicy));
            }

            // The timer is only configured here. It first starts when a command arrives.
            _securityKeyIdCachingTimer = new System.Timers.Timer();
            _securityKeyIdCachingTimer.Elapsed += OnSecurityKeyIdCachingTimerTimeOut;
            _securityKeyIdCachingTimer.Interval = 1000;

            RouteMode = AccesskeyRouteMode.None;
            Logger.Log.Debug("Server address is: " + _api.ServerAddress);
        }

        private void OnSecurityKeyIdCachingTimerTimeOut(object source, System.Timers.ElapsedEventArgs e)
        {
            Logger.Log.Info("Cached SecurityKey ID expired");
            _securityKeyId = null;
            // Stopping inside the handler makes each Start produce at most one expiry, even though
            // the timer would otherwise repeat.
            _securityKeyIdCachingTimer.Stop();
            RouteMode = AccesskeyRouteMode.None;
        }

        private void ChangeSecurityKeyIdCachingTimerTimeout(UInt16 timeout)
        {
            // The timer is stopped before the interval changes, so the new value applies from the
            // next Start rather than to a countdown already running.
            if (_securityKeyIdCachingTimer != null)
            {
                _securityKeyIdCachingTimer.Stop();
            }
            _securityKeyIdCachingTimer.Interval = timeout;
        }

        private void SecurityKeyIdCachingTimerStart()
        {
            // Stop followed by Start restarts the countdown from zero. For example, with a 10 s
            // interval, restarting at second 9 moves expiry to second 19.
            _securityKeyIdCachingTimer.Stop();
            _securityKeyIdCachingTimer.Start();
        }

        private void SecurityKeyIdCachingTimerStop()
        {
            _securityKeyIdCachingTimer.Stop();
        }

        private void OnResponse(object sender, ServerApi.AccessKey.RestApiResponse response)
        {
            // A reply carrying an older TaskID, such as one for a superseded or cancelled command,
            // must not answer the current command.
            if (response.TaskID != TaskID)
            {
                Logger.Log.Warn(String.Format("Received late response with TaskID #{0}, response dropped.", response.TaskID));
                return;
            }

            Logger.Log.Debug(String.Format("Server response received: {0}", response));
            // The id is captured now because the timer or GetResponse may clear _securityKeyId
            // before CheckOfflineAccess runs on its task.
            string securityKeyId = _securityKeyId;
            _response = response;

            // A server-supplied getInfo replaces the advertised one only under PinRequired. Other
            // policies keep the constructor's choice.
            if (!String.IsNullOrEmpty(response.GetInfo))
            {
                if (ServiceManager.Service.GlobalConfig.PinPolicy == Config.PinPolicyType.PinRequired)
                {
                    UpdateGetInfo(response.GetInfo, true);
                }
            }
            // Offline provisioning runs on a separate task, so storing the reply for GetResponse
            // isn't delayed by database or network work.
            System.Threading.Tasks.Task.Run(() => CheckOfflineAccess(response, securityKeyId));
        }


        /// <summary>
        /// The biometric modes never store offline credentials. In card mode a server flag starts a
        /// fetch. If the credential is already stored, its SignCount is sent and the reply treated
        /// as a refresh. Otherwise any leftover SecurityKey row for this id is deleted and a full
        /// first-time credential is requested. Every failure is only logged.
        /// </summary>
        private void CheckOfflineAccess(RestApiResponse response, string securityKeyId)
        {
            if (_mode == Config.AccesskeyMode.Suprema || _mode == Config.AccesskeyMode.ZenlaNia)
            {
                return;
            }

            if (response.OfflineAccess?.HasOfflineAccess ?? false)
            {
                Logger.Log.Info("Getting offline credential");
                System.Threading.Tasks.Task.Run(() =>
                {
                    string credentialCryptoCounter = null;
                    string offlineLogDeviceId = response.OfflineAccess?.DeviceID;
                    bool isFirstTimeCaller = true;

                    try
                    {
                        // A local credential row decides the request type: present means refresh
                        // with its counter, absent means first time with a null counter.
                        Credential credential = Credential.FindById(response.OfflineAccess?.CredentialID);
                        if (credential != null)
                        {
                            credentialCryptoCounter = credential.SignCount;
                            isFirstTimeCaller = false;
                        }
                        else if (SecurityKey.FindById(securityKeyId) != null)
                        {
                            SecurityKey.Delete(securityKeyId);
                        }

                        OfflineCredential offlineCredential = _api.GetOfflineCredential(response.OfflineAccess?.CredentialID, offlineLogDeviceId, isFirstTimeCaller, credentialCryptoCounter);

                        // A first-time reply is stored only if it carries a CredentialId. A
                        // refresh is applied only if it carries a Pin.
                        if (isFirstTimeCaller)
                        {
                            if (offlineCredential.CredentialId != null)
                            {
                                StoreEncryptedCredential(offlineCredential, securityKeyId);
                            }
                        }
                        else
                        {
                            if (offlineCredential.Pin != null)
                            {
                                SecurityKey dbSecurityKey = null;
                                if (securityKeyId != null)
                                {
                                    dbSecurityKey = SecurityKey.FindById(securityKeyId);
                                }
                                StoreNonEncryptedCredential(offlineCredential, dbSecurityKey, credential, offlineLogDeviceId, securityKeyId);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Log.Error("Offline credentials exception: " + e);
                    }
                });
            }
        }

        /// <summary>
        /// Builds fresh user, RP, security key and credential rows from a first-time reply. The
        /// private key arrives encrypted and is decrypted with the ECDH shared secret before it is
        /// stored.
        /// </summary>
        private void StoreEncryptedCredential(OfflineCredential offlineCredential, string securityKeyId)
        {
            var credential = new Credential();
            var rp = new RP();
            var user = new User();
            var securityKey = new SecurityKey();

            rp.Id = offlineCredential.RPId;
            rp.Name = offlineCredential.RPName;

            user.Id = offlineCredential.UserId;
            user.Name = offlineCredential.UserName;
            user.DisplayName = offlineCredential.UserDisplayName;

            credential.Id = offlineCredential.CredentialId;
            credential.CredRandom = offlineCredential.CredRandom;

            string dPrivateKey;
            try
            {
                dPrivateKey = eCDsaCrypto.Decrypt(offlineCredential.PrivateKey, PaddingMode.PKCS7);
            }
            catch
            {
                Log.Warn("Can not decrypt private key with the PKCS7 padding");
                dPrivateKey = eCDsaCrypto.Decrypt(offlineCredential.PrivateKey, PaddingMode.None);
            }

            // Numeric fields such as the counter, retries and max attempts are stored as strings.
            credential.SignCount = offlineCredential.CryptoCounter.ToString();
            credential.PrivateKey = dPrivateKey;
            credential.PublicKey = offlineCredential.PublicKey;
            credential.UserId = offlineCredential.UserId;
            credential.RPId = offlineCredential.RPId;
            credential.Token = offlineCredential.Token;

            securityKey.Id = securityKeyId;
            securityKey.DeviceId = offlineCredential.DeviceId;
            securityKey.CredentialId = offlineCredential.CredentialId;
            securityKey.Retries = offlineCredential.Retries.ToString();
            securityKey.Pin = offlineCredential.Pin;
            securityKey.MaxAttempts = offlineCredential.MaxAttempts.ToString();

            // ExpireTime arrives in milliseconds. It is converted to a DateTime and stored in that
            // DateTime's default string form.
            securityKey.ExpireTime = Utilities.Utils.MillisecondsToDateTime(offlineCredential.ExpireTime.ToString()).ToString();
            securityKey.PinStatus = offlineCredential.PinStatus;

            user.Save();
            rp.Save();
            securityKey.Save();
            credential.Save();
        }

        /// <summary>
        /// Refresh path. It updates the sign count and PIN data of an existing credential and
        /// recreates the SecurityKey row for this id if none exists, linking it to the credential
        /// and device.
        /// </summary>
        private void StoreNonEncryptedCredential(OfflineCredential offlineCredential, SecurityKey securityKey, Credential credential, string deviceId, string securityKeyId)
        {
            credential.SignCount = offlineCredential.CryptoCounter.ToString();

            if (securityKey == null)
            {
                securityKey = new SecurityKey();

                securityKey.Id = securityKeyId;
                securityKey.DeviceId = deviceId;
                securityKey.CredentialId = credential.Id;
            }
            // A newly created row has no Retries, and Convert.ToInt32 of a null string gives 0.
            // Its Pin is also null, so the branch below takes the server count.
            int curRetries = Convert.ToInt32(securityKey.Retries);
            // If the PIN changed, the server's retry count is taken. If the PIN is the same, the
            // lower of the local and server counts is kept, so retries spent offline aren't
            // restored. For example, local 2 and server 5 keep 2, while local 5 and server 3 give
            // 3.
            if (securityKey.Pin != offlineCredential.Pin)
            {
                securityKey.Retries = offlineCredential.Retries.ToString();
            }
            else
            {
                securityKey.Retries = offlineCredential.Retries < curRetries ? offlineCredential.Retries.ToString() : curRetries.ToString();
            }
            securityKey.Pin = offlineCredential.Pin;
            securityKey.MaxAttempts = offlineCredential.MaxAttempts.ToString();
            securityKey.ExpireTime = Utilities.Utils.MillisecondsToDateTime(offlineCredential.ExpireTime.ToString()).ToString();
            securityKey.PinStatus = offlineCredential.PinStatus;

            securityKey.Save();
            credential.Save();
        }

        /// <summary>
        /// Returns null until an answer exists. A local offline answer wins over a server reply,
        /// and each is handed out once. Afterwards the cached key's lifetime is set by which
        /// command this TaskID belongs to.
        /// </summary>
        protected override Fido.CTAP.CtapHid GetResponse()
        {
            if (!_response.HasValue && _offlineResponse == null)
            {
                return null;
            }

            Fido.CTAP.CtapHid ret = null;

            if (_offlineResponse != null)
            {
                ret = _offlineResponse;
                _offlineResponse = null;
            }
            else
            {
                // The server's message is in BLE framing and is converted to HID frames on the
                // current channel.
                ret = new Fido.CTAP.CtapBle(_response?.MsgResponse).ToFidoCtapHid(ChannelId);
                _response = null;
            }

            // The first data byte is the CTAP status. A cancel or no-credentials status forgets
            // the key, so the next command reads the reader again.
            if (ret.Data[0] == (byte)Fido.CTAP.CtapStatusCode.CTAP2_ERR_KEEPALIVE_CANCEL || ret.Data[0] == (byte)Fido.CTAP.CtapStatusCode.CTAP2_ERR_NO_CREDENTIALS)
            {
                ClearCachedSecurityKeyId();
            }

            // After getRetries the key stays cached for 15 s so the follow-up PIN exchange reuses
            // it. The keep-alive type also switches to verification.
            if (TaskID == _lastGetRetriesTaskID)
            {
                KeepAliveType = Fido.CTAP.KeepAliveType.UpVerification;
                Logger.Log.Debug("Get retries response received, extending timeout to 15 seconds.");
                ChangeSecurityKeyIdCachingTimerTimeout(15 * 1000);
                SecurityKeyIdCachingTimerStart();
            }
            else if (TaskID == _lastAuthenticationTaskID && Fido.CTAP.CtapHidUtils.HasUV(ret, Fido.CTAP.CtapHidUtils.PacketType.Response))
            {
                // An assertion with user verification ends the session, so the cached key and
                // route are dropped immediately.
                Logger.Log.Debug("End of authentication (Authentication && UV), extending timeout to 0.5 seconds.");
                ClearCachedSecurityKeyId();
            }
            else if (TaskID == _lastRegistrationTaskID)
            {
                // Registration likewise ends the session and drops the cached key.
                Logger.Log.Debug("Registration response received, extending timeout to 0.5 seconds.");
                ClearCachedSecurityKeyId();
            }
            else
            {
                // Any other reply keeps the key cached for 10 s so related follow-up commands skip
                // the reader.
                Logger.Log.Info("Authentication response (Else case) extending timeout to 10 seconds.");
                ChangeSecurityKeyIdCachingTimerTimeout(10 * 1000);
                SecurityKeyIdCachingTimerStart();
            }

            return ret;
        }


        /// <summary>
        /// Card mode only. A stored key whose PinStatus conflicts with the policy, meaning a PIN is
        /// set while prohibited or absent while required, gets a CTAP1_ERR_OTHER answer and starts
        /// a credential sync. Because RouteMode becomes None, the caller then neither processes
        /// offline nor posts online, so this error is the answer. Keys not stored locally pass, and
        /// exceptions are only logged.
        /// </summary>
        private void CheckPinPolicy(Fido.CTAP.CtapHid request)
        {
            try
            {
                SecurityKey sk = SecurityKey.FindById(_securityKeyId);
                if (sk != null)
                {
                    if (sk.PinStatus == true && ServiceManager.Service.GlobalConfig.PinPolicy == Config.PinPolicyType.PinProhibited)
                    {
                        RouteMode = AccesskeyRouteMode.None;
                        _offlineResponse = Fido.CTAP.CtapHidUtils.MakeCborResponse(Fido.CTAP.CtapStatusCode.CTAP1_ERR_OTHER, request.ChannelId);
                        SyncCredentials();
                        return;
                    }

                    if (sk.PinStatus == false)
                    {
                        if (ServiceManager.Service.GlobalConfig.PinPolicy == Config.PinPolicyType.PinRequired)
                        {
                            RouteMode = AccesskeyRouteMode.None;
                            _offlineResponse = Fido.CTAP.CtapHidUtils.MakeCborResponse(Fido.CTAP.CtapStatusCode.CTAP1_ERR_OTHER, request.ChannelId);
                            SyncCredentials();
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log.Warn(String.Format("Failed to check pin policy. Error: {0}", e));
            }
        }

        /// <summary>
        /// Reads the id from the configured reader. The biometric reads block for up to 30 s with a
        /// user-presence keep-alive, then switch back to verification. An unsuccessful read or any
        /// exception yields null.
        /// </summary>
        private string GetSecurityKeyId()
        {
            try
            {
                switch (_mode)
                {
                    case Config.AccesskeyMode.Card:
                        return TagReaderApi.Read();
                    case Config.AccesskeyMode.ZenlaNia:
                        KeepAliveType = Fido.CTAP.KeepAliveType.UserPresence;
                        ZenlaNia.ZenlaNiaIdentificationResponse response = _zenlaNiaApi.Identify(30 * 1000);

                        KeepAliveType = Fido.CTAP.KeepAliveType.UpVerification;
                        if (response.StatusCode == ZenlaNia.ZenlaNiaStatusCode.Success && !response.ZenlaNiaID.IsNullOrEmpty())
                        {
                            return response.ZenlaNiaID;
                        }
                        return null;
                    case Config.AccesskeyMode.Suprema:
                        KeepAliveType = Fido.CTAP.KeepAliveType.UserPresence;
                        Suprema.SupremaFingerprintTemplate template = _supremaApi.GetFingerprintTemplate(30 * 1000);

                        KeepAliveType = Fido.CTAP.KeepAliveType.UpVerification;
                        if (template.StatusCode == Suprema.SupremaScannerStatusCode.OK)
                        {
                            // The first Size bytes of the template, as a hex string, become the
                            // id.
                            return Utilities.Utils.ByteArrayToHexStringWithSize(template.Data, template.Size);
                        }
                        return null;
                    default:
                        // An unknown mode throws. The catch below turns that into a null id like
                        // any other failure.
                        throw new Exception("Accesskey mode is invalid!");
                }
            }
            catch (Exception e)
            {
                Logger.Log.Error(String.Format("Failed to get the security key id. Error: {0}", e));
                return null;
            }
        }

        // Do not change to async / await. it makes keep alive slow.
        protected override Fido.CTAP.CtapHid OnAuthenticatorCommandReceived(Fido.CTAP.CtapHid request)
        {
            // TaskIDs are recorded by command kind before the keep-alive returns, so GetResponse
            // can classify the later answer. Registration always forces the online route.
            if (Fido.CTAP.CtapHidUtils.IsGetRetries(request))
            {
                _lastGetRetriesTaskID = TaskID;
                Logger.Log.Debug("It's Get retries");
            }
            else if (CommandType == Fido.CTAP.CborSubCommands.CTAP2_AUTHENTICATOR_GET_ASSERTION)
            {
                _lastAuthenticationTaskID = TaskID;
                Logger.Log.Debug("It's an Authentication command");
            }
            else if (CommandType == Fido.CTAP.CborSubCommands.CTAP2_AUTHENTICATOR_MAKE_CREDENTIAL)
            {
                _lastRegistrationTaskID = TaskID;
                RouteMode = AccesskeyRouteMode.Online;
                Logger.Log.Debug("It's a Registration command");
            }

            System.Threading.Tasks.Task.Run(() =>
            {
                // With no cached key, the timer is given 1 s and stopped so it can't fire during a
                // read that may take 30 s. If no id is read, the task ends and the command gets no
                // answer.
                if (_securityKeyId == null)
                {
                    ChangeSecurityKeyIdCachingTimerTimeout(1000);
                    SecurityKeyIdCachingTimerStop();
                    _securityKeyId = GetSecurityKeyId();
                    if (_securityKeyId.IsNullOrEmpty())
                    {
                        return;
                    }
                }
                else
                {
                    // A cached key is reused; stopping the timer keeps it from expiring
                    // mid-command.
                    SecurityKeyIdCachingTimerStop();
                }

                // Connectivity is sampled once here and used for the offline decision below.
                bool connected = Utilities.NetworkConnectionMonitor.ConnectionMonitor.InternetConnectionState == Utilities.NetworkConnectionMonitor.ConnectionState.Conected;

                // The route is decided once per cached key. Only getAssertion can go offline, and
                // only when GetAssertionCommand.HasOffline accepts the request given the
                // connectivity. Every other command, and a rejected assertion, goes online.
                if (RouteMode == AccesskeyRouteMode.None)
                {
                    if (CommandType == Fido.CTAP.CborSubCommands.CTAP2_AUTHENTICATOR_GET_ASSERTION)
                    {
                        if (new Fido.Command.GetAssertionCommand(_securityKeyId).HasOffline(request.CborData, connected))
                        {
                            RouteMode = AccesskeyRouteMode.Offline;
                        }
                        else
                        {
                            RouteMode = AccesskeyRouteMode.Online;
                        }
                    }
                    else
                    {
                        RouteMode = AccesskeyRouteMode.Online;
                    }
                }
                Logger.Log.Info(String.Format("RouteMode is {0}", RouteMode));

                if (_mode == Config.AccesskeyMode.Card)
                {
                    CheckPinPolicy(request);
                }

                // The offline answer is computed synchronously on this task and left for
                // GetResponse. The online answer arrives later through OnResponse.
                if (RouteMode == AccesskeyRouteMode.Offline)
                {
                    _offlineResponse = ProcessOffline(request, _securityKeyId);
                }
                else if (RouteMode == AccesskeyRouteMode.Online)
                {
                    // What was done offline reaches the server before the request does.
                    if (OfflineLog.FindAll().Count > 0 || SecurityKey.FindAll().Any(k => k.SyncRequired))
                    {
                        // These are called directly rather than through SyncCredentials and
                        // SyncOfflineLogs, which would start separate tasks instead of running
                        // here before Process.
                        _syncProvider.SyncDatabase();
                        _offlineLogSyncProvider.Sync(false);
                    }
                    // TaskID lets OnResponse match the reply to this command. Type is the mode's
                    // integer value, and Data is the request in BLE framing as a string.
                    _api.Process(new RestApiRequest
                    {
                        TaskID = TaskID,
                        ID = _securityKeyId,
                        Type = (int)_mode,
                        Data = (request.ToFidoBle()).ToString()
                    });
                }

                // The countdown restarts with whatever interval is current. GetResponse may
                // already have changed it if an offline answer was consumed.
                SecurityKeyIdCachingTimerStart();
            });

            return Fido.CTAP.CtapHidUtils.MakeKeepAlivePacket(ChannelId, KeepAliveType);
        }


        /// <summary>
        /// Answers getAssertion and clientPin from local data and denies every other command. The
        /// timer is set to 1 s and restarted, and CTAP errors thrown while processing become status
        /// replies.
        /// </summary>
        private Fido.CTAP.CtapHid ProcessOffline(Fido.CTAP.CtapHid request, string securityKeyID)
        {
            ChangeSecurityKeyIdCachingTimerTimeout(1000);
            SecurityKeyIdCachingTimerStart();

            Fido.CTAP.CtapHid ret;
            Fido.Command.FidoCommand fidoCommand;
            bool connected = Utilities.NetworkConnectionMonitor.ConnectionMonitor.InternetConnectionState == Utilities.NetworkConnectionMonitor.ConnectionState.Conected;
            

            if (CommandType == Fido.CTAP.CborSubCommands.CTAP2_AUTHENTICATOR_GET_ASSERTION)
            {
                Logger.Log.Debug("It's GetAssertion Command");
                _lastAuthenticationTaskID = TaskID;
                fidoCommand = new Fido.Command.GetAssertionCommand(securityKeyID);
                
            }
            else if (CommandType == Fido.CTAP.CborSubCommands.CTAP2_AUTHENTICATOR_CLIENT_PIN)
            {
                Logger.Log.Debug("It's Client PIN Command");
                // Track last command related tasks
                if (Fido.CTAP.CtapHidUtils.IsGetRetries(request))
                {
                    // getRetries and other clientPin subcommands are tracked separately, because
                    // only getRetries earns the 15 s lifetime in GetResponse.
                    _lastGetRetriesTaskID = TaskID;
                }
                else
                {
                    _lastClientPINTaskID = TaskID;
                }

                fidoCommand = new Fido.Command.ClientPinCommand(securityKeyID);
            }
            else
            {
                // Commands other than getAssertion and clientPin can't be served offline.
                return Fido.CTAP.CtapHidUtils.MakeCborResponse(Fido.CTAP.CtapStatusCode.CTAP2_ERR_OPERATION_DENIED, request.ChannelId);
            }

            try
            {
                // A CTAPException from processing skips everything below and becomes a status-only
                // reply.
                CBORObject body = fidoCommand.Process(request.CborData);
                ret = new Fido.CTAP.CtapHid(request.ChannelId, request.Command , body);

                SecurityKey sk = SecurityKey.FindById(securityKeyID);
                bool isSynced = false;
                // isSynced prevents the successful-assertion branch below from starting a second
                // sync.
                if (sk.SyncRequired && connected)
                {
                    SyncCredentials();
                    isSynced = true;
                }

                if (CommandType == Fido.CTAP.CborSubCommands.CTAP2_AUTHENTICATOR_GET_ASSERTION)
                {
                    // Only an assertion whose response has both user verification and user
                    // presence flags counts as a completed offline login.
                    if (Fido.CTAP.CtapHidUtils.HasUV(ret, Fido.CTAP.CtapHidUtils.PacketType.Response) && Fido.CTAP.CtapHidUtils.HasUP(ret, Fido.CTAP.CtapHidUtils.PacketType.Response))
                    {
                        if (!isSynced && connected)
                        {
                            SyncCredentials();
                        }
                        Logger.Log.Info("Offline Login was successfull. Offline log is being saved...");
                        var credential = Credential.FindById(sk.CredentialId);
                        if(credential.Token!=null) //only if it is an online registration
                        {
                            var offlineLogs = OfflineLog.FindAll();
                            // The new log's ID is the current log count, so IDs run 0, 1, 2 and so
                            // on. With three stored logs the new one gets 3. Time is recorded in
                            // UTC.
                            var log = new OfflineLog
                            {
                                ID = offlineLogs.Count,
                                DeviceID = sk.DeviceId,
                                CredID = credential.Id,
                                RPId = credential.RPId,
                                UserId = credential.UserId,
                                Token = credential.Token
                            };
                            var rp = RP.FindById(log.RPId);
                            log.RPName = rp.Name;
                            var user = User.FindById(log.UserId);
                            log.UserName = user.Name;
                            log.UserDisplayName = user.DisplayName;
                            log.Time = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                            log.Save();
                            // When offline, the log stays stored until an online command's
                            // pre-sync sends it.
                            if(connected)
                                SyncOfflineLogs();
                        }
                        
                    }
                }
            }
            catch (Fido.CTAP.CTAPException e)
            {
                Logger.Log.Debug(e.Message);
                ret = Fido.CTAP.CtapHidUtils.MakeCborResponse(e.StatusCode, request.ChannelId);
            }
            return ret;
        }

        /// <summary>
        /// Init needs no handling here, and incoming requests pass through unchanged.
        /// </summary>
        protected override void OnInitCommandReceived(Fido.CTAP.CtapHid request) { }

        protected override Fido.CTAP.CtapHid PreProcessIncomingRequest(Fido.CTAP.CtapHid request)
        {
            return request;
        }

        protected override void SendCancelToServer(Fido.CTAP.CtapHid request) { }

        private void OnTagreaderCacheCleared(object sender, EventArgs e)
        {
            RouteMode = AccesskeyRouteMode.None;
        }

        /// <summary>
        /// Returns at once; the database sync runs on a thread-pool task, and no caller waits for
        /// it.
        /// </summary>
        public void SyncCredentials()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                _syncProvider.SyncDatabase();
            });
        }

        /// <summary>
        /// Same pattern for offline logs. The false argument is passed through as is.
        /// </summary>
        public void SyncOfflineLogs()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                _offlineLogSyncProvider.Sync(false);
            });
        }

        /// <summary>
        /// Loads the stored configuration and stamps the current mode. Both biometric modes force
        /// PinProhibited, fill a missing section from the library's defaults and discard the other
        /// mode's section. Card mode drops both sections and normalises the PIN policy. The result
        /// becomes the global config and is saved.
        /// </summary>
        private void CheckConfigurations()
        {
            Service.Configuration.Config config = Service.Configuration.Config.Load();
            config.Mode = _mode;
            if (_mode == Config.AccesskeyMode.ZenlaNia)
            {
                config.PinPolicy = Config.PinPolicyType.PinProhibited;
                if (config.ZenlaNiaConfiguration == null)
                {
                    ZenlaNia.Configuration.Config tmpConfig = new ZenlaNia.Configuration.Config();
                    config.ZenlaNiaConfiguration = new Config.ZenlaNiaConfig();
                    config.ZenlaNiaConfiguration.ProxyType = tmpConfig.ProxyType;
                    config.ZenlaNiaConfiguration.TransactionKey = tmpConfig.TransactionKey;
                    config.ZenlaNiaConfiguration.ProxyURL = tmpConfig.ProxyURL;
                }
                config.SupremaConfiguration = null;
                ServiceManager.Service.GlobalConfig = config;
            }
            else if (_mode == Config.AccesskeyMode.Suprema)
            {
                config.PinPolicy = Config.PinPolicyType.PinProhibited;
                if (config.SupremaConfiguration == null)
                {
                    Suprema.Configuration.Config tmpConfig = new Suprema.Configuration.Config();
                    config.SupremaConfiguration = new Config.SupremaConfig();
                    config.SupremaConfiguration.TemplateType = tmpConfig.TemplateType;
                    config.SupremaConfiguration.Sensitivity = tmpConfig.Sensitivity;
                    config.SupremaConfiguration.DetectCore = tmpConfig.DetectCore;
                    config.SupremaConfiguration.DetectFake = tmpConfig.DetectFake;
                    config.SupremaConfiguration.Brightness = tmpConfig.Brightness;
                    // A newly filled section starts with advanced enrollment status 0.
                    config.SupremaConfiguration.AdvancedEnrollmentStatus = 0;
                }
                config.ZenlaNiaConfiguration = null;
                ServiceManager.Service.GlobalConfig = config;
            }
            else
            {
                // GlobalConfig is assigned first because UpdatePinPolicy writes its result through
                // ServiceManager.Service.GlobalConfig.
                ServiceManager.Service.GlobalConfig = config;
                config.ZenlaNiaConfiguration = null;
                config.SupremaConfiguration = null;
                UpdatePinPolicy(config);
            }

            ServiceManager.Service.GlobalConfig.Save();
        }

        /// <summary>
        /// After this the next command reads the reader again and re-decides the route. Stopping
        /// the timer avoids a redundant expiry.
        /// </summary>
        protected void ClearCachedSecurityKeyId()
        {
            _securityKeyId = null;
            RouteMode = AccesskeyRouteMode.None;
            Logger.Log.Info("Cached SecurityKey ID cleared");
            SecurityKeyIdCachingTimerStop();
        }

        /// <summary>
        /// A cancel drops the cached key so a new presentation is required.
        /// </summary>
        protected override void OnCancelReceived()
        {
            ClearCachedSecurityKeyId();
        }

        /// <summary>
        /// A missing policy, or any value other than PinRequired or PinProhibited, becomes
        /// PinRequired. The two accepted values are kept.
        /// </summary>
        private void UpdatePinPolicy(Config config)
        {
            if (config.PinPolicy == null)
            {
                config.PinPolicy = Config.PinPolicyType.PinRequired;
            }
            else
            {
                if (config.PinPolicy != Config.PinPolicyType.PinRequired &&
                    config.PinPolicy != Config.PinPolicyType.PinProhibited)
                {
                    config.PinPolicy = Config.PinPolicyType.PinRequired;
                }
            }
            ServiceManager.Service.GlobalConfig.PinPolicy = config.PinPolicy;
        }
    }
}
