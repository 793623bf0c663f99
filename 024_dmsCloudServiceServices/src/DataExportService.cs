/*
 * Copies job data from the local repositories to the cloud service and keeps copying it while a
 * job is still running. ExportJobChannelData makes sure the cloud holds the job, its units and its
 * channels, and builds a request. StartExport then launches background tasks for that request:
 * ExportBlock for each group of channels, plus tasks for events, job properties and, for jobs with
 * no stop time, a watcher that adds channels and units that appear later. Every task reads and
 * writes the shared ExportMonitor, which holds the access token, the headers, the global pause
 * flag, the status and last-processed value of each block, and the list of channels being
 * exported. Each task stops when its cancellation token fires or when its own end condition is
 * met.
 */
using AutoMapper;
using dmsCloudService.ApiClient;
using dmsCloudService.Common.Enums;
using dmsCloudService.Common.Extensions;
using dmsCloudService.Common.Providers;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.DbLayer.Repositories.Interfaces;
using dmsCloudService.Services.Enums;
using dmsCloudService.Services.Extensions;
using dmsCloudService.Services.Interfaces;
using dmsCloudService.Services.Monitors;
using dmsCloudService.Services.Requests;
using dmsCloudService.Services.Responses;
using dmsCloudService.Caches;
using dmsCloudService.Common;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using dmsCloudService.Services.Settings;
using Job = dmsCloudService.DbLayer.Entities.Job;
using dmsCloudService.ApiClient.Responses;
using System.Data;
using Unit = dmsCloudService.DbLayer.Entities.Unit;

namespace dmsCloudService.Services
{
    /// <summary>
    /// Every cloud call passes exportMonitor.AccessToken and exportMonitor.Headers, so a token
    /// refreshed by one task is used by all the others.
    /// </summary>
    public class DataExportService : IDataExportService
    {
        private readonly ILogger<DataExportService> log;
        private readonly IJobRepository jobRepository;
        private readonly IUnitRepository unitRepository;
        private readonly IChannelRepository channelRepository;
        private readonly IChannelDataRepository channelDataRepository;
        private readonly IEventRepository eventRepository;
        private readonly IJobPropertyRepository jobPropertyRepository;
        private readonly IAuthApiClient authApiClient;
        private readonly IDmsCloudApiClient dmsCloudApiClient;
        /// <summary>
        /// Shared export state. Every method here reads or changes it, including the background
        /// tasks, so its token, pause flag, block statuses and channel list are seen by all exports
        /// at once.
        /// </summary>
        private readonly ExportMonitor exportMonitor;
        private readonly UnitsCache unitsCache;
        private readonly IChannelService channelService;
        private readonly IJobNotificationsService jobNotificationsService;
        private readonly IMapper mapper;

        /// <summary>
        /// Wait in milliseconds between two posted slices in ExportBlock, and between two passes of
        /// its outer loop.
        /// </summary>
        private const int ExportIntervalMs = 1000;

        public DataExportService(ILogger<DataExportService> log,
                                 IJobRepository jobRepository,
                                 IUnitRepository unitRepository,
                                 IChannelRepository channelRepository,
                                 IChannelDataRepository channelDataRepository,
                                 IEventRepository eventRepository,
                                 IJobPropertyRepository jobPropertyRepository,
                                 IAuthApiClient authApiClient,
                                 IDmsCloudApiClient dmsCloudApiClient,
                                 ExportMonitor exportMonitor,
                                 UnitsCache unitsCache,
                                 IChannelService channelService,
                                 IJobNotificationsService jobNotificationsService,
                                 IMapper mapper)
        {
            this.log = log;
            this.jobRepository = jobRepository;
            this.unitRepository = unitRepository;
            this.channelRepository = channelRepository;
            this.channelDataRepository = channelDataRepository;
            this.eventRepository = eventRepository;
            this.jobPropertyRepository = jobPropertyRepository;
            this.authApiClient = authApiClient;
            this.dmsCloudApiClient = dmsCloudApiClient;
            this.exportMonitor = exportMonitor;
            this.unitsCache = unitsCache;
            this.channelService = channelService;
            this.jobNotificationsService = jobNotificationsService;
            this.mapper = mapper;

            // Subscribed once per service instance. NotifyRefreshItemsByJobIdentifier catches and
            // logs its own exceptions, so a failed notification cannot escape this async event
            // handler.
            this.exportMonitor.JobDataCleared += async (s, jobIdentifier) => await NotifyRefreshItemsByJobIdentifier(s, jobIdentifier);
        }

        /// <summary>
        /// Returns (true, empty list) when there is nothing to warn about. Otherwise returns false
        /// with one message per unit or pseudo-unit whose export setting is incomplete. An empty
        /// JobIdentifiers list gives (true, []).
        /// </summary>
        public async Task<Tuple<bool, List<string>>> ValidateExportRequest(ExportJobDataRequest request)
        {
            // Connection names of the non-device entries in the export settings. They are checked
            // by name, since they do not appear among the job's units.
            var hardcodedSettings = new[] { "DC", "WV", "BHC", "BHP", "Events", "Job Properties" };
            var warningMessages = new List<string>();
            foreach (var jobIdentifier in request.JobIdentifiers)
            {
                var units = await this.unitRepository.GetUnitsByJobIdentifier(jobIdentifier);
                // The same current setting is fetched again for each job. All jobs in the request
                // are checked against this one settings object.
                var settings = this.exportMonitor.GetCurrentExportSetting();

                foreach (var unit in units)
                {
                    var setting = settings.Units.FirstOrDefault(c => c.Connection == unit.Connection);
                    // A setting counts as incomplete when it is not switched off (None), does not
                    // select all channels, and lists no channels. Units with no setting at all are
                    // not flagged.
                    if (setting != null && !setting.None && !setting.AllChannels.Selected && setting.Channels.Count == 0)
                    {
                        // Looks up the cached unit by connection so the message can show the
                        // user-facing name. The message text is then used to drop duplicates.
                        var unitUser = this.unitsCache.GetUnitByConnection(unit.Connection);
                        var warningMessage = $"Missing settings for unit [{unitUser.NameUser}]";
                        // Units of different jobs that share a user name produce one warning, not
                        // several.
                        if (!warningMessages.Contains(warningMessage))
                        {
                            warningMessages.Add(warningMessage);
                        }
                    }
                }
                foreach (var hardcodedSetting in hardcodedSettings)
                {
                    var setting = settings.Units.FirstOrDefault(c => c.Connection == hardcodedSetting);
                    if (setting != null && !setting.None && !setting.AllChannels.Selected && setting.Channels.Count == 0)
                    {
                        var warningMessage = $"Missing settings for [{hardcodedSetting}]";

                        if (!warningMessages.Contains(warningMessage))
                        {
                            warningMessages.Add(warningMessage);
                        }
                    }
                }

            }
            // The bool is true only when no message was collected.
            return Tuple.Create(warningMessages.Count == 0, warningMessages);
        }


