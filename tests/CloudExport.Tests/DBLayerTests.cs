/*
 * Tests for the database layer, each against a new SQLite file in the "db" subfolder of its own
 * temporary folder. DBWriter does the writing and the repositories read back with the same
 * connection string. Most tests first run ApplyMigration, directly or through NewJobInDb, and then
 * CreateNewJobAsync, which fills in the ids the later writes and reads use. Writes done in the
 * background and the long-running removal and monitor loops are started without awaiting, and
 * TempFolder.WaitUntil polls for their effect.
 */
using CloudExport.Common;
using CloudExport.Common.Extensions;
using CloudExport.Common.Models;
using CloudExport.DBLayer.Entities;
using CloudExport.DBLayer.Repositories;
using Xunit;

namespace CloudExport.Tests;

/// <summary>
/// 003 on a SQLite file in a temp folder, through DBWriter and the repositories as 002 and 027 call them
/// </summary>
public class DBLayerTests : IDisposable
{
    private readonly TempFolder folder = new();
    private readonly string connectionString;
    private readonly DBWriter db;

    public DBLayerTests()
    {
        // The folder for the database file is created before DBWriter gets the path.
        Directory.CreateDirectory(Path.Combine(folder.Path, "db"));
        connectionString = $"Data Source={Path.Combine(folder.Path, "db", "cloudexport.db")}";
        db = new DBWriter(connectionString);
    }

    public void Dispose() => folder.Dispose();

    /// <summary>
    /// For each connection c, a unit named "Unit c" with UId "UID-c" and the channels CH1 and CH2;
    /// its ids are set only when the job is stored.
    /// </summary>
    internal static Job NewJob(string name, params string[] connections)
    {
        var units = connections.Select(c => new Unit(c, "Unit " + c, "UID-" + c, new List<Channel>
        {
            new Channel("CH1", "Pressure", "bar", true, false),
            new Channel("CH2", "Rate", "bbl/min", true, true),
        })).ToList();
        return new Job(name, Job.JobTypes.Job, units);
    }

    /// <summary>
    /// Migrates, stores the job and returns it with the ids the database gave it.
    /// </summary>
    private async Task<Job> NewJobInDb(string name, params string[] connections)
    {
        Assert.True(db.ApplyMigration());
        var job = NewJob(name, connections);
        Assert.True(await db.CreateNewJobAsync(job));
        return job;
    }

    [Fact]
    public async Task MigrationCreatesTheSchemaAndCanRunAgain()
    {
        await db.ConnectAsync();
        Assert.True(db.IsRunning);
        Assert.True(db.ApplyMigration());
        // A second migration on an existing schema must also succeed.
        Assert.True(db.ApplyMigration());
        Assert.Equal(0, await new JobRepository(connectionString).JobCountAll());
    }

    [Fact]
    public async Task JobIsStoredWithItsUnitsAndChannelsAndNewUnitsAreAdded()
    {
        var job = await NewJobInDb("Job 1", "COM1", "COM2");

        var units = new UnitRepository(connectionString);
        var stored = await new JobRepository(connectionString).ReadJobById(job.Id);
        Assert.Equal("Job 1", stored.Name);
        Assert.Equal(job.JobId, stored.JobId);
        Assert.Equal(2, (await units.ReadUnitList(job.Id)).Count());
        // Units are found by connection text, here "COM2".
        var unit = await units.ReadUnitByConnection("COM2");
        Assert.Equal("UID-COM2", unit.UId);
        var channels = (await new ChannelRepository(connectionString).ReadChannelList(unit.Id)).ToList();
        Assert.Equal(new[] { "CH1", "CH2" }, channels.Select(c => c.ChannelUId).OrderBy(x => x));

        // A unit found later is added once; the ones already there are not repeated
        job.Units.Add(NewJob("", "COM3").Units[0]);
        Assert.True(await db.AddUnitsToJobAsync(job));
        // COM1 and COM2 are not stored again, so three units remain.
        Assert.Equal(new[] { "COM1", "COM2", "COM3" }, (await units.ReadUnitList(job.Id)).Select(u => u.Connection).OrderBy(x => x));
    }

