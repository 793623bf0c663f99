/*
 * Declares the contracts of two clients, one for the cloud web API and one for the auth API. The
 * cloud contract covers jobs, units, channels, channel data, events, job properties and database
 * info. Every cloud method takes an access token and a dictionary of extra headers on each call
 * rather than holding them, so the caller chooses authentication per request. The auth contract
 * creates and reads per-job passwords and obtains a token without arguments.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using dmsCloudService.ApiClient.Responses;
using dmsCloudService.Common.Enums;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.Services.Requests;
using dmsCloudService.Services.Responses;

namespace dmsCloudService.ApiClient
{
    /// <summary>
    /// Client of the DMS cloud web API
    /// </summary>
    public interface IDmsCloudApiClient
    {
        /// <summary>
        /// In DmsCloudApiClient this is the HttpClient base address, or null when none is set.
        /// </summary>
        string BaseUrl { get; }

        /// <summary>
        /// The short and full lookups by identifier share a reply type, CloudJobResponse.
        /// </summary>
        Task<CloudJobResponse> GetJobByIdentifierShort(string identifier, string accessToken, IDictionary<string, string> headers);

        Task<CloudJobResponse> GetJobByIdentifier(string identifier, string accessToken, IDictionary<string, string> headers);

        Task<CloudJobResponse> GetJobById(int id, string accessToken, IDictionary<string, string> headers);

        Task UpdateJobById(int id, DateTime? startDateTime, DateTime? stopDateTime, string name, string accessToken,
            IDictionary<string, string> headers, bool notify);

        Task<IEnumerable<CloudJobResponse>> GetCloudJobsShort(string accessToken, IDictionary<string, string> headers);

        /// <summary>
        /// jobTypes may be null, which filters by paging only in DmsCloudApiClient.
        /// </summary>
        Task<IEnumerable<CloudJobResponse>> GetCloudJobsShortPaged(IEnumerable<JobType> jobTypes, int skip, int take,
            string accessToken, IDictionary<string, string> headers);

        Task<CloudJobResponse> CreateJob(Job job, IEnumerable<Unit> units, string licenseId, Guid companyId,
            string accessToken, IDictionary<string, string> headers);

        Task<CloudUnitResponse> AddJobUnit(int jobId, Unit unit, string accessToken, IDictionary<string, string> headers);

        Task<List<CloudChannelResponse>> AddChannels(int unitId, List<Channel> channels, string accessToken, IDictionary<string, string> headers);

        /// <summary>
        /// Returns the first reply item of a one-element AddChannels call.
        /// </summary>
        Task<CloudChannelResponse> AddChannel(int unitId, Channel channel, string accessToken, IDictionary<string, string> headers);

        Task UpdateChannel(int channelId, Channel channel, string accessToken, IDictionary<string, string> headers);

        Task<CloudChannelResponse> GetUnitByJobUnitAndChannelIds(int unitId, int channelId, string accessToken, IDictionary<string, string> headers);

        /// <summary>
        /// Both drop methods post the same id list to the same endpoint and differ only in
        /// parameter type.
        /// </summary>
        Task DropDataByChannelIds(List<int> channelIds, string accessToken, IDictionary<string, string> headers);

        Task DropChannelDataByChannelIds(IEnumerable<int> channelIds, string accessToken, IDictionary<string, string> headers);

        /// <summary>
        /// Returns the status code with the parsed reply, which may be null, instead of throwing on
        /// errors.
        /// </summary>
        Task<(HttpStatusCode, ResponseItem<string>)> PostDynamicChannelData(Job job, IEnumerable<ExportChannelRequestApi> channels,
            IEnumerable<dynamic> rows, string accessToken, IDictionary<string, string> headers);

        Task NotifyRefreshItemsByJobIdentifier(string identifier, string accessToken, IDictionary<string, string> headers);

        /// <summary>
        /// importId and lastProcessed select which data the API returns.
        /// </summary>
        Task<FullJobChannelDataResponse> GetJobChannelData(int jobId, string accessToken, IDictionary<string, string> headers,
            Guid importId, long lastProcessed);

        Task<CloudEventsResponse> GetEventsByJobIdAndType(int jobId, EventType eventType, string accessToken, IDictionary<string, string> headers);

        Task<CloudEventsResponse> GetEventsByJobIdAndLastModificationTimestamp(int jobId, long lastModification, int skip, int take,
            string accessToken, IDictionary<string, string> headers);

        /// <summary>
        /// requiresSpecialPrivileges applies to the whole batch, not to each event.
        /// </summary>
        Task PostEvents(int jobId, Job job, IEnumerable<Event> events, bool requiresSpecialPrivileges, string accessToken,
            IDictionary<string, string> headers);

        Task<CloudJobPropertiesResponse> GetJobPropertiesByJobId(int jobId, string accessToken, IDictionary<string, string> headers);

        Task<CloudJobPropertiesResponse> GetJobPropertiesByJobIdAndLastModificationTimestamp(int jobId, long lastModification, int skip, int take,
            string accessToken, IDictionary<string, string> headers);

        Task PostJobProperties(int jobId, Job job, IEnumerable<JobProperty> jobProperties, bool requiresSpecialPrivileges,
            string accessToken, IDictionary<string, string> headers);

        Task<DatabaseInfoResponse> GetDatabaseInfo(string accessToken, IDictionary<string, string> headers);
    }

    /// <summary>
    /// Client of the DMS auth API
    /// </summary>
    public interface IAuthApiClient
    {
        /// <summary>
        /// Creates a password tied to one job and company, wrapped in ResponseItem.
        /// </summary>
        Task<ResponseItem<OneJobPasswordResponse>> CreateOneJobPassword(int jobId, Guid companyId);

        /// <summary>
        /// Takes no arguments, so the credentials come from the implementation.
        /// </summary>
        Task<ResponseItem<string>> GetAccessTokenByClientCredentials();

        /// <summary>
        /// Takes extra headers but no access token argument.
        /// </summary>
        Task<string> GetOneJobPasswordByJobId(int jobId, IDictionary<string, string> headers);
    }
}
