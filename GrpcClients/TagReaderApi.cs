using System;
using System.Collections.Generic;
using Grpc.Core;
using TagReaderGRPC;

namespace GrpcClients
{
    /// <summary>Client of the Accesskey-reader service on 127.0.0.1:8340.</summary>
    public static class TagReaderApi
    {
        public const int Port = 8340;

        static TagReader.TagReaderClient Client(out Channel channel)
        {
            channel = new Channel("127.0.0.1", Port, ChannelCredentials.Insecure);
            return new TagReader.TagReaderClient(channel);
        }

        /// <summary>The ID of the card on the reader; throws when there is none or the service is down.</summary>
        public static string Read()
        {
            var client = Client(out Channel channel);
            try
            {
                return client.Read(new ReadRequest(), deadline: DateTime.UtcNow.AddSeconds(10)).TagID;
            }
            finally
            {
                channel.ShutdownAsync().Wait();
            }
        }

        public static IEnumerable<ReaderApi> GetStatus()
        {
            var client = Client(out Channel channel);
            try
            {
                return client.GetStatus(new ReaderStatusRequest(), deadline: DateTime.UtcNow.AddSeconds(5)).Readers;
            }
            finally
            {
                channel.ShutdownAsync().Wait();
            }
        }
    }
}
