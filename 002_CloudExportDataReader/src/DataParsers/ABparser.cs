/*
 * Decodes one contiguous byte buffer read from a controller into the values of the port's
 * configured channels. Channels are laid out back to back in ChannelList order, each taking the
 * byte count that ABConnector.GetLength gives for its tag data type. TryParse walks the list with
 * a running offset and stamps every channel with the same UTC time. It then sends each slice
 * either to the numeric decoder or to the text path, which formats the numeric result as a string.
 * Failures are logged per channel and do not stop the channels after them.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Models.Configuration;
using CloudExport.DataReader.Connectors;

namespace CloudExport.DataReader.DataParsers
{
    public class ABParser : ParserBase
    {
        /// <summary>
        /// Casts the base class's stored config on every access; a config of another type throws
        /// InvalidCastException inside TryParse's try block, so TryParse logs it and returns false.
        /// </summary>
        private PortConfig_AB PortConfig => (PortConfig_AB)portConfig;

        public ABParser(PortConfig_Base portConfig, string loggerPrefix) 
            : base(portConfig, loggerPrefix)
        {
        }

        /// <summary>
        /// Returns false only when an exception escapes the loop, such as a null or non-AB channel
        /// config; a channel that fails to decode is logged and the method still returns true.
        /// </summary>
        public bool TryParse(Memory<byte> data)
        {
            try
            {
                // One timestamp is taken per buffer, so every channel from the same read carries
                // the same time.
                var time = DateTime.UtcNow;
                var position = 0;
                
                for (int i = 0; i < PortConfig.ChannelList.Count; i++)
                {
                    var cfg = PortConfig.ChannelList[i] as ChannelConfig_AB;
                    // The slot size comes from the tag type, not from DataType, so a String
                    // channel still takes the bytes of its numeric tag type.
                    var channelDataLength = ABConnector.GetLength(cfg.TagDataType);
                    
                    if (cfg.DataType == ChannelDataTypes.String || cfg.DataType == ChannelDataTypes.ComplexTask)
                    {
                        if (ParseChannelDataAsString(data, position, channelDataLength, cfg, out string stringvalue))
                        {
                            ParsedData[i].SetStringValue(time, stringvalue);
                        }
                        else
                        {
                            logger.Error(LoggerPrefix + $"DataParser. Cannot parse tag: {cfg.Tag} as text");
                        }
                    }
                    else
                    {
                        if (ParseChannelValue(data, position, channelDataLength, cfg, out float floatValue))
                        {
                            ParsedData[i].SetFloatValue(time, floatValue);
                        }
                        else
                        {
                            logger.Error(LoggerPrefix + $"DataParser. Cannot parse channel: {cfg.Name}");
                        }
                    }
                    
                    // The offset moves on even after a failed channel, which keeps later channels
                    // aligned. For example, if the first two channels take 4 and 2 bytes, the
                    // third one starts at offset 6.
                    position += channelDataLength;
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LoggerPrefix + "DataParser");
                return false;
            }
        }

        /// <summary>
        /// Decodes one slice by tag type and widens it to float; any exception, including a slice
        /// beyond the buffer end, gives false with floatValue 0.
        /// </summary>
        private bool ParseChannelValue(Memory<byte> data, int position, int length, ChannelConfig_AB config, out float floatValue)
        {
            try
            {
                // Slice throws ArgumentOutOfRangeException when position plus length runs past the
                // buffer, and the catch below turns that into false.
                var bytes = data.Span.Slice(position, length);

                switch (config.TagDataType)
                {
                    case AbTagDataTypes.BOOL:
                        // The byte is read as signed, so 0x01 gives 1 and 0xFF gives -1.
                        floatValue = (sbyte)bytes[0];
                        break;
                    
                    case AbTagDataTypes.BITARRAY_8:
                        floatValue = bytes[0];
                        break;
                    
                    case AbTagDataTypes.INT:
                        // BitConverter reads in the host's byte order, and each call uses only the
                        // first bytes of the slice that its type needs.
                        floatValue = BitConverter.ToInt16(bytes);
                        break;
                    
                    case AbTagDataTypes.UINT:
                        floatValue = BitConverter.ToUInt16(bytes);
                        break;

                    case AbTagDataTypes.DINT:
                        floatValue = BitConverter.ToInt32(bytes);
                        break;
                    
                    case AbTagDataTypes.UDINT:
                        floatValue = BitConverter.ToUInt32(bytes);
                        break;
                    
                    case AbTagDataTypes.LINT:
                        floatValue = BitConverter.ToInt64(bytes);
                        break;
                    
                    case AbTagDataTypes.ULINT:
                        floatValue = BitConverter.ToUInt64(bytes);
                        break;
                    
                    case AbTagDataTypes.REAL:
                        floatValue = BitConverter.ToSingle(bytes);
                        break;
                    
                    case AbTagDataTypes.LREAL:
                        floatValue = (float)BitConverter.ToDouble(bytes);
                        break;
                    
                    default:
                        // Unknown tag types fall into the catch below and report a failed parse.
                        throw new NotSupportedException();
                }

                return true;
            }
            catch
            {
                floatValue = 0;
                return false;
            }
        }

        /// <summary>
        /// Text channels reuse the numeric decoder and format its float with the current culture.
        /// On failure the string is "0", and the caller ignores it because the method returns
        /// false.
        /// </summary>
        private bool ParseChannelDataAsString(Memory<byte> data, int position, int length, ChannelConfig_AB config, out string stringValue)
        {
            var parsed = ParseChannelValue(data, position, length, config, out var floatValue);
            stringValue = floatValue.ToString();
            return parsed;
        }

    }
}
