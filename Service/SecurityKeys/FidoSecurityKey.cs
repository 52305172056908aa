/*
 * Acts as a FIDO authenticator on the host side. Requests from the driver enter through
 * OnFidoRequestReceived, which answers init, GetInfo and cancel itself and hands CBOR commands to
 * a subclass through the abstract hooks. When the subclass answers with a keep-alive, a 50 ms
 * timer polls GetResponse and sends keep-alives until a real answer appears or the count runs out.
 * Outgoing packets go to Router.ResponseReady tagged with the current task ID. The timer callback
 * and the request entry point share _keepAliveLock, the channel ID, the task ID and the keep-alive
 * state.
 */
using System.Timers;
using System;
using System.Threading.Tasks;
using Fido.CTAP;
using static Fido.CTAP.CtapHidUtils;

namespace Service.SecurityKeys
{
    using System;
    using static Constants;
    public abstract class FidoSecurityKey 
    {
        #region Members
        /// <summary>
        /// Result of CheckGetInfoType: whether the options map advertises clientPin, only uv, or
        /// neither.
        /// </summary>
        public enum GetInfoType
        {
            None,
            ClientPin,
            NoneClientPin
        }

        private const int GET_INFO_START_INDEX = 6;
        private const int GET_INFO_MIN_LENGTH = 20;
        /// <summary>
        /// With 50 ms ticks and at most 600 of them, a pending request gets about 600 × 50 = 30 000
        /// ms (30 s) of keep-alives before it is denied.
        /// </summary>
        private const short KEEP_ALIVE_INTERVAL_MS = 50;
        private const short MAX_KEEP_ALIVE_COUNT = 600;
        /// <summary>
        /// Built-in GetInfo replies held as hex text; UpdateGetInfo falls back to
        /// NONE_CLIENTPIN_GETINFO when it is given no usable reply.
        /// </summary>
        protected const string NONE_CLIENTPIN_GETINFO = "83004500a50181684649444f5f325f3002816b686d61632d736563726574035039a5647e1853446ca1f6a79bae9f5bc704a462726bf5627570f5627576f564706c6174f405190800";
        protected const string CLIENTPIN_GETINFO = "83004500a60181684649444f5f325f3002816b686d61632d736563726574035039a5647e1853446ca1f6a79bae9f5bc704a462726bf5627570f564706c6174f469636c69656e7450696ef505190800068101";

        /// <summary>
        /// Last authenticator subcommand seen; set in OnFidoRequestReceived and visible to
        /// subclasses.
        /// </summary>
        protected CborSubCommands CommandType;
        protected byte[] ChannelId;
        /// <summary>
        /// Set true by a MakeCredential request and reset on each init packet; together with UP it
        /// selects the UpPresence keep-alive type.
        /// </summary>
        protected bool IsDelivered;
        private CtapHid _getInfo;
        private Timer KeepAliveTimer;
        private readonly object _keepAliveLock = new object();
        private ushort _taskID;
        private ushort _keepAliveCount = 0;
        /// <summary>
        /// Reset to null on each GetAssertion request.
        /// </summary>
        protected CtapHid _offlineResponse;

        #endregion

        #region Abstract Methods
        protected abstract CtapHid GetResponse();
        protected abstract CtapHid OnAuthenticatorCommandReceived(CtapHid request);
        protected abstract void OnCancelReceived();
        protected abstract void SendCancelToServer(CtapHid request);
        protected abstract void OnInitCommandReceived(CtapHid request);
        protected abstract CtapHid PreProcessIncomingRequest(CtapHid request);
        #endregion

        protected ushort TaskID
        {
            get
            {
                return _taskID;
            }
        }
        /// <summary>
        /// Each read stamps the current ChannelId onto the cached reply, so one cached object
        /// answers whichever channel asked last.
        /// </summary>
        protected CtapHid GetInfoResponse
        {
            get
            {
                _getInfo.ChannelId = ChannelId;
                return _getInfo;
            }
            set
            {
                _getInfo = value;
            }
        }
        protected GetInfoType CheckGetInfoType(byte[] getInfo)
        {
            // Renders the bytes as hex, drops the first two hex characters (the leading status
            // byte) and decodes the rest as CBOR.
            var cbor = PeterO.Cbor.CBORObject.DecodeFromBytes(Utilities.Utils.StringToByteArray(BitConverter.ToString(getInfo).Replace("-", string.Empty).Substring(2)));
            // Key 4 of a CTAP2 GetInfo map holds the options; clientPin wins over uv when both are
            // present, and a missing key 4 gives None.
            if (cbor.ContainsKey(4)) {
                if (cbor[4].ContainsKey("clientPin")) {
                    return GetInfoType.ClientPin;
                }
                else if (cbor[4].ContainsKey("uv")) {
                    return GetInfoType.NoneClientPin;
                } else {
                    return GetInfoType.None;
                }
            } else {
                return GetInfoType.None;
            }
        }

