/*
 * Runs one end-to-end check of the MySQL path against a live server. It drops every table, lets
 * DBWriter migrate twice, then writes a job, channel values, job properties and GPS points, and
 * reads them back through separate repositories. The steps depend on their order, since each read
 * expects exactly the rows that the earlier writes left.
 */
using CloudExport.Common.Extensions;
using CloudExport.DBLayer.Entities;
using CloudExport.DBLayer.Repositories;
using MySqlConnector;
using Xunit;

namespace CloudExport.Tests;

/// <summary>
/// The MySQL path of 003 on the MariaDB server that .ci/run starts on 127.0.0.1
/// (database cloudexportdb, user cloudexport; CLOUDEXPORT_MYSQL overrides the connection string)
/// </summary>
public class MySqlTests
{
    private static readonly string ConnectionString = Environment.GetEnvironmentVariable("CLOUDEXPORT_MYSQL")
        ?? "Server=127.0.0.1;Port=3306;Database=cloudexportdb;Uid=cloudexport;Pwd=cloudexport";

    [Fact]
    public async Task MigrationJobDataPropertiesAndGpsPurgeOnMariaDb()
    {
        await using (var connection = new MySqlConnection(ConnectionString))
        {
            await connection.OpenAsync();
            // Dropping every table, schemaversions included, makes ApplyMigration start from an
            // empty schema on each run, so rows left from earlier runs can't change the counts
            // asserted below.
            using var drop = new MySqlCommand("DROP TABLE IF EXISTS channeldata, channels, units, jobs, gpsdata, logdata, jobproperties, schemaversions", connection);
            await drop.ExecuteNonQueryAsync();
        }

        var db = new DBWriter(ConnectionString);
        Assert.Equal(Repository.DatabaseTypes.MySQL, db.DbType);
        Assert.True(db.ApplyMigration());
        // A second ApplyMigration must also return true, so migrating an already migrated database
        // has to be accepted.
        Assert.True(db.ApplyMigration());

        var job = DBLayerTests.NewJob("Job 1", "COM1");
        Assert.True(await db.CreateNewJobAsync(job));
        var channelIds = job.Units[0].Channels.Select(c => c.Id).ToList();
        var t0 = DateTime.UtcNow.ToUnixTime();
        Assert.True(await db.WriteChannelsDataAsync(channelIds.Select(id => new ChannelData(id, t0, 1.5f)).ToList(), job));
        // The second batch is stamped t0 + 1000 in ToUnixTime units, so the last values read back
        // must all be 2.5 rather than 1.5.
        Assert.True(await db.WriteChannelsDataAsync(channelIds.Select(id => new ChannelData(id, t0 + 1000, 2.5f)).ToList(), job));

        var last = await new ChannelDataRepository(ConnectionString).ReadLastValuesByJobAndUnitIds(job.Id);
        Assert.Equal(2, last.Count());
        Assert.All(last, c => Assert.Equal(2.5f, c.Value));

        // A job without channels gives no values (MySQL refuses "IN ()")
        var empty = new Job("Empty", Job.JobTypes.Job, new List<Unit>());
        Assert.True(await db.CreateNewJobAsync(empty));
        Assert.Empty(await new ChannelDataRepository(ConnectionString).ReadLastValuesByJobAndUnitIds(empty.Id));

        Assert.True(await db.UpsertJobPropertyAsync(new JobProperty(job.Id, "Well", "A-1", "well")));
        // Upserting the same name twice must leave a single property holding the later value, A-2.
        Assert.True(await db.UpsertJobPropertyAsync(new JobProperty(job.Id, "Well", "A-2", "well")));
        Assert.Equal("A-2", Assert.Single(await new JobPropertiesRepository(ConnectionString).ReadJobProperties(job.Id)).Value);

        Assert.True(await db.WriteGPSDataAsync(new GPSData(DateTime.UtcNow.AddDays(-3).ToUnixTime(), 48.2, 16.3)));
        Assert.True(await db.WriteGPSDataAsync(new GPSData(t0, 48.3, 16.4)));
        // The cut-off is one day back, so only the point from three days ago is removed; the point
        // at t0 stays and is the single row read from timestamp 0.
        Assert.True(await db.RemoveGPSDataOlderThanWithLimitAsync(DateTime.UtcNow.AddDays(-1)));
        Assert.Equal(t0, Assert.Single(await new GPSDataRepository(ConnectionString).ReadGPSCoordsGreaterThanTimestampWithLimit(0)).Timestamp);

        Assert.True(await new DbInfoRepository(ConnectionString).GetDbSizeBytesAsync() > 0);
    }
}
