/*
 * Wraps a Suprema fingerprint SDK. At construction it sets up a scanner manager and a matcher. It
 * captures one finger image from the first attached scanner, logs the image quality and extracts a
 * template, and it also matches templates one to one or one to many. Setup failures are only
 * logged; two flags record success, and each capture or match call retries setup first while its
 * flag is false. Settings come from a shared Config read at every call, and results come back as
 * small structs whose status codes are the SDK's integer results cast to this project's enums.
 */
using BioMini;
using Logger;
using Suprema.Configuration;
using Suprema.Utilities;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Suprema
{
    /// <summary>
    /// Suports Suprema Scanners (hardwar and software)
    /// </summary>
    public class SupremaApi
    {
        /// <summary>
        /// Rebuilt on each InitializeScanner run, and the previous manager is uninitialized first,
        /// so references taken earlier can point at a retired manager.
        /// </summary>
        public UFScannerManager ScannerManager;
        /// <summary>
        /// Replaced by a new instance on every InitializeMatcher run; per-call settings are applied
        /// after that, just before each match.
        /// </summary>
        public UFMatcher Matcher;
        /// <summary>
        /// Replaced by Scanners[0] on each capture or abort; CaptureEvent is hooked on that
        /// device's scanner at each capture.
        /// </summary>
        public UFScanner Scanner;
        /// <summary>
        /// Reset to false at the start of every capture and afterwards set only by OnCaptureEvent
        /// from the device's finger-on flag.
        /// </summary>
        public bool IsFingerOn;

        /// <summary>
        /// Held by reference and read at every capture and match, so edits the caller makes to the
        /// same Config object take effect on the next call.
        /// </summary>
        private Config _supremaConfig;
        /// <summary>
        /// Hidden form handed to UFScannerManager; it is disposed and recreated on each scanner
        /// setup.
        /// </summary>
        private Form _dummyForm;
        /// <summary>
        /// False until a setup succeeds; while false, the next Verify, Identify or capture call
        /// runs setup again before doing its work.
        /// </summary>
        private bool _matcherInitialized;
        private bool _scannerInitialized;

        //Supports url for api description
        //https://www.supremainc.com/dn/mp_file_download.asp?file_full_path=/upload/file/ufscanner_pro_windows_sdk_en_rev1.40_20190630_0ca160ece6.zip&file_name=ufscanner_pro_windows_sdk_en_rev1.40%5F20190630%2Ezip&board_code=mp%5Fdata&bp_idx=20543

        //template maximum size in bitmap format
        private const int _maxTemplateSize = 2048;
        private const int _maxValidQuality = 20;

        /// <summary>
        /// Exposes the 2048-byte buffer size used for extraction, so callers can size template
        /// buffers the same way.
        /// </summary>
        public int MaxTemplateSize
        {
            get
            {
                return _maxTemplateSize;
            }
        }

        /// <summary>
        /// Keeps all other Config defaults and only overrides the template type written to scanner
        /// and matcher.
        /// </summary>
        public SupremaApi(int templateType)
        {
            this._supremaConfig = new Config();
            this._supremaConfig.TemplateType = templateType;

            //initialize scanner and matcher
            Init();
        }

        public SupremaApi()
        {
            this._supremaConfig = new Config();

            //initialize scanner and matcher
            Init();
        }

        /// <summary>
        /// A null config is not caught here, since Init does not read it; the first capture or
        /// match call then fails with a NullReferenceException.
        /// </summary>
        public SupremaApi(Config config)
        {
            this._supremaConfig = config;

            //initialize scanner and matcher
            Init();
        }

        public int NumberOfScanners
        {
            get
            {
                return ScannerManager.Scanners.Count;
            }
        }

        /// <summary>
        /// Verify (match) one to one by Bitmap
        /// </summary>
        /// <param name="template1"></param>
        /// <param name="template2"></param>
        /// <returns></returns>
        public SupremaVerificationResponce VerifyFingerprintTemplate(byte[] template1, byte[] template2)
        {
            // Sizes are each array's full length; a null template throws here before any matcher
            // work.
            int template1Size = template1.Length;
            int template2Size = template2.Length;

            SupremaVerificationResponce verificationResponce = new SupremaVerificationResponce();

            //initialize matcher if it has not been done before
            if (!_matcherInitialized)
            {
                // A failed lazy setup is reported as plain ERROR with Verified false, whatever
                // code the matcher gave.
                SupremaMatcherStatucCode supremaMatcherStatucCode = InitializeMatcher();
                if (supremaMatcherStatucCode != SupremaMatcherStatucCode.OK)
                {
                    verificationResponce.Verified = false;
                    verificationResponce.StatusCode = SupremaMatcherStatucCode.ERROR;
                    return verificationResponce;
                }
            }

            // Set on every call because InitializeMatcher may have just created a fresh UFMatcher
            // without it.
            Matcher.nTemplateType = _supremaConfig.TemplateType;

            bool verified;
            // The SDK's integer result is cast as is, so a code missing from
            // SupremaMatcherStatucCode still comes back as an unnamed value; Verified is
            // meaningful only when StatusCode is OK.
            verificationResponce.StatusCode = (SupremaMatcherStatucCode)Matcher.Verify(template1, template1Size, template2, template2Size, out verified);
            verificationResponce.Verified = verified;

            return verificationResponce;
        }

        /// <summary>
        /// Identify one to some by Bitmap
        /// </summary>
        /// <param name="template"></param>
        /// <param name="templatesCollection"></param>
        /// <returns></returns>
        public SupremaIdentificationResponce IdentifyFingerprintTemplate(byte[] template, byte[][] templatesCollection, int timeout)
        {
            int templateSize = template.Length;

            // Per-entry lengths go to the SDK alongside the jagged array; a null entry throws a
            // NullReferenceException in the loop below.
            int[] templatesCollectionSize = new int[templatesCollection.Length];
            SupremaIdentificationResponce supremaIdentificationResponce = new SupremaIdentificationResponce();

            for (int i = 0; i < templatesCollection.Length; i++)
            {
                templatesCollectionSize[i] = templatesCollection[i].Length;
            }

            //initialize matcher if it has not been done before
            if (!_matcherInitialized)
            {
                SupremaMatcherStatucCode supremaMatcherStatucCode = InitializeMatcher();
                if (supremaMatcherStatucCode != SupremaMatcherStatucCode.OK)
                {
                    // IdentifiedIndex 0 is also a valid hit on the first template, so callers must
                    // check StatusCode before using the index.
                    supremaIdentificationResponce.IdentifiedIndex = 0;
                    supremaIdentificationResponce.StatusCode = SupremaMatcherStatucCode.ERROR;
                    return supremaIdentificationResponce;
                }
            }

            Matcher.nTemplateType = _supremaConfig.TemplateType;
            Matcher.SecurityLevel = 3;

            int capturedIndex;
            // The index comes from the matcher's out value and is passed through unchecked; the
            // timeout argument is forwarded unchanged.
            supremaIdentificationResponce.StatusCode = (SupremaMatcherStatucCode)Matcher.Identify(template, templateSize, templatesCollection, templatesCollectionSize, 0, timeout, out capturedIndex);
            supremaIdentificationResponce.IdentifiedIndex = capturedIndex;

            return supremaIdentificationResponce;
        }

        /// <summary>
        /// Creates UFScanner object, and initialize it with the appropriate config
        /// </summary>
        /// <param name="timeout">Capturing timeout - in seconds, 0 - waits forever to read the finger</param>
        /// <returns>Fingerpring template if the fingerprint is readed, otherwise the status code is the one that tell us about error or timeout </returns>
        public SupremaFingerprintTemplate GetFingerprintTemplate(int timeout)
        {
            // Extraction target; on success it becomes Data, still 2048 bytes long, and only the
            // first Size bytes hold the template.
            byte[] template = new byte[_maxTemplateSize];
            // Default reply with a zeroed buffer, ERROR status and IsQualityValid false; it is
            // returned unchanged if scanner setup fails.
            SupremaFingerprintTemplate fingerprintTemplate = new SupremaFingerprintTemplate
            {
                Data = new byte[_maxTemplateSize],
                Size = 0,
                Quality = 0,
                IsQualityValid = false,
                StatusCode = SupremaScannerStatusCode.ERROR
            };

            IsFingerOn = false;

            //initialize scanner if it has not been done before
            if (!_scannerInitialized)
            {
                SupremaMatcherStatucCode interfaceInitializationResult = InitializeScanner();
                if (interfaceInitializationResult != SupremaMatcherStatucCode.OK)
                {
                    return fingerprintTemplate;
                }
            }


            // Only the first listed device is used, and a missing one is raised as an exception
            // rather than a status code.
            if (ScannerManager.Scanners[0] == null)
            {
                throw new Exception("No suprema device found");
            }

            Scanner = ScannerManager.Scanners[0];
            // Removing before adding keeps the handler attached once even when the same scanner
            // object is reused across calls.
            Scanner.CaptureEvent -= OnCaptureEvent;
            Scanner.CaptureEvent += OnCaptureEvent;

            //set configuration
            Scanner.nTemplateType = _supremaConfig.TemplateType;
            // The device gets the same 2048-byte limit that is later passed to ExtractEx.
            Scanner.TemplateSize = _maxTemplateSize;
            Scanner.DetectCore = _supremaConfig.DetectCore;
            Scanner.Brightness = _supremaConfig.Brightness;
            Scanner.DetectFake = _supremaConfig.DetectFake;
            // Forwarded unchanged to the device for the single capture below.
            Scanner.Timeout = timeout;

            // Empties the capture buffer before a new image is taken.
            Scanner.ClearCaptureImageBuffer();

            // Any non-OK result here is returned in StatusCode along with the default empty data.
            SupremaScannerStatusCode supremaScannerStatusCode = (SupremaScannerStatusCode)Scanner.CaptureSingleImage();

            if (supremaScannerStatusCode == SupremaScannerStatusCode.OK)
            {
                //Image checking procedures - Begin
                Bitmap bitmap;
                int pitch;
                supremaScannerStatusCode = (SupremaScannerStatusCode)Scanner.GetCaptureImageBuffer(out bitmap, out pitch);

                if (supremaScannerStatusCode == SupremaScannerStatusCode.OK)
                {
                    if (bitmap != null)
                    {
                        // Copies the locked pixel rows into a byte array for the quality call
                        // below.
                        byte[] imageBytes = BitmapToByteArray(bitmap);
                        if (bitmap.Width > 0 && bitmap.Height > 0)
                        {
                            Scanner.FPQualityMode = 2;
                            // The measured quality is only written to the console; it neither
                            // decides whether extraction goes ahead nor sets IsQualityValid.
                            Scanner.GetFPQuality(imageBytes, bitmap.Width, bitmap.Height, out int imageQuality);

                            Console.WriteLine("UFScanner imageQuality: " + imageQuality);
                            bitmap.Dispose();
                        }
                        else
                        {
                            // A null or empty image is raised as an exception, unlike SDK
                            // failures, which come back as status codes.
                            throw new Exception("Invalid bitmap size.");
                        }
                    }
                    else
                    {
                        throw new Exception("Invalid bitmap.");
                    }
                }
                else
                {
                    fingerprintTemplate.StatusCode = supremaScannerStatusCode;
                    return fingerprintTemplate;
                }
            }
            else
            {
                fingerprintTemplate.StatusCode = supremaScannerStatusCode;
                return fingerprintTemplate;
            }

            //Image checking procedures - End

            //Capture one single image and extracting the template - Begin
            System.Threading.Thread.Sleep(500);

            // Extracts from the image already captured, after a half-second pause; only on OK are
            // quality, data, size and the valid flag filled in.
            supremaScannerStatusCode = (SupremaScannerStatusCode)Scanner.ExtractEx(_maxTemplateSize, template, out int templateSize, out int quilaty);


            if (supremaScannerStatusCode == SupremaScannerStatusCode.OK)
            {
                fingerprintTemplate.StatusCode = supremaScannerStatusCode;
                fingerprintTemplate.Quality = quilaty;
                fingerprintTemplate.Data = template;
                fingerprintTemplate.Size = templateSize;
                fingerprintTemplate.IsQualityValid = true;
                return fingerprintTemplate;
            }

            // On failure the default buffer, zero size and zero quality are kept alongside the
            // extraction's status.
            fingerprintTemplate.StatusCode = supremaScannerStatusCode;
            return fingerprintTemplate;
            //Capture one single image and extracting the template - End
        }

        public SupremaScannerStatusCode AbortScanning()
        {
            // Looks up the first device again, so the abort reaches the current scanner even
            // before any capture has run; the setup flag is not checked.
            Scanner = ScannerManager.Scanners[0];
            return (SupremaScannerStatusCode)Scanner.AbortCapturing();
        }

        private void Init()
        {
            Log.Info("Initializing the Suprema scanner...");
            // Both setup results are ignored here; a failure only leaves its flag false, so the
            // first later use retries.
            InitializeScanner();

            Log.Info("Initializing the Suprema matcher...");
            InitializeMatcher();
        }

        /// <summary>
        /// Create UFScannerManager object and initialize it
        /// </summary>
        /// <returns>Success or error if the initialization fails</returns>
        private SupremaMatcherStatucCode InitializeScanner()
        {
            // Runs again on every retry; the form and manager of the failed setup are released
            // before new ones are made.
            _scannerInitialized = false;
            try
            {
                // Null-conditional calls cover the first run, when there is no previous manager or
                // form yet.
                ScannerManager?.Uninit();
                _dummyForm?.Dispose();
                _dummyForm = new Form();
                ScannerManager = new UFScannerManager(_dummyForm);
                // Placeholder until a capture swaps in Scanners[0].
                Scanner = new UFScanner();

                UFS_STATUS initResult = ScannerManager.Init();
                if (initResult == UFS_STATUS.OK)
                {
                    Log.Info("Suprema scanner successfully initialized.");
                    // The scanner-event handler is attached only on success, and only to the newly
                    // built manager.
                    ScannerManager.ScannerEvent += new UFS_SCANNER_PROC(OnScannerEvent);
                    _scannerInitialized = true;

                    return SupremaMatcherStatucCode.OK;
                }
                else
                {
                    Log.Error(string.Format("Scanner could not be be initialized. Error code: {0}", initResult));
                }
            }
            catch (Exception ex)
            {
                _scannerInitialized = false;
                Log.Error(string.Format("Suprema scanner initialization failed. Error {0}", ex));
            }

            return SupremaMatcherStatucCode.ERROR;
        }

        private SupremaMatcherStatucCode InitializeMatcher()
        {
            _matcherInitialized = false;
            try
            {
                Matcher = new UFMatcher();
                // The setup outcome is read from InitResult on the new object rather than from a
                // return value.
                if (Matcher.InitResult == UFM_STATUS.OK)
                {
                    _matcherInitialized = true;
                    Log.Info("Suprema matcher successfully initialized");
                    return SupremaMatcherStatucCode.OK;
                }
                else
                {
                    _matcherInitialized = false;
                    UFMatcher.GetErrorString(Matcher.InitResult, out string errorString);
                    Log.Error("Suprema matcher initialization failed. Error " + errorString);

                    // Cast directly, so an SDK code such as -101 keeps its value and shows as the
                    // enum name with that value when one exists.
                    return (SupremaMatcherStatucCode)Matcher.InitResult;
                }
            }
            catch (Exception ex)
            {
                _matcherInitialized = false;
                Log.Error(string.Format("Suprema matcher initialization failed. Error {0}", ex));
            }

            return SupremaMatcherStatucCode.ERROR;
        }

        #region Event delegation
        /// <summary>
        /// Handle Scanner event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnScannerEvent(object sender, UFScannerManagerScannerEventArgs e)
        {
            Log.Info("On scanner event");
        }

        /// <summary>
        /// Handle capture event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private int OnCaptureEvent(object sender, UFScannerCaptureEventArgs e)
        {
            // Copies the event's FingerOn flag, so IsFingerOn tracks the last reported finger
            // state.
            if (e.FingerOn)
            {
                IsFingerOn = true;
            }
            else
            {
                IsFingerOn = false;
            }

            return 0;
        }
        #endregion Event delegation

        #region Private methods

        private byte[] BitmapToByteArray(Bitmap bitmap)
        {
            BitmapData bmpData = null;
            try
            {
                // Locks the whole image read-only in its own pixel format, so the bytes keep the
                // source layout.
                bmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
                // Stride is the row length in bytes, padded to a multiple of four. An 8-bit image
                // 258 pixels wide and 300 high therefore gives 260 times 300, or 78000 bytes.
                int numbytes = bmpData.Stride * bitmap.Height;
                byte[] bytedata = new byte[numbytes];
                IntPtr ptr = bmpData.Scan0;

                Marshal.Copy(ptr, bytedata, 0, numbytes);

                return bytedata;
            }
            finally
            {
                // Unlocks even if the copy throws; the null check covers a LockBits failure, where
                // nothing was locked.
                if (bmpData != null)
                    bitmap.UnlockBits(bmpData);
            }
        }
        #endregion Private mehods
    }
}
