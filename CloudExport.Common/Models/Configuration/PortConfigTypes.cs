/*
 * Maps each data port type to its settings class and its channel class, and uses both maps to read
 * ports from JSON. The converter looks at a port's PortType first, builds that class, fills it,
 * and then reads the port's channels as that type's channel class. AppConfig.GetDataPort and
 * ConfigValidation use the same map, so a port type is created, read and validated with its own
 * fields only if it has an entry here.
 */
using CloudExport.Common.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace CloudExport.Common.Models.Configuration
{
    /// <summary>
    /// The port and channel settings classes of each port type
    /// </summary>
    public static class PortConfigTypes
    {
        public static Type GetPortConfigType(DataPortTypes portType)
        {
            // Any type without a case gets PortConfig_Base, so only the common settings are kept.
            return portType switch
            {
                DataPortTypes.Simulator => typeof(PortConfig_Simulator),
                DataPortTypes.Ethernet_ASCII => typeof(PortConfig_AsciiTCP),
                DataPortTypes.Serial_ASCII => typeof(PortConfig_AsciiCOM),
                DataPortTypes.File_ASCII => typeof(PortConfig_AsciiFile),
                DataPortTypes.Ethernet_Modbus => typeof(PortConfig_ModbusTCP),
                DataPortTypes.Serial_Modbus => typeof(PortConfig_ModbusRTU),
                DataPortTypes.AB => typeof(PortConfig_AB),
                DataPortTypes.OWA_Can_Fd => typeof(PortConfig_OwaCanFd),
                DataPortTypes.OWA_IOs => typeof(PortConfig_OwaIOs),
                DataPortTypes.GOES => typeof(PortConfig_Goes),
                DataPortTypes.DMH => typeof(PortConfig_Dmh),
                _ => typeof(PortConfig_Base),
            };
        }

        public static Type GetChannelConfigType(DataPortTypes portType)
        {
            return portType switch
            {
                DataPortTypes.Ethernet_ASCII or DataPortTypes.Serial_ASCII or DataPortTypes.File_ASCII or DataPortTypes.GOES or DataPortTypes.DMH => typeof(ChannelConfig_Ascii),
                DataPortTypes.Ethernet_Modbus or DataPortTypes.Serial_Modbus => typeof(ChannelConfig_Modbus),
                DataPortTypes.AB => typeof(ChannelConfig_AB),
                DataPortTypes.OWA_Can_Fd => typeof(ChannelConfig_Can),
                DataPortTypes.OWA_IOs => typeof(ChannelConfig_OwaIO),
                _ => typeof(ChannelConfig_Base),
            };
        }
    }

    /// <summary>
    /// Reads a port of AppConfig.json into the class of its PortType, and its channels into that type's channel class
    /// </summary>
    public class PortConfigJsonConverter : JsonConverter
    {
        /// <summary>
        /// Writing is left to the serializer's default handling, which writes each port with the
        /// fields of its actual class.
        /// </summary>
        public override bool CanWrite => false;

        /// <summary>
        /// Matches only the declared type PortConfig_Base, such as the items of DataPorts, and not
        /// the subclasses themselves.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(PortConfig_Base);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            var jo = JObject.Load(reader);
            // A port without a PortType is read as the enum's default value.
            var portType = jo[nameof(PortConfig_Base.PortType)]?.ToObject<DataPortTypes>(serializer) ?? default;
            var port = (PortConfig_Base)Activator.CreateInstance(PortConfigTypes.GetPortConfigType(portType));

            var channels = jo[nameof(PortConfig_Base.ChannelList)] as JArray;
            // Removed before Populate so that only the port's own fields are filled there; the
            // channels are read separately below.
            jo.Remove(nameof(PortConfig_Base.ChannelList));
            using (var portReader = jo.CreateReader())
                serializer.Populate(portReader, port);

            var channelType = PortConfigTypes.GetChannelConfigType(portType);
            // E.g. a Serial_Modbus port's channels become ChannelConfig_Modbus and keep Register
            // and ModbusDataType; when there is no ChannelList array, the port keeps its empty
            // default list.
            if (channels != null)
                port.ChannelList = channels.Select(c => (ChannelConfig_Base)c.ToObject(channelType, serializer)).ToList();
            return port;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
