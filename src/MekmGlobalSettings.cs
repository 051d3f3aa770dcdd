using System;
using System.IO;
using System.Net;
using System.Xml.Serialization;

namespace MekmGlobals
{
    /// <summary>
    /// The program's settings, loaded from and saved to one XML file beside the program. The defaults
    /// use no proxy.
    /// </summary>
    public class MekmGlobalSettings
    {
        public static readonly string FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MekmGlobalSettings.xml");
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(MekmGlobalSettings));
        public static MekmGlobalSettings GlobalSettings = Load();

        public bool FtpProxyUse { get; set; }
        public string FtpProxyAddress { get; set; }
        public int FtpProxyPort { get; set; }
        /// <summary>A ComponentPro.Net.FtpProxyType value; null tries every kind.</summary>
        public int? FtpProxyType { get; set; }
        public string FtpProxyUsername { get; set; }
        public string FtpProxyPassword { get; set; }
        public bool HttpProxyUse { get; set; }
        /// <summary>"host:port"</summary>
        public string HttpProxyAddress { get; set; }
        public string HttpProxyUsername { get; set; }
        public string HttpProxyPassword { get; set; }

        // The passwords are stored as they are; key and salt are not used.
        public NetworkCredential FtpProxyGet(byte[] key, long salt)
        {
            return new NetworkCredential(FtpProxyUsername, FtpProxyPassword);
        }

        public NetworkCredential FtpProxyGetHttp(byte[] key, long salt)
        {
            return new NetworkCredential(HttpProxyUsername, HttpProxyPassword);
        }

        public static MekmGlobalSettings Load()
        {
            if (!File.Exists(FileName)) return new MekmGlobalSettings();
            using (FileStream stream = File.OpenRead(FileName))
            {
                return (MekmGlobalSettings)serializer.Deserialize(stream);
            }
        }

        public void Save()
        {
            using (FileStream stream = File.Create(FileName))
            {
                serializer.Serialize(stream, this);
            }
        }
    }
}
