namespace ZenlaNia.WebKeyLocalService
{
    /// <summary>
    /// Manages the installed WebKey Client Service, which the authentication side needs running.
    /// </summary>
    public class ClientService
    {
        public void Start()
        {
            Session.CheckError(Module1.WKServiceStart(WK_SERVICE.Client, out int port));
        }

        public void Stop()
        {
            Session.CheckError(Module1.WKServiceStop(WK_SERVICE.Client));
        }
    }
}
