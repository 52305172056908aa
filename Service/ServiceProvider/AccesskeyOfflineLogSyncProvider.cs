using System;
using System.Collections.Generic;
using DB.Model;
using Newtonsoft.Json;
using ServerApi.AccessKey;

namespace Service.ServiceProvider
{
    /// <summary>Sends the offline logins saved while offline and drops them once the server accepts them.</summary>
    public class AccesskeyOfflineLogSyncProvider
    {
        private readonly AccessKeyApi _api;
        private readonly object _lock = new object();

        public AccesskeyOfflineLogSyncProvider(AccessKeyApi api)
        {
            _api = api;
        }

        /// <summary>Sends the stored logs; with nothing stored, only a forced sync calls the server.</summary>
        public bool Sync(bool force)
        {
            lock (_lock)
            {
                List<OfflineLog> logs = OfflineLog.FindAll();
                if (logs.Count == 0 && !force)
                    return true;
                if (!_api.SendOfflineLogs(JsonConvert.SerializeObject(logs)))
                    return false;
                foreach (OfflineLog log in logs)
                    OfflineLog.Delete(log.ID);
                Logger.Log.Info(string.Format("{0} offline logs synced.", logs.Count));
                return true;
            }
        }
    }
}
