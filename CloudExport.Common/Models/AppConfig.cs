using CloudExport.Common.Enums;
using CloudExport.Common.Models.Configuration;
using System;
using System.Collections.Generic;

namespace CloudExport.Common.Models
{
    /// <summary>
    /// Configuration of the data reader (config/AppConfig.json): two jobs, each with its data ports and data stream,
    /// the GPS, cloud and remote access settings
    /// </summary>
    public class AppConfig
    {
        public DateTime ModificationDateTimeUTC { get; set; } = DateTime.UtcNow;

        public JobSettings JobSettings { get; set; } = new JobSettings();
        public JobSettings JobSettings2 { get; set; } = new JobSettings();
        public List<PortConfig_Base> DataPorts { get; set; } = new List<PortConfig_Base>();
        public List<PortConfig_Base> DataPorts2 { get; set; } = new List<PortConfig_Base>();
        public DataStreamSettings DataStreamSettings { get; set; } = new DataStreamSettings();
        public DataStreamSettings DataStreamSettings2 { get; set; } = new DataStreamSettings();
        public GPSSettings GPSSettings { get; set; } = new GPSSettings();
        public CloudSettings CloudSettings { get; set; } = new CloudSettings();
        public RemoteAccessSettings RemoteAccessSettings { get; set; } = new RemoteAccessSettings();

        /// <summary>
        /// Settings of job nr 1 (the second job), else of the first job
        /// </summary>
        public JobSettings GetJobSettings(int? jobNr)
        {
            return jobNr == 1 ? JobSettings2 : JobSettings;
        }

        /// <summary>
        /// New port settings of the class that the port type uses
        /// </summary>
        public PortConfig_Base GetDataPort(DataPortTypes portType)
        {
            var port = (PortConfig_Base)Activator.CreateInstance(PortConfigTypes.GetPortConfigType(portType));
            port.PortType = portType;
            return port;
        }
    }
}
