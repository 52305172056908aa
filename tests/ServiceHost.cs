/*
 * Runs Service.exe as a child mono process for one test, next to an in-process TagReaderService
 * and AccesskeyServer, and waits until its gRPC ServiceManager answers. The constructor clears the
 * saved config and the daldabex-hid folder, registers with the server and lets the caller change
 * the config. It then starts the process with the HID port in an environment variable. Host opens
 * TCP to that port and speaks CTAPHID in 64-byte reports: Init comes first to get a channel, and
 * Cbor then sends a command and reads past keep-alives. Dispose ends the process before shutting
 * down the server and reader it used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Fido.CTAP;
using GrpcClients;
using Config = Service.Configuration.Config;

namespace Tests
{
    /// <summary>
    /// The service as a user starts it (mono Service.exe NAME MODE), registered with an in-process server
    /// stand-in, with the reader stand-in running and a host on its HID stand-in.
    /// </summary>
    public class ServiceHost : IDisposable
    {
        /// <summary>
        /// As a field initializer this starts before the constructor body launches the service.
        /// </summary>
        readonly Grpc.Core.Server _reader = TagReaderService.TagReaderService.Serve();
        public readonly AccesskeyServer.AccesskeyServer Server = new AccesskeyServer.AccesskeyServer(Stands.FreePort());
        readonly Process _service;
        readonly int _hidPort = Stands.FreePort();

        public ServiceHost(string name, string mode, Action<Config> configure = null)
        {
            File.Delete(Config.GetConfigFileLocation());
            // Deleting this folder means no state from an earlier run is left.
            string driverState = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "daldabex-hid");
            if (Directory.Exists(driverState))
                Directory.Delete(driverState, true);
            // The second argument is true only for the SmartPhone service.
            AccesskeyServer.Registration.Register(Server.AccessKeyAddress, name == "SmartPhone");
            // SmartPhone is reached on port 8338 and every other name on
            // ServiceManagerGrpcApi.Port. Call uses whichever is set here.
            GrpcPort = name == "SmartPhone" ? 8338 : ServiceManagerGrpcApi.Port;
            // The caller's changes are saved after registration and before the process starts.
            if (configure != null)
            {
                Config config = Config.Load();
                configure(config);
                config.Save();
            }
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} {2}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Service.exe"), name, mode))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // For example, name "SmartPhone" sets DALDABEX_HID_PORT_SMARTPHONE, and any other name
            // sets DALDABEX_HID_PORT_ACCESSKEY.
            start.EnvironmentVariables["DALDABEX_HID_PORT_" + (name == "SmartPhone" ? "SMARTPHONE" : "ACCESSKEY")] = _hidPort.ToString();
            _service = Process.Start(start);
            // Both outputs are drained asynchronously and dropped, so the child never blocks on a
            // full pipe.
            _service.OutputDataReceived += (s, e) => { };
            _service.ErrorDataReceived += (s, e) => { };
            _service.BeginOutputReadLine();
            _service.BeginErrorReadLine();
            // Polls GetConfig with a 2-second deadline, sleeping 500 ms after each failure. The
            // filter stops catching once i reaches 60, so the 61st failure escapes and the
            // constructor throws.
            for (int i = 0; ; i++)
            {
                try
                {
                    Call(c => c.GetConfig(new ServiceManagerGRPC.EmptyRequest(), deadline: DateTime.UtcNow.AddSeconds(2)));
                    break;
                }
                catch (Exception) when (i < 60)
                {
                    Thread.Sleep(500);
                }
            }
        }

        public int GrpcPort { get; }

        /// <summary>A call to the service's ServiceManager over gRPC.</summary>
        public T Call<T>(Func<ServiceManagerGRPC.ServiceManager.ServiceManagerClient, T> call)
        {
            // A new channel for every call. It is shut down in finally, even when the call throws.
            var channel = new Grpc.Core.Channel("127.0.0.1", GrpcPort, Grpc.Core.ChannelCredentials.Insecure);
            try { return call(new ServiceManagerGRPC.ServiceManager.ServiceManagerClient(channel)); }
            finally { channel.ShutdownAsync().Wait(); }
        }

        public void Dispose()
        {
            // Kills the process only if it is still running. WaitForExit then covers both cases.
            if (!_service.HasExited)
                _service.Kill();
            _service.WaitForExit();
            Server.Dispose();
            _reader.ShutdownAsync().Wait();
        }

        public Host Connect() { return new Host(_hidPort); }

        /// <summary>A host (browser, OS) on the HID stand-in, talking CTAPHID in 64-byte reports.</summary>
        public class Host : IDisposable
        {
            readonly TcpClient _client;
            /// <summary>
            /// Starts as the broadcast channel, which Init replaces.
            /// </summary>
            public byte[] Channel = { 0xFF, 0xFF, 0xFF, 0xFF };

            public Host(int port)
            {
                _client = new TcpClient("127.0.0.1", port);
                // Reads block for at most 60 seconds and then throw instead of hanging.
                _client.ReceiveTimeout = 60000;
            }

            public void Dispose() { _client.Close(); }

            public void Send(byte command, byte[] data)
            {
                // The length is sent as a high and a low byte, so data can be at most 65535 bytes.
                foreach (byte[] report in new CtapHid(Channel, command, (byte)(data.Length >> 8), (byte)data.Length, data).ToPackets())
                    _client.GetStream().Write(report, 0, report.Length);
            }

            byte[] Report()
            {
                byte[] report = new byte[64];
                // TCP can deliver a report in pieces, so reads loop until all 64 bytes arrive. A
                // read of 0 bytes means the service closed the connection.
                for (int read = 0, n; read < 64; read += n)
                    if ((n = _client.GetStream().Read(report, read, 64 - read)) == 0)
                        throw new EndOfStreamException("The service closed the connection.");
                return report;
            }

            public CtapHid Receive()
            {
                var message = new CtapHid(Report());
                // Continuation reports are appended until the length in the first report has been
                // received.
                while (!message.IsComplete)
                    message.Append(Report());
                return message;
            }

            /// <summary>The answer after any keep-alives, with the keep-alive statuses seen on the way.</summary>
            public CtapHid ReceiveAnswer(List<byte> keepAlives = null)
            {
                CtapHid message;
                // Keep-alive messages are skipped. When a list is given, each one's status, its
                // first data byte, is collected.
                while (CtapHidUtils.IsKeepAlivePacket(message = Receive()))
                    keepAlives?.Add(message.Data[0]);
                return message;
            }

            /// <summary>INIT on the broadcast channel; the host then uses the channel it was given.</summary>
            public CtapHid Init(byte[] nonce)
            {
                Send(CtapHidUtils.CTAPHID_INIT, nonce);
                CtapHid answer = Receive();
                // In the INIT answer, bytes 0 to 7 echo the nonce and bytes 8 to 11 are the new
                // channel id.
                Channel = answer.Data.Skip(8).Take(4).ToArray();
                return answer;
            }

            public CtapHid Cbor(byte command, PeterO.Cbor.CBORObject body, List<byte> keepAlives = null)
            {
                // A null body sends the command byte alone, as GetInfo (0x04) does.
                Send(CtapHidUtils.CTAPHID_CBOR, new[] { command }.Concat(body == null ? new byte[0] : body.EncodeToBytes()).ToArray());
                return ReceiveAnswer(keepAlives);
            }
        }
    }
}
