using System.Collections.Generic;

namespace ZenlaNia.WebKeyLocalService
{
    /// <summary>
    /// This class contains data that is sent to user-provided notification delegate.
    /// </summary>
    public class NotificationData
    {
        /// <summary>
        /// Type of notification.  Tells what kind of information is being sent the the user's callback.
        /// </summary>
        public enum NotificationTypeEnum
        {
            /// <summary>
            /// A typical error occurred.  Other data contains more specific information about the error.
            /// </summary>
            Error = 99,

            /// <summary>
            /// WebKey wants application to display a prompt to the user.
            /// </summary>
            ShowPrompt = 1,

            /// <summary>
            /// WebKey wants application to display an image.
            /// </summary>
            ShowImage = 2,

            /// <summary>
            /// WebKey finished an identification operation.
            /// </summary>
            IdentificationComplete = 3,

            /// <summary>
            /// WebKey finished an enrollment operation.
            /// </summary>
            EnrollmentComplete = 4,

            /// <summary>
            /// WebKey finished an operation (including none of the above).
            /// </summary>
            OpComplete = 5,

            /// <summary>
            /// WebKey wants the application to submit data to a specific cloud service.
            /// </summary>
            /// <remarks>
            /// Do not use.  Included for future capability.
            /// </remarks>
            SubmitDataToRemoteApp = 6,
            
            /// <summary>
            /// Not implemented.  Do not use.
            /// </summary>
            LoadHTML = 7
        }

        /// <summary>
        /// Type of prompt being shown. Each type of prompt has an associated text supplied by WebKey.  
        /// </summary>
        public enum PromptTypeEnum
        {
            /// <summary>
            /// Have the user place their finger on the scanner
            /// </summary>
            PlaceFinger = 1,

            /// <summary>
            /// There was a problem with the finger placement.
            /// </summary>
            BadImage = 2,

            /// <summary>
            /// General status or diagnostic information is being displayed.
            /// </summary>
            Status = 3
        }

        /// <summary>
        /// Type of subprompt associated with a prompt.
        /// </summary>
        public enum PromptSubtypeEnum
        {
            /// <summary>
            /// No subtype is associated with this prompt, or subtype is unknown.
            /// </summary>
            None = 0,

            /// <summary>
            /// Use this subtype to indicate image was too low quality for processing.
            /// </summary>
            LowQuality = 1,

            /// <summary>
            /// Use this  to indicate image was too dry (too lack of fingerprint contact) for processing.
            /// </summary>
            ImageTooDry = 2,

            /// <summary>
            /// Use this to indicate image was too wet (too much fingerprint contact) for processing.
            /// </summary>
            ImageTooWet = 3,

            /// <summary>
            /// Use this to indicate there was not enough area with fingerprint contact for processing.
            /// </summary>
            ImageNotEnoughArea = 4,

            /// <summary>
            /// Use this to indicate too much fingertip on activedge of scanner (too much out-of-plane deformation) for processing.
            /// </summary>
            ImageTooMuchFingertip = 5,

            /// <summary>
            /// Use this to indicate the image should be moved to the left for optimum processing.
            /// </summary>
            ImageMoveLeft = 6,

            /// <summary>
            /// Use this to indicate the image should be moved to the right for optimum processing.
            /// </summary>
            ImageMoveRight = 7,

            /// <summary>
            /// Use this to indicate the image should be moved up for optimum processing.
            /// </summary>
            ImageMoveUp = 8,

            /// <summary>
            /// Use this to indicate the image should be moved down for optimum processing.
            /// </summary>
            ImageMoveDown = 9,

            /// <summary>
            /// Use this to indicate that the incoming image is undergoing identification.
            /// </summary>
            Identifying = 10,

            /// <summary>
            /// Use this on general status prompts to indicate that biometric processing is occurring.
            /// </summary>
            Processing = 11
        }

        /// <summary>
        /// Which of the fields below carry meaning depends on NotificationType; the rest keep their
        /// constructor defaults.
        /// </summary>
        private NotificationTypeEnum _notificationType;
        private int _errorCode;
        private string _errorMessage;
        private PromptTypeEnum _promptType;
        private PromptSubtypeEnum _promptSubtype;
        private string _promptText;
        private byte[] _imageData;
        private int _imageIndex;
        private int _imageWidth;
        private int _imageHeight;
        private int _skinHeight;
        private int _skinWidth;
        private string _personID;
        private int _score;
        private string _bioID;
        private int _personFlags;
        private byte[] _personPayload;
        private int _authorizationLevel;
        private byte[] _remoteSubmitData;
        private int _numLocalEnrollments;
        private LocalEnrollmentInfo _localEnrollmentInfo;
        private string _html;
        private Dictionary<string, string> _personProperties;
        private List<Alias> _aliases;
        private string _keystrokes;
        private string _miscellaneous;
        private string _xml;

