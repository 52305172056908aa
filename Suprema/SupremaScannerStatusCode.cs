/*
 * Scanner result codes, with OK as zero and each failure a distinct negative value. SupremaApi
 * casts UFScanner results straight into this type, so an unlisted code survives as an unnamed
 * number.
 */
namespace Suprema
{
    public enum SupremaScannerStatusCode
    {
        /// <summary>
        /// UFS Result Code
        /// </summary>
        OK = 0,
        /// <summary>
        /// Also what GetFingerprintTemplate reports when scanner setup fails, without a more
        /// specific code.
        /// </summary>
        ERROR = -1,
        ERR_DEVICE_NOT_RESPOND = -10,

        ERR_CAPTURE_TIMEOUT = -11,
        ERR_USB_TIMEOUT = -12,
        ERR_NO_LICENSE = -101,

        ERR_LICENSE_NOT_MATCH = -102,
        ERR_LICENSE_EXPIRED = -103,
        ERR_NOT_SUPPORTED = -111,
        ERR_INVALID_PARAMETERS = -112,

        ERR_UNKNOWN_TEMPLATE_FORMAT = -120,
        ERR_INVALID_ENCRYPTION = -121,

        ERR_INVALID_MODE = -122,
        ERR_SENSOR_DIRTY = -123,

        /// <summary>
        /// Values run in bands by hundreds, such as -200s for setup and capture state, -300s for
        /// image and core checks and -400s for finger position.
        /// </summary>
        ERR_ALREADY_INITIALIZED = -201,
        ERR_NOT_INITIALIZED = -202,

        ERR_DEVICE_NUMBER_EXCEED = -203,
        ERR_LOAD_SCANNER_LIBRAY = -204,

        ERR_CAPTURE_RUNNING = -211,
        ERR_CAPTURE_FAILED = -212,

        ERR_FAKE_FINGER = -221,

        ERR_FINGER_ON_SENSOR = -231,
        ERR_TIMEOUT = -241,
        ERR_NOT_GOOD_IMAGE = -301,
        ERR_EXTRACTION_FAILED = -302,
        ERR_CORE_NOT_DETECTED = -351,
        ERR_CORE_TO_LEFT = -352,
        ERR_CORE_TO_LEFT_TOP = -353,
        ERR_CORE_TO_TOP = -354,
        ERR_CORE_TO_RIGHT_TOP = -355,
        ERR_CORE_TO_RIGHT = -356,
        ERR_CORE_TO_RIGHT_BOTTOM = -357,
        ERR_CORE_TO_BOTTOM = -358,
        ERR_CORE_TO_LEFT_BOTTOM = -359,
        ERR_FINGER_TOO_RIGHT = -401,
        ERR_FINGER_TOO_LEFT = -402,
        ERR_FINGER_TOO_TOP = -403,
        ERR_FINGER_TOO_BOTTOM = -404,
        ERR_FINGER_TIP = -405,
        ERR_ID_NOT_FOUND = -500,
        ERR_NO_MATCH_FOUND = -501,
        ERR_NOT_IDENTICAL = -502,
        ERR_CANNOT_ENROLL = -510,
        ERR_NO_DATA = -511,
        ERR_NOT_AUTHORIZED = -520,
        ERR_DEVICE_BUFFER_NOT_READY = -530,
        ERR_DEVICE_BUSY = -540,
        ERR_NOT_SUPPORT_SECURE_MODE = -600
    };
}
