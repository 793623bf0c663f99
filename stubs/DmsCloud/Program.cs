// Stand-in for the DMS cloud web API and its auth API (no registry serves them): a small ASP.NET minimal-API
// program on 127.0.0.1 that keeps its data in memory (CloudStore). It serves the routes that the dmsCloudService
// API clients call, the device API of 027 under /device (DeviceApi) and the devices hub (DevicesHub). Sign-in is
// not rebuilt: a client listed in the settings Clients (id: secret) gets a token, and any user's e-mail gets a company.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DmsCloud
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSingleton<CloudStore>();
            builder.Services.AddSignalR();
            var app = builder.Build();
            MapDmsCloudRoutes(app, app.Services.GetRequiredService<CloudStore>());
            MapAuthRoutes(app, app.Services.GetRequiredService<CloudStore>());
            DeviceApi.Map(app, app.Services.GetRequiredService<CloudStore>());
            MapDevicesHub(app, app.Services.GetRequiredService<CloudStore>());
            return app;
        }

        private static void MapDmsCloudRoutes(WebApplication app, CloudStore store)
        {

            app.MapGet("/api/jobs/identifier/{identifier}/short", (string identifier) =>
            {
                lock (store.Lock) { return store.FindJob(identifier) is { } job ? Results.Ok(job.Short()) : Results.NotFound(); }
            });
            app.MapGet("/api/jobs/identifier/{identifier}", (string identifier) =>
            {
                lock (store.Lock) { return store.FindJob(identifier) is { } job ? Results.Ok(job) : Results.NotFound(); }
            });
            app.MapGet("/api/jobs/{id:int}", (int id) =>
            {
                lock (store.Lock) { return store.FindJob(id) is { } job ? Results.Ok(job) : Results.NotFound(); }
            });
            app.MapPut("/api/jobs/{id:int}", (int id, JobUpdate update) =>
            {
                lock (store.Lock)
                {
                    if (store.FindJob(id) is not { } job) return Results.NotFound();
                    job.StartTime = update.StartTime;
                    job.StopTime = update.StopTime;
                    job.Name = update.Name;
                    return Results.NoContent();
                }
            });
            app.MapGet("/api/jobs/short", () =>
            {
                lock (store.Lock) { return Results.Ok(store.Jobs.Select(j => j.Short()).ToList()); }
            });
            app.MapGet("/api/jobs/short/paged", (int skip, int take, int[] jobTypes) =>
            {
                lock (store.Lock)
                {
                    return Results.Ok(store.Jobs.Where(j => jobTypes == null || jobTypes.Length == 0 || jobTypes.Contains(j.JobType))
                        .OrderByDescending(j => j.StartTime).Skip(skip).Take(take).Select(j => j.Short()).ToList());
                }
            });
            app.MapPost("/api/jobs", (CloudJob job) =>
            {
                lock (store.Lock)
                {
                    if (store.FindJob(job.Identifier) != null) return Results.Conflict();
                    store.AddJob(job);
                    return Results.Ok(job);
                }
            });
            app.MapPost("/api/jobs/{jobId:int}/units", (int jobId, CloudUnit unit) =>
            {
                lock (store.Lock)
                {
                    if (store.FindJob(jobId) is not { } job) return Results.NotFound();
                    store.AddUnit(job, unit);
                    return Results.Ok(unit);
                }
            });
            app.MapPost("/api/units/{unitId:int}/channels", (int unitId, List<CloudChannel> channels) =>
            {
                lock (store.Lock)
                {
                    if (store.FindUnit(unitId) is not { } unit) return Results.NotFound();
                    foreach (var channel in channels) store.AddChannel(unit, channel);
                    return Results.Ok(channels);
                }
            });
            app.MapGet("/api/units/{unitId:int}/channels/{channelId:int}", (int unitId, int channelId) =>
            {
                lock (store.Lock)
                {
                    var channel = store.FindUnit(unitId)?.Channels.FirstOrDefault(c => c.Id == channelId);
                    return channel != null ? Results.Ok(channel) : Results.NotFound();
                }
            });
            app.MapPut("/api/channels/{channelId:int}", (int channelId, CloudChannel update) =>
            {
                lock (store.Lock)
                {
                    if (store.FindChannel(channelId) is not { } channel) return Results.NotFound();
                    channel.Name = update.Name;
                    channel.Unit = update.Unit;
                    channel.NameUser = update.NameUser;
                    channel.RequiresSpecialPrivileges = update.RequiresSpecialPrivileges;
                    return Results.NoContent();
                }
            });
            app.MapPost("/api/channels/data/drop", (List<int> channelIds) =>
            {
                lock (store.Lock)
                {
                    foreach (var channelId in channelIds)
                    {
                        if (store.FindChannel(channelId) is not { } channel) continue;
                        store.Data[channelId].Clear();
                        channel.LastProcessed = null;
                    }
                    return Results.NoContent();
                }
            });
            // a post larger than the setting DataPostMaxBytes is refused as too large (413)
            app.MapPost("/api/channels/data", async (HttpRequest request) =>
            {
                var post = await ReadDataPost<DataPost>(app, request);
                if (post == null)
                {
                    return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
                }
                lock (store.Lock)
                {
                    var channels = post.Channels.Select(c => store.FindChannel(c.Id)).ToList();
                    if (channels.Any(c => c == null) || post.Rows.Count == 0)
                    {
                        return Results.BadRequest(new { IsSuccessful = false, Message = "Unknown channel or no rows" });
                    }
                    var last = DateTime.MinValue;
                    foreach (var row in post.Rows)
                    {
                        var time = row["DateTime"].GetDateTime();
                        var timestamp = new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
                        foreach (var channel in channels)
                        {
                            if (row.TryGetValue(channel.Name, out var value) && value.ValueKind == JsonValueKind.Number)
                            {
                                store.Data[channel.Id].Add(new DataPoint(timestamp, value.GetDouble()));
                            }
                        }
                        last = time > last ? time : last;
                    }
                    var lastProcessed = last.ToString(CloudStore.TimeFormat, CultureInfo.InvariantCulture);
                    channels.ForEach(c => c.LastProcessed = lastProcessed);
                    store.DataPosts.Add(post.Rows.Count);
                    return Results.Ok(new { IsSuccessful = true, Item = lastProcessed });
                }
            });
            app.MapPost("/api/jobs/identifier/{identifier}/refresh", (string identifier) =>
            {
                lock (store.Lock) { return store.FindJob(identifier) != null ? Results.NoContent() : Results.NotFound(); }
            });
            app.MapGet("/api/jobs/{jobId:int}/data", (int jobId, Guid importId, long lastProcessed) =>
            {
                lock (store.Lock)
                {
                    if (store.FindJob(jobId) is not { } job) return Results.NotFound();
                    var points = job.Units.SelectMany(u => u.Channels.SelectMany(c => store.Data[c.Id]
                        .Where(p => p.Timestamp > lastProcessed)
                        .Select(p => new { UnitCode = u.Connection, c.Name, p.Timestamp, p.Value }))).ToList();
                    // whole timestamps only, so that the next call can go on after the last one sent
                    var timestamps = points.Select(p => p.Timestamp).Distinct().OrderBy(t => t).Take(1000).ToHashSet();
                    var channels = points.Where(p => timestamps.Contains(p.Timestamp)).OrderBy(p => p.Timestamp).ToList();
                    return Results.Ok(new
                    {
                        DelaySeconds = (int?)null,
                        LastProcessedTimestampUtc = timestamps.Count > 0 ? timestamps.Max() : lastProcessed,
                        Channels = channels
                    });
                }
            });
            app.MapGet("/api/jobs/{jobId:int}/events", (int jobId, int? type, long? lastModification, int? skip, int? take) =>
            {
                lock (store.Lock)
                {
                    if (store.FindJob(jobId) is not { } job) return Results.NotFound();
                    var events = job.Events.Where(e => (type == null || e.Type == type) && e.ModificationDateTimeUtc > (lastModification ?? -1))
                        .OrderBy(e => e.ModificationDateTimeUtc).Skip(skip ?? 0).Take(take ?? int.MaxValue).ToList();
                    return Results.Ok(new
                    {
                        Events = events,
                        LastModification = events.Count > 0 ? events.Max(e => e.ModificationDateTimeUtc) : lastModification ?? 0
                    });
                }
            });
            app.MapPost("/api/jobs/{jobId:int}/events", (int jobId, EventsPost post) =>
            {
                lock (store.Lock)
                {
                    if (store.FindJob(jobId) is not { } job) return Results.NotFound();
                    foreach (var e in post.Events)
                    {
                        e.RequiresSpecialPrivileges = post.RequiresSpecialPrivileges;
                        job.Events.RemoveAll(c => c.DmsId == e.DmsId && c.Type == e.Type);
                        job.Events.Add(e);
                    }
                    return Results.NoContent();
                }
            });
            app.MapGet("/api/jobs/{jobId:int}/properties", (int jobId, long? lastModification, int? skip, int? take) =>
            {
                lock (store.Lock)
                {
                    if (store.FindJob(jobId) is not { } job) return Results.NotFound();
                    var properties = job.JobProperties.Where(p => p.ModificationDateTimeUtc > (lastModification ?? -1))
                        .OrderBy(p => p.ModificationDateTimeUtc).Skip(skip ?? 0).Take(take ?? int.MaxValue).ToList();
                    return Results.Ok(new
                    {
                        JobProperties = properties,
                        LastModification = properties.Count > 0 ? properties.Max(p => p.ModificationDateTimeUtc) : lastModification ?? 0
                    });
                }
            });
            app.MapPost("/api/jobs/{jobId:int}/properties", (int jobId, JobPropertiesPost post) =>
            {
                lock (store.Lock)
                {
                    if (store.FindJob(jobId) is not { } job) return Results.NotFound();
                    foreach (var p in post.JobProperties)
                    {
                        p.RequiresSpecialPrivileges = post.RequiresSpecialPrivileges;
                        job.JobProperties.RemoveAll(c => c.DmsId == p.DmsId);
                        job.JobProperties.Add(p);
                    }
                    return Results.NoContent();
                }
            });
            app.MapGet("/api/database/info", () =>
            {
                lock (store.Lock) { return Results.Ok(new { JobsCount = store.Jobs.Count }); }
            });
        }

        /// <summary>
        /// Body of a channel-data post, or null when it is larger than the setting DataPostMaxBytes (read at each post; unset: no limit)
        /// </summary>
        internal static async Task<T> ReadDataPost<T>(WebApplication app, HttpRequest request)
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var maxBytes = app.Configuration.GetValue<long>("DataPostMaxBytes");
            if (maxBytes > 0 && body.Length > maxBytes)
            {
                return default;
            }
            body.Position = 0;
            return JsonSerializer.Deserialize<T>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }

        private static void MapAuthRoutes(WebApplication app, CloudStore store)
        {
            // client credentials from the form or from Basic authentication (form-encoded id and secret)
            app.MapPost("/auth/connect/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                string id = form["client_id"], secret = form["client_secret"];
                var header = request.Headers.Authorization.ToString();
                if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                {
                    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':', 2);
                    id = Uri.UnescapeDataString(pair[0].Replace('+', ' '));
                    secret = pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
                }
                if (string.IsNullOrEmpty(id) || app.Configuration[$"Clients:{id}"] is not { } expected || expected != secret)
                {
                    return Results.BadRequest(new Dictionary<string, object> { ["error"] = "invalid_client" });
                }
                return Results.Ok(new Dictionary<string, object>
                {
                    ["access_token"] = Guid.NewGuid().ToString("N"),
                    ["token_type"] = "Bearer",
                    ["expires_in"] = 3600
                });
            });
            app.MapGet("/auth/api/users/{email}/companyid", (string email) =>
            {
                lock (store.Lock)
                {
                    if (!store.Companies.TryGetValue(email, out var companyId))
                        store.Companies[email] = companyId = Guid.NewGuid();
                    return Results.Ok(new { IsSuccessful = true, Item = companyId });
                }
            });
            app.MapPut("/auth/api/cloudmessages/{id:int}", (int id) =>
            {
                lock (store.Lock)
                {
                    if (!store.Messages.TryGetValue(id, out var message)) return Results.NotFound();
                    message.Delivered = true;
                    return Results.NoContent();
                }
            });
            app.MapPost("/auth/api/onejobpasswords", (OneJobPasswordRequest request) =>
            {
                lock (store.Lock)
                {
                    var password = Guid.NewGuid().ToString("N").Substring(0, 12);
                    store.OneJobPasswords[request.JobId] = password;
                    return Results.Ok(new { IsSuccessful = true, Item = new { Password = password } });
                }
            });
            app.MapGet("/auth/api/onejobpasswords/{jobId:int}", (int jobId) =>
            {
                lock (store.Lock)
                {
                    return store.OneJobPasswords.TryGetValue(jobId, out var password) ? Results.Ok(new { Password = password }) : Results.NotFound();
                }
            });
        }

        private static void MapDevicesHub(WebApplication app, CloudStore store)
        {
            app.MapHub<DevicesHub>("/hubs/devices");
            app.MapPost("/api/devices/{licenseId}/sshopentunnel", async (string licenseId, SshTunnelRequest request, IHubContext<DevicesHub> hub) =>
            {
                CloudMessage message;
                lock (store.Lock)
                {
                    message = new CloudMessage { Id = store.NewId(), LicenseId = licenseId };
                    store.Messages[message.Id] = message;
                }
                await hub.Clients.Group(licenseId).SendAsync("SshOpenTunnel", new { message.Id, request.Certificate, request.ChannelNumber, request.Endpoints });
                return Results.Ok(new { message.Id });
            });
        }
    }

    public record SshTunnelRequest(string Certificate, int ChannelNumber, List<JsonElement> Endpoints);

    public record JobUpdate(DateTime? StartTime, DateTime? StopTime, string Name, bool Notify);

    public record DataChannel(int Id, string Name, string LastProcessed);

    public record DataPost(string JobIdentifier, List<DataChannel> Channels, List<Dictionary<string, JsonElement>> Rows);

    public record EventsPost(string JobIdentifier, bool RequiresSpecialPrivileges, List<CloudEvent> Events);

    public record JobPropertiesPost(string JobIdentifier, bool RequiresSpecialPrivileges, List<CloudJobProperty> JobProperties);

    public record OneJobPasswordRequest(int JobId, Guid CompanyId);
}
