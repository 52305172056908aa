// The one-time registration that the service's first start (Service.InitConfig) makes with the
// vendor's fixed address, made instead with this stand-in: the app ID, token and server key go into
// the config, and the stand-in's address becomes the development server, as `Accesskey dev-mode -a URL`
// keeps it.
using Encryption;
using ServerApi.AccessKey;
using Config = Service.Configuration.Config;

namespace AccesskeyServer
{
    public static class Registration
    {
        /// <summary>As the AccessKey service registers, or, for the SmartPhone service, with the smartphone API.</summary>
        public static void Register(string accessKeyAddress, bool smartPhone = false)
        {
            Config config = Config.Load();
            if (smartPhone)
            {
                ServerApi.SmartPhone.InitResponse phoneResponse = new ServerApi.SmartPhone.SmartPhoneApi(accessKeyAddress, "", false, null).InitRequest(Service.Utilities.Utils.GetApplicationVersion());
                config.AppID = phoneResponse.AppID;
                config.Token = phoneResponse.Token;
            }
            else
            {
                InitResponse response = new AccessKeyApi(accessKeyAddress).InitRequest(Service.Utilities.Utils.GetApplicationVersion(), new ECDsaCrypto("com.daldabex.ecdh.default").PublicKey);
                config.AppID = response.AppID;
                config.Token = response.Token;
                config.ServerPublicKey = response.PublicKey;
            }
            config.Dev = new Config.Development { ServerAddress = accessKeyAddress, Offline = "auto" };
            config.Save();
        }
    }
}
