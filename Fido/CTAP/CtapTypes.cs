/*
 * Defines the CTAP status bytes returned to the host, the CBOR command bytes that the packet
 * checks compare against, the keep-alive kinds, and the exception that carries a status code out
 * of command processing.
 */
using System;

namespace Fido.CTAP
{
    /// <summary>CTAP 2.0 status codes.</summary>
    public enum CtapStatusCode : byte
    {
        /// <summary>
        /// Zero is success; every other value is an error reported in the first byte of a CBOR
        /// response, which Decode in CtapHidUtils then declines to read.
        /// </summary>
        CTAP2_OK = 0x00,
        CTAP1_ERR_INVALID_COMMAND = 0x01,
        CTAP1_ERR_INVALID_PARAMETER = 0x02,
        CTAP1_ERR_INVALID_LENGTH = 0x03,
        CTAP1_ERR_INVALID_SEQ = 0x04,
        CTAP1_ERR_TIMEOUT = 0x05,
        CTAP1_ERR_CHANNEL_BUSY = 0x06,
        CTAP1_ERR_LOCK_REQUIRED = 0x0A,
        CTAP1_ERR_INVALID_CHANNEL = 0x0B,
        CTAP2_ERR_CBOR_UNEXPECTED_TYPE = 0x11,
        CTAP2_ERR_INVALID_CBOR = 0x12,
        CTAP2_ERR_MISSING_PARAMETER = 0x14,
        CTAP2_ERR_LIMIT_EXCEEDED = 0x15,
        CTAP2_ERR_UNSUPPORTED_EXTENSION = 0x16,
        CTAP2_ERR_CREDENTIAL_EXCLUDED = 0x19,
        CTAP2_ERR_PROCESSING = 0x21,
        CTAP2_ERR_INVALID_CREDENTIAL = 0x22,
        CTAP2_ERR_USER_ACTION_PENDING = 0x23,
        CTAP2_ERR_OPERATION_PENDING = 0x24,
        CTAP2_ERR_NO_OPERATIONS = 0x25,
        CTAP2_ERR_UNSUPPORTED_ALGORITHM = 0x26,
        CTAP2_ERR_OPERATION_DENIED = 0x27,
        CTAP2_ERR_KEY_STORE_FULL = 0x28,
        CTAP2_ERR_NO_OPERATION_PENDING = 0x2A,
        CTAP2_ERR_UNSUPPORTED_OPTION = 0x2B,
        CTAP2_ERR_INVALID_OPTION = 0x2C,
        CTAP2_ERR_KEEPALIVE_CANCEL = 0x2D,
        CTAP2_ERR_NO_CREDENTIALS = 0x2E,
        CTAP2_ERR_USER_ACTION_TIMEOUT = 0x2F,
        CTAP2_ERR_NOT_ALLOWED = 0x30,
        CTAP2_ERR_PIN_INVALID = 0x31,
        CTAP2_ERR_PIN_BLOCKED = 0x32,
        CTAP2_ERR_PIN_AUTH_INVALID = 0x33,
        CTAP2_ERR_PIN_AUTH_BLOCKED = 0x34,
        CTAP2_ERR_PIN_NOT_SET = 0x35,
        CTAP2_ERR_PIN_REQUIRED = 0x36,
        CTAP2_ERR_PIN_POLICY_VIOLATION = 0x37,
        CTAP2_ERR_PIN_TOKEN_EXPIRED = 0x38,
        CTAP2_ERR_REQUEST_TOO_LARGE = 0x39,
        CTAP2_ERR_ACTION_TIMEOUT = 0x3A,
        CTAP2_ERR_UP_REQUIRED = 0x3B,
        CTAP2_ERR_INVALID_SUBCOMMAND = 0x3E,
        CTAP1_ERR_OTHER = 0x7F
    }

    /// <summary>The authenticator commands of a CBOR message; part 003 uses both sets of names.</summary>
    public enum CborSubCommands : byte
    {
        authenticatorMakeCredential = 0x01,
        authenticatorGetAssertion = 0x02,
        authenticatorGetInfo = 0x04,
        authenticatorClientPin = 0x06,
        /// <summary>
        /// These aliases share values with the names above, so Enum.ToString on 0x01, 0x02 or 0x06
        /// may print either name.
        /// </summary>
        CTAP2_AUTHENTICATOR_MAKE_CREDENTIAL = authenticatorMakeCredential,
        CTAP2_AUTHENTICATOR_GET_ASSERTION = authenticatorGetAssertion,
        CTAP2_AUTHENTICATOR_CLIENT_PIN = authenticatorClientPin
    }

    /// <summary>What a keep-alive tells the host: still processing, or waiting for the user.</summary>
    public enum KeepAliveType
    {
        /// <summary>
        /// MakeKeepAlivePacket distinguishes only UpVerification (status 1); UpPresence and
        /// UserPresence both send status 2.
        /// </summary>
        UpVerification,
        UpPresence,
        UserPresence
    }

    public class CTAPException : Exception
    {
        /// <summary>
        /// The code a caller can send back as the CTAP status byte.
        /// </summary>
        public CtapStatusCode StatusCode { get; }

        /// <summary>
        /// Without a message, the text is the enum name, such as "CTAP2_ERR_PIN_INVALID".
        /// </summary>
        public CTAPException(CtapStatusCode statusCode, string message = null) : base(message ?? statusCode.ToString())
        {
            StatusCode = statusCode;
        }
    }
}