        /// <summary>
        /// Handles each distinct job in the channel list on its own. An exception for one job is
        /// logged, and the loop goes on with the next job.
        /// </summary>
        public async Task ExportJobChannelData(IEnumerable<ExportChannel> exportChannels, string licenseId, Guid companyId)
        {
            foreach (var jobIdentifier in exportChannels.Select(c => c.JobIdentifier).Distinct())
            {
                Job job = null;
                try
                {
                    // Registers the units of this job with the monitor before any cloud call, so
                    // they are known to it even if building the request fails later.
                    this.exportMonitor.AddEmptyUnits(jobIdentifier, exportChannels.Where(c => c.JobIdentifier == jobIdentifier).Select(c => c.UnitConnection));
                    job = await this.jobRepository.GetJobByIdentifier(jobIdentifier);

                    var cloudJob = await this.dmsCloudApiClient.GetJobByIdentifier(job.Identifier, this.exportMonitor.AccessToken,
                        this.exportMonitor.Headers);

                    // A job that is missing in the cloud is created there with its units and
                    // channels. A job that already exists is reconciled, so that missing units and
                    // channels are added and exported channels resume from their cloud
                    // LastProcessed value.
                    var request = cloudJob == null ?
                        await this.BuildExportApiRequestNonExistingJob(exportChannels.Where(c => c.JobIdentifier == jobIdentifier), job, licenseId, companyId) :
                        await this.BuildExportApiRequestExistingJob(exportChannels.Where(c => c.JobIdentifier == jobIdentifier), cloudJob);

                    if (request != null)
                    {
                        // The monitor creates a cancellation token for this job. StartExport only
                        // starts tasks and returns at once; the export itself runs in the
                        // background.
                        this.StartExport(request, this.exportMonitor.GenerateToken(jobIdentifier));
                    }
                }
                catch (Exception ex)
                {
                    // job is still null if the failure happened before it was loaded, so the
                    // identifier is written as empty in that case.
                    this.log.LogError("Error occured on trying to export " + job?.Identifier + "\n" + ex.Message + "\n" + ex.StackTrace);
                }

                job = null;
            }
        }

        /// <summary>
        /// Does nothing unless an export is running. For each exporting job it deletes in the cloud
        /// the data of every channel the monitor is exporting.
        /// </summary>
        public async Task DropExportData()
        {
            if (this.exportMonitor.IsExportStarted())
            {
                var jobIdentifiers = this.exportMonitor.GetCurrentExportingJobIdentifiers();
                foreach (var identifier in jobIdentifiers)
                {
                    // Reads the cloud's copy of the job so that local channels can be matched to
                    // cloud channel ids.
                    var job = await this.dmsCloudApiClient.GetJobByIdentifier(identifier, this.exportMonitor.AccessToken, this.exportMonitor.Headers);
                    var channelIds = new List<int>();
                    foreach (var progressChannel in this.exportMonitor.ExportChannels.Where(c => c.JobIdentifier == identifier))
                    {
                        // Matches by unit connection, then by channel name. The null-conditional
                        // chain skips a channel when the job, the unit or the channel is absent in
                        // the cloud.
                        var channel = job?.Units?.FirstOrDefault(c => c.Connection == progressChannel.UnitConnection)?.Channels?.FirstOrDefault(c => c.Name == progressChannel.Channel.Name);
                        if (channel != null)
                        {
                            channelIds.Add(channel.Id);
                        }
                    }
                    // Called once for each job, even when no channel matched and the list is
                    // empty.
                    await this.dmsCloudApiClient.DropDataByChannelIds(channelIds, this.exportMonitor.AccessToken, this.exportMonitor.Headers);
                }
            }
        }

