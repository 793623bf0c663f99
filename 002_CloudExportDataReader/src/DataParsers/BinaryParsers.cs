/*
 * Two parsers turn a connector's raw byte block into per-channel values stored in ParsedData,
 * which ParserBase builds with one entry per channel in ChannelList order. ModbusParser walks the
 * block from the start, taking twice each channel's register count in bytes and decoding it by its
 * Modbus data type. OwaIOsParser reads a fixed 8-byte slot per channel. On any exception both log
 * it and return false, so the ports raise DataReceivedAndParsed only on success; channels decoded
 * before the failure keep their new values.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Models.Configuration;
using CloudExport.DataReader.Connectors;
using System.Buffers.Binary;
using System.Text;

namespace CloudExport.DataReader.DataParsers
{
    /// <summary>
    /// Reads the Modbus channels from the connector's bytes: each channel's registers in turn, high byte first
    /// </summary>
    public class ModbusParser : ParserBase
    {
        public ModbusParser(PortConfig_Base portConfig, string loggerPrefix) : base(portConfig, loggerPrefix)
        {
        }

        /// <summary>
        /// The channels' bytes must lie back to back in ChannelList order; position only moves
        /// forward, so a wrong register count for one channel shifts every channel after it. A
        /// block that is too short makes Slice throw, which ends up as false.
        /// </summary>
        public bool TryParse(Memory<byte> data)
        {
            try
            {
                // Every channel of one block gets the same timestamp.
                var time = DateTime.UtcNow;
                int position = 0;
                for (int i = 0; i < portConfig.ChannelList.Count; i++)
                {
                    var cfg = (ChannelConfig_Modbus)portConfig.ChannelList[i];
                    var length = ModbusConnectorBase.GetNumberOfRegisters(cfg) * 2;
                    // Position advances before decoding, so string channels also move it.
                    var bytes = data.Span.Slice(position, length);
                    position += length;

                    if (cfg.ModbusDataType == ModbusDataTypes.String)
                    {
                        // Trailing NULs and spaces are cut, so the bytes "AB\0\0" give "AB".
                        ParsedData[i].SetStringValue(time, Encoding.ASCII.GetString(bytes).TrimEnd('\0', ' '));
                        continue;
                    }

                    // Each reader uses only the leading bytes of the slice and throws if the slice
                    // is shorter than its type. For Bit, any nonzero register gives 1. Every
                    // result is stored as float, so large 32- and 64-bit integers and doubles lose
                    // precision.
                    float value = cfg.ModbusDataType switch
                    {
                        ModbusDataTypes.Bit => BinaryPrimitives.ReadUInt16BigEndian(bytes) != 0 ? 1 : 0,
                        ModbusDataTypes.UInt16 => BinaryPrimitives.ReadUInt16BigEndian(bytes),
                        ModbusDataTypes.Int16 => BinaryPrimitives.ReadInt16BigEndian(bytes),
                        ModbusDataTypes.UInt32 => BinaryPrimitives.ReadUInt32BigEndian(bytes),
                        ModbusDataTypes.Int32 => BinaryPrimitives.ReadInt32BigEndian(bytes),
                        ModbusDataTypes.UInt64 => BinaryPrimitives.ReadUInt64BigEndian(bytes),
                        ModbusDataTypes.Int64 => BinaryPrimitives.ReadInt64BigEndian(bytes),
                        ModbusDataTypes.Float => BinaryPrimitives.ReadSingleBigEndian(bytes),
                        ModbusDataTypes.Double => (float)BinaryPrimitives.ReadDoubleBigEndian(bytes),
                        ModbusDataTypes.BCD => ReadBcd(bytes),
                        _ => throw new NotSupportedException(cfg.ModbusDataType.ToString()),
                    };
                    ParsedData[i].SetFloatValue(time, value);
                }
                // Reached only when every channel decoded.
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LoggerPrefix + "DataParser");
                return false;
            }
        }

        /// <summary>
        /// Four decimal digits a register, most significant first
        /// </summary>
        private static float ReadBcd(ReadOnlySpan<byte> bytes)
        {
            // Each byte holds two decimal digits, high nibble first. For the bytes 0x12 0x34:
            // 0*100+1*10+2 = 12, then 12*100+3*10+4 = 1234.
            double value = 0;
            foreach (var b in bytes)
                value = value * 100 + (b >> 4) * 10 + (b & 0x0F);
            return (float)value;
        }
    }

    /// <summary>
    /// Reads the OWA input channels: one little-endian Int64 per channel
    /// </summary>
    public class OwaIOsParser : ParserBase
    {
        public OwaIOsParser(PortConfig_Base portConfig, string loggerPrefix) : base(portConfig, loggerPrefix)
        {
        }

        /// <summary>
        /// Channel i always reads bytes i*8 to i*8+7, whatever the channel's type.
        /// </summary>
        public bool TryParse(Memory<byte> data)
        {
            try
            {
                var time = DateTime.UtcNow;
                for (int i = 0; i < portConfig.ChannelList.Count; i++)
                {
                    // For a WorkhoursRelative channel the next line divides by 3600, so 5400
                    // becomes 1.5 hours; other channels keep the raw count.
                    long value = BinaryPrimitives.ReadInt64LittleEndian(data.Span.Slice(i * 8, 8));
                    // work hours come as seconds
                    ParsedData[i].SetFloatValue(time, portConfig.ChannelList[i] is ChannelConfig_OwaIO { InputType: OwaIOsDataTypes.WorkhoursRelative } ? value / 3600f : value);
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LoggerPrefix + "DataParser");
                return false;
            }
        }
    }
}
