/*
 * Talks to the access-key server over REST. Each method builds its own RestSharp client from the
 * shared address, token, proxy and SKIP_SSL settings, sends one request and disposes the client.
 * InitRequest registers the app and returns the app ID, token and public key; every later call
 * sends Token as the Authorization header. Credential fetch and credential sync use the /v2 form
 * of the address, and the other calls use the address as given. Process forwards driver requests
 * with retries and hands the answer out through OnResponseEventHandler, while the other methods
 * return their result directly.
 */
using System;
using System.Net;
using Logger;

namespace ServerApi.AccessKey
{
    public class AccessKeyApi
    {
        /// <summary>
        /// This is the number of attempts Process makes. It stops at the first attempt that gets as
        /// far as raising the response event.
        /// </summary>
        public const int MAX_TRY = 5;
        /// <summary>
        /// This is the per-request timeout passed to RestSharp as MaxTimeout, here 10 seconds.
        /// </summary>
        public const ushort DEFAULT_RESPONSE_TIMEOUT_MS = 10000;
        /// <summary>
        /// The address ends in /v1, which the v2 methods replace with /v2.
        /// </summary>
        public const string DEFAULT_SERVER_ADDRESS = "https://keys.vendor.example/apis/access-key-cli/v1";

        public readonly string ServerAddress;
        /// <summary>
        /// Token is public and mutable, and nothing in this class changes it after construction.
        /// Callers set it, for example from the Token of the InitResponse.
        /// </summary>
        public string Token;
        public ProxyConfig _proxyconfig;
        /// <summary>
        /// When this is true, every method installs a certificate callback on its own client that
        /// accepts any server certificate.
        /// </summary>
        public bool SKIP_SSL;
        /// <summary>
        /// This event is raised only by Process, once for each request whose answer body parsed as
        /// JSON.
        /// </summary>
        public event EventHandler<RestApiResponse> OnResponseEventHandler;

        /// <summary>
        /// The constructor only stores the settings and logs the proxy mode. A ProxyConfig whose
        /// Source is neither System nor Manual is still stored, but nothing is logged for it.
        /// </summary>
        public AccessKeyApi(string serverAddress = DEFAULT_SERVER_ADDRESS, string token = null, ProxyConfig proxyconfig = null, bool skipSSL = false)
        {
            ServerAddress = serverAddress;
            Token = token;
            _proxyconfig = proxyconfig;
            if(_proxyconfig == null)
            {
                Logger.Log.Info("No Proxy is being used");
            }
            else if(_proxyconfig.Source == ProxySource.System)
            {
                Logger.Log.Info("Using System default Proxy");
            }
            else if (_proxyconfig.Source == ProxySource.Manual)
            {
                Logger.Log.Info("Using Manual Proxy: " + _proxyconfig.Host + ":" + _proxyconfig.Port);
            }
            SKIP_SSL = skipSSL;
        }

