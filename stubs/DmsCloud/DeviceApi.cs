// Stand-in for the DMS cloud's device API (no registry serves it): the routes that the CloudExport device
// app (027, CloudExport.Common API clients) calls, under /device (its settings DmsCloudApi:BaseUrl point there,
// because the device API writes LastProcessed as unix milliseconds where the service API of the same cloud
// writes a text time). Jobs, units, channels, channel data and job properties are those of CloudStore; GPS rows
// and catalog tables are kept there too. A request whose CompanyId header names no company is refused (403).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;

namespace DmsCloud
{
    public static class DeviceApi
    {
        public static void Map(WebApplication app, CloudStore store)
        {
            var device = app.MapGroup("/device/api");
            device.AddEndpointFilter(async (context, next) =>
            {
                var header = context.HttpContext.Request.Headers["CompanyId"].ToString();
                lock (store.Lock)
                {
                    if (!Guid.TryParse(header, out var companyId) || !store.Companies.ContainsValue(companyId))
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                }
                return await next(context);
            });

            device.MapGet("/jobs/identifier/{identifier}", (string identifier) =>
            {
                lock (store.Lock)
                {
                    var job = store.FindJob(identifier);
                    return job != null ? Results.Ok(JobForm(job)) : Results.NotFound();
                }
            });
            device.MapPost("/jobs", (CloudJob job) =>
            {
                lock (store.Lock)
                {
                    if (store.FindJob(job.Identifier) != null) return Results.Conflict();
                    store.AddJob(job);
                    return Results.Ok(JobForm(job));
                }
            });
            device.MapPost("/jobs/{jobId:int}/units/bulk", (int jobId, UnitsPost post) =>
            {
                lock (store.Lock)
                {
                    if (store.FindJob(jobId) is not { } job) return Results.NotFound();
                    post.Units.ForEach(unit => store.AddUnit(job, unit));
                    return Results.Ok(post.Units.Select(UnitForm).ToList());
                }
            });
            device.MapGet("/channels/lastprocessed", ([FromQuery] int[] ids) =>
            {
                lock (store.Lock)
                {
                    return Results.Ok(ids.Select(store.FindChannel).Where(c => c != null).Select(ChannelForm).ToList());
                }
            });
            // a post larger than the setting DataPostMaxBytes is refused as too large (413)
            device.MapPost("/channels/data", async (HttpRequest request) =>
            {
                var values = await Program.ReadDataPost<List<ChannelValue>>(app, request);
                if (values == null)
                    return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
                lock (store.Lock)
                {
                    var channels = values.Select(v => v.ChannelId).Distinct().ToDictionary(id => id, store.FindChannel);
                    if (values.Count == 0 || channels.Values.Any(c => c == null))
                        return Results.BadRequest(new { IsSuccessful = false, Message = "Unknown channel or no values" });
                    foreach (var value in values)
                        store.Data[value.ChannelId].Add(new DataPoint(value.Timestamp, value.Value));
                    foreach (var channel in channels.Values)
                        channel.LastProcessed = ToText(Math.Max(ToUnixMs(channel.LastProcessed), values.Where(v => v.ChannelId == channel.Id).Max(v => v.Timestamp)));
                    store.DataPosts.Add(values.Count);
                    return Results.Ok(new { IsSuccessful = true, Item = values.Max(v => v.Timestamp).ToString(CultureInfo.InvariantCulture) });
                }
            });
            device.MapPost("/gpsdata", (List<GpsRow> rows) =>
            {
                lock (store.Lock)
                {
                    if (rows.Count == 0) return Results.BadRequest(new { IsSuccessful = false, Message = "No rows" });
                    store.Gps.AddRange(rows);
                    return Results.Ok(new { IsSuccessful = true, Item = rows.Max(r => r.Timestamp).ToString(CultureInfo.InvariantCulture) });
                }
            });
            device.MapGet("/gpsdata/{licenseId}/last", (string licenseId) =>
            {
                lock (store.Lock)
                {
                    var last = store.Gps.Where(r => r.LicenseId == licenseId).OrderBy(r => r.Timestamp).LastOrDefault();
                    return last != null ? Results.Ok(last) : Results.NotFound();
                }
            });
            device.MapGet("/jobs/{jobId:int}/properties", (int jobId) =>
            {
                lock (store.Lock)
                {
                    if (store.FindJob(jobId) is not { } job) return Results.NotFound();
                    var properties = job.JobProperties.Select(p => new DeviceJobProperty(p.DmsId, jobId, p.Name, p.Value, p.Key,
                        p.ModificationDateTimeUtc, p.Internal, p.IsDeleted, p.RequiresSpecialPrivileges)).ToList();
                    return Results.Ok(new
                    {
                        JobProperties = properties,
                        LastModification = properties.Count > 0 ? properties.Max(p => p.ModificationDateTime) : 0
                    });
                }
            });
            device.MapPost("/jobs/{jobId:int}/properties", (int jobId, DeviceJobPropertiesPost post) =>
            {
                lock (store.Lock)
                {
                    if (store.FindJob(jobId) is not { } job) return Results.NotFound();
                    foreach (var p in post.JobProperties)
                    {
                        job.JobProperties.RemoveAll(c => c.DmsId == p.DmsId);
                        job.JobProperties.Add(new CloudJobProperty
                        {
                            DmsId = p.DmsId, Name = p.Name, Value = p.Value, Key = p.Key, Internal = p.Internal, IsDeleted = p.IsDeleted,
                            ModificationDateTimeUtc = p.ModificationDateTime, RequiresSpecialPrivileges = p.RequiresSpecialPrivileges
                        });
                    }
                    return Results.NoContent();
                }
            });
            device.MapGet("/catalog", () =>
            {
                lock (store.Lock)
                {
                    return Results.Ok(new { Items = store.Catalog.Values.Select(t => new { t.Id, t.Name, t.UpdatedAt, t.KeepLocalCopy, t.ShowInDms }).ToList() });
                }
            });
            device.MapGet("/catalog/{tableName}", (string tableName, int? skip, int? take, DateTime? updatedSince) =>
            {
                lock (store.Lock)
                {
                    if (!store.Catalog.TryGetValue(tableName, out var table)) return Results.NotFound();
                    var since = updatedSince?.ToUniversalTime();
                    return Results.Ok(new
                    {
                        Items = table.Items.Where(i => since == null || i.UpdatedAt > since).Skip(skip ?? 0).Take(take ?? int.MaxValue).ToList()
                    });
                }
            });
        }

