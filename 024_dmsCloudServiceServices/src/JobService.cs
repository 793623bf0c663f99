/*
 * Serves job listings by reading local jobs from repositories, mapping them to response objects
 * and adding status flags taken from the export monitor's run state, its current export setting
 * and the cloud API. GetJobs returns plain mapped jobs and raises JobsListStatusesRequested on a
 * background task with their identifiers; GetJobsWithStatuses and GetByIdentifierWithStatuses
 * return the enriched view. The cloud-side queries merge cloud job lists with local jobs to mark
 * entries Completed and to resolve license names from the import monitor. Synchronous members wait
 * on repository and API tasks through .Result.
 */
using AutoMapper;
using dmsCloudService.ApiClient;
using dmsCloudService.ApiClient.Responses;
using dmsCloudService.Common.Enums;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.DbLayer.Repositories.Interfaces;
using dmsCloudService.Services.Enums;
using dmsCloudService.Services.Monitors;
using dmsCloudService.Services.Responses;
using dmsCloudService.Services.Settings;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dmsCloudService.Services.Interfaces;

namespace dmsCloudService.Services
{
    public class JobService : IJobService
    {
        private readonly IJobRepository jobRepository;
        private readonly IUnitRepository unitRepository;
        private readonly IChannelRepository channelRepository;
        private readonly IAggregationRepository aggregationRepository;

        private readonly IDmsCloudApiClient dmsCloudApiClient;

        private readonly IAuthApiClient authApiClient;

        /// <summary>
        /// Supplies job run state, the current export setting and the headers for every cloud API
        /// call here, plus the access token for all calls except
        /// UpdateCloudJobStopTimeOnCompletion, which takes its own.
        /// </summary>
        private readonly ExportMonitor exportMonitor;

        /// <summary>
        /// Read only for its AvailableLicenses list when naming licenses in paged cloud results.
        /// </summary>
        private readonly ImportMonitor importMonitor;

        private readonly IMapper mapper;
        private readonly ILogger<IJobService> log;

        public JobService(IJobRepository jobRepository, IUnitRepository unitRepository, IChannelRepository channelRepository, IAggregationRepository aggregationRepository,
            IDmsCloudApiClient dmsCloudApiClient, IAuthApiClient authApiClient, ExportMonitor exportMonitor, ImportMonitor importMonitor,
            IMapper mapper, ILogger<IJobService> log)
        {
            this.jobRepository = jobRepository;
            this.unitRepository = unitRepository;
            this.channelRepository = channelRepository;
            this.aggregationRepository = aggregationRepository;
            this.dmsCloudApiClient = dmsCloudApiClient;
            this.authApiClient = authApiClient;

            this.exportMonitor = exportMonitor;
            this.importMonitor = importMonitor;
            this.mapper = mapper;
            this.log = log;
        }

        /// <summary>
        /// Raised from GetJobs with the identifiers of the listed jobs, on a discarded thread-pool
        /// task, so GetJobs returns without waiting for handlers and does not observe their
        /// exceptions.
        /// </summary>
        public event EventHandler<IEnumerable<string>> JobsListStatusesRequested;

        public async Task<IEnumerable<JobResponse>> GetJobs()
        {
            var jobs = await jobRepository.GetAllJobsDescendingOrder();

            // A null or empty repository result yields an empty sequence, and the event is not
            // raised.
            if (jobs == null || jobs.Count() == 0)
                return Enumerable.Empty<JobResponse>();

            var jobResponses = mapper.Map<IEnumerable<JobResponse>>(jobs);

            // The Select is lazy, so handlers enumerate the repository result themselves; the
            // event fires only if a handler is attached when the task runs.
            _ = Task.Run(() =>
                JobsListStatusesRequested?.Invoke(this, jobs.Select(c => c.Identifier)));

            return jobResponses;
        }

