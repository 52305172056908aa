/*
 * Encrypts and decrypts UTF-8 text with a pass phrase using one byte layout: 16 IV bytes, then the
 * ciphertext. DecryptStringAES therefore accepts exactly what EncryptStringAES returns for the
 * same phrase. Every failure to decrypt comes out as DecryptException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Encryption.Exceptions;

namespace Encryption
{
    /// <summary>
    /// AES-256-CBC with a key derived from a pass phrase (SHA-256); the random IV leads the output.
    /// </summary>
    public static class AESCrypto
    {
        public static byte[] EncryptStringAES(string text, string key)
        {
            using (Aes aes = Create(key))
            {
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    // The IV is written to the stream before the CryptoStream wraps it, so it
                    // leads the output unencrypted. Disposing the CryptoStream flushes the final
                    // padded block before ToArray runs.
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(text);
                        crypto.Write(plain, 0, plain.Length);
                    }
                    return output.ToArray();
                }
            }
        }

        public static string DecryptStringAES(byte[] data, string key)
        {
            using (Aes aes = Create(key))
            {
                // PKCS7 always adds at least one block, so valid input is the 16-byte IV plus one
                // or more 16-byte blocks. For example, "abc" encrypts to 32 bytes, and inputs of
                // 31 or 40 bytes are rejected here.
                if (data == null || data.Length < 32 || data.Length % 16 != 0)
                    throw new DecryptException("The data is not AES encrypted text.");
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                try
                {
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                        // The strict decoder throws on bytes that are not valid UTF-8, which
                        // catches some wrong keys whose padding happened to check out.
                        return new UTF8Encoding(false, true).GetString(plain);
                    }
                }
                catch (Exception e) when (e is CryptographicException || e is ArgumentException)
                {
                    throw new DecryptException("The data does not decrypt with this key.", e);
                }
            }
        }

        static Aes Create(string key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (var sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            return aes;
        }
    }
}
