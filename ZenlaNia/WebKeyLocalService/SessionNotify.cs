using System;
using System.Runtime.InteropServices;

namespace ZenlaNia.WebKeyLocalService
{
    /// <summary>
    /// Receives the WEB-key notifications of a session; the return value tells the library to go on.
    /// </summary>
    public delegate bool NotifyDelegate(object userData, NotificationData notificationData);

    public partial class Session
    {
        // Kept in a static field so the library's callback is never collected while a session uses it.
        private static readonly WK_NOTIFY_PROC s_notifyProc = OnLibraryNotification;

        /// <summary>
        /// Opens a library session that delivers its notifications to config.Notify with config.UserData.
        /// </summary>
        public void Initialize(Configuration config)
        {
            Initialize();

            lock (_configMap)
            {
                config._configID = _nextConfigID++;
                _configMap[config._configID] = config;
            }

            IntPtr pApplicationName = Module1.marshalString(config.ApplicationName);
            IntPtr pTransactionKey = Module1.marshalString(config.TransactionKey);
            IntPtr hWK;
            int err = Module1.WKInitialize(config._configID, s_notifyProc, pApplicationName, pTransactionKey,
                (int)config.ConnectionMode, (int)config.UIMode, config.CommunicationTimeout, out hWK);
            Module1.delete(pApplicationName);
            Module1.delete(pTransactionKey);

            if (err != WebKeyException.OK)
            {
                lock (_configMap)
                    _configMap.Remove(config._configID);
            }
            CheckError(err);

            _hWK = hWK;
            _config = config;
        }

        /// <summary>
        /// Hands command data from a remote application (a proxy) to the library to continue or start a transaction.
        /// </summary>
        public void RemoteTransactionStart(byte[] commandData)
        {
            if (IntPtr.Zero == _hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            IntPtr pData = Marshal.AllocHGlobal(commandData.Length);
            Marshal.Copy(commandData, 0, pData, commandData.Length);
            int err = Module1.WKRemoteTransactionStart(_hWK, pData, (uint)commandData.Length);
            Marshal.FreeHGlobal(pData);

            CheckError(err);
        }

        internal static void CheckError(int err)
        {
            if (err != WebKeyException.OK)
                throw new WebKeyException(err, string.Format("WEB-key library error {0}", err));
        }

        /// <summary>
        /// Turns a library notification into NotificationData for the configuration it was opened with.
        /// </summary>
        private static int OnLibraryNotification(int configID, ref WK_NOTIFICATION notification)
        {
            Configuration config;
            lock (_configMap)
            {
                if (!_configMap.TryGetValue(configID, out config))
                    return 0;
            }
            if (config.Notify == null)
                return 1;

            NotificationData data = new NotificationData
            {
                NotificationType = (NotificationData.NotificationTypeEnum)notification.Type,
                ErrorCode = notification.ErrorCode,
                ErrorMessage = notification.ErrorMessage,
                PromptType = (NotificationData.PromptTypeEnum)notification.PromptType,
                PromptSubtype = (NotificationData.PromptSubtypeEnum)notification.PromptSubtype,
                PromptText = notification.PromptText,
                PersonID = notification.PersonID,
                Score = notification.Score,
                RemoteSubmitData = notification.RemoteSubmitData
            };
            if (notification.AliasPersonIDs != null)
            {
                data.Aliases = new System.Collections.Generic.List<Alias>();
                for (int i = 0; i < notification.AliasPersonIDs.Length; i++)
                    data.Aliases.Add(new Alias(notification.AliasPersonIDs[i], notification.AliasScores[i], notification.AliasActive[i]));
            }

            return config.Notify(config.UserData, data) ? 1 : 0;
        }
    }
}