        /// <summary>
        /// Creates the job in the cloud, limited to the units named in the export list. It then
        /// adds each unit's channels and returns the cloud job converted into an export request.
        /// </summary>
        private async Task<ExportJobDataRequestApi> BuildExportApiRequestNonExistingJob(IEnumerable<ExportChannel> exportChannels, Job job, string licenseId, Guid companyId)
        {
            var jobUnits = await this.unitRepository.GetUnitsByJobIdentifier(job.Identifier);
            var finalUnits = new List<Unit>();
            // Distinct connections keep a unit from being added twice. Connections with no local
            // unit in this job are dropped.
            foreach (var requestUnitConnection in exportChannels.Select(c => c.UnitConnection).Distinct())
            {
                var unit = jobUnits?.FirstOrDefault(c => c.Connection == requestUnitConnection);
                if (unit != null)
                {
                    finalUnits.Add(unit);
                }
            }

            var cloudJob = await this.dmsCloudApiClient.CreateJob(job, finalUnits, licenseId, companyId, this.exportMonitor.AccessToken,
                this.exportMonitor.Headers);

            // Live jobs get a one-job password. The existing password is reused, and one is
            // created only when the lookup returns null or empty.
            if (await this.IsJobLive(job.Identifier))
            {
                var oneJobPassword = await this.GetOneJobPasswordByJobIdentifier(job.Identifier);
                if (string.IsNullOrEmpty(oneJobPassword))
                {
                    var oneJobPasswordResponse = await this.authApiClient.CreateOneJobPassword(cloudJob.Id, companyId);
                    if (oneJobPasswordResponse.IsSuccessful)
                    {
                        oneJobPassword = oneJobPasswordResponse.Item.Password;
                    }
                }

                // The password and a sign-in link built from the API base URL are stored only if
                // the monitor already tracks this job. If creation failed, the empty or null
                // password is stored as is.
                if (this.exportMonitor.Jobs.ContainsKey(job.Identifier))
                {
                    this.exportMonitor.Jobs[job.Identifier].OneJobPassword = oneJobPassword;
                    this.exportMonitor.Jobs[job.Identifier].OneJobPasswordLink = $"{this.dmsCloudApiClient.BaseUrl}signin?oneJobPassword={oneJobPassword}";
                }
            }

            // Uses the units returned by CreateJob, so each cloud unit id is known before its
            // channels are added.
            foreach (var unit in cloudJob.Units)
            {
                var channelsToExport = new List<dmsCloudService.DbLayer.Entities.Channel>();
                foreach (var progressChannel in exportChannels.Where(c => c.UnitConnection == unit.Connection))
                {
                    // Local channels are looked up by name. The privilege flag from the export
                    // selection overrides the stored value before upload, and names with no local
                    // channel are skipped.
                    var channel = await this.channelRepository.GetUnitChannelByName(job.Identifier, unit.Connection, progressChannel.Channel.Name);
                    if (channel != null)
                    {
                        channel.RequiresSpecialPrivileges = progressChannel.Channel.RequiresSpecialPrivileges;
                        channelsToExport.Add(channel);
                    }
                }
                var serverCloudChannels = await this.dmsCloudApiClient.AddChannels(unit.Id, channelsToExport, this.exportMonitor.AccessToken, this.exportMonitor.Headers);
                // Replaces the unit's channels with the server's answer, so the ids in the final
                // request are cloud ids.
                unit.Channels = serverCloudChannels;
            }

            return cloudJob.ToApiRequest();
        }

        /// <summary>
        /// Builds the request for a job already in the cloud. It adds missing units and channels
        /// one by one, and pushes changed privilege flags. Existing channels carry their cloud
        /// LastProcessed, so the export continues from there.
        /// </summary>
        private async Task<ExportJobDataRequestApi> BuildExportApiRequestExistingJob(IEnumerable<ExportChannel> exportChannels, CloudJobResponse cloudJob)
        {
            var request = new ExportJobDataRequestApi()
            {
                Id = cloudJob.Id,
                Identifier = cloudJob.Identifier,
                Name = cloudJob.Name,
                StopTime = cloudJob.StopTime,
                Units = new List<ExportUnitRequestApi>()
            };

            // Unlike the path for a new job, this only reads an existing password and never
            // creates one. It also requires the cloud job type to allow automatic one-job
            // passwords.
            if (await this.IsJobLive(cloudJob.Identifier) && cloudJob.JobType.SupportAutomaticOneJobPassword())
            {
                var oneJobPassword = await this.GetOneJobPasswordByJobIdentifier(cloudJob.Identifier);
                if (!string.IsNullOrEmpty(oneJobPassword))
                {
                    if (this.exportMonitor.Jobs.ContainsKey(cloudJob.Identifier))
                    {
                        this.exportMonitor.Jobs[cloudJob.Identifier].OneJobPassword = oneJobPassword;
                        this.exportMonitor.Jobs[cloudJob.Identifier].OneJobPasswordLink = $"{this.dmsCloudApiClient.BaseUrl}signin?oneJobPassword={oneJobPassword}";
                    }
                }
            }

            foreach (var requestUnitConnection in exportChannels.Select(c => c.UnitConnection).Distinct())
            {
                var requestUnit = new ExportUnitRequestApi()
                {
                    Channels = new List<ExportChannelRequestApi>()
                };

                // A unit missing in the cloud is created from the local unit with the same job and
                // connection. The returned cloud unit supplies the id and the channel list used
                // below.
                var cloudUnit = cloudJob.Units.FirstOrDefault(c => c.Connection == requestUnitConnection);
                if (cloudUnit == null)
                {
                    // Create unit if it doesn't exists
                    var unit = await this.unitRepository.GetUnitByJobIdentifierAndConnection(cloudJob.Identifier, requestUnitConnection);
                    cloudUnit = await this.dmsCloudApiClient.AddJobUnit(cloudJob.Id, unit, this.exportMonitor.AccessToken, this.exportMonitor.Headers);
                }
                requestUnit.Id = cloudUnit.Id;
                requestUnit.Connection = cloudUnit.Connection;
                
                foreach (var exportChannel in exportChannels.Where(c => c.UnitConnection == requestUnitConnection))
                {
                    var channelRequest = new ExportChannelRequestApi();

                    var cloudChannel = cloudUnit.Channels.FirstOrDefault(c => c.Name == exportChannel.Channel.Name);
                    // A newly created channel gets only Id and Name. Its LastProcessed is left
                    // unset, so it is grouped apart from channels that already have cloud data.
                    if (cloudChannel == null)
                    {
                        // Create channel if it doesn't exists
                        var channel = await this.channelRepository.GetUnitChannelByName(cloudJob.Identifier, cloudUnit.Connection, exportChannel.Channel.Name);
                        channel.RequiresSpecialPrivileges = exportChannel.Channel.RequiresSpecialPrivileges;
                        cloudChannel = await this.dmsCloudApiClient.AddChannel(cloudUnit.Id, channel, this.exportMonitor.AccessToken, this.exportMonitor.Headers);
                        channelRequest.Id = cloudChannel.Id;
                    }
                    else
                    {
                        // The cloud channel is updated only when the privilege flag differs.
                        // AutoMapper turns the cloud response into a local Channel entity for the
                        // update call.
                        if (cloudChannel.RequiresSpecialPrivileges != exportChannel.Channel.RequiresSpecialPrivileges)
                        {
                            cloudChannel.RequiresSpecialPrivileges = exportChannel.Channel.RequiresSpecialPrivileges;
                            await this.dmsCloudApiClient.UpdateChannel(cloudChannel.Id, this.mapper.Map<dmsCloudService.DbLayer.Entities.Channel>(cloudChannel), this.exportMonitor.AccessToken, this.exportMonitor.Headers);
                        }
                        channelRequest.Id = cloudChannel.Id;
                        channelRequest.LastProcessed = cloudChannel.LastProcessed;
                    }
                    channelRequest.Name = cloudChannel.Name;

                    requestUnit.Channels.Add(channelRequest);
                }

                request.Units.Add(requestUnit);
            }

            return request;
        }

