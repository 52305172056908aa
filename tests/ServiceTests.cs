/*
 * Runs one card-mode service for the whole class through CardServiceFixture, so both tests share
 * its process, config file and state. One test changes settings over gRPC and checks each change
 * through GetConfig or the config file. The other talks CTAPHID to the service as a host.
 */
using System;
using System.Linq;
using Fido.CTAP;
using GrpcClients;
using PeterO.Cbor;
using ServiceManagerGRPC;
using Xunit;
using Config = Service.Configuration.Config;

namespace Tests
{
    /// <summary>
    /// xUnit creates this once for ServiceTests and disposes it after the last test, which ends the
    /// child process.
    /// </summary>
    public class CardServiceFixture : IDisposable
    {
        public readonly ServiceHost Service = new ServiceHost("AccessKey", "Card");
        public void Dispose() { Service.Dispose(); }
    }

    /// <summary>The service started in card mode, seen over gRPC and by a host on the HID stand-in.</summary>
    public class ServiceTests : IClassFixture<CardServiceFixture>
    {
        readonly ServiceHost _service;

        public ServiceTests(CardServiceFixture fixture) { _service = fixture.Service; }

        [Fact]
        public void GrpcManagesDriverPairingObrSkipSslAndDevMode()
        {
            ConfigResponse config = ServiceManagerGrpcApi.GetConfig();
            Assert.Equal(Config.Load().Token, config.Token);
            Assert.True(config.IsDriverEnabled);

            // Each toggle is read back through GetConfig before the next one.
            Assert.True(ServiceManagerGrpcApi.DisableDriver().success);
            Assert.False(ServiceManagerGrpcApi.GetConfig().IsDriverEnabled);
            Assert.True(ServiceManagerGrpcApi.EnableDriver().success);
            Assert.True(ServiceManagerGrpcApi.GetConfig().IsDriverEnabled);

            Assert.True(_service.Call(c => c.UpdateDeviceInfo(new Device { DeviceID = "phone-1", Model = "P", Name = "Phone" })).Success);
            Assert.Equal("phone-1", ServiceManagerGrpcApi.GetConfig().PairedDevice.DeviceID);
            // The text "null" as DeviceID unpairs, and PairedDevice then reads back as null.
            Assert.True(_service.Call(c => c.UpdateDeviceInfo(new Device { DeviceID = "null" })).Success);
            Assert.Null(ServiceManagerGrpcApi.GetConfig().PairedDevice);

            Assert.True(_service.Call(c => c.EnableOBR(new EnableOBRRequest { AccessToken = "obr-token", Username = "ann" })).Success);
            Assert.Equal("obr-token", ServiceManagerGrpcApi.GetConfig().OBR.OBRToken);
            Assert.True(_service.Call(c => c.DisableOBR(new EmptyRequest())).Success);
            Assert.Null(ServiceManagerGrpcApi.GetConfig().OBR);

            // The toggle is compared with the value before it, so the check holds whatever state
            // the class left.
            bool skipSsl = Config.Load().SkipSSL;
            Assert.Equal(!skipSsl, ServiceManagerGrpcApi.ToggleSkipSSL().SkipSSL);
            Assert.Equal(!skipSsl, Config.Load().SkipSSL);

            string token = Config.Load().Token;
            // Besides the offline mode and the address, dev mode saves a token different from the
            // one before.
            Assert.True(ServiceManagerGrpcApi.SetDevMode(_service.Server.AccessKeyAddress, "offline").Success);
            Config saved = Config.Load();
            Assert.NotEqual(token, saved.Token);
            Assert.Equal("offline", saved.Dev.Offline);
            Assert.Equal(_service.Server.AccessKeyAddress, saved.Dev.ServerAddress);
            // Nothing answers on port 1, so SetDevMode reports failure.
            Assert.False(ServiceManagerGrpcApi.SetDevMode("http://127.0.0.1:1/apis/access-key-cli/v1", "auto").Success);
        }

        [Fact]
        public void HostGetsInitGetInfoCancelAndInvalidCommandAnswers()
        {
            using (var host = _service.Connect())
            {
                byte[] nonce = { 1, 2, 3, 4, 5, 6, 7, 8 };
                CtapHid init = host.Init(nonce);
                // The answer echoes the 8-byte nonce. Byte 16 holds the capability flags, 0x0C,
                // which are the CBOR and NMSG bits.
                Assert.Equal(nonce, init.Data.Take(8));
                Assert.Equal(0x0C, init.Data[16]);

                CtapHid info = host.Cbor(0x04, null);
                Assert.Equal(0, info.Data[0]);
                // GetInfo key 4 holds the options, which must include clientPin.
                Assert.True(CBORObject.DecodeFromBytes(info.CborData)[4].ContainsKey("clientPin"));

                host.Send(CtapHidUtils.CTAPHID_CANCEL, new byte[0]);
                Assert.Equal((byte)CtapStatusCode.CTAP2_ERR_KEEPALIVE_CANCEL, host.Receive().Data[0]);

                // 0x55 with the top bit set is a command the service does not handle, so it
                // answers INVALID_COMMAND.
                host.Send(0x55 | 0x80, new byte[0]);
                Assert.Equal((byte)CtapStatusCode.CTAP1_ERR_INVALID_COMMAND, host.Receive().Data[0]);
            }
        }
    }
}
