using System;

namespace ZenlaNia.WebKeyLocalService
{
    /// <summary>
    /// Information for a person enrolled by WebKey Local Service.
    /// </summary>
    public class LocalEnrollmentInfo
    {
        /// <summary>
        /// Both identifiers start as null, so a new record has no person until PersonID and BIOID
        /// are set.
        /// </summary>
        private string _person_id;
        private string _bio_id;
        private DateTime _creation_time;
        private DateTime _last_refresh_time;
        private DateTime _last_id_time;

		/// <summary>
		/// All three timestamps get DateTime.Now from separate calls, so they can differ by a few
		/// ticks and are local time, not UTC.
		/// </summary>
		public LocalEnrollmentInfo()
		{
			_person_id = null;
			_bio_id = null;
			_creation_time = DateTime.Now;
			_last_refresh_time = DateTime.Now;
            _last_id_time = DateTime.Now;
		}
		
		/**
		 * The PersonID of the person.
		 *
		 * @return A text string containing the person's ID.
		 *
		 */
        public string PersonID
        {
            get
            {
                return _person_id;
            }
            set
            {
                _person_id = value;
            }
        }
		
		/**
		 * The BioID of the person.
		 *
		 * @return A text string containing the person's biometric ID.
		 *
		 */
        public string BIOID
        {
            get
            {
                return _bio_id;
            }
            set
            {
                _bio_id = value;
            }
        }
		
		/**
		 * The creation time for the enrollment.
		 * 
		 */
        public DateTime CreationTime
        {
            get
            {
                return _creation_time;
            }
            set
            {
                _creation_time = value;
            }
        }

        /// <summary>
        /// Starts at construction time; nothing in this class updates it, so callers must set it on
        /// each refresh.
        /// </summary>
        public DateTime LastRefreshTime
        {
            get
            {
                return _last_refresh_time;
            }
            set
            {
                _last_refresh_time = value;
            }
        }

        /// <summary>
        /// Starts at construction time like the other timestamps and changes only when a caller
        /// assigns it.
        /// </summary>
        public DateTime LastIDTime
        {
            get
            {
                return _last_id_time;
            }
            set
            {
                _last_id_time = value;
            }
        }
    }
}
