using System;
using System.Linq;

namespace ZenlaNia.WebKeyLocalService
{
    /// <summary>
    /// Configuration parameters and user callback data for WebKeyLocalService.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Connection mode tells WebKey whether to use cloud service or use locally cached copies of server data.
        /// </summary>
        public enum ConnectionModeEnum
        {
            /// <summary>
            /// Use the cloud service only.  This is the default and recommended way to use WebKey, unless there is
            /// a network outage or other event that makes the cloud service unavailable for several days or more.
            /// </summary>
            OnLine = 1,

            /// <summary>
            /// Not implemented at this time.  Use only local cached copies of data.  May be rarely used by build uses.
            /// </summary>
            Local = 2,

            /// <summary>
            /// Not implemented at this time.  Use OnLine mode, but if WebKey detects a failure to connect to the cloud service
            /// it will automatically switch to Local mode, using recently downloaded server data.
            /// </summary>
            OnLineFailToLocal = 3
        };

        /// <summary>
        /// Class to convert ConnectionModeEnum.  Provides extraction of a ConnectionModeEnum from string, 
        /// or conversion back to a string.  ConnectionModeWrapper is used in the WebKeyClient class.
        /// </summary>
        public class ConnectionModeWrapper
        {
            private ConnectionModeEnum _cm;

            /// <summary>
            /// ConnectionModeWrapper constructor.
            /// </summary>
            /// <param name="cm">value of ConnectionModeEnum.</param>
            public ConnectionModeWrapper(ConnectionModeEnum cm)
            {
                _cm = cm;
            }

            /// <summary>
            /// Returns string representation of ConnectionModeEnum.
            /// </summary>
            /// <returns>String version of ConnectionModeEnum.</returns>
            public override string ToString()
            {
                // Each string here must match FromString exactly, ignoring case, so that ToString
                // and FromString convert back and forth; a value outside the enum gives an empty
                // string.
                switch(_cm)
                {
                    case ConnectionModeEnum.OnLine:               
                        return "On-line";
                    case ConnectionModeEnum.Local:
                        return "Local";
                    case ConnectionModeEnum.OnLineFailToLocal:
                        return "On-line fail to local";
                    default:
                        return "";
                }          
            }

            /// <summary>
            /// Compare two ConnectionModeWrapper objects for equality of the ConnectionModeEnum.
            /// </summary>
            /// <param name="other">Other ConnectionModeWrapper.</param>
            /// <returns>Boolean indicating if other object has the same ConnectionModeEnum value.</returns>
            public override bool Equals(object other)
            {
                // A null or different type argument throws rather than returning false, and
                // GetHashCode is not overridden, so hashed collections cannot rely on this
                // equality.
                return _cm == ((ConnectionModeWrapper) other)._cm;
            }

            /// <summary>
            /// Get the ConnectionModeEnum value.
            /// </summary>
            public ConnectionModeEnum Value
            {
                get
                {
                    return _cm;
                }
            }

            /// <summary>
            /// Convert string to ConnectonModeEnum.
            /// </summary>
            /// <param name="str">String to convert.</param>
            /// <returns>ConnectionModeEnum equivalent to string,</returns>
            public static ConnectionModeEnum FromString(string str)
            {
                // A null str throws NullReferenceException; any text other than the three names
                // throws a plain Exception.
                if (str.Equals("Local", StringComparison.OrdinalIgnoreCase))
                    return ConnectionModeEnum.Local;
                else if (str.Equals("On-line", StringComparison.OrdinalIgnoreCase))
                    return ConnectionModeEnum.OnLine;
                else if (str.Equals("On-line fail to local", StringComparison.OrdinalIgnoreCase))
                    return ConnectionModeEnum.OnLineFailToLocal;
                else
                    throw new Exception("Invalid string");
            }
        };

        /// <summary>
        /// User interface mode tells WebKey how to provide user interface capability during biometric operations.
        /// </summary>
        public enum UserInterfaceModeEnum
        {
            /// <summary>
            /// Use built-in window / dialog to provide UI during biometric operations. 
            /// This is the only mode that can be used with the SOAP API, and is therefore the easiest for programmers to use, as well as being the most consistent user experience for different client applications.
            /// </summary>
            BuiltinWebView = 1,

            /// <summary>
            /// Not implemented at this time.  Application provides UI source via notification callback.
            /// </summary>
            ApplicationCustom = 2,

            /// <summary>
            /// Not implemented at this time.  Do not show UI during biometric operations.  This may only be used by embedded devices.
            /// </summary>
            Headless = 3,

            /// <summary>
            /// Not implemented at this time.  Application provides its own web view to use internally. This mode requires the application to embed a web view control that supports javascript extensions. 
            /// </summary>
            ApplicationWebView = 4
        };

        /// <summary>
        /// Class to convert UserInterfaceModeEnum.  Provides extraction of a UserInterfaceModeEnum from string, 
        /// or conversion back to a string.  UserInterfaceModeWrapper is used in the WebKeyClient class.
        /// </summary>
        public class UserInterfaceModeWrapper
        {
            private UserInterfaceModeEnum _ui;

            /// <summary>
            /// UserInterfaceModeWrapper constructor.
            /// </summary>
            /// <param name="ui">Value of type UserInterfaceMode.</param>
            public UserInterfaceModeWrapper(UserInterfaceModeEnum ui)
            {
                _ui = ui;
            }

