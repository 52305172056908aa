/*
 * Registers this machine with the smartphone server over REST and, when asked to, holds the relay
 * socket used to reach the phones. InitRequest returns the app ID and token as an InitResponse.
 * SocketIO is null when the constructor was told not to use it.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace ServerApi.SmartPhone
{
    public struct InitResponse
    {
        public string AppID { get; set; }
        public string Token { get; set; }

        public override string ToString()
        {
            // Doubled braces are literal braces in the interpolated string, giving "{ AppID: ...,
            // Token: ... }".
            return $"{{ AppID: {AppID}, Token: {Token} }}";
        }
    }

    /// <summary>Client of the smartphone API: registration over REST, requests to the phone over the relay socket.</summary>
    public class SmartPhoneApi
    {
        public const int DEFAULT_RESPONSE_TIMEOUT_MS = 10000;
        public readonly string ServerAddress;
        public readonly SocketIO SocketIO;
        private readonly ProxyConfig _proxyConfig;

        public SmartPhoneApi(string serverAddress, string token, bool useSocketIO, ProxyConfig proxy)
        {
            ServerAddress = serverAddress;
            _proxyConfig = proxy;
            // Without a socket the field stays null, so callers must check it before subscribing
            // or sending.
            if (useSocketIO)
                SocketIO = new SocketIO(serverAddress, token, proxy);
        }

        /// <summary>
        /// No certificate option is applied here. Errors are not caught, and the status code is not
        /// checked before the body is parsed.
        /// </summary>
        public InitResponse InitRequest(string appVersion)
        {
            var options = new RestClientOptions(ServerAddress)
            {
                ThrowOnAnyError = true,
                MaxTimeout = DEFAULT_RESPONSE_TIMEOUT_MS,
                Proxy = Utilities.Utils.GetProxy(_proxyConfig)
            };
            var request = new RestRequest("apps", Method.Post);
            request.AddStringBody(new JObject
            {
                ["uniqueId"] = Utilities.Utils.MakeUUID(),
                ["appversion"] = appVersion,
                ["PCName"] = Environment.MachineName,
                ["userName"] = Utilities.Utils.GetUserName()
            }.ToString(), DataFormat.Json);
            using var client = new RestClient(options);
            RestResponse response = client.Post(request);
            JObject content = JObject.Parse(response.Content);
            // Fields missing from the answer become null.
            return new InitResponse { AppID = (string)content["appId"], Token = (string)content["token"] };
        }
    }
}
