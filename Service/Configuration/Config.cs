/*
 * Holds the service's persisted settings and moves them between memory and disk. Load reads the
 * file at GetConfigFileLocation, decrypts it with AESCrypto under a static key and deserializes
 * the XML into a Config. Save serializes the current instance to XML, encrypts it with the same
 * key and overwrites that file. The nested classes and enums describe the sections stored in the
 * XML, and their XmlElement attributes fix element names independently of member names. Equals and
 * GetHashCode cover the same six members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Encryption;
using static Service.Utilities.Utils;

namespace Service.Configuration
{
    /// <summary>
    /// Persisted settings, stored as XML encrypted with AES at a fixed path under common
    /// application data.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Holds the OBR section; XmlSerializer needs public settable properties and a
        /// parameterless constructor, and the implicit constructor provides it.
        /// </summary>
        [Serializable]
        public class OnBehalfeRegisteration
        {
            [XmlElement("AccessToken")]
            public string AccessToken { get; set; }

            [XmlElement("RefreshToken")]
            public string RefreshToken { get; set; }

            [XmlElement("UserName")]
            public string UserName { get; set; }

            /// <summary>
            /// The XML element is named LastRefreshTime while the property is ActivatedAt; renaming
            /// either breaks files already saved.
            /// </summary>
            [XmlElement("LastRefreshTime")]
            public DateTime ActivatedAt { get; set; }

            public override string ToString()
            {
                // Doubled braces produce literal braces in the interpolated string, and a null
                // member prints as empty text.
                return $"{{ AccessToken: {AccessToken}, RefreshToken: {RefreshToken}, UserName: {UserName}, LastRefreshTime: {ActivatedAt} }}";
            }

        }

        [Serializable]
        public class Development
        {
            [XmlElement("ServerAddress")]
            public string ServerAddress { get; set; }

            [XmlElement("Offline")]
            public string Offline { get; set; }

            public override string ToString()
            {
                // Offline is stored as a string, not a bool, so its element keeps whatever text
                // was saved.
                return "{ ServerAddress: " + ServerAddress + ", Offline: " + Offline + " }";
            }
        }

        /// <summary>
        /// XmlSerializer writes enum members by name, so a saved Mode element holds System or
        /// Manual.
        /// </summary>
        public enum ProxySource
        {
            System,
            Manual
        }

        [Serializable]
        public class ProxyConfig
        {
            /// <summary>
            /// The property is Source but the element is Mode, so renaming the attribute breaks
            /// existing files.
            /// </summary>
            [XmlElement("Mode")]
            public ProxySource Source { get; set; }
            [XmlElement("Host")]
            public string Host { get; set; }
            [XmlElement("Port")]
            public string Port { get; set; }
            [XmlElement("Username")]
            public string Username { get; set; }
            [XmlElement("Password")]
            public string Password { get; set; }
        }


        [Serializable]
        public class Device
        {
            [XmlElement("DeviceID")]
            public string DeviceID { get; set; }

            [XmlElement("Model")]
            public string Model { get; set; }

            /// <summary>
            /// PairedAt is written under the element PairedTime.
            /// </summary>
            [XmlElement("PairedTime")]
            public DateTime PairedAt { get; set; }

            [XmlElement("Name")]
            public string Name { get; set; }

            public override string ToString()
            {
                return $"{{ DeviceID: {DeviceID}, Model: {Model}, Name: {Name}, PairedAt: {PairedAt} }}";
            }
        }

        /// <summary>
        /// Uses public fields rather than properties; XmlSerializer handles both, and the element
        /// names still come from the attributes.
        /// </summary>
        public class SupremaConfig
        {
            [XmlElement("TemplateStandard")]
            public int TemplateType;

            [XmlElement("ScannerBrightness")]
            public int Brightness;

            [XmlElement("ScannerSensitivity")]
            public int Sensitivity;

            [XmlElement("ScannerDetectCoreFeature")]
            public bool DetectCore;

            [XmlElement("ScannerDetectFakeFeature")]
            public int DetectFake;

            [XmlElement("AdvancedEnrollmentStatus")]
            public int AdvancedEnrollmentStatus;
        }

        public class ZenlaNiaConfig
        {
            [XmlElement("ProxyURL")]
            public string ProxyURL;

            [XmlElement("ProxyType")]
            public int ProxyType;

            [XmlElement("TransactionKey")]
            public string TransactionKey;
        }
        /// <summary>
        /// Values are explicit and saved by name in XML, so existing members must keep their names.
        /// </summary>
        public enum AccesskeyMode
        {
            None = 0,
            Card = 2,
            ZenlaNia = 5,
            Suprema = 6
        }

        public enum PinPolicyType
        {
            PinRequired = 0,
            PinProhibited = 1
        }

        /// <summary>
        /// Mode and PinPolicy are nullable, so a file without these elements loads them as null
        /// rather than as the enums' zero members.
        /// </summary>
        public AccesskeyMode? Mode { get; set; }
        public string AppID { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// SkipSSL is a plain bool, so a missing element loads as false.
        /// </summary>
        public bool SkipSSL { get; set; }
        public string ServerPublicKey { get; set; }
        public PinPolicyType? PinPolicy { get; set; }
        public Device PairedDevice { get; set; }
        public OnBehalfeRegisteration OBR { get; set; }
        public Development Dev { get; set; }
        public ProxyConfig Proxy { get; set; }
        public ZenlaNiaConfig ZenlaNiaConfiguration { get; set; }
        public SupremaConfig SupremaConfiguration { get; set; }
        /// <summary>
        /// Load and Save share this key, so changing it leaves files written earlier unreadable by
        /// Load.
        /// </summary>
        private static string public_config_key = "CONFIG_ENCRYPTION_KEY_PLACEHOLDER";
        /// <summary>
        /// When no file exists, defaults are returned in memory without writing anything; Card mode
        /// is the default.
        /// </summary>
        public static Config Load()
        {
            // Each call to GetConfigFileLocation may create the folder, so even a check for the
            // file can create the folder.
            if (File.Exists(GetConfigFileLocation()))
            {
                XmlSerializer reader = new XmlSerializer(typeof(Config));
                // The whole file is read, decrypted to a string and parsed from memory; nothing
                // here catches a failed decryption or malformed XML, so such errors reach the
                // caller.
                TextReader file = new StringReader(AESCrypto.DecryptStringAES(File.ReadAllBytes(GetConfigFileLocation()), public_config_key));
                Config config = (Config)reader.Deserialize(file);
                file.Close(); file.Dispose();
                return config;
            }
            else
            {
                // AppID, Token and ServerPublicKey default to empty strings rather than null,
                // while every section object is null.
                return new Config
                {
                    Mode = AccesskeyMode.Card,
                    AppID = "",
                    Token = "",
                    PinPolicy = null,
                    ServerPublicKey = "",
                    PairedDevice = null,
                    OBR = null,
                    Dev = null,
                    Proxy = null,
                    ZenlaNiaConfiguration = null,
                    SupremaConfiguration = null,
                    SkipSSL = false

                };
            }
        }

        public void Save()
        {
            // The serializer is built from the runtime type; for a plain Config this matches the
            // typeof(Config) serializer that Load uses.
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            // FileMode.Create truncates any existing file before the new encrypted content is
            // written.
            FileStream FileStream = new FileStream(GetConfigFileLocation(), FileMode.Create, FileAccess.Write);
            // The XML is built entirely in memory and encrypted before the single write to the
            // file stream.
            StringWriter StringBuilder = new StringWriter();
            serializer.Serialize(StringBuilder, this);
            var EncryptedText = AESCrypto.EncryptStringAES(StringBuilder.ToString(), public_config_key);
            FileStream.Write(EncryptedText, 0, EncryptedText.Length);
            FileStream.Close(); FileStream.Dispose();
        }

        public override string ToString()
        {
            // Mode, PinPolicy, SkipSSL, Proxy and both scanner sections are left out of this text.
            return $"{{ AppID: {AppID}, Token: {Token}, ServerPublicKey:{ServerPublicKey}, PairedDevice: {PairedDevice}, OBR: {OBR}, Dev: {Dev} }}";
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            // The as cast yields null for any object that is not a Config, which makes the result
            // false.
            Config other = obj as Config;
            if (other == null) return false;

            // Device, OBR and Dev are compared by reference, so two separately loaded configs with
            // equal contents still compare unequal. The fields are those that GetHashCode combines.
            return Token == other.Token &&
                PairedDevice == other.PairedDevice &&
                OBR == other.OBR &&
                AppID == other.AppID &&
                ServerPublicKey == other.ServerPublicKey &&
                Dev == other.Dev;
        }

        public override int GetHashCode()
        {
            // Each step multiplies the running value by the constant and adds the next member's
            // hash. EqualityComparer.Default gives 0 for null, so with AppID null the first step
            // is -1191720835 * -1521134295 + 0.
            var hashCode = -1191720835;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(AppID);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Token);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ServerPublicKey);
            // Device, OnBehalfeRegisteration and Development do not override GetHashCode, so these
            // hashes depend on the instances, which matches the reference comparison in Equals.
            hashCode = hashCode * -1521134295 + EqualityComparer<Device>.Default.GetHashCode(PairedDevice);
            hashCode = hashCode * -1521134295 + EqualityComparer<OnBehalfeRegisteration>.Default.GetHashCode(OBR);
            hashCode = hashCode * -1521134295 + EqualityComparer<Development>.Default.GetHashCode(Dev);
            return hashCode;
        }

        // Helpers
        public static string GetConfigFileLocation()
        {
            try
            {
                // The directory is created on first use, so reading the path can have the side
                // effect of creating it.
                var configPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\accesskey";
                if (!Directory.Exists(configPath))
                {
                    Directory.CreateDirectory(configPath);
                }

                // The path is joined with backslashes, giving the folder name followed by
                // \config.bin.
                return configPath + "\\config.bin";
            }
            catch (Exception e)
            {
                // Only the exception message is logged; the stack trace is dropped.
                Logger.Log.Warn("Failed to locate the assemply execution path. \nError: " + e.Message);
                // If locating or creating the folder fails, a relative file name in the current
                // directory is used instead.
                return "config.xml";
            }
        }
    }
}
