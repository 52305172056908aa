/*
 * Session keeps one native handle in _hWK and forwards each operation to a Module1 native
 * function, passing the returned error code to CheckError. Every public operation except Shutdown
 * and Dispose first throws INIT_NOT_CALLED when the handle is zero. String and
 * transaction-parameter arguments are marshalled into unmanaged pointers just before the native
 * call and released right after it, before CheckError runs. A static configuration map keyed by ID
 * is shared by all sessions, and Shutdown removes this session's entry when it closes the handle.
 */
using System;
using System.Collections.Generic;
using ZenlaNia.WebKeyLocalService;

namespace ZenlaNia.WebKeyLocalService
{
    public partial class Session : IDisposable
    {
        /// <summary>
        /// These values are cast straight to WK_TRANSACTION_TYPE in CreateTransactionRequest, so
        /// each one must equal the matching native value.
        /// </summary>
        public enum TransactionType
        {
            Enrollment     = 10,
            Identification = 13,
            AliasSearch    = 14,
        }
        
        /// <summary>
        /// Shutdown reads _configID from this to remove the session's entry from _configMap, so it
        /// must be non-null whenever _hWK is non-zero.
        /// </summary>
        private Configuration _config;
        /// <summary>
        /// Zero means no native session is open; every operation tests this before calling into
        /// Module1.
        /// </summary>
        private IntPtr _hWK;

        /// <summary>
        /// Static, so one map is shared by every Session instance in the process.
        /// </summary>
        static private Dictionary<int, Configuration> _configMap = new Dictionary<int, Configuration>();
        static private int _nextConfigID = 1;

        public Session()
        {
            _config = null;
            _hWK = new IntPtr(0);
        }

        /// <summary>
        /// If a handle is already open it is shut down first, which also drops the old
        /// configuration from the shared map.
        /// </summary>
        private void Initialize()
        {
            if (IntPtr.Zero != _hWK)
                Shutdown();
        }

        public void Shutdown()
        {
            // Shutdown does nothing when the handle is zero, so calling it twice, or after
            // Dispose, is harmless.
            IntPtr hWK = _hWK;
            if (IntPtr.Zero != hWK)
            {
                int err = Module1.WKShutdown(hWK);
                // If CheckError throws, the following lines don't run, so the handle and the map
                // entry both stay as they were.
                CheckError(err);
                _hWK = new IntPtr(0);

                // Dereferences _config without a null check, relying on _config being set whenever
                // the handle is non-zero.
                _configMap.Remove(_config._configID);
                _config = null;
            }
        }

