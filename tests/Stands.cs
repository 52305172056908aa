/*
 * Gathers helpers shared by the tests: the checkout root, a free loopback port, and the CTAP2
 * pieces a test needs to talk to an authenticator. MakeCredential and GetAssertion build request
 * maps with CBOR integer keys. GetPinToken runs PIN protocol one against whatever ClientPin call
 * the caller passes. For its ephemeral ECDH key it uses NewKey and the P-256 parameters held in
 * Curve.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using PeterO.Cbor;

namespace Tests
{
    static class Stands
    {
        /// <summary>The checkout's root folder.</summary>
        public static string Root
        {
            get
            {
                // Walks up from the test binaries' folder one parent at a time until it reaches a
                // folder holding Security.sln, so paths hold wherever the build output lands.
                var dir = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!System.IO.File.Exists(System.IO.Path.Combine(dir.FullName, "Security.sln")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>A loopback port that is free now, for a stand-in to listen on.</summary>
        public static int FreePort()
        {
            // Binding port 0 lets the operating system choose an unused port. Stopping the probe
            // releases that port so the caller can bind it, though nothing reserves it in between.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    
        /// <summary>An authenticatorMakeCredential body for the RP, with ES256.</summary>
        public static CBORObject MakeCredential(string rpId = "example.com")
        {
            // Keys 1 to 4 carry clientDataHash (32 bytes), rp, user (with a one-byte id) and
            // pubKeyCredParams, whose single entry asks for alg -7, ES256.
            return CBORObject.NewMap().Add(1, new byte[32]).Add(2, CBORObject.NewMap().Add("id", rpId).Add("name", "Example"))
                .Add(3, CBORObject.NewMap().Add("id", new byte[] { 7 }).Add("name", "ann").Add("displayName", "Ann"))
                .Add(4, CBORObject.NewArray().Add(CBORObject.NewMap().Add("alg", -7).Add("type", "public-key")));
        }

        /// <summary>An authenticatorGetAssertion body for the RP, with a pinAuth of PIN protocol one when given.</summary>
        public static CBORObject GetAssertion(string rpId = "example.com", byte[] clientDataHash = null, byte[] pinAuth = null)
        {
            // With no hash given, a 32-byte array is sent, so the field still has the length of a
            // SHA-256 digest.
            CBORObject request = CBORObject.NewMap().Add(1, rpId).Add(2, clientDataHash ?? new byte[32]);
            // pinAuth under key 6 and the protocol number 1 under key 7 are written together;
            // without pinAuth neither key appears.
            if (pinAuth != null)
                request.Add(6, pinAuth).Add(7, 1);
            return request;
        }

        /// <summary>
        /// P-256 domain parameters, shared by NewKey and by the point decoding in GetPinToken.
        /// </summary>
        public static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("P-256");

        public static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(Curve), new SecureRandom()));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// The platform side of PIN protocol one (getKeyAgreement, then getPINToken) over the given
        /// ClientPin call: the PIN token, or the authenticator's CTAPException.
        /// </summary>
        public static byte[] GetPinToken(Func<CBORObject, CBORObject> clientPin, string pin)
        {
            // Subcommand 2 asks for the authenticator's key agreement key. The COSE key at
            // response key 1 holds x under -2 and y under -3, which are read as unsigned
            // big-endian numbers.
            CBORObject agreement = clientPin(CBORObject.NewMap().Add(1, 1).Add(2, 2))[1];
            var authenticatorKey = new ECPublicKeyParameters(Curve.Curve.CreatePoint(new Org.BouncyCastle.Math.BigInteger(1, agreement[-2].GetByteString()), new Org.BouncyCastle.Math.BigInteger(1, agreement[-3].GetByteString())), new ECDomainParameters(Curve));
            // A fresh platform key is made on every call, so each PIN token exchange gets its own
            // shared secret.
            AsymmetricCipherKeyPair platform = NewKey();
            var ecdh = new ECDHBasicAgreement();
            ecdh.Init(platform.Private);
            var q = ((ECPublicKeyParameters)platform.Public).Q.Normalize();
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                aes.Padding = PaddingMode.None;
                // The ECDH result is padded to 32 big-endian bytes and hashed with SHA-256 to form
                // the AES-256 key, used with an IV of zeros and no padding as protocol one fixes.
                // Both sides must derive the same key, or the token decrypts to other bytes.
                aes.Key = sha.ComputeHash(Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, ecdh.CalculateAgreement(authenticatorKey)));
                aes.IV = new byte[16];
                // Subcommand 5 sends the platform public key as a COSE EC2 key (kty 2, alg -25,
                // crv 1). It also sends the first 16 bytes of the SHA-256 of the UTF-8 PIN,
                // encrypted as one AES block. A wrong PIN surfaces as the authenticator's
                // CTAPException thrown from clientPin.
                byte[] tokenEnc = clientPin(CBORObject.NewMap().Add(1, 1).Add(2, 5)
                    .Add(3, CBORObject.NewMap().Add(1, 2).Add(3, -25).Add(-1, 1).Add(-2, q.AffineXCoord.GetEncoded()).Add(-3, q.AffineYCoord.GetEncoded()))
                    .Add(6, aes.CreateEncryptor().TransformFinalBlock(sha.ComputeHash(Encoding.UTF8.GetBytes(pin)), 0, 16)))[2].GetByteString();
                // Padding is off, so the encrypted token at response key 2 must be a whole number
                // of 16-byte blocks, and decrypting it returns it at full length.
                return aes.CreateDecryptor().TransformFinalBlock(tokenEnc, 0, tokenEnc.Length);
            }
        }
    }
}
