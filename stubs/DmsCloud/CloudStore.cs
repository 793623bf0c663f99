// Stand-in for the DMS cloud web API and its auth API: the in-memory data they keep (jobs, units, channels,
// channel data, events, job properties, one-job passwords, GPS rows, catalog tables, companies by user e-mail,
// cloud messages sent to devices). Nothing is written to disk.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DmsCloud
{
    public class CloudJob
    {
        public int Id { get; set; }
        public string Identifier { get; set; }
        public string StandardIdentifier { get; set; }
        public string Name { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? StopTime { get; set; }
        public string TimeZone { get; set; }
        public int JobType { get; set; }
        public string LicenseId { get; set; }
        public Guid CompanyId { get; set; }
        public List<CloudUnit> Units { get; set; } = new List<CloudUnit>();
        public List<CloudEvent> Events { get; set; } = new List<CloudEvent>();
        public List<CloudJobProperty> JobProperties { get; set; } = new List<CloudJobProperty>();

        public CloudJob Short() => new CloudJob
        {
            Id = Id, Identifier = Identifier, StandardIdentifier = StandardIdentifier, Name = Name, StartTime = StartTime,
            StopTime = StopTime, TimeZone = TimeZone, JobType = JobType, LicenseId = LicenseId, CompanyId = CompanyId,
            Units = null, Events = null, JobProperties = null
        };
    }

    public class CloudUnit
    {
        public int Id { get; set; }
        public int DmsId { get; set; }
        public string Connection { get; set; }
        public string Name { get; set; }
        public string NameUser { get; set; }
        public string UId { get; set; }
        public List<CloudChannel> Channels { get; set; } = new List<CloudChannel>();
    }

    public class CloudChannel
    {
        public int Id { get; set; }
        public int DmsId { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public string NameUser { get; set; }
        public bool RequiresSpecialPrivileges { get; set; }
        public string LastProcessed { get; set; }
    }

    public class CloudEvent
    {
        public int DmsId { get; set; }
        public long Timestamp { get; set; }
        public string Text { get; set; }
        public string Parameters { get; set; }
        public int Type { get; set; }
        public string EventState { get; set; }
        public string MessageCode { get; set; }
        public string SenderMessageId { get; set; }
        public string SenderName { get; set; }
        public string SenderUId { get; set; }
        public long SenderDateTimeUtc { get; set; }
        public long ModificationDateTimeUtc { get; set; }
        public bool IsDeleted { get; set; }
        public bool RequiresSpecialPrivileges { get; set; }
    }

    public class CloudJobProperty
    {
        public int DmsId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Key { get; set; }
        public bool Internal { get; set; }
        public bool IsDeleted { get; set; }
        public long ModificationDateTimeUtc { get; set; }
        public bool RequiresSpecialPrivileges { get; set; }
    }

    public record GpsRow(long Timestamp, double Latitude, double Longitude, string LicenseId);

    public class CatalogItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
        public List<JsonElement> Details { get; set; } = new List<JsonElement>();
    }

    public class CatalogTable
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime UpdatedAt { get; set; }
        public bool KeepLocalCopy { get; set; }
        public bool ShowInDms { get; set; }
        public List<CatalogItem> Items { get; set; } = new List<CatalogItem>();
    }

    /// <summary>
    /// A message sent to a device (by licence id); Delivered once the device confirms it
    /// </summary>
    public class CloudMessage
    {
        public int Id { get; set; }
        public string LicenseId { get; set; }
        public bool Delivered { get; set; }
    }

    /// <summary>
    /// One value of a channel at a time (unix milliseconds)
    /// </summary>
    public record DataPoint(long Timestamp, double Value);

    public class CloudStore
    {
        private int nextId;

        public object Lock { get; } = new object();

        public List<CloudJob> Jobs { get; } = new List<CloudJob>();

        /// <summary>
        /// Channel data by channel id
        /// </summary>
        public Dictionary<int, List<DataPoint>> Data { get; } = new Dictionary<int, List<DataPoint>>();

        /// <summary>
        /// Number of data rows of each post, in the order they came
        /// </summary>
        public List<int> DataPosts { get; } = new List<int>();

        public Dictionary<int, string> OneJobPasswords { get; } = new Dictionary<int, string>();

        public List<GpsRow> Gps { get; } = new List<GpsRow>();

        /// <summary>
        /// Catalog tables by name
        /// </summary>
        public Dictionary<string, CatalogTable> Catalog { get; } = new Dictionary<string, CatalogTable>();

        /// <summary>
        /// Company of each user, by e-mail
        /// </summary>
        public Dictionary<string, Guid> Companies { get; } = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<int, CloudMessage> Messages { get; } = new Dictionary<int, CloudMessage>();

        /// <summary>
        /// The text form of a channel's LastProcessed time (UTC)
        /// </summary>
        public const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public int NewId() => ++nextId;

        public CloudJob FindJob(int jobId) => Jobs.FirstOrDefault(j => j.Id == jobId);

        public CloudJob FindJob(string identifier) => Jobs.FirstOrDefault(j => j.Identifier == identifier);

        public CloudUnit FindUnit(int unitId) => Jobs.SelectMany(j => j.Units).FirstOrDefault(u => u.Id == unitId);

        public CloudChannel FindChannel(int channelId) =>
            Jobs.SelectMany(j => j.Units).SelectMany(u => u.Channels).FirstOrDefault(c => c.Id == channelId);

        public void AddChannel(CloudUnit unit, CloudChannel channel)
        {
            channel.Id = NewId();
            channel.LastProcessed = null;
            unit.Channels.Add(channel);
            Data[channel.Id] = new List<DataPoint>();
        }

        /// <summary>
        /// Adds a new job with its units and channels (new ids; no events or job properties yet)
        /// </summary>
        public void AddJob(CloudJob job)
        {
            var units = job.Units ?? new List<CloudUnit>();
            job.Id = NewId();
            job.Units = new List<CloudUnit>();
            job.Events = new List<CloudEvent>();
            job.JobProperties = new List<CloudJobProperty>();
            Jobs.Add(job);
            foreach (var unit in units)
            {
                AddUnit(job, unit);
            }
        }

        public void AddUnit(CloudJob job, CloudUnit unit)
        {
            unit.Id = NewId();
            var channels = unit.Channels ?? new List<CloudChannel>();
            unit.Channels = new List<CloudChannel>();
            job.Units.Add(unit);
            foreach (var channel in channels)
            {
                AddChannel(unit, channel);
            }
        }
    }
}
