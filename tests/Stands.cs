using System.Net;
using System.Net.Sockets;

namespace Tests
{
    static class Stands
    {
        /// <summary>A loopback port that is free now, for a stand-in to listen on.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
