/*
 * Copies local job data (channel samples, job properties and GPS coordinates) to a cloud API as a
 * long-running background service. ExecuteAsync waits for the license, the database and the app
 * config, then polls the auth API until a company id is stored in InMemoryStorage. After that it
 * runs the job export loop and the GPS loop side by side. The job loop takes export requests,
 * finds or creates the cloud job, and splits its channels into export blocks. Each block is a
 * fire-and-forget task that reads time windows of samples and posts them, moving a cursor to the
 * value the cloud reports. InMemoryStorage holds the state all of these share: company id, request
 * headers, requests, active exports and blocks.
 */
using CloudExport.App.Extensions;
using CloudExport.App.Helpers;
using CloudExport.App.Models;
using CloudExport.Common;
using CloudExport.Common.ApiClients;
using CloudExport.Common.Extensions;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using CloudExport.DBLayer.Repositories.Interfaces;
using dmsl.Models;
using MapsterMapper;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Job = CloudExport.DBLayer.Entities.Job;

namespace CloudExport.App.Services;

public class ExportHostedService : BaseHostedService
{
    private readonly IMapper _mapper;
    private readonly IDmsCloudApiClient _dmsCloudApiClient;
    private readonly IDmsAuthApiClient _dmsAuthApiClient;
    private readonly IJobRepository _jobRepository;
    private readonly IUnitRepository _unitRepository;
    private readonly IChannelRepository _channelRepository;
    private readonly IChannelDataRepository _channelDataRepository;
    private readonly IJobPropertiesRepository _jobPropertiesRepository;
    private readonly IGPSRepository _gpsRepository;
    private readonly InMemoryStorage _inMemoryStorage;
    private readonly AppSettingsExtended _appSettings;
    private readonly LicenseMonitor _licenseMonitor;
    private readonly IDBWriter _dbWriter;

    public ExportHostedService(
        ILogger<ExportHostedService> logger,
        IMapper mapper,
        IDmsCloudApiClient dmsCloudApiClient,
        IDmsAuthApiClient dmsAuthApiClient,
        IJobRepository jobRepository,
        IUnitRepository unitRepository,
        IChannelRepository channelRepository,
        IChannelDataRepository channelDataRepository,
        IJobPropertiesRepository jobPropertiesRepository,
        IGPSRepository gpsRepository,
        InMemoryStorage inMemoryStorage,
        AppSettingsExtended appSettingsExtended,
        LicenseMonitor licenseMonitor,
        IDBWriter dbWriter) : base(logger)
    {
        _mapper = mapper;
        _dmsCloudApiClient = dmsCloudApiClient;
        _dmsAuthApiClient = dmsAuthApiClient;
        _jobRepository = jobRepository;
        _unitRepository = unitRepository;
        _channelRepository = channelRepository;
        _channelDataRepository = channelDataRepository;
        _jobPropertiesRepository = jobPropertiesRepository;
        _gpsRepository = gpsRepository;
        _inMemoryStorage = inMemoryStorage;
        _appSettings = appSettingsExtended;
        _licenseMonitor = licenseMonitor;
        _dbWriter = dbWriter;
    }

    /// <summary>
    /// The three waits run in order and take no cancellation token, so stopping the service cannot
    /// interrupt them.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        cancellationToken.Register(() => _logger.LogInformation($"{nameof(ExportHostedService)} hosted service is stopping."));

        await _licenseMonitor.WaitForLicenseAsync();
        await _dbWriter.WaitForDBAsync();
        await _appSettings.WaitForAppConfigAsync();

        // If AppConfig is null, the first comparison is null == false, which is false, so the
        // method goes on. The later checks then add no tasks, and Task.WhenAll over the empty list
        // completes at once.
        if (_appSettings.AppConfig?.CloudSettings.ExportToCloud == false
            || _licenseMonitor.IsCloudExportLicenseValid() == false)
        {
            return;
        }