        public void Ping()
        {
            IntPtr hWK = _hWK;
            if (IntPtr.Zero == hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            int err = Module1.WKPing(hWK);
            CheckError(err);
        }

        public void AddPerson(string personID, string enrollmentCode)
        {
            if (IntPtr.Zero == _hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            // Both strings become unmanaged pointers that must be released with Module1.delete
            // once the native call returns.
            IntPtr pPersonID         = Module1.marshalString(personID);
            IntPtr pEnrollmentCode = Module1.marshalString(enrollmentCode);

            int err = Module1.WKAddPerson(_hWK, pPersonID, pEnrollmentCode);

            // The pointers are released before CheckError, so they are released whatever error
            // code the native call returned.
            Module1.delete(pPersonID);
            Module1.delete(pEnrollmentCode);
            
            CheckError(err);
        }

        public void MapPerson(string personID, string BIOID)
        {
            if (IntPtr.Zero == _hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            IntPtr pPersonID = Module1.marshalString(personID);
            IntPtr pBIOID = Module1.marshalString(BIOID);

            int err = Module1.WKMapPerson(_hWK, pPersonID, pBIOID);

            Module1.delete(pPersonID);
            Module1.delete(pBIOID);

            CheckError(err);
        }

        public void DeletePerson(string personID)
        {
            if (IntPtr.Zero == _hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            IntPtr pPersonID = Module1.marshalString(personID);
            
            int err = Module1.WKDeletePerson(_hWK, pPersonID);

            Module1.delete(pPersonID);

            CheckError(err);
        }

        public void GetLegacyApps()
        {
            IntPtr hWK = _hWK;
            if (IntPtr.Zero == hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            int err = Module1.WKGetLegacyApps(hWK);
            CheckError(err);            
        }

        public void IdentificationStart(TransactionParams parms)
        {
            if (IntPtr.Zero == _hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            // The same marshal, call and unmarshal order is used by the other transaction starts,
            // and pInput is handed back before CheckError looks at the result.
            IntPtr pInput = Module1.marshalTransactionParams(parms);
            int err = Module1.WKIdentificationStart(_hWK, pInput);
            Module1.unmarshalTransactionParams(pInput);
            
           CheckError(err);
        }

        public void EnrollmentStart(TransactionParams parms)
        {
            if (IntPtr.Zero == _hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            IntPtr pInput = Module1.marshalTransactionParams(parms);
            int err = Module1.WKEnrollmentStart(_hWK, pInput);
            Module1.unmarshalTransactionParams(pInput);
            
            CheckError(err);
        }

        public void AliasSearchStart(TransactionParams parms)
        {
            if (IntPtr.Zero == _hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");
            
            IntPtr pInput = Module1.marshalTransactionParams(parms);
            int err = Module1.WKAliasSearchStart(_hWK, pInput);
            Module1.unmarshalTransactionParams(pInput);
            
            CheckError(err);
        }

        public void CreateTransactionRequest(TransactionType type, TransactionParams parms)
        {
            if (IntPtr.Zero == _hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");
            
	        IntPtr pInput = Module1.marshalTransactionParams(parms);
	        // Converts the managed enum to the native transaction type by its numeric value.
	        int err = Module1.WKCreateTransactionRequest(_hWK, (WK_TRANSACTION_TYPE)type, pInput);
            Module1.unmarshalTransactionParams(pInput);
            
            CheckError(err);
        }

        public void QueryNumLocalEnrollments()
        {
            IntPtr hWK = _hWK;
            if (IntPtr.Zero == hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            // Nothing is returned to the caller; only the error code from the native call is
            // checked.
            int err = Module1.WKQueryNumLocalEnrollments(hWK, IntPtr.Zero);
            CheckError(err);
        }

        public void QueryLocalEnrollment(int index)
        {
            IntPtr hWK = _hWK;
            if (IntPtr.Zero == hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            // The cast is unchecked by default, so a negative index wraps; for example, -1 becomes
            // 4294967295.
            int err = Module1.WKQueryLocalEnrollment(hWK, (System.UInt32) index, IntPtr.Zero);
            CheckError(err);
        }

        public void DeleteLocalEnrollment(int index)
        {
         
            IntPtr hWK = _hWK;
            if (IntPtr.Zero == hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            // Passes false as the last argument, while DeleteLocalEnrollmentNow makes the same
            // call with true; that flag is the only difference between the two methods.
            int err = Module1.WKDeleteLocalEnrollment(hWK, (System.UInt32)index, false);
            CheckError(err);
        }


        public void DeleteLocalEnrollmentNow(int index)
        {
            IntPtr hWK = _hWK;
            if (IntPtr.Zero == hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            int err = Module1.WKDeleteLocalEnrollment(hWK, (System.UInt32)index, true);
            CheckError(err);
        }

        public void DeleteAllLocalEnrollments()
        {
            IntPtr hWK = _hWK;
            if (IntPtr.Zero == hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            // Same false/true split as the single-enrollment delete: this method passes false and
            // DeleteAllLocalEnrollmentsNow passes true.
            int err = Module1.WKDeleteAllLocalEnrollments(hWK, false);
            CheckError(err);
        }

        public void DeleteAllLocalEnrollmentsNow()
        {
            IntPtr hWK = _hWK;
            if (IntPtr.Zero == hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            int err = Module1.WKDeleteAllLocalEnrollments(hWK, true);
            CheckError(err);
        }

        public void Abort()
        {
            IntPtr hWK = _hWK;
            if (IntPtr.Zero == hWK)
                throw new WebKeyException(WebKeyException.INIT_NOT_CALLED, "Not initialized");

            int err = Module1.WKAbort(hWK);
            CheckError(err);
        }

        public static Dictionary<int, Configuration> GetConfigMap()
        {
            // Returns the shared dictionary itself rather than a copy, so changes a caller makes
            // are seen by every session.
            return _configMap;
        }

        /// <summary>
        /// Only the disposing path closes the handle; called with false, this method does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose managed state
                if (IntPtr.Zero != _hWK)
                    Shutdown();
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime not to run a finalizer for this object, since Dispose(true) has
            // already shut the session down.
            GC.SuppressFinalize(this);
        }
    }
}