        /// <summary>
        /// Builds the cached GetInfo reply from hex text whose first six characters (three bytes)
        /// are skipped. Null, empty or text under 20 characters falls back to the built-in reply,
        /// so a 10-character string, for example, is ignored entirely.
        /// </summary>
        protected void UpdateGetInfo(string getInfo, bool updateConfigFile = true)
        {
            byte[] info;
            if (string.IsNullOrEmpty(getInfo) || getInfo.Length < GET_INFO_MIN_LENGTH)
            {
                info = Utilities.Utils.StringToByteArray(
                    NONE_CLIENTPIN_GETINFO.Substring(GET_INFO_START_INDEX));
            }
            else
            {
                info = Utilities.Utils.StringToByteArray(getInfo.Substring(GET_INFO_START_INDEX));
            }

            // The reply uses the current ChannelId and command byte 0x90, with the decoded byte
            // count as its length.
            GetInfoResponse = new CtapHid(ChannelId, 0x90, 0x00, (byte)info.Length, info);
        }

        /// <summary>
        /// Keep-alive kind sent while waiting; reset to UpVerification on each init packet and
        /// raised to UpPresence for delivered requests that have UP.
        /// </summary>
        protected KeepAliveType KeepAliveType = KeepAliveType.UpVerification;
        /// <summary>
        /// False only while a keep-alive cycle is running; an init packet that arrives in that
        /// state triggers a cancel of the unfinished operation.
        /// </summary>
        private bool KeepAliveSendingFinalized = true;

        public FidoSecurityKey()
        {
            ChannelId = new byte[4];
            // Starts with a zeroed channel and the built-in GetInfo reply, so a GetInfo answer
            // exists before any request arrives.
            UpdateGetInfo(null, false);

            // The timer is created stopped; OnFidoRequestReceived starts it only when the answer
            // is a keep-alive.
            KeepAliveTimer = new Timer(KEEP_ALIVE_INTERVAL_MS);
            KeepAliveTimer.Elapsed += new ElapsedEventHandler(OnKeepAliveTimerEvent);
        }
        /// <summary>
        /// Runs on a thread-pool thread every 50 ms until a response arrives or the count runs out;
        /// both exits stop the timer and mark sending as finalized. A tick that runs after the
        /// timer was stopped does nothing, and a new request waits for a running tick to end.
        /// </summary>
        private void OnKeepAliveTimerEvent(object sender, EventArgs args)
        {
            lock (_keepAliveLock)
            {
                if (!KeepAliveTimer.Enabled)
                    return;
                _keepAliveCount += 1;
                var  response = GetResponse();
                if (response == null) {
                    // Ticks 1 to 599 send keep-alives; tick 600 stops the timer and sends
                    // CTAP2_ERR_OPERATION_DENIED instead.
                    if (_keepAliveCount < MAX_KEEP_ALIVE_COUNT) {
                        Router.ResponseReady(this, MakeKeepAlivePacket(ChannelId, KeepAliveType), TaskID);
                    }
                    else {
                        Logger.Log.Info("Timed out processing request, canceled sending keepalive.");

                        KeepAliveTimer.Stop();
                        KeepAliveSendingFinalized = true;
                        Router.ResponseReady(this, MakeCborResponse(CtapStatusCode.CTAP2_ERR_OPERATION_DENIED, ChannelId), TaskID);
                    }
                }
                else {
                    // Stopped before the answer goes out: the host may send its next request at once,
                    // and that request's keep-alives must not be stopped here.
                    KeepAliveTimer.Stop();
                    KeepAliveSendingFinalized = true;
                    Router.ResponseReady(this, response, TaskID);
                }
            }
        }