        // Получение и сохранение CompanyId
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The null-forgiving License! relies on WaitForLicenseAsync having produced a
                // license before this point.
                var companyResponse = await _dmsAuthApiClient.GetCompanyIdIfRootUserActivated(_licenseMonitor.License!.Email);

                _logger.LogInformation("Company response " + JsonSerializer.Serialize(companyResponse));

                // An unsuccessful answer waits refreshDelay and asks again, and an exception waits
                // errorDelay. The loop only ends with a company id or on cancellation. A cancelled
                // delay lands in the catch, whose own delay then throws OperationCanceledException
                // out of the method.
                if (companyResponse.IsSuccessful)
                {
                    _inMemoryStorage.CompanyId = companyResponse.Item;
                    break;
                }

                await Task.Delay(refreshDelay, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Company response not received. \n Message: {ex.Message}");
                await Task.Delay(errorDelay, cancellationToken);
            }
        }

        List<Task> tasks = new List<Task>();

        // The GPS loop depends only on SaveLocation. ExportToCloud has already been required not
        // to be false by the early return above.
        if (_appSettings?.AppConfig?.CloudSettings?.ExportToCloud == true)
            tasks.Add(InitializeExport(cancellationToken));
        if (_appSettings?.AppConfig?.GPSSettings?.SaveLocation == true)
            tasks.Add(InitializeExportGpsData(cancellationToken));

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Each pass handles at most one request from GetExportRequest, then scans active exports for
    /// new units. Every step runs inside one try, so a failure costs errorDelay instead of ending
    /// the loop.
    /// </summary>
    private async Task InitializeExport(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var exportRequest = _inMemoryStorage.GetExportRequest();
                if (exportRequest != null)
                {
                    _logger.LogInformation($"Initializing data export {exportRequest.Job.Id}/{exportRequest.Job.Name}");

                    // Awaiting ExportData means the IsInitialized check below sees its final
                    // state. The block and property tasks that ExportData starts are not awaited.
                    await Task.Run(() => ExportData(exportRequest, cancellationToken));
                    // an export that could not start is dropped, so that the job scanner queues it again
                    if (!exportRequest.IsInitialized)
                        _inMemoryStorage.CancelExport(exportRequest.JobId);
                }

                await CheckAndExportNewUnits(cancellationToken);

                await Task.Delay(refreshDelay, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError("An error has occurred in ExportHostedService. \n Message: " + ex.Message);
                await Task.Delay(errorDelay, cancellationToken);
            }
        }
    }

    private async Task InitializeExportGpsData(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Start exporting gps data");

        // The starting cursor is the cloud's newest GPS timestamp for this license, or 0 when the
        // cloud returns nothing.
        var cloudGpsData =
            await _dmsCloudApiClient.GetLastGpsDataByLicenseIdAsync(_licenseMonitor.LicenseId, _inMemoryStorage.GetHeaders());

        var lastProcessed = cloudGpsData?.Timestamp ?? 0;

        await ExportGps(lastProcessed, cancellationToken);
    }

    /// <summary>
    /// Adds units that appeared locally after an export was initialized. Each new unit is created
    /// in the cloud under CloudJobId and gets its own export blocks.
    /// </summary>
    private async Task CheckAndExportNewUnits(CancellationToken cancellationToken = default)
    {
        try
        {
            var activeExports = _inMemoryStorage.GetActiveExports();
            foreach (var activeExport in activeExports)
            {
                // ExportData fills UnitIds once the cloud job is known. Exports without recorded
                // unit ids are passed over here.
                if (!activeExport.Value.UnitIds.Any())
                    continue;

                var job = await _jobRepository.ReadJobById(activeExport.Value.JobId);
                var units = await _unitRepository.ReadUnitList(activeExport.Value.JobId);
                // UnitIds holds the cloud units' DmsId values, which are compared against local
                // unit ids. Any local unit whose id is absent counts as not exported.
                var notExportedUnits = units.Where(_ => !activeExport.Value.UnitIds.Any(u => u == _.Id)).ToList();
                if (notExportedUnits.Any())
                {
                    foreach (var unit in notExportedUnits)
                    {
                        unit.Channels = (await _channelRepository.ReadChannelList(unit.Id)).ToList();
                    }

                    _logger.LogInformation($"Found {notExportedUnits.Count} not exported units for job {activeExport.Value.JobId}");

                    var unitRequests = _mapper.Map<List<CreateUnitRequest>>(notExportedUnits);
                    var createUnitsRequest = new CreateUnitsRequest
                    {
                        JobId = activeExport.Value.CloudJobId,
                        Units = unitRequests
                    };

                    var cloudUnits = await _dmsCloudApiClient.CreateUnitsAsync(createUnitsRequest, _inMemoryStorage.GetHeaders());
                    if (cloudUnits != null && cloudUnits.Any())
                    {
                        // Channels are grouped by their cloud LastProcessed so that each block
                        // resumes from a single cursor.
                        var newUnitChannelGroups = cloudUnits
                            .SelectMany(b => b.Channels)
                            .GroupBy(b => b.LastProcessed)
                            .ToDictionary(b => b.Key, b => b.ToList());
                        foreach (var channelGroup in newUnitChannelGroups)
                        {
                            var channelMappings = channelGroup.Value.ToDictionary(b => b.DmsId, b => b.Id);
                            // Key 0 means the cloud has no data for those channels yet, so the
                            // cursor is one less than the job's start time. For example, a start
                            // of 1000 gives 999.
                            var lastProcessed = channelGroup.Key == 0 ? job.StartTime.ToUnixTime() - 1 : channelGroup.Key;
                            AddExportBlock(activeExport.Value, channelMappings, lastProcessed, out var exportBlock);
                            Task.Run(() => ExportBlock(exportBlock, channelMappings, lastProcessed, cancellationToken));
                        }

                        // Only units the cloud returned are recorded. Units it did not return stay
                        // missing and are sent again on the next scan.
                        activeExport.Value.UnitIds.AddRange(cloudUnits.Select(b => b.DmsId));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // After this delay the caller also waits refreshDelay before the next pass.
            _logger.LogError("An error occured while checking for new units. Message: " + ex.Message);
            await Task.Delay(errorDelay, cancellationToken);
        }
    }

    /// <summary>
    /// Brings one export request to a running state. There are three outcomes. If the cloud job is
    /// missing, it is created with all units and channels and one block covers every channel. If
    /// the cloud job is open, one block is started per LastProcessed group. If the cloud job is
    /// stopped, no blocks are started. IsInitialized is set only when the local job exists and no
    /// early return or exception happens.
    /// </summary>
    private async Task ExportData(Models.Export export, CancellationToken cancellationToken)
    {
        try
        {
            var job = await _jobRepository.ReadJobById(export.JobId);
            if (job is not null)
            {
                var cloudJob = await _dmsCloudApiClient.GetJobByIdentifierAsync(job.JobId, _inMemoryStorage.GetHeaders());
                if (cloudJob == null)
                {
                    _logger.LogInformation($"Cloud job not found for {job.Id}/{job.Name}/{job.JobId}");

                    var units = await _unitRepository.ReadUnitList(job.Id);
                    if (units != null && units.Any())
                    {
                        job.Units = units.ToList();
                        foreach (var unit in job.Units)
                        {
                            var channels = await _channelRepository.ReadChannelList(unit.Id);
                            // One unit with no channels aborts the whole export before anything is
                            // created in the cloud. IsInitialized stays false.
                            if (channels is null || !channels.Any())
                            {
                                _logger.LogError($"ReadChannel list for unit {job.Id}/{job.Name}/{job.JobId}, count = 0");
                                return;
                            }

                            unit.Channels = channels.ToList();
                        }
                    }
                    else
                    {
                        _logger.LogError($"ReadUnit list for job {job.Id}/{job.Name}/{job.JobId}, count = 0");
                        return;
                    }

                    var createJobRequest = _mapper.Map<CreateJobRequest>(job);
                    // The time zone is always sent as "UTC", and the license and company id come
                    // from shared state rather than from the job.
                    createJobRequest.TimeZone = "UTC";
                    createJobRequest.LicenseId = _licenseMonitor.LicenseId;
                    createJobRequest.CompanyId = _inMemoryStorage.CompanyId;
                    cloudJob = await _dmsCloudApiClient.CreateJobAsync(createJobRequest, _inMemoryStorage.GetHeaders());

                    // A newly created cloud job holds no data, so every channel starts from one
                    // less than the job's start time.
                    var lastProcessed = job.StartTime.ToUnixTime() - 1;
                    // The map goes from local channel id (DmsId) to cloud channel id. A duplicate
                    // DmsId makes ToDictionary throw, which the catch below turns into an
                    // uninitialized export.
                    var channelMappings = cloudJob.Units.SelectMany(b => b.Channels).ToDictionary(b => b.DmsId, b => b.Id);
                    AddExportBlock(export, channelMappings, lastProcessed, out var exportBlock);
                    Task.Run(() => ExportBlock(exportBlock, channelMappings, lastProcessed, cancellationToken));
                    // Job properties are exported on their own task, apart from the channel
                    // blocks.
                    Task.Run(() => ExportJobProperties(job.Id, cloudJob.Id, cancellationToken));
                }
                else if (cloudJob.StopTime == null)
                {
                    _logger.LogInformation("Cloud job found for JobId " + job.JobId);

                    var channelGroups = cloudJob.Units.SelectMany(b => b.Channels)
                        .GroupBy(b => b.LastProcessed).ToDictionary(b => b.Key, b => b.ToList());
                    foreach (var channelGroup in channelGroups)
                    {
                        var channelMappings = channelGroup.Value.ToDictionary(b => b.DmsId, b => b.Id);
                        // Same rule as for new units: a group at 0 restarts at one less than the
                        // job's start time, and any other group resumes from its own cursor.
                        var lastProcessed = channelGroup.Key == 0 ? job.StartTime.ToUnixTime() - 1 : channelGroup.Key;
                        AddExportBlock(export, channelMappings, lastProcessed, out var exportBlock);
                        Task.Run(() => ExportBlock(exportBlock, channelMappings, lastProcessed, cancellationToken));
                    }
                    Task.Run(() => ExportJobProperties(job.Id, cloudJob.Id, cancellationToken));
                }

                // This also runs for a stopped cloud job, so its units are recorded and the export
                // counts as initialized although no block was started.
                export.UnitIds = cloudJob.Units.Select(b => b.DmsId).ToList();
                export.CloudJobId = cloudJob.Id;
                export.IsInitialized = true;
            }
        }
        catch (Exception ex)
        {
            // Reaching here leaves IsInitialized false, so InitializeExport cancels the request.
            _logger.LogError("An error has occurred in ExportData. \n Message: " + ex.Message + "\nStack: " + ex.StackTrace);
            await Task.Delay(errorDelay, cancellationToken);
        }
    }

    /// <summary>
    /// Builds a block and registers it under the export's id in InMemoryStorage. The six-character
    /// random tag serves here only to tell blocks apart in log lines.
    /// </summary>
    private void AddExportBlock(Models.Export export, Dictionary<int, int> channelMappings, long lastProcessed, out ExportBlock exportBlock)
    {
        var tag = StaticMethods.RandomString(6);

        exportBlock = new ExportBlock
        {
            Tag = tag,
            JobId = export.JobId,
            ChannelMappings = channelMappings,
            LastProcessed = lastProcessed
        };

        _inMemoryStorage.AddExportBlocks(export.Id, exportBlock);
    }

    /// <summary>
    /// Streams one group of channels to the cloud in time windows. The loop runs until the job has
    /// stopped and the window has passed its stop time, or until cancellation.
    /// </summary>
    private async Task ExportBlock(ExportBlock exportBlock, Dictionary<int, int> channelMappings, long lastProcessed, CancellationToken cancellationToken)
    {
        _logger.LogInformation($"Task: {exportBlock.Tag}. Start exporting block. Channel mappings count {channelMappings.Count}.");
        // the block stops with the service or when its export is cancelled (the job is being removed)
        cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, exportBlock.TokenSource.Token).Token;

        var job = await _jobRepository.ReadJobById(exportBlock.JobId);
        // The window width shrinks as channels grow, so each read covers fewer time units per
        // channel. With 40 channels the step is 10,000,000 / 40 = 250,000. A block with no
        // channels uses 100,000.
        var initialStep = channelMappings.Any() ? 10000000 / channelMappings.Count : 100000;
        int step = initialStep;
        bool refetch = false;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (refetch)
                {
                    // Runs after the cloud rejected a post. The cursor is reset to the highest
                    // LastProcessed the cloud holds for these channels. An empty list makes Max
                    // throw, and the general handler retries with refetch still set.
                    var channels = await _dmsCloudApiClient.GetChannelsWithLastProcessedByIdsAsync(channelMappings.Values, _inMemoryStorage.GetHeaders());
                    if (channels != null)
                    {
                        // 0: the cloud holds no value of these channels yet, so the block starts again at the job's start
                        var cloudLastProcessed = channels.Max(b => b.LastProcessed);
                        lastProcessed = cloudLastProcessed == 0 ? job.StartTime.ToUnixTime() - 1 : cloudLastProcessed;
                        _logger.LogInformation($"Task: {exportBlock.Tag}. LastProcessed: {lastProcessed} refetched from cloud for block {JsonSerializer.Serialize(exportBlock)}");
                    }

                    refetch = false;
                }

                var stopwatch = Stopwatch.StartNew();
                // lastProcessed is a long and step an int, so the window end is computed in long.
                var intervalEnd = lastProcessed + step;
                var channelData = await _channelDataRepository.ReadChannelDataByChannelIdsAndInterval(channelMappings.Keys, lastProcessed, intervalEnd);
                if (channelData != null)
                {
                    // A window with data resets the step. Each empty window widens it by
                    // initialStep: 250,000, then 500,000, then 750,000.
                    if (channelData.Any())
                        step = initialStep;
                    else if (step < int.MaxValue - step)
                    {
                        step += initialStep;
                    }
                }

                stopwatch.Stop();
                var readDataTime = stopwatch.ElapsedMilliseconds;

                stopwatch.Restart();

                if (channelData != null && channelData.Any())
                {
                    var createChannelDataRequest = _mapper.Map<List<CreateChannelDataRequest>>(channelData);
                    // Each row's local channel id is replaced by its cloud id before posting.
                    createChannelDataRequest.ForEach(b => b.ChannelId = channelMappings[b.ChannelId]);
                    var (statusCode, postDataResponse) = await _dmsCloudApiClient.PostChannelDataAsync(createChannelDataRequest, _inMemoryStorage.GetHeaders());
                    // The InvalidDataException leads to the refetch path. The cursor is then taken
                    // from the cloud rather than trusted locally.
                    if (statusCode.IsNotSuccessful())
                        throw new InvalidDataException($"Task: {exportBlock.Tag}. Dms Cloud answered with status code: {statusCode}");
                    // The cursor moves only to the value the cloud reports as last imported. If
                    // the reply is unsuccessful or unparsable, the same start is read again with
                    // the reset step.
                    if (postDataResponse is not null && postDataResponse.IsSuccessful &&
                        long.TryParse(postDataResponse.Item, out long lastImported))
                    {
                        stopwatch.Stop();
                        _logger.LogDebug($"Channel data exported to cloud. Job id: {job.Id}. {exportBlock.Tag}, {lastProcessed}, {lastImported}, count: {channelData.Count()}, {readDataTime}/{stopwatch.ElapsedMilliseconds}ms");

                        lastProcessed = lastImported;
                    }
                }
                else
                {
                    // The job is re-read on each empty or null window so that a stop time set
                    // later is seen. For example, with stop time 5000, cursor 4900 and step
                    // 250,000, the window end 254,900 is at least 5000, so the block exits.
                    job = await _jobRepository.ReadJobById(exportBlock.JobId);
                    if (job.StopTime.HasValue && intervalEnd >= job.StopTime.Value.ToUnixTime())
                    {
                        _logger.LogInformation($"Task: {exportBlock.Tag}. Job stopped, task exit");
                        break;
                    }
                }

                stopwatch.Stop();
                await Task.Delay(importDelay, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            { break; }
            catch (InvalidDataException ex)
            {
                // The flag makes the next pass take its cursor from the cloud before reading.
                refetch = true;
                _logger.LogWarning($"Task: {exportBlock.Tag}. Waiting to refetch channels with lastProcesed for export block {JsonSerializer.Serialize(exportBlock)} with lastProcessed: {lastProcessed}. \n Message: {ex.Message}");
                await Task.Delay(refreshDelay, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Task: {exportBlock.Tag}. An error occured while exporting block {JsonSerializer.Serialize(exportBlock)} with lastProcessed: {lastProcessed}. \n Message: {ex.Message}");
                await Task.Delay(errorDelay, cancellationToken);
            }
        }

        // Marks the block done on the block object, which storage also holds.
        exportBlock.IsCompleted = true;
        _logger.LogInformation($"Task: {exportBlock.Tag}. Completed exporting block for job: {job.Name}, id: {job.Id}, block: {JsonSerializer.Serialize(exportBlock)}.");
    }

    /// <summary>
    /// Sends GPS points in batches of up to 5000 rows read after a timestamp cursor. Unlike channel
    /// blocks, it paces by row count, not by time window. There is no stop condition other than
    /// cancellation.
    /// </summary>
    private async Task ExportGps(long lastProcessed, CancellationToken cancellationToken)
    {
        var limit = 5000;
        var refetch = false;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (refetch)
                {
                    var cloudGpsData =
                        await _dmsCloudApiClient.GetLastGpsDataByLicenseIdAsync(_licenseMonitor.LicenseId, _inMemoryStorage.GetHeaders());
                    // A null answer or a zero timestamp both give 0, so reading resumes from
                    // cursor 0.
                    lastProcessed = cloudGpsData != null && cloudGpsData.Timestamp != 0 ? cloudGpsData.Timestamp : 0;
                    _logger.LogInformation($"LastProcessed: {lastProcessed} refetched for GPS data");

                    refetch = false;
                }

                var stopwatch = Stopwatch.StartNew();

                var gpsData = await _gpsRepository.ReadGPSCoordsGreaterThanTimestampWithLimit(lastProcessed, limit);

                stopwatch.Stop();
                var readDataTime = stopwatch.ElapsedMilliseconds;

                stopwatch.Restart();

                if (gpsData != null && gpsData.Any())
                {
                    var createGpsDataRequest = _mapper.Map<List<CreateGpsDataRequest>>(gpsData);
                    createGpsDataRequest.ForEach(b => b.LicenseId = _licenseMonitor.LicenseId);
                    var (statusCode, postDataResponse) = await _dmsCloudApiClient.PostGpsDataAsync(createGpsDataRequest, _inMemoryStorage.GetHeaders());
                    if (statusCode.IsNotSuccessful())
                        throw new InvalidDataException($"GPS. Dms Cloud answered for GPS data with status code: {statusCode}");
                    if (postDataResponse is not null && postDataResponse.IsSuccessful &&
                        long.TryParse(postDataResponse.Item, out long lastImported))
                    {
                        stopwatch.Stop();
                        // The time of the batch's last point is logged in HH:mm:ss form.
                        _logger.LogDebug($"GPS data exported to cloud. {gpsData.Last().TimestampUtc.ToString("HH:mm:ss")}, {lastProcessed}, {lastImported}, count: {gpsData.Count()}, {readDataTime}/{stopwatch.ElapsedMilliseconds}ms");

                        // As with channel data, the cursor advances only to the cloud's reported
                        // last imported value. Otherwise the same batch is read again.
                        lastProcessed = lastImported;
                    }
                }

                stopwatch.Stop();
                await Task.Delay(importDelay, cancellationToken);
            }
            catch (InvalidDataException ex)
            {
                refetch = true;
                _logger.LogWarning($"Waiting to refetch lastProcesed for GPS data with lastProcessed: {lastProcessed}. \n Message: {ex.Message}");
                await Task.Delay(refreshDelay, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError($"An error occured while exporting GPS data. \n Type: {ex.GetType()} \nMessage: {ex.Message}");
                await Task.Delay(errorDelay, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Keeps a cloud job's properties in step with the local ones by modification time until the
    /// local job has stopped. Nothing runs unless ExportJobProperties is enabled.
    /// </summary>
    private async Task ExportJobProperties(int jobId, int cloudJobId, CancellationToken cancellationToken)
    {
        if (_appSettings?.AppConfig?.JobSettings?.ExportJobProperties != true)
            return;

        // The RSP setting is read once and copied into every property sent.
        bool rsp = _appSettings?.AppConfig?.JobSettings?.JobPropertiesRSP ?? false;
        // -1 means the cloud's state has not been read yet. If that read throws, the value stays
        // -1 and the read is retried on the next pass.
        long lastProcessed = -1;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (lastProcessed == -1)
                {
                    var cloudJobProperties = await _dmsCloudApiClient.GetJobPropertiesByJobId(cloudJobId, _inMemoryStorage.GetHeaders());
                    // With properties in the cloud, the cursor is their LastModification.
                    // Otherwise it is 0, so all local properties are sent.
                    lastProcessed = (cloudJobProperties?.JobProperties?.Any() == true) ? cloudJobProperties.LastModification : 0;
                }      
                
                var jobProperties = await _jobPropertiesRepository.GetNewerByJobIdentifier(jobId, lastProcessed);
                if (jobProperties?.Any() == true)
                {
                    var jobPropertiesRequest = _mapper.Map<List<CloudJobPropertyRequest>>(jobProperties);
                    jobPropertiesRequest.ForEach(p =>
                    {
                        p.JobId = cloudJobId;
                        p.RequiresSpecialPrivileges = rsp;
                    });
                    var createJobPropertiesRequest = new CreateJobPropertiesRequest
                    {
                        JobProperties = jobPropertiesRequest
                    };

                    // The post's result is not inspected. The cursor advances unless the call
                    // throws.
                    await _dmsCloudApiClient.PostJobPropertiesAsync(createJobPropertiesRequest, _inMemoryStorage.GetHeaders());
                    lastProcessed = jobProperties.Max(p => p.ModificationDateTime);
                }
                var job = await _jobRepository.ReadJobById(jobId);
                // Properties are posted before this check, so changes made before the stop are
                // sent in the final pass.
                if (job?.StopTime != null && job?.StartTime != null)
                {
                    break;
                }

                await Task.Delay(importJobPropertiesDelay, cancellationToken);
            }
            catch (OperationCanceledException)
            { break; }
            catch (Exception ex)
            {
                _logger.LogError($"ExportJobProperties. An error occured while exporting job properties {lastProcessed}. \n Message: {ex.Message}");
                await Task.Delay(errorDelay, cancellationToken);
            }
        }

    }
}
