using System;
using System.Reflection;
using Service.Configuration;

namespace Service.Utilities
{
    public static class Utils
    {
        /// <summary>The config's proxy as the server clients take it; null when none is set.</summary>
        public static ServerApi.ProxyConfig GetProxy()
        {
            Config.ProxyConfig proxy = (ServiceManager.Service.GlobalConfig ?? Config.Load()).Proxy;
            if (proxy == null)
                return null;
            return new ServerApi.ProxyConfig
            {
                Source = proxy.Source == Config.ProxySource.System ? ServerApi.ProxySource.System : ServerApi.ProxySource.Manual,
                Host = proxy.Host,
                Port = proxy.Port,
                Username = proxy.Username,
                Password = proxy.Password
            };
        }

        public static string GetApplicationVersion()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
        }

        /// <summary>Local time of a count of milliseconds since 1970-01-01 UTC.</summary>
        public static DateTime MillisecondsToDateTime(string milliseconds)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(milliseconds)).LocalDateTime;
        }

        /// <summary>Uppercase hex of the first size bytes.</summary>
        public static string ByteArrayToHexStringWithSize(byte[] data, int size)
        {
            return BitConverter.ToString(data, 0, size).Replace("-", "");
        }

        public static byte[] StringToByteArray(string hex)
        {
            return Fido.CTAP.CtapBle.FromHex(hex);
        }

        /// <summary>A proxy type of the three known, and an absolute http(s) proxy URL.</summary>
        public static bool IsZenlaNiaConfigValid(Config.ZenlaNiaConfig config)
        {
            return config != null && config.ProxyType >= 0 && config.ProxyType <= 2
                && Uri.TryCreate(config.ProxyURL, UriKind.Absolute, out Uri url) && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>A known template standard (2001 to 2005) and an advanced enrollment status of 0 or 1.</summary>
        public static bool IsSupremaConfigValid(Config.SupremaConfig config)
        {
            return config != null && config.TemplateType >= 2001 && config.TemplateType <= 2005
                && (config.AdvancedEnrollmentStatus == 0 || config.AdvancedEnrollmentStatus == 1);
        }
    }
}
