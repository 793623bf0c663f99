/*
 * Serial Modbus RTU connector. It adapts a PortConfig_ModbusRTU to the Modbus base class by
 * building a FluentModbus RTU client with the configured baud rate, no parity, one stop bit, no
 * handshake and the response timeout for both reads and writes. It then opens that client on the
 * configured port name with the base class's endianness.
 */
using CloudExport.Common.Models.Configuration;
using FluentModbus;
using NLog;
using System.IO.Ports;

namespace CloudExport.DataReader.Connectors
{
    public class ModbusRTUConnector : ModbusConnectorBase
    {
        private PortConfig_ModbusRTU PortConfig { get; init; }

        protected override string LoggerPrefix => PortConfig.PortName + ": ";
        public override string ConnectionInfo => PortConfig.PortName ?? "";

        public ModbusRTUConnector(PortConfig_ModbusBase port_config)
            : base(port_config)
        {
            // The cast throws InvalidCastException if the config passed in is not an RTU config.
            PortConfig = (PortConfig_ModbusRTU)port_config;
        }

        protected override ModbusClient NewModbusClient()
        {
            return new ModbusRtuClient
            {
                BaudRate = PortConfig.Baudrate,
                Handshake = Handshake.None,
                Parity = Parity.None,
                StopBits = StopBits.One,
                ReadTimeout = PortConfig.ResponseTimeoutMSec,
                WriteTimeout = PortConfig.ResponseTimeoutMSec,
            };
        }

        /// <summary>
        /// The call is skipped when ModbusClient is null.
        /// </summary>
        protected override void ModbusClientConnect()
        {
            ((ModbusRtuClient?)ModbusClient)?.Connect(PortConfig.PortName, Endianness);
        }
    }
}
