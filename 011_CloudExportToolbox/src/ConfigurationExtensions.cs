/*
 * Exposes the values of several configuration enums, including the libplctag PlcType, as sequences
 * through static properties, each backed by GetEnumValues. Every property read calls
 * Enum.GetValues again and returns a fresh sequence, so nothing is cached or shared between reads.
 * GetEnumAsStringValues gives the member names instead of the values.
 */
using CloudExport.Common.Models.Configuration;
using CloudExport.Common.Enums;
using libplctag;

namespace CloudExport.Toolbox
{
    public static class ConfigurationExtensions
    {
        public static IEnumerable<JobStartModes> StartModesEnumerable { get { return GetEnumValues<JobStartModes>(); } }
        public static IEnumerable<JobTypes> JobTypesEnumerable { get { return GetEnumValues<JobTypes>(); } }
        public static IEnumerable<UnitNamesSources> UnitNamesSourcesEnumerable { get { return GetEnumValues<UnitNamesSources>(); } }
        public static IEnumerable<UIDSources> UIDSourcesEnumerable { get { return GetEnumValues<UIDSources>(); } }
        public static IEnumerable<DataPortTypes> PortTypesEnumerable { get { return GetEnumValues<DataPortTypes>(); } }
        public static IEnumerable<PortConfig_AsciiBase.DataSeparators> DataSeparatorsEnumerable { get { return GetEnumValues<PortConfig_AsciiBase.DataSeparators>(); } }
        public static IEnumerable<PortConfig_AsciiBase.DecimalSeparators> DecimalSeparatorsEnumerable { get { return GetEnumValues<PortConfig_AsciiBase.DecimalSeparators>(); } }
        public static IEnumerable<PortConfig_AsciiBase.LineTerminations> LineTerminationsEnumerable { get { return GetEnumValues<PortConfig_AsciiBase.LineTerminations>(); } }
        public static IEnumerable<ChannelDataTypes> ChannelDataTypesEnumerable { get { return GetEnumValues<ChannelDataTypes>(); } }
        public static IEnumerable<GPSDataSources> GPSDataSourcesEnumerable { get { return GetEnumValues<GPSDataSources>(); } }
        public static IEnumerable<GPSProtocols> GPSProtocolsEnumerable { get { return GetEnumValues<GPSProtocols>(); } }
        public static IEnumerable<ModbusFunctions> ModbusFunctionsEnumerable { get { return GetEnumValues<ModbusFunctions>(); } }
        public static IEnumerable<ModbusDataTypes> ModbusDataTypesEnumerable { get { return GetEnumValues<ModbusDataTypes>(); } }
        public static IEnumerable<PlcType> AbPlcTypesEnumerable { get { return GetEnumValues<PlcType>(); } }
        public static IEnumerable<AbTagDataTypes> AbPlcDataTypesEnumerable { get { return GetEnumValues<AbTagDataTypes>(); } }
        public static IEnumerable<OwaIOsDataTypes> OwaIOsDataTypesEnumerable { get { return GetEnumValues<OwaIOsDataTypes>(); } }
        public static IEnumerable<GoesDataTypes> GoesDataTypesEnumerable { get { return GetEnumValues<GoesDataTypes>(); } }
        /// <summary>
        /// T is not constrained to Enum, so a non-enum type makes Enum.GetValues throw
        /// ArgumentException at the call. Values come back sorted by their underlying value treated
        /// as unsigned, not in declaration order, so negative values come last, and members sharing
        /// a value each appear.
        /// </summary>
        public static IEnumerable<T> GetEnumValues<T>()
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }

        /// <summary>
        /// Names come in the same order in which GetEnumValues returns values, so the two sequences
        /// can be paired by position; Cast only rewraps the string array.
        /// </summary>
        public static IEnumerable<string> GetEnumAsStringValues<T>()
        {
            return Enum.GetNames(typeof(T)).Cast<string>();
        }
    }
}
