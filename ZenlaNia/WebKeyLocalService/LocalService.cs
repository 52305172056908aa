using System.Linq;

namespace ZenlaNia.WebKeyLocalService
{
    /// <summary>
    /// A WebKey Local Service object is used to manage calls to an existing installed instance of WebKey Local Service
    /// </summary>

    /// <remarks>
    /// The Local Service must be running before WebKeyLocalService can use WebKey Local Service.
    /// </remarks>
    public class LocalService
    {
        private int _apiPort;

        /// <summary>
        /// Constructor.  Use this constructor when instantiating from a larger .NET or other program that has a reference
        /// to an existing ZenlaNia.WebKeyLocalService.LocalService object.
        /// </summary>
        public LocalService()
        {
            // Zero until Start sets the port; the property is read-only.
            _apiPort = 0;
        }

        /// <summary>
        /// Starts the installed WebKey Local Service and takes the port it answers on.
        /// </summary>
        public void Start()
        {
            Session.CheckError(Module1.WKServiceStart(WK_SERVICE.Local, out _apiPort));
        }

        public void Stop()
        {
            Session.CheckError(Module1.WKServiceStop(WK_SERVICE.Local));
            _apiPort = 0;
        }

        /// <summary>
        /// The local port that WebKeyLocalService is using to communicate with WebKey Local Service API
        /// </summary>
        public int APIPort
        {
            get
            {
                return _apiPort;
            }
        }
    }
}
