// Stand-in for the vendor's smartphone relay and the phones behind it. The service's socket sends
// requests for a paired device (DeviceID) or an on-behalf registration (OBRToken); the relay notes
// each request, tells the service it was delivered, and the phone answers it as an authenticator
// (after PHONE_DELAY_MS, default 100 ms). A cancel (BE0000) gets no answer.
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace AccesskeyServer
{
    public class Relay : WebSocketBehavior
    {
        public const string CancelRequest = "BE0000";
        readonly AccesskeyServer _server;

        public Relay(AccesskeyServer server)
        {
            _server = server;
        }

        protected override void OnOpen()
        {
            if (_server.FindApp(Context.QueryString["token"]) == null)
                Sessions.CloseSession(ID, CloseStatusCode.PolicyViolation, "invalid token");
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            JObject request = JObject.Parse(e.Data);
            lock (_server.RelayedRequests)
                _server.RelayedRequests.Add(request);
            string deviceId = (string)request["deviceId"];
            string obrToken = (string)request["obrToken"];
            if (deviceId == null && obrToken == null)
                return;
            string phone = deviceId ?? "obr:" + obrToken;
            Send(new JObject { ["event"] = "delivered", ["requestId"] = request["requestId"], ["deviceId"] = deviceId, ["message"] = request["message"] }.ToString());
            if ((string)request["message"] == CancelRequest)
                return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(int.Parse(Environment.GetEnvironmentVariable("PHONE_DELAY_MS") ?? "100"));
                JObject answer = _server.Locked(() => new JObject
                {
                    ["event"] = "response",
                    ["requestId"] = request["requestId"],
                    ["data"] = _server.Authenticator.Process(phone, (string)request["message"], out ServerCredential used),
                    ["getInfo"] = _server.Authenticator.GetInfo(_server.Authenticator.SecurityKey(phone))
                });
                Send(answer.ToString());
            });
        }
    }
}
