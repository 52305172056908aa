/*
 * Keeps one WebSocket to the relay, opened lazily and replaced on the next send whenever it is not
 * open. Send turns a SocketRequest into a JSON message tagged "request". Incoming messages are
 * parsed and routed by their event field to MessageDeliveredEventHandler or
 * SocketResponseReadyEventHandler. The two structs carry the data in each direction.
 */
using System;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace ServerApi.SmartPhone
{
    public struct SocketRequest
    {
        public ushort RequestID { get; set; }
        public string DeviceID { get; set; }
        public string Message { get; set; }
        public string OBRToken { get; set; }
        public string ProximityID { get; set; }
        public string ChannelID { get; set; }

        public override string ToString()
        {
            return $"{{ RequestID: {RequestID}, DeviceID: {DeviceID}, Message: {Message}, OBRToken: {OBRToken}, ProximityID: {ProximityID}, ChannelID: {ChannelID} }}";
        }
    }

    public struct SocketResponse
    {
        public ushort RequestID { get; set; }
        /// <summary>The phone's answer as a BLE frame in hex.</summary>
        public string Data { get; set; }
        public string GetInfo { get; set; }

        public override string ToString()
        {
            return $"{{ RequestID: {RequestID}, Data: {Data}, GetInfo: {GetInfo} }}";
        }
    }

    /// <summary>
    /// The relay socket to the phones: requests go out as JSON messages; the relay tells when one was
    /// delivered to the phone ("delivered") and hands on the phone's answer ("response").
    /// </summary>
    public class SocketIO
    {
        private readonly string _url;
        private readonly ProxyConfig _proxy;
        private readonly object _lock = new object();
        private WebSocket _socket;

        public event EventHandler<SocketRequest> MessageDeliveredEventHandler;
        public event EventHandler<SocketResponse?> SocketResponseReadyEventHandler;

        public SocketIO(string serverAddress, string token, ProxyConfig proxy)
        {
            _url = serverAddress.Replace("https://", "wss://").Replace("http://", "ws://").TrimEnd('/') + "/socket?token=" + Uri.EscapeDataString(token ?? "");
            _proxy = proxy;
        }

        public void Send(SocketRequest request)
        {
            var message = new JObject
            {
                ["event"] = "request",
                ["requestId"] = request.RequestID,
                ["deviceId"] = request.DeviceID,
                ["message"] = request.Message,
                ["obrToken"] = request.OBRToken,
                ["proximityId"] = request.ProximityID,
                ["channelId"] = request.ChannelID
            };
            // Send failures, including a failed connect, are only logged, and the caller gets no
            // signal.
            try
            {
                Socket().Send(message.ToString());
            }
            catch (Exception e)
            {
                Logger.Log.Error("[SocketIO.Send] " + e.Message);
            }
        }

        /// <summary>
        /// Under the lock, returns the open socket, or builds a new one, attaches OnMessage and
        /// connects it. A socket that dropped is replaced rather than reconnected, and each new
        /// socket gets its own handler. Only a Manual proxy is applied to the socket; System proxy
        /// settings are not set.
        /// </summary>
        private WebSocket Socket()
        {
            lock (_lock)
            {
                if (_socket != null && _socket.ReadyState == WebSocketState.Open)
                    return _socket;
                _socket = new WebSocket(_url);
                if (_proxy != null && _proxy.Source == ProxySource.Manual)
                    _socket.SetProxy("http://" + _proxy.Host + ":" + _proxy.Port, _proxy.Username, _proxy.Password);
                _socket.OnMessage += OnMessage;
                _socket.Connect();
                return _socket;
            }
        }

        private void OnMessage(object sender, MessageEventArgs e)
        {
            // Event names other than "delivered" and "response" fall through the switch and are
            // ignored.
            JObject message = JObject.Parse(e.Data);
            switch ((string)message["event"])
            {
                case "delivered":
                    // A delivered notice fills only RequestID, DeviceID and Message; the token and
                    // ID fields keep their defaults.
                    MessageDeliveredEventHandler?.Invoke(this, new SocketRequest
                    {
                        RequestID = (ushort)message["requestId"],
                        DeviceID = (string)message["deviceId"],
                        Message = (string)message["message"]
                    });
                    break;
                case "response":
                    // The event type is nullable, but this path always passes a value.
                    SocketResponseReadyEventHandler?.Invoke(this, new SocketResponse
                    {
                        RequestID = (ushort)message["requestId"],
                        Data = (string)message["data"],
                        GetInfo = (string)message["getInfo"]
                    });
                    break;
            }
        }
    }
}
