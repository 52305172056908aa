/*
 * Serves as the authenticator by relaying CBOR requests to a paired smartphone, or to an OBR
 * session, over a Socket.IO connection. OnAuthenticatorCommandReceived sends the request in BLE
 * framing on a background task and returns a keep-alive, which makes the base class poll
 * GetResponse on every tick. Socket callbacks store a matching reply in _response, and GetResponse
 * turns it into a CTAP HID frame on the current channel and then clears it. Cancels go to the
 * server under a derived request ID, and each init packet starts Bluetooth advertising whose data
 * is sent as the proximity ID.
 */
using System;
using Grpc.Core;
using Fido.CTAP;
using ISmartPhone = ServerApi.SmartPhone;
using Service.ServiceManager;
using static Service.Constants;
using System.Threading.Tasks;

namespace Service.SecurityKeys
{
    class SmartPhoneSecurityKey : FidoSecurityKey
    {
        #region Members
        public const long TWENTY_MINUTES_TICKS = 12000000000L;
        private const string CANCEL_REQUEST = "BE0000";
        private ISmartPhone.SmartPhoneApi _api;
        /// <summary>
        /// Latest reply for the current task; the socket callback writes it and GetResponse
        /// consumes it by resetting it to null.
        /// </summary>
        private ISmartPhone.SocketResponse? _response = null;
        private BluetoothHandler.Advertiser _advertiser;
        #endregion

        #region c'tor
        public SmartPhoneSecurityKey()
        {
            // A Dev section in the config overrides the server address; otherwise the built-in
            // address is used, with the same token and proxy.
            if (ServiceManager.Service.GlobalConfig.Dev != null)
            {
                _api = new ISmartPhone.SmartPhoneApi(
                    ServiceManager.Service.GlobalConfig.Dev.ServerAddress,
                    ServiceManager.Service.GlobalConfig.Token,
                    useSocketIO: true,
                    proxy: Utilities.Utils.GetProxy());
            }
            else
            {

                _api = new ISmartPhone.SmartPhoneApi(
                    "https://api.securitykey.example/v2",
                    ServiceManager.Service.GlobalConfig.Token,
                    useSocketIO: true,
                    proxy: Utilities.Utils.GetProxy());
            }

            // Delivery notices set IsDelivered, and responses are stored in _response for polling.
            _api.SocketIO.MessageDeliveredEventHandler += NotifyMessageDelivered;
            _api.SocketIO.SocketResponseReadyEventHandler += SmartPhoneResponseReceived;
            _advertiser = new BluetoothHandler.Advertiser();
            Logger.Log.Debug("Server address is: " + _api.ServerAddress);
        }
        #endregion

        #region callbacks
        private void SmartPhoneResponseReceived(object sender, ISmartPhone.SocketResponse? response)
        {
            Logger.Log.Info($"{response}");

            // A null response, or one for another task, is dropped; for example, a late reply #4
            // that arrives while TaskID is 5 is logged and ignored.
            if (response?.RequestID != TaskID)
            {
                Logger.Log.Info($"Dropping Late response #{response?.RequestID} waiting for #{TaskID}");
                return;
            }
            _response = response;
        }
        #endregion

        #region Helpers
        private bool IsObrActive()
        {
            // OBR counts as active whenever the config holds an OBR section, and it takes
            // precedence over a paired device.
            return ServiceManager.Service.GlobalConfig.OBR != null;
        }

        private bool HasPairedDevice()
        {
            return ServiceManager.Service.GlobalConfig.PairedDevice != null;
        }
        #endregion

