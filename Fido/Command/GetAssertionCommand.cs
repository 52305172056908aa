/*
 * Answers GetAssertion from the local store. FindCredential ties the request's RP id and allow
 * list to the one credential stored for this security key. Process then optionally checks pinAuth
 * against the ClientPinCommand token, bumps and saves the signature counter, and signs the
 * authenticator data plus the client data hash. HasOffline runs the same lookup, so a caller can
 * test before calling Process.
 */
using System;
using System.Linq;
using System.Text;
using DB.Model;
using Fido.CTAP;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using PeterO.Cbor;

namespace Fido.Command
{
    /// <summary>authenticatorGetAssertion from the security key's stored credential, signed ES256.</summary>
    public class GetAssertionCommand : FidoCommand
    {
        const byte FlagUserPresent = 0x01, FlagUserVerified = 0x04;

        public GetAssertionCommand(string securityKeyId) : base(securityKeyId) { }

        /// <summary>
        /// True when not connected and a stored, unexpired credential of this security key matches the
        /// request's RP and allow list.
        /// </summary>
        public bool HasOffline(byte[] cbor, bool connected)
        {
            if (connected)
                return false;
            try
            {
                // Any CTAPException from decoding or from missing parameters means no offline
                // answer rather than an error.
                return FindCredential(Decode(cbor)) != null;
            }
            catch (CTAPException)
            {
                return false;
            }
        }

        Credential FindCredential(CBORObject request)
        {
            if (!request.ContainsKey(1) || !request.ContainsKey(2))
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_MISSING_PARAMETER);
            SecurityKey securityKey = ValidSecurityKey();
            Credential credential = securityKey == null ? null : Credential.FindById(securityKey.CredentialId);
            if (credential == null || credential.RPId != request[1].AsString())
                return null;
            // Key 3 is the allow list. When it is present, one entry's id must hex-match the
            // credential Id ignoring case, so an empty list matches nothing; without it, the
            // stored credential is used.
            if (request.ContainsKey(3) && !request[3].Values.Any(d => d.ContainsKey("id") && ToHex(d["id"].GetByteString()) == credential.Id.ToLowerInvariant()))
                return null;
            return credential;
        }

        public override CBORObject Process(byte[] cbor)
        {
            CBORObject request = Decode(cbor);
            Credential credential = FindCredential(request) ?? throw new CTAPException(CtapStatusCode.CTAP2_ERR_NO_CREDENTIALS);
            byte[] clientDataHash = request[2].GetByteString();

            byte flags = FlagUserPresent;
            // Key 6 is pinAuth and key 7 the PIN protocol, which must be 1. A valid pinAuth adds
            // the UV flag, while UP is always set.
            if (request.ContainsKey(6))
            {
                if (!request.ContainsKey(7) || request[7].AsInt32() != 1)
                    throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_AUTH_INVALID);
                if (!ClientPinCommand.VerifyPinAuth(SecurityKeyId, clientDataHash, request[6].GetByteString()))
                    throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_AUTH_INVALID);
                flags |= FlagUserVerified;
            }

            // The counter is saved before signing, so a later failure still uses up that count.
            // For example, SignCount "41" becomes 42, written as 00 00 00 2A.
            int signCount = int.Parse(credential.SignCount ?? "0") + 1;
            credential.SignCount = signCount.ToString();
            credential.Save();

            // The result is 37 bytes: 32 bytes of SHA-256 of the RP id, the flags byte, then the
            // big-endian counter, with no attested credential data.
            byte[] authData = Sha256(Encoding.UTF8.GetBytes(credential.RPId))
                .Concat(new[] { flags, (byte)(signCount >> 24), (byte)(signCount >> 16), (byte)(signCount >> 8), (byte)signCount }).ToArray();

            X9ECParameters curve = ECNamedCurveTable.GetByName("P-256");
            // PrivateKey is read as a positive base-16 integer.
            var key = new ECPrivateKeyParameters(new Org.BouncyCastle.Math.BigInteger(credential.PrivateKey, 16), new ECDomainParameters(curve));
            ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(true, key);
            byte[] signed = authData.Concat(clientDataHash).ToArray();
            signer.BlockUpdate(signed, 0, signed.Length);

            // Map keys follow GetAssertion: 1 is the credential descriptor, 2 the authenticator
            // data, 3 the DER ECDSA signature, and 4 the user with only its id.
            return CBORObject.NewMap()
                .Add(1, CBORObject.NewMap().Add("id", FromHex(credential.Id)).Add("type", "public-key"))
                .Add(2, authData)
                .Add(3, signer.GenerateSignature())
                .Add(4, CBORObject.NewMap().Add("id", FromHex(credential.UserId ?? "")));
        }
    }
}
