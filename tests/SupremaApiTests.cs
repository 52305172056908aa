/*
 * Checks SupremaApi capture, verification, identification and abort against fingerprint images
 * chosen through the BIOMINI_FINGER_IMAGE environment variable. Each test instance gets its own
 * temporary folder for the PNGs it generates. Dispose clears the variable and deletes the folder,
 * so one test never sees another's fingers.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Suprema;
using Xunit;

namespace Tests
{
    public class SupremaApiTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "suprema-tests-" + Guid.NewGuid().ToString("N"));

        public SupremaApiTests() { Directory.CreateDirectory(_dir); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BIOMINI_FINGER_IMAGE", null);
            Directory.Delete(_dir, true);
        }

        string WriteFinger(string name, int seed)
        {
            // Seeding Random makes the image repeatable: the same seed always yields the same
            // pixels, and so the same finger.
            var random = new Random(seed);
            string path = Path.Combine(_dir, name + ".png");
            using (var bitmap = new Bitmap(64, 64))
            {
                // The 64 by 64 image is cut into 16 by 16 blocks of 4 by 4 pixels, each a single
                // random grey. i % 4 and i / 4 step through a block's 16 pixels; for example, i =
                // 6 paints (x + 2, y + 1).
                for (int y = 0; y < 64; y += 4)
                    for (int x = 0; x < 64; x += 4)
                    {
                        int grey = random.Next(256);
                        for (int i = 0; i < 16; i++) bitmap.SetPixel(x + i % 4, y + i / 4, Color.FromArgb(grey, grey, grey));
                    }
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        static byte[] Capture(SupremaApi api, string finger)
        {
            // Points the next capture at the given image, then allows it 5000 ms.
            Environment.SetEnvironmentVariable("BIOMINI_FINGER_IMAGE", finger);
            SupremaFingerprintTemplate template = api.GetFingerprintTemplate(5000);
            Assert.Equal(SupremaScannerStatusCode.OK, template.StatusCode);
            // Only the first Size bytes of Data belong to the template, so the rest is dropped
            // before matching.
            return template.Data.Take(template.Size).ToArray();
        }

        [Fact]
        public void VerifyAndIdentifyCompareCapturedFingers()
        {
            var api = new SupremaApi();
            string first = WriteFinger("first", 1), second = WriteFinger("second", 2);
            // Capturing the first image twice gives two templates of one finger, which
            // verification must accept, while the second image's template must be rejected.
            byte[] firstTemplate = Capture(api, first), firstAgain = Capture(api, first), secondTemplate = Capture(api, second);

            Assert.True(api.VerifyFingerprintTemplate(firstTemplate, firstAgain).Verified);
            Assert.False(api.VerifyFingerprintTemplate(firstTemplate, secondTemplate).Verified);

            SupremaIdentificationResponce identified = api.IdentifyFingerprintTemplate(secondTemplate, new[] { firstTemplate, secondTemplate }, 1000);
            Assert.Equal(SupremaMatcherStatucCode.OK, identified.StatusCode);
            // The probe is the second template, so the match is expected at index 1 of the
            // candidate list.
            Assert.Equal(1, identified.IdentifiedIndex);
        }

        [Fact]
        public void CaptureWithoutFingerTimesOutAndAbortEndsAWaitingCapture()
        {
            var api = new SupremaApi();
            // This file is never written, so no finger is present and a 300 ms capture must end in
            // ERR_CAPTURE_TIMEOUT.
            Environment.SetEnvironmentVariable("BIOMINI_FINGER_IMAGE", Path.Combine(_dir, "none.png"));
            Assert.Equal(SupremaScannerStatusCode.ERR_CAPTURE_TIMEOUT, api.GetFingerprintTemplate(300).StatusCode);

            // A capture given 0 runs on another thread and is expected to still be waiting after
            // 300 ms. AbortScanning must then end it within 5 seconds with a status other than OK.
            Task<SupremaFingerprintTemplate> waiting = Task.Run(() => api.GetFingerprintTemplate(0));
            Task.Delay(300).Wait();
            Assert.Equal(SupremaScannerStatusCode.OK, api.AbortScanning());
            Assert.True(waiting.Wait(5000));
            Assert.NotEqual(SupremaScannerStatusCode.OK, waiting.Result.StatusCode);
        }
    }
}
