/*
 * Runs one process-wide service that links a virtual HID driver to the request router. It reads
 * reports from the driver, joins them into complete CTAP HID messages and passes them to the
 * router, then writes the router's responses back to the driver as packets. Init must run first,
 * because the static accessors and Start all go through the single instance it creates. Building
 * that instance loads the shared configuration, registers with a remote API when no token is
 * stored, and picks the driver, gRPC port and target key from the service name. A mutex keeps
 * writes and reconnects from overlapping.
 */
using System;
using Encryption;
using System.Collections.Generic;
using DecryptException = Encryption.Exceptions.DecryptException;
using Constants = DaldaBexVirtualHidAPI.Constants;
using DaldaBexVirtualHidAPI;
using Logger;
using Fido.CTAP;
using System.Threading;
using Service.Event;
using Service.Configuration;
using Service.Utilities;

namespace Service.ServiceManager
{
    public class Service
    {
        /// <summary>
        /// The single instance behind every static member, so calling any of them before Init
        /// throws a null reference.
        /// </summary>
        private static Service s_instance;
        public static DaldaBexVirtualHidAPI.DriverApi Driver { get { return s_instance._driver; } }
        public static Config.AccesskeyMode AccesskeyMode { get { return s_instance._accesskeyMode; } }
        public static Constants.SecurityKeyNames Name { get { return s_instance.ServiceName; } }
        public int GrpcPort
        {
            get
            {
                // SmartPhone gets 8338, and every other name, including AccessKey and PassKey,
                // gets 8339.
                if (ServiceName == Constants.SecurityKeyNames.SmartPhone) 
                    return 8338;
                else
                    return 8339;

            }
        }

        /// <summary>
        /// Only the first call builds the instance, so later calls with other arguments keep the
        /// first name and mode. Router.Init still runs on every call.
        /// </summary>
        public static void Init(Constants.SecurityKeyNames name = Constants.SecurityKeyNames.SmartPhone, Config.AccesskeyMode accesskeyMode = Config.AccesskeyMode.None)
        {

            if (s_instance == null)
            {
                s_instance = new Service(name, accesskeyMode);
            }
            Router.Init();
        }
        Constants.SecurityKeyNames ServiceName;
        readonly GrpcService _rpcService;
        readonly DriverApi _driver;
        readonly List<IServiceManagerObserver> _observers;
        /// <summary>
        /// Held by OnWrite and ReconnectPipe, so a reconnect never runs in the middle of a
        /// multi-packet write.
        /// </summary>
        readonly Mutex mutex;
        Constants.SecurityKeyNames _targetSecurityKey;
        readonly Config.AccesskeyMode _accesskeyMode;
        public static Config GlobalConfig;
        private Service(Constants.SecurityKeyNames name, Config.AccesskeyMode accesskeyMode)
        {
            ServiceName = name;
            _accesskeyMode = accesskeyMode;

            Logger.Log.Debug(ServiceName.ToString());
            mutex = new Mutex();
            GlobalConfig = Config.Load();
            // A null or empty token means nothing is registered yet, so InitConfig fills in and
            // saves the registration before it is logged below.
            if (string.IsNullOrEmpty(GlobalConfig.Token))
            {
                InitConfig();
            }

            Logger.Log.Debug(string.Format("{0}", GlobalConfig));


            _observers = new List<IServiceManagerObserver>();
            _driver = new DaldaBexVirtualHidAPI.DriverApi(GetDriverName());

            _rpcService = new GrpcService(GrpcPort);

            // Only AccessKey targets AccessKey here. PassKey targets SmartPhone, even though
            // GetDriverName gives PassKey the AccessKey driver.
            if (name == Constants.SecurityKeyNames.AccessKey)
                _targetSecurityKey = Constants.SecurityKeyNames.AccessKey;

            else
                _targetSecurityKey = Constants.SecurityKeyNames.SmartPhone;
        }

        public Constants.DriverName GetDriverName()
        {
            // AccessKey and PassKey share the AccessKey driver, and any other name uses
            // SmartPhone.
            if (ServiceName == Constants.SecurityKeyNames.AccessKey || ServiceName == Constants.SecurityKeyNames.PassKey)
                return Constants.DriverName.AccessKey;

            else
                return Constants.DriverName.SmartPhone;
        }