        private static object JobForm(CloudJob job) => new { job.Id, job.Identifier, job.Name, job.StartTime, job.StopTime, Units = job.Units.Select(UnitForm).ToList() };

        private static object UnitForm(CloudUnit unit) => new { unit.Id, unit.DmsId, unit.Name, Channels = unit.Channels.Select(ChannelForm).ToList() };

        private static object ChannelForm(CloudChannel channel) => new { channel.Id, channel.DmsId, channel.Name, LastProcessed = ToUnixMs(channel.LastProcessed) };

        /// <summary>
        /// Unix milliseconds of the cloud's text time (UTC); no time gives 0
        /// </summary>
        public static long ToUnixMs(string time) => string.IsNullOrEmpty(time) ? 0
            : new DateTimeOffset(DateTime.SpecifyKind(DateTime.ParseExact(time, CloudStore.TimeFormat, CultureInfo.InvariantCulture), DateTimeKind.Utc)).ToUnixTimeMilliseconds();

        private static string ToText(long unixMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).UtcDateTime.ToString(CloudStore.TimeFormat, CultureInfo.InvariantCulture);
    }

    public record UnitsPost(int JobId, List<CloudUnit> Units);

    public record ChannelValue(int ChannelId, long Timestamp, float Value);

    public record DeviceJobProperty(int DmsId, int JobId, string Name, string Value, string Key, long ModificationDateTime, bool Internal,
        bool IsDeleted, bool RequiresSpecialPrivileges);

    public record DeviceJobPropertiesPost(List<DeviceJobProperty> JobProperties);
}
