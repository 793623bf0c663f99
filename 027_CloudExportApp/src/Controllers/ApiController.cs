/*
 * Exposes an authorized HTTP API under the "api" route. Clients can read live channel values, GPS
 * coordinates, job status and database figures, manage job properties, start and stop jobs,
 * download or upload the config and license files, fetch logs, and drive Docker containers on the
 * host. Each action reads or writes through the injected repositories, the DBWriter, the
 * DataPortsMng job registry, the LicenseMonitor or the DockerApiClient, and most wrap their work
 * in try/catch so failures are logged and answered with 400. Job-scoped actions first map a
 * configured job number to a database job id through DataPortsMng. File downloads and uploads go
 * through the NonAction helpers at the end, which open streams, zip log folders and keep a backup
 * copy while overwriting config files.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CloudExport.Common;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using CloudExport.Common.Models.UDP;
using CloudExport.Common.Models.WebServerApi;
using CloudExport.DataReader;
using CloudExport.DBLayer.Repositories.Interfaces;
using CloudExport.Common.Models.ProcessingService;
using Docker.DotNet.Models;
using CloudExport.Common.Extensions;
using CloudExport.Common.Docker;
using CloudExport.App.Services.Interfaces;

namespace CloudExport.App.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller, and the ApiController attribute makes
    /// model-binding failures, such as a non-numeric value for an int route segment, return 400
    /// before the action body runs.
    /// </summary>
    [Authorize]
    [Route("api")]
    [ApiController]
    public class ApiController : ControllerBase
    {
        /// <summary>
        /// Allowed characters for the Docker name and argument segments are letters, digits and _ .
        /// : / @ -. The * quantifier lets an empty string match. For example, "repo/image:1.0"
        /// passes, while "a b" or "x;y" fails because of the space or semicolon.
        /// </summary>
        private static readonly Regex SafeDockerArgumentRegex = new Regex(@"^[A-Za-z0-9_.:/@-]*$");

        private readonly ILogger<ApiController> _logger;
        private readonly IJobRepository _jobRepository;
        private readonly IChannelDataRepository _channelDataRepository;
        private readonly IGPSRepository _gpsRepository;
        /// <summary>
        /// BaseDir is the root under which the config and logs folders are resolved. AppConfig and
        /// HardwareConfig are checked for null in several actions because they may not be loaded
        /// yet.
        /// </summary>
        private readonly AppSettingsExtended _appSettings;
        /// <summary>
        /// Holds the current license id and license, which GetDeviceInfo reports; PostLicenseId
        /// hands it a new id to download and validate.
        /// </summary>
        private readonly LicenseMonitor _licenseMonitor;
        private readonly IUnitRepository _unitRepository;
        private readonly IChannelRepository channelRepository;
        private readonly IDbInfoRepository _dbInfoRepository;
        private readonly ILogsRepository _logsRepository;
        private readonly IJobPropertiesRepository _jobPropertiesRepository;
        /// <summary>
        /// Write side used for upserting and removing job properties and for marking jobs for
        /// deletion; each call reports success as a bool.
        /// </summary>
        private readonly IDBWriter dbWriter;
        private readonly DockerApiClient _dockerApiClient;
        /// <summary>
        /// Registry of data-port jobs. It maps a configured job number to an object that carries
        /// the database Job, an IsStarted flag and Start/Stop. It also serves the total channel
        /// count and applies values written to channels.
        /// </summary>
        private readonly DataPortsMng _dataPortsMng;
        /// <summary>
        /// Log target that GetLogs2 reads entries from, as opposed to the on-disk log folders that
        /// GetLogs zips.
        /// </summary>
        private readonly NLogTarget _nLogTarget;
        private readonly ISshTunnelService _sshTunnelService;

        /// <summary>
        /// All dependencies come from dependency injection; the constructor only stores them and
        /// does no work of its own.
        /// </summary>
        public ApiController(ILogger<ApiController> logger, IJobRepository jobRepository, 
            IUnitRepository unitRepository, IChannelRepository channelRepository, 
            IChannelDataRepository channelDataRepository, 
            IDbInfoRepository dbInfoRepository, IGPSRepository gpsRepository, 
            ILogsRepository logsRepository, IJobPropertiesRepository jobPropertiesRepository,
            AppSettingsExtended appSettings, LicenseMonitor licenseMonitor, IDBWriter dbWriter,
            DockerApiClient dockerApiClient, DataPortsMng dataPortsMng, NLogTarget nLogTarget,
            ISshTunnelService sshTunnelService)
        {
            _logger = logger;
            _jobRepository = jobRepository;
            _unitRepository = unitRepository;
            this.channelRepository = channelRepository;
            _channelDataRepository = channelDataRepository;
            _dbInfoRepository = dbInfoRepository;
            _gpsRepository = gpsRepository;
            _logsRepository = logsRepository;
            _jobPropertiesRepository = jobPropertiesRepository;
            _appSettings = appSettings;
            _licenseMonitor = licenseMonitor;
            this.dbWriter = dbWriter;
            _dockerApiClient = dockerApiClient;
            _dataPortsMng = dataPortsMng;
            _nLogTarget = nLogTarget;
            _sshTunnelService = sshTunnelService;
        }

        /// <summary>
        /// Returns the latest values of the channels for the database job behind a configured job
        /// number. When AppConfig has not been loaded the answer is 400. When the job is disabled
        /// or not registered, the answer is still 200, with a null body.
        /// </summary>
        [HttpGet("channelsdata/{jobNr}")]
        public async Task<IActionResult> GetChannelsData(int? jobNr)
        {
            try
            {
                IEnumerable<DBLayer.Entities.ChannelData> data = null;
                if (_appSettings.AppConfig != null)
                {
                    // The ?. chain yields null when the manager is absent or no job is registered
                    // under this number, which leaves data null below.
                    var job = _dataPortsMng?.GetDataPortsJob(jobNr)?.Job;
                    var jobSettings = _appSettings.AppConfig.GetJobSettings(jobNr);
                    // Both conditions must hold before the repository is queried with the database
                    // Job.Id, not with the job number from the route.
                    if (jobSettings.IsEnabled == true && job != null)
                        data = await _channelDataRepository.ReadLastValuesByJobAndUnitIds(job.Id);
                    return Ok(data);
                }
                _logger.LogError("GetChannelsData error, AppConfig or Jobs not ready");
                return BadRequest("GetChannelsData error, AppConfig or Jobs not ready");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReadChannelsData error!");
                return BadRequest("ReadChannelsData error!");
            }
        }

        /// <summary>
        /// A null count from the manager is treated as unavailable and answered with 400 instead of
        /// an empty 200.
        /// </summary>
        [HttpGet("totalchannels")]
        public IActionResult GetTotalChannels()
        {
            try
            {
                var totalChannels = _dataPortsMng.GetTotalChannels();
                if (totalChannels != null)
                    return Ok(totalChannels);
                return BadRequest("GetTotalChannels!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetTotalChannels error!");
                return BadRequest("GetTotalChannels error!");
            }
        }

        [HttpGet("gpsdata")]
        public async Task<IActionResult> GetGpsData()
        {
            try
            {
                // Returns whatever the repository reports as the most recent coordinates; errors
                // become 400.
                var GpsData = await _gpsRepository.ReadLastGPSCoords();
                return Ok(GpsData);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReadGpsData error error!");
                return BadRequest("ReadGpsData error error!");
            }
        }

        /// <summary>
        /// Streams BaseDir/config/AppConfig.json as a download through GetFileToUpload, which
        /// answers 404 when the file does not exist.
        /// </summary>
        [HttpGet("appconfig")]
        public IActionResult GetAppConfig()
        {
            string appConfigFilePath = Path.Combine(_appSettings.BaseDir, "config", "AppConfig.json");
            return GetFileToUpload(appConfigFilePath);
        }

        /// <summary>
        /// Same as GetAppConfig for BaseDir/config/LicenseFile.json.
        /// </summary>
        [HttpGet("licensefile")]
        public IActionResult GetLicenseFile()
        {
            string licenceFilePath = Path.Combine(_appSettings.BaseDir, "config", "LicenseFile.json");
            return GetFileToUpload(licenceFilePath);
        }

        [HttpGet("logs/{logType}")]
        public IActionResult GetLogs(string logType)
        {
            // The "logs-" prefix is added here and stripped again by PackDirectoryToZip. For
            // example, logType "app" selects BaseDir/logs/app and returns it zipped.
            string key = "logs-" + logType;
            return PackAndGetLogFilesToUpload(key);
        }

        [HttpGet("logs2/{maxLines}")]
        public IActionResult GetLogs2(int maxLines)
        {
            // Returns entries from the NLog target as JSON rather than as a file, passing maxLines
            // straight through.
            var logs = _nLogTarget.GetLogs(maxLines);
            return Ok(logs);
        }

        [HttpGet("dblogs/{maxLines}")]
        public async Task<IActionResult> GetDbLogs(int maxLines)
        {
            // Database-stored log entries, with maxLines passed unchanged to the repository.
            var logs = await _logsRepository.GetLogs(maxLines);
            return Ok(logs);
        }

        /// <summary>
        /// The four routes bind one to four path segments, and absent segments keep their defaults:
        /// empty strings and 0. Because arg2 is an int, a non-numeric fourth segment fails binding
        /// with 400. The command segment selects a switch branch. Most branches get their command
        /// text from DockerCommands, and the rest build it from the verb and name.
        /// </summary>
        [HttpPost("docker/{command}")]
        [HttpPost("docker/{command}/{imageOrContainerName}")]
        [HttpPost("docker/{command}/{imageOrContainerName}/{arg}")]
        [HttpPost("docker/{command}/{imageOrContainerName}/{arg}/{arg2}")]
        public async Task<IActionResult> DockerCommand(string command, string imageOrContainerName = "", string arg = "", int arg2 = 0)
        {
            // Docker requests are refused on Windows before any argument check.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return BadRequest("Docker operations not supported on Windows OS");
            }
            // Both string segments must pass the whitelist before any branch runs. The command
            // segment only has to match a case label, and arg2 is already an integer.
            if (!IsSafeDockerArgument(imageOrContainerName) || !IsSafeDockerArgument(arg))
            {
                _logger.LogError("DockerCommand error, invalid argument");
                return BadRequest("Invalid argument.");
            }
                try
            {
                switch (command)
                {
                    //ps: Get containers
                    case "ps":
                        // Names are reported with Docker's leading slash trimmed, so
                        // "/ssh-tunnel-device" becomes "ssh-tunnel-device", and IsRunning is true
                        // only for the state string "running".
                        var containers = await _dockerApiClient.GetListContainersAsync(true);
                        var response = new List<ContainerStateResponse>();
                        foreach (var container in containers)
                        {
                            response.Add(new ContainerStateResponse
                            {
                                Name = container.Names.Count > 0 ? container.Names[0].Trim('/') : "",
                                ImageName = container.Image,
                                CreatedAt = container.Created,
                                IsRunning = container.State == "running",
                                Info = container.Status
                            });
                        }
                        return Ok(response);

                    //pull: Pull a different version
                    case "pull":
                        if (string.IsNullOrWhiteSpace(imageOrContainerName))
                            return BadRequest("Image is not defined.");

                        // DockerCommands turns the verb, image and arg into command text. A false
                        // return means the combination is unsupported and is answered with 400
                        // without executing anything.
                        if (DockerCommands.TryGetCommand(command, imageOrContainerName, arg, out string? command_pull))
                        {
                            _logger.LogInformation("COMMAND: " + command_pull);
                            // The pull is given 120000 ms, two minutes, to finish.
                            var result = await _dockerApiClient.ExecuteDockerCommandAsync(command_pull ?? "", true, 120000);
                            return Ok(result);
                        }
                        else
                        {
                            _logger.LogError($"Unsupported command: {command}/{imageOrContainerName}/{arg}");
                            return BadRequest($"Unsupported command: {command}/{imageOrContainerName}/{arg}");
                        }

                    //run: Run image container
                    case "run":
                        if (string.IsNullOrWhiteSpace(imageOrContainerName))
                            return BadRequest("Image is not defined.");

                        // The lookup key is the verb joined to the image name with hyphens turned
                        // into underscores. For example, "run" with "ssh-tunnel-device" looks up
                        // "run_ssh_tunnel_device". An image with no entry under that key is
                        // rejected, and arg2 is forwarded only on this path.
                        command = command + "_" + imageOrContainerName.Replace("-", "_");
                        if (DockerCommands.TryGetCommand(command, imageOrContainerName, arg, out string? command_run, arg2))
                        {
                            _logger.LogInformation("COMMAND: " + command_run);
                            string result = await _dockerApiClient.ExecuteDockerCommandAsync(command_run ?? "", false, 120000);
                            return Ok(result);
                        }
                        else
                        {
                            _logger.LogError($"Unsupported command: {command}/{imageOrContainerName}/{arg}/{arg2}");
                            return BadRequest($"Unsupported command: {command}/{imageOrContainerName}/{arg}/{arg2}");
                        }

                    //update: pull, remove and run
                    case "update":
                        // Builds pull, force_remove and run commands for the same image and passes
                        // them as one ordered list, so the container is recreated from the freshly
                        // pulled image. If any of the three lookups fails, nothing is executed.
                        // The run lookup here does not receive arg2.
                        if (string.IsNullOrWhiteSpace(imageOrContainerName))
                            return BadRequest("Image is not defined.");
                        if (DockerCommands.TryGetCommand("pull", imageOrContainerName, arg, out string? command_pull2))
                        {
                            if (DockerCommands.TryGetCommand("force_remove", imageOrContainerName, arg, out string? command_remove))
                            {
                                command = "run_" + imageOrContainerName.Replace("-", "_");
                                if (DockerCommands.TryGetCommand(command, imageOrContainerName, arg, out string? command_run2))
                                {
                                    _logger.LogInformation($"COMMAND: {command_pull2};{command_remove};{command_run2}");
                                    string result = await _dockerApiClient.ExecuteDockerCommandAsync(new List<string>() { command_pull2 ?? "", command_remove ?? "", command_run2 ?? "" }, false, 120000);
                                    return Ok(result);
                                }
                            }
                        }
                        // command holds the run_ key only when the first two lookups succeeded;
                        // otherwise it is still "update", and that is what gets logged and
                        // returned.
                        _logger.LogError($"Unsupported command: {command}/{imageOrContainerName}/{arg}");
                        return BadRequest($"Unsupported command: {command}/{imageOrContainerName}/{arg}");

                    //start: Start a container
                    //stop: Stop a container
                    case "start":
                    case "stop":
                    case "restart":
                        // start, stop and restart build the text directly as verb plus name, for
                        // example "restart web". There is no DockerCommands lookup, and the
                        // timeout is 15 seconds.
                        string command_startOrStopOrRestart = command + " " + imageOrContainerName;
                        string result2 = await _dockerApiClient.ExecuteDockerCommandAsync(command_startOrStopOrRestart ?? "", false, 15000);
                        return Ok(result2);

                    //force_remove: Remove a container
                    case "force_remove":
                        // Removal uses the same "force_remove" key that the update branch uses,
                        // with a 10 second timeout.
                        if (DockerCommands.TryGetCommand(command, imageOrContainerName, arg, out string? command_remove2))
                        {
                            string result = await _dockerApiClient.ExecuteDockerCommandAsync(command_remove2 ?? "", true, 10000);
                            return Ok(result);
                        }
                        else
                        {
                            _logger.LogError($"Unsupported command: {command}/{imageOrContainerName}/{arg}");
                            return BadRequest($"Unsupported command: {command}/{imageOrContainerName}/{arg}");
                        }

                    //logs: Get container logs
                    case "logs":
                        // A non-empty arg becomes a tail count. For example, name "web" with arg
                        // "100" gives "logs --tail 100 web", while no arg gives "logs web".
                        string command_logs = string.IsNullOrEmpty(arg) ? command + " " + imageOrContainerName : $"{command} --tail {arg} {imageOrContainerName}";
                        var result4 = await _dockerApiClient.ExecuteDockerCommandAsync(command_logs ?? "", false, 5000);
                        return Ok(result4);

                    //error
                    default:
                        _logger.LogError($"Unsupported command: {command}/{imageOrContainerName}/{arg}");
                        // Unknown verbs are logged with their arguments, but the response only
                        // says the command is unsupported.
                        return BadRequest("Unsupported command.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Execute DockerCommand error");
                // Unlike the other actions, Docker failures return 500 with the exception message
                // appended.
                return StatusCode(500, "An error occurred processing your request. " + ex.Message);
            }
        }

        /// <summary>
        /// An empty or null value is accepted because optional segments default to an empty string.
        /// Any other value must match SafeDockerArgumentRegex from start to end.
        /// </summary>
        private static bool IsSafeDockerArgument(string value)
        {
            return string.IsNullOrEmpty(value) || SafeDockerArgumentRegex.IsMatch(value);
        }

        [HttpGet("device/Info")]
        public IActionResult GetDeviceInfo()
        {
            try
            {
                // Missing HardwareConfig or license data becomes empty strings, so the response
                // shape never changes. The last argument tells the client whether AppConfig has
                // been loaded.
                var deviceInfo = new DiscoverResponse(
                    _appSettings.HardwareConfig != null ? _appSettings.HardwareConfig.DeviceName : "",
                    _appSettings.HardwareConfig != null ? _appSettings.HardwareConfig.HardwareCode : "",
                    _licenseMonitor.LicenseId != null ? _licenseMonitor.LicenseId : "",
                    _licenseMonitor?.License?.LicenseName != null ? _licenseMonitor.License.LicenseName : "",
                    _appSettings.AppConfig != null);
                return Ok(deviceInfo);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetDeviceInfo error!");
                return BadRequest();
            }
        }

        /// <summary>
        /// HardwareConfig fields are filled only when it is loaded, and the other fields keep their
        /// defaults. Both the current size and the job count are always queried.
        /// </summary>
        [HttpGet("db/info")]
        public async Task<IActionResult> GetDbLogInformation()
        {
            try
            {
                var dbInfo = new DbInfoResponse();
                if (_appSettings.HardwareConfig != null)
                {
                   dbInfo.DbType = _appSettings.HardwareConfig.DbType.ToString();
                   // The cast to long applies before the multiplications, so large limits do not
                   // overflow int. The conversion uses decimal factors: MaxDBSizeMB 512 gives
                   // 512000000 bytes.
                   dbInfo.DbSizeLimitBytes = (long)_appSettings.HardwareConfig.MaxDBSizeMB*1000*1000;
                   dbInfo.DbStorage = _appSettings.HardwareConfig.DbStorage.ToString();
                   dbInfo.SdPartition = _appSettings.HardwareConfig.SdPartition;
                   dbInfo.SdMountPoint = _appSettings.HardwareConfig.SdMountPoint;
                }
                long? dbLogInformation = await _dbInfoRepository.GetDbSizeBytesAsync();
                // -1 marks an unknown size when the repository returns null; the job count below
                // uses the same marker.
                dbInfo.CurrentDbSizeBytes = dbLogInformation ?? -1;

                int? jobCount = await _jobRepository.JobCount();
                dbInfo.NumberOfJobs = jobCount.HasValue ? (int)jobCount : -1;

                return Ok(dbInfo);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReadDbLogInformation error!");
                return BadRequest();
            }
        }

        [HttpGet("db/joblist")]
        public async Task<IActionResult> GetJobList()
        {
            try
            {
                // Returns the job list exactly as the repository reads it; failures become an
                // empty 400.
                var jobs = await _jobRepository.ReadJobList();
                return Ok(jobs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReadDbLogInformation error!");
                return BadRequest();
            }
        }

        /// <summary>
        /// One route addresses the job by its configured number and resolves the database id
        /// through DataPortsMng. The other passes the database id directly. A nonzero jobId takes
        /// precedence. If neither yields a positive id, the answer is 400.
        /// </summary>
        [HttpGet("job/{jobNr}/properties")]
        [HttpGet("job/properties/{jobId}")]
        public async Task<IActionResult> GetJobProperties(int jobNr = 0, int jobId = 0)
        {
            try
            {
                int id = 0;
                if (jobId == 0)
                {
                    var job = _dataPortsMng?.GetDataPortsJob(jobNr)?.Job;
                    if (job != null) id = job.Id;
                }
                else
                {
                    id = jobId;
                }
                if (id > 0)
                {
                    // The resolved database id, not the route's job number, is what the repository
                    // queries.
                    var jobProperties = await _jobPropertiesRepository.ReadJobProperties(id);
                    return Ok(jobProperties);
                }
                return BadRequest("GetJobProperties error!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetJobProperties error!");
                return BadRequest("GetJobProperties error!");
            }
        }

        /// <summary>
        /// Resolves the job id the same way as GetJobProperties, then overwrites the body's JobId
        /// with it, so a client cannot attach the property to a different job through the body.
        /// </summary>
        [HttpPost("job/{jobNr}/upsertproperty")]
        [HttpPost("job/upsertproperty/{jobId}")]
        public async Task<IActionResult> UpsertJobProperty([FromBody] DBLayer.Entities.JobProperty jobProperty, int jobNr = 0, int jobId = 0)
        {
            try
            {
                int id = 0;
                if (jobId == 0)
                {
                    var job = _dataPortsMng?.GetDataPortsJob(jobNr)?.Job;
                    if (job != null) id = job.Id;
                }
                else
                {
                    id = jobId;
                }
                if (id > 0)
                {
                    jobProperty.JobId = id;
                    // A zero ModificationDateTime means none was supplied, so it is stamped with
                    // the current UTC time through ToUnixTime before the upsert.
                    if (jobProperty.ModificationDateTime == 0)
                        jobProperty.ModificationDateTime = DateTime.UtcNow.ToUnixTime();
                    // A false return from the writer falls through to the same 400 as an
                    // unresolved job.
                    if (await dbWriter.UpsertJobPropertyAsync(jobProperty))
                        return Ok();
                }
                return BadRequest("UpsertJobProperty error");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpsertJobProperty error");
                return BadRequest("UpsertJobProperty error " + ex.Message);
            }
        }

        /// <summary>
        /// id is the property's own id, not a job id. Non-positive values are rejected without
        /// touching the database.
        /// </summary>
        [HttpDelete("job/deleteproperty/{id}")]
        public async Task<IActionResult> DeleteProperty(int id)
        {
            try
            {
                if (id > 0)
                {
                    if (await dbWriter.RemoveJobPropertyByIdAsync(id))
                        return Ok();
                }
                return BadRequest("DeleteProperty error");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DeleteProperty error!");
                return BadRequest("DeleteProperty error");
            }
        }

        /// <summary>
        /// Settings for the job number must exist, but the job itself need not be registered. An
        /// unregistered job is reported with its enabled flag and start mode, while IsStarted, Name
        /// and StartDateTime keep their defaults.
        /// </summary>
        [HttpGet("job/{jobNr}/status")]
        public IActionResult GetJobStatus(int jobNr)
        {
            try
            {
                var dataPortsJob = _dataPortsMng?.GetDataPortsJob(jobNr);
                var jobSettings = _appSettings?.AppConfig?.GetJobSettings(jobNr);
                var jobStatus = new JobStatusResponse();
                if (jobSettings == null)
                {
                    _logger.LogError("GetJobStatus error, JobSettings not ready");
                    return BadRequest("GetJobStatus error, JobSettings not ready");
                }
                jobStatus.IsEnabled = jobSettings.IsEnabled;
                jobStatus.StartMode = jobSettings.StartMode.ToString();
                if (dataPortsJob != null)
                {
                    jobStatus.IsStarted = dataPortsJob.IsStarted;
                    if (dataPortsJob?.Job != null)
                    {
                        jobStatus.Name = dataPortsJob.Job.Name;
                        jobStatus.StartDateTime = dataPortsJob.Job.StartTime;
                    }
                }
                return Ok(jobStatus);
            }
            catch (Exception ex) 
            {
                _logger.LogError(ex, "GetJobStatus error!");
                return BadRequest();
            }
        }

        [HttpPost("licenseid")]
        public async Task<IActionResult> PostLicenseId([FromBody] LicenseIdRequest request)
        {
            string licenseId = request.LicenseId;
            try
            {
                // Only a non-empty id of exactly 8 characters is accepted. Its content is not
                // otherwise checked.
                if (string.IsNullOrEmpty(licenseId) || licenseId.Length!= 8)
                {
                    _logger.LogError("PostLicenseId error, Invalid licenseId provided");
                    return BadRequest("Invalid licenseId provided.");
                }
                string filePath = Path.Combine(_appSettings.BaseDir, "config", "LicenseId.txt");
                // The id is persisted before the monitor is called, so config/LicenseId.txt holds
                // the new id even if downloading or validating the license throws.
                System.IO.File.WriteAllText(filePath, licenseId);
                _logger.LogInformation("License id updated to: " + licenseId);
                await _licenseMonitor.AssignLicenseIdDownloadAndValidateLicense(licenseId);

                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PostLicenseId error");
                return BadRequest("PostLicenseId error " + ex.Message);
            }
        }

        [HttpPost("licensefile")]
        public async Task<IActionResult> PostLicenseFile(IFormFile licenseFile)
        {
            // Thin route wrapper; all checks and the backup handling live in UpdateLicenseFile.
            return await UpdateLicenseFile(licenseFile);
        }

        [HttpPost("appconfig")]
        public async Task<IActionResult> PostAppConfig(IFormFile appconfig)
        {
            // Thin route wrapper; all checks and the backup handling live in UpdateAppConfig.
            return await UpdateAppConfig(appconfig);
        }
        
        [HttpPost("runsshtunnel")]
        public async Task<IActionResult> RunSshTunnel([FromBody] OpenSshTunnelMessage request)
        {
            try
            {
                // A certificate is the only field checked here; everything else in the message
                // goes to the service unchanged.
                if (String.IsNullOrEmpty(request.Certificate))
                    return BadRequest("Missing certificate");
                // The value returned by the service is not inspected. Any completion without an
                // exception is answered with an empty 200.
                var result = await _sshTunnelService.RunSshTunnelAsync(request);
                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RunSshTunnel error");
                return BadRequest("RunSshTunnel error " + ex.Message);
            }
        }

        [HttpPost("stopsshtunnel")]
        public async Task<IActionResult> StopSshTunnel()
        {
            // Stopping reuses the Docker action with a fixed container name. It therefore passes
            // through the same Windows and whitelist checks and the plain "stop ssh-tunnel-device"
            // branch.
            var result = await DockerCommand("stop", "ssh-tunnel-device");
            return result;
        }

        [HttpPost("setnewvalue")]
        public IActionResult PostSetNewValue([FromBody] SetNewValueRequest request)
        {
            try
            {
                // The connection, channel id and value go to the manager unchanged; a false return
                // becomes 400.
                if (_dataPortsMng.SetNewValue(request.Connection, request.ChannelId, request.Value))
                    return Ok();
                return BadRequest("PostSetNewValue error");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PostSetNewValue error");
                return BadRequest("PostSetNewValue error " + ex.Message);
            }
        }

        /// <summary>
        /// Only "start" and "stop" are accepted. Start is called without awaiting, while stop is
        /// awaited. If GetDataPortsJob returns null, the call throws and the catch answers 400 with
        /// the exception message.
        /// </summary>
        [HttpPost("job/{jobNr}/{command}")]
        public async Task<IActionResult> PostJobCommand(int jobNr, string command)
        {
            try
            {
                var DataPortJob = _dataPortsMng.GetDataPortsJob(jobNr);
                if (command == "start")
                {
                    DataPortJob.Start();
                    return Ok();
                }
                else if (command == "stop")
                {
                    await DataPortJob.Stop();
                    return Ok();
                }
                return BadRequest("PostJobCommand Unsupported command " + command);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PostJobCommand error");
                return BadRequest("PostJobCommand error " + ex.Message);
            }
        }

        [HttpDelete("db/deletejobs/{ids}")]
        public async Task<IActionResult> DeleteJobs(string ids)
        {
            try
            {
                // ids is a comma-separated list such as "3,7,12". Parsing is all-or-nothing, so a
                // non-numeric or empty entry throws and the request becomes 400 before any job is
                // marked.
                int[] idArray = ids.Split(',').Select(int.Parse).ToArray();
                if (idArray.Length > 0)
                {
                    // Jobs are marked one by one in list order, and the loop stops at the first
                    // failure. For example, with "3,7,12" a failure on 7 leaves 3 marked and 12
                    // untouched.
                    foreach (int id in idArray)
                    {
                        if (!await dbWriter.MarkJobAsToDeleteAsync(id))
                        {
                            return BadRequest($"MarkJobAsToDeleteAsync with id {id} error");
                        }
                    }
                    // 204 is the answer for success; the jobs are only marked here and removed
                    // elsewhere.
                    return NoContent();
                }
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MarkJobAsToDeleteAsync error!");
                return BadRequest("MarkJobAsToDeleteAsync error. Jobs to remove " + ids);
            }
        }

        /// <summary>
        /// Returns 404 both for a missing log folder and for a log type rejected by the path check.
        /// On success the zip is opened for reading and handed to File(). The OnCompleted callback
        /// disposes that stream and deletes the zip after the response has been sent. The callback
        /// swallows any error there, so cleanup cannot alter a response already sent.
        /// </summary>
        [NonAction]
        public IActionResult PackAndGetLogFilesToUpload(string key)
        {
            bool packed = PackDirectoryToZip(key, out string zipFilePath);
            if (packed)
            {
                var fileStream = new FileStream(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                Response.OnCompleted(() =>
                {
                    try { fileStream.Dispose(); System.IO.File.Delete(zipFilePath); } catch { }
                    return Task.CompletedTask;
                });
                string contentType = "application/zip";
                string fileName = Path.GetFileName(zipFilePath);
                return File(fileStream, contentType, fileName);
            }
            return NotFound();
        }

        /// <summary>
        /// key must start with a five-character prefix such as "logs-", which Substring(5) drops,
        /// so "logs-app" gives subfolder "app". A shorter key throws, and the catch returns false.
        /// The archive is written next to the folder, for example BaseDir/logs/app-logs.zip.
        /// </summary>
        [NonAction]
        public bool PackDirectoryToZip(string key, out string zipFilePath)
        {
            // Assigned before the try so the out parameter has a value on every return path,
            // including the early false returns.
            zipFilePath = "";
            try
            {
                var subfolder = key.Substring(5);
                var directoryPath = Path.Combine(_appSettings.BaseDir,"logs", subfolder);
                // The resolved folder must lie strictly under BaseDir/logs before anything is read
                // or deleted, so a logType containing ".." or an absolute path is refused.
                if (!IsInsideLogsDirectory(directoryPath))
                {
                    _logger.LogError("PackDirectoryToZip error, invalid log type");
                    return false;
                }

                zipFilePath = directoryPath + "-logs.zip";
                if (!Directory.Exists(directoryPath))
                {
                    return false;
                }
                // CreateFromDirectory throws when the target file already exists, so a leftover
                // archive from an earlier request is deleted first.
                if (System.IO.File.Exists(zipFilePath))
                {
                    System.IO.File.Delete(zipFilePath);
                }
                System.IO.Compression.ZipFile.CreateFromDirectory(directoryPath, zipFilePath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PackDirectoryToZip error");
                return false;
            }
        }

        private bool IsInsideLogsDirectory(string directoryPath)
        {
            // Both paths pass through GetFullPath, so ".." segments are resolved before comparing,
            // and trailing separators are trimmed so "logs/" and "logs" compare alike.
            var logsRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(_appSettings.BaseDir, "logs")));
            var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath));
            // The root plus a separator must form a prefix, so the logs root itself and sibling
            // folders do not match. With root /app/logs, "/app/logs/app" passes, while "/app/logs"
            // and "/app/logs2/x" fail. The comparison is ordinal and therefore case-sensitive.
            return fullPath.StartsWith(logsRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        /// <summary>
        /// url is used as a local file path. The opened stream is handed to FileStreamResult, which
        /// disposes it after writing the response. Unlike the log zip, the file is left on disk,
        /// and an open failure is reported as 400 with its message.
        /// </summary>
        [NonAction]
        public IActionResult GetFileToUpload(string url)
        {
            try
            {
                if (System.IO.File.Exists(url))
                {
                    var fileStream = new FileStream(url, FileMode.Open, FileAccess.Read);
                    string contentType = "application/octet-stream";
                    string fileName = Path.GetFileName(url);
                    return new FileStreamResult(fileStream, contentType) { FileDownloadName = fileName };
                }
                else
                {
                    return NotFound();
                }
            }
            catch (Exception ex)
            {
                return BadRequest("GetFileToUpload error: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes an upload only when its declared content type is exactly "application/json". The
        /// check is a plain string comparison, and the content is not parsed. The current file is
        /// copied to "LicenseFile - Copy.json", and FileMode.Create truncates and overwrites the
        /// original. The copy is deleted once the write succeeds.
        /// </summary>
        [NonAction]
        public async Task<IActionResult> UpdateLicenseFile(IFormFile jsonFile)
        {
            var filepath = Path.Combine(_appSettings.BaseDir, "config", "LicenseFile.json");
            var backupFilepath = Path.Combine(_appSettings.BaseDir, "config", "LicenseFile - Copy.json");
            try
            {
                if (jsonFile.ContentType != "application/json")
                {
                    _logger.LogError("UpdateLicenseFile error. Invalid file type");
                    return BadRequest("UpdateLicenseFile error. Invalid file type. Please upload a valid file.");
                }
                if (System.IO.File.Exists(filepath))
                    System.IO.File.Copy(filepath,backupFilepath, true);
                
                using (var stream = new FileStream(filepath, FileMode.Create))
                {
                    await jsonFile.CopyToAsync(stream);
                }
                if (System.IO.File.Exists(backupFilepath))
                    System.IO.File.Delete(backupFilepath);

                _logger.LogInformation("LicenseFile updated succesfully");
                return Ok();
            }
            catch (Exception ex)
            {
                // When any step throws and a copy exists, the copy is put back over the original
                // and then removed, restoring the previous license content.
                if (System.IO.File.Exists(backupFilepath))
                {
                    System.IO.File.Copy(backupFilepath, filepath, true);
                    System.IO.File.Delete(backupFilepath);
                }
                _logger.LogError(ex, "UpdateLicenseFile error");
                return BadRequest("UpdateLicenseFile error: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Follows the same sequence as UpdateLicenseFile: exact content-type check, backup copy,
        /// overwrite, delete the copy on success, restore it on failure. The target here is
        /// config/AppConfig.json, with "AppConfig - Copy.json" as the backup.
        /// </summary>
        [NonAction]
        public async Task<IActionResult> UpdateAppConfig(IFormFile jsonFile)
        {
            var filepath = Path.Combine(_appSettings.BaseDir, "config", "AppConfig.json");
            var backupFilepath = Path.Combine(_appSettings.BaseDir, "config", "AppConfig - Copy.json");
            try
            {
                if (jsonFile.ContentType != "application/json")
                {
                    _logger.LogError("UpdateAppConfig error. Invalid file type");
                    return BadRequest("UpdateAppConfig error. Invalid file type. Please upload a valid file.");
                }
                if (System.IO.File.Exists(filepath))
                    System.IO.File.Copy(filepath, backupFilepath, true);

                using (var stream = new FileStream(filepath, FileMode.Create))
                {
                    await jsonFile.CopyToAsync(stream);
                }
                if (System.IO.File.Exists(backupFilepath))
                    System.IO.File.Delete(backupFilepath);

                _logger.LogInformation("AppConfig updated succesfully");
                return Ok();
            }
            catch (Exception ex)
            {
                if (System.IO.File.Exists(backupFilepath))
                {
                    System.IO.File.Copy(backupFilepath, filepath, true);
                    System.IO.File.Delete(backupFilepath);
                }
                _logger.LogError(ex, "UpdateAppConfig error");
                return BadRequest("UpdateAppConfig error: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes an upload to any given path with the same content-type check. It keeps no backup,
        /// and its errors return 400 without being logged.
        /// </summary>
        [NonAction]
        public async Task<IActionResult> UpdateFile(string filepath, IFormFile jsonFile)
        {
            try
            {
                if (jsonFile.ContentType != "application/json")
                {
                    return BadRequest("Invalid file type. Please upload a valid file.");
                }

                using (var stream = new FileStream(filepath, FileMode.Create))
                {
                    await jsonFile.CopyToAsync(stream);
                    _logger.LogInformation("UpdateFile: " + filepath);
                }

                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest($"An error occurred: {ex.Message}");
            }
        }
    }
}
