/*
 * Exercises the CTAP layer in process: CTAPHID framing and reassembly, GetAssertion answered from
 * an offline credential, and the ClientPIN retry counter. The constructor saves a Credential and a
 * SecurityKey that points to it. The stored PIN is the lowercase hex of the first 16 bytes of
 * SHA-256 of "1234", with 3 retries. Dispose deletes both records by id, so every test starts with
 * 3 retries and sign count 5. Stands builds the CBOR requests and runs the PIN-token exchange.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DB.Model;
using Fido.Command;
using Fido.CTAP;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using PeterO.Cbor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit creates a new instance per test and disposes it afterwards, so each test gets fresh
    /// records.
    /// </summary>
    public class FidoTests : IDisposable
    {
        readonly string _id = "fido-" + Guid.NewGuid().ToString("N");
        readonly string _credentialId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// The private scalar D is stored as base-16 text in the Credential, and the public half
        /// checks the returned signature.
        /// </summary>
        readonly AsymmetricCipherKeyPair _credentialKey = Stands.NewKey();

        static byte[] Sha256(byte[] data) { using (var sha = SHA256.Create()) return sha.ComputeHash(data); }
        /// <summary>
        /// Gives lowercase hex with no separators. For example, bytes 0x0A, 0xFF give "0aff".
        /// </summary>
        static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }

        /// <summary>A security key with an offline credential for example.com, its PIN "1234" and 3 retries.</summary>
        public FidoTests()
        {
            new Credential { Id = _credentialId, RPId = "example.com", UserId = "0707", SignCount = "5", PrivateKey = ((ECPrivateKeyParameters)_credentialKey.Private).D.ToString(16) }.Save();
            // ExpireTime is one day ahead so the offline credential is valid. The HasOffline test
            // moves it.
            new SecurityKey { Id = _id, CredentialId = _credentialId, Pin = Hex(Sha256(Encoding.UTF8.GetBytes("1234")).Take(16).ToArray()), Retries = "3", MaxAttempts = "3", PinStatus = true, ExpireTime = DateTime.Now.AddDays(1).ToString() }.Save();
        }

        public void Dispose()
        {
            SecurityKey.Delete(_id);
            Credential.Delete(_credentialId);
        }

        static byte[] GetAssertion(string rpId, byte[] clientDataHash, byte[] pinAuth = null)
        {
            // Gives the request without the command byte, which is the form each command's Process
            // takes.
            return Stands.GetAssertion(rpId, clientDataHash, pinAuth).EncodeToBytes();
        }

        [Fact]
        public void RequestOverSeveralReportsReassemblesAndALongAnswerSplitsBack()
        {
            byte[] channel = { 1, 2, 3, 4 };
            // The payload is command byte 0x02, the request, then 100 zero bytes, which is long
            // enough to need more than two 64-byte reports.
            byte[] payload = new byte[] { 0x02 }.Concat(GetAssertion("example.com", new byte[32])).Concat(new byte[100]).ToArray();
            // The payload length is split into a high and a low byte. For example, a length of 300
            // gives 0x01 and 0x2C.
            var reports = new CtapHid(channel, CtapHidUtils.CTAPHID_CBOR, (byte)(payload.Length >> 8), (byte)payload.Length, payload).ToPackets();
            Assert.True(reports.Count > 2 && reports.All(r => r.Length == 64));

            // This holds only the first report. Its length header says more is due, so the message
            // stays incomplete until every continuation is appended.
            var received = new CtapHid(reports[0]);
            Assert.False(CtapHidUtils.IsPacketReceivedCompletely(received));
            foreach (byte[] report in reports.Skip(1))
                received.Append(report);
            Assert.True(CtapHidUtils.IsPacketReceivedCompletely(received));
            Assert.Equal(payload, received.Data);
            Assert.True(CtapHidUtils.IsGetAssertion(received));
            // Appending report 2 right after report 0 skips report 1, and the out-of-order
            // continuation throws a CTAPException.
            Assert.Throws<CTAPException>(() => new CtapHid(reports[0]).Append(reports[2]));
        }

        [Fact]
        public void OfflineAssertionVerifiesWithTheCredentialKeyAndCountsUp()
        {
            byte[] clientDataHash = Sha256(new byte[] { 1 });
            // The answer map holds the authenticator data at key 2 and the signature at key 3.
            CBORObject answer = new GetAssertionCommand(_id).Process(GetAssertion("example.com", clientDataHash));
            byte[] authData = answer[2].GetByteString();
            // Bytes 33 to 36 are the big-endian sign counter, after the 32-byte RP id hash and the
            // 1 flags byte. The stored 5 becomes 6, and the new count is saved.
            Assert.Equal(6, (authData[33] << 24) | (authData[34] << 16) | (authData[35] << 8) | authData[36]);
            Assert.Equal("6", Credential.FindById(_credentialId).SignCount);

            ISigner verifier = SignerUtilities.GetSigner("SHA-256withECDSA");
            verifier.Init(false, _credentialKey.Public);
            // The signature covers authData followed by clientDataHash, checked as ECDSA over
            // SHA-256 with the credential's public key.
            byte[] signed = authData.Concat(clientDataHash).ToArray();
            verifier.BlockUpdate(signed, 0, signed.Length);
            Assert.True(verifier.VerifySignature(answer[3].GetByteString()));
            // Without pinAuth the answer's flags do not show user verification.
            Assert.False(CtapHidUtils.HasUV(new CtapHid(new byte[4], CtapHidUtils.CTAPHID_CBOR, answer), CtapHidUtils.PacketType.Response));
        }

        byte[] GetPinToken(string pin)
        {
            // Each ClientPIN request goes straight to ClientPinCommand in process, with no HID
            // transport in between.
            return Stands.GetPinToken(request => new ClientPinCommand(_id).Process(request.EncodeToBytes()), pin);
        }

        [Fact]
        public void RightPinGivesATokenWhosePinAuthMakesUVAndWrongPinsBlock()
        {
            byte[] token = GetPinToken("1234");
            byte[] clientDataHash = Sha256(new byte[] { 2 });
            byte[] pinAuth;
            // pinAuth is the first 16 bytes of HMAC-SHA-256 over clientDataHash, keyed with the
            // PIN token.
            using (var hmac = new HMACSHA256(token))
                pinAuth = hmac.ComputeHash(clientDataHash).Take(16).ToArray();
            CBORObject answer = new GetAssertionCommand(_id).Process(GetAssertion("example.com", clientDataHash, pinAuth));
            Assert.True(CtapHidUtils.HasUV(new CtapHid(new byte[4], CtapHidUtils.CTAPHID_CBOR, answer), CtapHidUtils.PacketType.Response));
            // Sixteen zero bytes are not the right HMAC, so the request is refused.
            Assert.Equal(CtapStatusCode.CTAP2_ERR_PIN_AUTH_INVALID, Assert.Throws<CTAPException>(() => new GetAssertionCommand(_id).Process(GetAssertion("example.com", clientDataHash, new byte[16]))).StatusCode);

            // Retries start at 3. Two wrong PINs give PIN_INVALID and the third gives PIN_BLOCKED.
            // After that, even the right PIN is blocked.
            Assert.Equal(CtapStatusCode.CTAP2_ERR_PIN_INVALID, Assert.Throws<CTAPException>(() => GetPinToken("0000")).StatusCode);
            Assert.Equal(CtapStatusCode.CTAP2_ERR_PIN_INVALID, Assert.Throws<CTAPException>(() => GetPinToken("0000")).StatusCode);
            Assert.Equal(CtapStatusCode.CTAP2_ERR_PIN_BLOCKED, Assert.Throws<CTAPException>(() => GetPinToken("0000")).StatusCode);
            Assert.Equal(CtapStatusCode.CTAP2_ERR_PIN_BLOCKED, Assert.Throws<CTAPException>(() => GetPinToken("1234")).StatusCode);
            // Blocking marks the stored key as needing a sync.
            Assert.True(SecurityKey.FindById(_id).SyncRequired);
            // Map key 1 is the PIN protocol and key 2 the subcommand. getRetries (1) reports 0
            // retries at key 3.
            Assert.Equal(0, new ClientPinCommand(_id).Process(CBORObject.NewMap().Add(1, 1).Add(2, 1).EncodeToBytes())[3].AsInt32());
        }

        [Fact]
        public void HasOfflineOnlyWhenDisconnectedWithAnUnexpiredCredentialOfThatRPAndAKnownExpiry()
        {
            var command = new GetAssertionCommand(_id);
            // The second argument is whether the device is connected. Offline use is allowed only
            // when it is false and the RP matches.
            Assert.True(command.HasOffline(GetAssertion("example.com", new byte[32]), false));
            Assert.False(command.HasOffline(GetAssertion("example.com", new byte[32]), true));
            Assert.False(command.HasOffline(GetAssertion("other.com", new byte[32]), false));

            SecurityKey key = SecurityKey.FindById(_id);
            key.ExpireTime = DateTime.Now.AddMinutes(-1).ToString();
            key.Save();
            Assert.False(command.HasOffline(GetAssertion("example.com", new byte[32]), false));
            // A null ExpireTime counts as an unknown expiry and also refuses offline use.
            key.ExpireTime = null;
            key.Save();
            Assert.False(command.HasOffline(GetAssertion("example.com", new byte[32]), false));
        }
    }
}