        /// <summary>
        /// NotificationData constructor.
        /// </summary>
        public NotificationData()
        {
            // A new object reports Error with code 0 until the sender sets the real type, so a
            // callback that sees Error must also check ErrorCode.
            _notificationType = NotificationTypeEnum.Error;
            _errorCode = 0;
            _errorMessage = null;
            // Status with no subtype is the neutral prompt, used when no prompt data is supplied.
            _promptType = PromptTypeEnum.Status;
            _promptSubtype = PromptSubtypeEnum.None;
            _promptText = null;
            _imageData = null;
            _imageIndex = 0;
            _imageWidth = 0;
            _imageHeight = 0;
            _skinWidth = 0;
            _skinHeight = 0;
            _personID = null;
            _score = 0;
            _bioID = null;
            _personFlags = 0;
            _personPayload = null;
            _authorizationLevel = 0;
            _remoteSubmitData = null;
            _numLocalEnrollments = 0;
            _localEnrollmentInfo = null;
            _html = null;
            _personProperties = null;
            _aliases = null;
            _keystrokes = null;
            // _xml is not reset here, but as a reference field it still starts as null.
            _miscellaneous = null;
        }

        /// <summary>
        /// The type of notification.
        /// </summary>
        public NotificationTypeEnum NotificationType
        {
            get { return _notificationType; }
            set { _notificationType = value; }
        }

        /// <summary>
        /// For Error and OpComplete, the error code that was generated
        /// </summary>
        public int ErrorCode
        {
            // Holds one of the WebKeyException code constants; 0 matches WebKeyException.OK.
            get { return _errorCode; }
            set { _errorCode = value; }
        }
        
        /// <summary>
        /// For Error and OpComplete, the error message that was generated.
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }
		
		/// <summary>
		/// For ShowPrompt, the PromptType of the prompt being shown.
		/// </summary>
        public PromptTypeEnum PromptType
        {
            get { return _promptType; }
            set { _promptType = value; }
        }
		
		/// <summary>
		/// For ShowPrompt, the PrompSubtype of the prompt being shown.
		/// </summary>
        public PromptSubtypeEnum PromptSubtype
        {
            get { return _promptSubtype; }
            set { _promptSubtype = value; }
        }
		
		/// <summary>
		/// The text accompanying a ShowPrompt.
		/// </summary>
        public string PromptText
        {
            get { return _promptText; }
            set { _promptText = value; }
        }
		
		/// <summary>
		/// The image associated with a ShowImage notification.  This is an array of bytes, upacked 1 bit per pixel.
		/// </summary>
        public byte[] ImageData
        {
            // The bytes are returned as they are stored, not copied, so a change by the caller
            // also changes this object.
            get { return _imageData; }
            set { _imageData = value; }
        }
		
		/// <summary>
		/// The index of the image in a ShowImage notification.
		/// </summary>
        public int ImageIndex
        {
            get { return _imageIndex; }
            set { _imageIndex = value; }
        }
        
        /// <summary>
        /// The width of the image in a ShowImage notification.  WebKey handles skin shifting internally and passes the packed image data when possible.
        /// </summary>
        public int ImageWidth
        {
            // Width and height give the pixel count; with one bit per pixel unpacked, a 256 by 360
            // image takes 92160 bytes.
            get { return _imageWidth; }
            set { _imageWidth = value; }
        }

        /// <summary>
        /// The height of the image in a ShowImage notification.  WebKey handles skin shifting internally and passes the packed image data when possible.
        /// </summary>
        public int ImageHeight
        {
            get { return _imageHeight; }
            set { _imageHeight = value; }
        }
		
		/// <summary>
		/// The amount of "skin shifting" that was used to generate the packed image (the amount of vertical displacement of one finger swipe relative to the previous one).
		/// This is used to regenerate the original image in the case where it could not be packed.
		/// </summary>
        public int SkinHeight
        {
            // Zero, the constructor default, means no skin shifting was applied.
            get { return _skinHeight; }
            set { _skinHeight = value; }
        }
		
		/// <summary>
		/// The amount of horizontal "skin shifting" that was used to generate the packed image (the amount of horizontal displacement of one finger swipe relative to the previous one).
		/// This is used to regenerate the original image in the case where it could not be packed.
		/// </summary>
        public int SkinWidth
        {
            get { return _skinWidth; }
            set { _skinWidth = value; }
        }
		
		/// <summary>
		/// For PROCESS_ID, and METHOD_COMPLETE operations, the ID of the person being identified or enrolled.  If the enrolled person was anonymous, this field will be empty.
		/// </summary>
        public string PersonID
        {
            get { return _personID; }
            set { _personID = value; }
        }
		
