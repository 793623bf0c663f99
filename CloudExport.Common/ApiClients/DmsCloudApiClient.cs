/*
 * Calls the DMS cloud web API for jobs, units, channel and GPS data, job properties and the
 * catalog. Every request goes through SendAsync, which copies the per-call headers onto the
 * message and serializes any body as web-style JSON. Answers are read by ReadAsync or
 * ReadTextAsync, which throw on a non-2xx status. Lookups of a job or of the last GPS point return
 * null on 404. The data posts hand back the status with the parsed answer instead of throwing.
 * Catalog answers are parsed with Newtonsoft.Json, all others with System.Text.Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using catalog.dto;

namespace CloudExport.Common.ApiClients
{
    /// <summary>
    /// HTTP client of the DMS cloud web API; the HttpClient handed in carries the address and the access token
    /// </summary>
    public class DmsCloudApiClient : IDmsCloudApiClient, IDmsCloudApiClientNoRetry
    {
        /// <summary>
        /// Web defaults, which use camelCase names and read property names case-insensitively;
        /// shared by every request and answer of this client.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly HttpClient httpClient;

        public DmsCloudApiClient(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        public async Task<CloudJobResponse> GetJobByIdentifierAsync(string jobIdentifier, IDictionary<string, string> headers)
        {
            // Escaping keeps an identifier containing '/' or spaces as a single path segment.
            using var response = await SendAsync(HttpMethod.Get, $"api/jobs/identifier/{Uri.EscapeDataString(jobIdentifier)}", headers);
            // A 404 is returned as null rather than an exception; any other non-2xx status still
            // throws in ReadAsync.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            return await ReadAsync<CloudJobResponse>(response);
        }

        public async Task<CloudJobResponse> CreateJobAsync(CreateJobRequest request, IDictionary<string, string> headers)
        {
            using var response = await SendAsync(HttpMethod.Post, "api/jobs", headers, request);
            return await ReadAsync<CloudJobResponse>(response);
        }

        public async Task<IEnumerable<CloudUnit>> CreateUnitsAsync(CreateUnitsRequest request, IDictionary<string, string> headers)
        {
            using var response = await SendAsync(HttpMethod.Post, $"api/jobs/{request.JobId}/units/bulk", headers, request);
            return await ReadAsync<List<CloudUnit>>(response);
        }

        public async Task<IEnumerable<CloudChannel>> GetChannelsWithLastProcessedByIdsAsync(IEnumerable<int> cloudChannelIds, IDictionary<string, string> headers)
        {
            // Each id becomes its own ids= parameter, e.g. ids 4 and 9 give "ids=4&ids=9"; with no
            // ids the URL ends in a bare '?'.
            var query = string.Join("&", cloudChannelIds.Select(id => $"ids={id}"));
            using var response = await SendAsync(HttpMethod.Get, $"api/channels/lastprocessed?{query}", headers);
            return await ReadAsync<List<CloudChannel>>(response);
        }

        /// <summary>
        /// Does not throw on a failed status: the status and the parsed answer come back to the
        /// caller through PostForResultAsync.
        /// </summary>
        public Task<(HttpStatusCode, ApiResponse<string>)> PostChannelDataAsync(List<CreateChannelDataRequest> data, IDictionary<string, string> headers)
            => PostForResultAsync("api/channels/data", data, headers);

        public Task<(HttpStatusCode, ApiResponse<string>)> PostGpsDataAsync(List<CreateGpsDataRequest> data, IDictionary<string, string> headers)
            => PostForResultAsync("api/gpsdata", data, headers);

        public async Task<CloudGpsDataResponse> GetLastGpsDataByLicenseIdAsync(string licenseId, IDictionary<string, string> headers)
        {
            // A null licence id becomes an empty segment, giving api/gpsdata//last.
            using var response = await SendAsync(HttpMethod.Get, $"api/gpsdata/{Uri.EscapeDataString(licenseId ?? "")}/last", headers);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            return await ReadAsync<CloudGpsDataResponse>(response);
        }

        public async Task<CloudJobPropertiesResponse> GetJobPropertiesByJobId(int cloudJobId, IDictionary<string, string> headers)
        {
            using var response = await SendAsync(HttpMethod.Get, $"api/jobs/{cloudJobId}/properties", headers);
            return await ReadAsync<CloudJobPropertiesResponse>(response);
        }

        public async Task PostJobPropertiesAsync(CreateJobPropertiesRequest request, IDictionary<string, string> headers)
        {
            // The job id in the URL comes from the first property; with an empty list it is 0.
            var jobId = request.JobProperties.FirstOrDefault()?.JobId ?? 0;
            using var response = await SendAsync(HttpMethod.Post, $"api/jobs/{jobId}/properties", headers, request);
            // Only the status is checked; the answer body is not read.
            response.EnsureSuccessStatusCode();
        }

        public async Task<TablesMetadata> GetTablesMetadataFromCatalogAsync(IDictionary<string, string> headers)
        {
            using var response = await SendAsync(HttpMethod.Get, "api/catalog", headers);
            // Catalog types are read with Newtonsoft.Json, so the System.Text.Json web options of
            // this class do not apply to them.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<TablesMetadata>(await ReadTextAsync(response));
        }

        public async Task<Table> GetTableFromCatalogAsync(string tableName, IDictionary<string, string> headers, int? skip, int? take, DateTime? updatedSince)
        {
            var query = new List<string>();
            if (skip.HasValue) query.Add($"skip={skip}");
            if (take.HasValue) query.Add($"take={take}");
            // The round-trip "o" format keeps the full fractional seconds and the kind marker (Z
            // for UTC, an offset for local). It is escaped so a '+' in an offset is not read as a
            // space.
            if (updatedSince.HasValue) query.Add($"updatedSince={Uri.EscapeDataString(updatedSince.Value.ToString("o"))}");
            // The '?' is added only when at least one parameter is set; e.g. skip 20 and take 10
            // for table Units give api/catalog/Units?skip=20&take=10.
            var url = $"api/catalog/{Uri.EscapeDataString(tableName)}" + (query.Count > 0 ? "?" + string.Join("&", query) : "");
            using var response = await SendAsync(HttpMethod.Get, url, headers);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Table>(await ReadTextAsync(response));
        }

        private async Task<(HttpStatusCode, ApiResponse<string>)> PostForResultAsync(string url, object body, IDictionary<string, string> headers)
        {
            using var response = await SendAsync(HttpMethod.Post, url, headers, body);
            // On a non-2xx status the body is not parsed and the answer part is null, so callers
            // must check the status before using it.
            if (!response.IsSuccessStatusCode)
                return (response.StatusCode, null);
            return (response.StatusCode, await response.Content.ReadFromJsonAsync<ApiResponse<string>>(Json));
        }

        private Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, IDictionary<string, string> headers, object body = null)
        {
            // The URL is relative, so the HttpClient must have a BaseAddress for the send to work.
            var request = new HttpRequestMessage(method, url);
            if (headers != null)
                foreach (var header in headers)
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            if (body != null)
                request.Content = JsonContent.Create(body, body.GetType(), options: Json);
            return httpClient.SendAsync(request);
        }

        private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            // Throws HttpRequestException on any non-2xx status before the body is read.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(Json);
        }

        private static async Task<string> ReadTextAsync(HttpResponseMessage response)
        {
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
    }
}
