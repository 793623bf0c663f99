/*
 * Decodes one vehicle bus message into the values of those configured channels whose PGN matches
 * the message's PGN. The PGN is read big-endian from bytes 1 and 2. Each channel's bytes come from
 * a payload that starts at byte 5, at the channel's 1-based StartByte and Length. Numeric channels
 * join those bytes little-endian into an unsigned integer, and text channels decode them as ASCII.
 * Every matching channel gets the same UTC timestamp, and channels that fail are logged and
 * skipped.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Models.Configuration;

namespace CloudExport.DataReader.DataParsers
{
    public class CanJ1939Parser : ParserBase
    {
        // Constants for EFF format. 29 bits, max mask is 0x1FFFFFFF, and flag is 0x80000000
        private const uint CAN_EFF_MASK = 0x1FFFFFFFU;  //  Extended (LONG) frame format  536870911
        private const uint CAN_EFF_FLAG = 0x80000000U;  // bit 31 is 1 for EFF   2147483648
        
        private PortConfig_OwaCanFd PortConfig => (PortConfig_OwaCanFd)portConfig;

        public CanJ1939Parser(PortConfig_OwaCanFd portConfig, string loggerPrefix) 
            : base(portConfig, loggerPrefix)
        {
        }

        public bool TryParse(byte[] data)
        {
            try
            {
                // Packets shorter than 13 bytes are rejected with false and no log entry.
                if (data.Length < 13)
                    return false;

                var time = DateTime.UtcNow;

                // The PGN is the big-endian pair at bytes 1 and 2: bytes 0xF0 and 0x04 give 61444.
                int index = 1;

                // Parsing PGN
                int pgn = data[index] << 8 | data[index + 1];


                for (int i = 0; i < PortConfig.ChannelList.Count; i++)
                {
                    ChannelConfig_Can cfg = PortConfig.ChannelList[i] as ChannelConfig_Can;
                    // Channels with a different PGN are not touched, so one message updates only
                    // its own channels.
                    if (pgn == cfg.PGN)
                    {
                        if (cfg.DataType == ChannelDataTypes.String || cfg.DataType == ChannelDataTypes.ComplexTask)
                        {
                            if (ParseChannelDataAsString(data, cfg, out string stringvalue))
                            {
                                ParsedData[i].SetStringValue(time, stringvalue);
                            }
                            else
                            {
                                logger.Error($"{LoggerPrefix}DataParser. Cannot parse register: {cfg.PGN} as text");
                            }
                        }
                        else
                        {
                            if (ParseChannelValue(data, cfg, out float floatValue))
                            {
                                ParsedData[i].SetFloatValue(time, floatValue);
                            }
                            else
                            {
                                logger.Error(LoggerPrefix + $"DataParser. Cannot parse channel: {cfg.Name}");
                            }
                        }
                    }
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
        /// Joins the channel's bytes into an unsigned integer and stores it as a float. A range
        /// past the end of the packet makes Array.Copy throw, which gives false with 0.
        /// </summary>
        private bool ParseChannelValue(byte[] data, ChannelConfig_Can config, out float floatValue)
        {
            try
            {
                int index = 5;
                byte[] go = new byte[config.Length];
                // StartByte is 1-based from payload offset 5, so StartByte 1 copies starting at
                // data[5].
                Array.Copy(data, index + (config.StartByte - 1), go, 0, config.Length); 
                ulong num = 0UL;
                for (int index2 = 0; index2 < config.Length; ++index2)
                {
                    // The first byte is the least significant: bytes [0x34, 0x12] give 0x1234,
                    // which is 4660.
                    num |= (ulong)go[index2] << (8 * index2); 
                }
                floatValue = num;
                return true;

            }
            catch
            {
                floatValue = 0;
                return false;
            }
        }

        private bool ParseChannelDataAsString(byte[] data, ChannelConfig_Can config, out string stringValue)
        {
            try
            {
                int index = 5;
                byte[] go = new byte[config.Length];
                Array.Copy(data, index + (config.StartByte - 1), go, 0, config.Length);
                // Each copied byte becomes one ASCII character, and bytes above 0x7F decode as
                // '?'.
                stringValue = System.Text.Encoding.ASCII.GetString(go);
                return true;
            }
            catch
            {
                // On a failed copy the text is empty and the caller logs the channel's PGN.
                stringValue = "";
                return false;
            }
        }
    }
}