        /// <summary>
        /// Starts one ExportBlock task for each (unit, LastProcessed) group, then tasks for events
        /// and job properties. For an open-ended job it also starts the watcher for new items. The
        /// method returns without waiting for any of these tasks.
        /// </summary>
        private void StartExport(ExportJobDataRequestApi request, CancellationToken token)
        {
            foreach (var requestUnit in request.Units)
            {
                // Channels that share a LastProcessed value can be read from one starting point,
                // so each distinct value becomes one block. Example: channels A and B at the same
                // time and C unset give two blocks, {A,B} and {C}.
                foreach (var lastProcessed in requestUnit.Channels.Select(c => c.LastProcessed).Distinct())
                {
                    // This is a deferred LINQ query. The paused check runs again each time
                    // ExportBlock enumerates the channels.
                    var channelsToExport = requestUnit.Channels
                        .Where(c => c.LastProcessed == lastProcessed && !exportMonitor.IsChannelPaused(request.Identifier, requestUnit.Connection, c.Name));
                    if (channelsToExport.Any())
                    {
                        Task.Factory.StartNew(async () => await ExportBlock(request, requestUnit, channelsToExport, lastProcessed, token));
                    }
                }
            }

            // After the blocks are started, the pause flag of every monitored channel is cleared.
            foreach (var channel in exportMonitor.ExportChannels)
            {
                channel.Channel.IsPaused = false;
            }

            Task.Factory.StartNew(async () => await ExportEvents(request.Identifier, request.Id, token));

            Task.Factory.StartNew(async () => await ExportJobProperties(request.Identifier, request.Id, token));

            // stop time is not defined.
            if (!request.StopTime.HasValue)
            {
                // The monitor's current ExportId is captured so the watcher can stop once the
                // monitor holds a different id.
                Task.Factory.StartNew(async () => await CheckAndAddNewItemsToExport(exportMonitor.ExportId, request.Identifier, token));
            }
        }

        /// <summary>
        /// Same grouping and block start as StartExport, without events, job properties or the
        /// watcher. The running watcher uses it for channels and units that appear later.
        /// </summary>
        private void StartExportNewUnits(ExportJobDataRequestApi request, CancellationToken token)
        {
            foreach (var requestUnit in request.Units)
            {
                foreach (var lastProcessed in requestUnit.Channels.Select(c => c.LastProcessed).Distinct())
                {
                    var channelsToExport = requestUnit.Channels
                        .Where(c => c.LastProcessed == lastProcessed && !exportMonitor.IsChannelPaused(request.Identifier, requestUnit.Connection, c.Name));
                    if (channelsToExport.Any())
                    {
                        Task.Factory.StartNew(async () => await ExportBlock(request, requestUnit, channelsToExport, lastProcessed, token));
                    }
                }
            }
        }

