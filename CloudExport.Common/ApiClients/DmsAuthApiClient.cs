/*
 * Calls the DMS auth API over an HttpClient whose base address and authorization are set by the
 * caller, reading answers as web-style JSON. Both methods throw HttpRequestException on any
 * non-2xx status.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace CloudExport.Common.ApiClients
{
    /// <summary>
    /// HTTP client of the DMS auth API; the HttpClient handed in carries the address and the access token
    /// </summary>
    public class DmsAuthApiClient : IDmsAuthApiClient
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly HttpClient httpClient;

        public DmsAuthApiClient(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        public async Task<ApiResponse<Guid>> GetCompanyIdIfRootUserActivated(string email)
        {
            // A null email becomes an empty path segment; escaping turns characters such as '@' or
            // '/' into percent codes so they cannot change the route.
            using var response = await httpClient.GetAsync($"api/users/{Uri.EscapeDataString(email ?? "")}/companyid");
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<ApiResponse<Guid>>(Json);
        }

        public async Task UpdateCloudMessage(int messageId)
        {
            // PUT with no body; only the status is checked, and the answer is not read.
            using var response = await httpClient.PutAsync($"api/cloudmessages/{messageId}", null);
            response.EnsureSuccessStatusCode();
        }
    }
}
