// Stand-in for the vendor's online authenticator: answers the CTAP 2.0 requests (GetInfo,
// MakeCredential, GetAssertion, ClientPin getRetries) that the service forwards for a security-key
// ID, as BLE frames (0x83, two-byte length, payload), and keeps the credentials it makes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Fido.CTAP;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PeterO.Cbor;

namespace AccesskeyServer
{
    public class ServerCredential
    {
        public string Id, SecurityKeyId, RpId, RpName, UserId, UserName, UserDisplayName, Token;
        public ECPrivateKeyParameters Key;
        public int Counter;
    }

    public class ServerSecurityKey
    {
        public string Id, Pin;
        public int Retries = 8, MaxAttempts = 8;
        public bool PinStatus { get { return Pin != null; } }
        /// <summary>Hex of LEFT(SHA-256(PIN), 16), as the offline credential carries it.</summary>
        public string PinHash { get { return Pin == null ? null : Hex(Sha256(Encoding.UTF8.GetBytes(Pin)).Take(16).ToArray()); } }
        public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        public static byte[] Sha256(byte[] data) { using (var sha = SHA256.Create()) return sha.ComputeHash(data); }
    }

    public class Authenticator
    {
        const byte Ok = 0x00, InvalidCommand = 0x01, InvalidCbor = 0x12, NoCredentials = 0x2E, InvalidSubcommand = 0x3E;
        static readonly byte[] Aaguid = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

        public readonly Dictionary<string, ServerCredential> Credentials = new Dictionary<string, ServerCredential>();
        public readonly Dictionary<string, ServerSecurityKey> SecurityKeys = new Dictionary<string, ServerSecurityKey>();

        /// <summary>The security key known by this ID; its PIN comes from ACCESSKEY_SERVER_PINS ("id=pin;id=pin").</summary>
        public ServerSecurityKey SecurityKey(string id)
        {
            if (!SecurityKeys.TryGetValue(id, out ServerSecurityKey key))
            {
                string pins = Environment.GetEnvironmentVariable("ACCESSKEY_SERVER_PINS") ?? "";
                string pin = pins.Split(';').Select(p => p.Split('=')).Where(p => p.Length == 2 && p[0] == id).Select(p => p[1]).FirstOrDefault();
                SecurityKeys[id] = key = new ServerSecurityKey { Id = id, Pin = pin };
            }
            return key;
        }

        public static string Frame(byte status, CBORObject body)
        {
            byte[] payload = new[] { status }.Concat(body == null ? new byte[0] : body.EncodeToBytes()).ToArray();
            return "83" + payload.Length.ToString("x4") + ServerSecurityKey.Hex(payload);
        }

        public string GetInfo(ServerSecurityKey key)
        {
            CBORObject options = CBORObject.NewMap().Add("rk", true).Add("up", true).Add("plat", false).Add("clientPin", key.PinStatus);
            return Frame(Ok, CBORObject.NewMap().Add(1, CBORObject.NewArray().Add("FIDO_2_0")).Add(3, Aaguid).Add(4, options).Add(5, 1200).Add(6, CBORObject.NewArray().Add(1)));
        }

