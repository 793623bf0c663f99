/*
 * Runs one recording job: Start turns the enabled port configurations into data ports, starts each
 * one and launches a background loop that opens a job record in the database, registers ready
 * units and channels, writes channel values on a fixed period and refreshes the job size. Stop
 * cancels that loop, awaits it so the job record is closed, then stops and discards the ports.
 * Init has to run before Start, because Start reads the job settings and the port list that Init
 * stores. The loop and the public query and set methods all share the Units list, the DataPorts
 * list and the current Job. Callers can also read current totals for number, GPIO counter and OWA
 * IO work-hour channels, and overwrite a counter, either in the parser's in-memory data or in a
 * counter file on disk.
 */
using CloudExport.Common;
using CloudExport.Common.Enums;
using CloudExport.Common.Extensions;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using CloudExport.Common.Models.WebServerApi;
using CloudExport.DataReader.DataPorts;
using CloudExport.DataReader.Models;
using CloudExport.DBLayer.Entities;
using CloudExport.DBLayer.Repositories.Interfaces;
using dmsl.Models;
using NLog;
using mivira;
using System.Diagnostics;
using Unit = CloudExport.DataReader.Models.Unit;

namespace CloudExport.DataReader
{
    /// <summary>
    /// Start and Stop are both guarded by IsStarted, so a repeated Start or Stop without the other
    /// in between returns without doing anything.
    /// </summary>
    public class DataPortsJob
    {
        private AppSettingsExtended _appSettings;
        private JobSettings _jobSettings;
        private List<PortConfig_Base> _dataPortsConfig;
        /// <summary>
        /// Database writer used by the loop to create the job, add units, write channel data,
        /// update the job size and close the job.
        /// </summary>
        private IDBWriter db;
        /// <summary>
        /// Supplies the cloud license id and the license id that are passed to every data port when
        /// it is created.
        /// </summary>
        private LicenseType license;
        /// <summary>
        /// A new source is made on each Start, and Stop cancels it to end both loops in
        /// StartTaskAsync.
        /// </summary>
        private CancellationTokenSource cts = null;
        /// <summary>
        /// Background loop task from Start; Stop awaits it so the job record is closed before the
        /// ports are stopped.
        /// </summary>
        private Task? currentTask;
        private MiviRa miviRa;
        public delegate void JobStateChanged(object sender);
        public event JobStateChanged? JobStarted;
        public event JobStateChanged? JobStopped;

        private readonly static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Replaced by a new Job each time the outer loop opens a job, and set to null by Stop.
        /// </summary>
        public Job Job { get; private set; }
        /// <summary>
        /// When true, only the first enabled port configuration becomes a data port.
        /// </summary>
        public bool SingleUnit { get; set; } = false;
        /// <summary>
        /// Is the DataPortsJob started? (It means starting the DataPorts and writing data to the database in the DataPortsJob is in progress)
        /// </summary>
        public bool IsStarted { get; private set; }
        /// <summary>
        /// Set true at the end of Start, once ports and loop are launched, and false at the start
        /// of Stop; WaitForDataPortMngAsync polls it.
        /// </summary>
        public bool IsReady { get; private set; }
        public string LogPrefix { get; set; }
        /// <summary>
        /// Used as the prefix of port ids, so job id "J1" gives ports "J1P0", "J1P1" and so on.
        /// </summary>
        public string JobId { get; private set; }
        public List<DataPortBase> DataPorts { get; private set; } = new();
        public List<Unit> Units { get; private set; } = new();        

