using System;
using System.Threading;

namespace AccesskeyServer
{
    /// <summary>
    /// mono AccesskeyServer.exe [port]: serves the stand-in cloud on 127.0.0.1 (port from the argument,
    /// else ACCESSKEY_SERVER_PORT, else 8443).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("ACCESSKEY_SERVER_PORT") ?? "8443");
            using (var server = new AccesskeyServer(port))
            {
                Console.WriteLine("Access-key server stand-in on {0}", server.AccessKeyAddress);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
