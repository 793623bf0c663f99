/*
 * Tests the DB helpers that build SQL Server connection strings, table names, job identifiers,
 * server lists and INSERT text, and how DB reads behave when no server is reachable. Most tests
 * pass fixed inputs and compare the exact strings or objects that come back. Only the last test
 * points a DB at an unreachable instance and limits how long its failed reads may take.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using dmslib;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Dms.Tests
{
    public class DBTests
    {
        /// <summary>
        /// Shared settings for the connection-string and SQL-text tests. The semicolon in the
        /// password checks that the password comes back whole through SqlConnectionStringBuilder
        /// rather than splitting the string.
        /// </summary>
        static readonly MainData mainData = new MainData()
        {
            myIp = "127.0.0.1",
            SQLServerName = "DMSSQL",
            SQLDatabaseName = "DMS",
            SQLAdminName = "dms",
            SQLAdminPassword = "pw;x"
        };

        [Fact]
        public void ConnectionStringsPointAtTheServerInstanceAndDatabase()
        {
            // Parsing the result compares keyword values, not raw text, so keyword order and
            // quoting do not matter. The data source is myIp, a backslash and SQLServerName.
            SqlConnectionStringBuilder local = new SqlConnectionStringBuilder(DB.GetConnectionString(mainData));
            Assert.Equal("127.0.0.1\\DMSSQL", local.DataSource);
            Assert.Equal("DMS", local.InitialCatalog);
            Assert.Equal("dms", local.UserID);
            Assert.Equal("pw;x", local.Password);

            // The overload that takes an address replaces only the host; the instance name still
            // comes from mainData.
            SqlConnectionStringBuilder remote = new SqlConnectionStringBuilder(DB.GetConnectionString("10.1.1.5", mainData));
            Assert.Equal("10.1.1.5\\DMSSQL", remote.DataSource);

            // An empty user name and password give integrated security and an empty catalog.
            SqlConnectionStringBuilder created = new SqlConnectionStringBuilder(DB.CreateConnectionString("srv", "", "", ""));
            Assert.Equal("srv", created.DataSource);
            Assert.True(created.IntegratedSecurity);
            Assert.Equal("", created.InitialCatalog);
        }

        [Fact]
        public void NamesAndIdentifiers()
        {
            // A table name is the job identifier, a fixed middle part and a suffix: the
            // generated-table id gives GEN, and a channel table ends in the unit connection.
            Assert.Equal("20260314_091502_Data_GEN", DB.GetDataTableName("20260314_091502", Constants.GENERATED_TABLE_ID));
            Assert.Equal("20260314_091502_Channels_3", DB.GetChannelTableName("20260314_091502", "3"));

            // The identifier is the time as yyyyMMdd_HHmmss, 15 characters, and it parses back to
            // the same second; any other text gives DateTime.MinValue.
            string identifier = DB.GetIdentifier(new DateTime(2026, 3, 14, 9, 15, 2));
            Assert.Equal("20260314_091502", identifier);
            // 026 takes the job id as the first 15 characters of a unit-list table name
            Assert.Equal(identifier, (identifier + "_UnitList").Remove(15));
            Assert.Equal(new DateTime(2026, 3, 14, 9, 15, 2), DB.DateTimeFromIdentifier(identifier));
            Assert.Equal(DateTime.MinValue, DB.DateTimeFromIdentifier("not a job"));
        }

        [Fact]
        public void ServerListHoldsEachServerOnce()
        {
            List<ServerIpAndPortType> list = DB.GetServerList("PC1", "10.0.0.1", "", new List<string>() { "10.0.0.2", "10.0.0.1", "pc1" }, "DMSSQL");

            Assert.Equal(new[] { "10.0.0.1", "PC1", "10.0.0.2" }, list.ConvertAll(x => x.ip));
            Assert.All(list, x => Assert.Equal("DMSSQL", x.port));
        }

        [Fact]
        public void SqlTextOfDataRows()
        {
            DB db = new DB(mainData);
            // Each name is bracketed with any ] doubled, as SQL Server quotes identifiers; with
            // true, every column is followed by a copy ending in _1.
            Assert.Equal("[P],[P_1],[Q]]x],[Q]]x_1]", db.PrepareChannelNamesString(new List<string>() { "P", "Q]x" }, true));
            Assert.Equal("[P],[Q]]x]", db.PrepareChannelNamesString(new List<string>() { "P", "Q]x" }, false));

            DateTime dt = new DateTime(2026, 1, 2, 3, 4, 5, 600);
            // The time is quoted in ISO form with milliseconds, floats use a dot, and NaN becomes
            // NULL.
            Assert.Equal("'2026-01-02T03:04:05.600',1.5,NULL", db.PrepareDataString(dt, new[] { 1.5f, float.NaN }));
            // The column list has [DateTime] and both copies of each channel, so each value is
            // written twice.
            Assert.Equal("INSERT INTO [J_Data_BHC] ([DateTime],[BHP],[BHP_1],[Rate],[Rate_1]) VALUES ('2026-01-02T03:04:05.600',250.25,250.25,-3,-3)",
                db.PrepareSQLInsertQuery("J_Data_BHC", dt, new[] { 250.25f, -3f }, new[] { "BHP", "Rate" }));
        }

        [Fact]
        public void SelectedChannelsBecomeAChannelListAndMoveToAnotherJob()
        {
            ChannelType p = new ChannelType() { name = "P", unit = "bar", nameUser = "Pressure", isSelected = true, A0 = 100000 };
            ChannelType q = new ChannelType() { name = "Q", unit = "m³/min" };
            DatabaseType database = new DatabaseType() { ip = "10.0.0.1", port = "DMSSQL" };
            database.jobList.Add(new JobType() { identifier = "J1", name = "Job 1", roleInSystem = RoleInSystem.Client });
            database.jobList[0].unitList.Add(new UnitType() { connection = "2", name = "Pump", channelList = new List<ChannelType>() { q, p } });

            // Only channels with isSelected set become entries, so q is left out. Each entry
            // gathers fields from its server, job, unit and channel.
            List<ChannelViewType> channels = DB.ConvertToChannelList(new List<DatabaseType>() { database });

            ChannelViewType c = Assert.Single(channels);
            Assert.Equal(("10.0.0.1", "DMSSQL", "J1", "Job 1", "2", "Pump", "P", "bar", "Pressure", 100000d, RoleInSystem.Client),
                (c.serverIp, c.serverPort, c.identifier, c.jobName, c.unitConnection, c.unitName, c.channelName, c.channelUnitName, c.channelNameUser, c.A0, c.serverRoleInSystem));

            // The entries are changed in place, which is why c itself shows the new server and
            // job.
            DB.RenameServerAndJobIdInChannelList(channels, "10.0.0.9", "OTHER", "J2");
            Assert.Equal(("10.0.0.9", "OTHER", "J2"), (c.serverIp, c.serverPort, c.identifier));
        }

        [Fact]
        public void WithoutAServerReadsFailQuietly()
        {
            // With an empty server name the connection cannot open, and the reads below must
            // report failure through their results instead of throwing.
            MainData noServer = new MainData() { myIp = "127.0.0.1", SQLServerName = "", SQLAdminName = "sa", mainDirectoryPath = System.IO.Path.GetTempPath() };
            DB db = new DB(noServer);
            Stopwatch sw = Stopwatch.StartNew();

            bool exists = true;
            // Only the return value is checked, not what is left in exists.
            Assert.False(db.CheckIfTableExists("JobList", ref exists));
            Assert.Empty(db.ReadJobList());
            Assert.Null(db.ReadLastJob());
            // A failed line read returns false, an empty value list and record id 0.
            Assert.False(db.ReadDataLineAllChannels(0, new List<ChannelViewType>() { new ChannelViewType() { identifier = "J", unitConnection = "1", channelName = "P" } },
                false, out List<float> data, out _, out int recordId, out _));
            Assert.Empty(data);
            Assert.Equal(0, recordId);
            // The time limit stops failing connection attempts from holding up the test run.
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30));
        }
    }
}