        void InitConfig()
        {
            Logger.Log.Info("Requesting new Token and AppID");
    
            // The smartphone branch stores only AppID and Token. The other branch also sends an
            // ECDSA public key and stores the server public key that comes back.
            if (ServiceName == Constants.SecurityKeyNames.SmartPhone)
            {               
                ServerApi.SmartPhone.SmartPhoneApi api = new ServerApi.SmartPhone.SmartPhoneApi("https://smartphone-api.example/v2", "", true, Utils.GetProxy());
                ServerApi.SmartPhone.InitResponse response = api.InitRequest(Utils.GetApplicationVersion());
                Logger.Log.Debug(string.Format("Received new token for AppID: {0}", response.AppID));
                GlobalConfig.AppID = response.AppID;
                GlobalConfig.Token = response.Token;
            }
            else
            {
                ServerApi.AccessKey.AccessKeyApi api = new ServerApi.AccessKey.AccessKeyApi("https://accesskey-api.example/apis/access-key-cli/v1", null, Utils.GetProxy(), GlobalConfig.SkipSSL);
                var Response = api.InitRequest(Utils.GetApplicationVersion(), new ECDsaCrypto("com.daldabex.ecdh.default").PublicKey);
                GlobalConfig.AppID = Response.AppID;
                GlobalConfig.Token = Response.Token;
                GlobalConfig.ServerPublicKey = Response.PublicKey;
            }

            // Saving here lets later starts skip the request, because the constructor calls
            // InitConfig only when the token is empty.
            GlobalConfig.Save();

        }

        private void ReadDriver()
        {

            try
            {
                byte[] buf;
                CtapHid fullPacket;
                // Reads one report of CtapHid.ReportSize bytes, then keeps appending further
                // reports until IsPacketReceivedCompletely accepts the message.
                buf = Driver.ReadBytes(CtapHid.ReportSize);
                fullPacket = new CtapHid(buf);
                while (!CtapHidUtils.IsPacketReceivedCompletely(fullPacket))
                {
                    buf = Driver.ReadBytes(CtapHid.ReportSize);
                    fullPacket.Append(buf);
                }
                Logger.Log.Info(string.Format("Packet from driver: {0}", fullPacket));
                Router.RequestReceived(Driver, new RequestReceivedFromDriverEventArgs(fullPacket, _targetSecurityKey));
            }
            catch (Exception e)
            {
                // Any read, parse or routing failure drops the partial message and reconnects.
                // MainLoop then starts the next read from a fresh first report.
                Logger.Log.Error(string.Format("Error: {0}", e));
                ReconnectPipe();
            }
        }


        public void ReconnectPipe()
        {
            this.mutex.WaitOne();
            try
            {
                Logger.Log.Info("Reconnecting driver...");
                Driver.Reconnect();
            }
            catch (Exception e)
            {
                Logger.Log.Error(e.Message);
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }

        }

        public void OnWrite(object sender, ResponseReadyForDriverEventArgs args)
        {

            this.mutex.WaitOne();
            try
            {
                // Keep-alive responses are still written, but they are not logged.
                if (!CtapHidUtils.IsKeepAlivePacket(args.Response))
                    Logger.Log.Info(string.Format("Packet to driver: {0}", args.Response));

                // ToPackets splits the response into driver-sized packets. They are all sent while
                // the mutex is held, so a reconnect cannot slip in between them.
                foreach (var packet in args.Response.ToPackets())
                {
                    Driver.WriteBytes(packet);
                }
            }
            catch (Exception e)
            {
                Logger.Log.Error(string.Format("[Program.OnWrite] Error: {0}", e));
                Driver.Connect();
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }

        public void MainLoop()
        {
            Router.Init();
            // Once subscribed, every response the router raises is written through OnWrite, which
            // may run alongside the read loop.
            Router.OnDataReady += OnWrite;

            Driver.Connect();
            // This loop never exits. ReadDriver catches its own failures, so reading goes on after
            // each reconnect.
            while (true)
            {
                ReadDriver();
            }
        }

        private void NotifyObservers()
        {
            foreach (var o in _observers)
            {
                o.Update();
            }
        }
        public static void RegisterObserver(IServiceManagerObserver observer)
        {
            // Observers are only added here, and NotifyObservers calls them in the order they were
            // registered.
            s_instance._observers.Add(observer);
        }

        internal static void Start()
        {
            // The gRPC service starts first, because MainLoop blocks forever.
            s_instance._rpcService.Start();
            s_instance.MainLoop();
        }
    }
}
