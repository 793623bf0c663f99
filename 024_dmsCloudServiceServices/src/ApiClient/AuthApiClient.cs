/*
 * Calls an auth service over HTTP through the injected HttpClient, whose base address must already
 * be set because every path here is relative. GetAccessTokenByClientCredentials trades the stored
 * client id and secret for an access token using the OAuth 2.0 client-credentials grant. The other
 * two methods create and read the one-job password of a job. The ResponseItem methods report a
 * failed status as IsSuccessful false with the status name as Message, while
 * GetOneJobPasswordByJobId returns an empty string on 404 and throws on any other failure.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using dmsCloudService.ApiClient.Responses;
using dmsCloudService.Services.Responses;

namespace dmsCloudService.ApiClient
{
    /// <summary>
    /// HTTP client of the DMS auth API; address and client credentials come from the settings DmsAuth:*
    /// </summary>
    public class AuthApiClient : IAuthApiClient
    {
        /// <summary>
        /// Web defaults give camelCase property names and case-insensitive matching, and the one
        /// instance is shared by every call.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly HttpClient httpClient;
        private readonly string clientId;
        private readonly string clientSecret;

        public AuthApiClient(HttpClient httpClient, string clientId, string clientSecret)
        {
            this.httpClient = httpClient;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        public async Task<ResponseItem<OneJobPasswordResponse>> CreateOneJobPassword(int jobId, Guid companyId)
        {
            // Under the web defaults the body is sent as {"jobId":…,"companyId":…}.
            using var response = await httpClient.PostAsJsonAsync("api/onejobpasswords", new { JobId = jobId, CompanyId = companyId }, Json);
            if (!response.IsSuccessStatusCode)
            {
                return new ResponseItem<OneJobPasswordResponse>() { IsSuccessful = false, Message = response.StatusCode.ToString() };
            }
            // On success the body must itself be a complete ResponseItem, which is returned as it
            // is.
            return await response.Content.ReadFromJsonAsync<ResponseItem<OneJobPasswordResponse>>(Json);
        }

        public async Task<ResponseItem<string>> GetAccessTokenByClientCredentials()
        {
            // Null credentials are sent as empty form values rather than left out.
            using var response = await httpClient.PostAsync("connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = clientId ?? string.Empty,
                ["client_secret"] = clientSecret ?? string.Empty
            }));
            if (!response.IsSuccessStatusCode)
            {
                return new ResponseItem<string>() { IsSuccessful = false, Message = response.StatusCode.ToString() };
            }
            // TokenResponse maps the standard access_token field onto AccessToken.
            var token = await response.Content.ReadFromJsonAsync<TokenResponse>(Json);
            return new ResponseItem<string>() { IsSuccessful = true, Item = token.AccessToken };
        }

        public async Task<string> GetOneJobPasswordByJobId(int jobId, IDictionary<string, string> headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"api/onejobpasswords/{jobId}");
            // With null headers nothing is added, and TryAddWithoutValidation skips the format
            // check on each header value.
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            using var response = await httpClient.SendAsync(request);
            // A 404 means the job has no password, and this is kept apart from the exception that
            // EnsureSuccessStatusCode throws for other failures.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return string.Empty;
            }
            response.EnsureSuccessStatusCode();
            // Returns null if the body deserializes to null.
            return (await response.Content.ReadFromJsonAsync<OneJobPasswordResponse>(Json))?.Password;
        }

        private class TokenResponse
        {
            [JsonPropertyName("access_token")]
            public string AccessToken { get; set; }
        }
    }
}
