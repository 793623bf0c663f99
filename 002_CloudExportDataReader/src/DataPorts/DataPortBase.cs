/*
 * Turns raw parsed records from a device connection into a list of named, identified units whose
 * channels hold timestamped float values. The static factory New picks a port subclass and
 * connector from the port type, and the constructor builds the initial unit list from the channel
 * configuration. Each time a subclass raises DataReceivedAndParsed, the record's name and UID
 * fields are validated, then UpdateUnitList assigns names and UIDs to units and returns which unit
 * was named, and UpdateChannelData copies the parser's float values into that unit or into all
 * units. A watchdog task started on connection restarts the connector when no record arrives
 * within the configured receive timeout.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Models.Configuration;
using CloudExport.DataReader.Connectors;
using CloudExport.DataReader.DataParsers;
using CloudExport.DataReader.Models;
using NLog;
using mivira;
using System.Diagnostics;
using System.Text;

namespace CloudExport.DataReader.DataPorts
{
    /// <summary>
    /// Subclasses supply the parser and raise DataReceivedAndParsed; the base class owns the unit
    /// list, the naming rules and the receive watchdog.
    /// </summary>
    public abstract class DataPortBase
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public delegate void DataReceivedAndParsedEvent(object sender);

        /// <summary>
        /// Raised by a subclass after its parser has filled ParsedData; the base constructor
        /// subscribes to it, so every raise runs the validate, update units, update channels
        /// sequence.
        /// </summary>
        public abstract event DataReceivedAndParsedEvent DataReceivedAndParsed;
        /// <summary>
        /// Its ParsedData is indexed in step with PortConfig.ChannelList, so entry i is the parsed
        /// value for channel config i.
        /// </summary>
        public abstract ParserBase DataParser { get; set; }

        /// <summary>
        /// Picks the port subclass and connector from PortType; only the simulator receives
        /// licenseId, and the remaining subclasses get an empty string for it.
        /// </summary>
        public static DataPortBase New(string portID, PortConfig_Base portConfig, string cloudLicenseId, MiviRa mivira, string licenseId = "")
        {
            switch (portConfig.PortType)
            {
                case DataPortTypes.Simulator:
                    return new Sim(portID, portConfig, new DataSimulator(portID, portConfig), cloudLicenseId, licenseId);

                case DataPortTypes.Ethernet_ASCII:
                    return new Ascii(portID, portConfig, new TcpConnector(portConfig), cloudLicenseId);

                case DataPortTypes.Serial_ASCII:
                    return new Ascii(portID, portConfig, new SerialPortConnector(portConfig), cloudLicenseId);

                case DataPortTypes.File_ASCII:
                    return new Ascii(portID, portConfig, new FileConnector(portConfig), cloudLicenseId);

                // The Modbus and AB connectors need the derived config type, so these casts throw
                // InvalidCastException if the config object is of another type.
                case DataPortTypes.Ethernet_Modbus:
                    return new Modbus(portID, portConfig, new ModbusTCPConnector((PortConfig_ModbusBase)portConfig), cloudLicenseId);

                case DataPortTypes.Serial_Modbus:
                    return new Modbus(portID, portConfig, new ModbusRTUConnector((PortConfig_ModbusBase)portConfig), cloudLicenseId);

                case DataPortTypes.AB:
                    return new AB(portID, portConfig, new ABConnector((PortConfig_AB)portConfig), cloudLicenseId, "");

                case DataPortTypes.OWA_Can_Fd:
                    return new OwaCanFd(portID, portConfig, new OwaCanFdConnector(portConfig, mivira), cloudLicenseId, "");

                case DataPortTypes.OWA_IOs:
                    return new OwaIOs(portID, portConfig, new OwaIOsConnector(portConfig, mivira), cloudLicenseId, "");

                case DataPortTypes.GOES:
                    return new Goes(portID, portConfig, new TcpConnector(portConfig), cloudLicenseId, "");

                case DataPortTypes.DMH:
                    return new Dmh(portID, portConfig, new TcpConnector(portConfig), cloudLicenseId, "");

                // Any port type without a case here cannot be created.
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Example: port "P1" of type Ethernet_ASCII gives the prefix "Port P1 Ethernet_ASCII: ".
        /// </summary>
        public string LoggerPrefix => $"Port {PortId} {PortConfig.PortType}: ";

        public DataConnector DataConnector { get; init; }
        public string ConnectionInfo => DataConnector.ConnectionInfo;
        public PortConfig_Base PortConfig { get; init; }
        public string PortId { get; init; }

        protected string cloudLicenseId;
        protected string licenseId;

        /// <summary>
        /// Incoming unit names or UIDs equal to one of these, after trimming and ignoring case (so
        /// " N/A " matches), are cleared to an empty string in ValidateNames instead of being
        /// rejected.
        /// </summary>
        private static HashSet<string> placeholders = new(StringComparer.OrdinalIgnoreCase)
        {
            "n/a", "na", "none", "null", "undefined", "missing", "-", "?", "unassigned", "not set"
        };

        /// <summary>
        /// True only while DataPort_DataReceivedAndParsed is processing a record.
        /// </summary>
        public bool IsBusy { get; set; }

        /// <summary>
        /// Filled once in the constructor; later records rename and re-identify these entries but
        /// add no new units.
        /// </summary>
        public List<Unit> Units { get; private set; } = [];

        /// <summary>
        /// Counts parsed events for the simulator's staggered start; reset to 0 each time a unit
        /// becomes ready.
        /// </summary>
        private int startDelayTime = 0;

        /// <summary>
        /// Created by ReadDataTimeout; its cancellation is the watchdog's timeout signal.
        /// </summary>
        private CancellationTokenSource readDataTimeoutCts;

        /// <summary>
        /// How many times the channel-list pattern repeats in one stream; raised to
        /// MAX_UNITS_PER_SINGLE_STREAM in AutoDetect mode when exactly one channel is a UnitName,
        /// which makes UpdateUnitList look units up by name.
        /// </summary>
        public int UnitsPerSingleStream { get; set; } = 1;
        private const int MAX_UNITS_PER_SINGLE_STREAM = 100;

        /// <summary>
        /// GenerateUnitList runs before DataConnector is assigned; it reads only PortId, PortConfig
        /// and the license ids, which are all set by then.
        /// </summary>
        public DataPortBase(string portID, PortConfig_Base portConfig, DataConnector dataConnector, string cloudLicenseId, string licenseId = "")
        {
            this.PortId = portID;
            this.PortConfig = portConfig;
            this.cloudLicenseId = cloudLicenseId;
            this.licenseId = licenseId;
            GenerateUnitList();
            this.DataConnector = dataConnector;
            this.DataConnector.Connected += DataPort_Connected;
            this.DataReceivedAndParsed += DataPort_DataReceivedAndParsed;
        }

        /// <summary>
        /// Builds the initial units per naming mode: one unit for the two fixed-name modes, a
        /// pattern-driven split of the channel list for the others, and a fixed set of five demo
        /// channels per unit for the simulator. Exceptions are logged, leaving whatever units were
        /// added so far.
        /// </summary>
        public void GenerateUnitList()
        {
            // Runs before the unit loops because UnitsPerSingleStream decides how often the
            // pattern below repeats.
            if (PortConfig.UnitNamesSource == UnitNamesSources.AutoDetect)
            {
                var countSameDataType = PortConfig.ChannelList.Where(c => c.DataType == ChannelDataTypes.UnitName).ToList().Count;
                if (countSameDataType == 1) UnitsPerSingleStream = MAX_UNITS_PER_SINGLE_STREAM;
            }

            try
            {
                if (PortConfig.PortType != DataPortTypes.Simulator)
                {
                    // In this mode the unit starts with no channels; UpdateUnitList adds them on
                    // the first record.
                    if (PortConfig.UnitNamesSource == UnitNamesSources.FixedNameWithChannels)
                    {
                        Units.Add(new Unit(this, PortId + "U0", GetUnitName("", "", "") ?? "", "", []));
                        var u = Units.Last();
                        if (PortConfig.UIDSource == UIDSources.FromConfig)
                            u.UId = GetUID("", "", "") ?? "";
                    }
                    else if (PortConfig.UnitNamesSource == UnitNamesSources.FixedName)
                    {
                        // The single fixed unit gets every Value and Status channel from the
                        // config, numbered in order.
                        Units.Add(new Unit(this, PortId + "U0", GetUnitName("", "", "") ?? "", "", []));
                        var u = Units.Last();
                        if (PortConfig.UIDSource == UIDSources.FromConfig)
                            u.UId = GetUID("", "", "") ?? "";

                        for (int i = 0; i < PortConfig.ChannelList.Count; i++)
                        {
                            var ch = PortConfig.ChannelList[i];
                            if (ch.DataType == ChannelDataTypes.Value || ch.DataType == ChannelDataTypes.Status)
                            {
                                // The generated id is written back into the shared channel config,
                                // so later units and later calls see it as already set.
                                if (string.IsNullOrEmpty(ch.ChannelUId))
                                    ch.ChannelUId = $"CH{u.Channels.Count + 1}";
                                u.Channels.Add(new Channel(PortConfig, ch));
                            }
                        }
                    }
                    else
                        for (int i = 0; i < UnitsPerSingleStream; i++)
                        {
                            // Walks the whole channel list once per repetition; with 100
                            // repetitions and one UnitName channel, this yields 100 units of
                            // identical layout.
                            for (int idx = 0; idx < PortConfig.ChannelList.Count; idx++)
                            {
                                var ch = PortConfig.ChannelList[idx];

                                // a unit starts with the record, and each unit name after the record's first starts the next unit
                                if (idx == 0 || (ch.DataType == ChannelDataTypes.UnitName && PortConfig.ChannelList.FindIndex(c => c.DataType == ChannelDataTypes.UnitName) < idx))
                                {
                                    // Example: list [UnitName, Value, Value, UnitName, UnitUID,
                                    // Value] gives two units: the first holds CH1 and CH2, the
                                    // second gets a UID and CH1 for the last Value.
                                    Units.Add(new Unit(this, "", "", "", []));
                                }

                                var u = Units.Last();
                                // Only config-derived UIDs are set here; a UID coming from
                                // incoming data replaces it in UpdateUnitList.
                                if (ch.DataType == ChannelDataTypes.UnitUID)
                                {
                                    u.UId = GetUID("", "", "") ?? "";
                                }
                                else if (ch.DataType == ChannelDataTypes.Value || ch.DataType == ChannelDataTypes.Status)
                                {
                                    if (string.IsNullOrEmpty(ch.ChannelUId))
                                        ch.ChannelUId = $"CH{u.Channels.Count + 1}";
                                    u.Channels.Add(new Channel(PortConfig, ch));
                                }
                            }
                        }
                }
                else
                {
                    // Each simulator unit gets channels in the fixed order Hour, Minute, Second,
                    // Rate, Total; UpdateChannelData writes them by these indexes.
                    for (int i = 0; i < ((PortConfig_Simulator)PortConfig).NumberOfUnits; i++)
                    {
                        List<Channel> chList = [];
                        chList.Add(new Channel(PortConfig, new ChannelConfig_Base() { DataType = ChannelDataTypes.Value, ChannelUId = "CH1", Name = "Hour", Unit = "-", ExportToCloud = true }));
                        chList.Add(new Channel(PortConfig, new ChannelConfig_Base() { DataType = ChannelDataTypes.Value, ChannelUId = "CH2", Name = "Minute", Unit = "-", ExportToCloud = true }));
                        chList.Add(new Channel(PortConfig, new ChannelConfig_Base() { DataType = ChannelDataTypes.Value, ChannelUId = "CH3", Name = "Second", Unit = "-", ExportToCloud = true }));
                        chList.Add(new Channel(PortConfig, new ChannelConfig_Base() { DataType = ChannelDataTypes.Value, ChannelUId = "CH4", Name = "Rate", Unit = "bbl/min", ExportToCloud = true }));
                        chList.Add(new Channel(PortConfig, new ChannelConfig_Base() { DataType = ChannelDataTypes.Value, ChannelUId = "CH5", Name = "Total", Unit = "bbl", ExportToCloud = true }));

                        // Example: PortId "P1" and i 0 give id "P1U0" and a name and UID that both
                        // end in "-P1U0", so every simulator unit is unique.
                        Unit u = new(this, $"{PortId}U{i}", $"{GetUnitName("", "", "")}-{PortId}U{i}", $"{GetUID("", "", "")}-{PortId}U{i}", chList);
                        Units.Add(u);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure leaves the list partly built; the port is still constructed.
                logger.Error(ex, "GenerateUnitList error!");
            }
        }

        /// <summary>
        /// Returns the unit already holding this name; otherwise the first unit with an empty name,
        /// or the least recently updated unit seen before that point, so a new name takes over a
        /// free or stale slot.
        /// </summary>
        private int GetIndex(List<Unit> units, string name)
        {
            int olderIdx = 0;
            for (int i = 0; i < units.Count; i++)
            {
                if (units[i].Name == name) return i;
            }

            // Example: names ["A", "", "B"] and name "C": no match in the first loop, index 1 has
            // an empty name, so 1 is returned without looking at "B".
            for (int i = 0; i < units.Count; i++)
            {
                if (string.IsNullOrEmpty(units[i].Name)) return i;
                else if (units[i].LastUpdate < units[olderIdx].LastUpdate)
                {
                    olderIdx = i;
                }
            }

            return olderIdx;
        }

        /// <returns>Index of the unit whose name was received, or -1</returns>
        protected int UpdateUnitList()
        {
            // The returned index is that of the last unit whose name arrived in this record; -1
            // tells UpdateChannelData to spread values over all units.
            int unitNewNameReceived = -1;
            int unitIndex = -1;
            if (PortConfig.PortType != DataPortTypes.Simulator)
            {
                unitIndex = -1;
                try
                {
                    // Fixed modes start at unit 0; the other modes start at -1 so the first
                    // UnitName channel moves the index to unit 0.
                    if (PortConfig.UnitNamesSource == UnitNamesSources.FixedName)
                        unitIndex = 0;

                    if (PortConfig.UnitNamesSource == UnitNamesSources.FixedNameWithChannels)
                    {
                        unitIndex = 0;
                        Units[unitIndex].Name = GetUnitName("", "", "");
                        // Adds the channels only on the first call, because the unit was created
                        // without any.
                        if (Units[unitIndex].Channels.Count == 0)
                            for (int i = 0; i < PortConfig.ChannelList.Count; i++)
                            {
                                var ch = PortConfig.ChannelList[i];
                                if (ch.DataType == ChannelDataTypes.Value || ch.DataType == ChannelDataTypes.Status)
                                {
                                    if (string.IsNullOrEmpty(ch.ChannelUId))
                                        ch.ChannelUId = $"CH{Units[unitIndex].Channels.Count + 1}";
                                    Units[unitIndex].Channels.Add(new Channel(PortConfig, ch));
                                }
                            }
                    }

                    // Only units still lacking a UID are looked up, so the MAC lookup runs once
                    // per unit unless it returned an empty value.
                    if (PortConfig.UIDSource == UIDSources.MacAddressFromIP)
                    {
                        foreach (var unit in Units.Where(u => string.IsNullOrWhiteSpace(u.UId)))
                        {
                            var uid = GetUID("", "", "");
                            unit.UId = uid;
                        }
                    }

                    for (int i = 0; i < PortConfig.ChannelList.Count; i++)
                    {
                        bool unitNameSwitchedFlag = false;
                        var unitUIDSwitchedFlag = false;
                        var ch = PortConfig.ChannelList[i];
                        // In FixedName mode names come from the config, so no channel changes the
                        // current unit.
                        if (PortConfig.UnitNamesSource != UnitNamesSources.FixedName)
                        {
                            if (ch.DataType == ChannelDataTypes.UnitName)
                            {
                                if (DataParser.ParsedData[i].GetStringValue(out var unitName))
                                {
                                    var unitNewName = GetUnitName(ch.FixedUnitName, unitName, ch.Prefix);
                                    // With one unit per pattern, each UnitName channel advances to
                                    // the next unit in list order; with many, the unit is found by
                                    // name via GetIndex.
                                    if (UnitsPerSingleStream == 1) unitIndex++;
                                    else unitIndex = GetIndex(Units, unitNewName);

                                    // A change is flagged only for a unit that was already ready,
                                    // so filling in a new unit's first name is not treated as a
                                    // swap.
                                    if (Units[unitIndex].IsReady)
                                        unitNameSwitchedFlag = Units[unitIndex].Name != unitNewName;

                                    Units[unitIndex].Name = unitNewName;
                                    unitNewNameReceived = unitIndex;
                                }
                            }
                            else if (ch.DataType == ChannelDataTypes.UnitUID)
                            {
                                if (DataParser.ParsedData[i].GetStringValue(out var uid))
                                {
                                    var unitNewUID = GetUID(ch.FixedUnitUID, uid, ch.Prefix);

                                    // A UnitUID channel applies to the unit chosen by the most
                                    // recent UnitName channel, so it must come after one in the
                                    // channel list; with unitIndex still -1 the indexing throws
                                    // and the catch logs it.
                                    Units[unitIndex].Connection = ch.Prefix + uid;

                                    if (Units[unitIndex].IsReady)
                                        unitUIDSwitchedFlag = Units[unitIndex].UId != unitNewUID;

                                    Units[unitIndex].UId = unitNewUID;
                                }
                            }

                            if (ch.DataType == ChannelDataTypes.UnitName || ch.DataType == ChannelDataTypes.UnitUID)
                            {
                                // A ready unit whose name or UID changed keeps its object but
                                // loses its database channel ids (set to -1) and is marked
                                // swapped; a unit missing either value becomes not ready.
                                if (!string.IsNullOrEmpty(Units[unitIndex].Name) && !string.IsNullOrEmpty(Units[unitIndex].UId))
                                {
                                    if (Units[unitIndex].IsReady)
                                    {
                                        if (unitNameSwitchedFlag || unitUIDSwitchedFlag)
                                        {
                                            foreach (var ch0 in Units[unitIndex].Channels)
                                            {
                                                ch0.DbChannelId = -1;
                                            }
                                            Units[unitIndex].IsSwapped = true;
                                        }
                                    }
                                }
                                else Units[unitIndex].IsReady = false;
                            }
                        }
                    }

                    // Readiness is re-evaluated for every unit after the whole record, so a unit
                    // that gets its name and UID from different channels becomes ready once both
                    // are set.
                    for (int i = 0; i < Units.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(Units[i].Name) && !string.IsNullOrEmpty(Units[i].UId))
                        {
                            Units[i].IsReady = true;
                        }
                    }

                    // LastUpdate is what GetIndex uses to pick the oldest slot for a new name.
                    if (unitIndex != -1)
                        Units[unitIndex].LastUpdate = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "UpdateUnitList error!");
                }
            }
            else
            {
                // The simulator brings units online one at a time; nothing happens once all are
                // ready.
                if (Units.Exists(x => !x.IsReady))
                {
                    var simConfig = (PortConfig_Simulator)PortConfig;
                    // Example: StartDelay 3 with two units: events 1 and 2 do nothing, event 3
                    // readies unit 0, and unit 1 becomes ready on event 6.
                    if (simConfig.StartDelay > 0)
                    {
                        if (startDelayTime < simConfig.StartDelay)
                        {
                            startDelayTime++;
                            if (startDelayTime == simConfig.StartDelay)
                            {
                                for (int i = 0; i < Units.Count; i++)
                                {
                                    if (!Units[i].IsReady)
                                    {
                                        Units[i].IsReady = true;
                                        startDelayTime = 0;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without a delay, one more unit becomes ready on each event.
                        for (int i = 0; i < Units.Count; i++)
                        {
                            if (!Units[i].IsReady)
                            {
                                Units[i].IsReady = true;
                                startDelayTime = 0;
                                break;
                            }
                        }
                    }
                }
            }

            return unitNewNameReceived;
        }

        /// <summary>
        /// Starting and stopping go through the connector; subclasses react to its data and raise
        /// DataReceivedAndParsed.
        /// </summary>
        public void Start()
        {
            DataConnector.Start();
        }

        /// <summary>
        /// Used by the watchdog when no data arrived in time.
        /// </summary>
        protected void Restart()
        {
            DataConnector.Restart();
        }

        public void Stop()
        {
            DataConnector?.Stop();
        }

        /// <summary>
        /// Copies the parser's float values to channels by position: across all units in order when
        /// given -1, otherwise into the given unit's channels starting at value 0. Values whose
        /// GetFloatValue fails leave their channel unchanged but still use up a position.
        /// </summary>
        protected void UpdateChannelData(int specificUnitName)
        {
            if (PortConfig.PortType != DataPortTypes.Simulator)
            {
                int idx = 0;
                var outData = DataParser.GetFloatValues();
                if (specificUnitName == -1)
                {
                    for (int i = 0; i < Units.Count; i++)
                    {
                        for (int j = 0; j < Units[i].Channels.Count; j++)
                        {
                            // Example: units with 2 and 3 channels and 4 values: unit 0 gets
                            // values 0 and 1, unit 1 gets values 2 and 3, and its third channel
                            // keeps its old value.
                            if (idx >= outData.Length)
                                break;
                            if (outData[idx].GetFloatValue(out var time, out var val))
                                Units[i].Channels[j].SetValue(time, val);
                            idx++;
                        }
                    }
                }
                else
                {
                    // Here the values are the named unit's own record, so indexing restarts at 0
                    // rather than at that unit's position in the list.
                    for (int j = 0; j < Units[specificUnitName].Channels.Count; j++)
                    {
                        if (idx >= outData.Length)
                            break;
                        if (outData[idx].GetFloatValue(out var time, out var val))
                            Units[specificUnitName].Channels[j].SetValue(time, val);
                        idx++;
                    }
                }
            }
            else
            {
                StringBuilder sb = new();
                for (int i = 0; i < Units.Count; i++)
                {
                    if (Units[i].IsReady)
                    {
                        var timeUtc = DateTime.UtcNow;

                        // Indexes 0 to 4 match the demo channel order set in GenerateUnitList;
                        // only ready units are written.
                        Units[i].Channels[0].SetValue(timeUtc, timeUtc.Hour);
                        Units[i].Channels[1].SetValue(timeUtc, timeUtc.Minute);
                        Units[i].Channels[2].SetValue(timeUtc, timeUtc.Second);

                        // Rate is a random value from 5 up to 6, rounded to two decimals.
                        var chRateValue = (float)Math.Round(new Random().NextDouble() + 5, 2);
                        Units[i].Channels[3].SetValue(timeUtc, chRateValue);

                        // Total grows by one minute's share of the rate per call; example: 0 plus
                        // 5.40 / 60 gives 0.09.
                        var chTotalValue = (float)Math.Round((double)(Units[i].Channels[4].GetValue() + (chRateValue / 60)), 2);
                        Units[i].Channels[4].SetValue(timeUtc, chTotalValue);

                        sb.Append($"{timeUtc.Hour.ToString()};{timeUtc.Minute.ToString()};{timeUtc.Second.ToString()};{chRateValue.ToString()};{chTotalValue.ToString()};");
                    }
                }
                sb.Append(Environment.NewLine);
            }
        }

        /// <summary>
        /// Picks the unit name by naming mode; returns an empty string when the mode's source value
        /// is blank, and throws for an unknown mode.
        /// </summary>
        protected string? GetUnitName(string nameFromChannelList, string nameFromIncomingData, string prefix)
        {
            if (PortConfig.UnitNamesSource == UnitNamesSources.FixedName)
            {
                return PortConfig.FixedName;
            }
            else if (PortConfig.UnitNamesSource == UnitNamesSources.OnlyChannels)
            {
                if (!string.IsNullOrWhiteSpace(nameFromChannelList))
                {
                    return nameFromChannelList;
                }
            }
            else if (PortConfig.UnitNamesSource == UnitNamesSources.AutoDetect)
            {
                if (!string.IsNullOrWhiteSpace(nameFromIncomingData))
                {
                    // Example: prefix " Pump " and incoming "7" give "Pump 7"; an empty prefix
                    // gives " 7" with a leading space.
                    return prefix.Trim() + " " + nameFromIncomingData;
                }
            }
            else if (PortConfig.UnitNamesSource == UnitNamesSources.FixedNameWithChannels)
            {
                return PortConfig.FixedName;
            }
            else throw new NotImplementedException();

            return "";
        }

        /// <summary>
        /// Builds a UID from the cloud license id and the mode's source value; returns an empty
        /// string when a needed part is blank, and throws for an unknown source.
        /// </summary>
        protected string? GetUID(string idFromChannelList, string idFromIncomingData, string prefix)
        {
            // A simulator with both license ids set gets "cloud-license-UID"; otherwise it falls
            // through to the UIDSource rules below.
            if (PortConfig.PortType == DataPortTypes.Simulator)
            {
                if (!string.IsNullOrWhiteSpace(cloudLicenseId) && !string.IsNullOrWhiteSpace(licenseId))
                {
                    return $"{cloudLicenseId}-{licenseId}-{PortConfig.UID}";
                }
            }

            // Examples with cloud license "C": FromConfig with UID "7" gives "C-7"; AutoDetect
            // with prefix "X" and incoming "42" gives "C-X-42", and without a prefix "C-42".
            if (PortConfig.UIDSource == UIDSources.None)
            {
                return "";
            }
            else if (PortConfig.UIDSource == UIDSources.FromConfig)
            {
                if (!string.IsNullOrWhiteSpace(cloudLicenseId))
                {
                    return cloudLicenseId + "-" + PortConfig.UID;
                }
            }
            else if (PortConfig.UIDSource == UIDSources.FromChannelList)
            {
                if (!string.IsNullOrWhiteSpace(cloudLicenseId) && !string.IsNullOrWhiteSpace(idFromChannelList))
                {
                    return cloudLicenseId + "-" + idFromChannelList;
                }
            }
            else if (PortConfig.UIDSource == UIDSources.AutoDetect)
            {
                if (!string.IsNullOrWhiteSpace(cloudLicenseId) && !string.IsNullOrWhiteSpace(idFromIncomingData))
                {
                    if (string.IsNullOrWhiteSpace(prefix))
                        return cloudLicenseId + "-" + idFromIncomingData;
                    else return $"{cloudLicenseId}-{prefix}-{idFromIncomingData}";
                }
            }
            else if (PortConfig.UIDSource == UIDSources.MacAddressFromIP)
            {
                // The MAC address is looked up from the port's IP, so every unit on this port gets
                // the same value; an empty result is logged and still returned.
                if (PortConfig is IEthernetPortSettings ethConfig)
                {
                    var macAddr = Helper.GetMacAddress(ethConfig.IP);
                    if (string.IsNullOrEmpty(macAddr)) logger.Error("Get MAC address for unit " + ethConfig.IP + " error");
                    return macAddr;
                }
                else logger.Error("Port config doesn't inherit from IEthernetPortSettings");
            }
            else throw new NotImplementedException();

            return "";
        }

        /// <summary>
        /// Starts the receive watchdog on each connection when a timeout is configured; a
        /// ReceiveTimeoutSec of 0 or less disables it.
        /// </summary>
        private void DataPort_Connected(object sender)
        {
            int time = 0;
            while (time < Units.Count)
            {
                time++;
            }

            if (PortConfig.ReceiveTimeoutSec > 0)
            {
                Task.Run(() => ReadDataTimeout());
            }
        }

        /// <summary>
        /// Records with an invalid name or UID are dropped whole: no timeout reset and no unit or
        /// channel update.
        /// </summary>
        private void DataPort_DataReceivedAndParsed(object sender)
        {
            if (ValidateNames())
            {
                IsBusy = true;
                // Resetting first pushes the watchdog deadline forward for every accepted record,
                // even if the updates below fail.
                ResetTimeout();
                int unitIndex = UpdateUnitList();
                UpdateChannelData(unitIndex);
                IsBusy = false;
            }
        }

        /// <summary>
        /// Checks the name and UID fields of the current record before any unit is touched; the
        /// simulator and FixedName mode have no such fields and always pass.
        /// </summary>
        private bool ValidateNames()
        {
            if (PortConfig.PortType == DataPortTypes.Simulator) return true;

            try
            {
                for (int i = 0; i < PortConfig.ChannelList.Count; i++)
                {
                    var ch = PortConfig.ChannelList[i];
                    if (PortConfig.UnitNamesSource != UnitNamesSources.FixedName)
                    {
                        if (ch.DataType == ChannelDataTypes.UnitName || ch.DataType == ChannelDataTypes.UnitUID)
                        {
                            // A channel whose string value cannot be read fails the whole record.
                            if (DataParser.ParsedData[i].CheckStringValue(out var s))
                            {
                                // Placeholders are cleared in the parsed data itself, so
                                // UpdateUnitList sees an empty value and marks the unit not ready
                                // instead of naming it "N/A".
                                if (placeholders.Contains(s.Trim()))
                                    DataParser.ParsedData[i].ResetStringValue("");
                                else if (!ValidateNameOrUid(s))
                                {
                                    logger.Error(LoggerPrefix + "DataPortBase. Invalid Unit Name or UID: " + s);
                                    return false;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LoggerPrefix + "DataPortBase. ValidateNames error!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rejects strings with control characters and strings that parse as the number zero, such
        /// as "0", "00" or "0.0"; the empty string and other numbers like "12" pass.
        /// </summary>
        public bool ValidateNameOrUid(string s)
        {
            if (s.Any(char.IsControl))
                return false;

            if (s.Length > 0)
            {
                if (double.TryParse(s, out var d))
                {
                    if (d == 0)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Polls every 100 ms until the token is cancelled or the connector stops; ResetTimeout
        /// keeps moving the cancellation deadline, so the token fires only after ReceiveTimeoutSec
        /// seconds without a record.
        /// </summary>
        private async Task ReadDataTimeout()
        {
            // A new source per connection, so each connection's watchdog has its own timer.
            readDataTimeoutCts = new CancellationTokenSource();
            ResetTimeout();
            while (!readDataTimeoutCts.IsCancellationRequested && DataConnector.IsStarted)
            {
                await Helper.Delay(TimeSpan.FromMilliseconds(100), readDataTimeoutCts.Token);
            }

            // Restarts only when the loop ended by timeout; if the connector was stopped, the task
            // just ends.
            if (DataConnector.IsStarted)
            {
                Debug.WriteLine(LoggerPrefix + "Data timeout. Restarting");
                logger.Error(LoggerPrefix + "Data timeout. Restarting");
                Restart();
            }
        }

        /// <summary>
        /// Moves the cancellation to ReceiveTimeoutSec from now; before the first watchdog exists
        /// the source is null and nothing happens.
        /// </summary>
        public void ResetTimeout()
        {
            readDataTimeoutCts?.CancelAfter(TimeSpan.FromSeconds(PortConfig.ReceiveTimeoutSec));
        }
    }
}