    [Fact]
    public async Task ChannelDataGivesLastValuesIntervalsAndTheJobStopTime()
    {
        var job = await NewJobInDb("Job 1", "TCP1");
        var channelIds = job.Units[0].Channels.Select(c => c.Id).ToList();
        // Three samples per channel at t0, t0 + 1000 and t0 + 2000, with value id * 10 + s;
        // channel id 1 at s = 2 stores 12.
        var t0 = DateTime.UtcNow.AddMinutes(-1).ToUnixTime();

        for (int s = 0; s < 3; s++)
            Assert.True(await db.WriteChannelsDataAsync(channelIds.Select(id => new ChannelData(id, t0 + s * 1000, id * 10 + s)).ToList(), job));
        // Writing data grows the job's size in memory; UpdateJobSizeAsync stores it.
        Assert.True(job.SizeBytes > 0);
        Assert.True(await db.UpdateJobSizeAsync(job));

        var channelData = new ChannelDataRepository(connectionString);
        var last = (await channelData.ReadLastValuesByJobAndUnitIds(job.Id)).OrderBy(c => c.ChannelId).ToList();
        Assert.Equal(channelIds, last.Select(c => c.ChannelId));
        // The last value of each channel is its third sample, at t0 + 2000.
        Assert.All(last, c => Assert.Equal(t0 + 2000, c.Timestamp));
        Assert.Equal(channelIds[0] * 10 + 2, last[0].Value);
        Assert.Equal("Unit TCP1", last[0].UnitName);

        var interval = await channelData.ReadChannelDataByChannelIdsAndInterval(channelIds, t0, t0 + 2000);
        // Two channels times three samples makes six rows; four come back, so one end of the
        // interval is left out.
        Assert.Equal(4, interval.Count());

        // After a restart the job that was not closed gets its last data time as stop time
        await db.UpdateJobsStopTimeAsync();
        var stored = await new JobRepository(connectionString).ReadJobById(job.Id);
        // The stored stop time is marked UTC before converting to compare it with t0 + 2000.
        Assert.Equal(t0 + 2000, DateTime.SpecifyKind(stored.StopTime.Value, DateTimeKind.Utc).ToUnixTime());
    }

    [Fact]
    public async Task JobPropertiesAreUpsertedAndDeleted()
    {
        var job = await NewJobInDb("Job 1", "COM1");
        var properties = new JobPropertiesRepository(connectionString);

        Assert.True(await db.UpsertJobPropertyAsync(new JobProperty(job.Id, "Well", "A-1", "well")));
        // The same job and name update the existing row, so one row holding "A-2" is left.
        Assert.True(await db.UpsertJobPropertyAsync(new JobProperty(job.Id, "Well", "A-2", "well")));
        var stored = Assert.Single(await properties.ReadJobProperties(job.Id));
        Assert.Equal("A-2", stored.Value);

        // A removed property no longer comes back from ReadJobProperties.
        Assert.True(await db.RemoveJobPropertyByIdAsync(stored.Id));
        Assert.Empty(await properties.ReadJobProperties(job.Id));

        // Upserting a property that is marked deleted keeps it deleted
        Assert.True(await db.UpsertJobPropertyAsync(new JobProperty(job.Id, "Well", "A-3", "well") { IsDeleted = 1 }));
        Assert.Empty(await properties.ReadJobProperties(job.Id));
        // GetNewerByJobIdentifier still returns rows marked deleted, with IsDeleted set to 1.
        Assert.Contains(await properties.GetNewerByJobIdentifier(job.Id, 0), p => p.Value == "A-3" && p.IsDeleted == 1);
    }

    [Fact]
    public async Task GpsDataIsReadAndOnlyOldRowsArePurged()
    {
        Assert.True(db.ApplyMigration());
        var now = DateTime.UtcNow;
        // Rows 3, 2 and 0 days old, with latitudes 51.2, 50.2 and 48.2.
        foreach (var days in new[] { 3, 2, 0 })
            Assert.True(await db.WriteGPSDataAsync(new GPSData(now.AddDays(-days).ToUnixTime(), 48.2 + days, 16.3)));

        var gps = new GPSDataRepository(connectionString);
        // The last coordinates are those of the newest row, 0 days old, latitude 48.2.
        Assert.Equal(48.2, (await gps.ReadLastGPSCoords()).Latitude);

        // The cutoff one day back removes the 3- and 2-day rows and keeps the current one.
        Assert.True(await db.RemoveGPSDataOlderThanWithLimitAsync(now.AddDays(-1)));
        var left = Assert.Single(await gps.ReadGPSCoordsGreaterThanTimestampWithLimit(0));
        Assert.Equal(now.ToUnixTime(), left.Timestamp);
    }

