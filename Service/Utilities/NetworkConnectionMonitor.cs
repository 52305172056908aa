/*
 * Computes the state anew on every read of InternetConnectionState. The dev settings come from the
 * running service's config, or from Config.Load when that is not set yet, and the probe opens a
 * plain TCP connection to the server's host and port.
 */
using System;
using System.Net.Sockets;
using Service.Configuration;

namespace Service.Utilities
{
    /// <summary>
    /// Whether the service counts as connected: the dev-mode setting decides ("offline": not connected,
    /// "online": connected); otherwise whether the server in use answers.
    /// </summary>
    public class NetworkConnectionMonitor
    {
        public enum ConnectionState
        {
            Conected,
            Disconnected
        }

        public const string DefaultServerAddress = "https://skm.accesskey.example/apis/access-key-cli/v1";
        public static NetworkConnectionMonitor ConnectionMonitor { get; } = new NetworkConnectionMonitor();

        public ConnectionState InternetConnectionState
        {
            get
            {
                // When the service config is still null, this loads it from storage on every read.
                Config.Development dev = (ServiceManager.Service.GlobalConfig ?? Config.Load()).Dev;
                if (dev?.Offline == "offline")
                    return ConnectionState.Disconnected;
                if (dev?.Offline == "online")
                    return ConnectionState.Conected;
                // Any other Offline value, null included, falls through to probing the dev server
                // or the default one.
                return Answers(dev?.ServerAddress ?? DefaultServerAddress) ? ConnectionState.Conected : ConnectionState.Disconnected;
            }
        }

        static bool Answers(string serverAddress)
        {
            try
            {
                var url = new Uri(serverAddress);
                using (var client = new TcpClient())
                    return client.ConnectAsync(url.Host, url.Port).Wait(2000) && client.Connected;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
