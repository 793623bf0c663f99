/*
 * Runs the data-reader process. It prepares folders on Windows, loads the configuration, waits for
 * clock sync, opens a named-pipe server, connects to and migrates the database, then starts
 * license monitoring and blocks forever. The license-checked and DB free-space events both call
 * StartOrStopAll. That method creates the TCP data streams and the GPS location recorder on first
 * need, initialises both data-port jobs once, and then starts everything or stops it in the
 * background, depending on license validity and free space. Named-pipe requests either read
 * channel totals from both jobs or write a new total, into a software channel or into a GPIO total
 * file.
 */
using CloudExport.Common;
using CloudExport.Common.Enums;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using CloudExport.Common.Models.NamedPipe;
using CloudExport.Common.Models.WebServerApi;
using CloudExport.DataReader.DataPorts;
using CloudExport.DataReader.Models;
using CloudExport.DBLayer.Models;
using CloudExport.DBLayer.Repositories;
using CloudExport.DBLayer.Repositories.Interfaces;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CloudExport.DataReader
{
    public class DataReader
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created in Run and null until then, which the null checks in StartOrStopAll, Start and
        /// the free-space handler allow for.
        /// </summary>
        private IDBWriter db;

        private Configs Configs { get; set; } = new Configs();
        /// <summary>
        /// Assigned in Run; it is null before that, and the ?. uses in the license handler, Start
        /// and Stop allow for it.
        /// </summary>
        public LicenseMonitor LicenseMonitor { get; set; } = null;
        public DataPortsMng DataPortsMng { get; set; } = null;

        /// <summary>
        /// Each stream is created at most once by StartOrStopAll, and only when TCP/IP is enabled
        /// in its DataStreamSettings; DataStream serves the first job and DataStream2 the second.
        /// </summary>
        private DataStream DataStream { get; set; } = null;
        private DataStream DataStream2 { get; set; } = null;
        /// <summary>
        /// Created once by StartOrStopAll when GPS location saving is enabled.
        /// </summary>
        private Location Location { get; set; } = null;
        private namedpipe.NamedPipeServer namedPipeServer;
        private mivira.MiviRa miviRa;


        public void Run()
        {
            logger.Info("Program start");
            var softwareInfo = new SoftwareInfo();

            //Create directories (only for Windows)
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                logger.Info("Creating directories");
                InitializeForWindows();
            }

            //Read Configs
            Task.Run(() => Configs.ReadAsync(false, true)).Wait();
            logger.Info($"Software version for OLM: {Configs.SoftwareInfo.VersionForOLM}");

            //Wait for Time synchronisation
            logger.Info("Waiting for time synchronisation...");
            // Polls once a second with no timeout; nothing after this runs until the clock is
            // reported as synchronised.
            while (!DateTimeInfo.CheckIfTimeSynchronised())
            {
                Task.Delay(1000).Wait();
            }
            logger.Info($"DateTime UTC now: {DateTime.UtcNow}");

            //Start and listen to NamedPipe
            namedPipeServer = new(Configs.AppSettings.BaseDir, "data-reader", NamedPipeProcessMessagess);
            Task.Run(() => namedPipeServer.Start());

            //Start and connect to Database
            db = new DBWriter(Configs.HardwareConfig.ConnectionString);
            // The handler logs and re-evaluates start or stop each time the free-space state
            // changes.
            db.FreeSpaceErrorStateChanged += Db_FreeSpaceErrorStateChanged;
            logger.Info("Connecting to DB...");

            // ConnectAsync runs in the background and the loop below polls IsRunning once a
            // second, with no timeout.
            Task.Run(() => db.ConnectAsync());
            while (!db.IsRunning)
            {
                Task.Delay(1000).Wait();
            }
            logger.Info("Connecting to DB... connected");

            //DB Now running / Update migration
            logger.Info("Applying DB migrations");
            // A failed migration ends Run here, before any data port, license monitor or data
            // stream is created.
            var migrationOk = db.ApplyMigration();
            if (migrationOk == false)
            {
                logger.Error("App exited due to DB migration error");
                return;
            }

            //Data ports of both jobs, set up once the licence is known
            miviRa = new mivira.MiviRa();
            // Created before the license monitor starts, because the license-checked handler
            // reaches both jobs through DataPortsMng.
            DataPortsMng = new DataPortsMng();

            //Update JobStop-Time in DB
            _ = Task.Run(async () =>
            {
                await db.UpdateJobsStopTimeAsync();
                await db.RunDataRemovalAsync(Configs);
            });

            // The DB monitor runs on its own task, which is not awaited.
            _ = Task.Run(async () =>
            {
                logger.Info("Starting DB monitor");
                await db.RunDBMonitorAsync(Configs);
            });

            //Read License
            logger.Info("Reading license...");
            // LicenseChecked drives StartOrStopAll, so data collection starts and stops with the
            // license state and not in this method.
            LicenseMonitor = new LicenseMonitor(Configs.SoftwareInfo.VersionForOLM, Configs.SoftwareInfo.ReleaseDate, Configs);
            LicenseMonitor.LicenseChecked += LicenseMonitor_LicenseChecked;
            Task.Run(() => LicenseMonitor.RunLicenseMonitorAsync());

            // First waits until a license has been read at all, then waits until any module is
            // valid. These loops only hold back the log line below; the event handler does the
            // actual starting.
            while (LicenseMonitor.License == null)
            {
                Task.Delay(1000).Wait();
            }
            if (LicenseMonitor.License?.AnyModuleValid == false)
            {
                logger.Warn("Invalid license");
                while (LicenseMonitor.License?.AnyModuleValid == false)
                {
                    Task.Delay(1000).Wait();
                }
            }
            logger.Info("Reading license...ok");

            //Wait for shutdown application ctrl+c
            while (true)
            {
                Task.Delay(1000).Wait();
            }
        }

        /// <summary>
        /// Check if license is valid
        /// </summary>
        private void LicenseMonitor_LicenseChecked(object sender)
        {
            // A null monitor counts as invalid and only causes the error log; StartOrStopAll runs
            // either way and checks the license again itself.
            if (!(LicenseMonitor?.IsDataReaderLicenseValid(out bool singleUnitLicense) ?? false)) logger.Error("DataReader license is invalid!");
            StartOrStopAll();
        }

        /// <summary>
        /// Check if free space error active
        /// </summary>
        private void Db_FreeSpaceErrorStateChanged(double dbUsedSizeInPercent)
        {
            // The error is logged only while active, but StartOrStopAll runs on every change, so
            // clearing the error lets Start run again.
            if (db?.FreeSpaceErrorActive ?? false) logger.Error("DB free space to low!");
            StartOrStopAll();
        }


        /// <summary>
        /// Start DataStream & Location if enabled<br />
        /// Start or Stop DataPortsMng
        /// </summary>
        private void StartOrStopAll()
        {
            logger.Info("Start all");

            //Start DataStreams
            if (Configs.AppConfig.DataStreamSettings.TcpIpIsEnabled && DataStream == null) DataStream = new(Configs.AppConfig.DataStreamSettings, DataPortsMng.DataPortsJob);
            if (Configs.AppConfig.DataStreamSettings2.TcpIpIsEnabled && DataStream2 == null) DataStream2 = new(Configs.AppConfig.DataStreamSettings2, DataPortsMng.DataPortsJob2);

            //Start Track & Trace Location
            if (Configs.AppConfig.GPSSettings.SaveLocation && Location == null)
            {
                var licenseId = 0;
                // A LicenseId that is not an integer leaves licenseId at 0.
                if (int.TryParse(Configs.LicenseId, out var tmp)) licenseId = tmp;
                Location = new Location(Configs.AppConfig.GPSSettings, db, licenseId, miviRa);
            }

            // Without config, license or DB, nothing is initialised, started or stopped, and any
            // streams or location created above stay idle.
            if (Configs.AppConfig == null || LicenseMonitor?.License == null || db == null) return;

            // Runs on every call, but each job is only initialised while it is not yet ready.
            InitDataPortsJobs();

            // Start needs both a valid license and no active free-space error; the
            // singleUnitLicense flag from the check is passed on to each job.
            if (LicenseMonitor.IsDataReaderLicenseValid(out var singleUnitLicense) && db.FreeSpaceErrorActive == false)
            {
                Start(singleUnitLicense);
            }
            else
            {
                // Stop is async and is not awaited, so the event handler returns before the jobs
                // have stopped.
                _ = Task.Run(() => Stop());
            }
        }

        /// <summary>
        /// Hands the AppConfig's jobs and ports, the licence and the DB to both DataPortsJobs, as the web app's DataReaderHostedService does
        /// </summary>
        private void InitDataPortsJobs()
        {
            // The first constructor argument is null and AppConfig is set after construction. Both
            // jobs get the same settings object but their own JobSettings and DataPorts list.
            var appSettings = new AppSettingsExtended(null, Configs.HardwareConfig, Configs.AppSettings.BaseDir, Configs.AppSettings.SDir,
                Configs.HardwareConfig.ConnectionString) { AppConfig = Configs.AppConfig };

            if (!DataPortsMng.DataPortsJob.IsReady)
                DataPortsMng.DataPortsJob.Init(appSettings, Configs.AppConfig.JobSettings, Configs.AppConfig.DataPorts, LicenseMonitor.License, db, miviRa);
            if (!DataPortsMng.DataPortsJob2.IsReady)
                DataPortsMng.DataPortsJob2.Init(appSettings, Configs.AppConfig.JobSettings2, Configs.AppConfig.DataPorts2, LicenseMonitor.License, db, miviRa);
        }

        private void Start(bool singleUnit)
        {
            // DataPortsMng is also checked because this runs from event handlers; if any piece is
            // missing, nothing is started.
            if (Configs.AppConfig == null || LicenseMonitor?.License == null || db == null || DataPortsMng == null) return;

            logger.Info("Starting services...");

            //Start
            if (DataPortsMng?.DataPortsJob.IsStarted == false)
            {
                DataPortsMng.DataPortsJob.SingleUnit = singleUnit;
                DataPortsMng.DataPortsJob.Start();
            }
            if (DataPortsMng?.DataPortsJob2.IsStarted == false)
            {
                DataPortsMng.DataPortsJob2.SingleUnit = singleUnit;
                DataPortsMng.DataPortsJob2.Start();
            }

            // Init only hooks the stream to its job's started and stopped events; the TCP listener
            // opens when the job raises JobStarted.
            if (Configs.AppConfig.DataStreamSettings.TcpIpIsEnabled && DataStream is not null && DataStream.IsStarted == false)
            {
                DataStream?.Init();
            }
            if (Configs.AppConfig.DataStreamSettings2.TcpIpIsEnabled && DataStream2 is not null && DataStream2.IsStarted == false)
            {
                DataStream2?.Init();
            }

            // Unlike the streams, Location is started directly.
            if (Configs.AppConfig.GPSSettings.SaveLocation && Location != null && Location.IsStarted == false)
            {
                Location?.Start();
            }
        }

        /// <summary>
        /// Awaits the first job's Stop, then the second's, and only then stops the streams and
        /// location; anything not started is skipped.
        /// </summary>
        private async Task Stop()
        {
            logger.Info("Stopping services...");

            //Stop
            if (DataPortsMng?.DataPortsJob.IsStarted ?? false)
            {
                await DataPortsMng.DataPortsJob.Stop();
            }
            if (DataPortsMng?.DataPortsJob2.IsStarted ?? false)
            {
                await DataPortsMng.DataPortsJob2.Stop();
            }

            if (DataStream?.IsStarted ?? false)
            {
                DataStream?.Stop();
            }
            if (DataStream2?.IsStarted ?? false)
            {
                DataStream2?.Stop();
            }

            if (Location?.IsStarted ?? false)
            {
                Location?.Stop();
            }
        }

        /// <summary>
        /// Creates all needed directories (only windows, on linux all directories are there correct)
        /// </summary>
        private void InitializeForWindows()
        {
            // Any failure is logged and swallowed, so Run goes on to read the configs even if a
            // folder or the file copy fails.
            try
            {
                //Create BaseDir if it not exist
                if (!Directory.Exists(Configs.AppSettings.BaseDir))
                {
                    Directory.CreateDirectory(Configs.AppSettings.BaseDir);
                }

                //Create config folder and copy HardwareConfig if not exist
                string hardwareConfigFilepath = Path.Combine(Configs.AppSettings.BaseDir, "config", "HardwareConfig.txt");
                // The default HardwareConfig.txt comes from the Data folder next to the executable
                // and is copied only when none exists, so an existing file is never overwritten.
                if (!File.Exists(hardwareConfigFilepath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(hardwareConfigFilepath)!);
                    string baseDir = AppContext.BaseDirectory;
                    string sourceFilepath = Path.Combine(baseDir, "Data", "HardwareConfig.txt");
                    File.Copy(sourceFilepath, hardwareConfigFilepath);
                }

                //Create configuration backup folder
                if (!Directory.Exists(Configs.AppSettings.SDir))
                {
                    Directory.CreateDirectory(Configs.AppSettings.SDir);
                    // The hCode file gets a new random GUID only when SDir itself is created; if
                    // SDir already exists, nothing is written.
                    File.WriteAllText(Path.Combine(Configs.AppSettings.SDir, "hCode"), Guid.NewGuid().ToString());
                }

                //Create db folder
                string dbFolder = Path.Combine(Configs.AppSettings.BaseDir, "db");
                if (!Directory.Exists(dbFolder))
                {
                    Directory.CreateDirectory(dbFolder);
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "CreateDirectories error.");
            }
        }

        /// <summary>
        /// Process all received messages to data-reader from named-pipe
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private object? NamedPipeProcessMessagess(namedpipe.NamedPipeRequest message)
        {
            // Null, and any request other than the two known types, is answered with null.
            if (message == null) return null;

            if (message is GetTotalChannelsRequest) //GetTotalChannelsRequest
            {
                return GetTotalChannels();
            }
            else if (message is SetNewValueRequest msg) //SetNewValueRequest
            {
                // The ACK is returned whether or not a matching channel was found or the write
                // worked, since SetNewValue reports nothing back.
                SetNewValue(msg.Connection, msg.ChannelId, msg.Value); //Without return
                return new ACK();
            }

            return null;
        }

        /// <summary>
        /// Get total channels of all jobs
        /// </summary>
        /// <returns></returns>
        public List<TotalChannelResponse> GetTotalChannels()
        {
            var softwareChannels = GetSoftwareTotalChannels();
            var gpioChannels = GetGpioTotalChannels();

            // Software channels come first, then GPIO channels; both lists cover the units of both
            // jobs.
            return softwareChannels.Concat(gpioChannels).ToList();
        }

        /// <summary>
        /// Get Software total channels of all jobs
        /// </summary>
        /// <returns></returns>
        public List<TotalChannelResponse> GetSoftwareTotalChannels()
        {
            var resultList = new List<TotalChannelResponse>();
            // Returns an empty list until Run has created DataPortsMng.
            if (DataPortsMng == null) return resultList;

            var allUnits = DataPortsMng.DataPortsJob.Units.Concat(DataPortsMng.DataPortsJob2.Units); //Units from DataPortsJob1 & 2
            foreach (var unit in allUnits)
            {
                foreach (var channel in unit.Channels)
                {
                    // Only virtual channels count as software channels. Their value comes from
                    // GetValue(false) and is turned to text with float.ToString, which uses the
                    // current culture's decimal separator.
                    if (channel.ChannelConfig.DataType == ChannelDataTypes.VirtualChannel)
                    {
                        resultList.Add(
                            new TotalChannelResponse()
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
            return resultList;
        }

        /// <summary>
        /// Get Gpio total channels of all jobs
        /// </summary>
        /// <returns></returns>
        public List<TotalChannelResponse> GetGpioTotalChannels()
        {
            var resultList = new List<TotalChannelResponse>();
            if (DataPortsMng == null) return resultList;

            var allUnits = DataPortsMng.DataPortsJob.Units.Concat(DataPortsMng.DataPortsJob2.Units); //Units from DataPortsJob1 & 2
            foreach (var unit in allUnits)
            {
                if (unit.DataPort.PortConfig.PortType == DataPortTypes.AsciiFile)
                {
                    var portConfig = (PortConfig_AsciiFile)unit.DataPort.PortConfig;
                    //Only for the Gpio unit
                    var gpioPath = Path.Combine(Configs.AppSettings.BaseDir, "gpio", "gpio_data");
                    var gpiosPath = Path.Combine(Configs.AppSettings.BaseDir, "gpio", "gpios");
                    // A unit counts as the GPIO unit only when its ASCII file resolves to
                    // BaseDir/gpio/gpio_data and it has more than one channel; both paths are
                    // normalised with GetFullPath before they are compared.
                    if (Path.GetFullPath(portConfig.Filepath) == Path.GetFullPath(gpioPath) && unit.Channels.Count > 1)
                    {
                        foreach (var channel in unit.Channels)
                        {
                            var channelConfig = (ChannelConfig_Ascii)channel.ChannelConfig;
                            // Only even positions from 2 up are reported. Position 0 is skipped
                            // here; position 4 gives (4-2)%2 = 0 and is kept; position 3 gives 1
                            // and position 1 gives -1, so both are skipped.
                            if (channelConfig.Position == 0) continue;
                            if ((channelConfig.Position - 2) % 2 != 0) continue; //Only position 2,4,6...

                            resultList.Add(
                                new TotalChannelResponse()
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
            }
            return resultList;
        }

        /// <summary>
        /// Set new ChannelValue<br/>
        /// (1) DataTypes Software -> new value will be set<br/>
        /// (2) Gpio value -> new value will be written to the file for gpio_2_total, ... (Path: C:/VELRINIX-CloudExport/gpio/gpio_2_total)
        /// </summary>
        private void SetNewValue(string connection, string channelId, float newValue)
        {
            // Returns silently when either job has no DataPorts list yet, even if the channel
            // belongs to the other job.
            if (DataPortsMng == null || DataPortsMng.DataPortsJob.DataPorts == null || DataPortsMng.DataPortsJob2.DataPorts == null) return;

            try
            {
                var allDataPorts = DataPortsMng.DataPortsJob.DataPorts.Concat(DataPortsMng.DataPortsJob2.DataPorts); //DataPorts from DataPortsJob1 & 2
                foreach (var dataPort in allDataPorts)
                {
                    foreach (var unit in dataPort.Units)
                    {
                        foreach (var channel in unit.Channels)
                        {
                            // A match needs both the unit's connection and the channel's UId.
                            if (unit.Connection == connection && channel.ChannelConfig.ChannelUId == channelId) //Found
                            {
                                if (channel.ChannelConfig.DataType == ChannelDataTypes.VirtualChannel) //Set Software values
                                {
                                    logger.Info($"Set new value. Channel: {connection}/{channelId}, Value: {newValue}");
                                    // The value is divided by the channel's Factor before it is
                                    // stored, so 120 with Factor 60 stores 2. First throws when no
                                    // parsed entry has this ChannelConfig, and that lands in the
                                    // catch below.
                                    unit.DataPort.DataParser.ParsedData.First(p => p.ChannelConfig == channel.ChannelConfig).ResetValue(DateTime.UtcNow, newValue / channel.ChannelConfig.Factor);
                                }
                                else if (unit.DataPort.PortConfig.PortType == DataPortTypes.AsciiFile) //Set Gpio total value
                                {
                                    var portConfig = (PortConfig_AsciiFile)unit.DataPort.PortConfig;
                                    //Only for the Gpio unit
                                    var gpioPath = Path.Combine(Configs.AppSettings.BaseDir, "gpio", "gpio_data");
                                    var gpiosPath = Path.Combine(Configs.AppSettings.BaseDir, "gpio", "gpios");
                                    if (Path.GetFullPath(portConfig.Filepath) == Path.GetFullPath(gpioPath) && unit.Channels.Count > 1)
                                    {
                                        var portConfigChannel = (ChannelConfig_Ascii)channel.ChannelConfig;
                                        //Read pin-configuration from file
                                        var pinsFilePins = ParseGpiosFile(gpiosPath);

                                        //Set the new total-time
                                        var channelPortTypeIndex = (portConfigChannel.Position - 2) / 2; //Position: 2,4,6,...
                                        if (channelPortTypeIndex >= 0 && channelPortTypeIndex < pinsFilePins.Count)
                                        {
                                            logger.Info($"Set new value. Channel: {connection}/{channelId}, Value: {newValue}");
                                            var pHourTotalFilePath = Path.Combine(Configs.AppSettings.BaseDir, "gpio", $"gpio_{pinsFilePins[channelPortTypeIndex]}_total");
                                            // Commas are replaced with dots, so the file always
                                            // holds a dot decimal separator; in a comma culture
                                            // 1.5 is written as "1.5", not "1,5".
                                            File.WriteAllText(pHourTotalFilePath, (newValue / channel.ChannelConfig.Factor).ToString().Replace(",", "."));
                                        }
                                    }
                                }
                                // The break leaves only this unit's channel loop; the remaining
                                // units and ports are still searched, so every unit with a
                                // matching connection and channel UId is updated.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing parsed entry or a failed file write, is logged
                // and not passed on to the named-pipe caller.
                logger.Error(ex, "Save new value error. Channel " + connection + "/" + channelId);
            }
        }

        /// <summary>
        /// Parse PINS="" from /opt/local/velrinix/gpio/gpios to List<int>
        /// </summary>
        /// <param name="filepath">Path: /opt/local/velrinix/gpio/gpios</param>
        /// <returns></returns>
        private List<int> ParseGpiosFile(string filepath)
        {
            var gpioPins = new List<int>();
            try
            {
                var lines = File.ReadAllLines(filepath);
                foreach (var line in lines)
                {
                    // Only the first line starting with PINS= is used.
                    if (line.StartsWith("PINS="))
                    {
                        // Substring(5) drops the PINS= prefix and Trim removes the surrounding
                        // quotes. Tokens are split on single spaces, and any that are not
                        // integers, such as empty ones from double spaces, are skipped; PINS="17
                        // 27 22" yields 17, 27, 22.
                        var pinsLine = line.Substring(5).Trim('"');
                        var pinValues = pinsLine.Split(' ');
                        foreach (var pinValue in pinValues)
                        {
                            if (int.TryParse(pinValue, out int result))
                            {
                                gpioPins.Add(result);
                            }
                        }
                        break; // Stop after finding the first PINS line
                    }
                }

                return gpioPins;
            }
            catch (Exception ex)
            {
                // Only ReadAllLines can fail here, so the list is empty on error and SetNewValue
                // writes nothing.
                logger.Error(ex, $"ParsePinsFile error");
                return gpioPins;
            }
        }
    }
}
