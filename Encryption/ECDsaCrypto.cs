/*
 * Loads or creates a persistent P-256 key pair in a .key file named by the caller, exports its
 * public key, and derives an AES key by ECDH with a peer's public key. GenerateSharedSecret stores
 * the derived key in the instance and Decrypt reads it, so GenerateSharedSecret must run on the
 * same instance before Decrypt.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Encryption
{
    /// <summary>
    /// The app's P-256 key pair, kept under its name in the config folder, and the ECDH secret it
    /// shares with a peer: SHA-256 of the agreed x coordinate, the AES-256 key of Decrypt.
    /// </summary>
    public class ECDsaCrypto
    {
        private readonly AsymmetricCipherKeyPair _keyPair;
        private byte[] _sharedSecret;

        public ECDsaCrypto(string keyName)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "accesskey");
            string path = Path.Combine(folder, keyName + ".key");
            if (File.Exists(path))
            {
                // The file holds base64 of the PKCS#8 DER private key. Only the private key is
                // saved, so the public point is recomputed as G multiplied by D.
                var privateKey = (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(File.ReadAllText(path)));
                var publicKey = new ECPublicKeyParameters(privateKey.Parameters.G.Multiply(privateKey.D).Normalize(), privateKey.Parameters);
                _keyPair = new AsymmetricCipherKeyPair(publicKey, privateKey);
            }
            else
            {
                var generator = new ECKeyPairGenerator();
                // A new key is generated and written only when the file is absent; later instances
                // with the same keyName reuse it.
                generator.Init(new ECKeyGenerationParameters(ECNamedCurveTable.GetOid("P-256"), new SecureRandom()));
                _keyPair = generator.GenerateKeyPair();
                Directory.CreateDirectory(folder);
                File.WriteAllText(path, Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(_keyPair.Private).GetDerEncoded()));
            }
        }

        /// <summary>Base64 of the SubjectPublicKeyInfo DER of the public key.</summary>
        public string PublicKey
        {
            get { return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_keyPair.Public).GetDerEncoded()); }
        }

        public byte[] GenerateSharedSecret(string peerPublicKey)
        {
            // The peer key is base64 of a SubjectPublicKeyInfo DER, the same form PublicKey
            // returns; the cast fails for a key that is not EC.
            var peer = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(peerPublicKey));
            var agreement = new ECDHBasicAgreement();
            agreement.Init(_keyPair.Private);
            byte[] x = agreement.CalculateAgreement(peer).ToByteArrayUnsigned();
            // ToByteArrayUnsigned drops leading zero bytes, so x is right-aligned in 32 bytes. A
            // 31-byte x gets one leading zero, which keeps the hash input fixed at 32 bytes.
            byte[] padded = new byte[32];
            Array.Copy(x, 0, padded, 32 - x.Length, x.Length);
            using (var sha = SHA256.Create())
                _sharedSecret = sha.ComputeHash(padded);
            return _sharedSecret;
        }

        /// <summary>Opens base64 of IV (16 bytes) followed by AES-256-CBC ciphertext under the shared secret.</summary>
        public string Decrypt(string text, PaddingMode padding)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                // The caller picks the padding the peer used; the first 16 decoded bytes are the
                // IV and the rest is the ciphertext.
                aes.Padding = padding;
                aes.Key = _sharedSecret;
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }
}
