using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenlaNia.WebKeyLocalService
{
    /// <summary>
    /// Additional information for working with the tranasction
    /// </summary>
    public class TransactionParams
    {
        /// <summary>
        /// Mode of authentication to treat the transaction payload as.
        /// </summary>
        public enum AuthenticationModeEnum
        {
            /// <summary>
            /// No authentication mode. Do not perform the operation
            /// </summary>
            None = 0,

            /// <summary>
            /// Biometric operation.  Will typically identify or verify a biometric actor and the operation will be charged as such on your billing.
            /// </summary>
            Biometric = 1,

            /// <summary>
            /// Proximity card number. Requires proximity card reader hardware attached to scanner.
            /// </summary>
            ProxCard = 3,

            /// <summary>
            /// Challenge-response authentication via e-mail, SMS or app-based message. 
            /// </summary>
            /// <remarks>
            /// Is billed as an O(1) biometric operation.
            /// </remarks>
            ChallengeResponse = 4,

            /// <summary>
            /// Time-based, HMAC-based one-time password (HOTP)
            /// </summary>
            /// <remarks>
            /// Is billed as an O(1) biometric operation.  This field is for newer systems using OATH standards.  If your system
            /// uses PIN-based proximity devices you should instead specify this field as "Biometric" and use "LocalDevice" as the 
            /// Identify or Verify method below.
            /// </remarks>
            OTP = 5,

            /// <summary>
            /// Action to be performed by a local device attached to the scanner.  The device must be supported by your WebKeyConnect account.
            /// </summary>
            /// <remarks>
            /// Could be used to track keyless access details, or for other special purposes.
            /// </remarks>
            LocalDevice = 6,

            /// <summary>
            /// Processed by WebKey but not intended to actually be used.  Do not use password mode.
            /// </summary>
            Password = 7,

            /// <summary>
            /// Processed by WebKey but not intended to actually be used. Do not use PIN mode.
            /// </summary>
            PIN = 8
        }

        /// <summary>
        /// Transition condition between multiple authentication modes to modna authentication. 
        /// </summary>
        public enum AuthenticationTransitionEnum
        {
            /// <summary>
            /// Only one authentication method is specified, so this is not used.
            /// </summary>
            None = 0,

            /// <summary>
            /// Process this and following authentication modes until a successful one is found.
            /// </summary>
            OR = 1,

            /// <summary>
            /// Process only if the previous method was successful.
            /// </summary>
            AND = 2,

            /// <summary>
            /// Process this and following authentication modes until a successful one is found, but allow following methods to fail and not be reported.
            /// </summary>
            /// <remarks>
            /// Useful for things like optional two-factor authentication.
            /// </remarks>
            OROnFailure = 3,

            /// <summary>
            /// Process until the method fails (never process this one or following methods).
            /// </summary>
            StopOnFailure = 4
        }

        /// <summary>
        /// Class to convert AuthenticationModeEnum.  Provides extraction of a AuthenticationModeEnum from string, 
        /// or conversion back to a string.  AuthenticationModeWrapper is used in the Configuration class.
        /// </summary>
        public class AuthenticationModeWrapper
        {
            private AuthenticationModeEnum _am;

            /// <summary>
            /// AuthenticationModeWrapper constructor.
            /// </summary>
            /// <param name="am">Value of type AuthenticationModeEnum.</param>
            public AuthenticationModeWrapper(AuthenticationModeEnum am)
            {
                _am = am;
            }

            /// <summary>
            /// Returns a string representation of an AuthenticationModeEnum.
            /// </summary>
            /// <returns>String version of AuthenticationModeEnum</returns>
            public override string ToString()
            {
                // Password and PIN have no case, so they give an empty string and FromString
                // cannot read them back.
                switch (_am)
                {
                    case AuthenticationModeEnum.None:
                        return "None";
                    case AuthenticationModeEnum.Biometric:
                        return "Biometric";
                    case AuthenticationModeEnum.ProxCard:
                        return "Prox card";
                    case AuthenticationModeEnum.ChallengeResponse:
                        return "Challenge-response";
                    case AuthenticationModeEnum.OTP:
                        return "One-time password";
                    case AuthenticationModeEnum.LocalDevice:
                        return "Local device";
                    default:
                        return "";
                }
            }

            /// <summary>
            /// Compare two AuthenticationModeWrapper objects for equality of the AuthenticationModeEnum.
            /// </summary>
            /// <param name="other">Other AuthenticationModeWrapper.</param>
            /// <returns>Boolean indicating if other object has the same AuthenticationModeEnum value.</returns>
            public override bool Equals(object other)
            {
                // A null or other type argument throws InvalidCastException, not false.
                return _am == ((AuthenticationModeWrapper)other)._am;
            }

            /// <summary>
            /// The AuthenticationModeEnum value.
            /// </summary>
            public AuthenticationModeEnum Value
            {
                get
                {
                    return _am;
                }
            }

            /// <summary>
            /// Convert string to AuthenticationModeEnum.
            /// </summary>
            /// <param name="str">String to convert.</param>
            /// <returns>AuthenticationModeEnum equivalent to string,</returns>
            public static AuthenticationModeEnum FromString(string str)
            {
                // Only the six names written by ToString are accepted, ignoring case; "Password",
                // "PIN" and null all throw.
                if (str.Equals("None", StringComparison.OrdinalIgnoreCase))
                    return AuthenticationModeEnum.None;
                else if (str.Equals("Biometric", StringComparison.OrdinalIgnoreCase))
                    return AuthenticationModeEnum.Biometric;
                else if (str.Equals("Prox card", StringComparison.OrdinalIgnoreCase))
                    return AuthenticationModeEnum.ProxCard;
                else if (str.Equals("Challenge-response", StringComparison.OrdinalIgnoreCase))
                    return AuthenticationModeEnum.ChallengeResponse;
                else if (str.Equals("One-time password", StringComparison.OrdinalIgnoreCase))
                    return AuthenticationModeEnum.OTP;
                else if (str.Equals("Local device", StringComparison.OrdinalIgnoreCase))
                    return AuthenticationModeEnum.LocalDevice;
                else
                    throw new Exception("Invalid string");
            }
        };

        /// <summary>
        /// Class to convert AuthenticationTransitionEnum.  Provides extraction of a AuthenticationTransitionEnum from string, 
        /// or conversion back to a string.  AuthenticationTransitionWrapper is used in the Configuration class.
        /// </summary>
        public class AuthenticationTransitionWrapper
        {
            private AuthenticationTransitionEnum _at;

            /// <summary>
            /// AuthenticationTransitionWrapper constructor.
            /// </summary>
            /// <param name="at">Value of type AuthenticationTransitionEnum.</param>
            public AuthenticationTransitionWrapper(AuthenticationTransitionEnum at)
            {
                _at = at;
            }

            /// <summary>
            /// Returns a string representation of an AuthenticationTransitionEnum.
            /// </summary>
            /// <returns>String version of an AuthenticationTransitionEnum</returns>
            public override string ToString()
            {
                // The names must match FromString below so that a transition read from text comes
                // back unchanged.
                switch (_at)
                {
                    case AuthenticationTransitionEnum.None:
                        return "None";
                    case AuthenticationTransitionEnum.OR:
                        return "OR";
                    case AuthenticationTransitionEnum.AND:
                        return "AND";
                    case AuthenticationTransitionEnum.OROnFailure:
                        return "OR on failure";
                    case AuthenticationTransitionEnum.StopOnFailure:
                        return "Stop on failure";
                    default:
                        return "";
                }
            }

            /// <summary>
            /// Compare two AuthenticationTransitionWrapper objects for equality of the AuthenticationTransitionEnum.
            /// </summary>
            /// <param name="other">Other AuthenticationTransitionWrapper.</param>
            /// <returns>Boolean indicating if other object has the same AuthenticationTransitionEnum value.</returns>
            public override bool Equals(object other)
            {
                // Casts without a type check, as in the other wrappers.
                return _at == ((AuthenticationTransitionWrapper)other)._at;
            }

            /// <summary>
            /// The AuthenticationTransitionEnum value.
            /// </summary>
            public AuthenticationTransitionEnum Value
            {
                get
                {
                    return _at;
                }
            }

            /// <summary>
            /// Convert string to AuthenticationTransitionEnum.
            /// </summary>
            /// <param name="str">String to convert.</param>
            /// <returns>AuthenticationTransitionEnum equivalent to string,</returns>
            public static AuthenticationTransitionEnum FromString(string str)
            {
                // "OR" and "OR on failure" are compared as whole strings, so the shorter one
                // cannot match the longer one by mistake.
                if (str.Equals("None", StringComparison.OrdinalIgnoreCase))
                    return AuthenticationTransitionEnum.None;
                else if (str.Equals("OR", StringComparison.OrdinalIgnoreCase))
                    return AuthenticationTransitionEnum.OR;
                else if (str.Equals("AND", StringComparison.OrdinalIgnoreCase))
                    return AuthenticationTransitionEnum.AND;
                else if (str.Equals("OR on failure", StringComparison.OrdinalIgnoreCase))
                    return AuthenticationTransitionEnum.OROnFailure;
                else if (str.Equals("Stop on failure", StringComparison.OrdinalIgnoreCase))
                    return AuthenticationTransitionEnum.StopOnFailure;
                else
                    throw new Exception("Invalid string");
            }
        }


        /// <summary>
        /// Action to take with respect to aliases
        /// </summary>
        public enum AliasHandlingEnum
        {
            /// <summary>
	        /// Semantics depend on the mode, default=same as AliasRequired for enroll,AliasExist for enrollFP, AliasIgnore for verify or identify
            /// </summary>
            Default = 0,

            /// <summary>
            /// Alias is required during enroll mode. Alias must already exist for enrollFingerprint mode, alias must not exist check for fingerprint during identification.
            /// </summary>
            NoEnrollIfFound = 2,

            /// <summary>
            /// Do not check for alias, even if such a map has been established for the operator.
            /// </summary>
            NoCheck = 3
        }

        /// <summary>
        /// Class to convert AliasHandlingEnum.  Provides extraction of a AliasHandlingEnum from string, 
        /// or conversion back to a string.  AliasHandlingWrapper is used in the Configuration class.
        /// </summary>
        public class AliasHandlingWrapper
        {
            private AliasHandlingEnum _ah;

            /// <summary>
            /// AliasHandlingWrapper constructor.
            /// </summary>
            /// <param name="ah">Value of type AliasHandlingEnum.</param>
            public AliasHandlingWrapper(AliasHandlingEnum ah)
            {
                _ah = ah;
            }

            /// <summary>
            /// Returns a string representation of an AliasHandlingEnum.
            /// </summary>
            /// <returns>String version of an AliasHandlingEnum</returns>
            public override string ToString()
            {
                // Value 1 is not defined in AliasHandlingEnum, and an int cast to it falls through
                // to an empty string.
                switch (_ah)
                {
                    case AliasHandlingEnum.Default:
                        return "Default";
                    case AliasHandlingEnum.NoEnrollIfFound:
                        return "Do not enroll if found";
                    case AliasHandlingEnum.NoCheck:
                        return "Do not check";
                    default:
                        return "";
                }
            }

            /// <summary>
            /// Compare two AliasHandlingWrapper objects for equality of the AliasHandlingEnum.
            /// </summary>
            /// <param name="other">Other AliasHandlingWrapper.</param>
            /// <returns>Boolean indicating if other object has the same AliasHandlingEnum value.</returns>
            public override bool Equals(object other)
            {
                // Throws on a null or different type argument instead of returning false.
                return _ah == ((AliasHandlingWrapper)other)._ah;
            }

            /// <summary>
            /// The AliasHandlingEnum value.
            /// </summary>
            public AliasHandlingEnum Value
            {
                get
                {
                    return _ah;
                }
            }

            /// <summary>
            /// Convert string to AliasHandlingEnum.
            /// </summary>
            /// <param name="str">String to convert.</param>
            /// <returns>AliasHandlingEnum equivalent to string,</returns>
            public static AliasHandlingEnum FromString(string str)
            {
                // Only the three names written by ToString are accepted, ignoring case; anything
                // else, or null, throws.
                if (str.Equals("Default", StringComparison.OrdinalIgnoreCase))
                    return AliasHandlingEnum.Default;
                else if (str.Equals("Do not enroll if found", StringComparison.OrdinalIgnoreCase))
                    return AliasHandlingEnum.NoEnrollIfFound;
                else if (str.Equals("Do not check", StringComparison.OrdinalIgnoreCase))
                    return AliasHandlingEnum.NoCheck;
                else
                    throw new Exception("Invalid string");
            }
        }

        /// <summary>
        /// Person ID.  This should uniquely identify the person.  It may or may not be confidential depending on the WebKey Connect configuration of the
        /// enrollment database.
        /// </summary>
        /// <remarks>
        /// When doing keyless access using one of the authentication modes directly tied to a PERSON_ID mapping, such as OTP, PersonID can be left empty.
        /// </remarks>
        public string PersonID;

        /// <summary>
        /// Plaintext payload of the transaction.  For OTP this would be the token code.  For LOCAL_DEVICE this would be something like the Wiegand code in decimal,
        /// depending on how the local device is processed by WebKey.  This field is encrypted with the WebKey Connect / Local Service Transaction Key.
        /// </summary>
        public byte[] TransationPayload;

        /// <summary>
        /// Action to take with respect to aliases.
        /// </summary>
        public AliasHandlingEnum AliasHandling;
        
        /// <summary>
        /// One or more authentication modes that WebKey will process during the operation.
        /// </summary>
        public List<AuthenticationModeEnum> AuthenticationModes;

        /// <summary>
        /// For each authentication mode, one condition as to how that authentication mode plugs into the transitions with the previous modes.
        /// </summary>
        public List<AuthenticationTransitionEnum> AuthenticationTransitions;

        /// <summary>
        /// When using HOTP, start looking for a match in the resynch window to get long-term code resynching.
        /// </summary>
        public bool ResynchHOTP;

        /// <summary>
        /// Maximum number of options to return when working with a ONE_TO_MANY transaction.
        /// </summary>
        public int MaxMatches;

        /// <summary>
        /// TransactionParams constructor.
        /// </summary>
        public TransactionParams()
        {
            // The two lists are matched by index: the transition at position i says how mode i
            // joins the modes before it.
            AuthenticationModes = new List<AuthenticationModeEnum>();
            AuthenticationTransitions = new List<AuthenticationTransitionEnum>();
            // The default is a single Biometric mode with transition None, since None is used when
            // only one mode is given.
            AuthenticationModes.Add(AuthenticationModeEnum.Biometric);
            // Add a transition for every mode added, or the two lists will no longer line up.
            AuthenticationTransitions.Add(AuthenticationTransitionEnum.None);
            PersonID = null;
            TransationPayload = null;
            AliasHandling = AliasHandlingEnum.Default;
            ResynchHOTP = false;
            // Zero is the default; this class does not check the range.
            MaxMatches = 0;
        }
    }
}
