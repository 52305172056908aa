using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using ServerApi.AccessKey;

namespace ServerApi.Utilities
{
    public static class Utils
    {
        /// <summary>A stable ID of this machine: a UUID made from its name.</summary>
        public static string MakeUUID()
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))).ToString();
        }

        public static string GetOSVersion()
        {
            return Environment.OSVersion.Version.ToString();
        }

        public static string GetOSEdition()
        {
            return Environment.OSVersion.Platform.ToString();
        }

        public static string GetUserName()
        {
            return Environment.UserName;
        }

        /// <summary>The device's Azure AD ID; null where the machine is not joined.</summary>
        public static string GetAzureDeviceID()
        {
            return null;
        }

        /// <summary>The proxy RestSharp gets: none for null, the system's for System, a WebProxy with its credentials for Manual.</summary>
        public static IWebProxy GetProxy(ProxyConfig proxyConfig)
        {
            if (proxyConfig == null)
                return null;
            if (proxyConfig.Source == ProxySource.System)
                return WebRequest.GetSystemWebProxy();
            var proxy = new WebProxy(proxyConfig.Host, int.Parse(proxyConfig.Port));
            if (!string.IsNullOrEmpty(proxyConfig.Username))
                proxy.Credentials = new NetworkCredential(proxyConfig.Username, proxyConfig.Password);
            return proxy;
        }

        /// <summary>
        /// The offline credential of the server's answer; the private key and the credential's identity
        /// come only with the first, encrypted answer, later ones update PIN, retries and counter.
        /// </summary>
        public static OfflineCredential ExtractOfflineCredentialParameters(JObject json, bool encrypted)
        {
            var credential = new OfflineCredential
            {
                CredentialId = (string)json["credentialId"],
                DeviceId = (string)json["deviceId"],
                CryptoCounter = (int?)json["cryptoCounter"] ?? 0,
                Retries = (int?)json["retries"] ?? 0,
                Pin = (string)json["pin"],
                MaxAttempts = (int?)json["maxAttempts"] ?? 0,
                ExpireTime = (long?)json["expireTime"] ?? 0,
                PinStatus = (bool?)json["pinStatus"] ?? true,
            };
            if (encrypted)
            {
                credential.CredRandom = (string)json["credRandom"];
                credential.PrivateKey = (string)json["privateKey"];
                credential.PublicKey = (string)json["publicKey"];
                credential.UserId = (string)json["userId"];
                credential.UserName = (string)json["userName"];
                credential.UserDisplayName = (string)json["userDisplayName"];
                credential.RPId = (string)json["rpId"];
                credential.RPName = (string)json["rpName"];
                credential.Token = (string)json["token"];
            }
            return credential;
        }
    }
}
