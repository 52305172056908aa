using System;
using Grpc.Core;
using ServiceManagerGRPC;

namespace GrpcClients
{
    /// <summary>Client of the service's ServiceManager on 127.0.0.1:8339.</summary>
    public static class ServiceManagerGrpcApi
    {
        public const int Port = 8339;

        /// <summary>
        /// The deadline is now plus seconds in UTC. The finally block waits for the channel to shut
        /// down, so the channel is closed even when the RPC throws.
        /// </summary>
        static T Call<T>(Func<ServiceManager.ServiceManagerClient, DateTime, T> call, int seconds = 5)
        {
            var channel = new Channel("127.0.0.1", Port, ChannelCredentials.Insecure);
            try
            {
                return call(new ServiceManager.ServiceManagerClient(channel), DateTime.UtcNow.AddSeconds(seconds));
            }
            finally
            {
                channel.ShutdownAsync().Wait();
            }
        }

        /// <summary>Registers the service with the given server and keeps it as the development server.</summary>
        public static StatusResponse SetDevMode(string serverAddress, string offline)
        {
            // This call gets a 60-second deadline instead of the default 5.
            return Call((c, d) => c.SetDevMode(new DevModeRequest { ServerAddress = serverAddress, Offline = offline }, deadline: d), 60);
        }

        public static (bool success, string message) EnableDriver()
        {
            DriverStatusResponse response = Call((c, d) => c.EnableDriver(new EmptyRequest(), deadline: d));
            return (response.Success, response.Message);
        }

        public static (bool success, string message) DisableDriver()
        {
            DriverStatusResponse response = Call((c, d) => c.DisableDriver(new EmptyRequest(), deadline: d));
            return (response.Success, response.Message);
        }

        public static ConfigResponse GetConfig()
        {
            return Call((c, d) => c.GetConfig(new EmptyRequest(), deadline: d));
        }

        public static ConfigResponse ToggleSkipSSL()
        {
            return Call((c, d) => c.ToggleSkipSSL(new EmptyRequest(), deadline: d));
        }
    }
}
