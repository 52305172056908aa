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
        public static void Register(string accessKeyAddress)
        {
            Config config = Config.Load();
            InitResponse response = new AccessKeyApi(accessKeyAddress).InitRequest(Service.Utilities.Utils.GetApplicationVersion(), new ECDsaCrypto("com.daldabex.ecdh.default").PublicKey);
            config.AppID = response.AppID;
            config.Token = response.Token;
            config.ServerPublicKey = response.PublicKey;
            config.Dev = new Config.Development { ServerAddress = accessKeyAddress, Offline = "auto" };
            config.Save();
        }
    }
}