        /// <summary>
        /// Repeatedly reads the block's channels from the local database, starting after
        /// lastExported, and posts them to the cloud in slices of blockSize rows. It runs until the
        /// token fires or the monitor marks the block finished. The inner loop handles retries,
        /// token refresh, shrinking the slice size, and resuming from the cloud's LastProcessed.
        /// </summary>
        private async Task ExportBlock(ExportJobDataRequestApi job, ExportUnitRequestApi unit, IEnumerable<ExportChannelRequestApi> channels, string lastProcessed, CancellationToken token)
        {
            // Counts slices rejected with UnprocessableEntity. While above zero, the next pass
            // asks the cloud where the channel actually stands.
            int unprocessibleCounter = 0;
            // Highest row ID posted so far. It is used to detect that the local data was rewritten
            // below what was already sent.
            int lastProcessedId = 0;
            string lastExported = lastProcessed;
            // Rows per slice are shared among channels. Example: 3 channels give 10000 / 3 = 3333
            // rows.
            var blockSize = this.GetBlockSizeByChannelsCount(channels.Count());

            await this.jobRepository.GetNewerJobsByIdentifier(job.Identifier);

            // Marks the block as running in the monitor before the loop, which checks the
            // monitor's finished flag for this block.
            this.exportMonitor.StartExportBlock(job.Identifier, unit.Connection, lastProcessed);
            while (!token.IsCancellationRequested && !this.exportMonitor.IsExportBlockFinished(job.Identifier, unit.Connection, lastProcessed))
            {
                try
                {
                    this.CheckAndPause(job.Identifier, unit.Connection, lastProcessed);

                    // While the export is paused, the block waits 5 seconds per check and does not
                    // read data.
                    if (this.exportMonitor.GetExportBlockStatus(job.Identifier, unit.Connection, lastProcessed) == ExportStatus.Paused)
                    {
                        await Task.Delay(5000);
                        continue;
                    }

                    // The job is read again on each pass so that changes to its name, start time
                    // or stop time are seen below.
                    var dmsJob = await this.jobRepository.GetJobByIdentifier(job.Identifier);
                    IEnumerable<dynamic> channelData = await this.channelDataRepository.GetDataByChannelNames(job.Identifier, unit.Connection, channels.Select(c => c.Name), lastExported);

                    if (channelData != null && channelData.Count() != 0)
                    {
                        // Smallest row ID in the new read. Example: rows up to ID 500 were sent
                        // and a read now starts at ID 120. Since 120 < 500, the local data was
                        // replaced, so the cloud data of these channels is dropped and the block
                        // state is cleared.
                        int lastId = channelData.Min(c => (int)((IDictionary<string, object>)c)["ID"]);
                        if (lastProcessedId != 0 && lastId < lastProcessedId)
                        {
                            this.log.LogInformation($"Clearing channel data for job: {job.Id}, unit: {unit.Connection}, lastId: {lastId}, lastProcessedId: {lastProcessedId}, lastExported: {lastExported}, channelDataCount: {channelData.Count()}");
                            await this.dmsCloudApiClient.DropChannelDataByChannelIds
                                (channels.Select(c => c.Id), this.exportMonitor.AccessToken, this.exportMonitor.Headers);
                            this.exportMonitor.ClearExportBlock(job.Identifier, unit.Connection, lastProcessed);
                            lastProcessedId = 0;
                        }

                        // Counters for this read only. sentRows is the offset into channelData of
                        // the next slice.
                        int blockNumber = 1;
                        int sentRows = 0;
                        while (!token.IsCancellationRequested && !this.exportMonitor.IsExportBlockFinished(job.Identifier, unit.Connection, lastProcessed))
                        {
                            this.CheckAndPause(job.Identifier, unit.Connection, lastProcessed);

                            if (this.exportMonitor.GetExportBlockStatus(job.Identifier, unit.Connection, lastProcessed) == ExportStatus.Paused)
                            {
                                await Task.Delay(5000);
                                continue;

                            }

                            // Runs after a slice was rejected with UnprocessableEntity. If the
                            // cloud's LastProcessed for the unit's first channel differs from
                            // lastExported, the export restarts from the cloud's value.
                            if (unprocessibleCounter > 0)
                            {
                                var channelResponse = await this.dmsCloudApiClient.GetUnitByJobUnitAndChannelIds(unit.Id, unit.Channels.First().Id, this.exportMonitor.AccessToken, this.exportMonitor.Headers);
                                if (channelResponse != null && lastExported != channelResponse.LastProcessed)
                                {
                                    var nextLastProcessedDate = Convert.ToDateTime(channelResponse.LastProcessed);
                                    // The cloud value is shifted by the offset DateTimeProvider
                                    // gives for the job's start time. It is then written in the
                                    // same millisecond format as lastExported before the break
                                    // forces a new read from that point.
                                    nextLastProcessedDate = nextLastProcessedDate.Add(DateTimeProvider.GetOffset(dmsJob.StartDateTime));
                                    lastExported = nextLastProcessedDate.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                    unprocessibleCounter = 0;
                                    break;
                                }
                            }

                            // Skip and Take run again on the query each time, so a retried slice
                            // after a failure is the same rows at the same offset.
                            var data = channelData.Skip(sentRows).Take(blockSize);
                            if (!data.Any())
                            {
                                // All rows of this read have been sent. The outer loop waits and
                                // then reads again from lastExported.
                                break;
                            }


                            try
                            {
                                var (status, postDataResponse) = await this.dmsCloudApiClient.PostDynamicChannelData(dmsJob, channels, data, this.exportMonitor.AccessToken,
                                    this.exportMonitor.Headers);

                                // The post counts as failed only when the response is missing or
                                // unsuccessful and the status is also not OK. An OK status with an
                                // unsuccessful body is treated as success.
                                if ((postDataResponse == null || !postDataResponse.IsSuccessful) && status != HttpStatusCode.OK)
                                {
                                   
                                    // Transient or rejected statuses are retried after 10 seconds.
                                    // continue skips the counter reset at the end of the loop, so
                                    // a 422 stays counted for the check above.
                                    if (status == HttpStatusCode.ServiceUnavailable ||
                                        status == HttpStatusCode.BadGateway ||
                                        status == HttpStatusCode.UnprocessableEntity ||
                                        status == HttpStatusCode.BadRequest ||
                                        status == HttpStatusCode.GatewayTimeout)
                                    {

                                        if (status == HttpStatusCode.UnprocessableEntity)
                                        {
                                            unprocessibleCounter++;
                                        }

                                        await Task.Delay(10000);
                                        continue;
                                    }
                                    // A 401 fetches a new client-credentials token into the shared
                                    // monitor, where all tasks use it, and the same slice is
                                    // retried at once.
                                    if (status == HttpStatusCode.Unauthorized)
                                    {
                                        var accessToken = await authApiClient.GetAccessTokenByClientCredentials();
                                        this.exportMonitor.AccessToken = accessToken.Item;
                                        continue;
                                    }
                                    // A 413 halves the slice size and retries at once. Example:
                                    // 3333, then 1666, then 833 rows.
                                    if (status == HttpStatusCode.RequestEntityTooLarge)
                                    {
                                        blockSize /= 2;
                                        continue;
                                    }

                                    // Any other status is logged and recorded as an error for the
                                    // job. The inner loop ends, and the outer loop reads again
                                    // later from the last accepted point.
                                    this.log.LogError($"Breaking the export for block {blockNumber} job: " + job.Name + ", unit: " + unit.Connection + ", lastProcessed: " + lastProcessed + ". \n" +
                                                      $"Status code: {status}");
                                    this.exportMonitor.AddErrorResponse(job.Identifier, new ErrorResponse()
                                    {
                                        Header = "Export broke for job: " + job.Name + ", unit: " + unit.Connection,
                                        Messages = new string[] { $"Status Code: {status} Message: {postDataResponse?.Message}" },
                                        Type = ErrorResponseType.Error
                                    });
                                    break; // Breaking to continue with other activity
                                }

                                // The cloud's reply names the last exported point. It becomes the
                                // start of the next read and is stored in the monitor for this
                                // unit.
                                lastExported = postDataResponse.Item;
                                this.exportMonitor.SetLastProcessedForUnitByIdentifier(job.Identifier, unit.Connection, lastExported);
                                // Remembers the highest row ID sent, for the rewrite check on the
                                // next read.
                                lastProcessedId = data.Max(c => (int)((IDictionary<string, object>)c)["ID"]);
                                blockNumber++;
                                sentRows += data.Count();
                                unprocessibleCounter = 0;
                            }
                            catch (Exception exception)
                            {
                                // Network or client exceptions are recorded as warnings. The same
                                // slice is retried after 10 seconds because sentRows was not
                                // moved.
                                this.exportMonitor.AddErrorResponse(dmsJob.Identifier, new ErrorResponse()
                                {
                                    Header = $"{DateTimeProvider.Format(DateTime.Now)} No connection to cloud for unit: {unit?.Connection}",
                                    Messages = new string[] { "Export will be resumed once connection is established. " + exception.Message },
                                    Type = ErrorResponseType.Warning
                                });
                                log.LogWarning(DateTimeProvider.Format(DateTime.Now) + " No connection to cloud for job: " + job.Identifier + ", unit: " + unit.Connection + "\n" + exception.Message + "\n" + exception.StackTrace);

                                await Task.Delay(10000);
                            }

                            if (token.IsCancellationRequested)
                            {
                                break;
                            }

                            // Reached after success or an exception. It clears the 422 counter and
                            // waits ExportIntervalMs before the next slice.
                            unprocessibleCounter = 0;
                            await Task.Delay(ExportIntervalMs);
                        }


                    }

                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    // A changed name or start time of the local job is pushed to the cloud. The
                    // finally block updates the in-memory request and the monitor even if the call
                    // fails, so a failed update is not sent again on every pass.
                    if (job.Name != dmsJob.Name || job.StartTime != dmsJob.StartDateTime)
                    {
                        try
                        {
                            await this.dmsCloudApiClient.UpdateJobById(job.Id, startDateTime: dmsJob.StartDateTime, stopDateTime: null, name: dmsJob.Name,
                                this.exportMonitor.AccessToken, this.exportMonitor.Headers, true);
                        }
                        catch(Exception e)
                        {
                            log.LogWarning($"Error while sending UpdateJobById for job " + job.Identifier + ": " + e.Message + "\n" + e.StackTrace);
                        }
                        finally
                        {
                            job.StartTime = dmsJob.StartDateTime;
                            job.Name = dmsJob.Name;
                            this.exportMonitor.UpdateJob(job.Identifier);
                        }
                    }

                    // Once the local job has both start and stop time, the block is completed. The
                    // data of this pass has already been sent, so the last rows before the stop
                    // are included.
                    if (dmsJob.StopDateTime != null && dmsJob.StartDateTime != null)
                    {
                        this.log.LogInformation("Completed block for job: " + job.Name + ", unit: " + unit.Connection + ", lastProcessed: " + lastProcessed + " cause of stop time updated");
                        this.exportMonitor.CompleteExportBlock(job.Identifier, unit.Connection, lastProcessed);
                    }

                    await Task.Delay(ExportIntervalMs);
                }
                catch (Exception exception)
                {
                    this.log.LogError("Error occured while processing block: job: " + job.Name + ", unit: " + unit.Connection + ", lastProcessed: " + lastExported + " \nMessage: " + exception.Message + ", Stack: " + exception.StackTrace);
                    this.exportMonitor.AddErrorResponse(job.Identifier, new ErrorResponse()
                    {
                        Header = "Error occured while exporting job: " + job.Name + ", unit: " + unit.Connection,
                        Messages = new string[] { "Message: " + exception.Message + ", Stack: " + exception.StackTrace },
                        Type = ErrorResponseType.Warning
                    });
                    await Task.Delay(10000);
                }
            }

            this.log.LogInformation("Export completed for job: " + job.Name + ", unit: " + unit.Connection + ", lastProcessed: " + lastProcessed);
        }