        /// <summary>
        /// Registers this machine by posting a fresh UUID, OS name and version, machine and user
        /// names, device ID and the optional public key as JSON to apps. There is no catch here, so
        /// a timeout, an error thrown by RestSharp or a body that is not JSON reaches the caller.
        /// </summary>
        public InitResponse InitRequest(string appversion, string publickey = null)
        {
            string uuid = ServerApi.Utilities.Utils.MakeUUID();

            String os_version = Utilities.Utils.GetOSVersion();
            String os_edition = Utilities.Utils.GetOSEdition();

            System.Collections.Generic.Dictionary<string, string> os = new System.Collections.Generic.Dictionary<string, string>()
            {
                {"name", os_edition.ToString()},
                {"version", os_version }
            };

            System.Collections.Generic.Dictionary<string, dynamic> data = new System.Collections.Generic.Dictionary<string, dynamic>()
            {
                {"uniqueId", uuid},
                {"os",  os},
                { "appversion", appversion },
                { "PCName", System.Environment.MachineName },
                { "userName", ServerApi.Utilities.Utils.GetUserName() },
                { "deviceId", ServerApi.Utilities.Utils.GetAzureDeviceID() },
                { "publicKey", publickey }
            };


            // The whole request body is logged at info level, including the public key when one is
            // given.
            Logger.Log.Info("[ServiceManager._InitRestRequest] " + Newtonsoft.Json.JsonConvert.SerializeObject(data));
            Logger.Log.Info("\n Server Address : " + ServerAddress + " \n");

            var options = new RestSharp.RestClientOptions(ServerAddress)
            {
                ThrowOnAnyError = true,
                MaxTimeout = DEFAULT_RESPONSE_TIMEOUT_MS,
                Proxy = Utilities.Utils.GetProxy(_proxyconfig)
            };

            if(SKIP_SSL)
            {
                // The callback returns true for any certificate and any policy error, but only for
                // this client. The same block is repeated in every method.
                options.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
            }

            // `using var` disposes the client when the method returns, so every call creates a new
            // client.
            using var client = new RestSharp.RestClient(options);

            var createAppRequest = new RestSharp.RestRequest("apps", RestSharp.Method.Get);
            createAppRequest.AddHeader("Content-Type", "application/json");

            // This is the same serialisation as the logged copy. A null publicKey is written as
            // JSON null.
            string json_data = Newtonsoft.Json.JsonConvert.SerializeObject(data);
            createAppRequest.AddParameter("application/json", json_data, RestSharp.ParameterType.RequestBody);
            var response = client.Post(createAppRequest);

            // The body is parsed without checking the status code. A missing field casts to a null
            // string.
            Newtonsoft.Json.Linq.JObject json_response = Newtonsoft.Json.Linq.JObject.Parse(response.Content);
            Logger.Log.Info("[AccesskeyApi.InitRequest] appId: " + (string)json_response["appId"]);

            return new InitResponse()
            {
                AppID = (string)json_response["appId"],
                Token = (string)json_response["token"],
                PublicKey = (string)json_response["publicKey"]
            };
        }

        /// <summary>
        /// Fetches one credential from the v2 API and never throws. A non-200 status, or any
        /// exception (which is logged), yields an empty OfflineCredential, so callers must
        /// recognise that default instead of catching errors.
        /// </summary>
        public OfflineCredential GetOfflineCredential(string credentialID, string deviceId, bool encrypted, string signCount = null)
        {
            // Replace changes every "/v1" in the address. With the default address, the result
            // ends in /access-key-cli/v2.
            var options = new RestSharp.RestClientOptions(ServerAddress.Replace("/v1", "/v2"))
            {
                ThrowOnAnyError = true,
                MaxTimeout = DEFAULT_RESPONSE_TIMEOUT_MS,
                Proxy = Utilities.Utils.GetProxy(_proxyconfig)
            };

            if (SKIP_SSL)
            {
                options.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
            }

            using var client = new RestSharp.RestClient(options);

            var request = new RestSharp.RestRequest($"credentials/{credentialID}", RestSharp.Method.Get);
            request.AddHeader("Authorization", Token);
            request.AddHeader("Accept", "application/json");
            // Both flags go in the query string: encrypted as the bool and deviceId as given.
            request.AddQueryParameter("encrypted", encrypted);
            request.AddQueryParameter("deviceId", deviceId);

            // cryptoCounter is sent only when a sign count is known; a null sign count leaves the
            // parameter out entirely.
            if (signCount != null)
                request.AddQueryParameter("cryptoCounter", signCount);

            try
            {
                var response = client.Get(request);
                Logger.Log.Info("[AccesskeyApi.GetOfflineCredential] status: " + response.StatusCode);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Newtonsoft.Json.Linq.JObject json_response = Newtonsoft.Json.Linq.JObject.Parse(response.Content);
                    // ExtractOfflineCredentialParameters reads the fields, and the encrypted flag
                    // is passed on so it can decide how to read them.
                    return Utilities.Utils.ExtractOfflineCredentialParameters(json_response, encrypted);
                }
            }
            catch(Exception e)
            {
                Logger.Log.Error("[AccesskeyApi.GetOfflineCredential] " + e.Message);
            }

            return new OfflineCredential();
        }