        /// <summary>
        /// Iterator method: nothing, not even the repository query, runs until the caller
        /// enumerates. A null identifier list means all jobs, an empty list yields nothing without
        /// querying, and otherwise only the named jobs are read, in the repository's descending
        /// order.
        /// </summary>
        public IEnumerable<JobResponse> GetJobsWithStatuses(IEnumerable<string> jobIdentifiers = null)
        {
            var jobs = jobIdentifiers != null ? (jobIdentifiers.Count() == 0 ? Enumerable.Empty<Job>() : jobRepository.GetJobsByIdentifiersDescendingOrder(jobIdentifiers).Result) : jobRepository.GetAllJobsDescendingOrder().Result;

            var jobResponses = mapper.Map<IEnumerable<JobResponse>>(jobs);

            exportMonitor.GetCurrentExportSetting();
            foreach (var jobResponse in jobResponses)
            {
                // Each job is enriched as it is yielded, so every enumeration makes one units
                // query and one cloud API call per job.
                yield return GetJobWithStatuses(jobResponse);
            }
        }

        public async Task<JobResponse> GetByIdentifier(string jobIdentifier)
        {
            
            var job = await jobRepository.GetJobByIdentifier(jobIdentifier);

            return mapper.Map<JobResponse>(job);
        }

        public async Task<JobResponse> GetByIdentifierWithStatuses(string jobIdentifier)
        {
            var job = await jobRepository.GetJobByIdentifier(jobIdentifier);

            var jobResponse = mapper.Map<JobResponse>(job);

            return GetJobWithStatuses(jobResponse);
        }

        /// <summary>
        /// Sets the status flags on the given response in place and returns the same object.
        /// AllSettingsNone stays true only when every unit has a matching setting marked None; a
        /// unit with no match counts as not None. If there are no units, both local flags stay
        /// true. For example, with two units, one None and one active with AllChannels unselected
        /// and no Channels, AllSettingsNone and IsCompleted both end false.
        /// </summary>
        private JobResponse GetJobWithStatuses(JobResponse job)
        {
            job.IsFailed = exportMonitor.IsJobFailed(job.Identifier);
            job.IsStarted = exportMonitor.IsJobStarted(job.Identifier);
            job.IsPaused = exportMonitor.IsJobPaused(job.Identifier);

            var units = unitRepository.GetUnitsByJobIdentifier(job.Identifier).Result;
            bool allChannelsSelected = true;
            bool allUnitsSettingsNone = true;
            var scheduleSetting = exportMonitor.GetCurrentExportSetting();
            foreach (var unit in units)
            {
                // Units are matched to settings by Connection. A null schedule setting
                // short-circuits the whole chain to null, so each unit then counts as unmatched.
                var unitSetting = scheduleSetting?.Units.FirstOrDefault(c => c.Connection == unit.Connection);
                if (unitSetting != null)
                {
                    if (unitSetting.None == false)
                    {
                        allUnitsSettingsNone = false;
                        if (unitSetting.AllChannels.Selected == false && unitSetting.Channels.Count == 0)
                        {
                            allChannelsSelected = false;
                        }
                    }
                }
                else
                    allUnitsSettingsNone = false;
            }

            // Uses the export monitor's token and headers; a null cloud job leaves IsCompleted
            // false.
            var cloudJob = dmsCloudApiClient.GetJobByIdentifierShort(job.Identifier, exportMonitor.AccessToken, exportMonitor.Headers).Result;

            job.AllSettingsNone = allUnitsSettingsNone;

            // Completed needs all three: no active unit setting without channels, a cloud job with
            // StopTime set, and the job not currently started.
            job.IsCompleted = allChannelsSelected && cloudJob != null && cloudJob.StopTime != null && !job.IsStarted ? true : false;

            // IsDisabled is reset to false for every job passed through here.
            job.IsDisabled = false;
            return job;
        }

        public async Task<IEnumerable<JobResponse>> GetJobsByIdentifiers(IEnumerable<string> jobIdentifiers)
        {
            var jobs = await jobRepository.GetJobsByIdentifiersDescendingOrder(jobIdentifiers);

            return mapper.Map<IEnumerable<JobResponse>>(jobs);
        }

