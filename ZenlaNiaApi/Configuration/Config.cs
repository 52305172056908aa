/*
 * Holds proxy connection settings; the parameterless constructor supplies a local default URL, no
 * transaction key and the standard proxy type, and neither constructor sets the mode fields, so
 * they stay zero or null.
 */
namespace ZenlaNia.Configuration
{
    public class Config
    {
        public enum ProxyTypeEnum
        {
            Standard,
            Custom_Smart,
            Custom_Pass_Through
        }

        public string ProxyURL;
        public string TransactionKey;
        /// <summary>
        /// Holds a ProxyTypeEnum value cast to int: Standard is 0, Custom_Smart 1,
        /// Custom_Pass_Through 2.
        /// </summary>
        public int ProxyType;
        public int ClientServiceMode;
        public int ConnectionMode;
        public int UIMode;
        public int[] AuthenticationMode;
        
        public Config()
        {
            ProxyType = (int)ProxyTypeEnum.Standard;
            ProxyURL = "http://localhost:8080/WebKeyProxy/WebKeyProxy";
            TransactionKey = null;
        }

        public Config(string proxyURL, string transactionKey, ProxyTypeEnum proxyType)
        {
            ProxyType = (int)proxyType;
            ProxyURL = proxyURL;
            TransactionKey = transactionKey;
        }
    }
}
