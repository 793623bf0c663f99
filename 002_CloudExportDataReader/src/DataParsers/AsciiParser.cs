/*
 * Splits one delimited text line into cells and assigns them to the port's configured channels,
 * either as raw text or as floats. The separator and decimal separator come from the port config.
 * COM ports must also deliver exactly the configured number of fields. A cursor walks the cells in
 * channel order: a channel with an explicit Position moves the cursor there, and channels without
 * one take the next cell. All channels share one UTC timestamp.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Models.Configuration;

namespace CloudExport.DataReader.DataParsers
{
    public class AsciiParser : ParserBase
    {
        private PortConfig_AsciiBase PortConfig => (PortConfig_AsciiBase)portConfig;

        public AsciiParser(PortConfig_Base portConfig, string loggerPrefix) 
            : base(portConfig, loggerPrefix)
        {
        }

        public bool TryParse(string packet)
        {
            try
            {
                var dataSeparator = PortConfig.GetDataSeparator();
                var cells = packet.Split(new string[] { dataSeparator }, StringSplitOptions.None);

                if (cells.Length > 1 && !packet.Contains(dataSeparator))
                {
                    logger.Error(LoggerPrefix + "DataParser. DataSeparator not found");
                    return false;
                }

                if (cells.Length == 0)
                {
                    logger.Error(LoggerPrefix + "DataParser. Number of entries == 0");
                    return false;
                }

                // A line that ends with the separator gives an empty last cell, which is dropped:
                // "1;2;" splits into ["1","2",""] and is trimmed to two cells.
                if (string.IsNullOrEmpty(cells[cells.Length - 1]))
                    Array.Resize(ref cells, cells.Length - 1);

                // Only COM ports check the field count, and the check runs after the trailing
                // empty cell has been removed.
                if (PortConfig.PortType == DataPortTypes.COM)
                {
                    var fieldsCount = ((PortConfig_AsciiCOM)PortConfig).FieldsCount;
                    if (cells.Length != fieldsCount)
                    {
                        logger.Error($"{LoggerPrefix}DataParser. Fields count not match. Defined: {fieldsCount}, received: {cells.Length}");
                        return false;
                    }
                }

                var decimalSeparator = PortConfig.GetDecimalSeparator();

                var time = DateTime.UtcNow;
                int position = 0;

                for (int i = 0; i < PortConfig.ChannelList.Count; i++)
                {
                    var cfg = PortConfig.ChannelList[i] as ChannelConfig_Ascii;

                    // Position -1 means the channel follows the cursor. For example, with channels
                    // A(-1), B(5) and C(-1), they read cells 0, 5 and 6.
                    if (cfg.Position != -1)
                        position = cfg.Position;

                    // An index past the last cell throws, and the catch returns false. Channels
                    // handled before it keep the values already set.
                    var cellValue = cells[position];

                    if (cfg.DataType == ChannelDataTypes.String || cfg.DataType == ChannelDataTypes.ComplexTask)
                    {
                        ParsedData[i].SetStringValue(time, cellValue);
                    }
                    else if (StringToFloat(cellValue, decimalSeparator, out var floatValue))
                    {
                        ParsedData[i].SetFloatValue(time, floatValue);
                    }
                    else
                    {
                        // A cell that cannot be read as a number is logged and skipped, and the
                        // loop goes on with the next channel.
                        logger.Error($"{LoggerPrefix}DataParser. Cannot parse cell to float: {cellValue}  cells count: {cells.Count()}, i: {i} ParsedData count: {ParsedData.Count()} ");
                    }

                    // Virtual channels read the current cell but leave the cursor, so the next
                    // channel reads the same cell.
                    if (cfg.DataType != ChannelDataTypes.Virtual)
                        position++;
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
