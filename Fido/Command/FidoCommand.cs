/*
 * Base class for commands answered from the local store. It holds the security key id and decodes
 * a request into a CBOR map or throws the matching CTAPException. It loads the SecurityKey only
 * while that key is unexpired, and it gives subclasses hex and SHA-256 helpers.
 */
using System;
using System.Security.Cryptography;
using DB.Model;
using Fido.CTAP;
using PeterO.Cbor;

namespace Fido.Command
{
    /// <summary>An authenticator command answered offline from the stored credential of a security key.</summary>
    public abstract class FidoCommand
    {
        protected readonly string SecurityKeyId;

        protected FidoCommand(string securityKeyId)
        {
            SecurityKeyId = securityKeyId;
        }

        /// <summary>Answers the request's CBOR; fails with CTAPException.</summary>
        public abstract CBORObject Process(byte[] cbor);

        protected static CBORObject Decode(byte[] cbor)
        {
            try
            {
                CBORObject request = CBORObject.DecodeFromBytes(cbor);
                // A well-formed CBOR value that is not a map gets UNEXPECTED_TYPE; bytes that do
                // not parse get INVALID_CBOR.
                if (request.Type != CBORType.Map)
                    throw new CTAPException(CtapStatusCode.CTAP2_ERR_CBOR_UNEXPECTED_TYPE);
                return request;
            }
            catch (CBORException)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_INVALID_CBOR);
            }
        }

        /// <summary>The security key, unless unknown, or past or missing its ExpireTime.</summary>
        protected SecurityKey ValidSecurityKey()
        {
            SecurityKey securityKey = SecurityKey.FindById(SecurityKeyId);
            // ExpireTime is parsed with the current culture and compared with local time; a value
            // that does not parse counts as expired.
            if (securityKey == null || !DateTime.TryParse(securityKey.ExpireTime, out DateTime expires) || expires < DateTime.Now)
                return null;
            return securityKey;
        }

        protected static byte[] FromHex(string hex)
        {
            return CtapBle.FromHex(hex);
        }

        protected static string ToHex(byte[] bytes)
        {
            // The result is lowercased, so comparisons against stored ids and hashes ignore case
            // once the stored side is lowercased too.
            return CtapBle.Hex(bytes).ToLowerInvariant();
        }

        protected static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(data);
        }
    }
}