    [Fact]
    public async Task LogIsWrittenInTheBackground()
    {
        Assert.True(db.ApplyMigration());
        // WriteLog returns at once; the row appears later, so the test polls for it.
        db.WriteLog(new LogEntry(LogEntry.MessageIds.Configuration, LogEntry.LogLevels.Warning, LogEntry.LogSources.Config, "no AppConfig"));

        var logs = new LogsRepository(connectionString);
        Assert.True(await TempFolder.WaitUntil(async () => (await logs.GetLogs())?.Any() == true));
        var log = Assert.Single(await logs.GetLogs());
        // The log level is stored as its name.
        Assert.Equal("Warning", log.LogLevel);
        Assert.Equal("no AppConfig", log.MessageText);
    }

    [Fact]
    public async Task OldJobsAreMarkedAndRemovedWhileTheRemovalTaskGoesOn()
    {
        var oldJob = await NewJobInDb("Old", "COM1");
        var newJob = NewJob("New", "COM1");
        Assert.True(await db.CreateNewJobAsync(newJob));
        foreach (var job in new[] { oldJob, newJob })
        {
            Assert.True(await db.WriteChannelsDataAsync(job.Units[0].Channels.Select(c => new ChannelData(c.Id, DateTime.UtcNow, 1)).ToList(), job));
            // The old job stopped three days ago, past the two-day limit; the new one stops now.
            job.StopTime = DateTime.UtcNow.AddDays(job == oldJob ? -3 : 0);
            Assert.True(await db.UpdateJobAsync(job));
        }

        var removing = new List<int>();
        // The event is expected once, with the old job's id only.
        db.JobRemoving += id => removing.Add(id);
        var configs = new Configs { AppConfig = new AppConfig() };
        configs.AppConfig.JobSettings.AutoDeletingOldJobs = true;
        configs.AppConfig.JobSettings.RemoveJobsOlderThanDays = 2;
        // The removal loop is started without awaiting and is still running at the end of the
        // test.
        var removal = Task.Run(() => db.RunDataRemovalAsync(configs));

        var jobs = new JobRepository(connectionString);
        // The removed job's row is still read by id with the Deleted state, while ReadJobList
        // leaves it out.
        Assert.True(await TempFolder.WaitUntil(async () => (await jobs.ReadJobById(oldJob.Id)).DeletingState == (int)Job.DeletingStates.Deleted));
        Assert.Equal(new[] { oldJob.Id }, removing);
        Assert.Empty(await new UnitRepository(connectionString).ReadUnitList(oldJob.Id));
        Assert.Equal(new[] { newJob.Id }, (await jobs.ReadJobList()).Select(j => j.Id));
        // The new job keeps the last values of its two channels.
        Assert.Equal(2, (await new ChannelDataRepository(connectionString).ReadLastValuesByJobAndUnitIds(newJob.Id)).Count());
        Assert.True(db.IsReady);
        Assert.False(removal.IsCompleted);
    }

    [Fact]
    public async Task FullDatabaseSetsTheWriteLock()
    {
        Assert.True(db.ApplyMigration());
        double? reported = null;
        db.FreeSpaceErrorStateChanged += usage => reported = usage;
        // A 0.01 MB limit, which the migrated file is expected to fill past 98 percent.
        var configs = new Configs { HardwareConfig = new HardwareConfig { MaxDBSizeMB = 0.01 } };
        var monitor = Task.Run(() => db.RunDBMonitorAsync(configs));

        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(db.FreeSpaceErrorActive)));
        Assert.True(db.WriteLock);
        Assert.True(reported > 98);
        // While the write lock is set, creating a job fails and writes nothing, so the job count
        // stays 0.
        Assert.False(await db.CreateNewJobAsync(NewJob("Job 1", "COM1")));
        Assert.Equal(0, await new JobRepository(connectionString).JobCountAll());
        // The monitor loop keeps running after the lock is set.
        Assert.False(monitor.IsCompleted);
    }
}