        /// <summary>
        /// Posts a log text to logs/sync. It returns true only on HTTP 200, and false on any other
        /// status or on an exception; both failure cases are logged.
        /// </summary>
        public bool SendOfflineLogs(string log)
        {
            var options = new RestSharp.RestClientOptions(ServerAddress)
            {
                ThrowOnAnyError = true,
                MaxTimeout = DEFAULT_RESPONSE_TIMEOUT_MS,
                Proxy = Utilities.Utils.GetProxy(_proxyconfig)
            };

            if (SKIP_SSL)
            {
                options.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
            }

            using var client = new RestSharp.RestClient(options);

            var request = new RestSharp.RestRequest("logs/sync", RestSharp.Method.Post);
            request.AddHeader("Authorization", Token);
            request.AddHeader("Accept", "application/json");

            request.AddBody(log);

            try
            {
                var response = client.Post(request);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }

                Logger.Log.Error($"Sending Offline Logs failed with status code: {response.StatusCode}");
                return false;
            }
            catch(Exception e)
            {
                Logger.Log.Error("[AccesskeyApi.SendOfflineLogs] " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Forwards one driver request to execute-request as the fields msgRequest, id and type,
        /// trying up to MAX_TRY times with a fresh client each time. Any exception is logged and
        /// starts the next attempt, including a body that fails to parse or an exception thrown by
        /// an event subscriber, so a subscriber that throws causes the request to be sent again. If
        /// all five attempts fail, no event is raised.
        /// </summary>
        public void Process(RestApiRequest request)
        {
            for (int i = 0; i < MAX_TRY; i++)
            {
                try
                {
                    var options = new RestSharp.RestClientOptions(ServerAddress)
                    {
                        ThrowOnAnyError = true,
                        MaxTimeout = DEFAULT_RESPONSE_TIMEOUT_MS,
                        Proxy = Utilities.Utils.GetProxy(_proxyconfig)
                    };

                    if (SKIP_SSL)
                    {
                        options.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
                    }

                    var req = new RestSharp.RestRequest("security-keys/execute-request", RestSharp.Method.Get);
                    req.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                    req.AddHeader("Authorization", Token);
                    // With GetOrPost parameters on a POST, RestSharp sends these fields as the
                    // form-encoded body, which matches the Content-Type header.
                    req.AddParameter("msgRequest", request.Data, RestSharp.ParameterType.GetOrPost);
                    req.AddParameter("id", request.ID, RestSharp.ParameterType.GetOrPost);
                    req.AddParameter("type", request.Type, RestSharp.ParameterType.GetOrPost);
                    using var client = new RestSharp.RestClient(options);
                    var response = client.Post(req);

                    // The TaskID travels with the parsed answer so subscribers can match it to its
                    // request. The status code is not checked, only whether the body parses.
                    this.ResponseReady(new RestApiResponse(Newtonsoft.Json.Linq.JObject.Parse(response.Content), request.TaskID));
                    break;
                }
                catch(Exception e)
                {
                    Logger.Log.Error("Error while sending request to server: { Err: " + e.Message + " }");
                    continue;
                }     
            }
        }

        /// <summary>
        /// Uses a null-conditional invoke, so with no subscriber the answer is dropped.
        /// </summary>
        private void ResponseReady(RestApiResponse response)
        {
            OnResponseEventHandler?.Invoke(this, response);
        }

        /// <summary>
        /// Sends credential IDs with their sign counts to the v2 credentials/sync endpoint and
        /// returns the server's counters. Entries that carry a hasOfflineAccess key, whatever its
        /// value, are left out of the result. Nothing is caught: a failed request, a body without
        /// credentials or an entry without cryptoCounter throws to the caller. An empty input still
        /// sends a request with an empty list.
        /// </summary>
        public System.Collections.Generic.List<CredentialSyncResponse> SyncCredentials(CredentialSyncRequest[] request)
        {
            System.Collections.Generic.List<CredentialSyncResponse> syncResult = new System.Collections.Generic.List<CredentialSyncResponse>();
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, dynamic>> syncRequest = 
                new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, dynamic>>();

            foreach (var credential in request)
            {
                // For example, a CredentialID "c1" with SignCount 7 becomes
                // {"credentialId":"c1","cryptoCounter":7} inside the "credentials" array.
                System.Collections.Generic.Dictionary<string, dynamic> _cred = new System.Collections.Generic.Dictionary<string, dynamic>()
                {
                    { "credentialId", credential.CredentialID },
                    { "cryptoCounter", credential.SignCount },
                };

                syncRequest.Add(_cred);
            }

            var options = new RestSharp.RestClientOptions(ServerAddress.Replace("/v1", "/v2"))
            {
                ThrowOnAnyError = true,
                MaxTimeout = DEFAULT_RESPONSE_TIMEOUT_MS,
                Proxy = Utilities.Utils.GetProxy(_proxyconfig)
            };

            if (SKIP_SSL)
            {
                options.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
            }

            var req = new RestSharp.RestRequest("credentials/sync", RestSharp.Method.Get);
            req.AddHeader("Content-Type", "application/json");
            req.AddHeader("Authorization", Token);
            req.AddHeader("Accept", "application/json");
            req.AddJsonBody(new System.Collections.Generic.Dictionary<string, dynamic>() { { "credentials", syncRequest } });

            using var client = new RestSharp.RestClient(options);
            var response = client.Post(req);
            var content = Newtonsoft.Json.Linq.JObject.Parse(response.Content);

            foreach (var cred in content["credentials"])
            {
                if (cred["hasOfflineAccess"] == null)
                {
                    syncResult.Add(new CredentialSyncResponse()
                    {
                        ID = (string)cred["credentialId"],
                        SignCount = (int)cred["cryptoCounter"]
                    });
                }
            }

            return syncResult;
        }

        /// <summary>
        /// Sends the IDs of the given security keys to devices/sync and returns the server's PIN
        /// state for each device entry that has no hasOfflineAccess key. Afterwards every stored
        /// SecurityKey with SyncRequired set is cleared and saved, including keys that were not in
        /// the request. An exception earlier in the method leaves those flags untouched.
        /// </summary>
        public System.Collections.Generic.List<SecurityKeySyncResponse> SyncSecurityKeys(SecurityKeySyncRequest[] request)
        {
            System.Collections.Generic.List<SecurityKeySyncResponse> syncResult = new System.Collections.Generic.List<SecurityKeySyncResponse>();
            System.Collections.Generic.List<dynamic> syncRequest = new System.Collections.Generic.List<dynamic>();

            foreach (var device in request)
            {
                syncRequest.Add(device.ID);
            }

            var options = new RestSharp.RestClientOptions(ServerAddress)
            {
                ThrowOnAnyError = true,
                MaxTimeout = DEFAULT_RESPONSE_TIMEOUT_MS,
                Proxy = Utilities.Utils.GetProxy(_proxyconfig)
            };

            if (SKIP_SSL)
            {
                options.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
            }

            var req = new RestSharp.RestRequest("devices/sync", RestSharp.Method.Get);
            req.AddHeader("Content-Type", "application/json");
            req.AddHeader("Authorization", Token);
            req.AddHeader("Accept", "application/json");
            req.AddJsonBody(new System.Collections.Generic.Dictionary<string, dynamic> { { "securityKeyDevices", syncRequest } });

            using var client = new RestSharp.RestClient(options);
            var response = client.Post(req);
            var content = Newtonsoft.Json.Linq.JObject.Parse(response.Content);

            foreach (var dev in content["securityKeyDevices"])
            {
                if (dev["hasOfflineAccess"] == null)
                {
                    if (dev["pinStatus"] == null)
                    {
                        // Writing a default of true into the JToken lets the later bool cast
                        // succeed when pinStatus is absent. retries, maxAttempts and expireTime
                        // get no such default and must be present.
                        dev["pinStatus"] = true;
                    }

                    syncResult.Add(new SecurityKeySyncResponse()
                    {
                        ID = (string)dev["deviceId"],
                        CredentialID = (string)dev["credentialId"],
                        Pin = (string)dev["pin"],
                        Retries = (int)dev["retries"],
                        MaxAttempts = (int)dev["maxAttempts"],
                        ExpireTime = (long)dev["expireTime"],
                        PinStatus = (bool)dev["pinStatus"],
                    });
                }
            }

            foreach (var dev in DB.Model.SecurityKey.FindAll())
            {
                if (dev.SyncRequired)
                {
                    dev.SyncRequired = false;
                    dev.Save();
                }
            }

            return syncResult;
        }

        /// <summary>
        /// Tells the server that an enrollment with this challenge has started. It returns true
        /// only on HTTP 200, and false on another status or an exception, both logged.
        /// </summary>
        public bool SendBiometricEnrollmentStartAcknowledge(string challenge, int thirdParty)
        {
            var options = new RestSharp.RestClientOptions(ServerAddress)
            {
                ThrowOnAnyError = true,
                MaxTimeout = DEFAULT_RESPONSE_TIMEOUT_MS,
                Proxy = Utilities.Utils.GetProxy(_proxyconfig)
            };

            if (SKIP_SSL)
            {
                options.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
            }
            using var client = new RestSharp.RestClient(options);
            var request = new RestSharp.RestRequest("fingerprint/enrollment/start", RestSharp.Method.Post);
            request.AddHeader("Authorization", Token);
            request.AddHeader("Content-Type", "application/json");

            // For example, challenge "abc" and thirdParty 1 serialise as
            // {"challenge":"abc","thirdParty":1}.
            System.Collections.Generic.Dictionary<string, dynamic> req = new System.Collections.Generic.Dictionary<string, dynamic>()
            {
                {
                    "challenge", challenge
                },
                {
                    "thirdParty", thirdParty
                },
            };

            request.AddJsonBody(req);

            try
            {
                var response = client.Post(request);
                if (response.StatusCode == HttpStatusCode.OK)
                { /*Response OK 200*/
                    Logger.Log.Info("Successfully sent the EnrollmentStart.");
                    return true;
                }

                Logger.Log.Error($"Sending the enrollment start aknowledge failed with status code: {response.StatusCode}");
                return false;
            }
            catch(Exception e)
            {
                Logger.Log.Error($"Enrollment start aknowledge could not be sent: Error: {e}");
                return false;
            }
        }

        /// <summary>
        /// Cancels the enrollment with a PUT to a URL that carries the challenge as a path segment;
        /// no body is sent. It returns true only on HTTP 200.
        /// </summary>
        public bool SendBiometricEnrollmentCancel(string challenge)
        {

            var options = new RestSharp.RestClientOptions(ServerAddress)
            {
                ThrowOnAnyError = true,
                MaxTimeout = DEFAULT_RESPONSE_TIMEOUT_MS,
                Proxy = Utilities.Utils.GetProxy(_proxyconfig)
            };

            if (SKIP_SSL)
            {
                options.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
            }
            using var client = new RestSharp.RestClient(options);
            var request = new RestSharp.RestRequest($"fingerprint/enrollment/cancel/{challenge}", RestSharp.Method.Put);
            request.AddHeader("Authorization", Token);
            request.AddHeader("Content-Type", "application/json");

            try
            {
                var response = client.Put(request);
                if (response.StatusCode == HttpStatusCode.OK)
                { /*Response OK 200*/
                    Logger.Log.Info("Successfully sent the EnrollmentStop.");
                    return true;
                }

                Logger.Log.Error($"Sending the enrollment stop failed with status code: {response.StatusCode}");
                return false;
            }
            catch(Exception e)
            {
                Logger.Log.Error($"Enrollment stop could not be sent: Error: {e}");
                return false;
            }
        }

        /// <summary>
        /// Posts the enrollment data strings with their challenge to fulfill. It returns true only
        /// on HTTP 200, and false on another status or an exception. Each string is first written
        /// to the console.
        /// </summary>
        public bool SendBiometricEnrollmentResult(string challenge, string[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                Console.WriteLine("Data: " + data[i]);
            }

            var options = new RestSharp.RestClientOptions(ServerAddress)
            {
                ThrowOnAnyError = true,
                MaxTimeout = DEFAULT_RESPONSE_TIMEOUT_MS,
                Proxy = Utilities.Utils.GetProxy(_proxyconfig)
            };

            if (SKIP_SSL)
            {
                options.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
            }
            using var client = new RestSharp.RestClient(options);
            var request = new RestSharp.RestRequest("fingerprint/enrollment/fulfill", RestSharp.Method.Post);
            request.AddHeader("Authorization", Token);
            request.AddHeader("Content-Type", "application/json");

            // data serialises as a JSON array of the strings, in input order.
            System.Collections.Generic.Dictionary<string, dynamic>  req = new System.Collections.Generic.Dictionary<string, dynamic>()
            {
                {
                    "challenge", challenge
                },
                {
                    "data", data
                },
            };

            request.AddJsonBody(req);

            try
            {
                var response = client.Post(request);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Logger.Log.Info("Successfully sent the Enrollment Result.");
                    return true;
                }

                Logger.Log.Error($"Sending the enrollment result failed with status code: {response.StatusCode}");
                return false;
            }
            catch(Exception e)
            {
                Logger.Log.Error($"Enrollment result could not be sent: Error: {e}");
                return false;
            }
        }
    }
}