        /// <summary>
        /// Stores identity only; Init must supply the settings and dependencies before Start is
        /// called.
        /// </summary>
        public DataPortsJob(string jobId, string loggerPrefix)
        {
            JobId = jobId;
            LogPrefix = loggerPrefix;
        }
        /// <summary>
        /// Stores references without checking them; the port list is only read when Start rebuilds
        /// the ports, so it can be replaced before a Start.
        /// </summary>
        public void Init(AppSettingsExtended appSettings, JobSettings jobSettings, List<PortConfig_Base> dataPortsConfig, LicenseType license, IDBWriter db, MiviRa miviRa)
        {
            _appSettings = appSettings;
            _jobSettings = jobSettings;
            _dataPortsConfig = dataPortsConfig;
            this.license = license;
            this.db = db;
            this.miviRa = miviRa;
        }
        /// <summary>
        /// Rebuilds DataPorts and the flat job-wide Units list from the stored port configurations;
        /// called by Start each time it runs.
        /// </summary>
        private void InitDataPortsAndUnits()
        {
            DataPorts.Clear();
            Units?.Clear();

            logger.Info(LogPrefix + "Generating data ports:");
            foreach (var portConfig in _dataPortsConfig)
            {
                if (portConfig.IsEnabled)
                {
                    // The id uses the count before this add, so the first enabled configuration
                    // gets P0 even when disabled configurations come before it.
                    DataPorts.Add(DataPortBase.New($"{JobId}P{DataPorts.Count}", portConfig, license.CloudLicenseID, miviRa, license.LicenseId));
                    logger.Info($"{LogPrefix}Added new port: P{DataPorts.Count} {portConfig.PortType}");
                    // Copies the units this new port exposes at this point into the shared Units
                    // list that the loop and query methods read.
                    foreach (var unit in DataPorts.Last().Units)
                    {                        
                        Units.Add(unit);
                    }
                    // With SingleUnit set, the loop stops after the first enabled configuration
                    // and later ones are ignored.
                    if (SingleUnit) break;                    
                }
            }
        }
        /// <summary>
        /// Builds database entities only for units that are ready; units that are not ready are
        /// left out and can join later through AddUnitsToJob.
        /// </summary>
        private async Task<List<DBLayer.Entities.Unit>> ConvertToDbUnitList(List<Unit> units)
        {
            List<DBLayer.Entities.Unit> dbUnits = new List<DBLayer.Entities.Unit>();
            foreach (Unit unit in units)
            {                
                // Gives the unit's port up to about 100 ms to leave its busy state before IsReady
                // is read.
                await WaitIfBusyAsync(unit.DataPort);                
                if (unit.IsReady)
                {
                    dbUnits.Add(new DBLayer.Entities.Unit(unit.Connection, unit.Name, unit.UId, ConvertToDbChannelList(unit)));
                }                
            }
            return dbUnits;
        }
        /// <summary>
        /// Maps each channel's config fields into a database channel in list order; the database id
        /// is not known yet and reaches the live channel later through UpdateUnitsAndChannelsDbIds.
        /// </summary>
        private static List<DBLayer.Entities.Channel> ConvertToDbChannelList(Unit unit)
        {
            List<DBLayer.Entities.Channel> chList = new List<DBLayer.Entities.Channel>();
            for (int i = 0; i < unit.Channels.Count; i++)
            {                
                Models.Channel channel = unit.Channels[i];
                DBLayer.Entities.Channel dbChannel = new DBLayer.Entities.Channel(
                        channel.ChannelConfig.ChannelUId,
                        channel.ChannelConfig.Name,
                        channel.ChannelConfig.Unit,
                        channel.ChannelConfig.ExportToCloud,
                        channel.ChannelConfig.RSP
                    );
                chList.Add(dbChannel);
            }
            return chList;
        }
        /// <summary>
        /// Adds ready units to the current Job whose Connection is not already present; matching is
        /// by Connection alone, so a unit with a known connection but a different name or UId is
        /// not added again.
        /// </summary>
        private async Task AddUnitsToJob()
        {
            if (Job != null)
            {
                var dbUnits = await ConvertToDbUnitList(Units);
                foreach (var unit in dbUnits)
                {
                    var newUnit = !Job.Units.Exists(x => x.Connection == unit.Connection);
                    if (newUnit)
                    {
                        // Units with an empty connection are skipped, since Connection is the key
                        // used to match units in every later step.
                        if (!string.IsNullOrEmpty(unit.Connection))
                        {
                            Job.Units.Add(unit);
                            logger.Info($"{LogPrefix}Job: {Job.Name}. New unit added: {unit.Connection}/{unit.Name}/{unit.UId}");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Polls at most 10 times with 10 ms pauses, about 100 ms in all, then returns whether or
        /// not the port is still busy; it never throws or reports a timeout.
        /// </summary>
        private async Task WaitIfBusyAsync(DataPortBase port)
        {
            int timeout = 10;
            while (port.IsBusy && timeout > 0)
            {
                await Task.Delay(10);
                timeout--;
            }
        }
        /// <summary>
        /// Returns true at the first ready unit, so units after it are not waited on.
        /// </summary>
        private async Task<bool> AnyUnitIsReady()
        {
            if (Units != null)
            {
                foreach (var unit in Units)
                {
                    await WaitIfBusyAsync(unit.DataPort);
                    if (unit.IsReady) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Visits every unit without stopping early and reports whether any unit both changed state
        /// and is ready.
        /// </summary>
        private async Task<bool> AnyNewUnitIsReady()
        {
            bool isChanged = false;
            if (Units != null)
            {
                foreach (var unit in Units)
                {
                    await WaitIfBusyAsync(unit.DataPort);
                    if (unit.StateChanged && unit.IsReady)
                    {
                        isChanged = true;
                    }
                }
            }
            return isChanged;
        }
        /// <summary>
        /// Visits every unit, without returning early, so that every swapped flag is cleared in a
        /// single pass; the result is true if any unit changed state and is ready, or was swapped.
        /// </summary>
        private async Task<bool> AnyNewUnitOrChanged()
        {
            bool result = false;
            if (Units != null)
            {
                foreach (var unit in Units)
                {
                    await WaitIfBusyAsync(unit.DataPort);
                    if (unit.StateChanged && unit.IsReady) result = true;
                    if (unit.IsSwapped)
                    {
                        // Clearing the flag consumes the swap, so the same swap does not trigger
                        // another unit update on the next 50 ms pass.
                        unit.IsSwapped = false;
                        result = true;
                        logger.Debug($"{LogPrefix}New unit connected or swapped: {unit.Connection}/{unit.Name}/{unit.UId}");
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// After the database has stored the job, copies the job id onto each matching live unit
        /// and each database channel id onto the matching live channel, matched first by Connection
        /// and then by ChannelUId; anything without a match keeps its previous ids.
        /// </summary>
        private void UpdateUnitsAndChannelsDbIds()
        {
            if (Job != null)
            {
                foreach (var dbUnit in Job.Units)
                {
                    var unit = Units.Find(u => u.Connection == dbUnit.Connection);
                    if (unit != null)
                    {
                        unit.JobId = Job.Id;
                        foreach (var dbChannel in dbUnit.Channels)
                        {
                            var channel = unit.Channels.Find(c => c.ChannelConfig.ChannelUId == dbChannel.ChannelUId);
                            if (channel != null)
                            {
                                channel.DbChannelId = dbChannel.Id;
                            }
                        }
                    }
                }
            }            
        }
        /// <summary>
        /// Collects one record per channel that should be saved, taken only from units that have a
        /// connection, are ready and are already registered in the current Job.
        /// </summary>
        private List<ChannelData> GetChannelsToUpdate()
        {
            // Taken once, so every record in one batch carries the same Unix time.
            long timestamp = DateTime.UtcNow.ToUnixTime();
            List<ChannelData> channelsForUpdate = new List<ChannelData>();
            if (Job != null && Units!=null)
            {
                foreach (var unit in Units)
                {                    
                    if (!string.IsNullOrEmpty(unit.Connection) &&
                        unit.IsReady &&
                        Job.Units.Exists(x => x.Connection == unit.Connection)
                        )
                    {
                        foreach (var channel in unit.Channels)
                        {
                            // The channel itself decides whether to save, based on the
                            // SaveOnlyChanges setting and the waiting timeout.
                            if (channel.IsToSave(_jobSettings.SaveOnlyChanges, _jobSettings.WaitingForChangesTimeout))
                                    channelsForUpdate.Add(new ChannelData()
                                    {
                                        Timestamp = timestamp,
                                        ChannelId = channel.DbChannelId,
                                        Value = channel.GetValue(true)
                                    });
                        }
                    }
                }
            }
            return channelsForUpdate;
        }
        /// <summary>
        /// The outer loop opens one job record per pass; the inner loop records into it until
        /// cancellation, a day change or a unit update failure ends it, and the job is then closed
        /// before the next pass.
        /// </summary>
        private async Task StartTaskAsync()
        {
            CancellationToken ct = cts.Token;
            while (!ct.IsCancellationRequested)
            {
                // The name is the UTC start time, with an optional prefix, so prefix "Line1" gives
                // "Line1 " followed by the formatted time.
                string jobName = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                if (!string.IsNullOrWhiteSpace(_jobSettings.JobNamePrefix))
                    jobName = _jobSettings.JobNamePrefix + " " + jobName;
                Job.JobTypes jobType = (Job.JobTypes)_jobSettings.JobType;
                // Only units that are ready at this point go into the new job; units that become
                // ready later are added inside the inner loop.
                List<DBLayer.Entities.Unit> units = await ConvertToDbUnitList(Units);
                Job = new Job(jobName, jobType, units);
                jobName = null;
                units = null;
                if (Job != null)
                {
                    logger.Info($"{LogPrefix}Starting new job: {Job.Name}.");
                    // On success the ids stored on Job.Units are copied onto the live units and
                    // channels, so that channel data can reference them.
                    bool jobCreated = await db.CreateNewJobAsync(Job);
                    if (jobCreated)
                    {
                        UpdateUnitsAndChannelsDbIds();
                        DateTime lastRecordTime = new DateTime();
                        DateTime lastJobSizeUpdateTime = new DateTime();
                        bool jobSizeIsChanged = false;
                        while (!ct.IsCancellationRequested)
                        {
                            DateTime utcNow = DateTime.UtcNow;
                            // Stop the job when the day changes
                            if (_jobSettings.OneJobPerDay && Job.StartTime.Day != utcNow.Day)
                            {
                                Job.StopTime = utcNow;
                                break;
                            }
                            // Updating units information if units are changed
                            bool configurationIsChanged = false;
                            // Runs every pass because it also clears the swapped flags; any hit
                            // marks the configuration as changed.
                            bool anyNewUnitIsReady = await AnyNewUnitOrChanged();
                            if (anyNewUnitIsReady)
                            {
                                configurationIsChanged = true;
                                await AddUnitsToJob();
                            }
                            if (configurationIsChanged)
                            {
                                // On failure the inner loop ends, so the job is closed and a fresh
                                // job with a fresh unit list is created on the next outer pass.
                                bool unitsUpdated = await db!.AddUnitsToJobAsync(Job);
                                if (unitsUpdated)
                                {
                                    UpdateUnitsAndChannelsDbIds();
                                }
                                else
                                {
                                    logger.Error(LogPrefix + "Updating units error");
                                    break;
                                }
                            }

                            // Saving data in db
                            if ((lastRecordTime.AddSeconds(_jobSettings.BaseRecordingPeriodSec) <= utcNow) || configurationIsChanged)
                            {
                                if (lastRecordTime == default(DateTime)) lastRecordTime = utcNow;
                                else
                                {
                                    if ((lastRecordTime.AddSeconds(_jobSettings.BaseRecordingPeriodSec + 0.5)) < utcNow) lastRecordTime = utcNow;
                                    else lastRecordTime = lastRecordTime.AddSeconds(_jobSettings.BaseRecordingPeriodSec);
                                }
                                // An empty list skips the database call and leaves the job-size
                                // flag unchanged.
                                var channelsToWrite = GetChannelsToUpdate();
                                if (channelsToWrite.Count > 0)
                                {
                                    Stopwatch writeTime = Stopwatch.StartNew();
                                    bool dataSaved = await db.WriteChannelsDataAsync(channelsToWrite, Job);
                                    if (dataSaved)
                                    {
                                        writeTime.Stop();
                                        logger.Debug($"{LogPrefix}Channels data saved in DB. {channelsToWrite.Count} channels, {writeTime.ElapsedMilliseconds} ms");
                                    }
                                    else
                                    {
                                        writeTime.Stop();
                                        logger.Error($"{LogPrefix}Channels data save into DB error. Job {Job.Id}: {Job.Name}. Channels count: {channelsToWrite.Count}");
                                    }
                                    // Set after a failed write as well, so the size is refreshed
                                    // on the next size update either way.
                                    jobSizeIsChanged = true;
                                    writeTime = null;
                                }
                                channelsToWrite = null;
                            }

                            // Update job size
                            else if (lastJobSizeUpdateTime.AddSeconds(10) <= utcNow)
                            {
                                lastJobSizeUpdateTime = utcNow;
                                if (jobSizeIsChanged)
                                {
                                    jobSizeIsChanged = false;
                                    Stopwatch updateJobSizeTime = Stopwatch.StartNew();
                                    bool jobsSizeUpdated = await db.UpdateJobSizeAsync(Job);
                                    if (jobsSizeUpdated)
                                    {
                                        updateJobSizeTime.Stop();
                                        logger.Debug($"{LogPrefix}Update job size. {updateJobSizeTime.ElapsedMilliseconds} ms");
                                    }
                                    else
                                    {
                                        updateJobSizeTime.Stop();
                                        logger.Error($"{LogPrefix}Update job size error. Job {Job.Id}: {Job.Name}");
                                    }
                                    updateJobSizeTime = null;
                                }
                            }
                            // The 50 ms pause sets how often the inner loop checks the schedule
                            // and the units; the cancellation token is passed along with it.
                            await Helper.Delay(TimeSpan.FromMilliseconds(50), ct);
                        }

                        // Stopping the job
                        Job.StopTime = Job.StopTime.GetValueOrDefault(DateTime.UtcNow);
                        logger.Info($"{LogPrefix}Stopping job: {Job.Name}. Stop time: {Job.StopTime}");
                        // A failed close is only logged, and the outer loop still goes on to open
                        // the next job.
                        bool jobIsUpdated = await db.UpdateJobAsync(Job);
                        if (!jobIsUpdated)
                        {
                            logger.Error($"{LogPrefix}Update job error. Job {Job.Id}: {Job.Name}");
                        }
                    }
                    else
                    {
                        // Waits one second before the outer loop tries again with a new name and a
                        // new unit list.
                        await Helper.Delay(TimeSpan.FromSeconds(1), ct);
                        logger.Error($"{LogPrefix}Starting new job error");
                    }
                }
                else
                {
                    await Helper.Delay(TimeSpan.FromSeconds(1), ct);
                }
            }
        }
        /// <summary>
        /// Returns without action when the job is disabled in settings or already started. Ports
        /// are started on the thread pool without being awaited, then the loop is launched, and
        /// only after that is IsReady set and JobStarted raised.
        /// </summary>
        public void Start()
        {
            if (!_jobSettings.IsEnabled)
            {
                return;
            }
            if (IsStarted) return;            
                      
            IsStarted = true;
            InitDataPortsAndUnits();
            foreach (var port in DataPorts)
            {
                // The task is discarded, so an exception thrown by a port's Start is not observed
                // here.
                _ = Task.Run(() => port.Start());
            }
            // Must be assigned before the loop task runs, because StartTaskAsync reads cts.Token
            // first.
            cts = new CancellationTokenSource();
            currentTask = Task.Run(() => StartTaskAsync());
            IsReady = true;
            JobStarted?.Invoke(this);
        }
        /// <summary>
        /// Raises JobStopped before cancelling, then awaits the loop so the job record is closed
        /// while the ports still run, and only then stops and clears the ports. Units is not
        /// cleared here; the next Start clears it, so the query methods still see the old units in
        /// the meantime.
        /// </summary>
        public async Task Stop()
        {
            if (!IsStarted) return;            
            IsReady = false;
            JobStopped?.Invoke(this);

            if (currentTask != null && !currentTask.IsCompleted)
            {
                // Signal cancellation to the task
                cts?.Cancel();
                // An exception thrown by the loop task surfaces from this await, and the lines
                // after it are then skipped.
                await currentTask; // Wait task completion
            }
            Job = null;
            IsStarted = false;

            if (DataPorts != null)
            {
                for (int i = 0; i < DataPorts.Count; i++)
                {
                    DataPorts[i].Stop();
                }
                DataPorts.Clear();
            }
        }
        /// <summary>
        /// Polls once per second with no timeout; when it returns, the result is always true.
        /// </summary>
        public async Task<bool> WaitForDataPortMngAsync()
        {
            while (!IsReady)
            {
                await Task.Delay(new TimeSpan(0, 0, 1));
            }
            return IsReady;
        }
        /// <summary>
        /// Joins the number, GPIO and OWA IO work-hour lists in that order.
        /// </summary>
        public List<TotalChannelResponse> GetTotalChannels()
        {
            List<TotalChannelResponse> softChannels = GetSoftwareTotalChannels();
            List<TotalChannelResponse> gpioChannels = GetGpioTotalChannels();
            List<TotalChannelResponse> owaIOChannels = GetOwaIOWorkhoursChannels();
            return softChannels.Concat(gpioChannels).Concat(owaIOChannels).ToList();
        }
        /// <summary>
        /// Includes number channels from every unit, ready or not, with values read through
        /// GetValue(false) and turned into text.
        /// </summary>
        public List<TotalChannelResponse> GetSoftwareTotalChannels()
        {
            List<TotalChannelResponse> chs = new List<TotalChannelResponse>();
            foreach (var unit in Units)
            {
                foreach (var channel in unit.Channels)
                {
                    if (channel.ChannelConfig.DataType == ChannelDataTypes.Number)
                    {
                        chs.Add(new TotalChannelResponse()
                        {
                            Connection = unit.Connection,
                            UnitName = unit.Name,
                            ChannelID = channel.ChannelConfig.ChannelUId,
                            ChannelName = channel.ChannelConfig.Name,
                            ChannelUnit = channel.ChannelConfig.Unit,
                            Timestamp = channel.ValueTimeStampUTC,
                            Value = channel.GetValue(false).ToString()
                        });

                    }
                }
            }
            return chs;
        }
        /// <summary>
        /// Uses only units on Ascii_GpioData ports whose file resolves to BaseDir/gpio/gpio_data
        /// and that have more than one channel. From these it takes channels at even positions from
        /// 2 up, so positions 2 and 4 are included while 0, 1 and 3 are not.
        /// </summary>
        public List<TotalChannelResponse> GetGpioTotalChannels()
        {
            List<TotalChannelResponse> chs = new List<TotalChannelResponse>();
            foreach (var unit in Units)
            {
                if (unit.DataPort.PortConfig.PortType == DataPortTypes.Ascii_GpioData)
                {
                    // A port of this type whose config is not a PortConfig_AsciiFile would throw
                    // InvalidCastException here.
                    PortConfig_AsciiFile portConfig = (PortConfig_AsciiFile)unit.DataPort.PortConfig;
                    string gpioData = Path.Combine(_appSettings.BaseDir, "gpio", "gpio_data");
                    string gpioIOs = Path.Combine(_appSettings.BaseDir, "gpio", "gpios");
                    // GetFullPath turns relative paths into absolute ones before the ordinal,
                    // case-sensitive string comparison.
                    if (Path.GetFullPath(portConfig.Filepath) == Path.GetFullPath(gpioData) && unit.Channels.Count > 1)
                    {
                        foreach (Models.Channel ch in unit.Channels)
                        {
                            var channelConfig = (ChannelConfig_Ascii)ch.ChannelConfig;
                            if (channelConfig.Position != 0 && (channelConfig.Position - 2) % 2 == 0)
                                chs.Add(new TotalChannelResponse()
                                {
                                    Connection = unit.Connection,
                                    UnitName = unit.Name,
                                    ChannelID = ch.ChannelConfig.ChannelUId,
                                    ChannelName = ch.ChannelConfig.Name,
                                    ChannelUnit = ch.ChannelConfig.Unit,
                                    Timestamp = ch.ValueTimeStampUTC,
                                    Value = ch.GetValue(false).ToString()
                                });
                        }
                    }
                }
            }
            return chs;
        }
        /// <summary>
        /// Returns only the work-hour inputs of OWA IO ports; every channel on such a port is
        /// expected to carry a ChannelConfig_OwaIO.
        /// </summary>
        public List<TotalChannelResponse> GetOwaIOWorkhoursChannels()
        {            
            List<TotalChannelResponse> chs = new List<TotalChannelResponse>();
            foreach (var unit in Units)
            {
                if (unit.DataPort.PortConfig.PortType == DataPortTypes.OWAIOs)
                {
                    foreach (var ch in unit.Channels)
                    {
                        var channelConfig = (ChannelConfig_OwaIO)ch.ChannelConfig;
                        if (channelConfig.InputType == OwaIOsDataTypes.WorkHours)
                        {
                            chs.Add(new TotalChannelResponse()
                            {
                                Connection = unit.Connection,
                                UnitName = unit.Name,
                                ChannelID = ch.ChannelConfig.ChannelUId,
                                ChannelName = ch.ChannelConfig.Name,
                                ChannelUnit = ch.ChannelConfig.Unit,
                                Timestamp = ch.ValueTimeStampUTC,
                                Value = ch.GetValue(false).ToString()
                            });
                        }
                    }
                }
            }
            return chs;
        }
        /// <summary>
        /// Searches each port's own Units for the first channel matching connection and channel id,
        /// then writes the new value in a way that depends on the channel and port type. Any
        /// exception is logged and reported as false.
        /// </summary>
        public bool SetNewValue(string connection, string? channelId, float newValue)
        {
            if (DataPorts == null) return false;
            try
            {
                foreach (var dataPort in this.DataPorts)
                {
                    foreach (var unit in dataPort.Units)
                    {
                        foreach (var channel in unit.Channels)
                        {
                            if (unit.Connection == connection && channel.ChannelConfig.ChannelUId == channelId)
                            {
                                if (channel.ChannelConfig.DataType == ChannelDataTypes.Number)
                                {
                                    logger.Info($"{LogPrefix}Set new value. Channel: {connection}/{channelId}, Value: {newValue}");
                                    // The parsed entry is found by reference equality on the
                                    // config object; if none matches, true is still returned.
                                    for (int i = 0; i < unit.DataPort.DataParser.ParsedData.Length; i++)
                                    {
                                        if (channel.ChannelConfig == unit.DataPort.DataParser.ParsedData[i].ChannelConfig)
                                        {
                                            unit.DataPort.DataParser.ParsedData[i].ResetValue(DateTime.UtcNow, newValue);
                                            break;
                                        }
                                    }
                                    return true;
                                }
                                else if (unit.DataPort.PortConfig.PortType == DataPortTypes.Ascii_GpioData)
                                {
                                    PortConfig_AsciiFile portConfig = (PortConfig_AsciiFile)unit.DataPort.PortConfig;
                                    string gpioData = Path.Combine(_appSettings.BaseDir, "gpio", "gpio_data");
                                    string gpioIOs = Path.Combine(_appSettings.BaseDir, "gpio", "gpios");
                                    if (Path.GetFullPath(portConfig.Filepath) == Path.GetFullPath(gpioData) && unit.Channels.Count > 1)
                                    {
                                        List<int> pins = ParseGpiosFile(gpioIOs);
                                        // Turns the column position into a pin index: position 2
                                        // gives 0, position 4 gives 1, and integer division makes
                                        // position 5 give 1 as well.
                                        int pinIndex = (((ChannelConfig_Ascii)channel.ChannelConfig).Position - 2) / 2;
                                        if (pinIndex >= 0 && pinIndex < pins.Count)
                                        {
                                            logger.Info($"{LogPrefix}Set new value. Channel: {connection}/{channelId}, Value: {newValue}");
                                            // The counter file is named after the pin number, so
                                            // pin 17 gives gpio_17_total under BaseDir/gpio.
                                            string counterFilepath = Path.Combine(_appSettings.BaseDir, "gpio", $"gpio_{pins[pinIndex]}_total");
                                            // Divides by Factor to get raw counts, so 12.5 with
                                            // Factor 0.5 gives 25; Math.Round rounds midpoints to
                                            // even, so 2.5 becomes 2.
                                            int newFileValue = (int)Math.Round(newValue / channel.ChannelConfig.Factor, 0);
                                            File.WriteAllText(counterFilepath, newFileValue.ToString().Replace(',', '.'));
                                            return true;
                                        }
                                    }
                                    // Reached when the file path does not match or the pin index
                                    // falls outside the parsed pin list.
                                    return false;
                                }
                                else if (unit.DataPort.PortConfig.PortType == DataPortTypes.OWAIOs)
                                {
                                    PortConfig_OwaIOs portConfig = (PortConfig_OwaIOs)unit.DataPort.PortConfig;
                                    ChannelConfig_OwaIO channelConfig = (ChannelConfig_OwaIO)channel.ChannelConfig;
                                    logger.Info($"{LogPrefix}Set new value. Channel: {connection}/{channelId}, Value: {newValue}");
                                    string counterFilepath = Path.Combine(portConfig.Folder, $"w{channelConfig.InputNumber}");
                                    // Converts hours into seconds before scaling, so 2 hours with
                                    // Factor 1 writes 7200 to a file such as w3 for input number
                                    // 3.
                                    int newFileValue = (int)Math.Round(newValue * 3600 / channel.ChannelConfig.Factor);
                                    File.WriteAllText(counterFilepath, newFileValue.ToString());
                                    return true;
                                }
                                else
                                {
                                    logger.Error($"{LogPrefix}Set new value error. Unsupported port type: {unit.DataPort.PortConfig.PortType}");
                                    return false;
                                }
                            }
                        }
                    }
                }
                // No port has a unit with this connection and a channel with this id.
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogPrefix}Save new value error. Channel {connection}/{channelId}");
                return false;
            }
        }
        /// <summary>
        /// Reads the first line that starts with PINS=, strips surrounding quotes and parses the
        /// space-separated numbers, so PINS="17 27 22" gives 17, 27, 22. A missing line gives an
        /// empty list; a read error is logged and also gives an empty list.
        /// </summary>
        private List<int> ParseGpiosFile(string filepath)
        {
            List<int> res = new List<int>();
            try
            {
                string[] lines = File.ReadAllLines(filepath);
                foreach (string line in lines)
                {
                    if (line.StartsWith("PINS="))
                    {
                        // Splitting on single spaces leaves empty tokens where there are double
                        // spaces; TryParse rejects them, as it does any non-numeric token.
                        string pinsLine = line.Substring(5).Trim('"');
                        string[] pinsStr = pinsLine.Split(' ');
                        foreach (string pinStr in pinsStr)
                        {
                            if (int.TryParse(pinStr, out int pin))
                            {
                                res.Add(pin);
                            }
                        }
                        break;
                    }
                }
                return res;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogPrefix + "ParsePinsFile error");
                return res;
            }
        }
    }
}
