// Stand-in for the Accesskey-reader service and its card reader: serves the tag-reader contract of
// GrpcClients on 127.0.0.1:8340. The card on the reader is the UID in the setting TAG_READER_CARD
// (read at each request); with none, a read fails as an empty reader does.
// Start: mono TagReaderService.exe
using System;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using GrpcClients;
using TagReaderGRPC;

namespace TagReaderService
{
    public class TagReaderService : TagReader.TagReaderBase
    {
        public const string ApiName = "PCSC";

        public static Server Serve()
        {
            var server = new Server
            {
                Services = { TagReader.BindService(new TagReaderService()) },
                Ports = { new ServerPort("127.0.0.1", TagReaderApi.Port, ServerCredentials.Insecure) }
            };
            server.Start();
            return server;
        }

        public override Task<ReadResponse> Read(ReadRequest request, ServerCallContext context)
        {
            string card = Environment.GetEnvironmentVariable("TAG_READER_CARD");
            if (string.IsNullOrEmpty(card))
                throw new RpcException(new Status(StatusCode.NotFound, "No card on the reader."));
            return Task.FromResult(new ReadResponse { TagID = card });
        }

        public override Task<ReaderStatusResponse> GetStatus(ReaderStatusRequest request, ServerCallContext context)
        {
            var reader = new ReaderApi { ApiName = ApiName };
            reader.Devices.Add("Stand-in contactless reader");
            var response = new ReaderStatusResponse();
            response.Readers.Add(reader);
            return Task.FromResult(response);
        }

        static void Main()
        {
            Serve();
            Console.WriteLine("Accesskey-reader stand-in on 127.0.0.1:{0}", TagReaderApi.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
