/*
 * Settings classes of the data ports, one for each port type as picked by PortConfigTypes. Common
 * settings and the channel list sit in PortConfig_Base. The text ports share their separators and
 * line termination through PortConfig_AsciiBase, and the Modbus ports share their polling settings
 * through PortConfig_ModbusBase. Two interfaces expose the network and serial connection fields,
 * so code can reach the address or serial port without knowing the concrete class.
 */
using CloudExport.Common.Enums;
using System.Collections.Generic;

namespace CloudExport.Common.Models.Configuration
{
    /// <summary>
    /// Implemented by the ASCII TCP, Modbus TCP, AB, GOES and DMH ports.
    /// </summary>
    public interface IEthernetPortSettings
    {
        string IP { get; set; }
        int Port { get; set; }
    }

    /// <summary>
    /// Implemented by the ASCII serial and Modbus RTU ports.
    /// </summary>
    public interface ISerialPortSettings
    {
        string PortName { get; set; }
        int Baudrate { get; set; }
    }

    /// <summary>
    /// Settings of one data port with its channels. In AppConfig.json the PortType of a port chooses its class.
    /// </summary>
    public class PortConfig_Base
    {
        /// <summary>
        /// Must match the object's class; ConfigValidation reports a port whose class differs from
        /// the one mapped for this type.
        /// </summary>
        public DataPortTypes PortType { get; set; }
        public bool IsEnabled { get; set; } = true;
        /// <summary>
        /// When read through PortConfigJsonConverter, the items are of the channel class of
        /// PortType.
        /// </summary>
        public List<ChannelConfig_Base> ChannelList { get; set; } = new List<ChannelConfig_Base>();
        public UnitNamesSources UnitNamesSource { get; set; } = UnitNamesSources.FixedName;
        public string FixedName { get; set; } = string.Empty;
        public UIDSources UIDSource { get; set; } = UIDSources.None;
        public string UID { get; set; } = string.Empty;
        public int ReceiveTimeoutSec { get; set; } = 10;
    }

    /// <summary>
    /// Settings of the Simulator port type, which uses the base channel class.
    /// </summary>
    public class PortConfig_Simulator : PortConfig_Base
    {
        public int NumberOfUnits { get; set; } = 1;
        public int StartDelay { get; set; } = 0;
    }

    public class PortConfig_AsciiBase : PortConfig_Base
    {
        /// <summary>
        /// Turned into separator strings by the methods below; ConfigValidation rejects a port
        /// whose two separators come out equal, e.g. Comma with Comma.
        /// </summary>
        public enum DataSeparators { Semicolon, Comma, Tab, Space }
        public enum DecimalSeparators { Dot, Comma }
        public enum LineTerminations { Timeout, LineEnd }

        public DataSeparators DataSeparator { get; set; } = DataSeparators.Semicolon;
        public DecimalSeparators DecimalSeparator { get; set; } = DecimalSeparators.Dot;
        public LineTerminations LineTermination { get; set; } = LineTerminations.LineEnd;

        public string GetDataSeparator()
        {
            // Semicolon, and any value without a case, gives ";".
            return DataSeparator switch
            {
                DataSeparators.Comma => ",",
                DataSeparators.Tab => "\t",
                DataSeparators.Space => " ",
                _ => ";",
            };
        }

        public string GetDecimalSeparator()
        {
            // Any value other than Comma gives ".".
            return DecimalSeparator == DecimalSeparators.Comma ? "," : ".";
        }
    }

    public class PortConfig_AsciiTCP : PortConfig_AsciiBase, IEthernetPortSettings
    {
        public string IP { get; set; } = "127.0.0.1";
        /// <summary>
        /// The same default port as the GOES and DMH ports.
        /// </summary>
        public int Port { get; set; } = 4001;
    }

    public class PortConfig_AsciiCOM : PortConfig_AsciiBase, ISerialPortSettings
    {
        public string PortName { get; set; } = string.Empty;
        public int Baudrate { get; set; } = 9600;
        public int FieldsCount { get; set; } = 0;
    }

    public class PortConfig_AsciiFile : PortConfig_AsciiBase
    {
        public string Filepath { get; set; } = string.Empty;
        /// <summary>
        /// Format of the time at the start of the file
        /// </summary>
        public string DateTimeFormat { get; set; } = "yyyy-MM-dd HH:mm:ss";
        public int ReadingIntervalMSec { get; set; } = 1000;
    }

    /// <summary>
    /// Polling settings shared by the Modbus TCP and Modbus RTU ports.
    /// </summary>
    public class PortConfig_ModbusBase : PortConfig_Base
    {
        public int MaxRegistersPerRequest { get; set; } = 100;
        public int ReadingIntervalMSec { get; set; } = 1000;
        public bool SwapBytes { get; set; } = false;
        public bool SwapRegisters { get; set; } = false;
        public int ResponseTimeoutMSec { get; set; } = 1000;
    }

    public class PortConfig_ModbusTCP : PortConfig_ModbusBase, IEthernetPortSettings
    {
        public string IP { get; set; } = "127.0.0.1";
        /// <summary>
        /// 502 is the registered Modbus TCP port.
        /// </summary>
        public int Port { get; set; } = 502;
    }

    public class PortConfig_ModbusRTU : PortConfig_ModbusBase, ISerialPortSettings
    {
        public string PortName { get; set; } = string.Empty;
        public int Baudrate { get; set; } = 9600;
    }

    public class PortConfig_AB : PortConfig_Base, IEthernetPortSettings
    {
        public string IP { get; set; } = "127.0.0.1";
        /// <summary>
        /// 44818 is the registered EtherNet/IP port; PlcType uses the libplctag library's enum.
        /// </summary>
        public int Port { get; set; } = 44818;
        public string PlcPath { get; set; } = "1,0";
        public libplctag.PlcType PlcType { get; set; } = libplctag.PlcType.ControlLogix;
        public int ReadingIntervalMSec { get; set; } = 1000;
        public int Repetitions { get; set; } = 1;
        public int ResponseTimeoutMSec { get; set; } = 1000;
    }

    public class PortConfig_OwaCanFd : PortConfig_Base
    {
        public string Interface { get; set; } = "can0";
        public int BitrateKb { get; set; } = 250;
    }

    public class PortConfig_OwaIOs : PortConfig_Base
    {
        /// <summary>
        /// Folder of the workhours files w{n}
        /// </summary>
        public string Folder { get; set; } = string.Empty;
    }

    /// <summary>
    /// GOES receiver over TCP, sending delimited text lines
    /// </summary>
    public class PortConfig_Goes : PortConfig_AsciiBase, IEthernetPortSettings
    {
        public string IP { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 4001;
    }

    /// <summary>
    /// DMH over TCP, sending delimited text lines; ConfigPort is its configuration port
    /// </summary>
    public class PortConfig_Dmh : PortConfig_AsciiBase, IEthernetPortSettings
    {
        public string IP { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 4001;
        /// <summary>
        /// Defaults to the port number after the data port.
        /// </summary>
        public int ConfigPort { get; set; } = 4002;
    }
}
