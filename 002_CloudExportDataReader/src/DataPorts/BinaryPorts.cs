using CloudExport.Common.Models.Configuration;
using CloudExport.DataReader.Connectors;
using CloudExport.DataReader.DataParsers;

namespace CloudExport.DataReader.DataPorts
{
    /// <summary>
    /// Modbus TCP or RTU port: the connector sends the bytes of all channels, the ModbusParser reads them
    /// </summary>
    public class Modbus : DataPortBase
    {
        public override event DataReceivedAndParsedEvent DataReceivedAndParsed;

        public override ParserBase DataParser { get; set; }

        public Modbus(string portId, PortConfig_Base portConfig, ModbusConnectorBase dataConnector, string cloudLicenseId, string licenseId = "")
            : base(portId, portConfig, dataConnector, cloudLicenseId, licenseId)
        {
            DataParser = new ModbusParser(portConfig, LoggerPrefix);
            dataConnector.DataReceived += (sender, data) =>
            {
                if (((ModbusParser)DataParser).TryParse(data))
                    DataReceivedAndParsed?.Invoke(this);
            };
        }
    }

    /// <summary>
    /// CAN FD port of the OWA device: J1939 frames
    /// </summary>
    public class OwaCanFd : DataPortBase
    {
        public override event DataReceivedAndParsedEvent DataReceivedAndParsed;

        public override ParserBase DataParser { get; set; }

        internal OwaCanFd(string portId, PortConfig_Base portConfig, OwaCanFdConnector dataConnector, string cloudLicenseId, string licenseId = "")
            : base(portId, portConfig, dataConnector, cloudLicenseId, licenseId)
        {
            DataParser = new CanJ1939Parser((PortConfig_OwaCanFd)portConfig, LoggerPrefix);
            dataConnector.DataReceived += (sender, data) =>
            {
                if (((CanJ1939Parser)DataParser).TryParse(data.ToArray()))
                    DataReceivedAndParsed?.Invoke(this);
            };
        }
    }

    /// <summary>
    /// Inputs of the OWA device: one little-endian Int64 per channel
    /// </summary>
    public class OwaIOs : DataPortBase
    {
        public override event DataReceivedAndParsedEvent DataReceivedAndParsed;

        public override ParserBase DataParser { get; set; }

        public OwaIOs(string portId, PortConfig_Base portConfig, OwaIOsConnector dataConnector, string cloudLicenseId, string licenseId = "")
            : base(portId, portConfig, dataConnector, cloudLicenseId, licenseId)
        {
            DataParser = new OwaIOsParser(portConfig, LoggerPrefix);
            dataConnector.DataReceived += (sender, data) =>
            {
                if (((OwaIOsParser)DataParser).TryParse(data))
                    DataReceivedAndParsed?.Invoke(this);
            };
        }
    }

    /// <summary>
    /// GOES receiver over TCP: delimited text lines, read as an ASCII port
    /// </summary>
    public class Goes : Ascii
    {
        public Goes(string portId, PortConfig_Base portConfig, TcpConnector dataConnector, string cloudLicenseId, string licenseId = "")
            : base(portId, portConfig, dataConnector, cloudLicenseId)
        {
        }
    }

    /// <summary>
    /// DMH over TCP: delimited text lines, read as an ASCII port
    /// </summary>
    public class Dmh : Ascii
    {
        public Dmh(string portId, PortConfig_Base portConfig, TcpConnector dataConnector, string cloudLicenseId, string licenseId = "")
            : base(portId, portConfig, dataConnector, cloudLicenseId)
        {
        }
    }
}
