using CloudExport.Common.Enums;
using CloudExport.Common.Models.Configuration;
using NLog;
using System.Globalization;

namespace CloudExport.DataReader.DataParsers
{
    /// <summary>
    /// Parsed values of a port: one ParsedValue per channel of the port's ChannelList, in its order
    /// </summary>
    public class ParserBase
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected PortConfig_Base portConfig;
        protected string LoggerPrefix { get; }

        public ParsedValue[] ParsedData { get; }

        public ParserBase(PortConfig_Base portConfig, string loggerPrefix)
        {
            this.portConfig = portConfig;
            LoggerPrefix = loggerPrefix;
            ParsedData = portConfig.ChannelList.Select(c => new ParsedValue(c)).ToArray();
        }

        /// <summary>
        /// Values of the Value and Status channels, in the order of the units' channels
        /// </summary>
        public ParsedValue[] GetFloatValues()
        {
            return ParsedData.Where(p => p.ChannelConfig.DataType == ChannelDataTypes.Value || p.ChannelConfig.DataType == ChannelDataTypes.Status).ToArray();
        }

        protected bool StringToFloat(string cell, string decimalSeparator, out float value)
        {
            var text = cell.Trim();
            if (decimalSeparator != ".")
                text = text.Replace(decimalSeparator, ".");
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>
    /// The last value parsed for a channel. A new float or text is taken once by GetFloatValue/GetStringValue.
    /// </summary>
    public class ParsedValue
    {
        private readonly object valueLock = new();
        private DateTime time;
        private float floatValue;
        private bool newFloat;
        private string stringValue = string.Empty;
        private bool newString;

        public ChannelConfig_Base ChannelConfig { get; }

        public ParsedValue(ChannelConfig_Base channelConfig)
        {
            ChannelConfig = channelConfig;
        }

        public void SetFloatValue(DateTime timeUtc, float value)
        {
            lock (valueLock) { time = timeUtc; floatValue = value; newFloat = true; }
        }

        public void SetStringValue(DateTime timeUtc, string value)
        {
            lock (valueLock) { time = timeUtc; stringValue = value; newString = true; }
        }

        /// <returns>true with the new value, false if none came since the last call</returns>
        public bool GetFloatValue(out DateTime timeUtc, out float value)
        {
            lock (valueLock)
            {
                timeUtc = time;
                value = floatValue;
                var isNew = newFloat;
                newFloat = false;
                return isNew;
            }
        }

        /// <returns>true with the new text, false if none came since the last call</returns>
        public bool GetStringValue(out string value)
        {
            lock (valueLock)
            {
                value = stringValue;
                var isNew = newString;
                newString = false;
                return isNew;
            }
        }

        /// <summary>
        /// Like GetStringValue, but leaves the text new
        /// </summary>
        public bool CheckStringValue(out string value)
        {
            lock (valueLock)
            {
                value = stringValue;
                return newString;
            }
        }

        public void ResetStringValue(string value)
        {
            lock (valueLock) { stringValue = value; }
        }

        /// <summary>
        /// Sets the value as if it had been received (software counters)
        /// </summary>
        public void ResetValue(DateTime timeUtc, float value)
        {
            SetFloatValue(timeUtc, value);
        }
    }
}
