/*
 * Wraps the cloud web API as typed asynchronous calls over one injected HttpClient, whose base
 * address resolves the relative paths built here. Each public method builds its path, escaping
 * string identifiers with Uri.EscapeDataString, and then goes through CreateRequest. CreateRequest
 * adds the optional bearer token, the caller's extra headers and a JSON body written with the
 * shared web-default options. Calls with a typed result go through Send<T>, which turns a 404 into
 * the type's default value and throws on other non-success codes; calls without a result use Send,
 * which throws on any non-success code. Local entities are mapped to the API shapes by
 * ToCloudUnit, ToCloudChannel and inline projections. PostDynamicChannelData alone sends directly
 * and returns the status code instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using dmsCloudService.ApiClient.Responses;
using dmsCloudService.Common.Enums;
using dmsCloudService.Common.Providers;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.Services.Requests;
using dmsCloudService.Services.Responses;

namespace dmsCloudService.ApiClient
{
    /// <summary>
    /// HTTP client of the DMS cloud web API; its address comes from the setting DmsCloud:BaseUrl
    /// </summary>
    public class DmsCloudApiClient : IDmsCloudApiClient
    {
        /// <summary>
        /// Web defaults write camelCase names and read case-insensitively; the same options are
        /// used for request bodies and for replies, so the PascalCase anonymous bodies below go out
        /// camelCased.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        /// <summary>
        /// Relative paths only resolve when this client has a BaseAddress; without one, HttpClient
        /// throws when sending.
        /// </summary>
        private readonly HttpClient httpClient;

        public DmsCloudApiClient(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        /// <summary>
        /// Null when the injected client has no base address.
        /// </summary>
        public string BaseUrl => httpClient.BaseAddress?.ToString();

        /// <summary>
        /// Escaping keeps the identifier in one path segment; for example "A/B" is sent as "A%2FB".
        /// </summary>
        public Task<CloudJobResponse> GetJobByIdentifierShort(string identifier, string accessToken, IDictionary<string, string> headers)
            => Send<CloudJobResponse>(HttpMethod.Get, $"api/jobs/identifier/{Uri.EscapeDataString(identifier)}/short", accessToken, headers);

        public Task<CloudJobResponse> GetJobByIdentifier(string identifier, string accessToken, IDictionary<string, string> headers)
            => Send<CloudJobResponse>(HttpMethod.Get, $"api/jobs/identifier/{Uri.EscapeDataString(identifier)}", accessToken, headers);

        public Task<CloudJobResponse> GetJobById(int id, string accessToken, IDictionary<string, string> headers)
            => Send<CloudJobResponse>(HttpMethod.Get, $"api/jobs/{id}", accessToken, headers);

        /// <summary>
        /// Null start or stop times are written as JSON null rather than left out, because the web
        /// defaults ignore no properties.
        /// </summary>
        public Task UpdateJobById(int id, DateTime? startDateTime, DateTime? stopDateTime, string name, string accessToken,
            IDictionary<string, string> headers, bool notify)
            => Send(HttpMethod.Put, $"api/jobs/{id}", accessToken, headers,
                new { StartTime = startDateTime, StopTime = stopDateTime, Name = name, Notify = notify });

        /// <summary>
        /// Awaited so that the List can be returned as an IEnumerable; a 404 yields null, not an
        /// empty sequence.
        /// </summary>
        public async Task<IEnumerable<CloudJobResponse>> GetCloudJobsShort(string accessToken, IDictionary<string, string> headers)
            => await Send<List<CloudJobResponse>>(HttpMethod.Get, "api/jobs/short", accessToken, headers);

        public async Task<IEnumerable<CloudJobResponse>> GetCloudJobsShortPaged(IEnumerable<JobType> jobTypes, int skip, int take,
            string accessToken, IDictionary<string, string> headers)
        {
            // Builds one query pair per job type from its integer value: types with values 1 and 3
            // give "&jobTypes=1&jobTypes=3". A null or empty set gives an empty string, so only
            // skip and take are sent.
            var types = string.Concat((jobTypes ?? Enumerable.Empty<JobType>()).Select(t => $"&jobTypes={(int)t}"));
            return await Send<List<CloudJobResponse>>(HttpMethod.Get, $"api/jobs/short/paged?skip={skip}&take={take}{types}", accessToken, headers);
        }

        /// <summary>
        /// Both Identifier and StandardIdentifier take job.Identifier, and the time zone is the
        /// local machine's region name. Each unit is mapped with an empty channel list, so this
        /// body carries no channels. A null units sequence throws inside Select.
        /// </summary>
        public Task<CloudJobResponse> CreateJob(Job job, IEnumerable<Unit> units, string licenseId, Guid companyId,
            string accessToken, IDictionary<string, string> headers)
            => Send<CloudJobResponse>(HttpMethod.Post, "api/jobs", accessToken, headers, new
            {
                job.Identifier,
                StandardIdentifier = job.Identifier,
                job.Name,
                StartTime = job.StartDateTime,
                StopTime = job.StopDateTime,
                TimeZone = DateTimeProvider.GetRegionName(TimeZoneInfo.Local),
                job.JobType,
                LicenseId = licenseId,
                CompanyId = companyId,
                Units = units.Select(ToCloudUnit).ToList()
            });

        /// <summary>
        /// The reply is the unit as the API stored it; it is null on 404.
        /// </summary>
        public Task<CloudUnitResponse> AddJobUnit(int jobId, Unit unit, string accessToken, IDictionary<string, string> headers)
            => Send<CloudUnitResponse>(HttpMethod.Post, $"api/jobs/{jobId}/units", accessToken, headers, ToCloudUnit(unit));

        /// <summary>
        /// Sends the whole list in one request, and the reply list comes back in a single read;
        /// channels must not be null.
        /// </summary>
        public Task<List<CloudChannelResponse>> AddChannels(int unitId, List<Channel> channels, string accessToken, IDictionary<string, string> headers)
            => Send<List<CloudChannelResponse>>(HttpMethod.Post, $"api/units/{unitId}/channels", accessToken, headers,
                channels.Select(ToCloudChannel).ToList());

        /// <summary>
        /// Wraps the one channel in a list and returns the first reply item. The result is null
        /// when the API answers 404 or returns an empty list.
        /// </summary>
        public async Task<CloudChannelResponse> AddChannel(int unitId, Channel channel, string accessToken, IDictionary<string, string> headers)
            => (await AddChannels(unitId, new List<Channel> { channel }, accessToken, headers))?.FirstOrDefault();

        public Task UpdateChannel(int channelId, Channel channel, string accessToken, IDictionary<string, string> headers)
            => Send(HttpMethod.Put, $"api/channels/{channelId}", accessToken, headers, ToCloudChannel(channel));

        /// <summary>
        /// Reads one channel beneath the given unit; a 404 gives null.
        /// </summary>
        public Task<CloudChannelResponse> GetUnitByJobUnitAndChannelIds(int unitId, int channelId, string accessToken, IDictionary<string, string> headers)
            => Send<CloudChannelResponse>(HttpMethod.Get, $"api/units/{unitId}/channels/{channelId}", accessToken, headers);

        public Task DropDataByChannelIds(List<int> channelIds, string accessToken, IDictionary<string, string> headers)
            => Send(HttpMethod.Post, "api/channels/data/drop", accessToken, headers, channelIds);

        /// <summary>
        /// Posts to the same endpoint as DropDataByChannelIds, after first materializing the
        /// sequence into a list.
        /// </summary>
        public Task DropChannelDataByChannelIds(IEnumerable<int> channelIds, string accessToken, IDictionary<string, string> headers)
            => Send(HttpMethod.Post, "api/channels/data/drop", accessToken, headers, channelIds.ToList());

        public async Task<(HttpStatusCode, ResponseItem<string>)> PostDynamicChannelData(Job job, IEnumerable<ExportChannelRequestApi> channels,
            IEnumerable<dynamic> rows, string accessToken, IDictionary<string, string> headers)
        {
            // Each dynamic row is cast to IDictionary<string, object> and copied into a
            // Dictionary, so it serializes as a JSON object of its members. A row that is not such
            // a dictionary makes the cast fail.
            var body = new
            {
                JobIdentifier = job.Identifier,
                Channels = channels.ToList(),
                Rows = rows.Select(r => new Dictionary<string, object>((IDictionary<string, object>)r)).ToList()
            };
            // Sends without Send, so error codes come back to the caller instead of being thrown;
            // the response is disposed when the method ends.
            using var response = await httpClient.SendAsync(CreateRequest(HttpMethod.Post, "api/channels/data", accessToken, headers, body));
            // The body is parsed only when the media type is exactly application/json. Any other
            // or missing content type leaves the item null; for example, a 500 reply with an HTML
            // page returns (500, null).
            var item = response.Content.Headers.ContentType?.MediaType == "application/json"
                ? await response.Content.ReadFromJsonAsync<ResponseItem<string>>(Json)
                : null;
            return (response.StatusCode, item);
        }

        public Task NotifyRefreshItemsByJobIdentifier(string identifier, string accessToken, IDictionary<string, string> headers)
            => Send(HttpMethod.Post, $"api/jobs/identifier/{Uri.EscapeDataString(identifier)}/refresh", accessToken, headers);

        /// <summary>
        /// The Guid goes into the query in its default hyphenated form, next to the lastProcessed
        /// value.
        /// </summary>
        public Task<FullJobChannelDataResponse> GetJobChannelData(int jobId, string accessToken, IDictionary<string, string> headers,
            Guid importId, long lastProcessed)
            => Send<FullJobChannelDataResponse>(HttpMethod.Get, $"api/jobs/{jobId}/data?importId={importId}&lastProcessed={lastProcessed}", accessToken, headers);

        /// <summary>
        /// The event type travels as its integer value.
        /// </summary>
        public Task<CloudEventsResponse> GetEventsByJobIdAndType(int jobId, EventType eventType, string accessToken, IDictionary<string, string> headers)
            => Send<CloudEventsResponse>(HttpMethod.Get, $"api/jobs/{jobId}/events?type={(int)eventType}", accessToken, headers);

        public Task<CloudEventsResponse> GetEventsByJobIdAndLastModificationTimestamp(int jobId, long lastModification, int skip, int take,
            string accessToken, IDictionary<string, string> headers)
            => Send<CloudEventsResponse>(HttpMethod.Get, $"api/jobs/{jobId}/events?lastModification={lastModification}&skip={skip}&take={take}", accessToken, headers);

        /// <summary>
        /// Each event is projected into CloudEventResponse. The event time goes through
        /// ToUniversalTime and then to a Unix value, and a missing type becomes 0. EventState 1
        /// maps to "inactive" and any other value to "active". A missing sender time gives 0 and a
        /// missing IsDeleted gives false. A null job gives a null JobIdentifier.
        /// </summary>
        public Task PostEvents(int jobId, Job job, IEnumerable<Event> events, bool requiresSpecialPrivileges, string accessToken,
            IDictionary<string, string> headers)
            => Send(HttpMethod.Post, $"api/jobs/{jobId}/events", accessToken, headers, new
            {
                JobIdentifier = job?.Identifier,
                RequiresSpecialPrivileges = requiresSpecialPrivileges,
                Events = events.Select(e => new CloudEventResponse()
                {
                    DmsId = e.Id,
                    Timestamp = DateTimeProvider.ToUnixTime(e.DateTime.ToUniversalTime()),
                    Text = e.EventText,
                    Parameters = e.Parameters,
                    Type = (EventType)(e.TypeOfEvent ?? 0),
                    EventState = e.EventState == 1 ? "inactive" : "active",
                    MessageCode = e.MessageCode?.ToString(),
                    SenderMessageId = e.SenderMessageID?.ToString(),
                    SenderName = e.SenderName,
                    SenderUId = e.SenderUID,
                    SenderDateTimeUtc = e.SenderDateTimeUTC.HasValue ? DateTimeProvider.ToUnixTime(e.SenderDateTimeUTC.Value) : 0,
                    ModificationDateTimeUtc = DateTimeProvider.ToUnixTime(e.ModificationDateTimeUTC),
                    IsDeleted = e.IsDeleted ?? false
                }).ToList()
            });

        public Task<CloudJobPropertiesResponse> GetJobPropertiesByJobId(int jobId, string accessToken, IDictionary<string, string> headers)
            => Send<CloudJobPropertiesResponse>(HttpMethod.Get, $"api/jobs/{jobId}/properties", accessToken, headers);

        public Task<CloudJobPropertiesResponse> GetJobPropertiesByJobIdAndLastModificationTimestamp(int jobId, long lastModification, int skip, int take,
            string accessToken, IDictionary<string, string> headers)
            => Send<CloudJobPropertiesResponse>(HttpMethod.Get, $"api/jobs/{jobId}/properties?lastModification={lastModification}&skip={skip}&take={take}", accessToken, headers);

        /// <summary>
        /// Properties follow the same pattern: nullable flags default to false, and the
        /// modification time becomes a Unix value.
        /// </summary>
        public Task PostJobProperties(int jobId, Job job, IEnumerable<JobProperty> jobProperties, bool requiresSpecialPrivileges,
            string accessToken, IDictionary<string, string> headers)
            => Send(HttpMethod.Post, $"api/jobs/{jobId}/properties", accessToken, headers, new
            {
                JobIdentifier = job?.Identifier,
                RequiresSpecialPrivileges = requiresSpecialPrivileges,
                JobProperties = jobProperties.Select(p => new CloudJobPropertyResponse()
                {
                    DmsId = p.Id,
                    Name = p.Property_Name,
                    Value = p.Property_Value,
                    Key = p.Property_Key,
                    Internal = p.Internal ?? false,
                    IsDeleted = p.IsDeleted ?? false,
                    ModificationDateTimeUtc = DateTimeProvider.ToUnixTime(p.ModificationDateTimeUTC)
                }).ToList()
            });

        public Task<DatabaseInfoResponse> GetDatabaseInfo(string accessToken, IDictionary<string, string> headers)
            => Send<DatabaseInfoResponse>(HttpMethod.Get, "api/database/info", accessToken, headers);

        /// <summary>
        /// The local Id goes into DmsId and Id stays 0; Channels starts empty rather than null.
        /// </summary>
        private static CloudUnitResponse ToCloudUnit(Unit unit) => new CloudUnitResponse()
        {
            DmsId = unit.Id,
            Connection = unit.Connection,
            Name = unit.Name,
            NameUser = unit.NameUser,
            UId = unit.UId,
            Channels = new List<CloudChannelResponse>()
        };

        /// <summary>
        /// The local Id goes into DmsId; LastProcessed is not set.
        /// </summary>
        private static CloudChannelResponse ToCloudChannel(Channel channel) => new CloudChannelResponse()
        {
            DmsId = channel.Id,
            Name = channel.Name,
            Unit = channel.Unit,
            NameUser = channel.NameUser,
            RequiresSpecialPrivileges = channel.RequiresSpecialPrivileges
        };

        /// <summary>
        /// Builds a new message for each send, since an HttpRequestMessage cannot be sent twice. A
        /// null or empty token adds no Authorization header, and a null headers dictionary adds
        /// nothing.
        /// </summary>
        private HttpRequestMessage CreateRequest(HttpMethod method, string url, string accessToken, IDictionary<string, string> headers, object body)
        {
            var request = new HttpRequestMessage(method, url);
            if (!string.IsNullOrEmpty(accessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                // Added without validation so that any header name passes; content headers such as
                // Content-Type are refused by request headers, and the ignored false return drops
                // them.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            // A null body leaves the request without content, as GET calls need.
            if (body != null)
            {
                request.Content = JsonContent.Create(body, options: Json);
            }
            return request;
        }

        /// <summary>
        /// Sends a request and reads the reply; a missing item (404) reads as null
        /// </summary>
        private async Task<T> Send<T>(HttpMethod method, string url, string accessToken, IDictionary<string, string> headers, object body = null)
        {
            using var response = await httpClient.SendAsync(CreateRequest(method, url, accessToken, headers, body));
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return default;
            }
            // Any other non-success code throws HttpRequestException; a success reply with an
            // empty body makes ReadFromJsonAsync throw.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(Json);
        }

        /// <summary>
        /// Unlike Send&lt;T&gt;, a 404 throws here too, and the reply body is never read.
        /// </summary>
        private async Task Send(HttpMethod method, string url, string accessToken, IDictionary<string, string> headers, object body = null)
        {
            using var response = await httpClient.SendAsync(CreateRequest(method, url, accessToken, headers, body));
            response.EnsureSuccessStatusCode();
        }
    }
}
