// Stand-in for the ZenlaNia proxy server that ZenlaNiaApi reaches at ProxyURL with the Smart (1) and
// Passthrough (2) proxy types. It answers <ProxyRequest> posts with <ProxyResponse> and matches
// against the same person store as the stand-in WEB-key library (WEBKEY_STORE).
// Start: mono WebKeyProxy.exe [port] (default 8080); ProxyURL = http://127.0.0.1:PORT/WebKeyProxy/WebKeyProxy
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ZenlaNia.WebKeyLocalService;

namespace WebKeyProxy
{
    public class WebKeyProxyServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();

        public WebKeyProxyServer(int port)
        {
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() { _listener.Close(); }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = reader.ReadToEnd();
                byte[] answer = Encoding.UTF8.GetBytes(Answer(XDocument.Parse(body).Element("ProxyRequest")).ToString());
                context.Response.ContentType = "application/xml";
                context.Response.ContentLength64 = answer.Length;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        static XElement Answer(XElement request)
        {
            string command = (string)request.Element("Command");
            string data = (string)request.Element("Data");
            string personID = (string)request.Element("PersonID");
            switch (command)
            {
                case "IDStart":
                    return Command(new Dictionary<string, string> { { "op", "capture" }, { "type", "13" }, { "person", personID ?? "" } });
                case "EnrollStart":
                    return Command(new Dictionary<string, string> { { "op", "capture" }, { "type", "10" }, { "person", personID ?? "" } });
                case "IDSubmit":
                case "EnrollSubmit":
                    Dictionary<string, string> result = Process(data);
                    if (result["error"] != "0")
                        return Response(int.Parse(result["error"]), result["message"]);
                    XElement response = Response(0, null);
                    response.Add(new XElement("PersonID", result["person"]), new XElement("Score", WebKeyPersons.MatchScore));
                    return response;
                case "ProcessClientData":
                    Dictionary<string, string> processed = Process(data);
                    processed["op"] = "result";
                    return Command(processed);
                default:
                    return Response(WebKeyException.INVALID_COMMAND, "Unknown command " + command);
            }
        }

        static Dictionary<string, string> Process(string clientData)
        {
            Dictionary<string, string> fields = WebKeyPersons.Decode(Convert.FromBase64String(clientData));
            return WebKeyPersons.Process((WK_TRANSACTION_TYPE)int.Parse(fields["type"]), fields["person"], fields["finger"]);
        }

        static XElement Command(Dictionary<string, string> fields)
        {
            XElement response = Response(0, null);
            response.Add(new XElement("Data", Convert.ToBase64String(WebKeyPersons.Encode(fields))));
            return response;
        }

        static XElement Response(int errorCode, string message)
        {
            var response = new XElement("ProxyResponse", new XElement("ErrorCode", errorCode));
            if (message != null)
                response.Add(new XElement("ErrorMessage", message));
            return response;
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            using (new WebKeyProxyServer(port))
            {
                Console.WriteLine("WEB-key proxy stand-in on http://127.0.0.1:{0}/WebKeyProxy/WebKeyProxy", port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