        /// <summary>
        /// Copies the local stop time to the cloud job when the cloud copy has none. Returns true
        /// when no cloud job exists, when the cloud already has a stop time, or when the local job
        /// has no stop time. Otherwise it updates the cloud job, reads it again and returns whether
        /// its StopTime is now set.
        /// </summary>
        public async Task<bool> UpdateCloudJobStopTimeOnCompletion(string identifier, string accessToken)
        {
            var cloudJob = await dmsCloudApiClient.GetJobByIdentifierShort(identifier, accessToken, exportMonitor.Headers);
            var job = await jobRepository.GetJobByIdentifier(identifier);

            if (cloudJob != null)
            {
                if (cloudJob.StopTime == null)
                {
                    if (job.StopDateTime != null)
                    {
                        await dmsCloudApiClient.UpdateJobById(cloudJob.Id, job.StartDateTime, job.StopDateTime, job.Name, accessToken, exportMonitor.Headers, true);
                        var response = await dmsCloudApiClient.GetJobByIdentifierShort(identifier, accessToken, exportMonitor.Headers);
                        return response != null && response.StopTime != null ? true : false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A cloud job is marked Completed when a local job with the same identifier has a
        /// StopDateTime; every other entry keeps its mapped status. Results are sorted by
        /// StartTime, newest first.
        /// </summary>
        public async Task<IEnumerable<ImportJobResponse>> GetCloudJobWithStatuses()
        {
            var jobs = await dmsCloudApiClient.GetCloudJobsShort(exportMonitor.AccessToken, exportMonitor.Headers);

            var importJobs = mapper.Map<IEnumerable<ImportJobResponse>>(jobs);

            var localJobs = await jobRepository.GetAllJobs();

            foreach (var importJob in importJobs)
            {
                if (localJobs.Any(c => c.Identifier == importJob.Identifier && c.StopDateTime != null))
                {
                    importJob.Status = ImportStatus.Completed;
                }
            }

            return importJobs.OrderByDescending(c => c.StartTime);
        }


        public async Task<IEnumerable<ImportJobResponse>> GetCloudJobWithStatusesPaged(int skip, int take, IEnumerable<JobType> jobTypes = null)
        {
            // A null or empty filter falls back to the fixed list of six job types.
            if (jobTypes == null || !jobTypes.Any())
            {
                jobTypes = new List<JobType> { JobType.Export, JobType.ExportScedule, JobType.ExportEvents, JobType.ExportLotSize, JobType.ExportLicense, JobType.Web };
            }
            var jobs = await dmsCloudApiClient.GetCloudJobsShortPaged(jobTypes, skip, take, exportMonitor.AccessToken, exportMonitor.Headers);
            if (jobs == null || !jobs.Any())
                return Enumerable.Empty<ImportJobResponse>();

            var importJobs = mapper.Map<IEnumerable<ImportJobResponse>>(jobs);

            var localJobs = await jobRepository.GetAllJobs();

            foreach (var importJob in importJobs)
            {
                // Takes the name of the matching license from the import monitor; when none
                // matches, the raw LicenseId is shown instead.
                importJob.LicenseName = importMonitor.AvailableLicenses.Any(c => c.LicenseId == importJob.LicenseId)
                    ? importMonitor.AvailableLicenses.First(c => c.LicenseId == importJob.LicenseId).Name
                    : importJob.LicenseId;
                foreach (var localJob in localJobs)
                {
                    if (localJob.Identifier == importJob.Identifier)
                    {
                        // Completed also needs DataTablesExist to equal "true" in any letter case,
                        // and LocalJobType is copied only in that case.
                        if (localJob.StopDateTime != null && localJob.DataTablesExist.ToLower() == "true")
                        {
                            importJob.Status = ImportStatus.Completed;
                            importJob.LocalJobType = localJob.JobType;
                        }
                    }
                }
            }

            // Sorting happens after paging, so it orders only the entries within this page.
            return importJobs.OrderByDescending(c => c.StartTime);
        }
    }
}