        /// <summary>
        /// Maps a record count to a delay. Up to 5 records: the base interval. 6 to 50: add 100 per
        /// record (30 gives 1000 + 3000 = 4000). 51 to 250: add 10 per record (100 gives 2000).
        /// Above 250: three times the base interval.
        /// </summary>
        private int GetDelay(int exportInterval, int amountOfRecords)
        {
            if (amountOfRecords <= 5)
            {
                return exportInterval;
            }

            if (amountOfRecords > 5 && amountOfRecords <= 50)
            {
                return exportInterval + (amountOfRecords * 100);
            }
            if (amountOfRecords > 50 && amountOfRecords <= 250)
            {
                return exportInterval + (amountOfRecords * 10);
            }
            else
            {
                return exportInterval * 3;
            }
        }

        /// <summary>
        /// Keeps one block's status in step with the monitor's global pause flag: it pauses a
        /// running block while paused, and restarts a paused block once the flag is cleared.
        /// </summary>
        private void CheckAndPause(string jobIdentifier, string unitConnection, string lastProcessed)
        {
            if (this.exportMonitor.IsPaused)
            {
                if (this.exportMonitor.GetExportBlockStatus(jobIdentifier, unitConnection, lastProcessed) != ExportStatus.Paused)
                {
                    this.exportMonitor.PauseExportBlock(jobIdentifier, unitConnection, lastProcessed);
                }
            }
            else
            {
                if (this.exportMonitor.GetExportBlockStatus(jobIdentifier, unitConnection, lastProcessed) == ExportStatus.Paused)
                {
                    this.exportMonitor.StartExportBlock(jobIdentifier, unitConnection, lastProcessed);
                }
            }
        }

