/*
 * Plain data shapes for the access-key REST exchange. InitResponse holds an app ID, a token and a
 * public key. RestApiRequest and RestApiResponse carry one request and its answer, matched by a
 * 16-bit TaskID. OfflineCredential gathers key material, counters and PIN state in public fields.
 * The sync structs pair a request with an answer, for credential sign counts and for security-key
 * PIN state. Only RestApiResponse builds itself from JSON, and it takes its TaskID from the caller
 * rather than from the body.
 */
using System;

namespace ServerApi.AccessKey
{
    public struct InitResponse
    {
        public string AppID { get; set; }
        public string Token { get; set; }
        public string PublicKey { get; set; }

        override public string ToString()
        {
            // PublicKey is printed under the label QRToken, so log lines show that label instead
            // of the property name.
            return "{ AppID: " + AppID + ", Token: " + Token + ", QRToken: " + PublicKey + " }";
        }
    }

    public struct RestApiRequest
    {
        public UInt16 TaskID { get; set; }
        public string Data { get; set; }
        public string ID { get; set; }
        public int Type { get; set; }

        public override string ToString()
        {
            // ID is printed under the label TagID.
            return $"{{ Data:{Data}, TagID: {ID}, Type: {Type}, TaskID: {TaskID} }}";
        }
    }

    public struct RestApiResponse
    {
        public string MsgResponse { get; set; }
        public string GetInfo { get; set; }
        public UInt16 TaskID { get; set; }
        public Offline? OfflineAccess { get; set; }

        /// <summary>
        /// A missing msgResponse or getInfo key leaves that property null rather than throwing.
        /// </summary>
        public RestApiResponse(Newtonsoft.Json.Linq.JObject jsonResponse, ushort taskID)
        {
            TaskID = taskID;
            MsgResponse = (string)jsonResponse["msgResponse"];
            GetInfo = (string)jsonResponse["getInfo"];

            // Only the presence of the key is tested. Once the key is there, its value must be an
            // object holding a boolean hasOfflineAccess, or the casts below throw.
            if (jsonResponse.ContainsKey("offline"))
            {
                var offline = (Newtonsoft.Json.Linq.JObject)jsonResponse["offline"];
                OfflineAccess = new Offline()
                {
                    HasOfflineAccess = (bool)offline["hasOfflineAccess"],
                    CredentialID = (string)offline["credentialId"],
                    DeviceID = (string)offline["deviceId"],
                };
            }
            else
            {
                OfflineAccess = null;
            }

        }

        public override string ToString()
        {
            // A null OfflineAccess formats as an empty string here.
            return $"{{ TaskID: {TaskID}, response: {MsgResponse}, getInfo: {GetInfo}, OfflineAccess: {OfflineAccess} }}";
        }

        public struct Offline
        {
            public bool HasOfflineAccess { get; set; }
            public string CredentialID { get; set; }
            public string DeviceID { get; set; }

            public override string ToString()
            {
                return $"{{ HasOfflineAccess: {HasOfflineAccess}, CredentialID: {CredentialID}, DeviceID: {DeviceID}}}";
            }
        }
    }

    public struct OfflineCredential
    {
        public string CredentialId;
        public string DeviceId;
        public string CredRandom;
        public string PrivateKey;
        public string PublicKey;
        public int CryptoCounter;
        public int Retries;
        public string Pin;
        public int MaxAttempts;
        public long ExpireTime;
        public string UserId;
        public string UserName;
        public string UserDisplayName;
        public string RPId;
        public string RPName;
        public string Token;
        public bool PinStatus;
    }

    public struct CredentialSyncRequest
    {
        public string CredentialID { get; set; }
        public int SignCount { get; set; }
    }

    public struct SecurityKeySyncRequest
    {
        public string ID { get; set; }
    }

    public struct CredentialSyncResponse
    {
        /// <summary>
        /// The answer names the credential's ID just ID, where the request calls it CredentialID.
        /// </summary>
        public string ID { get; set; }
        public int SignCount { get; set; }
    }

    public struct SecurityKeySyncResponse
    {
        public string ID { get; set; }
        public string CredentialID { get; set; }
        public string Pin { get; set; }
        public int Retries { get; set; }
        public int MaxAttempts { get; set; }
        public long ExpireTime { get; set; }
        public bool PinStatus { get; set; }
    }
}
