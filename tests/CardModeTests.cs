/*
 * Drives the card-mode service through a host connection, with the card ID and its PIN passed to
 * the reader and server through environment variables. Each instance picks a random card ID, set
 * in the constructor before any ServiceHost starts, and Dispose clears both variables. Register
 * makes a credential online and polls the database until the security key and its offline
 * credential appear. The tests then cover card caching and expiry, offline login with logging and
 * later sync, and the two PIN policies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using DB.Model;
using Fido.CTAP;
using GrpcClients;
using PeterO.Cbor;
using Xunit;
using Config = Service.Configuration.Config;

namespace Tests
{
    /// <summary>The card-mode security key as a host sees it, with the reader, HID and server stand-ins.</summary>
    public class CardModeTests : IDisposable
    {
        /// <summary>
        /// A fresh ID keeps rows keyed by card ID in the shared database apart from other tests.
        /// </summary>
        readonly string _card = "CARD" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        ServiceHost _service;

        public CardModeTests()
        {
            Environment.SetEnvironmentVariable("TAG_READER_CARD", _card);
            Environment.SetEnvironmentVariable("ACCESSKEY_SERVER_PINS", _card + "=1234");
        }

        public void Dispose()
        {
            _service?.Dispose();
            Environment.SetEnvironmentVariable("TAG_READER_CARD", null);
            Environment.SetEnvironmentVariable("ACCESSKEY_SERVER_PINS", null);
        }

        static T WaitFor<T>(Func<T> value) where T : class
        {
            // Tries 100 times with 100 ms between misses, about 10 seconds in all. On success
            // value is read a second time, and that second read is returned.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                if (value() != null)
                    return value();
            throw new TimeoutException();
        }

        /// <summary>Registers a credential for the card online and waits until its offline copy is stored.</summary>
        Credential Register(ServiceHost.Host host)
        {
            var keepAlives = new List<byte>();
            // Command 0x01 is makeCredential. Keep-alives collected during the call show that the
            // host was made to wait on the online round trip.
            CtapHid made = host.Cbor(0x01, Stands.MakeCredential(), keepAlives);
            Assert.Equal(0, made.Data[0]);
            Assert.NotEmpty(keepAlives);
            // The key and credential rows are written after the response, so both are polled, the
            // credential through the key's CredentialId.
            SecurityKey key = WaitFor(() => SecurityKey.FindById(_card));
            return WaitFor(() => Credential.FindById(key.CredentialId));
        }

        [Fact]
        public void OnlineRoundTripCachesTheCardAndTheOfflineCredentialThenTheCardExpires()
        {
            _service = new ServiceHost("AccessKey", "Card");
            using (var host = _service.Connect())
            {
                host.Init(new byte[8]);
                Credential credential = Register(host);
                // Sixty-four hex digits is a 32-byte scalar, and it must match the D of the
                // server's key for the same credential.
                Assert.Equal(64, credential.PrivateKey.Length);
                Assert.Equal(_service.Server.Authenticator.Credentials[credential.Id].Key.D, new Org.BouncyCastle.Math.BigInteger(credential.PrivateKey, 16));

                Assert.Equal(0, host.Cbor(0x02, Stands.GetAssertion()).Data[0]);
                // WaitFor takes only reference types, so the check is turned into "" or null.
                WaitFor(() => Credential.FindById(credential.Id).SignCount == "1" ? "" : null);

                // With no card on the reader, the next assertion still succeeds, so the card must
                // have been cached.
                Environment.SetEnvironmentVariable("TAG_READER_CARD", null);
                Assert.Equal(0, host.Cbor(0x02, Stands.GetAssertion()).Data[0]);

                Thread.Sleep(10500);
                var keepAlives = new List<byte>();
                // After the 10.5 s sleep the test expects the cache to have run out. The service
                // then keeps the host alive, over 100 keep-alives, before refusing.
                Assert.Equal((byte)CtapStatusCode.CTAP2_ERR_OPERATION_DENIED, host.Cbor(0x02, Stands.GetAssertion(), keepAlives).Data[0]);
                Assert.True(keepAlives.Count > 100);
            }
        }

        static byte[] PinToken(ServiceHost.Host host, string pin)
        {
            return Stands.GetPinToken(request =>
            {
                CtapHid answer = host.Cbor(0x06, request);
                Assert.Equal(0, answer.Data[0]);
                return CBORObject.DecodeFromBytes(answer.CborData);
            }, pin);
        }

        static int Counter(CtapHid assertion)
        {
            byte[] authData = CBORObject.DecodeFromBytes(assertion.CborData)[2].GetByteString();
            // Key 2 of a getAssertion response is authData: a 32-byte rpIdHash, one flags byte,
            // then the sign count big-endian in bytes 33 to 36. For example, bytes 00 00 01 02
            // give 258.
            return authData[33] << 24 | authData[34] << 16 | authData[35] << 8 | authData[36];
        }

        [Fact]
        public void OfflineLoginFromTheStoredCredentialIsLoggedAndSyncedBeforeTheNextOnlineRequest()
        {
            _service = new ServiceHost("AccessKey", "Card");
            // Clears old logs from the shared database so that Single counts only this test's
            // login.
            foreach (OfflineLog stale in OfflineLog.FindAll())
                OfflineLog.Delete(stale.ID);
            using (var host = _service.Connect())
            {
                host.Init(new byte[8]);
                Register(host);
                Thread.Sleep(1000);
                // In "offline" mode the test expects the service to answer from its stored
                // credential instead of the server.
                Assert.True(ServiceManagerGrpcApi.SetDevMode(_service.Server.AccessKeyAddress, "offline").Success);

                Assert.Equal(0, host.Cbor(0x02, Stands.GetAssertion()).Data[0]);
                byte[] token = PinToken(host, "1234");
                byte[] pinAuth;
                using (var hmac = new HMACSHA256(token))
                    pinAuth = hmac.ComputeHash(new byte[32]).Take(16).ToArray();
                CtapHid login = host.Cbor(0x02, Stands.GetAssertion(pinAuth: pinAuth));
                // The UV flag shows the PIN was checked offline. The login is logged locally, and
                // nothing has reached the server yet.
                Assert.True(CtapHidUtils.HasUV(login, CtapHidUtils.PacketType.Response));
                Assert.Single(OfflineLog.FindAll());
                Assert.Empty(_service.Server.OfflineLogs);

                // The first online request after going back to auto must upload and clear the
                // local log before it answers, with a counter above the offline one.
                Assert.True(ServiceManagerGrpcApi.SetDevMode(_service.Server.AccessKeyAddress, "auto").Success);
                CtapHid online = host.Cbor(0x02, Stands.GetAssertion());
                Assert.Equal(0, online.Data[0]);
                Assert.True(Counter(online) > Counter(login));
                Assert.Empty(OfflineLog.FindAll());
                Assert.Contains(_card, string.Concat(_service.Server.OfflineLogs));
                Thread.Sleep(1000);
                Assert.False(SecurityKey.FindById(_card).SyncRequired);
            }
        }

        [Fact]
        public void PinPolicyRefusesAPinCardWhenProhibitedAndAPinlessCardWhenRequired()
        {
            // The card has PIN 1234 from the constructor, so PinProhibited must refuse it.
            _service = new ServiceHost("AccessKey", "Card", config => config.PinPolicy = Config.PinPolicyType.PinProhibited);
            using (var host = _service.Connect())
            {
                host.Init(new byte[8]);
                Register(host);
                Assert.Equal((byte)CtapStatusCode.CTAP1_ERR_OTHER, host.Cbor(0x02, Stands.GetAssertion()).Data[0]);
            }
            _service.Dispose();

            // Without a PIN entry the card counts as pinless, which PinRequired must refuse. The
            // class Dispose then disposes this second host.
            Environment.SetEnvironmentVariable("ACCESSKEY_SERVER_PINS", null);
            _service = new ServiceHost("AccessKey", "Card", config => config.PinPolicy = Config.PinPolicyType.PinRequired);
            using (var host = _service.Connect())
            {
                host.Init(new byte[8]);
                Register(host);
                Assert.Equal((byte)CtapStatusCode.CTAP1_ERR_OTHER, host.Cbor(0x02, Stands.GetAssertion()).Data[0]);
            }
        }
    }
}