        public void OnFidoRequestReceived(CtapHid request, ushort taskID = 0)
        {
            CtapHid response;
            lock (_keepAliveLock)
            {
                KeepAliveTimer.Stop();
                // Resetting the count and the task ID gives each request its own 600-tick budget
                // and tags later packets with the new task.
                _keepAliveCount = 0;
                _taskID = taskID;
            }

            // The subclass may rewrite the request before its channel ID is taken and the request
            // is classified.
            request = PreProcessIncomingRequest(request);

            bool shouldCancelSmartPhoneComms = false;
            ChannelId = request.ChannelId;
            if (IsInitPacket(request)) {
                // A previous Authentication request (make or get credential) is unfinished.
                // Therefore, sending timeout and cancel packet to smart phone in order to restore the smart phone to normal mode.
                // Then we can continue new communication with smart phone.
                if (!KeepAliveSendingFinalized)
                {
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        OnCancelReceived();
                    });
                    // Remembered so that a cancel also goes to the server, but only after the init
                    // response has been sent.
                    shouldCancelSmartPhoneComms = true;
                }

                KeepAliveType = KeepAliveType.UpVerification;
                OnInitCommandReceived(request);
                // Cleared so that UpPresence is chosen only after a MakeCredential request, or a
                // subclass, marks the request as delivered.
                IsDelivered = false;
                string emulatedDevice = "AccessKey";
                // The name in the init reply follows the running service: PairingTool and PassKey
                // report their own names, and every other service reports AccessKey.
                if (ServiceManager.Service.Name == SecurityKeyNames.PairingTool)
                {
                    emulatedDevice = "PairingTool";
                }
                else if (ServiceManager.Service.Name == SecurityKeyNames.PassKey)
                {
                    emulatedDevice = "PassKey";
                }
                response = MakeInitResponse(request, emulatedDevice);
            } else if (IsGetInfoPacket(request)) {
                CommandType = CborSubCommands.authenticatorGetInfo;
                // GetInfo is answered from the cache without reaching the subclass.
                response = GetInfoResponse;
            } else if (IsCancelCommand(request)) {
                    // The cancel goes to the server synchronously, local cleanup runs in the
                    // background, and the host gets CTAP2_ERR_KEEPALIVE_CANCEL at once.
                    SendCancelToServer(request);
                    // We should cancel current operation on smart phone then restore it to idle mode
                    System.Threading.Tasks.Task.Run(() =>
                    {
                            OnCancelReceived();
                    });
                    response = MakeCborResponse(CtapStatusCode.CTAP2_ERR_KEEPALIVE_CANCEL, request.ChannelId);
                
            } else if (IsCborPacket(request)) {
                // Only MakeCredential and GetAssertion can switch the keep-alive type; ClientPin
                // just records its type, and other CBOR commands go straight to the subclass.
                if (IsMakeCredential(request) || IsGetAssertion(request)) {
                     if (IsMakeCredential(request)) {
                        CommandType = CborSubCommands.authenticatorMakeCredential;
                        IsDelivered = true;
                    } else {
                        CommandType = CborSubCommands.authenticatorGetAssertion;
                        _offlineResponse = null;
                    }
                    // For GetAssertion, IsDelivered keeps whatever value it already had, for
                    // example one set by a subclass after delivery.
                    if (HasUP(request) && IsDelivered)
                    {
                        KeepAliveType = KeepAliveType.UpPresence;
                    }
                } else if (IsClientPin(request)) {
                    CommandType = CborSubCommands.authenticatorClientPin;

                }
                response = OnAuthenticatorCommandReceived(request);
            } else {
                // Anything that is not init, GetInfo, cancel or CBOR gets
                // CTAP1_ERR_INVALID_COMMAND.
                response = MakeCborResponse(CtapStatusCode.CTAP1_ERR_INVALID_COMMAND, request.ChannelId);
            }

            KeepAliveSendingFinalized = true; // OnAuthenticatorCommandReceived() function will submit request to server.
            // A keep-alive answer means the result is still pending, so polling starts and the
            // cycle counts as unfinished until a tick sends the final reply.
            if (IsKeepAlivePacket(response)) {
                KeepAliveTimer.Start();
                KeepAliveSendingFinalized = false;
            }
            SendResponse(response);

            // Failures of this late cancel are only logged.
            if (shouldCancelSmartPhoneComms) {
                System.Threading.Tasks.Task.Run(() => {
                    try
                    {
                        SendCancelToServer(response);
                    } catch (Exception e) {
                        Logger.Log.Error($"[Service.SecurityKeys.FidoSecurityKey] Can't send Force Cancel to the server {e.Message}");
                    }
                });
            }
        }

        /// <summary>
        /// Hands the reply to the router, tagged with the task ID of the request being served.
        /// </summary>
        protected void SendResponse(CtapHid response)
        {
            Router.ResponseReady(this, response, TaskID);
        }

        }
}
