using System;
using System.Linq;

namespace ZenlaNia.WebKeyLocalService
{
    /// <summary>
    /// Exception class for WebKey .NET API (x64).
    /// </summary>
    public class WebKeyException : Exception
    {
        /// <summary>
        /// The code is fixed at construction and has no setter, so one exception always carries the
        /// same code.
        /// </summary>
        private int _errorCode;

        /// <summary>
        /// WebKeyException constructor.
        /// </summary>
        /// <param name="errorCode">User-defined error code.</param>
        /// <param name="message">User-defined error message.</param>
        public WebKeyException(int errorCode, string message) : base(message)
        {
            // The code is kept apart from the message, so callers can test it against the
            // constants below without parsing text.
            _errorCode = errorCode;
        }

        /// <summary>
        /// The user-defined error code.
        /// </summary>
        public int ErrorCode
        {
            get
            {
                // Compare this value with the static code fields; 0 means OK, 1000-range codes are
                // client errors, 1500-range are local service errors and 2000-range are server
                // errors.
                return _errorCode;
            }
        }

		/** NO ERROR */
		public static int OK = 0;

		/** Missing input property value. */
		public static int MISSING_PROPERTY_VALUE = 1001;
		/** Encryption error. */
		public static int ENCRYPTION_ERROR = 1002;
		/** Error writing MIME to file. */
		public static int ERROR_WRITING_MIME_TO_FILE = 1003;
		/** Unable to determine WebKey URL. */
		public static int UNABLE_TO_DETERMINE_WEBKEY_URL = 1010;
		/** Error sending request to WebKey. */
		public static int ERROR_SENDING_REQUEST_TO_WEBKEY = 1011;
		/** No data returned from WebKey. */
		public static int NO_DATA_RETURNED_FROM_WEBKEY = 1013;
		/** Request ID mismatch. */
		public static int REQUEST_ID_MISMATCH = 1016;
		/** Bad data package from WebKey. */
		public static int BAD_DATA_PKG_FROM_WEBKEY = 1017;
		/** Cannot get data package from client script. */
		public static int CANT_GET_DATA_FROM_CLIENT = 1018;
		/** Invalid request object. */
		public static int INVALID_REQUEST_OBJECT = 1019;
		/** No match. */
		public static int NO_MATCH = 1020;
		/** Invalid enrollment code. */
		public static int INVALID_ENROLLMENT_CODE = 1021;
		/** Invalid verification status. */
		public static int INVALID_VERIFICATION_STATUS = 1022;
		/** Invalid report type. */
		public static int INVALID_REPORT_TYPE = 1023;
		/** INIT not called. */
		public static int INIT_NOT_CALLED = 1024;
		/** Cannot create file. */
		public static int CANNOT_CREATE_FILE = 1026;
		/** Cannot open file. */
		public static int CANNOT_OPEN_FILE = 1027;
		/** Invalid PIV BIR. */
		public static int INVALID_BIR = 1028;
		/** User cancelled operation. */
		public static int USER_CANCELLED = 1029;
		/** WebKey Connect configuration error. */
		public static int CONFIG_ERROR = 1030;
		/** Invalid configuration property value. */
		public static int INVALID_PROPERTY_VALUE = 1031;
		/** Network response timeout. */
		public static int COMMUNICATION_TIMEOUT = 1032;
		/** Object closed. */
		public static int OBJECT_CLOSED = 1033;
		/** Invalid method parameter. */
		public static int INVALID_METHOD_PARAMETER = 1034;
		/** Request not allowed. */
		public static int REQUEST_NOT_ALLOWED = 1035;
		/** IP address not allowed. */
		public static int IP_NOT_ALLOWED = 1036;
		/** File error. */
		public static int FILE_ERROR = 1037;
		/** Network error. */
		public static int NETWORK_ERROR = 1038;
		/** Operation has already been started. */
		public static int ALREADY_INITED = 1039;

		/** No operation started. */
		public static int NO_OPERATION_STARTED = 1501;
		/** Still in progress. */
		public static int STILL_IN_PROGRESS = 1502;
		/** Operation was aborted. */
		public static int ABORTED = 1503;
		/** Version error. */
		public static int VERSION_ERROR = 1504;
		/** Camera error. */
		public static int CAMERA_ERROR = 1505;
		/** Local cache problem._could_not_write_to_cache. */
		public static int LOCAL_CACHE_PROBLEM = 1508;
		/** Vault processing error. */
		public static int VST_ERROR = 1509;
		/** smart card error */
		public static int SMART_CARD_ERROR = 1510;
		/** Invalid input parameter. */
		public static int INVALID_PARAMETER = 1512;
		/** Cannot load client biometric library. */
		public static int CANNOT_LOAD_JAWT_LIB = 1513;
		/** Cannot obtain WebKey service object. */
		public static int CANNOT_CREATE_WEBKEY_CONTROL = 1514;
		/** Fingerprint reader error. */
		public static int FP_READER_ERROR = 1515;
		/** Card reader error. */
		public static int CARD_READER_ERROR = 1516;
		/** Photo capture error */
		public static int PHOTO_CAPTURE_ERROR = 1517;
		/** Client timeout. */
		public static int CLIENT_TIMEOUT = 1518;
		/** Session interrupted. */
		public static int SESSION_INTERRUPTED = 1519;
		/** Java interface error */
		public static int JAVA_INTERFACE_ERROR = 1520;
		/** Personal smart device (phone or tablet) error */
		public static int PERSONAL_DEVICE_ERROR = 1521;
		/** Scanner error */
		public static int SCANNER_ERROR = 1522;
		/** Cannot start service */
		public static int CANNOT_START_SERVICE = 1523;
		/** Cannot stop service */
		public static int CANNOT_STOP_SERVICE = 1524;
		/** Service not found */
		public static int SERVICE_NOT_FOUND = 1525;
		/** Service already started */
		public static int SERVICE_ALREADY_STARTED = 1526;
		/** Service not started */
		public static int SERVICE_NOT_STARTED = 1527;
		/** Not implemented */
		public static int NOT_IMPLEMENTED = 1528;

