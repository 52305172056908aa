// Stand-in for Suprema's BioMini SDK and one BioMini scanner: only the members part 005 calls.
// The finger on the scanner is the image file named by the environment setting BIOMINI_FINGER_IMAGE;
// with no such file a capture waits out its Timeout. Templates are computed from the image's pixels.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BioMini.Resource
{
    public enum UFS_SCANNER_TYPE
    {
        SFR200, SFR300, SFR300v2, BIOMINIPLUS, BIOMINIPLUS2, BIOMINISLIM, BIOMINISLIM2, BIOMINISLIM2S,
        BIOMINISLIM3, BIOMINISLIMS, BIOMINISLIM2WH
    }
}

namespace BioMini
{
    public enum UFS_STATUS { OK = 0, ERR_CAPTURE_TIMEOUT = -11, ERR_INVALID_PARAMETERS = -112, ERR_CAPTURE_RUNNING = -211, ERR_CAPTURE_FAILED = -212, ERR_NO_DATA = -511 }

    public enum UFM_STATUS { OK = 0, ERR_INVALID_PARAMETERS = -112 }

    public class UFScannerManagerScannerEventArgs : EventArgs
    {
        public bool SensorOn;
    }

    public class UFScannerCaptureEventArgs : EventArgs
    {
        public bool FingerOn;
    }

    public delegate void UFS_SCANNER_PROC(object sender, UFScannerManagerScannerEventArgs e);
    public delegate int UFS_CAPTURE_PROC(object sender, UFScannerCaptureEventArgs e);

    public class UFScannerManager
    {
        public event UFS_SCANNER_PROC ScannerEvent;
        public List<UFScanner> Scanners { get; } = new List<UFScanner>();

        /// <summary>
        /// The parent form is ignored in this stub.
        /// </summary>
        public UFScannerManager(Form parent) { }

        public UFS_STATUS Init()
        {
            Scanners.Clear();
            // Always reports exactly one scanner with its sensor on, whether or not hardware is
            // attached, unlike the SDK, which lists the scanners actually connected.
            Scanners.Add(new UFScanner());
            ScannerEvent?.Invoke(this, new UFScannerManagerScannerEventArgs { SensorOn = true });
            return UFS_STATUS.OK;
        }

        public UFS_STATUS Uninit()
        {
            Scanners.Clear();
            return UFS_STATUS.OK;
        }
    }

    public class UFScanner
    {
        public const string FingerImageSetting = "BIOMINI_FINGER_IMAGE";
        const int Grid = 32;

        public event UFS_CAPTURE_PROC CaptureEvent;

        public int nTemplateType = 2001;
        public int TemplateSize = 1024;
        /// <summary>
        /// DetectCore, Brightness, DetectFake and FPQualityMode are stored but never read here; the
        /// SDK applies them when capturing.
        /// </summary>
        public bool DetectCore;
        public int Brightness;
        public int DetectFake;
        public int Timeout;
        public int FPQualityMode;

        static readonly ManualResetEvent s_abort = new ManualResetEvent(false);
        static int s_capturing;
        static Bitmap s_image;

        public void ClearCaptureImageBuffer() { s_image = null; }

        public UFS_STATUS CaptureSingleImage()
        {
            if (Interlocked.Exchange(ref s_capturing, 1) == 1)
                return UFS_STATUS.ERR_CAPTURE_RUNNING;
            s_abort.Reset();
            try
            {
                DateTime end = DateTime.Now.AddMilliseconds(Timeout);
                while (true)
                {
                    string path = Environment.GetEnvironmentVariable(FingerImageSetting);
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        s_image = new Bitmap(new MemoryStream(File.ReadAllBytes(path)));
                        CaptureEvent?.Invoke(this, new UFScannerCaptureEventArgs { FingerOn = true });
                        return UFS_STATUS.OK;
                    }
                    if (Timeout > 0 && DateTime.Now >= end)
                        return UFS_STATUS.ERR_CAPTURE_TIMEOUT;
                    if (s_abort.WaitOne(100))
                        return UFS_STATUS.ERR_CAPTURE_FAILED;
                }
            }
            finally
            {
                s_capturing = 0;
            }
        }

