/*
 * Creates and drops the tables that belong to one job: a unit list, an events table, a job
 * properties table, and for each unit a channels table plus a data table whose columns come from
 * the channel names. Create statements are T-SQL templates filled with the escaped job identifier
 * and unit connection. The drop path first asks sys.tables for the matching names and then runs
 * each generated DROP statement on its own. The other repositories in this document read and write
 * these tables under the same naming scheme, so they depend on the matching create call having
 * run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dmsCloudService.DbLayer.Repositories.Interfaces;

namespace dmsCloudService.DbLayer.Repositories
{
    public class ImportRepository : Repository, IImportRepository
    {
        /// <summary>
        /// {0} is the escaped job identifier; ID is an identity column and the clustered primary
        /// key, as in every template below.
        /// </summary>
        private const string CreateUnitListTableSql = @"
            CREATE TABLE [dbo].[{0}_UnitList](
                [ID] [int] IDENTITY(1,1) NOT NULL,
                [Connection] [nvarchar](100) NOT NULL,
                [Manufacturer] [nvarchar](100) NOT NULL,
                [Name] [nvarchar](100) NOT NULL,
                [NameUser] [nvarchar](500) NULL,
                [channelList] [nvarchar](100) NOT NULL,
                [UID] [nvarchar](100) NULL,
            PRIMARY KEY CLUSTERED 
            (
                [ID] ASC
            )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
            ) ON [PRIMARY]";

        /// <summary>
        /// {0} is the job identifier and {1} the unit connection, which gives the _Channels_ name
        /// that ChannelRepository queries.
        /// </summary>
        private const string CreateChannelsTableSql = @"
            CREATE TABLE [dbo].[{0}_Channels_{1}](
                [ID] [int] IDENTITY(1,1) NOT NULL,
                [Name] [nvarchar](max) NOT NULL,
                [Unit] [nvarchar](max) NOT NULL,
                [NameUser] [nvarchar](max) NULL,
                [Parameters] [nvarchar](max) NULL,
            PRIMARY KEY CLUSTERED 
            (
                [ID] ASC
            )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
            ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]";

        /// <summary>
        /// {2} receives the channel columns built in CreateChannelDataTables; with no channels it
        /// is empty and the table holds only ID and DateTime.
        /// </summary>
        private const string CreateDataTableSql = @"
            CREATE TABLE [dbo].[{0}_Data_{1}](
                [ID] [int] IDENTITY(1,1) NOT NULL,
                [DateTime] [datetime] NOT NULL,
                {2}
            PRIMARY KEY CLUSTERED 
            (
                [ID] ASC
            )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
            ) ON [PRIMARY]";

        /// <summary>
        /// Column widths limit what an event can hold: EventText up to 200 characters and
        /// Parameters up to 20.
        /// </summary>
        private const string CreateEventsTableSql = @"
            CREATE TABLE [dbo].[{0}_Events](
                [ID] [int] IDENTITY(1,1) NOT NULL,
                [DateTime] [datetime] NOT NULL,
                [EventText] [nvarchar](200) NOT NULL,
                [Parameters] [nvarchar](20) NULL,
                [TypeOfEvent] [int] NULL,
                [EventState] [int] NULL,
                [MessageCode] [int] NULL,
                [SenderMessageID] [int] NULL,
                [SenderName] [nvarchar](100) NULL,
                [SenderUID] [nvarchar](100) NULL,
                [SenderDateTimeUTC] [datetime] NULL,
                [ModificationDateTimeUTC] [datetime] NULL,
                [IsDeleted] [bit] NULL,
            PRIMARY KEY CLUSTERED 
            (
                [ID] ASC
            )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
            ) ON [PRIMARY]";

        /// <summary>
        /// Property_Name is required; the other property columns allow NULL.
        /// </summary>
        private const string CreateJobPropertiesTableSql = @"
            CREATE TABLE [dbo].[{0}_JobProperties](
                [ID] [int] IDENTITY(1,1) NOT NULL,
                [Property_Name] [nvarchar](100) NOT NULL,
                [Property_Value] [nvarchar](1000) NULL,
                [Property_Key] [nvarchar](100) NULL,
                [Internal] [bit] NULL,
                [IsDeleted] [bit] NULL,
                [ModificationDateTimeUTC] [datetime] NULL,
            PRIMARY KEY CLUSTERED 
            (
                [ID] ASC
            )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
            ) ON [PRIMARY]";

        /// <summary>
        /// Produces one DROP TABLE statement per matching table, quoted with QUOTENAME. The left()
        /// tests match by prefix: 10 and 6 are the lengths of _Channels_ and _Data_, so for job J1
        /// the table J1_Data_DC matches because its first 8 characters equal J1_Data_.
        /// </summary>
        private const string GenerateDropTableScriptsSql = @"
            select 'DROP TABLE ' + QUOTENAME(name) + ';' from sys.tables
            where name in (@JobIdentifier + '_UnitList', @JobIdentifier + '_Events', @JobIdentifier + '_JobProperties')
            or left(name, len(@JobIdentifier) + 10) = @JobIdentifier + '_Channels_'
            or left(name, len(@JobIdentifier) + 6) = @JobIdentifier + '_Data_'";

        public ImportRepository(string connectionString) : base(connectionString)
        {
        }

        public async Task CreateChannelDataTables(string jobIdentifier, string unitConnection,
            IEnumerable<string> channelNames)
        {
            // Each channel gets two nullable real columns, the channel and its _1 companion,
            // matching the layout that ChannelDataRepository.InsertData writes.
            var channelDataRecordSql = channelNames.Select(cn => $"[{EscapeIdentifier(cn)}] [real] NULL, [{EscapeIdentifier(cn)}_1] [real] NULL");

            // The channels table is created before the data table; if the first statement throws,
            // the second never runs.
            await ExecuteAsync(string.Format(CreateChannelsTableSql, EscapeIdentifier(jobIdentifier), EscapeIdentifier(unitConnection)));
            await ExecuteAsync(string.Format(CreateDataTableSql, EscapeIdentifier(jobIdentifier), EscapeIdentifier(unitConnection),
                string.Join(", ", channelDataRecordSql)));
        }

        public async Task CreateUnitListTable(string jobIdentifier)
        {
            await ExecuteAsync(string.Format(CreateUnitListTableSql, EscapeIdentifier(jobIdentifier)));
        }

        public async Task CreateEventsTable(string jobIdentifier)
        {
            await ExecuteAsync(string.Format(CreateEventsTableSql, EscapeIdentifier(jobIdentifier)));
        }

        public async Task CreateJobPropertiesTable(string jobIdentifier)
        {
            await ExecuteAsync(string.Format(CreateJobPropertiesTableSql, EscapeIdentifier(jobIdentifier)));
        }

        public async Task DropJobRelatedTables(string jobIdentifier)
        {
            // The DROP statements are fetched first; a null identifier is bound as an empty
            // string.
            var dropScripts = await LoadCollectionAsync<string>(GenerateDropTableScriptsSql,
                new { JobIdentifier = jobIdentifier ?? string.Empty });

            // Each statement runs as a separate command on its own connection, so a failure
            // partway leaves the earlier tables already dropped.
            foreach (var dropScript in dropScripts)
            {
                await ExecuteAsync(dropScript);
            }
        }

        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("]", "]]");
        }
    }
}
