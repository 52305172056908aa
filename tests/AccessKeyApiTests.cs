/*
 * Tests AccessKeyApi against a local server started on a free port for each test instance. The
 * constructor registers the app's public key through a token-less client and keeps the returned
 * token for the client every test uses. One test sends a registration frame and then opens the
 * offline private key the server returns. Another syncs credentials and security keys against a
 * locally saved key. The last checks log and biometric-enrollment calls and that a client with a
 * wrong token is refused.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using DB.Model;
using Encryption;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using PeterO.Cbor;
using ServerApi.AccessKey;
using Xunit;

namespace Tests
{
    /// <summary>AccessKeyApi against the stand-in of the vendor's server.</summary>
    public class AccessKeyApiTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own server, and
        /// Dispose closes it.
        /// </summary>
        readonly AccesskeyServer.AccesskeyServer _server = new AccesskeyServer.AccesskeyServer(Stands.FreePort());
        readonly ECDsaCrypto _appKey = new ECDsaCrypto("com.daldabex.ecdh.default");
        readonly AccessKeyApi _api;
        readonly InitResponse _init;

        public AccessKeyApiTests()
        {
            _init = new AccessKeyApi(_server.AccessKeyAddress).InitRequest("1.0", _appKey.PublicKey);
            _api = new AccessKeyApi(_server.AccessKeyAddress, _init.Token);
        }

        public void Dispose() { _server.Dispose(); }

        static string MakeCredentialFrame(string rpId)
        {
            byte[] cbor = Stands.MakeCredential(rpId).EncodeToBytes();
            // Frame traced for a 100-byte CBOR body: "83", then the length 101 as four lowercase
            // hex digits "0065", then "01" (the makeCredential command, counted in the length),
            // then the body as uppercase hex with the dashes removed.
            return "83" + (cbor.Length + 1).ToString("x4") + "01" + BitConverter.ToString(cbor).Replace("-", "");
        }

        RestApiResponse Process(string securityKeyId, string frame, ushort taskID)
        {
            // The assertion right after Process needs the response event to be raised before
            // Process returns. Handlers are never removed, so each call adds one more, and each
            // one writes only its own local.
            RestApiResponse? answer = null;
            _api.OnResponseEventHandler += (sender, response) => answer = response;
            _api.Process(new RestApiRequest { TaskID = taskID, ID = securityKeyId, Type = 2, Data = frame });
            Assert.NotNull(answer);
            return answer.Value;
        }

        [Fact]
        public void RegisteredAppGetsAnswersAndAnOfflineCredentialItCanOpen()
        {
            Assert.False(string.IsNullOrEmpty(_init.AppID));
            Assert.False(string.IsNullOrEmpty(_init.PublicKey));

            RestApiResponse made = Process("card-1", MakeCredentialFrame("example.com"), 42);
            Assert.Equal(42, made.TaskID);
            Assert.StartsWith("83", made.MsgResponse);
            // Characters 6 and 7 are the first payload byte after "83" and the four-digit length,
            // the status byte, which must be 00.
            Assert.Equal("00", made.MsgResponse.Substring(6, 2));
            Assert.True(made.OfflineAccess.Value.HasOfflineAccess);

            OfflineCredential offline = _api.GetOfflineCredential(made.OfflineAccess.Value.CredentialID, made.OfflineAccess.Value.DeviceID, true);
            // Deriving the shared secret from the server's public key must come before Decrypt,
            // which yields the private scalar as hex.
            _appKey.GenerateSharedSecret(_init.PublicKey);
            string privateKey = _appKey.Decrypt(offline.PrivateKey, PaddingMode.PKCS7);
            var d = new Org.BouncyCastle.Math.BigInteger(privateKey, 16);
            var publicKey = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(offline.PublicKey));
            // Q must equal G multiplied by d. Normalize turns both points into affine form so the
            // comparison holds for the same point.
            Assert.Equal(publicKey.Q.Normalize(), publicKey.Parameters.G.Multiply(d).Normalize());
        }

        [Fact]
        public void SyncReturnsTheServersValuesAndClearsSyncRequired()
        {
            RestApiResponse made = Process("card-2", MakeCredentialFrame("example.org"), 1);
            string credentialId = made.OfflineAccess.Value.CredentialID;
            // The key is saved locally with SyncRequired set so the test can see SyncSecurityKeys
            // clear the flag.
            new SecurityKey { Id = "card-2", CredentialId = credentialId, SyncRequired = true }.Save();

            // The test expects "gone" to be unknown to the server and dropped, so Single sees only
            // the real credential.
            var credentials = _api.SyncCredentials(new[] { new CredentialSyncRequest { CredentialID = credentialId, SignCount = 5 }, new CredentialSyncRequest { CredentialID = "gone", SignCount = 1 } });
            Assert.Equal(credentialId, credentials.Single().ID);
            Assert.Equal(5, credentials.Single().SignCount);

            var keys = _api.SyncSecurityKeys(new[] { new SecurityKeySyncRequest { ID = "card-2" } });
            Assert.Equal(credentialId, keys.Single().CredentialID);
            Assert.Equal(8, keys.Single().Retries);
            Assert.False(SecurityKey.FindById("card-2").SyncRequired);
            // Removes the row so the shared database holds nothing from this test.
            SecurityKey.Delete("card-2");
        }

        [Fact]
        public void LogsAndEnrollmentsAreAcceptedAndAWrongTokenIsRefused()
        {
            Assert.True(_api.SendOfflineLogs("[{\"credentialId\":\"c\"}]"));
            Assert.True(_api.SendBiometricEnrollmentStartAcknowledge("challenge-1", 0));
            Assert.True(_api.SendBiometricEnrollmentResult("challenge-1", new[] { "template" }));
            // Cancelling a challenge that was never started must fail, unlike the acknowledge and
            // result calls for challenge-1.
            Assert.False(_api.SendBiometricEnrollmentCancel("unknown"));
            Assert.False(new AccessKeyApi(_server.AccessKeyAddress, "wrong").SendOfflineLogs("[]"));
        }
    }
}