        /// <summary>
        /// Watches a running open-ended job for channels and units that become exportable later,
        /// and starts blocks for them. It takes a snapshot of the channel names already exported
        /// per unit and adds to it so that nothing is started twice.
        /// </summary>
        private async Task CheckAndAddNewItemsToExport(Guid exportId, string exportJobIdentifier, CancellationToken token)
        {
            var jobUnitDictionary = new Dictionary<string, Dictionary<string, List<string>>>();
            // Only the job this watcher was started for is taken from the monitor. The dictionary
            // therefore holds at most one job.
            foreach (var jobIdentifier in this.exportMonitor.GetCurrentExportingJobIdentifiers().Where(c => c == exportJobIdentifier))
            {
                jobUnitDictionary.Add(jobIdentifier, new Dictionary<string, List<string>>());
                foreach (var unitConnection in this.exportMonitor.GetCurrentExportingUnitConnectionsByJobIdentifier(jobIdentifier))
                {
                    jobUnitDictionary[jobIdentifier].Add(unitConnection, this.exportMonitor.GetCurrentExportingChannelNamesByJobIdentifierAndUnitConnection(jobIdentifier, unitConnection));
                }
            }

            // Checks every 10 seconds. It stops when the token fires or when the monitor's
            // ExportId no longer matches the one captured at start.
            while (!token.IsCancellationRequested && this.exportMonitor.ExportId == exportId)
            {
                if (this.exportMonitor.IsPaused)
                {
                    await Task.Delay(10000);
                    continue;
                }
                foreach (var jobIdentifier in jobUnitDictionary.Keys)
                {
                    List<ExportChannel> exportChannels = new List<ExportChannel>();
                    foreach (var unit in jobUnitDictionary[jobIdentifier].Keys)
                    {
                        // Keeps only export channels whose name is not yet in this unit's snapshot
                        // list.
                        var channelsToExport = (await this.channelService.GetExportChannelsByJobIdentifiersAndUnitConnection(jobIdentifier, unit)).Where(exportChannel=>jobUnitDictionary[jobIdentifier][unit].FirstOrDefault(c=> exportChannel.Channel.Name == c) == null);
                        
                        if (channelsToExport.Any())
                        {
                            exportChannels.AddRange(channelsToExport);
                            jobUnitDictionary[jobIdentifier][unit].AddRange(channelsToExport.Select(c => c.Channel.Name));
                        }
                    }
                    var units = await this.unitRepository.GetUnitsByJobIdentifier(jobIdentifier);
                    // A different unit count means units were added. Example: the snapshot holds 2
                    // units and the repository now has 3, so the connection not in the snapshot is
                    // looked up.
                    if(units.Count() != jobUnitDictionary[jobIdentifier].Count())
                    {
                        var newUnits = units.Where(c => !jobUnitDictionary[jobIdentifier].ContainsKey(c.Connection)).Select(c => c.Connection);
                        foreach(var newUnit in newUnits)
                        {
                            var channelsToExport = await channelService.GetExportChannelsByJobIdentifiersAndUnitConnection(jobIdentifier, newUnit);
                            // A new unit enters the snapshot only if it already has export
                            // channels. Otherwise it is checked again on the next pass.
                            if (channelsToExport.Any())
                            {
                                exportChannels.AddRange(channelsToExport);
                                jobUnitDictionary[jobIdentifier].Add(newUnit, channelsToExport.Select(c => c.Channel.Name).ToList());
                            }
                        }
                    }

                    if (exportChannels != null && exportChannels.Count > 0)
                    {
                        foreach (var channelToExport in exportChannels)
                        {
                            // Adds each new channel to the monitor's list unless one with the same
                            // job, unit and channel name is already there.
                            if (!this.exportMonitor.ExportChannels.Any(c => c.JobIdentifier == channelToExport.JobIdentifier
                                                                         && c.UnitConnection == channelToExport.UnitConnection
                                                                         && c.Channel.Name == channelToExport.Channel.Name))

                            {
                                this.exportMonitor.ExportChannels.Add(channelToExport);
                            }
                        }
                        var job = await this.dmsCloudApiClient.GetJobByIdentifier(jobIdentifier, this.exportMonitor.AccessToken, this.exportMonitor.Headers);
                        // The reconciling builder creates the missing cloud units and channels.
                        // Only the new channels are passed, so only they get blocks.
                        var request = await this.BuildExportApiRequestExistingJob(exportChannels, job);
                        if (request != null && request is ExportJobDataRequestApi)
                        {
                            this.StartExportNewUnits(request, token);
                        }
                    }
                }
                await Task.Delay(10000);
            }
        }

