/*
 * Runs fingerprint identification, 1:1 verification, enrollment, adding and deleting persons, and
 * alias search through a WEB-key session, each as a blocking method. A public method accepts work
 * only when no op is recorded as running, starts it through a private Start helper, and then polls
 * completion flags that the library's notification callback sets from another thread. Two fields
 * track the running op and one queued follow-up, and the callback promotes the queued op when a
 * step completes; this is how adding a person chains into enrollment. For proxy setups, data is
 * exchanged with a proxy server as XML over HTTP POST, and the reply goes back into the session or
 * into the callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ZenlaNia.Configuration;
using Logger;

using ZenlaNia.WebKeyLocalService;

namespace ZenlaNia
{
    /// <summary>
    /// An instance owns one session, one local service and, in one mode, a client service, all
    /// started by the constructor through Init. The public methods read and set webKeyCurrentOp
    /// outside notificationDataLock; only the callback body runs under that lock.
    /// </summary>
    public class ZenlaNiaApi
    {
        /// <summary>
        /// Enroll and AddUser store these as int, and StartEnrollment casts that int to
        /// TransactionParams.AliasHandlingEnum, so the library receives these numbers as they
        /// stand: NoAlias 0, CheckAliasEnrollAlways 1, CheckAliasNoEnrollment 2. Renumbering or
        /// reordering the members changes what the library receives.
        /// </summary>
        public enum AliasOptions
        {
            NoAlias = 0,
            CheckAliasEnrollAlways,
            CheckAliasNoEnrollment
        }

        public enum ZenlaNiaMode
        {
            Enrollment = 1,
            Verifucation,
            Identification
        }

        /// <summary>
        /// Sets the modes the constructors write into the config. Authentication sets
        /// ClientServiceMode and UIMode to 1, so Init also starts the client service and
        /// StartAddUser refuses the AddUserEnroll chain. Enrollment sets both modes to 0.
        /// </summary>
        public enum DaldaBexWorkingEnvironment
        {
            Authentication,
            Enrollment
        }

        /// <summary>
        /// Holds the values SendRequestGetResponse reads from the proxy's ProxyResponse reply;
        /// commandData comes from the Data element and is Base64 command data for
        /// RemoteTransactionStart. If the reply has no element for a field, that field keeps its
        /// default, so an absent ErrorCode reads as 0, which every caller treats as success.
        /// </summary>
        private class ProxyResponse
        {
            public string RawXML;
            public int ErrorCode;
            public string ErrorMessage;
            public string commandData;
            public string PersonID;
            public int Score;
        }    
        
        /// <summary>
        /// Tells WaitForNotification which completion flag to poll; each of the six members maps to
        /// one of the six completion fields.
        /// </summary>
        private enum ZenlaNiaNotificationType
        {
            Identification,
            Verification,
            Enrollment,
            UserAdding,
            UserDeletion,
            AliasSearch
        }

        /// <summary>
        /// Names the step the session is running or will run next. In StartNextOp, Initialize and
        /// Abort start nothing. VerificationStart shares StartIdentification with
        /// IdentificationStart, AddUser and AddUserEnroll both go to StartAddUser, and
        /// DisplayLocalEnrollments only writes a console line.
        /// </summary>
        private enum WebKeyOp
        {
            None,
            Initialize,
            Abort,
            AddUser,
            AddUserEnroll,
            DeleteUser,
            IdentificationStart,
            AliasStart,
            VerificationStart,
            EnrollmentStart,
            DisplayLocalEnrollments
        };

        /// <summary>
        /// webKeyCurrentOp gates every public method, because only None lets work start, and it
        /// tells the callback and the Start helpers which flow a notification or transaction
        /// belongs to. webKeyNextOp is a one-slot queue that StartNextOp promotes into
        /// webKeyCurrentOp; the failure paths reset both to None so that later calls are accepted.
        /// </summary>
        private WebKeyOp webKeyCurrentOp, webKeyNextOp;

        /// <summary>
        /// The public methods write _personID before a start, and the callback overwrites it with
        /// the matched ID when an identification succeeds; Identify returns it from there.
        /// StartAddUser reads enrollmentCode by its Length, and the public defaults supply an empty
        /// string.
        /// </summary>
        private string _personID, enrollmentCode;

        /// <summary>
        /// Holds the int value of AliasOptions until StartEnrollment, which may run later on the
        /// callback thread, casts it into the transaction parameters.
        /// </summary>
        private int aliasHandlingType;

        /// <summary>
        /// Parallel lists that the callback fills on an alias-search IdentificationComplete: person
        /// ID, score and active state, all as strings. AliasSearch copies IDs and scores into its
        /// response.
        /// </summary>
        private List<string> personAliasList, scoreAliasList, activeAliasList;

        /// <summary>
        /// Init sets these. ShutdownWebKey disposes the session and sets it to null, and the public
        /// methods treat a null session as a cue to run Init again; the two services are stopped
        /// there but keep their references.
        /// </summary>
        private Session webKeySession;
        private LocalService webKeyLocalService;
        private ClientService webKeyClientService;
        
        /// <summary>
        /// The constructors overwrite AuthenticationMode, ConnectionMode, ClientServiceMode and
        /// UIMode; ProxyURL, TransactionKey and ProxyType stay as the config supplied them.
        /// ProxyType chooses between the Standard path, the Custom_Smart path and the pass-through
        /// path in each Start helper.
        /// </summary>
        private ZenlaNia.Configuration.Config _zenlaNiaConfig;

        /// <summary>
        /// Serializes the bodies of MyNotifyCallback, including the calls that
        /// SubmitWebKeyTransaction makes from its own thread, so that two notifications do not
        /// update the op fields and flags at the same time.
        /// </summary>
        private Object notificationDataLock;

        /// <summary>
        /// Completion flags: each public method clears its own flag before starting, and the
        /// callback sets it when the op ends, whether the op succeeded or failed.
        /// WaitForNotification polls them; a flag says only that a result exists, and the matching
        /// outcome field below holds the result.
        /// </summary>
        private bool _identificationComplete = false;
        private bool _verificationComplete = false;
        private bool _enrollmentComplete = false;
        private bool _aliasSearchComplete = false;
        private bool _userDeletionComplete = false;
        private bool _userAddingComplete = false;

        /// <summary>
        /// Outcome fields with three states: true for success, false for a definite negative such
        /// as no match, and null after any Error notification. Identify maps them to Success,
        /// PersonNotFound and Fail; the other methods return Success only for true.
        /// </summary>
        private bool? _userIdentified = false;
        private bool? _userEnrolled = false;
        private bool? _userVerified = false;
        private bool? _userDeleted = false;
        private bool? _userAdded = false;

        /// <summary>
        /// Builds a new Config with the fixed modes below and starts the library; if Init fails,
        /// the constructor throws and no instance is returned. ProxyType, ProxyURL and
        /// TransactionKey keep whatever a new Config holds by default.
        /// </summary>
        public ZenlaNiaApi(DaldaBexWorkingEnvironment daldabexWorkingEnvironment)
        {
            var config = new ZenlaNia.Configuration.Config();
            // StartIdentification copies this array into the transaction's authentication modes in
            // order, casting each element to the library enum; with these four elements, every
            // identification sends four modes.
            config.AuthenticationMode = new int[] { 1, 0, 0, 0 };
            // Init passes this value plus one to the library, so 0 becomes library value 1. With
            // this value, the ConnectionMode 2 early exits in StartAddUser and StartAliasSearch
            // are not taken.
            config.ConnectionMode = 0;

            if (daldabexWorkingEnvironment == DaldaBexWorkingEnvironment.Authentication)
            {
                config.ClientServiceMode = 1;
                config.UIMode = 1;
            }
            else
            {
                config.ClientServiceMode = 0;
                config.UIMode = 0;
            }

            _zenlaNiaConfig = config;

            // Init has to run after the modes are set, because it reads ClientServiceMode to
            // decide whether to start the client service and passes ConnectionMode and UIMode into
            // the session configuration.
            if (!Init())
            {
                throw new Exception("Faild to initialize the ZenlaNia service");
            }
            webKeyCurrentOp = WebKeyOp.None;
            webKeyNextOp = WebKeyOp.None;
            notificationDataLock = new Object();
            personAliasList = new List<string>();
            scoreAliasList = new List<string>();
            activeAliasList = new List<string>();
        }

        /// <summary>
        /// Does the same setup on the caller's Config. The object is kept by reference and its four
        /// mode fields are overwritten in place, so the caller sees these changes, and later edits
        /// to that object affect this instance.
        /// </summary>
        public ZenlaNiaApi(DaldaBexWorkingEnvironment daldabexWorkingEnvironment, ZenlaNia.Configuration.Config config)
        {
            _zenlaNiaConfig = config;

            _zenlaNiaConfig.AuthenticationMode = new int[] { 1, 0, 0, 0 };
            _zenlaNiaConfig.ConnectionMode = 0;

            if (daldabexWorkingEnvironment == DaldaBexWorkingEnvironment.Authentication)
            {
                _zenlaNiaConfig.ClientServiceMode = 1;
                _zenlaNiaConfig.UIMode = 1;
            }
            else
            {
                _zenlaNiaConfig.ClientServiceMode = 0;
                _zenlaNiaConfig.UIMode = 0;
            }

            if (!Init())
            {
                throw new Exception("Faild to initialize the ZenlaNia service");
            }

            webKeyCurrentOp = WebKeyOp.None;
            webKeyNextOp = WebKeyOp.None;
            notificationDataLock = new Object();
            personAliasList = new List<string>();
            scoreAliasList = new List<string>();
            activeAliasList = new List<string>();
        }

        /// <summary>
        /// Does a 1:Many Identification operation  and if successful returns an ID
        /// </summary>
        /// <returns>The PersonID found</returns>                
        public ZenlaNiaIdentificationResponse Identify(int timeout = 10000)
        {
            // Blocks the caller for about timeout milliseconds at most while the session runs a
            // 1:many identification. The flags set by the callback decide the result: a 1020 or
            // 2017 error sets _userIdentified to false and gives PersonNotFound, while any other
            // error leaves it null and gives Fail.
            ZenlaNiaIdentificationResponse idResponse = new ZenlaNiaIdentificationResponse();

            // webKeyNextOp is set only once no other op is running, so a refused call leaves the
            // running op's queued follow-up in place.
            _identificationComplete = false;

            switch (webKeyCurrentOp)
            {
                case WebKeyOp.None:
                    webKeyNextOp = WebKeyOp.IdentificationStart;
                    // The session is null only after ShutdownWebKey, which Init runs when one of
                    // its steps fails, so the service is brought up again before the start. The op
                    // fields written in this block are overwritten right after it.
                    if (webKeySession == null)
                    {
                        Log.Error("ZenlaNia service was not initialized!");

                        Log.Info("Initializing the ZenlaNia service");

                        if (Init())
                        {
                            webKeyCurrentOp = WebKeyOp.Initialize;
                            webKeyNextOp = WebKeyOp.AliasStart;
                        }
                        else
                        {
                            
                                throw new Exception("Could not initialize the ZenlaNia service!");         
                                
                        }

                        Thread.Sleep(1000);
                    }

                    // This is set before StartIdentification because that helper reads
                    // webKeyCurrentOp to choose between identification and verification, and the
                    // callback reads it to route the IdentificationComplete notification here.
                    webKeyCurrentOp = WebKeyOp.IdentificationStart;
                    _userIdentified = false;
                    _identificationComplete = false;
                    StartIdentification();


                    // The wait blocks this thread; the callback, running on another thread, ends
                    // it by setting _identificationComplete.
                    WaitForNotification(ZenlaNiaNotificationType.Identification, timeout);

                    // False here means the wait ran out and WaitForNotification has already
                    // aborted the op and reset the state, so control falls through to the Fail
                    // result at the end.
                    if (_identificationComplete)
                    {
                        _identificationComplete = false;
                        if (_userIdentified == true)
                        {
                            idResponse.ZenlaNiaID = _personID;
                            idResponse.StatusCode = ZenlaNiaStatusCode.Success;
                        }
                        else if (_userIdentified == false)
                        {
                            idResponse.StatusCode = ZenlaNiaStatusCode.PersonNotFound;
                        }
                        else
                        {
                            idResponse.StatusCode = ZenlaNiaStatusCode.Fail;
                        }

                        return idResponse;
                    }




                    
                    break;


                // A second Identify while one is running aborts the session op and returns Fail.
                // webKeyCurrentOp is not reset here, so it stays until a notification or the first
                // call's timeout path clears it.
                case WebKeyOp.IdentificationStart:
                    Log.Error("An identification operation was already in process. It will be aborted now!");
                    AbortWebKeyOp();
                    break;


                // Any other running op is left alone, and the call fails without changing the
                // state.
                default:
                    Log.Error(string.Format("Another operation is in process. Operation type: {0}", webKeyCurrentOp));
                    break;
            }

            idResponse.StatusCode = ZenlaNiaStatusCode.Fail;
            return idResponse;

        }

        /// <summary>
        /// Runs a 1:1 match against personID and blocks until an outcome or the timeout. Only
        /// _userVerified true gives Success. An Error notification leaves _userVerified null, and
        /// this includes the 1020 and 2017 codes that set only _userIdentified to false, so
        /// verification has no separate not-found result.
        /// </summary>
        public ZenlaNiaStatusCode Verify(string personID, int timeout = 10000)
        {
            _verificationComplete = false;

            switch (webKeyCurrentOp)
            {
                case WebKeyOp.None:
                    webKeyNextOp = WebKeyOp.VerificationStart;
                    // _personID has to be stored before StartIdentification: when the current op
                    // is VerificationStart, that helper copies it into the transaction parameters
                    // or into the proxy's IDStart request.
                    _personID = personID;
                    if (webKeySession == null)
                    {
                        Log.Error("ZenlaNia service was not initialized!");

                        Log.Info("Initializing the ZenlaNia service");

                        if (Init())
                        {
                            webKeyCurrentOp = WebKeyOp.Initialize;
                            webKeyNextOp = WebKeyOp.AliasStart;
                        }
                        else
                        {
                            throw new Exception("Could not initialize the ZenlaNia service!");
                        }
                    }

                    // Verification reuses the identification start. This value makes
                    // StartIdentification add the person ID, and it makes the callback count
                    // IdentificationComplete as a verification.
                    webKeyCurrentOp = WebKeyOp.VerificationStart;
                    _userVerified = false;
                    _verificationComplete = false;
                    StartIdentification();

                    WaitForNotification(ZenlaNiaNotificationType.Verification, timeout);

                    if (_verificationComplete)
                    {
                        if (_userVerified == true)
                        {
                            _verificationComplete = false;
                            return ZenlaNiaStatusCode.Success;
                        }
                    }


                    break;
                case WebKeyOp.VerificationStart:
                    Log.Error("A verification operation was already in process. It will be aborted now!");
                    AbortWebKeyOp();
                    break;
                default:
                    Log.Error(string.Format("Another operation is in process. Operation type: {0}", webKeyCurrentOp));
                    break;
            }

            return ZenlaNiaStatusCode.Fail;
        }

        /// <summary>
        /// Adds personID to the session and then enrolls it, blocking until EnrollmentComplete, an
        /// error or the timeout. With the Standard proxy the chain is AddPerson, then an OpComplete
        /// whose StartNextOp runs StartEnrollment, then EnrollmentComplete; other proxy types go
        /// straight to StartEnrollment. With UIMode 1 or 2, as in the Authentication environment,
        /// StartAddUser starts nothing for this op, so the call waits out its timeout and returns
        /// Fail.
        /// </summary>
        public ZenlaNiaStatusCode Enroll(string personID, int timeout, string enrollmentCode = "",
            AliasOptions aliasHandlingType = AliasOptions.NoAlias)
        {
            _enrollmentComplete = false;

            switch (webKeyCurrentOp)
            {
                case WebKeyOp.None:
                    // StartAddUser replaces this queued value: after a successful AddPerson it
                    // sets webKeyNextOp to EnrollmentStart.
                    webKeyNextOp = WebKeyOp.AddUserEnroll;
                    _personID = personID;
                    this.enrollmentCode = enrollmentCode;
                    // These are kept in fields because StartEnrollment may run later on the
                    // callback thread through StartNextOp, while this method is already waiting.
                    this.aliasHandlingType = (int) aliasHandlingType;
                    if (webKeySession == null)
                    {
                        Log.Error("ZenlaNia service was not initialized!");

                        Log.Info("Initializing the ZenlaNia service");

                        if(Init())
                        {
                            webKeyCurrentOp = WebKeyOp.Initialize;
                            webKeyNextOp = WebKeyOp.AliasStart;
                        }
                        else
                        {
                            throw new Exception("Could not initialize the ZenlaNia service!");
                        }

                        Thread.Sleep(1000);
                    }

                    webKeyCurrentOp = WebKeyOp.AddUserEnroll;
                    Log.Info("Starting the Enrollment process...");
                    _userEnrolled = false;
                    _enrollmentComplete = false;

                    StartAddUser();

                    // One wait covers both steps, adding and enrolling, so timeout has to allow
                    // for the whole chain; the OpComplete for AddPerson sets no flag that ends
                    // this wait.
                    WaitForNotification(ZenlaNiaNotificationType.Enrollment, timeout);

                    if (_enrollmentComplete)
                    {
                        if (_userEnrolled == true)
                        {
                            _enrollmentComplete = false;
                            return ZenlaNiaStatusCode.Success;
                        }
                    }
                    break;
                // This case matches only when the running op is EnrollmentStart, which is the
                // second step of an earlier Enroll; while that earlier call is still in its
                // AddPerson step, the op is AddUserEnroll and the default case applies.
                case WebKeyOp.EnrollmentStart:
                    Log.Error("An enrollment operation was already in process. It will be aborted now!");
                    AbortWebKeyOp();
                    break;
                default:
                    Log.Error(string.Format("Another operation is in process. Operation type: {0}", webKeyCurrentOp));
                    break;
            }

            return ZenlaNiaStatusCode.Fail;
        }

        /// <summary>
        /// Deletes the user from the WEB-key influence group.
        /// </summary>
        public ZenlaNiaStatusCode DeleteUser(string personID, int timeout = 10000)
        {
            // Removes personID from the session and blocks until OpComplete, an error or the
            // timeout. This method does not set webKeyNextOp, so the StartNextOp call at
            // OpComplete runs whatever is queued. After the Init branch below, that is AliasStart,
            // which starts an alias search once the deletion is done.
            _userDeletionComplete = false;

            switch (webKeyCurrentOp)
            {
                case WebKeyOp.None:
                    _personID = personID;
                    if (webKeySession == null)
                    {
                        Log.Error("ZenlaNia service was not initialized!");

                        Log.Info("Initializing the ZenlaNia service");

                        if (Init())
                        {
                            webKeyCurrentOp = WebKeyOp.Initialize;
                            webKeyNextOp = WebKeyOp.AliasStart;
                        }
                        else
                        {
                            throw new Exception("Could not initialize the ZenlaNia service!");
                        }
                    }

                    // StartDeleteUser reads only _personID and the session, so it relies on
                    // _personID having been set, as it is above.
                    webKeyCurrentOp = WebKeyOp.DeleteUser;
                    _userDeleted = false;
                    _userDeletionComplete = false;
                    StartDeleteUser();

                    WaitForNotification(ZenlaNiaNotificationType.UserDeletion, timeout);

                    if (_userDeletionComplete)
                    {
                        if (_userDeleted == true)
                        {
                            _userDeletionComplete = false;
                            return ZenlaNiaStatusCode.Success;
                        }
                    }

                    break;
                case WebKeyOp.DeleteUser:
                    Log.Error("A UserDeletion operation was already in process. It will be aborted now!");
                    AbortWebKeyOp();
                    break;
                default:
                    Log.Error(string.Format("Another operation is in process. Operation type: {0}", webKeyCurrentOp));
                    break;
            }

            return ZenlaNiaStatusCode.Fail;
        }

        /// <summary>
        /// Adds the user into the WEB-key influence group.
        /// </summary>
        public ZenlaNiaStatusCode AddUser(string personID, string enrollmentCode = "", AliasOptions aliasHandlingType = AliasOptions.NoAlias, int timeout = 10000)
        {
            // Adds personID without enrolling it. This works only with the Standard proxy, because
            // the other paths in StartAddUser go straight to enrollment. An ID that already
            // exists, reported as error 2011 or 2013, leaves _userAdded null and gives Fail.
            _userAddingComplete = false;

            if (_zenlaNiaConfig.ProxyType != (int)Config.ProxyTypeEnum.Standard)
            {
                Log.Error("Pre enrollment feature does not work when proxy is not in standard type.");
                return ZenlaNiaStatusCode.Fail;
            }

            switch (webKeyCurrentOp)
            {
                case WebKeyOp.None:
                    _personID = personID;
                    this.enrollmentCode = enrollmentCode;
                    this.aliasHandlingType = (int) aliasHandlingType;
                    if (webKeySession == null)
                    {
                        Log.Error("ZenlaNia service was not initialized!");

                        Log.Info("Initializing the ZenlaNia service");

                        if (Init())
                        {
                            webKeyCurrentOp = WebKeyOp.Initialize;
                            webKeyNextOp = WebKeyOp.AliasStart;
                        }
                        else
                        {
                            throw new Exception("Could not initialize the ZenlaNia service!");
                        }
                    }
                    // With AddUser as the current op, StartAddUser passes its UIMode check and
                    // queues nothing after AddPerson. The OpComplete handler therefore sets the
                    // adding flags, and StartNextOp returns the state to None.
                    webKeyCurrentOp = WebKeyOp.AddUser;
                    _userAdded = false;
                    _userAddingComplete = false;

                    StartAddUser();

                    WaitForNotification(ZenlaNiaNotificationType.UserAdding, timeout);

                    if (_userAddingComplete)
                    {
                        if (_userAdded == true)
                        {
                            _userAddingComplete = false;
                            return ZenlaNiaStatusCode.Success;
                        }
                    }

                    break;
                case WebKeyOp.AddUser:
                    Log.Error("An addUser operation was already in process. It will be aborted now!");
                    AbortWebKeyOp();
                    break;
                default:
                    Log.Error(string.Format("Another operation is in process. Operation type: {0}", webKeyCurrentOp));
                    break;
            }

            return ZenlaNiaStatusCode.Fail;
        }

        /// <summary>
        /// Performs an alias search.
        /// </summary>
        public ZenlaNiaAliasSearchResponse AliasSearch(int timeout = 10000)
        {
            // Runs an alias search of at most 50 matches and blocks until the callback has filled
            // the alias lists or the timeout passes. Only an IdentificationComplete that carries
            // at least one alias signals completion. An empty result or an Error notification
            // leaves _aliasSearchComplete false, so the call waits the full timeout and returns
            // Fail.
            ZenlaNiaAliasSearchResponse response = new ZenlaNiaAliasSearchResponse();
            response.ZenlaNiaAliasDataList = new List<ZenlaNiaAliasSearchData>();
            _aliasSearchComplete = false;
            // The lists are cleared first because the callback only appends; without this, the
            // results of an earlier search would be returned again.
            personAliasList.Clear();
            scoreAliasList.Clear();
            activeAliasList.Clear();

            // StartAliasSearch has no branch for this proxy type, so the call is refused here
            // before any state changes.
            if (_zenlaNiaConfig.ProxyType == (int)Config.ProxyTypeEnum.Custom_Smart)
            {
                Log.Error("The WEB-key alias search functionality isn't available for the smart custom proxy yet!");
                response.StatusCode = ZenlaNiaStatusCode.Fail;
                return response;
            }

            switch (webKeyCurrentOp)
            {
                case WebKeyOp.None:
                    if (webKeySession == null)
                    {
                        Log.Error("ZenlaNia service was not initialized!");

                        Log.Info("Initializing the ZenlaNia service");

                        if(Init())
                        {
                            webKeyCurrentOp = WebKeyOp.Initialize;
                            webKeyNextOp = WebKeyOp.AliasStart;
                        }
                        else
                        {
                            throw new Exception("Could not initialize the ZenlaNia service!");
                        }
                    }


                    // The callback checks for this value so that it treats the next
                    // IdentificationComplete as an alias result rather than an identification.
                    webKeyCurrentOp = WebKeyOp.AliasStart;

                    StartAliasSearch();

                    WaitForNotification(ZenlaNiaNotificationType.AliasSearch, timeout);

                    if (_aliasSearchComplete)
                    {
                        _aliasSearchComplete = false;
                        if (personAliasList.Count == 0)
                        {
                            Log.Error("Alias Search list was empty");
                            response.StatusCode = ZenlaNiaStatusCode.Fail;
                        }
                        else
                        {
                            ZenlaNiaAliasSearchData attemptData = new ZenlaNiaAliasSearchData();
                            for (int i = 0; i < personAliasList.Count; i++)
                            {
                                attemptData.Score = scoreAliasList[i];
                                attemptData.ID = personAliasList[i];
                                response.ZenlaNiaAliasDataList.Add(attemptData);
                            }

                        }

                        return response;
                    }
                    break;
                case WebKeyOp.AliasStart:
                    Log.Error("An aliasSearch operation was already in process. It will be aborted now!");
                    AbortWebKeyOp();
                    break;
                default:
                    Log.Error(string.Format("Another operation is in process. Operation type: {0}", webKeyCurrentOp));
                    break;
            }

            response.StatusCode = ZenlaNiaStatusCode.Fail;
            return response;

        }

        #region Private helper functions

        //Configures WEB-key.
        private bool Init()
        {
            // Starts the services and the session and registers MyNotifyCallback as the library's
            // notification target. On a caught failure it logs and returns false; a LocalService
            // or Session failure also runs ShutdownWebKey, which sets the session to null. Around
            // Session.Initialize only WebKeyException is caught, so other exception types reach
            // the caller.
            Log.Info("Initializing the ZenlaNia service...");

            // The client service starts only in mode 1, the Authentication environment;
            // ShutdownWebKey uses the same test when it stops the service.
            if (_zenlaNiaConfig.ClientServiceMode == 1)
            {
                try
                {
                    webKeyClientService = new ClientService();
                    webKeyClientService.Start();
                }
                catch (Exception ex)
                {
                    Log.Error("Unable to start WEB-key client service: " + ex.Message);
                    return false;
                }
            }


            try
            {
                webKeyLocalService = new LocalService();
                webKeyLocalService.Start();
            }
            catch (Exception ex)
            {
                Log.Error("Unable to start WEB-key local service: " + ex.Message);
                ShutdownWebKey();
                return false;
            }

            WebKeyLocalService.Configuration webKeyConfiguration = new WebKeyLocalService.Configuration();

            webKeyConfiguration.ApplicationName = "DaldaBex Accesskey";
            // Every session notification enters MyNotifyCallback. UserData is null, so the
            // callback's first argument carries nothing.
            webKeyConfiguration.Notify = MyNotifyCallback;
            webKeyConfiguration.UserData = null;
            webKeyConfiguration.ProxyURL = _zenlaNiaConfig.ProxyURL;
            
            if (_zenlaNiaConfig != null)
            {
                webKeyConfiguration.TransactionKey = _zenlaNiaConfig.TransactionKey;
            }
            
            // The config's modes are shifted by one into the library enums: for example,
            // ConnectionMode 0 becomes enum value 1, and the Authentication environment's UIMode 1
            // becomes 2.
            webKeyConfiguration.ConnectionMode = (WebKeyLocalService.Configuration.ConnectionModeEnum)(_zenlaNiaConfig.ConnectionMode + 1);
            webKeyConfiguration.UIMode = (WebKeyLocalService.Configuration.UserInterfaceModeEnum)(_zenlaNiaConfig.UIMode + 1);

            try
            {
                webKeySession = new Session();
                webKeySession.Initialize(webKeyConfiguration);

            }
            catch (WebKeyException webKeyException)
            {

                Log.Error("Unable to initialize WEB-key library: " + webKeyException.Message);
                ShutdownWebKey();
                return false;
            }

            Log.Info("WEB-key initialization completed successfully.");
            return true;
        }

        #region Wait for event

        private void WaitForNotification(ZenlaNiaNotificationType notificationType, int timeout)
        {
            // Polls every 100 ms for timeout/100 rounds. For example, 10000 gives 100 checks,
            // about 10 s, and 250 gives 2 checks, about 200 ms. A timeout below 100 waits zero
            // rounds. When the wait runs out, the running op is aborted and the state made idle.
            for (int i = 0; i < (timeout / 100); i++)
            {
                // The sleep comes before the first check, so even a flag that is already set costs
                // one 100 ms round.
                Thread.Sleep(100);

                // Each type checks only its own flag, so a flag set for a different op does not
                // end this wait. The callback's error path sets five flags at once, and
                // _aliasSearchComplete is not among them.
                switch (notificationType)
                {
                    case ZenlaNiaNotificationType.Identification:

                        if (_identificationComplete)
                            return;

                        break;
                    case ZenlaNiaNotificationType.Verification:

                        if (_verificationComplete)
                            return;

                        break;
                    case ZenlaNiaNotificationType.UserDeletion:

                        if (_userDeletionComplete)
                            return;

                        break;
                    case ZenlaNiaNotificationType.AliasSearch:

                        if (_aliasSearchComplete)
                            return;

                        break;
                    case ZenlaNiaNotificationType.Enrollment:

                        if (_enrollmentComplete)
                            return;

                        break;
                    case ZenlaNiaNotificationType.UserAdding:

                        if (_userAddingComplete)
                            return;

                        break;
                }
            }

            // This is reached only when no flag was seen. AbortWebKeyOp runs even if a failed
            // start has already reset the state, and its return value is ignored.
            AbortWebKeyOp();
            webKeyCurrentOp = WebKeyOp.None;
            webKeyNextOp = WebKeyOp.None;

        }
        #endregion

        //Attempts to shutdown currently running WEB-key library operations.
        private void ShutdownWebKey()
        {
            // Tears down in the reverse order of Init: session, then local service, then client
            // service. Each step has its own try, so a WebKeyException in one still lets the later
            // steps run; other exception types are not caught. Setting the session to null is what
            // makes the public methods run Init again.
            Log.Info("Starting WEB-key shutdown procedures.");

            try
            {
                if (webKeySession != null)
                {
                    webKeySession.Shutdown();
                    webKeySession.Dispose();
                    webKeySession = null;
                }
            }
            catch (WebKeyException webKeyException)
            {
                Log.Error("Unable to shutdown WEB-key Session: " + webKeyException.Message);
            }

            try
            {
                if (webKeyLocalService != null)
                {
                    webKeyLocalService.Stop();
                }
            }
            catch (WebKeyException webKeyException)
            {
                Log.Error("Unable to stop the WEB-key local service: " + webKeyException.Message);
            }

            try
            {
                // The test checks ClientServiceMode as well as null because Init creates the
                // client service only in mode 1.
                if (_zenlaNiaConfig.ClientServiceMode == 1 && webKeyClientService != null)
                {
                    webKeyClientService.Stop();
                }
            }
            catch (WebKeyException webKeyException)
            {
                Log.Error("Unable to stop the WEB-key client service: " + webKeyException.Message);
            }
        }

        //Attempts to abort the active WEB-key library operation.
        private bool AbortWebKeyOp()
        {
            // Asks the session to abort its running op and returns whether the request went
            // through; no caller uses the result. Only WebKeyException is caught, so with a null
            // session the NullReferenceException reaches the caller.
            try
            {
                Log.Info("Starting WEB-key abort process.");

                webKeySession.Abort();

            }
            catch (WebKeyException webKeyException)
            {
                Log.Error("Unable to abort WEB-key operation: " + webKeyException.Message);
                return false;
            }
            Log.Info("WEB-key abort process started.");
            return true;
        }

        //Starts the next queued operation for the C# SDK.
        private void StartNextOp()
        {
            // Called from the callback on OpComplete and, for AddUserEnroll, on errors 2011 and
            // 2013. The queue is cleared before the dispatch, so a Start helper can queue a new
            // follow-up, as StartAddUser does, without it being wiped afterwards.
            webKeyCurrentOp = webKeyNextOp;
            webKeyNextOp = WebKeyOp.None;
            switch (webKeyCurrentOp)
            {
                // Reached when nothing was queued, as after a plain AddUser; the op state is now
                // idle.
                case WebKeyOp.None:
                    Log.Info("WebKey operations completed");

                    break;
                case WebKeyOp.Initialize:

                    break;
                case WebKeyOp.Abort:
                    break;
                case WebKeyOp.AddUser:
                    StartAddUser();
                    break;
                case WebKeyOp.AddUserEnroll:
                    StartAddUser();
                    break;
                case WebKeyOp.DeleteUser:
                    StartDeleteUser();
                    break;
                case WebKeyOp.IdentificationStart:
                    StartIdentification();
                    break;
                case WebKeyOp.AliasStart:
                    StartAliasSearch();
                    break;
                // Verification also goes through StartIdentification, which sees VerificationStart
                // as the current op and adds the stored person ID.
                case WebKeyOp.VerificationStart:
                    StartIdentification();
                    break;
                case WebKeyOp.EnrollmentStart:
                    StartEnrollment();
                    break;
                case WebKeyOp.DisplayLocalEnrollments:
                    Console.WriteLine("Diaplay local enrollment: NOT IMPLEMENTED!");
                    break;
                default:
                    break;

            }
        }

        //This function receives notifications from WEB-key library functions, such as a successful transaction completion,
        //a remote data submit event is received, or an error occurred.
        private bool MyNotifyCallback(object userData, NotificationData notificationData)
        {
            // Runs for each library notification and for the synthetic ones that
            // SubmitWebKeyTransaction builds, under notificationDataLock. It turns each one into
            // the op state and the flags that the blocked public methods poll: completions set
            // success fields and clear the state, OpComplete moves the queue on, and errors set
            // outcome fields to null or false and release the waiting method. It returns true in
            // every path.
            lock (notificationDataLock)
            {
                Log.Info("WEB-key Notify Callback Started.");
                Log.Info("WEB-key Notification Type: " + notificationData.NotificationType);

                switch (notificationData.NotificationType)
                {

                    // Prompts are only reported: placement and status hints go to the console, and
                    // image-quality problems go to the error log. No prompt changes the op state
                    // or the flags.
                    case NotificationData.NotificationTypeEnum.ShowPrompt:
                        Log.Info("WEB-key PromptType: " + notificationData.PromptType);

                        switch (notificationData.PromptType)
                        {


                            case NotificationData.PromptTypeEnum.PlaceFinger:
                                Console.WriteLine("Please place your finger on the reader.");

                                break;

                            case NotificationData.PromptTypeEnum.BadImage:
                                string badimage;
                                switch (notificationData.PromptSubtype)
                                {

                                    case NotificationData.PromptSubtypeEnum.LowQuality:
                                        badimage = "Low quality fingerprint image.";
                                        Log.Error(badimage);
                                        break;
                                    case NotificationData.PromptSubtypeEnum.ImageTooDry:
                                        badimage = "The fingerprint image is too dry.";
                                        Log.Error(badimage);
                                        break;
                                    case NotificationData.PromptSubtypeEnum.ImageTooWet:
                                        badimage = "The fingerprint image is too wet.";
                                        Log.Error(badimage);
                                        break;
                                    case NotificationData.PromptSubtypeEnum.ImageNotEnoughArea:
                                        badimage = "There is not enough fingerprint area.";
                                        Log.Error(badimage);
                                        break;
                                    case NotificationData.PromptSubtypeEnum.ImageTooMuchFingertip:
                                        badimage = "There is too much finger tip.";
                                        Log.Error(badimage);
                                        break;

                                    case NotificationData.PromptSubtypeEnum.ImageMoveRight:
                                        Console.WriteLine("Move finger to the right.");
                                        break;
                                    case NotificationData.PromptSubtypeEnum.ImageMoveUp:
                                        Console.WriteLine("Move finger up.");
                                        break;
                                    case NotificationData.PromptSubtypeEnum.ImageMoveDown:
                                        Console.WriteLine("Move finger down.");
                                        break;
                                    default:
                                        Log.Error("WEB-key reported an invalid NotificationData.PromptSubtype (BadImage): " + notificationData.PromptSubtype);
                                        break;
                                }
                                break;

                            case NotificationData.PromptTypeEnum.Status:

                                switch (notificationData.PromptSubtype)
                                {
                                    case NotificationData.PromptSubtypeEnum.Identifying:
                                        Console.WriteLine("Identifying...");
                                        break;

                                    case NotificationData.PromptSubtypeEnum.Processing:
                                        Console.WriteLine("Processing the image...");
                                        break;

                                    default:
                                        Log.Error("WEB-key reported an invalid NotificationData.PromptSubtype (Status): " + notificationData.PromptSubtype);
                                        break;
                                }


                                break;


                            default:

                                break;
                        }
                        break;

                    case NotificationData.NotificationTypeEnum.ShowImage:
                        break;

                    // The same notification ends alias searches, identifications and
                    // verifications, and webKeyCurrentOp decides which. Any op other than
                    // AliasStart and IdentificationStart, None included, counts as a verification.
                    case NotificationData.NotificationTypeEnum.IdentificationComplete:
                        if (webKeyCurrentOp == WebKeyOp.AliasStart)
                        {
                            try
                            {
                                if (notificationData.Aliases.Count > 0)
                                {
                                    for (int i = 0; i < notificationData.Aliases.Count; i++)
                                    {
                                        // The three alias lists are appended in step, so index i
                                        // refers to the same alias in each. AliasSearch empties
                                        // them before each search.
                                        personAliasList.Add(notificationData.Aliases.ElementAt(i).PersonID);
                                        scoreAliasList.Add(notificationData.Aliases.ElementAt(i).Score.ToString());
                                        activeAliasList.Add(notificationData.Aliases.ElementAt(i).IsActive.ToString());
                                    }

                                    _aliasSearchComplete = true;
                                    Log.Info("WEB-key alias search completed successfully.");

                                }
                                else
                                {
                                    // No flag is set here, so AliasSearch keeps polling until its
                                    // timeout even though the state is reset below.
                                    Log.Error("No aliases were found!");
                                }

                            }
                            catch (Exception ex)
                            {
                                Log.Error("Failed to display alias report: " + ex.Message);
                            }

                        }
                        else
                        {
                            if (webKeyCurrentOp == WebKeyOp.IdentificationStart)
                            {
                                Log.Info("WEB-key reports a successful Identification for user: " + notificationData.PersonID);

                                // Identify reads the matched ID from this field after its wait
                                // ends.
                                _personID = notificationData.PersonID;

                                _userIdentified = true;
                                _identificationComplete = true;
                            }
                            else
                            {
                                Log.Info("WEB-key reports a successful verification for user: " + notificationData.PersonID);
                                _userVerified = true;
                                _verificationComplete = true;
                            }
                        }


                        // Both fields are cleared after every branch, so the next public call is
                        // accepted; any queued op is dropped rather than started.
                        webKeyCurrentOp = WebKeyOp.None;
                        webKeyNextOp = WebKeyOp.None;

                        break;

                    // Ends both standard and proxy-driven enrollments; for Enroll it is the last
                    // step of the chain from AddPerson to enrollment.
                    case NotificationData.NotificationTypeEnum.EnrollmentComplete:
                        Log.Info("WEB-key reports a successful enrollment for user: " + notificationData.PersonID);
                        webKeyCurrentOp = WebKeyOp.None;
                        webKeyNextOp = WebKeyOp.None;

                        _userEnrolled = true;
                        _enrollmentComplete = true;

                        break;


                    case NotificationData.NotificationTypeEnum.OpComplete:
                        // Only the AddUser and DeleteUser ops report a result here; any other
                        // current op sets no flag at this point.
                        switch (webKeyCurrentOp)
                        {
                            case WebKeyOp.AddUser:
                                Log.Info("WEB-key reports it successfully added user: " + _personID);
                                _userAdded = true;
                                _userAddingComplete = true;
                                break;

                            case WebKeyOp.DeleteUser:
                                Log.Info("WEB-key reports it successfully removed user: " + _personID);
                                _userDeleted = true;
                                _userDeletionComplete = true;
                                break;
                        }

                        // An OpComplete notification ends the current step, and StartNextOp launches
                        // whatever was queued. For example, after AddPerson in AddUserEnroll, the
                        // queued op is EnrollmentStart; a plain AddUser is complete here.
                        StartNextOp();
                        break;


                    // SubmitWebKeyTransaction does network I/O and may call this callback itself,
                    // so BeginInvoke runs it on a pool thread. BeginInvoke returns at once, this
                    // callback then releases the lock, and the submit's own callback call can take
                    // the lock after that.
                    case NotificationData.NotificationTypeEnum.SubmitDataToRemoteApp:

                        Action<byte[]> action = SubmitWebKeyTransaction;
                        action.BeginInvoke(notificationData.RemoteSubmitData, null, null);

                        break;

                    case NotificationData.NotificationTypeEnum.Error:
                        Log.Error("WEB-key reports an error: " + notificationData.ErrorCode + ", " + notificationData.ErrorMessage);

                        // All outcome fields become null first, so a waiting method reports
                        // failure unless one of the cases below sets a definite result.
                        _userEnrolled = null;
                        _userIdentified = null;
                        _userVerified = null;
                        _userAdded = null;
                        _userDeleted = null;

                        switch (notificationData.ErrorCode)
                        {
                            // The cases that end the flow reset both op fields; the flags set
                            // after the switch then wake whichever public method is waiting.
                            case 1515:
                                Log.Error("The fingerprint reader is currently not available.");
                                webKeyCurrentOp = WebKeyOp.None;
                                webKeyNextOp = WebKeyOp.None;
                                break;
                            // 2017 and 1020 are the two codes that set _userIdentified to false,
                            // so Identify returns PersonNotFound for them; Verify still sees null
                            // and returns Fail.
                            case 2017:
                                Log.Error("The personID " + _personID + " doesn't exist in WEB-key!");

                                _userIdentified = false;
                                _identificationComplete = true;

                                webKeyCurrentOp = WebKeyOp.None;
                                webKeyNextOp = WebKeyOp.None;
                                break;
                            case 1020:
                                Log.Error("Authentication failed. No record match found.");

                                _userIdentified = false;
                                _identificationComplete = true;

                                webKeyCurrentOp = WebKeyOp.None;
                                webKeyNextOp = WebKeyOp.None;
                                break;
                            case 2011:
                                if (webKeyCurrentOp != WebKeyOp.AddUserEnroll)
                                {
                                    Log.Error("The personID " + _personID + " already exists in WEB-key!");
                                    webKeyCurrentOp = WebKeyOp.None;
                                    webKeyNextOp = WebKeyOp.None;
                                }
                                else
                                {
                                    // During AddUserEnroll, an "already exists" error does not end
                                    // the flow. StartNextOp promotes the op that StartAddUser
                                    // queued (EnrollmentStart), so an existing person still goes
                                    // on to enrollment, and Enroll goes on waiting for its outcome.
                                    StartNextOp();
                                    return true;
                                }

                                break;
                            // Handled the same way as 2011. In the AddUserEnroll branch the
                            // outcome fields were already set to null above; a later
                            // EnrollmentComplete sets _userEnrolled back to true.
                            case 2013:
                                if (webKeyCurrentOp != WebKeyOp.AddUserEnroll)
                                {
                                    Log.Error("The personID " + _personID + " already exists in WEB-key!");
                                    webKeyCurrentOp = WebKeyOp.None;
                                    webKeyNextOp = WebKeyOp.None;
                                }
                                else
                                {
                                    StartNextOp();
                                    return true;
                                }
                                break;
                            case 1029:
                                Log.Error("The WEB-key operation was canceled.");
                                webKeyCurrentOp = WebKeyOp.None;
                                webKeyNextOp = WebKeyOp.None;
                                break;
                            default:
                                Log.Error(notificationData.ErrorMessage);
                                webKeyCurrentOp = WebKeyOp.None;
                                webKeyNextOp = WebKeyOp.None;
                                break;
                        }

                        // Every other error sets all completion flags, so whichever public method
                        // is waiting stops polling at once. The outcome flags were set to null above,
                        // so the caller sees neither success nor a plain "not found".
                        _enrollmentComplete = true;
                        _identificationComplete = true;
                        _verificationComplete = true;
                        _userDeletionComplete = true;
                        _userAddingComplete = true;

                        break;

                    case NotificationData.NotificationTypeEnum.LoadHTML:
                        // The HTML display runs on its own thread, so neither the callback nor the
                        // lock it holds waits for it. The lambda captures notificationData, which
                        // that thread reads after this method has returned.
                        Thread worker = new Thread(new ThreadStart(() => DisplayWebBrowserControl(notificationData.HTML, notificationData.SkinWidth, notificationData.SkinHeight)));
                        worker.Start();
                        break;

                    default:
                        Log.Error("WEB-key reported an unexpected notification type: " + notificationData.NotificationType);
                        break;
                }
            }
            return true;
        }

        //Starts an identification or verification operation.
        private void StartIdentification()
        {
            // Starts a 1:many identification, or a 1:1 verification when webKeyCurrentOp is
            // VerificationStart, along one of three proxy paths. On any failure it logs and resets
            // the op state without setting a completion flag, so a waiting public method polls
            // until its timeout and then aborts.
            TransactionParams args = new TransactionParams();
            args.AuthenticationModes.Clear();
            args.AuthenticationTransitions.Clear();

            for (int i = 0; i < _zenlaNiaConfig.AuthenticationMode.Length; i++)
            {
                args.AuthenticationModes.Add((TransactionParams.AuthenticationModeEnum)_zenlaNiaConfig.AuthenticationMode[i]);
            }

            if (webKeyCurrentOp == WebKeyOp.VerificationStart)
            {
                args.PersonID = _personID;
                Log.Info("Configuring WEB-key for 1:1 verification against personID: " + _personID);
            }

            // Standard calls IdentificationStart on the session. Custom_Smart asks the proxy for
            // IDStart command data, then decodes it from Base64 and runs it with
            // RemoteTransactionStart. Any other proxy type has the session create a transaction
            // request.
            if (_zenlaNiaConfig.ProxyType == (int)Config.ProxyTypeEnum.Standard)
            {
                try
                {
                    Log.Info("Starting 'Standard' WEB-key identification process.");
                    webKeySession.IdentificationStart(args);
                    Log.Info("'Standard' WEB-key identification process started.");
                }
                catch (WebKeyException ex)
                {
                    Log.Error("Failed to start identification process: " + ex.Message);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }
            }
            else if (_zenlaNiaConfig.ProxyType == (int)Config.ProxyTypeEnum.Custom_Smart)
            {
                ProxyResponse proxyResponse = new ProxyResponse();
                Log.Info("Starting 'Smart' WEB-key identification process.");

                if (webKeyCurrentOp == WebKeyOp.VerificationStart)
                {
                    try
                    {
                        // Verification sends the stored person ID with IDStart. Identification
                        // sends neither data nor an ID, so the request holds only the Command
                        // element.
                        proxyResponse = SendRequestGetResponse(_zenlaNiaConfig.ProxyURL, "IDStart", null, _personID);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Proxy request failed: " + ex.Message);
                        webKeyCurrentOp = WebKeyOp.None;
                        webKeyNextOp = WebKeyOp.None;
                        return;
                    }
                }
                else
                {
                    try
                    {
                        proxyResponse = SendRequestGetResponse(_zenlaNiaConfig.ProxyURL, "IDStart", null, null);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Proxy request failed: " + ex.Message);
                        webKeyCurrentOp = WebKeyOp.None;
                        webKeyNextOp = WebKeyOp.None;
                        return;
                    }
                }


                // A nonzero ErrorCode ends the start. A reply with no ErrorCode element counts as
                // 0 and is accepted.
                if (proxyResponse.ErrorCode != 0)
                {
                    Log.Error("Proxy response error: " + proxyResponse.ErrorMessage);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }

                byte[] proxyCommandData = Convert.FromBase64String(proxyResponse.commandData);



                try
                {
                    webKeySession.RemoteTransactionStart(proxyCommandData);
                    Log.Info("'Smart' WEB-key identification process started.");
                }
                catch (WebKeyException ex)
                {
                    Log.Error("Failed to start identification process: " + ex.Message);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }
            }
            else
            {
                try
                {
                    Log.Info("Starting 'Passthrough' WEB-key identification process.");
                    webKeySession.CreateTransactionRequest(Session.TransactionType.Identification, args);
                    Log.Info("'Passthrough' WEB-key identification process started.");
                }
                catch (WebKeyException ex)
                {
                    Log.Error("Failed to start identification process: " + ex.Message);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }
            }
        }

        //Adds a user into the WEB-key influence group.
        private void StartAddUser()
        {
            // Called by Enroll, AddUser and StartNextOp. With ConnectionMode 2, or with UIMode 1
            // or 2 unless the op is AddUser, it refuses by resetting the state, which leaves the
            // caller waiting out its timeout.
            if (_zenlaNiaConfig.ConnectionMode == 2)
            {
                webKeyCurrentOp = WebKeyOp.None;
                webKeyNextOp = WebKeyOp.None;
                return;
            }

            if (_zenlaNiaConfig.UIMode == 1 || _zenlaNiaConfig.UIMode == 2)
            {
                if (webKeyCurrentOp != WebKeyOp.AddUser)
                {
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }
            }

           if (_zenlaNiaConfig.ProxyType == (int)Config.ProxyTypeEnum.Standard)
            {
                // A non-empty enrollmentCode is sent as given; an empty one is replaced by the
                // fixed code in the branch below.
                if (enrollmentCode.Length > 0)
                {
                    try
                    {
                        Log.Info("Starting 'Standard' WEB-key 'AddPerson' process for personID: " + _personID);
                        webKeySession.AddPerson(_personID, enrollmentCode);
                    }
                    catch (WebKeyException ex)
                    {
                        Log.Error("Failed to add user into WEB-key: " + ex.Message);
                        webKeyCurrentOp = WebKeyOp.None;
                        webKeyNextOp = WebKeyOp.None;
                        return;
                    }
                }
                else
                {
                    try
                    {
                        Log.Info("Starting 'Standard' WEB-key 'AddPerson' process for personID: " + _personID);
                        webKeySession.AddPerson(_personID, "0000000000000000000000000000");
                    }
                    catch (WebKeyException ex)
                    {
                        Log.Error("Failed to add user into WEB-key: " + ex.Message);
                        webKeyCurrentOp = WebKeyOp.None;
                        webKeyNextOp = WebKeyOp.None;
                        return;
                    }
                }

                // The follow-up is queued only after AddPerson has been accepted. StartNextOp
                // launches it when the OpComplete for AddPerson arrives, or when error 2011 or
                // 2013 reports that the person already exists.
                if (webKeyCurrentOp == WebKeyOp.AddUserEnroll)
                {
                    webKeyNextOp = WebKeyOp.EnrollmentStart;
                }
                else
                {
                    webKeyNextOp = WebKeyOp.None;
                }
            }
            else
            {
                // Non-Standard proxies skip AddPerson and enroll at once. The state moves to
                // EnrollmentStart, so under the smart proxy SubmitWebKeyTransaction sends
                // EnrollSubmit.
                webKeyCurrentOp = WebKeyOp.EnrollmentStart;
                webKeyNextOp = WebKeyOp.None;
                StartEnrollment();
            }
        }

        //Starts an enrollment operation.
        private void StartEnrollment()
        {
            // Starts enrollment for _personID with the stored alias handling. It is reached from
            // StartNextOp after AddPerson, or directly from StartAddUser for non-Standard proxies.
            // Failures reset the state without setting a flag, so Enroll waits out its timeout.
            TransactionParams args = new TransactionParams();
            args.PersonID = _personID;
            args.AliasHandling = (TransactionParams.AliasHandlingEnum)aliasHandlingType;


            if (_zenlaNiaConfig.ProxyType == (int)Config.ProxyTypeEnum.Standard)
            {
                try
                {
                    Log.Info("Starting 'Standard' WEB-key enrollment process.");
                    webKeySession.EnrollmentStart(args);

                }
                catch (WebKeyException ex)
                {
                    Log.Error("Failed to start enrollment process: " + ex.Message);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }
                Log.Info("WEB-key 'Standard' enrollment process started.");
            }
            else if (_zenlaNiaConfig.ProxyType == (int)Config.ProxyTypeEnum.Custom_Smart)
            {
                ProxyResponse proxyResponse = new ProxyResponse();

                try
                {
                    Log.Info("Starting 'Smart' WEB-key enrollment process.");
                    // The smart proxy gets EnrollStart with the person ID, and the returned
                    // command data runs with RemoteTransactionStart. Any SubmitDataToRemoteApp
                    // notification during this op is then sent as EnrollSubmit, because
                    // webKeyCurrentOp is EnrollmentStart.
                    proxyResponse = SendRequestGetResponse(_zenlaNiaConfig.ProxyURL, "EnrollStart", null, _personID);

                }
                catch (Exception ex)
                {
                    Log.Error("Proxy request failed: " + ex.Message);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }

                if (proxyResponse.ErrorCode != 0)
                {
                    Log.Error("Proxy response error: " + proxyResponse.ErrorMessage);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }

                byte[] proxyCommandData = Convert.FromBase64String(proxyResponse.commandData);

                try
                {
                    webKeySession.RemoteTransactionStart(proxyCommandData);

                }
                catch (WebKeyException ex)
                {
                    Log.Error("Failed to start enrollment process: " + ex.Message);

                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }
                Log.Info("WEB-key enrollment process started.");
            }
            else
            {
                try
                {
                    Log.Info("Starting 'Passthrough' WEB-key enrollment process.");
                    webKeySession.CreateTransactionRequest(Session.TransactionType.Enrollment, args);

                }
                catch (WebKeyException ex)
                {
                    Log.Error("Failed to start enrollment process: " + ex.Message);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }

                Log.Info("WEB-key enrollment process started.");
            }
        }

        //Performs an alias search.
        private void StartAliasSearch()
        {
            // Starts an alias search of at most 50 matches. Custom_Smart has no branch here, and
            // AliasSearch refuses that proxy type before calling. ConnectionMode 2 resets the
            // state and returns before the console message.
            TransactionParams args = new TransactionParams();
            args.MaxMatches = 50;

            if (_zenlaNiaConfig.ConnectionMode == 2)
            {
                webKeyCurrentOp = WebKeyOp.None;
                webKeyNextOp = WebKeyOp.None;
                return;
            }
            else if (_zenlaNiaConfig.ProxyType == (int)Config.ProxyTypeEnum.Standard)
            {
                try
                {
                    Log.Info("Starting 'Standard' WEB-key alias search process.");
                    webKeySession.AliasSearchStart(args);


                }
                catch (WebKeyException ex)
                {
                    Log.Error("Failed to start alias search process: " + ex.Message);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }

                Log.Info("'Standard' WEB-key alias search process started.");
            }
            else if (_zenlaNiaConfig.ProxyType == (int)Config.ProxyTypeEnum.Custom_Pass_Through)
            {
                try
                {
                    Log.Info("Starting 'Passthrough' WEB-key alias search process.");
                    webKeySession.CreateTransactionRequest(Session.TransactionType.AliasSearch, args);

                }
                catch (WebKeyException ex)
                {
                    Log.Error("Failed to start alias search process: " + ex.Message);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }

                Log.Info("'Passthrough' WEB-key alias search process started.");
            }

            Console.WriteLine("Starting alias search process, please wait...");
        }


        //Deletes a user from the WEB-key influence group.
        public void StartDeleteUser()
        {
            // Called by DeleteUser and by StartNextOp after the person ID is set. On a
            // WebKeyException it resets the state without setting a flag, so DeleteUser waits out
            // its timeout.
            try
            {
                webKeySession.DeletePerson(_personID);

            }
            catch (WebKeyException ex)
            {
                webKeyCurrentOp = WebKeyOp.None;
                webKeyNextOp = WebKeyOp.None;
                Log.Error("Failed to start WEB-key delete operation: " + ex.Message);
            }
        }


        //Submits the WEB-key notification callback's Remote Submit Data to the proxy server.
        private void SubmitWebKeyTransaction(byte[] remoteSubmitData)
        {
            // Runs on a pool thread for each SubmitDataToRemoteApp notification, and encodes the
            // library's data as Base64 for the XML request. The smart proxy path ends the op by
            // passing a synthetic result to MyNotifyCallback; the pass-through path feeds the
            // proxy's reply back into the session.
            string remoteSubmitDataBase64 = Convert.ToBase64String(remoteSubmitData);

            if (_zenlaNiaConfig.ProxyType == (int)Config.ProxyTypeEnum.Custom_Smart)
            {
                ProxyResponse proxyResponse = new ProxyResponse();

                try
                {
                    // Identification and verification both send IDSubmit and differ only in the
                    // log line. Any other current op, such as AliasStart or None, makes the method
                    // return without sending.
                    if (webKeyCurrentOp == WebKeyOp.IdentificationStart)
                    {
                        Log.Info("Starting 'Smart' submission of the WEB-key transaction data. (IdentificationStart)");
                        proxyResponse = SendRequestGetResponse(_zenlaNiaConfig.ProxyURL, "IDSubmit",
                            remoteSubmitDataBase64, null);
                    }
                    else if (webKeyCurrentOp == WebKeyOp.VerificationStart)
                    {
                        Log.Info("Starting 'Smart' submission of the WEB-key transaction data. (VerificationStart)");
                        proxyResponse = SendRequestGetResponse(_zenlaNiaConfig.ProxyURL, "IDSubmit",
                            remoteSubmitDataBase64, null);
                    }
                    else if (webKeyCurrentOp == WebKeyOp.EnrollmentStart)
                    {
                        Log.Info("Starting 'Smart' submission of the WEB-key transaction data. (EnrollmentStart)");
                        proxyResponse = SendRequestGetResponse(_zenlaNiaConfig.ProxyURL, "EnrollSubmit",
                            remoteSubmitDataBase64, null);
                    }
                    else
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Unable to submit proxy request: " + ex.Message);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }

                if (proxyResponse.ErrorCode != 0)
                {
                    // A no-match result from the proxy is logged on its own; either way the error goes
                    // to the notification callback, which gives no match as PersonNotFound.
                    if (proxyResponse.ErrorCode == WebKeyException.NO_MATCH)
                    {
                        Log.Error("Authentication failed. No record match found.");
                    }
                    else
                    {
                        Log.Error("WEB-key operation failed: " + proxyResponse.ErrorMessage);
                    }

                    MyNotifyCallback(null, new NotificationData { NotificationType = NotificationData.NotificationTypeEnum.Error, ErrorCode = proxyResponse.ErrorCode, ErrorMessage = proxyResponse.ErrorMessage });
                }
                else
                {
                    // The smart path hands the proxy's outcome to the notification callback, which
                    // sets the completion and outcome flags and clears the op state.
                    Log.Info("Submission of the WEB-key transaction data completed for user: " + proxyResponse.PersonID);
                    // For IdentificationStart the callback then copies proxyResponse.PersonID into
                    // _personID; for VerificationStart the ID is only logged.
                    MyNotifyCallback(null, new NotificationData { NotificationType = webKeyCurrentOp == WebKeyOp.EnrollmentStart ? NotificationData.NotificationTypeEnum.EnrollmentComplete : NotificationData.NotificationTypeEnum.IdentificationComplete, PersonID = proxyResponse.PersonID });
                }
            }
            else
            {
                // The pass-through path sends ProcessClientData with the encoded data and starts
                // the returned command data in the session. No flag is set here, so the op's
                // result has to come from a later notification.
                ProxyResponse proxyResponse = new ProxyResponse();
                byte[] proxyCommandData;

                try
                {
                    Log.Info("Starting 'Passthrough' submission of the WEB-key client data.");
                    proxyResponse = SendRequestGetResponse(_zenlaNiaConfig.ProxyURL, "ProcessClientData",
                        remoteSubmitDataBase64, null);
                }
                catch (Exception ex)
                {
                    Log.Error("Unable to submit proxy request: " + ex.Message);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }

                if (proxyResponse.ErrorCode != 0)
                {
                    Log.Error("WEB-key operation failed: " + proxyResponse.ErrorMessage);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                    return;
                }

                proxyCommandData = Convert.FromBase64String(proxyResponse.commandData);

                try
                {
                    Log.Info("Completed 'Passthrough' submission of the WEB-key client data.");
                    Log.Info("Starting WEB-key transaction.\n");
                    webKeySession.RemoteTransactionStart(proxyCommandData);
                }
                catch (WebKeyException ex)
                {
                    Log.Error("Unable to abort WEB-key operation: " + ex.Message);
                    webKeyCurrentOp = WebKeyOp.None;
                    webKeyNextOp = WebKeyOp.None;
                }
            }
        }

        //Sends a HTTP request to the proxy server and returns a proxy response object.
        private ProxyResponse SendRequestGetResponse(string proxyServerURL, string command, string data, string personID)
        {
            string xml;

            // The request is built by concatenation: command IDStart with person ID 42 gives a
            // ProxyRequest holding Command IDStart, then PersonID 42. Data is added only when it
            // is non-null and comes before PersonID; Base64 data contains no characters that need
            // escaping in XML.
            xml = "<ProxyRequest><Command>" + command + "</Command>";
            if (data != null)
            {
                xml += "<Data>" + data + "</Data>";
            }
            if (personID != null)
            {
                xml += "<PersonID>" + personID + "</PersonID>";
            }


            xml += "</ProxyRequest>";

            // A ProxyURL that is not a valid URI throws here, and GetResponse throws WebException
            // on failed connections and error statuses. Every caller wraps this method in a
            // catch-all that logs and resets the op state.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(proxyServerURL);

            //Fill in the data of the request
            request.ContentType = "application/xml";
            request.Method = "POST";
            byte[] requestBody = Encoding.UTF8.GetBytes(xml);
            // ContentLength is the UTF-8 byte count rather than the string length, so a body with
            // non-ASCII IDs is sent in full.
            request.ContentLength = requestBody.Length;


            Stream stream = request.GetRequestStream();
            stream.Write(requestBody, 0, requestBody.Length);
            stream.Close();

            //Collects the response after request.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream responseStream = response.GetResponseStream();
            StreamReader reader = new StreamReader(responseStream);
            xml = reader.ReadToEnd();
            reader.Close();
            responseStream.Close();
            response.Close();

            //proxyResponse is the response received after the request has been sent.
            ProxyResponse proxyResponse = new ProxyResponse();

            // If the root element is not ProxyResponse, element is null and the next line throws;
            // a non-numeric ErrorCode or Score makes int.Parse throw. Either exception reaches the
            // caller's catch.
            var element = XDocument.Parse(xml).Element("ProxyResponse");

            XElement value = element.Element("ErrorCode");
            if (value != null)
            {
                proxyResponse.ErrorCode = int.Parse(value.Value);
            }

            value = element.Element("ErrorMessage");
            if (value != null)
            {
                proxyResponse.ErrorMessage = value.Value;
            }

            value = element.Element("Data");
            if (value != null)
            {
                proxyResponse.commandData = value.Value;
            }

            value = element.Element("PersonID");
            if (value != null)
            {
                proxyResponse.PersonID = value.Value;
            }

            value = element.Element("Score");
            if (value != null)
            {
                proxyResponse.Score = int.Parse(value.Value);
            }
            return proxyResponse;
        }


        //Creates a bitmap from the WEB-key library's FrameRawImageBuffer.
        private void CreateBitmapFromImage(byte[] rawImageData, int rawImageWidth, int rawImageHeight)
        {
            try
            {
                int[] pixels = new int[rawImageData.Length];
                for (int i = 0; i < (rawImageData.Length - 2); i++)
                {
                    pixels[i] = unchecked((int)0xFF000000) | ((rawImageData[i] & 0xFF) << 16) |
                                ((rawImageData[i + 1] & 0xFF) << 8) | ((rawImageData[i + 2] & 0xFF));
                }

                // BlockCopy moves the int array as raw bytes, four per pixel, to match the
                // bitmap's 32 bits per pixel.
                byte[] byteArr = new byte[pixels.Length * 4];
                Buffer.BlockCopy(pixels, 0, byteArr, 0, byteArr.Length);

                Bitmap bitmap = new Bitmap(rawImageWidth, rawImageHeight, PixelFormat.Format32bppRgb);

                BitmapData bmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly,
                    bitmap.PixelFormat);
                // Marshal.Copy writes byteArr.Length bytes from Scan0, four per input byte, so the
                // input can hold at most stride times height divided by four bytes: a 4 by 2
                // bitmap has a 16-byte stride and 32 bytes in all, which fits 8 input bytes.
                Marshal.Copy(byteArr, 0, bmpData.Scan0, byteArr.Length);
                bitmap.UnlockBits(bmpData);
            }
            catch (Exception ex)
            {
                // Any failure, including a size that Bitmap or LockBits rejects, is logged, and
                // the method returns without a bitmap.
                Log.Error("Creation of the bitmap image failed: " + ex.Message);
            }
        }

        //Displays the WEB-key service UI in this application's - user interface.
        private void DisplayWebBrowserControl(object webKeyHTML, object skinWidth, object skinHeight)
        {
        }
        #endregion
    }
}
