/*
 * Contracts for the job, export, import, notification-subscription and channel-selection services;
 * ChannelService implements IChannelService. The job contract mixes asynchronous lookups with one
 * synchronous status query and raises an event carrying job identifiers. The export contract
 * validates requests, sends channel data and drops it, and sends events and properties under a
 * cancellation token. The subscription contracts take SignalR connection ids passed in by the
 * hubs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using dmsCloudService.ApiClient.Responses;
using dmsCloudService.Common.Enums;
using dmsCloudService.Services.Requests;
using dmsCloudService.Services.Responses;

namespace dmsCloudService.Services.Interfaces
{
    public interface IJobService
    {
        event EventHandler<IEnumerable<string>> JobsListStatusesRequested;

        Task<IEnumerable<JobResponse>> GetJobs();

        /// <summary>
        /// Synchronous, unlike the other lookups; the identifiers may be left out.
        /// </summary>
        IEnumerable<JobResponse> GetJobsWithStatuses(IEnumerable<string> jobIdentifiers = null);

        Task<JobResponse> GetByIdentifier(string jobIdentifier);

        Task<JobResponse> GetByIdentifierWithStatuses(string jobIdentifier);

        Task<IEnumerable<JobResponse>> GetJobsByIdentifiers(IEnumerable<string> jobIdentifiers);

        /// <summary>
        /// Returns a bool result and takes its access token explicitly.
        /// </summary>
        Task<bool> UpdateCloudJobStopTimeOnCompletion(string identifier, string accessToken);

        Task<IEnumerable<ImportJobResponse>> GetCloudJobWithStatuses();

        /// <summary>
        /// Pages by skip and take, with an optional job-type filter, matching the parameters of
        /// GetCloudJobsShortPaged.
        /// </summary>
        Task<IEnumerable<ImportJobResponse>> GetCloudJobWithStatusesPaged(int skip, int take, IEnumerable<JobType> jobTypes = null);
    }

    public interface IDataExportService
    {
        /// <summary>
        /// Returns a validity flag together with a list of messages.
        /// </summary>
        Task<Tuple<bool, List<string>>> ValidateExportRequest(ExportJobDataRequest request);

        /// <summary>
        /// The license id and company id match what CreateJob sends for a new cloud job.
        /// </summary>
        Task ExportJobChannelData(IEnumerable<ExportChannel> exportChannels, string licenseId, Guid companyId);

        Task DropExportData();

        Task ExportEvents(string jobIdentifier, int jobId, CancellationToken token);

        Task ExportJobProperties(string jobIdentifier, int jobId, CancellationToken token);

        Task<DatabaseInfoResponse> GetDatabaseInfo();
    }

    public interface IDataImportService
    {
        Task<ImportResponse> ImportJobsFromCloudAsync(IEnumerable<ImportJobRequest> jobs);
    }

    public interface IExportNotificationsService
    {
        Task SubscribeToExportUpdates(string connectionId);

        Task UnsubscribeFromExportUpdates(string connectionId);
    }

    public interface IImportNotificationsService
    {
        Task SubscribeToImportUpdates(string connectionId);

        Task UnsubscribeFromImportUpdates(string connectionId);

        /// <summary>
        /// The only notification member here that pushes a status rather than managing a
        /// subscription.
        /// </summary>
        Task UpdateImportStatus(ImportResponse importResponse);
    }

    public interface IJobNotificationsService
    {
        Task SubscribeToJobUpdates(string connectionId);

        Task UnsubscribeFromJobUpdates(string connectionId);
    }

    public interface IChannelService
    {
        Task<IEnumerable<ExportChannel>> GetExportChannelsByJobIdentifiersAndUnitConnection(string jobIdentifier, string unitConnection);
    }
}