        /// <summary>
        /// Handler for the monitor's JobDataCleared event. It asks the cloud to refresh the job's
        /// items and only logs failures.
        /// </summary>
        private async Task NotifyRefreshItemsByJobIdentifier(object sender, string jobIdentifier)
        {
            try
            {
                await this.dmsCloudApiClient.NotifyRefreshItemsByJobIdentifier(jobIdentifier, this.exportMonitor.AccessToken, this.exportMonitor.Headers);
            }
            catch (Exception e)
            {
                log.LogWarning($"Error while sending NotifyRefreshItemsByJobIdentifier for job " + jobIdentifier + ": " + e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Rows per slice, spread over the block's channels. Example: 4 channels give 2500.
        /// </summary>
        private int GetBlockSizeByChannelsCount(int channelsCount)
        {
            return 10000 / channelsCount;
        }

		/// <summary>
		/// True only when the repository's list of live jobs contains this identifier.
		/// </summary>
		private async Task<bool> IsJobLive(string identifier)
		{
            var liveJobs = await this.jobRepository.GetLiveJobs();
            return liveJobs.Any(c => c.Identifier == identifier);
		}

        /// <summary>
        /// Looks up the cloud job id, then asks the auth service for that job's one-job password.
        /// Returns an empty string when the cloud has no such job.
        /// </summary>
        private async Task<string> GetOneJobPasswordByJobIdentifier(string jobIdentifier)
        {
            var job = await this.dmsCloudApiClient.GetJobByIdentifierShort(jobIdentifier, this.exportMonitor.AccessToken, this.exportMonitor.Headers);
            if (job != null)
            {
                return await this.authApiClient.GetOneJobPasswordByJobId(job.Id, this.exportMonitor.Headers);
            }

            return string.Empty;
        }

        #region Events

        /// <summary>
		/// Exports events for job created in cloud web service.
		/// </summary>
		public async Task ExportEvents(string jobIdentifier, int jobId, CancellationToken token)
        {
            // Event export is set up in the settings as a pseudo-unit named "Events".
            var eventSettings = this.exportMonitor.GetCurrentExportSetting()
                                                  .Units
                                                  .FirstOrDefault(c => c.Connection == "Events");

            // Skipped when the setting is off, or when it selects neither all types nor any single
            // type.
            if ((!eventSettings.None && !eventSettings.AllChannels.Selected && eventSettings.Channels.Count == 0) || eventSettings.None)
            {
                return;
            }
            // Starts one exporter for each EventType value. The calls are not awaited, so the
            // types run at the same time and this method returns at once.
            var eventTypesList = Enum.GetValues(typeof(EventType)).Cast<EventType>();
            foreach (var type in eventTypesList)
            {
                ExportEventByType(jobIdentifier, jobId, type, eventSettings, token);
            }
        }

        /// <summary>
        /// Polls the local database every 5 seconds for events of one type that changed after the
        /// latest one already in the cloud, and posts them. It stops once the local job has a start
        /// time and either a stop time or is no longer live.
        /// </summary>
        private async Task ExportEventByType(string jobIdentifier, int jobId, EventType eventType, ExportUnitSettings eventSettings, CancellationToken token)
        {
            // Without "all channels", a type is exported only if it is listed by name in the
            // setting.
            var eventTypeSetting = eventSettings.Channels.FirstOrDefault(c => c.Name == eventType.ToString());
            if (!eventSettings.AllChannels.Selected && eventTypeSetting == null)
            {
                return;
            }
            var dmsJob = await this.jobRepository.GetJobByIdentifier(jobIdentifier);
            // An explicit setting for the type wins. Otherwise, with all selected, the
            // all-channels flag decides.
            bool requiresSpecialPrivileges = eventSettings.AllChannels.Selected ? (eventTypeSetting != null ? eventTypeSetting.RequiresSpecialPrivileges : eventSettings.AllChannels.RequiresSpecialPrivileges) : eventTypeSetting.RequiresSpecialPrivileges;
            var cloudJobEventsByTypeResponse = await this.dmsCloudApiClient
                                                         .GetEventsByJobIdAndType(jobId, eventType, this.exportMonitor.AccessToken, this.exportMonitor.Headers);

            // Resumes after the newest modification time already in the cloud. With no cloud
            // events it starts at 1900-01-01, so every local event of the type is sent.
            var lastModificationDateTime = (cloudJobEventsByTypeResponse?.Events != null && cloudJobEventsByTypeResponse.Events.Any()) ? DateTimeProvider.ToDateTimeOffset(cloudJobEventsByTypeResponse.Events.Max(c => c.ModificationDateTimeUtc)).DateTime
                                                                                          : new DateTime(1900, 01, 01);

            while (!token.IsCancellationRequested)
            {
                if (this.exportMonitor.IsPaused)
                {
                    await Task.Delay(10000);
                    continue;
                }

                try
                {
                    var events = await this.eventRepository.GetNewerEventsByJobIdentifierAndType(jobIdentifier, eventType, lastModificationDateTime);
                    if (events.Any())
                    {
                        await this.dmsCloudApiClient.PostEvents(jobId, dmsJob, events, requiresSpecialPrivileges, this.exportMonitor.AccessToken, this.exportMonitor.Headers);
                        // The timestamp moves only after a post succeeds. If the post throws, the
                        // same events are read and sent again on the next poll.
                        lastModificationDateTime = events.Max(c => c.ModificationDateTimeUTC);
                    }

                    dmsJob = await this.jobRepository.GetJobByIdentifier(jobIdentifier);
                    // The job is read again each poll. This check runs after the post, so events
                    // changed just before the stop are still sent.
                    if ((dmsJob.StopDateTime != null || !dmsJob.IsLive) && dmsJob.StartDateTime != null)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    log.LogWarning($"Error while exporting {eventType} events for job " + jobIdentifier + ": " + e.Message + "\n" + e.StackTrace);
                }

                await Task.Delay(5000);
            }
        }

        #endregion

        #region JobProperties

        /// <summary>
		/// Exports job properties for job created in cloud web service.
		/// </summary>
		public async Task ExportJobProperties(string jobIdentifier, int jobId, CancellationToken token)
        {
            var setting = this.exportMonitor.GetCurrentExportSetting();

            var jobPropertySettings = setting.Units.FirstOrDefault(c => c.Connection == "Job Properties");

            if ((!jobPropertySettings.None && !jobPropertySettings.AllChannels.Selected) || jobPropertySettings.None)
            {
                return;
            }
            var cloudJob = await this.dmsCloudApiClient.GetJobPropertiesByJobId(jobId, this.exportMonitor.AccessToken, this.exportMonitor.Headers);

            // Starts after the newest property modification time in the cloud, or at 1900-01-01
            // when the cloud has none.
            var lastModificationDateTime = (cloudJob?.JobProperties != null && cloudJob.JobProperties.Any()) ? DateTimeProvider.ToDateTimeOffset(cloudJob.JobProperties.Max(c => c.ModificationDateTimeUtc)).DateTime
                                                                             : new DateTime(1900, 01, 01);
            var dmsJob = await this.jobRepository.GetJobByIdentifier(jobIdentifier);
            while (!token.IsCancellationRequested)
            {
                if (this.exportMonitor.IsPaused)
                {
                    await Task.Delay(10000);
                    continue;
                }

                try
                {
                    var jobProperties = await this.jobPropertyRepository.GetNewerByJobIdentifier(jobIdentifier, lastModificationDateTime);
                    if (jobProperties.Any())
                    {
                        // All properties use the all-channels privilege flag of the setting. The
                        // timestamp moves only after the post succeeds.
                        await this.dmsCloudApiClient.PostJobProperties(jobId, dmsJob, jobProperties, jobPropertySettings.AllChannels.RequiresSpecialPrivileges, this.exportMonitor.AccessToken, this.exportMonitor.Headers);
                        lastModificationDateTime = jobProperties.Max(c => c.ModificationDateTimeUTC);
                    }

                    dmsJob = await this.jobRepository.GetJobByIdentifier(jobIdentifier);
                    // Stops once the local job has a start time and either a stop time or is no
                    // longer live. The check runs after this poll's post.
                    if ((dmsJob.StopDateTime != null || !dmsJob.IsLive) && dmsJob.StartDateTime != null)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    log.LogWarning($"Error while exporting job properties for job " + jobIdentifier + ": " + e.Message + "\n" + e.StackTrace);
                }

                await Task.Delay(5000);
            }
        }

        #endregion

        /// <summary>
        /// Passes through to the cloud API with the monitor's current token and headers.
        /// </summary>
        public async Task<DatabaseInfoResponse> GetDatabaseInfo()
        {
            return await this.dmsCloudApiClient.GetDatabaseInfo(this.exportMonitor.AccessToken, this.exportMonitor.Headers);
        }
    }
}