        public UFS_STATUS AbortCapturing()
        {
            s_abort.Set();
            return UFS_STATUS.OK;
        }

        public UFS_STATUS GetCaptureImageBuffer(out Bitmap bitmap, out int pitch)
        {
            bitmap = s_image == null ? null : new Bitmap(s_image);
            pitch = bitmap == null ? 0 : bitmap.Width;
            return bitmap == null ? UFS_STATUS.ERR_NO_DATA : UFS_STATUS.OK;
        }

        /// <summary>Quality 0..100: the spread (standard deviation) of the image bytes.</summary>
        public UFS_STATUS GetFPQuality(byte[] image, int width, int height, out int quality)
        {
            double mean = 0, variance = 0;
            foreach (byte b in image) mean += b;
            mean /= Math.Max(1, image.Length);
            foreach (byte b in image) variance += (b - mean) * (b - mean);
            quality = (int)Math.Min(100, Math.Sqrt(variance / Math.Max(1, image.Length)));
            return UFS_STATUS.OK;
        }

        /// <summary>The template is the mean grey level of each cell of a 32 x 32 grid over the image.</summary>
        public UFS_STATUS ExtractEx(int maxSize, byte[] template, out int templateSize, out int quality)
        {
            // These grid templates are not the minutiae templates the SDK extracts, so they cannot
            // be exchanged with templates made by the real SDK.
            templateSize = quality = 0;
            if (s_image == null)
                return UFS_STATUS.ERR_NO_DATA;
            if (maxSize < Grid * Grid || template.Length < Grid * Grid)
                return UFS_STATUS.ERR_INVALID_PARAMETERS;
            int width = s_image.Width, height = s_image.Height;
            var sums = new long[Grid * Grid];
            var counts = new int[Grid * Grid];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color c = s_image.GetPixel(x, y);
                    int cell = (y * Grid / height) * Grid + x * Grid / width;
                    sums[cell] += (c.R + c.G + c.B) / 3;
                    counts[cell]++;
                }
            for (int i = 0; i < sums.Length; i++)
                template[i] = (byte)(counts[i] == 0 ? 0 : sums[i] / counts[i]);
            templateSize = Grid * Grid;
            byte[] cells = new byte[templateSize];
            Array.Copy(template, cells, templateSize);
            GetFPQuality(cells, Grid, Grid, out quality);
            return UFS_STATUS.OK;
        }
    }

    public class UFMatcher
    {
        public UFM_STATUS InitResult = UFM_STATUS.OK;
        public int nTemplateType = 2001;
        public int SecurityLevel = 4;

        /// <summary>
        /// Gives the enum name instead of the SDK's message text.
        /// </summary>
        public static UFM_STATUS GetErrorString(UFM_STATUS status, out string message)
        {
            message = status.ToString();
            return UFM_STATUS.OK;
        }

        public UFM_STATUS Verify(byte[] template1, int size1, byte[] template2, int size2, out bool verified)
        {
            verified = false;
            if (template1 == null || template2 == null || size1 <= 0 || size2 <= 0)
                return UFM_STATUS.ERR_INVALID_PARAMETERS;
            verified = Matches(template1, size1, template2, size2);
            return UFM_STATUS.OK;
        }

        /// <summary>
        /// The timeout is ignored in this stub.
        /// </summary>
        public UFM_STATUS Identify(byte[] template, int size, byte[][] templates, int[] sizes, int start, int timeout, out int index)
        {
            index = -1;
            if (template == null || templates == null)
                return UFM_STATUS.ERR_INVALID_PARAMETERS;
            for (int i = start; i < templates.Length; i++)
            {
                if (Matches(template, size, templates[i], sizes[i]))
                {
                    index = i;
                    break;
                }
            }
            return UFM_STATUS.OK;
        }

        /// <summary>Templates match when their mean cell difference stays within the security level's tolerance.</summary>
        bool Matches(byte[] a, int sizeA, byte[] b, int sizeB)
        {
            int size = Math.Min(sizeA, sizeB);
            if (size == 0)
                return false;
            long difference = 0;
            for (int i = 0; i < size; i++)
                difference += Math.Abs(a[i] - b[i]);
            return difference / (double)size <= Math.Max(1, 8 - SecurityLevel);
        }
    }
}
