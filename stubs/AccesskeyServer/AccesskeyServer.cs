// Stand-in for the vendor's cloud (access-key REST API under /apis/access-key-cli/v1 and /v2, the
// smartphone API's "apps" and its relay socket at .../v1/socket, see Relay.cs).
// It keeps apps, tokens, credentials and enrollments in memory, acts as the online authenticator
// for the security-key IDs it is sent, hands out offline credentials encrypted for the app that
// asks, and checks the Authorization token on every call but "apps".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using WebSocketSharp.Server;
using HttpListenerRequest = WebSocketSharp.Net.HttpListenerRequest;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace AccesskeyServer
{
    public class App
    {
        public string AppId, Token, PublicKey;
    }

    public partial class AccesskeyServer : IDisposable
    {
        public const string AccessKeyPath = "/apis/access-key-cli/";
        readonly HttpServer _http;
        readonly AsymmetricCipherKeyPair _serverKey;
        readonly object _lock = new object();
        public readonly Dictionary<string, App> Apps = new Dictionary<string, App>();
        public readonly Authenticator Authenticator = new Authenticator();
        public readonly List<string> OfflineLogs = new List<string>();
        public readonly Dictionary<string, string> Enrollments = new Dictionary<string, string>();
        /// <summary>What the service sent over the relay socket, in order.</summary>
        public readonly List<JObject> RelayedRequests = new List<JObject>();

        public AccesskeyServer(int port)
        {
            Port = port;
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(ECNamedCurveTable.GetOid("P-256"), new SecureRandom()));
            _serverKey = generator.GenerateKeyPair();
            _http = new HttpServer(IPAddress.Loopback, port);
            _http.OnGet += (sender, e) => Handle(e);
            _http.OnPost += (sender, e) => Handle(e);
            _http.OnPut += (sender, e) => Handle(e);
            _http.AddWebSocketService(AccessKeyPath + "v1/socket", () => new Relay(this));
            _http.Start();
        }

        public int Port { get; }
        public string AccessKeyAddress { get { return string.Format("http://127.0.0.1:{0}{1}v1", Port, AccessKeyPath); } }

        public void Dispose() { _http.Stop(); }

        public App FindApp(string token)
        {
            lock (_lock)
                return Apps.Values.FirstOrDefault(a => a.Token == token);
        }

        /// <summary>Runs an action on the server's state, one at a time.</summary>
        public T Locked<T>(Func<T> action)
        {
            lock (_lock)
                return action();
        }

        void Handle(HttpRequestEventArgs e)
        {
            int status = 200;
            JToken answer;
            try
            {
                string body;
                using (var reader = new StreamReader(e.Request.InputStream))
                    body = reader.ReadToEnd();
                lock (_lock)
                    answer = Route(e.Request, e.Request.Url.AbsolutePath, body, ref status);
            }
            catch (Exception error)
            {
                status = 400;
                answer = new JObject { ["error"] = error.Message };
            }
            byte[] bytes = Encoding.UTF8.GetBytes((answer ?? new JObject()).ToString());
            e.Response.StatusCode = status;
            e.Response.ContentType = "application/json";
            e.Response.ContentLength64 = bytes.Length;
            e.Response.OutputStream.Write(bytes, 0, bytes.Length);
            e.Response.Close();
        }

        JToken Route(HttpListenerRequest request, string path, string body, ref int status)
        {
            if (path.StartsWith(AccessKeyPath))
            {
                string route = path.Substring(AccessKeyPath.Length + 3);
                if (route == "apps")
                    return CreateApp(body);
                App app = Apps.Values.FirstOrDefault(a => a.Token == request.Headers["Authorization"]);
                if (app == null)
                {
                    status = 401;
                    return new JObject { ["error"] = "invalid token" };
                }
                return AccessKey(app, request, route, body, ref status);
            }
            status = 404;
            return null;
        }

        JToken CreateApp(string body)
        {
            JObject data = JObject.Parse(body);
            var app = new App { AppId = Guid.NewGuid().ToString(), Token = Guid.NewGuid().ToString("N"), PublicKey = (string)data["publicKey"] };
            Apps[app.AppId] = app;
            return new JObject { ["appId"] = app.AppId, ["token"] = app.Token, ["publicKey"] = Authenticator.PublicKey((ECPrivateKeyParameters)_serverKey.Private) };
        }

        JToken AccessKey(App app, HttpListenerRequest request, string route, string body, ref int status)
        {
            if (route == "security-keys/execute-request")
            {
                Dictionary<string, string> form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p.Length > 1 ? p[1].Replace('+', ' ') : ""));
                ServerSecurityKey key = Authenticator.SecurityKey(form["id"]);
                var answer = new JObject { ["msgResponse"] = Authenticator.Process(form["id"], form["msgRequest"], out ServerCredential used), ["getInfo"] = Authenticator.GetInfo(key) };
                if (used != null)
                    answer["offline"] = new JObject { ["hasOfflineAccess"] = true, ["credentialId"] = used.Id, ["deviceId"] = key.Id };
                return answer;
            }
            if (route.StartsWith("credentials/") && route != "credentials/sync")
            {
                if (!Authenticator.Credentials.TryGetValue(route.Substring("credentials/".Length), out ServerCredential credential))
                {
                    status = 404;
                    return null;
                }
                string counter = request.QueryString["cryptoCounter"];
                if (counter != null)
                    credential.Counter = Math.Max(credential.Counter, int.Parse(counter));
                return OfflineCredential(app, credential, string.Equals(request.QueryString["encrypted"], "true", StringComparison.OrdinalIgnoreCase));
            }
            switch (route)
            {
                case "credentials/sync":
                    var credentials = new JArray();
                    foreach (JToken sent in JObject.Parse(body)["credentials"])
                    {
                        if (Authenticator.Credentials.TryGetValue((string)sent["credentialId"], out ServerCredential known))
                        {
                            known.Counter = Math.Max(known.Counter, (int)sent["cryptoCounter"]);
                            credentials.Add(new JObject { ["credentialId"] = known.Id, ["cryptoCounter"] = known.Counter });
                        }
                    }
                    return new JObject { ["credentials"] = credentials };
                case "devices/sync":
                    var devices = new JArray();
                    foreach (JToken id in JObject.Parse(body)["securityKeyDevices"])
                    {
                        Authenticator.SecurityKeys.TryGetValue((string)id, out ServerSecurityKey key);
                        ServerCredential credential = Authenticator.Credentials.Values.FirstOrDefault(c => c.SecurityKeyId == key?.Id);
                        if (credential != null)
                            devices.Add(new JObject { ["deviceId"] = key.Id, ["credentialId"] = credential.Id, ["pin"] = key.PinHash, ["retries"] = key.Retries, ["maxAttempts"] = key.MaxAttempts, ["expireTime"] = ExpireTime, ["pinStatus"] = key.PinStatus });
                    }
                    return new JObject { ["securityKeyDevices"] = devices };
                case "logs/sync":
                    OfflineLogs.Add(body);
                    return new JObject();
                case "fingerprint/enrollment/start":
                    JObject start = JObject.Parse(body);
                    Enrollments[(string)start["challenge"]] = "started";
                    return new JObject();
                case "fingerprint/enrollment/fulfill":
                    JObject fulfill = JObject.Parse(body);
                    if (!Enrollments.ContainsKey((string)fulfill["challenge"]) || fulfill["data"] == null)
                    {
                        status = 404;
                        return null;
                    }
                    Enrollments[(string)fulfill["challenge"]] = "fulfilled";
                    return new JObject();
            }
            if (route.StartsWith("fingerprint/enrollment/cancel/"))
            {
                string challenge = route.Substring("fingerprint/enrollment/cancel/".Length);
                if (!Enrollments.Remove(challenge))
                    status = 404;
                return null;
            }
            status = 404;
            return null;
        }

        /// <summary>Offline credentials stay valid for a week.</summary>
        static long ExpireTime { get { return DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeMilliseconds(); } }

        JObject OfflineCredential(App app, ServerCredential credential, bool encrypted)
        {
            ServerSecurityKey key = Authenticator.SecurityKey(credential.SecurityKeyId);
            var answer = new JObject
            {
                ["credentialId"] = credential.Id, ["deviceId"] = key.Id, ["cryptoCounter"] = credential.Counter,
                ["retries"] = key.Retries, ["pin"] = key.PinHash, ["maxAttempts"] = key.MaxAttempts,
                ["expireTime"] = ExpireTime, ["pinStatus"] = key.PinStatus
            };
            if (encrypted)
            {
                answer["credRandom"] = ServerSecurityKey.Hex(ServerSecurityKey.Sha256(Encoding.UTF8.GetBytes(credential.Id + "random")));
                answer["privateKey"] = EncryptFor(app, ServerSecurityKey.Hex(Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, credential.Key.D)));
                answer["publicKey"] = Authenticator.PublicKey(credential.Key);
                answer["userId"] = credential.UserId;
                answer["userName"] = credential.UserName;
                answer["userDisplayName"] = credential.UserDisplayName;
                answer["rpId"] = credential.RpId;
                answer["rpName"] = credential.RpName;
                answer["token"] = credential.Token;
            }
            return answer;
        }

        /// <summary>base64(IV || AES-256-CBC(text)) under SHA-256 of the ECDH x coordinate with the app's key.</summary>
        string EncryptFor(App app, string text)
        {
            var agreement = new ECDHBasicAgreement();
            agreement.Init(_serverKey.Private);
            byte[] x = agreement.CalculateAgreement((ECPublicKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(app.PublicKey))).ToByteArrayUnsigned();
            byte[] padded = new byte[32];
            Array.Copy(x, 0, padded, 32 - x.Length, x.Length);
            using (Aes aes = Aes.Create())
            {
                aes.Key = ServerSecurityKey.Sha256(padded);
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

    }
}
