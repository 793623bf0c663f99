/*
 * Imports jobs from the cloud service into local storage and keeps them in sync in the background.
 * For each requested job, ImportJobsFromCloudAsync first builds the local job, unit and channel
 * tables and registers the job in the shared importMonitor.ImportResponse. It then starts three
 * fire-and-forget loops per job: one for channel data, one for events and one for job properties.
 * All three loops share the job's entry in that dictionary and its CancellationTokenSource, and
 * report progress, errors and status through it. Every cloud call authenticates with the
 * AccessToken and Headers held by exportMonitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using dmsCloudService.ApiClient;
using dmsCloudService.Common.Enums;
using dmsCloudService.Common.Extensions;
using dmsCloudService.Common.Providers;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.DbLayer.Repositories.Interfaces;
using dmsCloudService.Services.Monitors;
using dmsCloudService.Services.Requests;
using dmsCloudService.Services.Responses;
using Microsoft.Extensions.Logging;

namespace dmsCloudService.Services
{
    public class DataImportService: Interfaces.IDataImportService
    {
        private readonly ILogger<DataImportService> log;

        /// <summary>
        /// Supplies the access token and headers passed to every cloud API call in this class.
        /// </summary>
        private readonly ExportMonitor exportMonitor;
        /// <summary>
        /// Holds the ImportResponse shared with callers (job dictionary, ImportId, progress, error
        /// logs) and the AvailableLicenses used to resolve license names.
        /// </summary>
        private readonly ImportMonitor importMonitor;

        private readonly IJobRepository jobRepository;
        private readonly IUnitRepository unitRepository;
        private readonly IChannelRepository channelRepository;
        private readonly IChannelDataRepository channelDataRepository;
        private readonly IImportRepository importRepository;
        private readonly IEventRepository eventRepository;
        private readonly IJobPropertyRepository jobPropertyRepository;

        private readonly IDmsCloudApiClient dmsCloudApiClient;
        private readonly Interfaces.IImportNotificationsService importNotificationsService;

        private readonly IMapper mapper;

        /// <summary>
        /// Stores the injected dependencies as they are passed in; none is checked for null.
        /// </summary>
        public DataImportService(
            ExportMonitor exportMonitor, 
            ImportMonitor importMonitor,
            IJobRepository jobRepository,
            IUnitRepository unitRepository,
            IChannelRepository channelRepository,
            IChannelDataRepository channelDataRepository,
            IImportRepository importRepository,
            IEventRepository eventRepository,
            IJobPropertyRepository jobPropertyRepository,
            IDmsCloudApiClient dmsCloudApiClient,
            Interfaces.IImportNotificationsService importNotificationsService,
            IMapper mapper,
            ILogger<DataImportService> log
            )
        {
            this.exportMonitor = exportMonitor;
            this.importMonitor = importMonitor;
            this.jobRepository = jobRepository;
            this.unitRepository = unitRepository;
            this.channelRepository = channelRepository;
            this.channelDataRepository = channelDataRepository;
            this.importRepository = importRepository;
            this.eventRepository = eventRepository;
            this.jobPropertyRepository = jobPropertyRepository;
            this.dmsCloudApiClient = dmsCloudApiClient;
            this.importNotificationsService = importNotificationsService;
            this.mapper = mapper;
            this.log = log;
        }

        /// <summary>
        /// Returns at once with the shared ImportResponse; the data, event and property imports
        /// keep running afterwards and update the same object. A null or empty request only returns
        /// the current response.
        /// </summary>
        public async Task<ImportResponse> ImportJobsFromCloudAsync(IEnumerable<ImportJobRequest> jobs)
        {
            if (jobs != null && jobs.Any())
            {
                // Skips any job whose Id is already a key in the shared dictionary, so calling
                // again with a job that is still registered does not rebuild its tables or start a
                // second set of loops.
                var jobsToImport = jobs.Where(c => !importMonitor.ImportResponse.Jobs.ContainsKey(c.Id)).ToList();

                foreach (var job in jobsToImport)
                {
                    // Runs one job at a time and awaits each, so table creation for jobs in one
                    // request never overlaps.
                    await CreateImportInfrastructureByJobId(job);
                }

                // The ImportId is created once per ImportResponse and then reused, so jobs added
                // by later calls share it. It is passed to every GetJobChannelData request.
                if (importMonitor.ImportResponse.Jobs.Any() &&
                    (importMonitor.ImportResponse.ImportId == null || importMonitor.ImportResponse.ImportId == Guid.Empty))
                {
                    importMonitor.ImportResponse.ImportId = Guid.NewGuid();
                }

                // Starts loops only for jobs requested in this call that actually made it into the
                // dictionary. Jobs rejected in CreateImportInfrastructureByJobId, or whose cloud
                // lookup returned null, get no loops.
                foreach (var importJob in importMonitor.ImportResponse.Jobs.Where(entry => jobsToImport.Any(j => j.Id == entry.Key)))
                {
                    // StartNew with an async lambda yields a Task<Task> whose outer task finishes
                    // at the first await. Because the result is discarded, nothing here awaits the
                    // loops or observes exceptions that escape them. All three loops receive the
                    // same ImportJobResponse instance.
                    _ = Task.Factory.StartNew(async () => { await ImportData(importJob.Value); });
                    _ = Task.Factory.StartNew(async () => { await ImportEvents(importJob.Value); });
                    _ = Task.Factory.StartNew(async () => { await ImportJobProperties(importJob.Value); });
                }
            }

            return importMonitor.ImportResponse;
        }

        /// <summary>
        /// Prepares local storage for one job before any data arrives. It registers the job in the
        /// monitor, drops the job's tables when it was imported before or inserts a new job row
        /// otherwise, creates the unit list, channel data, unit and channel records, and finally
        /// marks the job's data tables as present.
        /// </summary>
        private async Task CreateImportInfrastructureByJobId(ImportJobRequest importJobRequest)
        {
            log.LogWarning($"Checking local job {importJobRequest.Identifier} JobType and ability to (re)import");
            var dmsJob = await jobRepository.GetJobByIdentifierOnly(importJobRequest.Identifier);
            // A local job with the same identifier blocks the import unless its JobType is Import,
            // CloudImportSingleFile or CloudImportSync. Any other type means the job came from
            // this machine, so the method returns without registering it.
            if (dmsJob != null && 
                    dmsJob.JobType != JobType.Import &&
                    dmsJob.JobType != JobType.CloudImportSingleFile &&
                    dmsJob.JobType != JobType.CloudImportSync)
            {
                log.LogWarning($"Job {importJobRequest.Identifier} was exported from the current PC, and can not be reimported");
                return;
            }

            log.LogWarning($"Start importing job {importJobRequest.Id}");

            // A null cloud job leaves the method with nothing registered and no error recorded.
            var cloudJob = await dmsCloudApiClient.GetJobById(importJobRequest.Id, exportMonitor.AccessToken, exportMonitor.Headers);

            if (cloudJob != null)
            {
                try
                {
                    var importJob = mapper.Map<ImportJobResponse>(cloudJob);
                    // Falls back to the raw LicenseId when no available license matches. For
                    // example, LicenseId "L1" with no "L1" entry shows "L1" as the name.
                    importJob.LicenseName = importMonitor.AvailableLicenses.Any(c => c.LicenseId == importJob.LicenseId)
                        ? importMonitor.AvailableLicenses.First(c => c.LicenseId == importJob.LicenseId).Name
                        : importJob.LicenseId;

                    // One token source per job; all three loops stop when it is cancelled, and
                    // nothing in this class cancels it.
                    importJob.CancellationTokenSource = new();
                    // TryAdd keeps an existing entry for the same Id rather than replacing it.
                    importMonitor.ImportResponse.Jobs.TryAdd(importJob.Id, importJob);
                    importMonitor.UpdateJobImportStatus(cloudJob.Id, Enums.ImportStatus.Started);

                    log.LogWarning($"Import job: {importJobRequest.Id}, identifier: {cloudJob.StandardIdentifier} added to dictionary\n{Newtonsoft.Json.JsonConvert.SerializeObject(importMonitor.ImportResponse)}");

                    // A cloud job without units still reaches the final UpdateJob and is marked as
                    // having its tables, though none were created.
                    if (cloudJob.Units != null && cloudJob.Units.Any())
                    {
                        if (dmsJob != null)
                        {
                            log.LogWarning($"DMS job {cloudJob.StandardIdentifier} exists, dropping tables");

                            // On re-import the old job tables are dropped before new ones are
                            // created, and the job is flagged as having no data tables until setup
                            // finishes.
                            await importRepository.DropJobRelatedTables(cloudJob.StandardIdentifier);
                            log.LogWarning($"Job identifier: {cloudJob.StandardIdentifier} tables dropped");

                            await jobRepository.UpdateJob(cloudJob.StandardIdentifier, null, false);
                            log.LogWarning($"Job identifier: {cloudJob.StandardIdentifier} DataTablesExist = false");
                        }
                        else
                        {
                            log.LogWarning($"DMS job {cloudJob.StandardIdentifier} doesn't exist, inserting job");

                            // A null StartTime stays null. Otherwise it goes through
                            // ApplyTimeZoneInverted with the cloud job's TimeZone, then
                            // ApplyTimeZone with the local machine's region name. The unit count
                            // and the import type derived from the cloud JobType are stored with
                            // the new job.
                            await jobRepository.InsertJob(cloudJob.StandardIdentifier, cloudJob.Name, cloudJob.StartTime == null ? null
                                : DateTimeProvider.ApplyTimeZone(DateTimeProvider.ApplyTimeZoneInverted(cloudJob.StartTime.GetValueOrDefault(), cloudJob.TimeZone), DateTimeProvider.GetRegionName(TimeZoneInfo.Local)), 
                                cloudJob.Units.Count, cloudJob.JobType.GetImportType());
                        }

                        await importRepository.CreateUnitListTable(cloudJob.StandardIdentifier);
                        log.LogWarning($"Unit list table created for {cloudJob.StandardIdentifier}");

                        // Units and their channels are both ordered by DmsId, so the data table
                        // columns are built in the same order in which the channel rows are
                        // inserted below.
                        foreach (var unit in cloudJob.Units.OrderBy(c => c.DmsId))
                        {
                            await importRepository.CreateChannelDataTables(cloudJob.StandardIdentifier,
                                unit.Connection,
                                unit.Channels.OrderBy(c => c.DmsId).Select(c => c.Name));
                            log.LogWarning($"Channels table created for identifier: {cloudJob.StandardIdentifier}, unit: {unit.Name}");

                            await unitRepository.InsertUnit(cloudJob.StandardIdentifier, unit.Connection,
                                string.Empty, unit.Name, unit.NameUser, string.Empty, unit.UId);
                            log.LogWarning($"Unit inserted for identifier: {cloudJob.StandardIdentifier}, unit: {unit.Name}");

                            if (unit.Channels != null && unit.Channels.Any())
                            {
                                foreach (var channel in unit.Channels.OrderBy(c => c.DmsId))
                                {
                                    // The last argument is a settings string. Channels needing
                                    // special privileges are inserted with Visible:False, all
                                    // others with Visible:True, and both with Offset:0.
                                    await channelRepository.InsertChannel(cloudJob.StandardIdentifier,
                                        unit.Connection,
                                        channel.Name, channel.Unit,
                                        channel.NameUser,
                                        channel.RequiresSpecialPrivileges ? $"Offset:0,Visible:False," : $"Offset:0,Visible:True,");
                                }

                                log.LogWarning($"Channels inserted for identifier: {cloudJob.StandardIdentifier}, unit: {unit.Name}");
                            }
                        }
                    }

                    // Marks the job's data tables as existing once every table and row above has
                    // been created.
                    await jobRepository.UpdateJob(cloudJob.StandardIdentifier, null, true);
                    log.LogWarning($"Job identifier: {cloudJob.StandardIdentifier} DataTablesExist = true");
                }
                catch (Exception ex)
                {
                    var errorMessage = $"Error occured while creating tables job {cloudJob.Id}, identifier {cloudJob.StandardIdentifier}" +
                        $"Message: {ex.Message}, Stack: {ex.StackTrace}";
                    log.LogError(errorMessage);
                    // Attaches the failure to the job's entry so callers reading ImportResponse
                    // can see it. The entry stays in the dictionary, so the loops for this job are
                    // still started afterwards.
                    importMonitor.ImportResponse.Jobs[cloudJob.Id].ErrorLogs.Add(new ErrorResponse()
                    {
                        Type = Enums.ErrorResponseType.Error,
                        Header = "Import configuration error",
                        Messages = new[] { errorMessage }
                    });
                }
            }
        }

        /// <summary>
        /// Pulls channel data page by page, using lastProcessed as a cursor, and writes it into the
        /// per-unit tables. It updates ProgressPct as it goes. When the cloud reports no more data
        /// it stores the final stop time and size, and it sets the job's status to Completed or
        /// Canceled.
        /// </summary>
        private async Task ImportData(ImportJobResponse importJob)
        {
            long lastProcessed = 0;
            ApiClient.Responses.FullJobChannelDataResponse jobChannelDataResponse = null;

            do
            {
                try
                {
                    // A DelaySeconds value on the previous response makes this pass wait that long
                    // first. The (int) cast drops any fraction.
                    if (jobChannelDataResponse?.DelaySeconds != null)
                    {
                        log.LogWarning($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} Importing data for job {importJob.Identifier}, lastProcessed {lastProcessed}. Delaying for {jobChannelDataResponse.DelaySeconds} seconds");
                        await Task.Delay(new TimeSpan(0, 0, (int)jobChannelDataResponse.DelaySeconds));
                    }

                    log.LogWarning($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} Importing data for job {importJob.Identifier}, lastProcessed {lastProcessed}");
                    // The cast needs ImportId to have a value, which ImportJobsFromCloudAsync sets
                    // before starting any loop.
                    jobChannelDataResponse = await dmsCloudApiClient.GetJobChannelData(importJob.Id, exportMonitor.AccessToken, exportMonitor.Headers, (Guid)importMonitor.ImportResponse.ImportId, lastProcessed);

                    if (jobChannelDataResponse == null)
                    {
                        log.LogWarning($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} Importing data for job {importJob.Identifier}. Cloud returned NULL job data response, awaiting 10 seconds");
                        await Task.Delay(new TimeSpan(0, 0, 10));
                        // In a do-while, continue jumps to the loop condition, where a null
                        // response keeps the loop running unless the job was cancelled.
                        continue;
                    }

                    if (jobChannelDataResponse.Channels != null && jobChannelDataResponse.Channels.Any())
                    {
                        log.LogInformation($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} Importing data for job {importJob.Identifier}, lastProcessed {lastProcessed}. Inserting to db");

                        // Rows are grouped by timestamp in ascending order, then by unit. For
                        // example, rows at t1 and t2 for units A and B insert A and B for t1 in
                        // parallel, then A and B for t2.
                        var timestamps = jobChannelDataResponse.Channels.Select(c => c.Timestamp).Distinct().OrderBy(c => c);
                        var unitCodes = jobChannelDataResponse.Channels.Select(c => c.UnitCode).Distinct();

                        foreach (var timeStamp in timestamps)
                        {
                            // At most 8 units are written at once. Wait() blocks each worker until
                            // its insert finishes, so one timestamp is fully stored before the
                            // next begins.
                            var parallelOption = new ParallelOptions { MaxDegreeOfParallelism = 8 };
                            System.Threading.Tasks.Parallel.ForEach(unitCodes, parallelOption, unitCode =>
                            {
                                var channels = jobChannelDataResponse.Channels.Where(c => c.Timestamp == timeStamp && c.UnitCode == unitCode);
                                channelDataRepository.InsertData(importJob.Identifier, unitCode, 
                                    DateTimeProvider.ToDateTime(timeStamp),
                                    channels.Select(c => c.Name), 
                                    channels.Select(c => c.Value)).Wait();
                            });
                        }
                        // The cursor advances only after every insert of the page succeeds. An
                        // exception during the inserts leaves it unchanged, so the same page is
                        // fetched again after the error delay.
                        lastProcessed = jobChannelDataResponse.LastProcessedTimestampUtc;
                        log.LogInformation($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} Importing data for job {importJob.Identifier}, lastProcessed {lastProcessed}. Inserting to db completed");
                    }

                    // Progress is computed only after the cursor has moved at least once and while
                    // the job is still in the dictionary.
                    if (importMonitor.ImportResponse.Jobs.ContainsKey(importJob.Id) && lastProcessed != 0)
                    {
                        // A missing StartTime counts as Unix time 0. A missing StopTime uses the
                        // current local time, so a running job's progress is measured against now.
                        var startTime = importJob.StartTime == null ? 0
                            : DateTimeProvider.ToUnixTime(
                                DateTimeProvider.ApplyTimeZoneInverted(importJob.StartTime.Value, importJob.TimeZone));
                        var stopTime = importJob.StopTime == null
                            ? DateTimeProvider.ToUnixTime(DateTimeProvider.ApplyTimeZoneInverted(DateTime.Now, DateTimeProvider.GetRegionName(TimeZoneInfo.Local)))
                            : DateTimeProvider.ToUnixTime(
                                DateTimeProvider.ApplyTimeZoneInverted(importJob.StopTime.Value, importJob.TimeZone));

                        // Percentage of the job's time span covered so far, rounded to 2 places.
                        // For example, start 1000, stop 2000 and lastProcessed 1500 give (500 *
                        // 100.0) / 1000 = 50.
                        importMonitor.ImportResponse.Jobs[importJob.Id].ProgressPct = Math.Round((lastProcessed - startTime) * 100.0 / (stopTime - startTime), 2);
                    }

                    // Pauses one second between pages.
                    await Task.Delay(new TimeSpan(0, 0, 1));
                }
                catch (Exception ex)
                {
                    var errorMessage = $"Error occured while importing job {importJob.Id}, identifier {importJob.Identifier}" +
                        $"Message: {ex.Message}, Stack: {ex.StackTrace}";
                    log.LogError(errorMessage);
                    importMonitor.ImportResponse.Jobs[importJob.Id].ErrorLogs.Add(new ErrorResponse()
                    {
                        Type = Enums.ErrorResponseType.Error,
                        Header = "Import data error",
                        Messages = new[] {errorMessage }
                    });
                    // Waits 10 seconds after an error before retrying with the same cursor.
                    await Task.Delay(new TimeSpan(0, 0, 10));
                }
            }
            // The loop keeps going while the response is null, asks for a delay, or carries
            // channels. The first non-null response with no DelaySeconds and no channels ends it,
            // as does cancellation.
            while ((jobChannelDataResponse == null || jobChannelDataResponse.DelaySeconds != null || (jobChannelDataResponse.Channels != null && jobChannelDataResponse.Channels.Any())) 
                && !importJob.CancellationTokenSource.Token.IsCancellationRequested);

            // Completion work runs only for an import that was not cancelled.
            if(!importJob.CancellationTokenSource.Token.IsCancellationRequested)
            {
                importMonitor.ImportResponse.Jobs[importJob.Id].ProgressPct = 100;
                log.LogInformation($"Import job {importJob.Identifier} completed, lastProcessed {lastProcessed}");

                // Reads the cloud job again so that the StopTime it stores is the cloud's current
                // value. That value is converted the same way as StartTime at setup.
                var cloudJob = await dmsCloudApiClient.GetJobById(importJob.Id, exportMonitor.AccessToken, exportMonitor.Headers);
                var jobSizeKb = await CalculateJobSize(importJob.Identifier);
                log.LogInformation($"Updating job: {importJob.Identifier} with StopTime {cloudJob.StopTime}");
                await jobRepository.UpdateJob(cloudJob.StandardIdentifier,
                    cloudJob.StopTime == null ? null 
                            : DateTimeProvider.ApplyTimeZone(DateTimeProvider.ApplyTimeZoneInverted(cloudJob.StopTime.GetValueOrDefault(), cloudJob.TimeZone), DateTimeProvider.GetRegionName(TimeZoneInfo.Local)),
                    true,
                    jobSizeKb);
            }

            // Always runs, and reports Canceled or Completed depending on the job's token.
            importMonitor.UpdateJobImportStatus(importJob.Id, importJob.CancellationTokenSource.Token.IsCancellationRequested
                ? Enums.ImportStatus.Canceled : Enums.ImportStatus.Completed);
        }

        /// <summary>
        /// Polls the cloud every 10 seconds for events modified after lastModificationTimestamp and
        /// upserts them into the job's events table. It stops on cancellation or once the job's
        /// Status reads Completed, the status ImportData reports through importMonitor when it
        /// finishes.
        /// </summary>
        private async Task ImportEvents(ImportJobResponse importJob)
        {
            long lastModificationTimestamp = 0;
            // Local to this call, so the events table is created at most once per loop. It is
            // created only when the first non-empty page arrives.
            bool eventTableCreated = false;

            do
            {
                try
                {
                    log.LogWarning($"Importing events for job {importJob.Identifier}, lastModificationTimestamp {lastModificationTimestamp}");
                    // Requests with the fixed arguments 0 and 1000 after the cursor.
                    var eventResponse = await dmsCloudApiClient.GetEventsByJobIdAndLastModificationTimestamp(importJob.Id, lastModificationTimestamp, 0, 1000, exportMonitor.AccessToken, exportMonitor.Headers);

                    if (eventResponse == null)
                    {
                        await Task.Delay(new TimeSpan(0, 0, 10));
                        continue;
                    }

                    if (eventResponse.Events != null && eventResponse.Events.Any())
                    {
                        if (!eventTableCreated)
                        {
                            await importRepository.CreateEventsTable(importJob.Identifier);
                            eventTableCreated = true;
                        }

                        foreach (var e in eventResponse.Events)
                        {
                            // Upserts by DmsId: an event already stored for this job is updated in
                            // place, and any other is inserted. This way a repeated page leaves no
                            // duplicates.
                            var existingEvent = await eventRepository.GetEventByJobIdentifierAndId(importJob.Identifier, e.DmsId);
                            if (existingEvent == null)
                            {
                                await eventRepository.InsertEvent(importJob.Identifier, DateTimeProvider.ToDateTime(e.Timestamp),
                                    e.Text,
                                    e.Parameters,
                                    e.Type,
                                    e.EventState,
                                    e.MessageCode,
                                    e.SenderMessageId,
                                    e.SenderName,
                                    e.SenderUId,
                                    DateTimeProvider.ToDateTime(e.SenderDateTimeUtc),
                                    DateTimeProvider.ToDateTime(e.ModificationDateTimeUtc),
                                    e.IsDeleted);
                            }
                            else
                            {
                                await eventRepository.UpdateEvent(importJob.Identifier, e.DmsId,
                                    DateTimeProvider.ToDateTime(e.Timestamp),
                                    e.Text,
                                    e.Parameters,
                                    e.Type,
                                    e.EventState,
                                    e.MessageCode,
                                    e.SenderMessageId,
                                    e.SenderName,
                                    e.SenderUId,
                                    DateTimeProvider.ToDateTime(e.SenderDateTimeUtc),
                                    DateTimeProvider.ToDateTime(e.ModificationDateTimeUtc),
                                    e.IsDeleted);
                            }
                        }
                    }

                    // The cursor moves to the response's LastModification on every non-null
                    // response, including empty ones.
                    lastModificationTimestamp = eventResponse.LastModification;

                    await Task.Delay(new TimeSpan(0, 0, 10));
                }
                catch (Exception ex)
                {
                    var errorMessage = $"Error occured while importing events {importJob.Id}, identifier {importJob.Identifier}" +
                        $"Message: {ex.Message}, Stack: {ex.StackTrace}";
                    log.LogError(errorMessage);
                    importMonitor.ImportResponse.Jobs[importJob.Id].ErrorLogs.Add(new ErrorResponse()
                    {
                        Type = Enums.ErrorResponseType.Error,
                        Header = "Import events error",
                        Messages = new[] {errorMessage }
                    });
                    await Task.Delay(new TimeSpan(0, 0, 10));
                }
            }
            while (!importJob.CancellationTokenSource.Token.IsCancellationRequested && importJob.Status != Enums.ImportStatus.Completed);
        }

        /// <summary>
        /// Mirrors ImportEvents for job properties. It polls every 10 seconds after
        /// lastModificationTimestamp and creates the properties table on the first non-empty page.
        /// It upserts by DmsId and stops on cancellation or once Status is Completed.
        /// </summary>
        private async Task ImportJobProperties(ImportJobResponse importJob)
        {
            long lastModificationTimestamp = 0;
            bool jobPropertiesTableCreated = false;

            do
            {
                try
                {
                    log.LogWarning($"Importing job properties for job {importJob.Identifier}, lastModificationTimestamp {lastModificationTimestamp}");
                    var jobPropertyResponse = await dmsCloudApiClient.GetJobPropertiesByJobIdAndLastModificationTimestamp(importJob.Id, lastModificationTimestamp, 0, 1000, exportMonitor.AccessToken, exportMonitor.Headers);

                    if (jobPropertyResponse == null)
                    {
                        await Task.Delay(new TimeSpan(0, 0, 10));
                        continue;
                    }

                    if (jobPropertyResponse.JobProperties != null && jobPropertyResponse.JobProperties.Any())
                    {
                        if (!jobPropertiesTableCreated)
                        {
                            await importRepository.CreateJobPropertiesTable(importJob.Identifier);
                            jobPropertiesTableCreated = true;
                        }

                        foreach (var jp in jobPropertyResponse.JobProperties)
                        {
                            // An existing property with this DmsId is updated; otherwise a new one
                            // is inserted. Replaying a page therefore causes no duplicates.
                            var existingJobProperty = await jobPropertyRepository.GetJobPropertyByJobIdentifierAndId(importJob.Identifier, jp.DmsId);
                            if (existingJobProperty == null)
                            {
                                await jobPropertyRepository.InsertJobProperty(importJob.Identifier, jp.Name,
                                    jp.Value,
                                    jp.Key,
                                    jp.Internal,
                                    jp.IsDeleted,
                                    DateTimeProvider.ToDateTime(jp.ModificationDateTimeUtc));
                            }
                            else
                            {
                                await jobPropertyRepository.UpdateJobProperty(importJob.Identifier, jp.DmsId,
                                    jp.Name,
                                    jp.Value,
                                    jp.Key,
                                    jp.Internal,
                                    jp.IsDeleted,
                                    DateTimeProvider.ToDateTime(jp.ModificationDateTimeUtc));
                            }
                        }
                    }

                    // Advances the cursor even when the page held no properties.
                    lastModificationTimestamp = jobPropertyResponse.LastModification;

                    await Task.Delay(new TimeSpan(0, 0, 10));
                }
                catch (Exception ex)
                {
                    var errorMessage = $"Error occured while importing job properties {importJob.Id}, identifier {importJob.Identifier}" +
                        $"Message: {ex.Message}, Stack: {ex.StackTrace}";
                    log.LogError(errorMessage);
                    importMonitor.ImportResponse.Jobs[importJob.Id].ErrorLogs.Add(new ErrorResponse()
                    {
                        Type = Enums.ErrorResponseType.Error,
                        Header = "Import job properties error",
                        Messages = new[] { errorMessage }
                    });
                    await Task.Delay(new TimeSpan(0, 0, 10));
                }
            }
            while (!importJob.CancellationTokenSource.Token.IsCancellationRequested && importJob.Status != Enums.ImportStatus.Completed);
        }

        /// <summary>
        /// Estimates the job size that ImportData stores as jobSizeKb, built from the unit count,
        /// the total channel count and the total record count across all units.
        /// </summary>
        private async Task<double> CalculateJobSize(string identifier)
        {
            var totalChannels = 0;
            long totalChannelDataRecords = 0;

            var units = await unitRepository.GetUnitsByJobIdentifier(identifier);

            foreach (var unit in units)
            {
                var channels = await channelRepository.GetUnitChannels(identifier, unit.Connection);
                totalChannels += channels.Count();

                var channelDataRecords = await channelDataRepository.GetRecordsCount(identifier, unit.Connection);
                totalChannelDataRecords += channelDataRecords;
            }
            // The unit count multiplies the totals that are already summed over all units. For
            // example, 2 units, 10 channels and 100 records in total give 2 * 100 * (10 * 8.5 + 8)
            // / 1024 = 18600 / 1024, about 18.16.
            var calculatedSize = (units.Count() * totalChannelDataRecords * (totalChannels * 8.5 + 8) / 1024);
            // Never returns less than 1, so a job with no units or no records is reported as 1.
            return calculatedSize > 1 ? calculatedSize : 1;
        }
    }
}
