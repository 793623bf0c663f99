/*
 * Keeps SignalR clients in one group informed about jobs from two sources. A background loop,
 * started in the constructor, polls the job repository about once a second and compares each
 * result with the previous snapshot. It announces new jobs and pushes changed names and times.
 * Events from the export monitor and the job service push status-flag changes, status refreshes
 * for lists of jobs, and renamed jobs. A lock-guarded list of the last responses sent lets the
 * poll and the handlers edit the same cached entries. Dispose stops the loop and waits for it to
 * finish.
 */
using AutoMapper;
using dmsCloudService.ApiClient;
using dmsCloudService.ApiClient.Responses;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.DbLayer.Repositories.Interfaces;
using dmsCloudService.Services.Enums;
using dmsCloudService.Services.Hubs;
using dmsCloudService.Services.Interfaces;
using dmsCloudService.Services.Monitors;
using dmsCloudService.Services.Responses;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace dmsCloudService.Services
{
    public class JobNotificationsService : IJobNotificationsService, IDisposable
    {
        /// <summary>
        /// Poll period, and also the longest time the loop sleeps before it notices cancellation,
        /// because the delay is not given the token.
        /// </summary>
        private const int UpdatesMonitorIntervalMs = 1000;
        private const string JobNotificationsGroupName = "JobNotifications";

        private readonly ILogger<JobNotificationsService> log;
        private readonly IJobRepository jobRepository;
        private readonly IJobService jobService;
        private readonly IHubContext<JobsHub, IJobNotificationsHubClient> hubContext;
        private readonly IDmsCloudApiClient dmsCloudApiClient;
        private readonly ExportMonitor exportMonitor;
        private readonly Task notificationsTask;
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Last response sent for each job identifier. It is filled only by SendJobStatusUpdates,
        /// which removes any entry with the same identifier before adding, so each identifier has
        /// at most one entry. Other paths edit these entries in place.
        /// </summary>
        private readonly List<JobResponse> jobResponses = new List<JobResponse>();

        public JobNotificationsService(ILogger<JobNotificationsService> log, IJobRepository jobRepository, IJobService jobService,
            IHubContext<JobsHub, IJobNotificationsHubClient> hubContext, IDmsCloudApiClient dmsCloudApiClient, ExportMonitor exportMonitor, IMapper mapper)
        {
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            this.jobRepository = jobRepository ?? throw new ArgumentNullException(nameof(jobRepository));
            this.jobService = jobService ?? throw new ArgumentNullException(nameof(jobService));
            this.hubContext = hubContext ?? throw new ArgumentNullException(nameof(hubContext));
            this.dmsCloudApiClient = dmsCloudApiClient ?? throw new ArgumentNullException(nameof(dmsCloudApiClient));
            this.exportMonitor = exportMonitor ?? throw new ArgumentNullException(nameof(exportMonitor));
            // Each handler forwards to the matching method and ignores the sender.
            this.exportMonitor.JobStatusChanged += async (object s, KeyValuePair<string, ExportStatus> exportJob) => { await UpdateJobStatus(s, exportJob); };
            this.jobService.JobsListStatusesRequested += async (object s, IEnumerable<string> jobIdentifiers) => { await UpdateJobStatuses(s, jobIdentifiers); };
            this.exportMonitor.JobUpdated += async (object s, string jobIdentifier) => { await UpdateJob(s, jobIdentifier); };

            // The poll starts on a thread-pool thread as soon as the service is built and runs
            // until Dispose cancels the token.
            notificationsTask = Task.Run(() => StartMonitorUpdates(cancellationTokenSource.Token));
        }

        public async Task SubscribeToJobUpdates(string connectionId)
        {
            await hubContext.Groups.AddToGroupAsync(connectionId, JobNotificationsGroupName);
        }

        public async Task UnsubscribeFromJobUpdates(string connectionId)
        {
            await hubContext.Groups.RemoveFromGroupAsync(connectionId, JobNotificationsGroupName);
        }

        private async Task StartMonitorUpdates(CancellationToken cancellationToken)
        {
            IEnumerable<Job> jobs = null;
            Dictionary<string, Job> jobsMap = null;

            // Cancellation is checked once per pass, after the previous pass finishes, so stopping
            // can take the full delay plus one repository call.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(UpdatesMonitorIntervalMs);

                    // The first successful pass only records a baseline and sends nothing, so jobs
                    // already present at startup are never reported as new. A null result or
                    // duplicate identifiers make ToDictionary throw; the error is logged and the
                    // next pass tries again.
                    if (jobsMap == null)
                    {
                        jobs = await jobRepository.GetAllJobs();
                        jobsMap = jobs.ToDictionary(item => item.Identifier);
                        continue;
                    }

                    // While an export runs, the poll is skipped and the snapshot is kept. Edits
                    // made during the export are therefore compared against the snapshot taken
                    // before it and reported on the first pass after it ends.
                    if (exportMonitor.IsExportStarted())
                    {
                        continue;
                    }

                    IEnumerable<Job> newJobs = await jobRepository.GetAllJobs();

                    // A null result keeps the old snapshot, so the next non-null poll is compared
                    // against it.
                    if (newJobs != null)
                    {
                        Dictionary<string, Job> newJobsMap = newJobs.ToDictionary(item => item.Identifier);

                        var updatedJobIds = new List<string>();
                        foreach (Job newJob in newJobs)
                        {
                            // Unknown identifiers are only collected and then announced with a
                            // single JobsUpdated call that carries no payload; jobs missing from
                            // the new poll trigger nothing.
                            if (!jobsMap.ContainsKey(newJob.Identifier))
                            {
                                updatedJobIds.Add(newJob.Identifier);
                            }
                            else if (!AreJobsEqual(newJob, jobsMap[newJob.Identifier]))
                            {
                                JobResponse jobResponse = FindJobResponse(newJob.Identifier);

                                // Changed jobs are pushed only when a response for them is cached,
                                // and the cached object itself is edited and sent. Example: a job
                                // that gains a stop time is sent with IsLive false, and one whose
                                // stop time is cleared is sent with IsLive true.
                                if (jobResponse != null)
                                {
                                    jobResponse.Name = newJob.Name;
                                    jobResponse.StartTime = newJob.StartDateTime;
                                    jobResponse.StopTime = newJob.StopDateTime;
                                    jobResponse.IsLive = !newJob.StopDateTime.HasValue;
                                    await hubContext.Clients.Group(JobNotificationsGroupName).JobStatusUpdated(jobResponse);
                                }
                            }
                        }

                        if (updatedJobIds.Any())
                        {
                            await hubContext.Clients.Group(JobNotificationsGroupName).JobsUpdated();
                        }

                        // The snapshot is replaced only after every change has been sent. If a
                        // send throws, the old snapshot stays and the same differences are found
                        // again on the next pass.
                        jobs = newJobs;
                        jobsMap = newJobsMap;
                    }
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error is logged and the loop carries on with the next tick.
                    log.LogError(ex, $"Error occured in job notifications monitor: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Maps an export status event onto the four job flags. The cached response is used when
        /// one exists; otherwise a fresh one is loaded from the job service, updated and sent, but
        /// not added to the cache. Unknown identifiers and status values not listed below do
        /// nothing.
        /// </summary>
        private async Task UpdateJobStatus(object sender, KeyValuePair<string, ExportStatus> exportJob)
        {
            JobResponse job = FindJobResponse(exportJob.Key);
            if (job == null)
            {
                job = await jobService.GetByIdentifier(exportJob.Key);
            }
            if (job != null)
            {
                switch (exportJob.Value)
                {
                    // Each guard skips the push when the job already shows the target state.
                    // Paused also leaves completed or failed jobs alone, and Canceled clears all
                    // four flags unless the job is already completed.
                    case ExportStatus.Started:
                        if (!job.IsStarted)
                        {
                            await SendJobStatusUpdate(job, jobToUpdate =>
                            {
                                jobToUpdate.IsStarted = true;
                                jobToUpdate.IsPaused = false;
                                jobToUpdate.IsFailed = false;
                                jobToUpdate.IsCompleted = false;
                            });
                        }
                        break;

                    case ExportStatus.Paused:
                        if (!job.IsPaused && !job.IsCompleted && !job.IsFailed)
                        {
                            await SendJobStatusUpdate(job, jobToUpdate =>
                            {
                                jobToUpdate.IsStarted = false;
                                jobToUpdate.IsPaused = true;
                                jobToUpdate.IsFailed = false;
                                jobToUpdate.IsCompleted = false;
                            });
                        }
                        break;

                    case ExportStatus.Failed:
                        if (!job.IsFailed)
                        {
                            await SendJobStatusUpdate(job, jobToUpdate =>
                            {
                                // These lambdas set flags on job rather than jobToUpdate;
                                // SendJobStatusUpdate invokes them with job itself, so both names
                                // refer to the same object.
                                job.IsStarted = false;
                                job.IsPaused = false;
                                job.IsFailed = true;
                                job.IsCompleted = false;
                            });
                        }
                        break;

                    case ExportStatus.Completed:
                        // Completed is pushed every time, even if the job already shows as
                        // completed, and the job is then written back to the cloud service.
                        await SendJobStatusUpdate(job, jobToUpdate =>
                        {
                            job.IsStarted = false;
                            job.IsPaused = false;
                            job.IsFailed = false;
                            job.IsCompleted = true;
                        });

                        try
                        {
                            // The cloud update sends the repository's start time, stop time and
                            // name, together with the access token and headers held by the export
                            // monitor. If no cloud job is found, the update is skipped. Any
                            // failure here is logged and does not affect the status already sent.
                            Job dmsJob = await jobRepository.GetJobByIdentifier(job.Identifier);
                            CloudJobResponse cloudJobResponse = await dmsCloudApiClient.GetJobByIdentifierShort(job.Identifier, exportMonitor.AccessToken, exportMonitor.Headers);

                            if (cloudJobResponse != null)
                            {
                                log.LogInformation($"Updating job on completion: {cloudJobResponse.Identifier}");
                                await dmsCloudApiClient.UpdateJobById(cloudJobResponse.Id, dmsJob.StartDateTime, dmsJob.StopDateTime, dmsJob.Name, exportMonitor.AccessToken, exportMonitor.Headers, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            log.LogError($"Error while updating job on completion: {job.Identifier}\n{ex.Message}\n{ex.StackTrace}");
                        }

                        break;

                    case ExportStatus.Canceled:
                        if (!job.IsCompleted)
                        {
                            await SendJobStatusUpdate(job, jobToUpdate =>
                            {
                                job.IsStarted = false;
                                job.IsPaused = false;
                                job.IsFailed = false;
                                job.IsCompleted = false;
                            });
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Applies the flag change, copies every field into the cached entry if there is one, then
        /// broadcasts. When the job came from the cache, the two are the same object and the copy
        /// changes nothing. Errors are logged and not rethrown, so callers never see them.
        /// </summary>
        private async Task SendJobStatusUpdate(JobResponse job, Action<JobResponse> statusUpdateAction)
        {
            try
            {
                statusUpdateAction.Invoke(job);
                JobResponse cachedJob = FindJobResponse(job.Identifier);
                if (cachedJob != null)
                {
                    cachedJob.Identifier = job.Identifier;
                    cachedJob.Name = job.Name;
                    cachedJob.StartTime = job.StartTime;
                    cachedJob.StopTime = job.StopTime;
                    cachedJob.IsLive = job.IsLive;
                    cachedJob.IsStarted = job.IsStarted;
                    cachedJob.IsPaused = job.IsPaused;
                    cachedJob.IsFailed = job.IsFailed;
                    cachedJob.IsCompleted = job.IsCompleted;
                    cachedJob.IsDisabled = job.IsDisabled;
                    cachedJob.AllSettingsNone = job.AllSettingsNone;
                }
                await hubContext.Clients.Group(JobNotificationsGroupName).JobStatusUpdated(job);
            }
            catch (Exception ex)
            {
                log.LogError($"Error occured while sending job status update for {job.Identifier}\n{ex.Message}\n{ex.StackTrace}");
            }
        }

        private async Task UpdateJobStatuses(object sender, IEnumerable<string> jobIdentifiers)
        {
            // Waits half a second, so the statuses sent are those the job service reports after
            // that pause.
            await Task.Delay(500);

            try
            {
                // During an export, all exporting jobs are sent first, whether they were requested
                // or not, followed by the requested jobs that are not exporting. Example:
                // requesting A and B while B and C export sends B and C, then A.
                if (exportMonitor.IsExportStarted())
                {
                    IEnumerable<JobResponse> jobs = jobService.GetJobsWithStatuses(exportMonitor.GetCurrentExportingJobIdentifiers());
                    await SendJobStatusUpdates(jobs);

                    IEnumerable<string> notExportingJobIdentifiers = jobIdentifiers.Except(exportMonitor.GetCurrentExportingJobIdentifiers());
                    IEnumerable<JobResponse> latestJobs = jobService.GetJobsWithStatuses(notExportingJobIdentifiers);
                    await SendJobStatusUpdates(latestJobs);
                }
                else
                {
                    IEnumerable<JobResponse> jobs = jobService.GetJobsWithStatuses(jobIdentifiers);
                    await SendJobStatusUpdates(jobs);
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Error occured while updating job statuses for identifiers {JsonConvert.SerializeObject(jobIdentifiers)}.\n{ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Each job is broadcast first and then stored in place of any cached response with the
        /// same identifier. Later flag changes and poll edits therefore act on the most recently
        /// sent object.
        /// </summary>
        private async Task SendJobStatusUpdates(IEnumerable<JobResponse> jobs)
        {
            foreach (JobResponse job in jobs)
            {
                await hubContext.Clients.Group(JobNotificationsGroupName).JobStatusUpdated(job);
                lock (jobResponses)
                {
                    JobResponse jobToDelete = jobResponses.FirstOrDefault(c => c.Identifier == job.Identifier);
                    if (jobToDelete != null)
                    {
                        jobResponses.Remove(jobToDelete);
                    }
                    jobResponses.Add(job);
                }
            }
        }

        /// <summary>
        /// The cached job response of a job; the cache is read under its lock, as the job poll and the event handlers run on other threads
        /// </summary>
        private JobResponse FindJobResponse(string identifier)
        {
            lock (jobResponses)
            {
                return jobResponses.FirstOrDefault(c => c.Identifier == identifier);
            }
        }

        /// <summary>
        /// Refreshes only the start time and name of a cached response and sends it. A job with no
        /// cached response is still fetched, but nothing is sent.
        /// </summary>
        public async Task UpdateJob(object sender, string jobIdentifier)
        {
            JobResponse job = await jobService.GetByIdentifier(jobIdentifier);
            JobResponse jobResponseToUpdate = FindJobResponse(jobIdentifier);
            if(jobResponseToUpdate != null)
            {
                jobResponseToUpdate.StartTime = job.StartTime;
                jobResponseToUpdate.Name = job.Name;
                await hubContext.Clients.Group(JobNotificationsGroupName).JobStatusUpdated(jobResponseToUpdate);
            }

        }

        /// <summary>
        /// Only these five fields decide whether the poll reports a change; other job fields can
        /// change without any notification.
        /// </summary>
        private static bool AreJobsEqual(Job first, Job second)
        {
            return first.Id == second.Id
                   && first.Identifier == second.Identifier
                   && first.StartDateTime == second.StartDateTime
                   && first.StopDateTime == second.StopDateTime
                   && first.Name == second.Name;
        }

        /// <summary>
        /// Cancels the poll and blocks until it exits, which can take about one poll interval plus
        /// any repository call in progress.
        /// </summary>
        public void Dispose()
        {
            cancellationTokenSource?.Cancel();
            notificationsTask?.Wait();
        }
    }
}
