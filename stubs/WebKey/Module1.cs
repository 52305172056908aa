// Stand-in for the native WEB-key library (Module1, the WK* functions) with its fingerprint reader
// and matching service. It is compiled into the ZenlaNia (part 007) assembly, as the native part is
// linked into the SDK's own assembly.
// Settings (environment): WEBKEY_FINGER names the file that is the finger on the reader (unset or
// missing file: reader unavailable, error 1515); WEBKEY_STORE names the file that keeps the persons
// (default <CommonApplicationData>/webkey/persons.txt), so one process can enroll and another identify.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZenlaNia.WebKeyLocalService
{
    public enum WK_TRANSACTION_TYPE
    {
        WK_ENROLLMENT = 10,
        WK_IDENTIFICATION = 13,
        WK_ALIAS_SEARCH = 14
    }

    public enum WK_SERVICE
    {
        Local,
        Client
    }

    /// <summary>A notification as the library hands it to its callback.</summary>
    public struct WK_NOTIFICATION
    {
        public int Type;
        public int ErrorCode;
        public string ErrorMessage;
        public int PromptType;
        public int PromptSubtype;
        public string PromptText;
        public string PersonID;
        public int Score;
        public byte[] RemoteSubmitData;
        public string[] AliasPersonIDs;
        public int[] AliasScores;
        public bool[] AliasActive;
    }

    public delegate int WK_NOTIFY_PROC(int configID, ref WK_NOTIFICATION notification);

    internal static class Module1
    {
        const int OpComplete = 5, ShowPrompt = 1, IdentificationComplete = 3, EnrollmentComplete = 4, SubmitDataToRemoteApp = 6, Error = 99;

        class Handle
        {
            public int ConfigID;
            public WK_NOTIFY_PROC Notify;
            public volatile bool Busy;
            public volatile bool Aborted;
        }

        static readonly Dictionary<long, Handle> s_handles = new Dictionary<long, Handle>();
        static readonly Dictionary<WK_SERVICE, int> s_services = new Dictionary<WK_SERVICE, int>();
        static long s_nextHandle = 1;

        public static IntPtr marshalString(string value) { return value == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(value); }
        public static void delete(IntPtr p) { if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); }
        public static IntPtr marshalTransactionParams(TransactionParams parms) { return GCHandle.ToIntPtr(GCHandle.Alloc(parms)); }
        public static void unmarshalTransactionParams(IntPtr p) { GCHandle.FromIntPtr(p).Free(); }
        static TransactionParams Params(IntPtr p) { return (TransactionParams)GCHandle.FromIntPtr(p).Target; }

        public static int WKServiceStart(WK_SERVICE service, out int port)
        {
            lock (s_services)
            {
                if (!s_services.TryGetValue(service, out port))
                    s_services[service] = port = service == WK_SERVICE.Local ? 9099 : 9098;
            }
            return WebKeyException.OK;
        }

        public static int WKServiceStop(WK_SERVICE service)
        {
            lock (s_services)
                s_services.Remove(service);
            return WebKeyException.OK;
        }

        public static int WKInitialize(int configID, WK_NOTIFY_PROC notify, IntPtr pApplicationName, IntPtr pTransactionKey, int connectionMode, int uiMode, int communicationTimeout, out IntPtr hWK)
        {
            lock (s_handles)
            {
                if (!s_services.ContainsKey(WK_SERVICE.Local))
                {
                    hWK = IntPtr.Zero;
                    return WebKeyException.SERVICE_NOT_STARTED;
                }
                hWK = new IntPtr(s_nextHandle++);
                s_handles[hWK.ToInt64()] = new Handle { ConfigID = configID, Notify = notify };
            }
            return WebKeyException.OK;
        }

        static Handle Get(IntPtr hWK)
        {
            lock (s_handles)
                return s_handles.TryGetValue(hWK.ToInt64(), out Handle h) ? h : null;
        }

        public static int WKShutdown(IntPtr hWK)
        {
            lock (s_handles)
                return s_handles.Remove(hWK.ToInt64()) ? WebKeyException.OK : WebKeyException.INIT_NOT_CALLED;
        }

        public static int WKPing(IntPtr hWK) { return Get(hWK) == null ? WebKeyException.INIT_NOT_CALLED : WebKeyException.OK; }

        public static int WKAbort(IntPtr hWK)
        {
            Handle h = Get(hWK);
            if (h == null)
                return WebKeyException.INIT_NOT_CALLED;
            h.Aborted = h.Busy;
            return WebKeyException.OK;
        }

        public static int WKAddPerson(IntPtr hWK, IntPtr pPersonID, IntPtr pEnrollmentCode)
        {
            string personID = Marshal.PtrToStringUni(pPersonID), code = Marshal.PtrToStringUni(pEnrollmentCode);
            return Run(hWK, h => WebKeyPersons.Add(personID, code) ? Notification(OpComplete) : Failure(WebKeyException.PERSON_ALREADY_EXISTS, "Person already exists"));
        }

        public static int WKMapPerson(IntPtr hWK, IntPtr pPersonID, IntPtr pBIOID) { return WebKeyException.NOT_IMPLEMENTED; }
        public static int WKGetLegacyApps(IntPtr hWK) { return WebKeyException.NOT_IMPLEMENTED; }
        public static int WKQueryNumLocalEnrollments(IntPtr hWK, IntPtr reserved) { return WebKeyException.NOT_IMPLEMENTED; }
        public static int WKQueryLocalEnrollment(IntPtr hWK, uint index, IntPtr reserved) { return WebKeyException.NOT_IMPLEMENTED; }
        public static int WKDeleteLocalEnrollment(IntPtr hWK, uint index, bool now) { return WebKeyException.NOT_IMPLEMENTED; }
        public static int WKDeleteAllLocalEnrollments(IntPtr hWK, bool now) { return WebKeyException.NOT_IMPLEMENTED; }

        public static int WKDeletePerson(IntPtr hWK, IntPtr pPersonID)
        {
            string personID = Marshal.PtrToStringUni(pPersonID);
            return Run(hWK, h => WebKeyPersons.Delete(personID) ? Notification(OpComplete) : Failure(WebKeyException.PERSON_NOT_FOUND, "Person not found"));
        }

        public static int WKIdentificationStart(IntPtr hWK, IntPtr pInput) { return Local(hWK, WK_TRANSACTION_TYPE.WK_IDENTIFICATION, Params(pInput)); }
        public static int WKEnrollmentStart(IntPtr hWK, IntPtr pInput) { return Local(hWK, WK_TRANSACTION_TYPE.WK_ENROLLMENT, Params(pInput)); }
        public static int WKAliasSearchStart(IntPtr hWK, IntPtr pInput) { return Local(hWK, WK_TRANSACTION_TYPE.WK_ALIAS_SEARCH, Params(pInput)); }

        /// <summary>Passthrough: captures the finger and hands the client data to the application to submit.</summary>
        public static int WKCreateTransactionRequest(IntPtr hWK, WK_TRANSACTION_TYPE type, IntPtr pInput)
        {
            string personID = Params(pInput).PersonID;
            return Run(hWK, h => Capture(h, out string finger) ?? Submit(type, personID, finger));
        }

        /// <summary>
        /// Command data from the proxy: either a capture request (Smart) whose client data goes back to the
        /// application, or the result of a submitted transaction (Passthrough), which ends it.
        /// </summary>
        public static int WKRemoteTransactionStart(IntPtr hWK, IntPtr pData, uint length)
        {
            byte[] data = new byte[length];
            Marshal.Copy(pData, data, 0, (int)length);
            Dictionary<string, string> command = WebKeyPersons.Decode(data);
            if (!command.TryGetValue("op", out string op) || !command.ContainsKey("type"))
                return WebKeyException.BAD_DATA_PKG_FROM_WEBKEY;
            WK_TRANSACTION_TYPE type = (WK_TRANSACTION_TYPE)int.Parse(command["type"]);
            if (op == "capture")
                return Run(hWK, h => Capture(h, out string finger) ?? Submit(type, command["person"], finger));
            return Run(hWK, h => Result(type, command));
        }

        static int Local(IntPtr hWK, WK_TRANSACTION_TYPE type, TransactionParams parms)
        {
            return Run(hWK, h => Capture(h, out string finger) ?? Result(type, WebKeyPersons.Process(type, parms.PersonID, finger)));
        }

        static WK_NOTIFICATION Notification(int type) { return new WK_NOTIFICATION { Type = type }; }

        static WK_NOTIFICATION Failure(int code, string message) { return new WK_NOTIFICATION { Type = Error, ErrorCode = code, ErrorMessage = message }; }

        static WK_NOTIFICATION Submit(WK_TRANSACTION_TYPE type, string personID, string finger)
        {
            var fields = new Dictionary<string, string> { { "type", ((int)type).ToString() }, { "person", personID ?? "" }, { "finger", finger } };
            return new WK_NOTIFICATION { Type = SubmitDataToRemoteApp, RemoteSubmitData = WebKeyPersons.Encode(fields) };
        }

        /// <summary>The closing notification of a transaction from its result fields.</summary>
        static WK_NOTIFICATION Result(WK_TRANSACTION_TYPE type, Dictionary<string, string> result)
        {
            int error = int.Parse(result["error"]);
            if (error != WebKeyException.OK)
                return Failure(error, result.TryGetValue("message", out string message) ? message : "Transaction failed");
            if (type == WK_TRANSACTION_TYPE.WK_ALIAS_SEARCH)
            {
                string[] ids = result["aliases"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                return new WK_NOTIFICATION
                {
                    Type = IdentificationComplete,
                    AliasPersonIDs = ids,
                    AliasScores = ids.Select(id => WebKeyPersons.MatchScore).ToArray(),
                    AliasActive = ids.Select(id => true).ToArray()
                };
            }
            return new WK_NOTIFICATION
            {
                Type = type == WK_TRANSACTION_TYPE.WK_ENROLLMENT ? EnrollmentComplete : IdentificationComplete,
                PersonID = result["person"],
                Score = WebKeyPersons.MatchScore
            };
        }

        /// <summary>Prompts for the finger and reads it; a notification when the reader fails or the user aborts.</summary>
        static WK_NOTIFICATION? Capture(Handle h, out string finger)
        {
            finger = null;
            var prompt = new WK_NOTIFICATION { Type = ShowPrompt, PromptType = 1 };
            h.Notify(h.ConfigID, ref prompt);
            if (h.Aborted)
                return Failure(WebKeyException.USER_CANCELLED, "The operation was cancelled");
            string path = Environment.GetEnvironmentVariable("WEBKEY_FINGER");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Failure(WebKeyException.FP_READER_ERROR, "The fingerprint reader is not available");
            using (var sha = SHA256.Create())
                finger = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
            return null;
        }

        /// <summary>Runs one operation of the session on a library thread; its notifications go to the session's callback.</summary>
        static int Run(IntPtr hWK, Func<Handle, WK_NOTIFICATION> operation)
        {
            Handle h = Get(hWK);
            if (h == null)
                return WebKeyException.INIT_NOT_CALLED;
            lock (h)
            {
                if (h.Busy)
                    return WebKeyException.STILL_IN_PROGRESS;
                h.Busy = true;
                h.Aborted = false;
            }
            new Thread(() =>
            {
                WK_NOTIFICATION last;
                try
                {
                    last = operation(h);
                }
                catch (Exception e)
                {
                    last = Failure(WebKeyException.OTHER_ERROR, e.Message);
                }
                h.Busy = false;
                h.Notify(h.ConfigID, ref last);
            }) { IsBackground = true }.Start();
            return WebKeyException.OK;
        }
    }

    /// <summary>
    /// The persons the stand-in matching service knows, in the store file, and the processing of a
    /// transaction against them (shared with the proxy stand-in). A finger is the SHA-256 of its file.
    /// </summary>
    public static class WebKeyPersons
    {
        public const int MatchScore = 9999;
        static readonly object s_lock = new object();

        static string StorePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("WEBKEY_STORE");
                return string.IsNullOrEmpty(path) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "webkey", "persons.txt") : path;
            }
        }

        // One line a person: person ID, enrollment code, finger (empty until enrolled).
        static List<string[]> Load()
        {
            return File.Exists(StorePath) ? File.ReadAllLines(StorePath).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList() : new List<string[]>();
        }

        static void Save(List<string[]> persons)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllLines(StorePath, persons.Select(p => string.Join("\t", p)));
        }

        public static bool Add(string personID, string code)
        {
            lock (s_lock)
            {
                var persons = Load();
                if (persons.Any(p => p[0] == personID))
                    return false;
                persons.Add(new[] { personID, code ?? "", "" });
                Save(persons);
                return true;
            }
        }

        public static bool Delete(string personID)
        {
            lock (s_lock)
            {
                var persons = Load();
                if (persons.RemoveAll(p => p[0] == personID) == 0)
                    return false;
                Save(persons);
                return true;
            }
        }

        /// <summary>
        /// Identification (1:1 when personID is given, else 1:many), enrollment (adds the person when new)
        /// or alias search; the result fields carry "error" and "person" or "aliases".
        /// </summary>
        public static Dictionary<string, string> Process(WK_TRANSACTION_TYPE type, string personID, string finger)
        {
            lock (s_lock)
            {
                var persons = Load();
                var result = new Dictionary<string, string> { { "type", ((int)type).ToString() }, { "error", "0" } };
                string[] person = persons.FirstOrDefault(p => p[0] == personID);
                switch (type)
                {
                    case WK_TRANSACTION_TYPE.WK_ENROLLMENT:
                        if (person == null)
                            persons.Add(person = new[] { personID, "", "" });
                        person[2] = finger;
                        Save(persons);
                        result["person"] = personID;
                        break;
                    case WK_TRANSACTION_TYPE.WK_ALIAS_SEARCH:
                        result["aliases"] = string.Join(",", persons.Where(p => p[2] == finger).Select(p => p[0]));
                        break;
                    default:
                        if (!string.IsNullOrEmpty(personID) && person == null)
                            return Fail(result, WebKeyException.PERSON_NOT_FOUND, "Person not found");
                        string[] match = string.IsNullOrEmpty(personID) ? persons.FirstOrDefault(p => p[2] == finger) : (person[2] == finger ? person : null);
                        if (match == null)
                            return Fail(result, WebKeyException.NO_MATCH, "No match");
                        result["person"] = match[0];
                        break;
                }
                return result;
            }
        }

        static Dictionary<string, string> Fail(Dictionary<string, string> result, int code, string message)
        {
            result["error"] = code.ToString();
            result["message"] = message;
            return result;
        }

        /// <summary>The stand-ins' client and command data: UTF-8 lines of key=value.</summary>
        public static byte[] Encode(Dictionary<string, string> fields)
        {
            return Encoding.UTF8.GetBytes(string.Join("\n", fields.Select(f => f.Key + "=" + f.Value)));
        }

        public static Dictionary<string, string> Decode(byte[] data)
        {
            return Encoding.UTF8.GetString(data).Split('\n').Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }
    }
}
