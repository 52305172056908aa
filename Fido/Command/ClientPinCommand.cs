/*
 * Answers ClientPin requests. getKeyAgreement publishes a per-process P-256 key. getPINToken uses
 * ECDH with the platform's key to decrypt the PIN hash it sends, checks that hash against the
 * stored one under a retry counter, and returns a fresh random token encrypted under the shared
 * secret. The token is kept per security key in a static dictionary, where VerifyPinAuth later
 * checks the pinAuth sent with GetAssertion. A platform must therefore call getKeyAgreement and
 * then getPINToken before any pinAuth verifies, and a process restart discards both the key pair
 * and the tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using DB.Model;
using Fido.CTAP;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using PeterO.Cbor;

namespace Fido.Command
{
    /// <summary>
    /// authenticatorClientPin with PIN protocol one, against the PIN hash and retries stored for the
    /// security key: getRetries, getKeyAgreement and getPINToken.
    /// </summary>
    public class ClientPinCommand : FidoCommand
    {
        const int GetRetries = 1, GetKeyAgreement = 2, GetPinToken = 5;
        static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("P-256");
        static readonly AsymmetricCipherKeyPair s_keyAgreement = NewKeyAgreement();
        /// <summary>
        /// Guarded by locking the dictionary itself. A new getPINToken replaces the previous token
        /// for that security key, so a pinAuth made with the old token fails.
        /// </summary>
        static readonly Dictionary<string, byte[]> s_pinTokens = new Dictionary<string, byte[]>();

        public ClientPinCommand(string securityKeyId) : base(securityKeyId) { }

        static AsymmetricCipherKeyPair NewKeyAgreement()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(Curve), new SecureRandom()));
            return generator.GenerateKeyPair();
        }

        public override CBORObject Process(byte[] cbor)
        {
            CBORObject request = Decode(cbor);
            // Key 1 is the PIN protocol, of which only version 1 is accepted, and key 2 is the
            // subcommand.
            if (!request.ContainsKey(1) || !request.ContainsKey(2))
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_MISSING_PARAMETER);
            if (request[1].AsInt32() != 1)
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_PARAMETER);
            // This check comes before the subcommand, so even getRetries fails with NO_CREDENTIALS
            // for an unknown or expired security key.
            SecurityKey securityKey = ValidSecurityKey() ?? throw new CTAPException(CtapStatusCode.CTAP2_ERR_NO_CREDENTIALS);

            switch (request[2].AsInt32())
            {
                case GetRetries:
                    return CBORObject.NewMap().Add(3, int.Parse(securityKey.Retries ?? "0"));
                case GetKeyAgreement:
                    var q = ((ECPublicKeyParameters)s_keyAgreement.Public).Q.Normalize();
                    // COSE_Key of the key agreement: kty 2 (EC2), alg -25, crv 1 (P-256), with the
                    // 32-byte x and y coordinates under -2 and -3.
                    return CBORObject.NewMap().Add(1, CBORObject.NewMap().Add(1, 2).Add(3, -25).Add(-1, 1)
                        .Add(-2, q.AffineXCoord.GetEncoded()).Add(-3, q.AffineYCoord.GetEncoded()));
                case GetPinToken:
                    return PinToken(securityKey, request);
                default:
                    throw new CTAPException(CtapStatusCode.CTAP2_ERR_INVALID_SUBCOMMAND);
            }
        }

        CBORObject PinToken(SecurityKey securityKey, CBORObject request)
        {
            // Key 3 is the platform's COSE key and key 6 is the encrypted PIN hash.
            if (!request.ContainsKey(3) || !request.ContainsKey(6))
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_MISSING_PARAMETER);
            if (string.IsNullOrEmpty(securityKey.Pin))
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_NOT_SET);
            int retries = int.Parse(securityKey.Retries ?? "0");
            // A counter already at 0 is refused before any decryption, so no further guesses are
            // checked.
            if (retries <= 0)
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_BLOCKED);

            byte[] sharedSecret = SharedSecret(request[3]);
            byte[] pinHash = Aes(sharedSecret, request[6].GetByteString(), false);

            securityKey.SyncRequired = true;
            // Both sides are lowercase hex of 16 bytes, matching the stored LEFT(SHA-256(PIN),
            // 16).
            if (ToHex(pinHash.Take(16).ToArray()) != securityKey.Pin.ToLowerInvariant())
            {
                // Each miss costs one retry and is saved. With Retries "3", a wrong PIN leaves "2"
                // and PIN_INVALID; at "1" it leaves "0" and PIN_BLOCKED. A match restores the
                // counter to MaxAttempts.
                securityKey.Retries = (retries - 1).ToString();
                securityKey.Save();
                throw new CTAPException(retries - 1 == 0 ? CtapStatusCode.CTAP2_ERR_PIN_BLOCKED : CtapStatusCode.CTAP2_ERR_PIN_INVALID);
            }
            securityKey.Retries = securityKey.MaxAttempts;
            securityKey.Save();

            byte[] token = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(token);
            lock (s_pinTokens)
                s_pinTokens[SecurityKeyId] = token;
            return CBORObject.NewMap().Add(2, Aes(sharedSecret, token, true));
        }

        /// <summary>pinAuth of PIN protocol one: LEFT(HMAC-SHA-256(pinToken, clientDataHash), 16) with the current token.</summary>
        public static bool VerifyPinAuth(string securityKeyId, byte[] clientDataHash, byte[] pinAuth)
        {
            byte[] token;
            lock (s_pinTokens)
                if (!s_pinTokens.TryGetValue(securityKeyId, out token))
                    return false;
            using (var hmac = new HMACSHA256(token))
                return hmac.ComputeHash(clientDataHash).Take(16).SequenceEqual(pinAuth);
        }

        /// <summary>SHA-256 of the x coordinate agreed with the platform's COSE key.</summary>
        static byte[] SharedSecret(CBORObject platformKey)
        {
            // Coordinates are read as unsigned big-endian integers from keys -2 and -3 of the COSE
            // key.
            var point = Curve.Curve.CreatePoint(new Org.BouncyCastle.Math.BigInteger(1, platformKey[-2].GetByteString()), new Org.BouncyCastle.Math.BigInteger(1, platformKey[-3].GetByteString()));
            var agreement = new ECDHBasicAgreement();
            agreement.Init(s_keyAgreement.Private);
            byte[] x = agreement.CalculateAgreement(new ECPublicKeyParameters(point, new ECDomainParameters(Curve))).ToByteArrayUnsigned();
            // The agreed x is left-padded with zeros to 32 bytes before hashing, because
            // ToByteArrayUnsigned drops leading zeros.
            return Sha256(new byte[32 - x.Length].Concat(x).ToArray());
        }

        /// <summary>AES-256-CBC with a zero IV and no padding, as PIN protocol one uses it.</summary>
        static byte[] Aes(byte[] key, byte[] data, bool encrypt)
        {
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                aes.Key = key;
                // With no padding, data must be a whole number of 16-byte blocks; a 16-byte token
                // encrypts to 16 bytes.
                aes.IV = new byte[16];
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
