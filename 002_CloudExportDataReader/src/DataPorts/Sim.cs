using CloudExport.Common.Models.Configuration;
using CloudExport.DataReader.Connectors;
using CloudExport.DataReader.DataParsers;

namespace CloudExport.DataReader.DataPorts
{
    /// <summary>
    /// Simulated port: on each tick of the DataSimulator the units get new simulated values (DataPortBase.UpdateChannelData)
    /// </summary>
    public class Sim : DataPortBase
    {
        public override event DataReceivedAndParsedEvent DataReceivedAndParsed;

        public override ParserBase DataParser { get; set; }

        public Sim(string portId, PortConfig_Base portConfig, DataSimulator dataConnector, string cloudLicenseId, string licenseId = "")
            : base(portId, portConfig, dataConnector, cloudLicenseId, licenseId)
        {
            DataParser = new ParserBase(portConfig, LoggerPrefix);
            dataConnector.DataReceived += (sender, data) => DataReceivedAndParsed?.Invoke(this);
        }
    }
}
