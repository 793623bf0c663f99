/*
 * Settings of one channel, with one class for each kind of port: PortConfigTypes picks the class
 * from the port type, and PortConfigJsonConverter reads each channel of a port into that class.
 */
using CloudExport.Common.Enums;

namespace CloudExport.Common.Models.Configuration
{
    /// <summary>
    /// Used as it is for port types that have no channel class of their own, such as Simulator.
    /// </summary>
    public class ChannelConfig_Base
    {
        public ChannelDataTypes DataType { get; set; } = ChannelDataTypes.Value;
        /// <summary>
        /// ConfigValidation reports any id used twice within one port, but counts only Value and
        /// Status channels.
        /// </summary>
        public string ChannelUId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public bool ExportToCloud { get; set; } = true;
        public bool RSP { get; set; } = false;
        public float Factor { get; set; } = 1;
        public string FixedUnitName { get; set; } = string.Empty;
        public string FixedUnitUID { get; set; } = string.Empty;
        public string Prefix { get; set; } = string.Empty;
    }

    /// <summary>
    /// Channel class of the Ethernet, serial and file ASCII ports and of the GOES and DMH ports.
    /// </summary>
    public class ChannelConfig_Ascii : ChannelConfig_Base
    {
        /// <summary>
        /// Cell of the line; -1 = the cell after the previous channel's
        /// </summary>
        public int Position { get; set; } = -1;
    }

    /// <summary>
    /// Channel class of the Modbus TCP and Modbus RTU ports.
    /// </summary>
    public class ChannelConfig_Modbus : ChannelConfig_Base
    {
        public int ModbusID { get; set; } = 1;
        public ModbusFunctions Function { get; set; } = ModbusFunctions.Registers;
        public int Register { get; set; } = 0;
        public ModbusDataTypes ModbusDataType { get; set; } = ModbusDataTypes.UInt16;
        public int TextLength { get; set; } = 0;
    }

    /// <summary>
    /// Channel class of AB ports.
    /// </summary>
    public class ChannelConfig_AB : ChannelConfig_Base
    {
        public string Tag { get; set; } = string.Empty;
        public AbTagDataTypes TagDataType { get; set; } = AbTagDataTypes.REAL;
    }

    /// <summary>
    /// Channel class of OWA CAN FD ports.
    /// </summary>
    public class ChannelConfig_Can : ChannelConfig_Base
    {
        public int PGN { get; set; } = 0;
        /// <summary>
        /// First byte, counted from 1
        /// </summary>
        public int StartByte { get; set; } = 1;
        public int Length { get; set; } = 1;
    }

    /// <summary>
    /// Channel class of OWA IO ports.
    /// </summary>
    public class ChannelConfig_OwaIO : ChannelConfig_Base
    {
        public OwaIOsDataTypes InputType { get; set; } = OwaIOsDataTypes.Analog;
        /// <summary>
        /// Input 0..9
        /// </summary>
        public int InputNumber { get; set; } = 0;
    }
}
