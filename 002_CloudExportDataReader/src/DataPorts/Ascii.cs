using CloudExport.Common.Enums;
using CloudExport.Common.Models.Configuration;
using CloudExport.DataReader.Connectors;
using CloudExport.DataReader.DataParsers;
using CloudExport.DBLayer.Entities;
using NLog;
using System;
using System.Linq;
using System.Text;

namespace CloudExport.DataReader.DataPorts
{
    /// <summary>
    /// Class to work with Serial or Tcp Socket. 
    /// One data producer, can be not synchonized, uses buffer AsciiBuffer to store data.
    /// </summary>
    public class Ascii : DataPortBase
    {
        /// <summary>
        /// Event is raised when all units are filled with data and terminator is received.
        /// Save data to DB.
        /// </summary>
        public override event DataReceivedAndParsedEvent DataReceivedAndParsed;

        private PortConfig_AsciiBase PortConfig => (PortConfig_AsciiBase)base.PortConfig;

        public override ParserBase DataParser { get; set; }

        private AsciiBuffer asciiBuffer;

        public Ascii(string portId, PortConfig_Base portConfig, DataConnector dataConnector, string cloudLicenseId)
            : base(portId, portConfig, dataConnector, cloudLicenseId)
        {
            DataParser = new AsciiParser(portConfig, LoggerPrefix);

            int bufferSize = PortConfig.ChannelList.Count * 12 + 1000;
            if (bufferSize < 4096)
                bufferSize = 4096;

            if (portConfig.PortType == DataPortTypes.TcpClient)
                asciiBuffer = new AsciiBuffer((AsciiBuffer.LineTerminations)PortConfig.LineTermination, bufferSize, 1);
            else
                asciiBuffer = new AsciiBuffer((AsciiBuffer.LineTerminations)PortConfig.LineTermination, bufferSize, 100);

            asciiBuffer.PacketReceived += AsciiBuffer_PacketReceived;

            dataConnector.DataReceived += DataConnector_DataReceived;
        }

        private void DataConnector_DataReceived(object sender, Memory<byte> data)
        {
            asciiBuffer.Add(data.ToArray());
        }

        private void AsciiBuffer_PacketReceived(string packet)
        {
            if (((AsciiParser)DataParser).TryParse(packet))
            {
                DataReceivedAndParsed?.Invoke(this);
            }

        }
    }
}
