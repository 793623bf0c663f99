// Enums of the CloudExport configuration, device data and messages.
// Where the parts spell one value two ways, both names are given the same value.
namespace CloudExport.Common.Enums
{
    public enum DataPortTypes
    {
        /// <summary>
        /// Members without an explicit value number upward from 0 in order, so inserting one shifts
        /// the values of all the members after it.
        /// </summary>
        Simulator,
        Ethernet_ASCII,
        Serial_ASCII,
        File_ASCII,
        Ethernet_Modbus,
        Serial_Modbus,
        AB,
        OWA_Can_Fd,
        OWA_IOs,
        GOES,
        DMH,

        /// <summary>
        /// Aliases share the value of the member they name, so parsing either name gives the same
        /// value, while turning that value back into text gives only one of the names.
        /// </summary>
        TcpClient = Ethernet_ASCII,
        COM = Serial_ASCII,
        AsciiFile = File_ASCII,
        /// <summary>
        /// Ascii_GpioData and AsciiFile both equal File_ASCII, so the two cannot be told apart once
        /// parsed.
        /// </summary>
        Ascii_GpioData = File_ASCII,
        OWAIOs = OWA_IOs,
    }

    public enum ChannelDataTypes
    {
        Value,
        Status,
        UnitName,
        UnitUID,
        String,
        ComplexTask,
        Virtual,

        VirtualChannel = Virtual,
        /// <summary>
        /// Number equals Virtual and Tag equals Value, so a channel parsed as Tag cannot be told
        /// apart from Value.
        /// </summary>
        Number = Virtual,
        Tag = Value,
    }

    public enum UnitNamesSources
    {
        AutoDetect,
        FixedName,
        FixedNameWithChannels,
        OnlyChannels,
    }

    public enum UIDSources
    {
        None,
        FromConfig,
        FromChannelList,
        AutoDetect,
        MacAddressFromIP,
    }

    public enum AbTagDataTypes
    {
        BOOL,
        BITARRAY_8,
        INT,
        UINT,
        DINT,
        UDINT,
        LINT,
        ULINT,
        REAL,
        LREAL,

        Bool = BOOL,
        /// <summary>
        /// The short names map one-to-one onto the tag type names, e.g. Int32 = DINT = 4.
        /// </summary>
        SInt8 = BITARRAY_8,
        Int16 = INT,
        UInt16 = UINT,
        Int32 = DINT,
        UInt32 = UDINT,
        Int64 = LINT,
        UInt64 = ULINT,
        Float32 = REAL,
        Float64 = LREAL,
    }

    public enum ModbusDataTypes
    {
        Bit,
        UInt16,
        Int16,
        UInt32,
        Int32,
        UInt64,
        Int64,
        Float,
        Double,
        String,
        BCD,
    }

    public enum ModbusFunctions
    {
        Coil,
        DiscetteInput,
        InputRegister,
        Registers,
    }

    public enum OwaIOsDataTypes
    {
        Analog,
        Discrete,
        CounterLow,
        CounterHigh,
        WorkhoursRelative,

        /// <summary>
        /// WorkHours is WorkhoursRelative under another name, value 4.
        /// </summary>
        WorkHours = WorkhoursRelative,
    }

    public enum GoesDataTypes
    {
        Value,
        String,
    }

    public enum GPSDataSources
    {
        Emulator,
        Port,
        OWA,
    }

    public enum GPSProtocols
    {
        NMEA0183,
    }

    public enum JobStartModes
    {
        Auto,
        Manual,
    }

    /// <summary>
    /// Same members and values as CloudExport.DBLayer.Entities.Job.JobTypes
    /// </summary>
    public enum JobTypes
    {
        Job,
        JobImported,
        JobSimulation,
        Unit,
        Location,
        MPC,
        Job2,
        Unit2,
        Location2,
        MPCUnits,
    }

    public enum MessageTypes
    {
        DiscoverRequest,
        DiscoverResponse,

        /// <summary>
        /// Discover is an alias of DiscoverRequest, value 0.
        /// </summary>
        Discover = DiscoverRequest,
    }

    public enum DbTypes
    {
        /// <summary>
        /// Configs.ReadHardwareConfig parses DbType into this enum ignoring case, and gives only
        /// SQLite a default connection string.
        /// </summary>
        SQLite,
        MySQL,
    }
}