            /// <summary>
            /// Convert UserInterfaceModeEnum to string.
            /// </summary>
            /// <returns>String equivalent to UserInterfaceModeEnum.</returns>
            public override string ToString()
            {
                // Must stay in step with FromString below so that converting to text and back
                // gives the same value.
                switch (_ui)
                {
                    case UserInterfaceModeEnum.BuiltinWebView:
                        return "Built-in web view";
                    case UserInterfaceModeEnum.ApplicationCustom:
                        return "Application custom";
                    case UserInterfaceModeEnum.Headless:
                        return "Headless";
                    case UserInterfaceModeEnum.ApplicationWebView:
                        return "Application-provided web view";
                    default:
                        return "";
                }
            }

            /// <summary>
            /// Compare two UserInterfaceModeWrapper objects for equality of the UserInterfaceModeEnum.
            /// </summary>
            /// <param name="other">Other UserInterfaceModeWrapper.</param>
            /// <returns>Boolean indicating if other object has the same UserInterfaceModeEnum value.</returns>
            public override bool Equals(object other)
            {
                // Casts without checking, so a null or foreign argument throws instead of
                // returning false.
                return _ui == ((UserInterfaceModeWrapper) other)._ui;
            }

            /// <summary>
            /// Gets the UserInterfaceModeEnum value.
            /// </summary>
            public UserInterfaceModeEnum Value
            {
                get
                {
                    return _ui;
                }
            }

            /// <summary>
            /// Convert string to UserInterfaceModeEnum.
            /// </summary>
            /// <param name="str">String to convert.</param>
            /// <returns>UserInterfaceModeEnum equivalent to string,</returns>
            public static UserInterfaceModeEnum FromString(string str)
            {
                // Matching ignores case but not spaces or hyphens; a null str throws
                // NullReferenceException.
                if (str.Equals("Built-in web view", StringComparison.OrdinalIgnoreCase))
                    return UserInterfaceModeEnum.BuiltinWebView;
                else if (str.Equals("Application custom", StringComparison.OrdinalIgnoreCase))
                    return UserInterfaceModeEnum.ApplicationCustom;
                else if (str.Equals("Application-provided web view", StringComparison.OrdinalIgnoreCase))
                    return UserInterfaceModeEnum.ApplicationWebView;
                else if (str.Equals("Headless", StringComparison.OrdinalIgnoreCase))
                    return UserInterfaceModeEnum.Headless;
                else
                    throw new Exception("Invalid string");
            }
        };

        /// <summary>
        /// The name of the application that is using WebKeyLocalService. This is used for logging and statistics purposes.
        /// </summary>
        public string ApplicationName;

        /// <summary>
        /// For export version of WebKey (without SOAP API), the URL of proxy server between local apps and the cloud service.
        /// </summary>
        public string ProxyURL;

        /// <summary>
        /// Any user data to be sent to the Notification callback delegate.
        /// </summary>
        /// <remarks> 
        /// This should not be needed when calling from C# or other identifying code, but is included to meet the optional behaviors of the Local Service API.
        /// </remarks>
        public object UserData;

        /// <summary>
        /// Delegate (callback) that receives status and information notifications during biometric operations.
        /// </summary>
        public NotifyDelegate Notify;
            
        /// <summary>
        /// When UserInterfaceMode is Builtin, the text to display when the UI requires focus
        /// </summary>
        public string SetForegroundMessage;

        /// <summary>
        /// The transaction key used with the WebKey service.
        /// </summary>
        public string TransactionKey;

        /// <summary>
        /// The connection mode for biometric operations, determining whether the cloud service, local service, or local service failing OVER is used.
        /// </summary>
        public ConnectionModeEnum ConnectionMode;

        /// <summary>
        /// The user interface mode for viewing the scanner window and interacting with user interface elements.
        /// </summary> 
        public UserInterfaceModeEnum UIMode;

		/**
		 * Specifies the maximum amount of time, in milliseconds, that WebKey will wait for a response when communicating 
		 * with an identification server or web browse.
		 *
		 * A network response timeout of zero indicates an indefinite wait without timeout.
		 *
		 * If a network response timeout occurs, WebKey will abort the current operation and 
		 * <code>Process()</code> will return with <code>getErrorCode()</code> set to WebKeyException.COMMUNICATION_TIMEOUT.
		 *
		 */
        public int CommunicationTimeout;

        /// <summary>
        /// When UserInterfaceMode is ApplicationWebView, the port to direct WebView Javascript traffic to.  Value is zero if not used.
        /// </summary>
        public int LocalServicePort;

        /// <summary>
        /// Set to -1 in the constructor; internal, so only this assembly can change it.
        /// </summary>
        internal int _configID;

        /// <summary>
        /// Configuration constructor.
        /// </summary>
        public Configuration()
        {
            ApplicationName = null;
            ProxyURL = null;
            UserData = null;
            Notify = null;
            SetForegroundMessage = null;
            TransactionKey = null;
            // OnLine and BuiltinWebView are the defaults because the other modes are described as
            // not implemented.
            ConnectionMode = ConnectionModeEnum.OnLine;
            UIMode = UserInterfaceModeEnum.BuiltinWebView;
            // Zero means wait without a timeout, as the note above CommunicationTimeout explains.
            CommunicationTimeout = 0;
            LocalServicePort = 0;
            // Starts at -1, a value no real configuration would use here.
            _configID = -1;
        }
    }
}
