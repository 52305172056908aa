/*
 * Runs under an instance lock and sends every stored credential's ID and sign count to the server.
 * It then updates or deletes each local row from the answers, and afterwards does the same for
 * security keys. The order matters: a key is kept only if the credential the server names for it
 * still exists locally after the credential pass. Any exception is logged and ends the sync, and
 * rows already saved or deleted stay as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DB.Model;
using ServerApi.AccessKey;

namespace Service.ServiceProvider
{
    /// <summary>
    /// Brings the stored offline credentials and security keys in line with the server: sends them,
    /// takes the server's values, and drops what the server no longer lists.
    /// </summary>
    public class CredentialsSyncProvider
    {
        private readonly AccessKeyApi _api;
        /// <summary>
        /// Only one sync per provider instance runs at a time; separate instances are not held back
        /// by this lock.
        /// </summary>
        private readonly object _lock = new object();

        public CredentialsSyncProvider(AccessKeyApi api)
        {
            _api = api;
        }

        public void SyncDatabase()
        {
            lock (_lock)
            {
                try
                {
                    List<Credential> credentials = Credential.FindAll();
                    List<CredentialSyncResponse> credentialAnswers = _api.SyncCredentials(credentials.Select(c => new CredentialSyncRequest
                    {
                        CredentialID = c.Id,
                        SignCount = int.Parse(c.SignCount ?? "0")
                    }).ToArray());
                    foreach (Credential credential in credentials)
                    {
                        // Casting to the nullable form lets FirstOrDefault give null when the
                        // server sent no answer for this ID, instead of a default struct. With
                        // duplicate answers the first one wins.
                        CredentialSyncResponse? answer = credentialAnswers.Where(a => a.ID == credential.Id).Cast<CredentialSyncResponse?>().FirstOrDefault();
                        if (answer == null)
                        {
                            // A credential the server no longer lists is deleted locally.
                            Credential.Delete(credential.Id);
                            continue;
                        }
                        credential.SignCount = answer.Value.SignCount.ToString();
                        credential.Save();
                    }

                    List<SecurityKey> securityKeys = SecurityKey.FindAll();
                    List<SecurityKeySyncResponse> keyAnswers = _api.SyncSecurityKeys(securityKeys.Select(k => new SecurityKeySyncRequest { ID = k.DeviceId }).ToArray());
                    foreach (SecurityKey securityKey in securityKeys)
                    {
                        SecurityKeySyncResponse? answer = keyAnswers.Where(a => a.ID == securityKey.DeviceId).Cast<SecurityKeySyncResponse?>().FirstOrDefault();
                        // A key is also deleted when the credential the server names for it is
                        // missing locally, including one deleted in the pass above.
                        if (answer == null || Credential.FindById(answer.Value.CredentialID) == null)
                        {
                            SecurityKey.Delete(securityKey.Id);
                            continue;
                        }
                        securityKey.CredentialId = answer.Value.CredentialID;
                        securityKey.Pin = answer.Value.Pin;
                        securityKey.Retries = answer.Value.Retries.ToString();
                        securityKey.MaxAttempts = answer.Value.MaxAttempts.ToString();
                        // The server's millisecond timestamp is stored as DateTime text.
                        securityKey.ExpireTime = Utilities.Utils.MillisecondsToDateTime(answer.Value.ExpireTime.ToString()).ToString();
                        securityKey.PinStatus = answer.Value.PinStatus;
                        securityKey.SyncRequired = false;
                        securityKey.Save();
                    }
                    // The counts are the server's answers, not the rows kept locally.
                    Logger.Log.Info(string.Format("Synced {0} credentials and {1} security keys.", credentialAnswers.Count, keyAnswers.Count));
                }
                catch (Exception e)
                {
                    Logger.Log.Error("Credentials sync failed: " + e.Message);
                }
            }
        }
    }
}