        #region FidoSecurityKey Methods
        protected override CtapHid OnAuthenticatorCommandReceived(CtapHid request)
        {
            // if no device has been paired and no obr operation is present, communication with smart phone is impossible
            if (!HasPairedDevice() && !IsObrActive())
            {
                Logger.Log.Warn("[SmartPhoneSecurityKey.OnAuthenticatorCommandRecived] No smart phone has been paired yet, canceling the operation...");
                return CtapHidUtils.MakeCborResponse(CtapStatusCode.CTAP1_ERR_OTHER, request.ChannelId);
            }

            // The channel ID is sent as uppercase hex without dashes, so bytes 01 02 0A 0B become
            // "01020A0B".
            var channelIdString = BitConverter.ToString(request.ChannelId).Replace("-", "");
            var bleRequest = request.ToFidoBle();
            // Sending runs on a background task so the keep-alive is returned at once; OBR
            // requests carry the OBR token and no device ID, the others carry the paired device
            // ID.
            if (IsObrActive())
            {
                Task.Run(() =>
                {
                    _api.SocketIO.Send(new ISmartPhone.SocketRequest
                    {
                        RequestID = TaskID,
                        DeviceID = null,
                        Message = bleRequest.ToString(),
                        OBRToken = ServiceManager.Service.GlobalConfig.OBR.AccessToken,
                        ProximityID = _advertiser.advertisingDataHex,
                        ChannelID = channelIdString
                    });
                });
            }
            else
            {
                Task.Run(() =>
                {
                    _api.SocketIO.Send(new ISmartPhone.SocketRequest
                    {
                        RequestID = TaskID,
                        DeviceID = ServiceManager.Service.GlobalConfig.PairedDevice.DeviceID,
                        Message = bleRequest.ToString(),
                        OBRToken = null,
                        ProximityID = _advertiser.advertisingDataHex,
                        ChannelID = channelIdString
                    });
                });
            }
            // A keep-alive reply makes the base class start its polling timer.
            return CtapHidUtils.MakeKeepAlivePacket(request.ChannelId, KeepAliveType);
        }

        protected override CtapHid GetResponse()
        {
            if (_response == null)
            {
                return null;
            }

            // Checked again because TaskID may have moved on since the reply was stored; a stale
            // reply is discarded.
            if (_response?.RequestID != TaskID)
            {
                _response = null;
                return null;
            }

            // A reply that carries GetInfo text replaces the cached GetInfo reply.
            if (!string.IsNullOrEmpty(_response?.GetInfo))
            {
                UpdateGetInfo(_response?.GetInfo, false);
            }

            // Converts the BLE payload into a CTAP HID frame on the current channel; clearing
            // _response means each reply goes out once.
            CtapHid responseData = new CtapBle(_response?.Data).ToFidoCtapHid(ChannelId);
            _response = null;
            return responseData;
        }

        protected override void SendCancelToServer(CtapHid request)
        {

            Logger.Log.Debug($"[SmartPhoneSecurityKey.SendCancelToServer] Sending cancel to the server.");
            var channelIdString = BitConverter.ToString(request.ChannelId).Replace("-", "");
            bool obr = IsObrActive();

            // Uses TaskID * 2 cut to 16 bits as the request ID: TaskID 7 gives 14, and TaskID
            // 40000 gives 80000 − 65536 = 14464. With OBR it carries the token and no device ID,
            // otherwise the paired device ID, and in both cases no proximity ID.
            _api.SocketIO.Send(new ISmartPhone.SocketRequest
            {
                RequestID = (ushort)(TaskID * 2),
                DeviceID = obr ? null : ServiceManager.Service.GlobalConfig.PairedDevice.DeviceID,
                Message = CANCEL_REQUEST,
                OBRToken = obr ? ServiceManager.Service.GlobalConfig.OBR.AccessToken : null,
                ProximityID = null,
                ChannelID = channelIdString
            });
        }

        protected override void OnInitCommandReceived(CtapHid request)
        {
            // Each init packet starts advertising, and the advertiser's data later goes out as the
            // proximity ID of relayed requests.
            _advertiser.Start(40000);
        }

        protected override CtapHid PreProcessIncomingRequest(CtapHid request)
        {
            // Requests pass through unchanged.
            return request;
        }
        #endregion

        public void NotifyMessageDelivered(object sender, ISmartPhone.SocketRequest request)
        {
            Logger.Log.Debug(request.ToString());
            // Marks the current operation as delivered, which lets the base class choose
            // UpPresence keep-alives for a later request that has UP.
            IsDelivered = true;
        }

        /// <summary>
        /// Nothing is cleaned up locally, although the base class calls this in the background on
        /// cancels and interrupted operations.
        /// </summary>
        protected override void OnCancelReceived()
        {
        }
    }
}
