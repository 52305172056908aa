/*
 * Starts the service as a child process, either in a fingerprint mode or as the SmartPhone
 * service, and talks CTAPHID to it as a host through ServiceHost. The two fingerprint tests share
 * one path: make a credential with the finger in place, swap in a finger that does not match, and
 * expect the next GetAssertion to be denied after keep-alives. The SmartPhone test walks the relay
 * targets in order: none, a paired phone, then an OBR token, with cancels in between. Dir and
 * PlaceFinger come from the base class. Dispose clears the environment variables set here so later
 * tests do not inherit them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Fido.CTAP;
using PeterO.Cbor;
using Xunit;
using Config = Service.Configuration.Config;

namespace Tests
{
    /// <summary>The service in the ZenlaNia and Suprema modes, and the SmartPhone service, as a host sees them.</summary>
    public class FingerprintModeTests : WebKeyTestBase
    {
        /// <summary>
        /// Null until a test starts a service, which is why Dispose uses the ?. operator.
        /// </summary>
        ServiceHost _service;

        public override void Dispose()
        {
            // The service process is stopped before the base class disposes.
            _service?.Dispose();
            Environment.SetEnvironmentVariable("BIOMINI_FINGER_IMAGE", null);
            Environment.SetEnvironmentVariable("PHONE_DELAY_MS", null);
            base.Dispose();
        }

        /// <summary>Registers with the finger on the reader, then a finger that is not known ends the next request unanswered.</summary>
        void RegistersByFingerAndRefusesAnUnknownOne(Action unknownFinger)
        {
            using (var host = _service.Connect())
            {
                host.Init(new byte[8]);
                // 0x01 is MakeCredential. Status 0 means success, and exactly one security key
                // must then exist.
                Assert.Equal(0, host.Cbor(0x01, Stands.MakeCredential()).Data[0]);
                Assert.Single(_service.Server.Authenticator.SecurityKeys);

                // The finger is swapped only after registration succeeds.
                unknownFinger();
                var keepAlives = new List<byte>();
                // 0x02 is GetAssertion. Keep-alive status 2 means the service waited for the user,
                // and the refusal adds no key.
                Assert.Equal((byte)CtapStatusCode.CTAP2_ERR_OPERATION_DENIED, host.Cbor(0x02, Stands.GetAssertion(), keepAlives).Data[0]);
                Assert.Contains((byte)2, keepAlives);
                Assert.Single(_service.Server.Authenticator.SecurityKeys);
            }
        }

        [Fact]
        public void ZenlaNiaModeTakesTheIdentifiedPerson()
        {
            PlaceFinger("zoe");
            // The person is enrolled through the API directly before the service starts.
            Assert.Equal(ZenlaNia.ZenlaNiaStatusCode.Success, new ZenlaNia.ZenlaNiaApi(ZenlaNia.ZenlaNiaApi.DaldaBexWorkingEnvironment.Enrollment).Enroll("zoe", 5000));
            _service = new ServiceHost("AccessKey", "ZenlaNia");
            Config config = Config.Load();
            // Starting in this mode saves PinProhibited and the default proxy URL.
            Assert.Equal(Config.PinPolicyType.PinProhibited, config.PinPolicy);
            Assert.Equal(new ZenlaNia.Configuration.Config().ProxyURL, config.ZenlaNiaConfiguration.ProxyURL);

            // Writing other text into the file named by WEBKEY_FINGER replaces the finger.
            RegistersByFingerAndRefusesAnUnknownOne(() => File.WriteAllText(System.Environment.GetEnvironmentVariable("WEBKEY_FINGER"), "another finger"));
            // The credential's security key id is the enrolled person's id.
            Assert.Equal("zoe", _service.Server.Authenticator.Credentials.Values.Single().SecurityKeyId);
        }

        [Fact]
        public void SupremaModeTakesTheFingerprintTemplate()
        {
            string image = Path.Combine(Dir, "finger.png");
            using (var bitmap = new Bitmap(32, 32))
            {
                // i % 32 walks the columns and i / 32 the rows, so every pixel of the 32x32 image
                // gets a value.
                for (int i = 0; i < 32 * 32; i++)
                    bitmap.SetPixel(i % 32, i / 32, Color.FromArgb(i % 251, i % 13 * 19, i % 7 * 36));
                bitmap.Save(image);
            }
            Environment.SetEnvironmentVariable("BIOMINI_FINGER_IMAGE", image);
            _service = new ServiceHost("AccessKey", "Suprema");
            Assert.Equal(2001, Config.Load().SupremaConfiguration.TemplateType);

            // Deleting the image leaves no finger on the reader.
            RegistersByFingerAndRefusesAnUnknownOne(() => File.Delete(image));
            // In this mode the key id is 2048 characters long.
            Assert.Equal(2048, _service.Server.Authenticator.Credentials.Values.Single().SecurityKeyId.Length);
        }

        [Fact]
        public void SmartPhoneRelaysToThePairedPhoneOrTheObrToken()
        {
            // The 500 ms sleep after the cancel below is longer than this delay.
            Environment.SetEnvironmentVariable("PHONE_DELAY_MS", "300");
            _service = new ServiceHost("SmartPhone", "");
            var requests = _service.Server.RelayedRequests;
            using (var host = _service.Connect())
            {
                host.Init(new byte[8]);
                // With no paired phone and no OBR token, the request fails with CTAP1_ERR_OTHER.
                Assert.Equal((byte)CtapStatusCode.CTAP1_ERR_OTHER, host.Cbor(0x02, Stands.GetAssertion()).Data[0]);

                Assert.True(_service.Call(c => c.UpdateDeviceInfo(new ServiceManagerGRPC.Device { DeviceID = "phone-1", Name = "Phone" })).Success);
                var keepAlives = new List<byte>();
                // With the phone paired but no credential yet, the answer is NO_CREDENTIALS and
                // there is no status-2 keep-alive. The relayed request names phone-1.
                Assert.Equal((byte)CtapStatusCode.CTAP2_ERR_NO_CREDENTIALS, host.Cbor(0x02, Stands.GetAssertion(), keepAlives).Data[0]);
                Assert.DoesNotContain((byte)2, keepAlives);
                Assert.Equal("phone-1", (string)requests.Last()["deviceId"]);

                Assert.Equal(0, host.Cbor(0x01, Stands.MakeCredential()).Data[0]);
                CBORObject info = CBORObject.DecodeFromBytes(host.Cbor(0x04, null).CborData);
                // GetInfo key 3 holds bytes 1 to 16.
                Assert.Equal(Enumerable.Range(1, 16).Select(i => (byte)i), info[3].GetByteString());

                keepAlives.Clear();
                // This first request's answer is never read on its own. The assertion that follows
                // still answers 0, after status-2 keep-alives.
                host.Send(CtapHidUtils.CTAPHID_CBOR, new byte[] { 0x02 }.Concat(Stands.GetAssertion("other.example").EncodeToBytes()).ToArray());
                Assert.Equal(0, host.Cbor(0x02, Stands.GetAssertion(), keepAlives).Data[0]);
                Assert.Contains((byte)2, keepAlives);

                host.Send(CtapHidUtils.CTAPHID_CANCEL, new byte[0]);
                // The cancel is answered with KEEPALIVE_CANCEL. After the sleep, phone-1 must have
                // been sent message BE0000.
                Assert.Equal((byte)CtapStatusCode.CTAP2_ERR_KEEPALIVE_CANCEL, host.Receive().Data[0]);
                System.Threading.Thread.Sleep(500);
                Assert.Contains(requests.ToList(), r => (string)r["message"] == "BE0000" && (string)r["deviceId"] == "phone-1");

                // Once OBR is enabled, requests carry obrToken and no deviceId.
                Assert.True(_service.Call(c => c.EnableOBR(new ServiceManagerGRPC.EnableOBRRequest { AccessToken = "obr-1", Username = "ann" })).Success);
                host.Cbor(0x02, Stands.GetAssertion());
                Assert.Equal("obr-1", (string)requests.Last()["obrToken"]);
                Assert.Null((string)requests.Last()["deviceId"]);

                // The text "null" as DeviceID unpairs the phone, which leaves only the OBR token.
                Assert.True(_service.Call(c => c.UpdateDeviceInfo(new ServiceManagerGRPC.Device { DeviceID = "null" })).Success);
                host.Send(CtapHidUtils.CTAPHID_CBOR, new byte[] { 0x01 }.Concat(Stands.MakeCredential().EncodeToBytes()).ToArray());
                host.Send(CtapHidUtils.CTAPHID_CANCEL, new byte[0]);
                // A cancel sent right after MakeCredential means ReceiveAnswer skips the
                // keep-alives and gets KEEPALIVE_CANCEL. The next MakeCredential still succeeds.
                Assert.Equal((byte)CtapStatusCode.CTAP2_ERR_KEEPALIVE_CANCEL, host.ReceiveAnswer().Data[0]);
                Assert.Equal(0, host.Cbor(0x01, Stands.MakeCredential()).Data[0]);
                Assert.Contains(requests.ToList(), r => (string)r["message"] == "BE0000" && (string)r["obrToken"] == "obr-1");
            }
        }
    }
}
