/*
 * Contracts of the DMS cloud and auth clients: DmsCloudApiClient implements both cloud interfaces
 * and DmsAuthApiClient implements the auth one. The catalog calls sit in their own interface,
 * apart from the job and data calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using catalog.dto;

namespace CloudExport.Common.ApiClients
{
    /// <summary>
    /// DMS cloud web API as the export uses it
    /// </summary>
    public interface IDmsCloudApiClient
    {
        /// <summary>
        /// DmsCloudApiClient returns null when the cloud answers 404 for the identifier.
        /// </summary>
        Task<CloudJobResponse> GetJobByIdentifierAsync(string jobIdentifier, IDictionary<string, string> headers);
        Task<CloudJobResponse> CreateJobAsync(CreateJobRequest request, IDictionary<string, string> headers);
        Task<IEnumerable<CloudUnit>> CreateUnitsAsync(CreateUnitsRequest request, IDictionary<string, string> headers);
        Task<IEnumerable<CloudChannel>> GetChannelsWithLastProcessedByIdsAsync(IEnumerable<int> cloudChannelIds, IDictionary<string, string> headers);
        /// <summary>
        /// Returns the HTTP status together with the parsed answer. In DmsCloudApiClient the answer
        /// is null when the status is not 2xx, and no exception is thrown for a rejected batch.
        /// </summary>
        Task<(HttpStatusCode, ApiResponse<string>)> PostChannelDataAsync(List<CreateChannelDataRequest> data, IDictionary<string, string> headers);
        Task<(HttpStatusCode, ApiResponse<string>)> PostGpsDataAsync(List<CreateGpsDataRequest> data, IDictionary<string, string> headers);
        /// <summary>
        /// Null when the cloud answers 404.
        /// </summary>
        Task<CloudGpsDataResponse> GetLastGpsDataByLicenseIdAsync(string licenseId, IDictionary<string, string> headers);
        Task<CloudJobPropertiesResponse> GetJobPropertiesByJobId(int cloudJobId, IDictionary<string, string> headers);
        Task PostJobPropertiesAsync(CreateJobPropertiesRequest request, IDictionary<string, string> headers);
    }

    /// <summary>
    /// DMS cloud catalog, asked once without retries
    /// </summary>
    public interface IDmsCloudApiClientNoRetry
    {
        Task<TablesMetadata> GetTablesMetadataFromCatalogAsync(IDictionary<string, string> headers);
        /// <summary>
        /// Each of skip, take and updatedSince goes into the query only when it has a value.
        /// </summary>
        Task<Table> GetTableFromCatalogAsync(string tableName, IDictionary<string, string> headers, int? skip, int? take, DateTime? updatedSince);
    }

    /// <summary>
    /// DMS auth API: the company of the licence's user, and the state of cloud messages
    /// </summary>
    public interface IDmsAuthApiClient
    {
        /// <summary>
        /// The wrapper carries the company id in Item and the outcome in IsSuccessful; a non-2xx
        /// status throws instead.
        /// </summary>
        Task<ApiResponse<Guid>> GetCompanyIdIfRootUserActivated(string email);
        Task UpdateCloudMessage(int messageId);
    }
}
