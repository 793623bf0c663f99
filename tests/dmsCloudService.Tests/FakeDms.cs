/*
 * Keeps the DMS data in lists and dictionaries behind all eight repository interfaces, so the
 * services run without SQL Server. Units are keyed by job identifier, and channels and rows by
 * "job|unit". Most job reads return only jobs that are started and have data tables. Table
 * creation only records names in CreatedTables, and several event and job property writes do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using dmsCloudService.Common.Enums;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.DbLayer.Repositories.Interfaces;

namespace dmsCloudService.Tests
{
    /// <summary>
    /// In-memory double of the DMS SQL Server database behind the eight repository interfaces
    /// </summary>
    public class FakeDms : IJobRepository, IUnitRepository, IChannelRepository, IChannelDataRepository, IEventRepository,
        IJobPropertyRepository, IImportRepository, IAggregationRepository
    {
        /// <summary>
        /// Job ids are Count + 1 when added; since nothing removes jobs, they run 1, 2, 3 in order
        /// of adding.
        /// </summary>
        public List<Job> Jobs { get; } = new List<Job>();
        public Dictionary<string, List<Unit>> Units { get; } = new Dictionary<string, List<Unit>>();
        public Dictionary<string, List<Channel>> Channels { get; } = new Dictionary<string, List<Channel>>();
        /// <summary>
        /// Each row holds "ID", "DateTime" and one entry per channel name with its value.
        /// </summary>
        public Dictionary<string, List<Dictionary<string, object>>> Rows { get; } = new Dictionary<string, List<Dictionary<string, object>>>();
        /// <summary>
        /// Holds table names as text, for example "J1_Data_C1(P,T)"; no table exists behind them.
        /// </summary>
        public List<string> CreatedTables { get; } = new List<string>();
        /// <summary>
        /// Events and JobProperties are filled by tests directly; the insert and update methods
        /// below leave them untouched.
        /// </summary>
        public List<Event> Events { get; } = new List<Event>();
        public List<JobProperty> JobProperties { get; } = new List<JobProperty>();

        /// <summary>
        /// For job "J1" and unit "C1" the key is "J1|C1".
        /// </summary>
        private static string Key(string job, string unit) => $"{job}|{unit}";
        /// <summary>
        /// The list is created and stored on first access, so even a read of an unknown key adds an
        /// empty entry.
        /// </summary>
        private static List<T> Of<T>(Dictionary<string, List<T>> map, string key) => map.TryGetValue(key, out var list) ? list : map[key] = new List<T>();
        /// <summary>
        /// A job is visible only when DataTablesExist is the string "True" and it has a start time.
        /// </summary>
        private IEnumerable<Job> Visible => Jobs.Where(j => j.DataTablesExist == "True" && j.StartDateTime != null);

        /// <summary>
        /// Builds a job with its units and channels in one call. For example, ("C1", "Pump", ["P",
        /// "T"]) on job "J1" gives unit C1 with Id 1, and channels P (Id 1) and T (Id 2) under
        /// "J1|C1", each with unit "bar".
        /// </summary>
        public Job AddJob(string identifier, DateTime start, DateTime? stop, params (string connection, string nameUser, string[] channels)[] units)
        {
            var job = new Job { Id = Jobs.Count + 1, Identifier = identifier, Name = "Job " + identifier, StartDateTime = start, StopDateTime = stop, DataTablesExist = "True" };
            Jobs.Add(job);
            foreach (var (connection, nameUser, channels) in units)
            {
                // Unit ids count from 1 within each job, and the unit's Name is its connection.
                Of(Units, identifier).Add(new Unit { Id = Of(Units, identifier).Count + 1, Connection = connection, Name = connection, NameUser = nameUser });
                foreach (var channel in channels)
                {
                    Of(Channels, Key(identifier, connection)).Add(new Channel { Id = Of(Channels, Key(identifier, connection)).Count + 1, Name = channel, Unit = "bar" });
                }
            }
            return job;
        }

        public Task<IEnumerable<Job>> GetAllJobs() => Task.FromResult(Visible.ToList().AsEnumerable());
        public Task<Job> GetJobByIdentifier(string id) => Task.FromResult(Visible.FirstOrDefault(j => j.Identifier == id));
        /// <summary>
        /// Unlike the other job reads, this one also finds jobs that have no tables or have not
        /// started.
        /// </summary>
        public Task<Job> GetJobByIdentifierOnly(string id) => Task.FromResult(Jobs.FirstOrDefault(j => j.Identifier == id));
        /// <summary>
        /// Identifiers are compared ordinally, so for "A" the job "B" is newer and "A" itself is
        /// not.
        /// </summary>
        public Task<IEnumerable<Job>> GetNewerJobsByIdentifier(string id) => Task.FromResult(Visible.Where(j => string.CompareOrdinal(j.Identifier, id) > 0).ToList().AsEnumerable());
        public Task<IEnumerable<Job>> GetAllJobsDescendingOrder() => Task.FromResult(Visible.OrderByDescending(j => j.Id).ToList().AsEnumerable());
        public Task<IEnumerable<Job>> GetJobsByIdentifiersDescendingOrder(IEnumerable<string> ids) => Task.FromResult(Visible.Where(j => ids.Contains(j.Identifier)).OrderByDescending(j => j.Id).ToList().AsEnumerable());
        /// <summary>
        /// Live means started and not stopped; DataTablesExist is not checked here.
        /// </summary>
        public Task<IEnumerable<Job>> GetLiveJobs() => Task.FromResult(Jobs.Where(j => j.StartDateTime != null && j.StopDateTime == null).ToList().AsEnumerable());

        public Task InsertJob(string identifier, string name, DateTime? start, int connectedUnits, JobType jobType)
        {
            // Inserted jobs start with no stop time and with tables marked present.
            Jobs.Add(new Job { Id = Jobs.Count + 1, Identifier = identifier, Name = name, StartDateTime = start, ConnectedUnits = connectedUnits.ToString(), DataTablesExist = "True", JobType = jobType });
            return Task.CompletedTask;
        }

        public Task UpdateJob(string identifier, DateTime? stop = null, bool dataTablesExist = true, double? dataSizeKb = null)
        {
            // First throws InvalidOperationException when no job has this identifier.
            var job = Jobs.First(j => j.Identifier == identifier);
            // The stop time is always overwritten, so a call without one clears it.
            job.StopDateTime = stop;
            job.DataTablesExist = dataTablesExist ? "True" : "False";
            // With no size given, the size is set to 1.
            job.DataSize_kB = dataSizeKb ?? 1;
            return Task.CompletedTask;
        }

        public Task<IEnumerable<Unit>> GetUnitsByJobIdentifier(string id) => Task.FromResult(Of(Units, id).ToList().AsEnumerable());
        public Task<Unit> GetUnitByJobIdentifierAndConnection(string id, string connection) => Task.FromResult(Of(Units, id).FirstOrDefault(u => u.Connection == connection));

        public Task InsertUnit(string identifier, string connection, string manufacturer, string name, string nameUser, string channelList, string uId)
        {
            // ChannelList is built as the connection name plus ".txt".
            Of(Units, identifier).Add(new Unit { Id = Of(Units, identifier).Count + 1, Connection = connection, Manufacturer = manufacturer, Name = name, NameUser = nameUser, ChannelList = $"{connection}.txt", UId = uId });
            return Task.CompletedTask;
        }

        public Task<IEnumerable<Channel>> GetUnitChannels(string job, string unit) => Task.FromResult(Of(Channels, Key(job, unit)).ToList().AsEnumerable());
        public Task<Channel> GetUnitChannelByName(string job, string unit, string name) => Task.FromResult(Of(Channels, Key(job, unit)).FirstOrDefault(c => c.Name == name));

        public Task InsertChannel(string job, string unitConnection, string name, string unit, string nameUser, string parameters)
        {
            // Channel ids count from 1 within each job and unit pair.
            Of(Channels, Key(job, unitConnection)).Add(new Channel { Id = Of(Channels, Key(job, unitConnection)).Count + 1, Name = name, Unit = unit, NameUser = nameUser, Parameters = parameters });
            return Task.CompletedTask;
        }

        public void AddRow(string job, string unit, DateTime time, IDictionary<string, double> values)
        {
            // Row ids count from 1 within each job and unit pair.
            var row = new Dictionary<string, object> { ["ID"] = Of(Rows, Key(job, unit)).Count + 1, ["DateTime"] = time };
            foreach (var value in values) row[value.Key] = value.Value;
            Of(Rows, Key(job, unit)).Add(row);
        }

        public Task<IEnumerable<object>> GetDataByChannelNames(string job, string unit, IEnumerable<string> names, string lastRecordTime)
        {
            // An empty or null time returns every row; otherwise the text is parsed with the
            // invariant culture and only strictly later rows are returned.
            var after = string.IsNullOrEmpty(lastRecordTime) ? DateTime.MinValue : DateTime.Parse(lastRecordTime, CultureInfo.InvariantCulture);
            // Each row comes back as a new dictionary with ID, DateTime and the requested names; a
            // name the row lacks gets null, and a repeated name or one equal to ID or DateTime
            // throws ArgumentException.
            var rows = Of(Rows, Key(job, unit)).Where(r => (DateTime)r["DateTime"] > after)
                .Select(r => (object)new Dictionary<string, object>(names.Select(n => KeyValuePair.Create(n, r.GetValueOrDefault(n)))
                    .Prepend(KeyValuePair.Create("DateTime", r["DateTime"])).Prepend(KeyValuePair.Create("ID", r["ID"])))).ToList();
            return Task.FromResult(rows.AsEnumerable());
        }

        public Task<IEnumerable<ChannelData>> GetDataByChannelName(string job, string unit, string name, string lastRecordTime) => throw new NotSupportedException();

        public Task InsertData(string job, string unit, DateTime time, IEnumerable<string> names, IEnumerable<double> values)
        {
            // The lock keeps concurrent inserts into the same dictionaries apart.
            lock (Rows)
            {
                // Zip pairs names with values and stops at the shorter list; a repeated name makes
                // ToDictionary throw.
                AddRow(job, unit, time, names.Zip(values).ToDictionary(p => p.First, p => p.Second));
            }
            return Task.CompletedTask;
        }

        public Task<int> GetRecordsCount(string job, string unit) => Task.FromResult(Of(Rows, Key(job, unit)).Count);

        public Task<IEnumerable<Event>> GetEventsByJobIdentifier(string job, int lastProcessedId = 0) => Task.FromResult(Enumerable.Empty<Event>());
        /// <summary>
        /// Matches on event type and a strictly later modification time over all stored events,
        /// whatever the job.
        /// </summary>
        public Task<IEnumerable<Event>> GetNewerEventsByJobIdentifierAndType(string job, EventType type, DateTime after) => Task.FromResult(Events.Where(e => e.TypeOfEvent == (int)type && e.ModificationDateTimeUTC > after).ToList().AsEnumerable());
        public Task<Event> GetEventByJobIdentifierAndId(string job, int id) => Task.FromResult<Event>(null);
        public Task InsertEvent(string job, DateTime dateTime, string text, string parameters, EventType type, string eventState, string messageCode, string senderMessageId, string senderName, string senderUId, DateTime senderUtc, DateTime modificationUtc, bool isDeleted) => Task.CompletedTask;
        public Task UpdateEvent(string job, int id, DateTime dateTime, string text, string parameters, EventType type, string eventState, string messageCode, string senderMessageId, string senderName, string senderUId, DateTime senderUtc, DateTime modificationUtc, bool isDeleted) => Task.CompletedTask;

        public Task<IEnumerable<JobProperty>> GetByJobIdentifier(string job, int lastProcessedId = 0) => Task.FromResult(Enumerable.Empty<JobProperty>());
        /// <summary>
        /// Matches on a strictly later modification time over all stored properties, whatever the
        /// job.
        /// </summary>
        public Task<IEnumerable<JobProperty>> GetNewerByJobIdentifier(string job, DateTime after) => Task.FromResult(JobProperties.Where(p => p.ModificationDateTimeUTC > after).ToList().AsEnumerable());
        public Task<JobProperty> GetJobPropertyByJobIdentifierAndId(string job, int id) => Task.FromResult<JobProperty>(null);
        public Task InsertJobProperty(string job, string name, string value, string key, bool isInternal, bool isDeleted, DateTime modificationUtc) => Task.CompletedTask;
        public Task UpdateJobProperty(string job, int id, string name, string value, string key, bool isInternal, bool isDeleted, DateTime modificationUtc) => Task.CompletedTask;

        /// <summary>
        /// For "J1", "C1" and channels P and T this records "J1_Channels_C1" and "J1_Data_C1(P,T)".
        /// </summary>
        public Task CreateChannelDataTables(string job, string unit, IEnumerable<string> names) { CreatedTables.Add($"{job}_Channels_{unit}"); CreatedTables.Add($"{job}_Data_{unit}({string.Join(",", names)})"); return Task.CompletedTask; }
        public Task CreateUnitListTable(string job) { CreatedTables.Add($"{job}_UnitList"); return Task.CompletedTask; }
        public Task CreateEventsTable(string job) { CreatedTables.Add($"{job}_Events"); return Task.CompletedTask; }
        public Task CreateJobPropertiesTable(string job) { CreatedTables.Add($"{job}_JobProperties"); return Task.CompletedTask; }
        /// <summary>
        /// Removes every recorded name that starts with the job identifier followed by an
        /// underscore.
        /// </summary>
        public Task DropJobRelatedTables(string job) { CreatedTables.RemoveAll(t => t.StartsWith(job + "_")); return Task.CompletedTask; }

        public Task<int> GetRecordCountByUnit(string job, string unit) => GetRecordsCount(job, unit);
        /// <summary>
        /// Max over nullable values gives null when the unit has no rows.
        /// </summary>
        public Task<DateTime?> GetLatestTimestampByUnit(string job, string unit) => Task.FromResult(Of(Rows, Key(job, unit)).Select(r => (DateTime?)r["DateTime"]).Max());
    }
}
