using System;
using System.IO;
using System.Xml.Serialization;

namespace dmslib
{
    /// <summary>
    /// Role of this computer in the DMS system
    /// </summary>
    public enum RoleInSystem
    {
        PrimaryServer,
        SecondaryServer,
        Client
    }

    /// <summary>
    /// DMS configuration (the DMS config file, XML)
    /// </summary>
    public class MainData
    {
        public string mainDirectoryPath = "";
        public string configFolder = "cfg";
        public string licenseFilename = "license.lic";
        public string unitsFolder = "units";
        public string LSFolder = "ls";
        public string LSTempFolder = "lstemp";
        public string language = "en-US";
        public string myIp = "127.0.0.1";
        public string SQLServerName = "SQLEXPRESS";
        public string SQLDatabaseName = "DMS";
        public string SQLAdminName = "sa";
        public string SQLAdminPassword = "";
        public string dmsConfigFileName = "dms.cfg";
        public RoleInSystem roleInSystem = RoleInSystem.PrimaryServer;
        public int ChartRenderOption = 0;
    }

    /// <summary>
    /// Reads and writes the DMS config file
    /// </summary>
    public class SaveLoadMainData
    {
        /// <summary>
        /// Reads the config file; the defaults if it cannot be read
        /// </summary>
        public MainData Load(string path)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(MainData));
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return (MainData)serializer.Deserialize(fs);
                }
            }
            catch (Exception)
            {
                return new MainData();
            }
        }
    }
}