		/** Other error. */
		public static int OTHER_ERROR = 1999;

		// ServerErrors
	/** Session error caused by out-of-sequence command flow. */
	public static int  SESSION_EXPIRED                   = 2001;
	/** WebkeyClient or SecureSessionMgr sent an invalid command. */
	public static int  INVALID_COMMAND                   = 2002;
	/** WebkeyClient, WebkeyService or SecureSessionMgr sent in a missing or invalid site id in the session object. */
	public static int  INVALID_SITE_ID                   = 2004;
	/** EnrollmentCode in WebkeyClient or WebkeyService session object does not match EnrollmentCode on file for this person. */
	public static int  ENROLLMENT_CODE_MISMATCH_ERROR    = 2006;
	/** BIR corruption detected by server software. */
	public static int  CORRUPTED_FINGERPRINTS            = 2008;
	/** The client-supplied administrative ID is invalid. Detected by SecureSessionMgr. */
	public static int  INVALID_ADMIN_ID                  = 2009;
	/** Webkey Server has sent a SVR_INVALID_ENROLLMENT_CODE error in the WebkeyServiceData object. */
	public static int  SVR_INVALID_ENROLLMENT_CODE       = 2010;
	/** Access Data activity has pulled a PERSON_ALREADY_EXISTS error from the CommData object. Generated by ServerState,  accessService. */
	public static int  PERSON_ALREADY_EXISTS             = 2011;
	/** Access Data activity has pulled a PERSON_IS_NOT_ENROLLED error from the CommData object. */
	public static int  PERSON_IS_NOT_ENROLLED            = 2012;
	/** Access Data activity has pulled a PERSON_IS_ALREADY_ENROLLED error from the CommData object. */
	public static int  PERSON_IS_ALREADY_ENROLLED        = 2013;
	/** Error code indicating a problem reading the configuration file. Generated by ServerState. */
	public static int  SITE_PROPERTIES_CONFIG_ERROR      = 2014;
	/** Access Data activity has pulled a _PERSON_NOT_ACTIVE error from the CommData object. Returned on a verify against person object with active flag set false. */
	public static int  PERSON_NOT_ACTIVE                 = 2015;
	/** Generated when a communication error has been detected between the Web server and the Fingerprint Server. */
	public static int  COMMUNICATION_ERROR               = 2016;
	/** Access Data activity has pulled a PERSON_NOT_FOUND error from the CommData object. */
	public static int  PERSON_NOT_FOUND                  = 2017;
	/** Error code indicating an error was detected while reading the database configuration data during connection to the database. */
	public static int  DB_CONFIG_ERROR                   = 2018;
	/** Access Data activity has pulled a BIO_ID_NOT_FOUND error from the CommData object. */
	public static int  BIO_ID_NOT_FOUND                  = 2019;
	/** Error indicates data needed by the Verify Service is not present but is required. Generated by DataForMatcherServices.getDataForMatcher(). */
	public static int  INVALID_EFT_DATA                  = 2020;
	/** Verify activity has pulled a LICENSE_VIOLATION error from the CommData object. The server is either too busy or the concurrent access limit has been reached. */
	public static int  LICENSE_VIOLATION                 = 2021;
	/** Unable to process security object on server.  Often happens when attempting to unencrypt bad data. */
	public static int  SVR_VST_ERROR                     = 2022;
	/** User attempted to connect to the server while it was starting. */
	public static int  SERVER_NOT_FULLY_STARTED          = 2023;
	/** The image returned in a CommData object is encrypted using RSA_public_private encryption. The AccessService on the localhost does not have private key  to unencrypt the image. */
	public static int  IMAGE_ENCRYPTED                   = 2024;
	/** General fatal error occurred in synchronizer. */
	public static int  SYNCH_ERROR                       = 2025;
	/** An activity has pulled an INVALID_PERSON_ID error from a CommData object */
	public static int  INVALID_PERSON_ID                 = 2026;
	/** No client data found to process in IdsTxHndlr. Generated by IdsTxHndlr */
	public static int  NO_CLIENT_DATA_FOUND              = 2027;
	/** Out of memory in Daemon data processing window. */
	public static int  OUT_OF_MEMORY                     = 2028;
	/** Operation is already running for this worker thread. */
	public static int  OP_ALREADY_RUNNING                = 2029;
	/** Operation is not Running for this worker thread. */
	public static int  OP_NOT_RUNNING                    = 2030;
	/** Confidence value too low to permit search to proceed */
	public static int  TOO_MANY_RESULTS_FROM_FILTER      = 2031;
	/** Transaction not found */
	public static int  TRANSACTION_NOT_FOUND             = 2032;
	/** Token in use, probable security threat. */
	public static int  TOKEN_IN_USE                      = 2033;
	/** Possible click-and-drag proxy attack. */
	public static int  SPOOF_DETECTED                    = 2034;
	/** HOTP matched in the resync window but not in the regular window. */
	public static int  HOTP_OUTER_WINDOW_MATCH           = 2035;
	/** Token not found */
	public static int  TOKEN_NOT_FOUND                   = 2036;
	/** Error enrolling OTP with UID */
	public static int  OTP_ENROLLMENT_ERROR              = 2037;
	/** Internal Webkey error. */
	public static int  INTERNAL_ERROR                    = 2099;
	/** Other type of generic error. generated by other packages. */
	public static int  SVR_OTHER_ERROR                   = 2999;
    }
}
