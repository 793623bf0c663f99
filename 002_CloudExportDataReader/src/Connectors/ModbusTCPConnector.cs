/*
 * Modbus TCP connector. It adapts a PortConfig_ModbusTCP to the Modbus base class by building a
 * FluentModbus TCP client with a fixed 1000 ms connect timeout and the configured response timeout
 * for reads and writes. It then connects to the configured IP and port with the base class's
 * endianness.
 */
using CloudExport.Common.Models.Configuration;
using FluentModbus;
using System.IO.Ports;
using System.Net;

namespace CloudExport.DataReader.Connectors
{
    public class ModbusTCPConnector : ModbusConnectorBase
    {
        private PortConfig_ModbusTCP PortConfig { get; init; }

        protected override string LoggerPrefix => $"{PortConfig.IP}:{PortConfig.Port}: ";
        public override string ConnectionInfo => $"{PortConfig.IP}:{PortConfig.Port}";

        public ModbusTCPConnector(PortConfig_ModbusBase port_config)
            : base(port_config)
        {
            PortConfig = (PortConfig_ModbusTCP)port_config;
        }

        protected override ModbusClient NewModbusClient()
        {
            return new ModbusTcpClient
            {
                ConnectTimeout = 1000,
                ReadTimeout = PortConfig.ResponseTimeoutMSec,
                WriteTimeout = PortConfig.ResponseTimeoutMSec,
            };
        }

        /// <summary>
        /// IPAddress.Parse throws on a malformed IP string, and the call is skipped when
        /// ModbusClient is null.
        /// </summary>
        protected override void ModbusClientConnect()
        {
            ((ModbusTcpClient?)ModbusClient)?.Connect(new IPEndPoint(IPAddress.Parse(PortConfig.IP), PortConfig.Port), Endianness);
        }
    }
}