        /// <summary>Answers one request frame for a security key; the credential it used, if any, comes out.</summary>
        public string Process(string securityKeyId, string requestFrame, out ServerCredential used)
        {
            used = null;
            ServerSecurityKey key = SecurityKey(securityKeyId);
            byte[] frame = CtapBle.FromHex(requestFrame);
            if (frame.Length < 4 || frame[0] != 0x83)
                return Frame(InvalidCommand, null);
            byte command = frame[3];
            CBORObject request;
            try { request = frame.Length > 4 ? CBORObject.DecodeFromBytes(frame.Skip(4).ToArray()) : CBORObject.NewMap(); }
            catch (CBORException) { return Frame(InvalidCbor, null); }
            switch (command)
            {
                case 0x04:
                    return GetInfo(key);
                case 0x01:
                    used = MakeCredential(key, request);
                    // This MakeCredential ignores clientDataHash, pubKeyCredParams, excludeList
                    // and any PIN fields. It always makes a P-256 ES256 key and answers with
                    // "none" attestation and an empty statement, unlike a CTAP 2.0 authenticator,
                    // which honours excludeList and pinAuth.
                    return Frame(Ok, CBORObject.NewMap().Add(1, "none").Add(2, AuthData(used, true)).Add(3, CBORObject.NewMap()));
                case 0x02:
                    string rpId = request[1].AsString();
                    var allowed = request.ContainsKey(3) ? request[3].Values.Select(d => ServerSecurityKey.Hex(d["id"].GetByteString())).ToList() : null;
                    // Only one matching credential is returned even when several match, without
                    // the numberOfCredentials field CTAP 2.0 adds in that case. No pinAuth or user
                    // check is made, and the flags never set UV.
                    used = Credentials.Values.FirstOrDefault(c => c.SecurityKeyId == securityKeyId && c.RpId == rpId && (allowed == null || allowed.Contains(c.Id)));
                    if (used == null)
                        return Frame(NoCredentials, null);
                    used.Counter++;
                    byte[] authData = AuthData(used, false);
                    ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
                    signer.Init(true, used.Key);
                    byte[] signed = authData.Concat(request[2].GetByteString()).ToArray();
                    signer.BlockUpdate(signed, 0, signed.Length);
                    return Frame(Ok, CBORObject.NewMap()
                        .Add(1, CBORObject.NewMap().Add("type", "public-key").Add("id", CtapBle.FromHex(used.Id)))
                        .Add(2, authData).Add(3, signer.GenerateSignature())
                        .Add(4, CBORObject.NewMap().Add("id", CtapBle.FromHex(used.UserId))));
                case 0x06:
                    // Only getRetries (subcommand 1) is answered, and Retries never changes. A
                    // CTAP 2.0 authenticator with clientPin also supports getKeyAgreement, setPIN,
                    // changePIN and getPINToken, which get an invalid-subcommand status here.
                    if (request.ContainsKey(2) && request[2].AsInt32() == 1)
                        return Frame(Ok, CBORObject.NewMap().Add(3, key.Retries));
                    return Frame(InvalidSubcommand, null);
                default:
                    return Frame(InvalidCommand, null);
            }
        }

        ServerCredential MakeCredential(ServerSecurityKey key, CBORObject request)
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(ECNamedCurveTable.GetOid("P-256"), new SecureRandom()));
            var credential = new ServerCredential
            {
                Id = ServerSecurityKey.Hex(Guid.NewGuid().ToByteArray()),
                SecurityKeyId = key.Id,
                RpId = request[2]["id"].AsString(),
                RpName = request[2].ContainsKey("name") ? request[2]["name"].AsString() : null,
                UserId = ServerSecurityKey.Hex(request[3]["id"].GetByteString()),
                UserName = request[3].ContainsKey("name") ? request[3]["name"].AsString() : null,
                UserDisplayName = request[3].ContainsKey("displayName") ? request[3]["displayName"].AsString() : null,
                Token = Guid.NewGuid().ToString("N"),
                Key = (ECPrivateKeyParameters)generator.GenerateKeyPair().Private
            };
            Credentials[credential.Id] = credential;
            return credential;
        }

        static byte[] AuthData(ServerCredential credential, bool attested)
        {
            var data = new List<byte>(ServerSecurityKey.Sha256(Encoding.UTF8.GetBytes(credential.RpId)));
            data.Add((byte)(attested ? 0x41 : 0x01));
            data.AddRange(Enumerable.Reverse(BitConverter.GetBytes(credential.Counter)));
            if (attested)
            {
                byte[] id = CtapBle.FromHex(credential.Id);
                data.AddRange(Aaguid);
                data.Add((byte)(id.Length >> 8));
                data.Add((byte)id.Length);
                data.AddRange(id);
                var q = credential.Key.Parameters.G.Multiply(credential.Key.D).Normalize();
                data.AddRange(CBORObject.NewMap().Add(1, 2).Add(3, -7).Add(-1, 1)
                    .Add(-2, q.AffineXCoord.GetEncoded()).Add(-3, q.AffineYCoord.GetEncoded()).EncodeToBytes());
            }
            return data.ToArray();
        }

        public static string PublicKey(ECPrivateKeyParameters key)
        {
            var q = new ECPublicKeyParameters(key.Parameters.G.Multiply(key.D).Normalize(), key.Parameters);
            return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(q).GetDerEncoded());
        }
    }
}
