using CloudExport.Common.Enums;
using CloudExport.Common.Models.Configuration;
using CloudExport.DataReader.Connectors;
using CloudExport.DataReader.DataParsers;
using CloudExport.DBLayer.Entities;
using System;
using Channel = CloudExport.DBLayer.Entities.Channel;

namespace CloudExport.DataReader.DataPorts
{
    /// <summary>
    /// Class to work with ABTag as DataPort
    /// </summary>
    public class AB : DataPortBase
    {
        /// <summary>
        /// Event is raised when all units are filled with data and terminator is received.
        /// Save data to DB.
        /// </summary>
        public override event DataReceivedAndParsedEvent DataReceivedAndParsed;
        public override ParserBase DataParser { get; set; }

        public AB(string portID, PortConfig_Base portConfig, ABConnector dataConnector, string cloudLicenseId, string licenseId = "")
            : base(portID, portConfig, dataConnector, cloudLicenseId, licenseId)
        {
            DataParser = new ABParser(portConfig, LoggerPrefix);
            dataConnector.DataReceived += DataConnector_DataReceived;
        }

        private void DataConnector_DataReceived(object sender, Memory<byte> data)
        {
            //For simplicity using one data producer, no buffer needed.
            if (((ABParser)DataParser).TryParse(data))
            {
                DataReceivedAndParsed?.Invoke(this);
            }
        }
    }
}
