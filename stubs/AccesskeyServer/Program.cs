using System;
using System.Linq;
using System.Threading;

namespace AccesskeyServer
{
    /// <summary>
    /// mono AccesskeyServer.exe [port]: serves the stand-in cloud on 127.0.0.1 (port from the argument,
    /// else ACCESSKEY_SERVER_PORT, else 8443).
    /// mono AccesskeyServer.exe register [port] [SmartPhone]: the one-time registration of this machine's
    /// service (the AccessKey one, or the SmartPhone one) with the running stand-in, in place of the
    /// service's first start.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool register = args.Length > 0 && args[0] == "register";
            bool smartPhone = args.Contains("SmartPhone");
            args = args.Where(a => a != "register" && a != "SmartPhone").ToArray();
            int port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("ACCESSKEY_SERVER_PORT") ?? "8443");
            if (register)
            {
                string address = string.Format("http://127.0.0.1:{0}{1}v1", port, AccesskeyServer.AccessKeyPath);
                Registration.Register(address, smartPhone);
                Console.WriteLine("Registered with {0}", address);
                return 0;
            }
            using (var server = new AccesskeyServer(port))
            {
                Console.WriteLine("Access-key server stand-in on {0}", server.AccessKeyAddress);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