		/// <summary>
		/// For IDENTIFY operations, the score of match with the identified person.  A score of "3000" or greater is a strong match with a very low chance of false acceptance.
		/// </summary>
        public int Score
        {
            // Defaults to 0, which is below the 3000 strong-match level, so an unset score never
            // looks like a match.
            get { return _score; }
            set { _score = value; }
        }
		
		/// <summary>
		/// For PROCESS_ID, and METHOD_COMPLETE operations, the IBIA specification BioID encoded template for the processed person.
		/// </summary>
        public string BIOID
        {
            get { return _bioID; }
            set { _bioID = value; }
        }
		
		/// <summary>
		/// For PROCESS_ID, and METHOD_COMPLETE operations, a bit field of flags indicating whether the person in question is allowed to be enrolled, verified and/or identified against.
		/// </summary>
        public int PersonFlags
        {
            // Read this as a bit field: test single bits, not the whole value.
            get { return _personFlags; }
            set { _personFlags = value; }
        }
		
		/// <summary>
		/// For PROCESS_ID, and METHOD_COMPLETE operations, any custom data that is encrypted in the person's enrollment record with the WebKey service.
		/// </summary>
		/// <remarks>
		/// This data is used by some older systems.  New development typically uses person properties instead.
		/// </remarks>
        public byte[] PersonPayload
        {
            get { return _personPayload; }
            set { _personPayload = value; }
        }
		
		/// <summary>
		/// For PROCESS_ID, and METHOD_COMPLETE operations, the authorization level of the person being processed. This is over-ridden by "authentication levels" if authentication level policies are used.
		/// </summary>
        public int AuthorizationLevel
        {
            get { return _authorizationLevel; }
            set { _authorizationLevel = value; }
        }
		
		/// <summary>
		/// For SubmitDataToRemoteApp notification, the data that will be submitted to the remote service.  This will be the data that the client would normally submit to WebKey.
		/// </summary>
        public byte[] RemoteSubmitData
        {
            get { return _remoteSubmitData; }
            set { _remoteSubmitData = value; }
        }
		
		/// <summary>
		/// For METHOD_COMPLETE operations, the number of local enrollments that are downloaded.  Local enrollments are downloaded from WebKey if the cloud server is unavailable and an offline mode (such as failing OVER to local, or LOCAL only operation) is requested.
        /// You can also request via WebKey Local Service SOAP API that enrollments be downloaded.
		/// </summary>
        public int NumLocalEnrollments
        {
            get { return _numLocalEnrollments; }
            set { _numLocalEnrollments = value; }
        }
		
		/// <summary>
		/// For METHOD_COMPLETE operations, the text information for a downloaded local enrollment.  Local enrollments are downloaded from WebKey if the cloud server is unavailable and an offline mode (such as failing OVER to local, or LOCAL only operation) is requested.
        /// You can also request via WebKey Local Service SOAP API that enrollments be downloaded.
		/// </summary>
        public LocalEnrollmentInfo LocalEnrollmentInfo
        {
            get { return _localEnrollmentInfo; }
            set { _localEnrollmentInfo = value; }
        }
		
		/// <summary>
		/// For LOAD_HTML notification, the HTML data that should be displayed. Note that this information is not cached and must be loaded each time a METHOD_COMPLETE event occurs.  This feature is not currently implmented for the WebKey Local Service API.
		/// </summary>
        public string HTML
        {
            get { return _html; }
            set { _html = value; }
        }
		
		/// <summary>
		/// A dictionary of properties that were associated with the enrollment record for this person.
		/// </summary>
        public Dictionary<string, string> PersonProperties
        {
            // Null, not empty, when no properties were sent, so check for null before reading.
            get { return _personProperties; }
            set { _personProperties = value; }
        }
		
		/// <summary>
		/// A dictionary of aliases that were associated with the enrollment record for this person.  This is deprecated for most use cases.  Use of biometric group authentication as an O(1) search result is recommended.
		/// </summary>
        public List<Alias> Aliases
        {
            // Null when no aliases were sent, as with PersonProperties.
            get { return _aliases; }
            set { _aliases = value; }
        }
		
		/// <summary>
		/// The keystrokes that were typed during enrollment, verification, or other biometric operation
		/// </summary>
        public string Keystrokes
        {
            get { return _keystrokes; }
            set { _keystrokes = value; }
        }

		/// <summary>
		/// Any miscellaneous information that is associated with the operation.
		/// </summary>
        public string Miscellaneous
        {
            get { return _miscellaneous; }
            set { _miscellaneous = value; }
        }

        /// <summary>
        /// Raw XML that was used to create this NotificationData object. 
        /// </summary>
        public string XML
        {
            get { return _xml; }
            set { _xml = value; }
        }
    }
}
