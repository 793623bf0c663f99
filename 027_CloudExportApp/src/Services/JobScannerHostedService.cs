/*
 * Feeds the export queue held in InMemoryStorage once license, database, app configuration and
 * company ID are all available. A polling loop keeps reading live jobs newer than program start
 * and queues each one that has units and is not already exporting. A single offline pass walks
 * older or completed jobs and skips those the cloud reports as stopped or that have no units. It
 * queues each remaining job only when storage allows another offline job. Both run concurrently,
 * and the service ends when both finish.
 */
using CloudExport.App.Helpers;
using CloudExport.Common.ApiClients;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using CloudExport.DBLayer.Entities;
using CloudExport.DBLayer.Repositories.Interfaces;

namespace CloudExport.App.Services
{
    /// <summary>
    /// This hosted service aims to scan for new jobs and add them to the export queue
    /// </summary>
    public class JobScannerHostedService : BaseHostedService
    {
        private readonly InMemoryStorage _inMemoryStorage;
        private readonly IDmsCloudApiClient _dmsCloudApiClient;
        private readonly AppSettingsExtended _appSettings;
        private readonly LicenseMonitor _licenseMonitor;
        private readonly IDBWriter _dbWriter;
        private readonly IJobRepository _jobRepository;
        private readonly IUnitRepository _unitRepository;


        public JobScannerHostedService(IDmsCloudApiClient dmsCloudApiClient,
            IJobRepository jobRepository,
            IUnitRepository unitRepository,
            InMemoryStorage inMemoryStorage, 
            AppSettingsExtended appSettingsExtended, 
            LicenseMonitor licenseMonitor,
            IDBWriter dbWriter, ILogger<JobScannerHostedService> logger) : base(logger)
        {
            _dmsCloudApiClient = dmsCloudApiClient;
            _inMemoryStorage = inMemoryStorage;
            _appSettings = appSettingsExtended;
            _licenseMonitor = licenseMonitor;
            _dbWriter = dbWriter;

            _jobRepository = jobRepository;
            _unitRepository = unitRepository;
        }

        /// <summary>
        /// Each wait blocks until its dependency is ready, so nothing is scanned before license,
        /// database, configuration and company ID exist.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var license = await _licenseMonitor.WaitForLicenseAsync();
            var writeDb = await _dbWriter.WaitForDBAsync();
            var appSettings = await _appSettings.WaitForAppConfigAsync();
            var companyId = await _inMemoryStorage.WaitForCompanyId();


            // Comparing to false rather than negating lets a null AppConfig pass this check; the
            // later == true test then adds no task, and Task.WhenAll of the empty list completes
            // at once.
            if (_appSettings.AppConfig?.CloudSettings.ExportToCloud == false)
            {
                _logger.LogWarning("Export to cloud disabled");
                
                return;
            }

            if (!_licenseMonitor.IsCloudExportLicenseValid())
            {
                _logger.LogError("Invalid CloudExport license");
                
                return;
            }

            List<Task> tasks = new List<Task>();
            // Offline scanning is only started together with live scanning, never on its own.
            if (_appSettings.AppConfig?.CloudSettings.ExportToCloud == true)
            {
                tasks.Add(AddLiveJobsToExport(cancellationToken));

                if (_appSettings.AppConfig?.CloudSettings.ExportOfflineJobs == true)
                    tasks.Add(AddOfflineJobsToExport(cancellationToken));
            }

            await Task.WhenAll(tasks);
        }


        private async Task AddLiveJobsToExport(CancellationToken cancellationToken = default(CancellationToken))
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var jobs = await _jobRepository.ReadNewLiveJobs(_appSettings.ProgramStartTime);
                    if (jobs is not null && jobs.Any())
                    {
                        // The exporting IDs are read once per pass, so jobs queued earlier in the
                        // same pass are not in this snapshot; a job without units is skipped and
                        // looked at again on a later pass if still returned.
                        IEnumerable<int> currentlyExportingJobIds = _inMemoryStorage.GetExportingJobIds();
                        foreach (Job job in jobs)
                        {
                            var units = await _unitRepository.ReadUnitList(job.Id);
                            if (units is not null && units.Any())
                            {
                                if (!currentlyExportingJobIds.Contains(job.Id))
                                {
                                    _inMemoryStorage.AddExportRequest(new Models.ExportRequest { JobId = job.Id }, job);
                                    _logger.LogInformation($"Job {job.Id}/{job.Name} added to the export queue");
                                }
                            }
                        }
                    }
                    
                    // wait for next
                    await Task.Delay(refreshDelay, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation during the delay or a repository call ends the loop; an
                    // OperationCanceledException without a cancelled token goes to the general
                    // handler instead.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged with its stack, and the loop waits errorDelay
                    // instead of refreshDelay before the next pass.
                    _logger.LogError("An error has occurred in JobScannerHostedService. Message: " + ex.Message + " \n Stack: " + ex.StackTrace);
                    await Task.Delay(errorDelay, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Runs one pass only, not a loop, so jobs that appear later are not picked up here.
        /// </summary>
        private async Task AddOfflineJobsToExport(CancellationToken cancellationToken = default(CancellationToken))
        {
            // A positive day count sets the cutoff at midnight UTC of today minus that many days,
            // e.g. 7 gives today's UTC date less a week; a zero, negative or missing setting reads
            // completed jobs instead.
            var jobs = _appSettings.AppConfig?.CloudSettings?.ExportOfflineJobsDays > 0 
                ? await _jobRepository.ReadJobListNewerThan(DateTime.UtcNow.Date.AddDays(-_appSettings.AppConfig.CloudSettings.ExportOfflineJobsDays), false)
                : await _jobRepository.ReadJobListCompleted(false);

            if (jobs is not null && jobs.Any())
            {
                foreach (var job in jobs)
                {
                    try
                    {
                        var headers = _inMemoryStorage.GetHeaders();
                        // The cloud is queried by job.JobId while the queue uses job.Id; a cloud
                        // record with a StopTime skips the job, while a null response lets it
                        // continue.
                        CloudJobResponse? job_from_cloud = await _dmsCloudApiClient.GetJobByIdentifierAsync(job.JobId, headers);
                        if (job_from_cloud?.StopTime != null)
                            continue;
                        
                        var units = await _unitRepository.ReadUnitList(job.Id);
                        if (units is null || !units.Any())
                        {
                            _logger.LogWarning($"Offline job {job.Name} with Id {job.Id} skipped due to no units");
                            continue;
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogError($"Offline job {job.Name} with Id {job.Id} skipped due to an error. Message: " + ex.Message + " \n Stack: " + ex.StackTrace);
                        continue;
                    }
                        
                    // Blocks on this job until storage accepts another offline job, polling every
                    // refreshDelay, so later jobs wait behind it; after cancellation the loop is
                    // skipped and jobs are no longer queued.
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        if (_inMemoryStorage.CanAddOfflineJobToQueue())
                        {
                            _inMemoryStorage.AddExportRequest(new Models.ExportRequest { JobId = job.Id }, job);
                            _logger.LogInformation($"Offline job {job.Name} with Id {job.Id} added to export queue");
                            break;
                        }
                        
                        _logger.LogInformation($"Offline job {job.Name} with Id {job.Id} waiting to be added to the export queue");
                        await Task.Delay(refreshDelay, cancellationToken);
                    }
                }
            }
        }
    }
}
