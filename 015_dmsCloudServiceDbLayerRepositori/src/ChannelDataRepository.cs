/*
 * Reads and writes rows of a unit's data table, named job identifier + "_Data_" + unit connection,
 * where each channel is stored as its own column. Reads select ID, DateTime and the chosen channel
 * columns for rows newer than a time given by the caller, which is bound as the @LastRecordTime
 * parameter. Writes build a single insert row from two parallel sequences of channel names and
 * values. Table and column names are placed in the SQL text after bracket escaping, while the time
 * filter is passed as a Dapper parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.DbLayer.Repositories.Interfaces;

namespace dmsCloudService.DbLayer.Repositories
{
    public class ChannelDataRepository : Repository, IChannelDataRepository
    {
        /// <summary>
        /// Template slots: {0} is the bracketed table name, {1} the column list, {2} the timestamp
        /// text and {3} the value list; {1} and {3} must hold the same number of entries.
        /// </summary>
        private const string InsertChannelDataSql = @"
            insert into [dbo].{0}
            ([DateTime],{1})
            values
            ('{2}', {3});";

        /// <summary>
        /// {0} takes a table name that is already bracketed.
        /// </summary>
        private const string GetChannelDataCountSql = @"select count(*) from [dbo].{0}";

        public ChannelDataRepository(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Rows come back as dynamic objects because the set of selected columns depends on
        /// channelNames; a null lastRecordTime is bound as an empty string.
        /// </summary>
        public async Task<IEnumerable<object>> GetDataByChannelNames(string jobIdentifier, string unitConnection,
            IEnumerable<string> channelNames, string lastRecordTime)
        {
            return await LoadCollectionAsync<object>(
                BuildSql(jobIdentifier, unitConnection, channelNames),
                new { LastRecordTime = lastRecordTime ?? string.Empty });
        }

        /// <summary>
        /// Maps one channel column, aliased Value, onto ChannelData together with ID and DateTime.
        /// </summary>
        public async Task<IEnumerable<ChannelData>> GetDataByChannelName(string jobIdentifier, string unitConnection,
            string channelName, string lastRecordTime)
        {
            return await LoadCollectionAsync<ChannelData>(BuildSql(jobIdentifier, unitConnection, channelName),
                new { LastRecordTime = lastRecordTime ?? string.Empty });
        }

        public async Task InsertData(string jobIdentifier, string unitConnection, DateTime dateTime,
            IEnumerable<string> channelNames, IEnumerable<double> values)
        {
            // Each channel contributes two columns, the channel and its _1 companion: channel Temp
            // gives [Temp], [Temp_1].
            var channelsSql = channelNames.Select(cn => $"[{EscapeIdentifier(cn)}], [{EscapeIdentifier(cn)}_1]");
            // Each value is paired with NULL for the _1 column, and the invariant culture keeps a
            // dot as the decimal point, so 2.5 gives "2.5, NULL". Values are matched to channels
            // only by their position.
            var valuesSql = values.Select(v => $"{v.ToString(CultureInfo.InvariantCulture)}, NULL");

            // The timestamp is written as a quoted literal with millisecond precision.
            var sql = string.Format(InsertChannelDataSql,
                $"[{EscapeIdentifier(jobIdentifier)}_Data_{EscapeIdentifier(unitConnection)}]",
                string.Join(", ", channelsSql),
                dateTime.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                string.Join(", ", valuesSql));

            await ExecuteAsync(sql);
        }

        /// <summary>
        /// Counts all rows in the unit's data table, the same figure as
        /// AggregationRepository.GetRecordCountByUnit, but built through the format template.
        /// </summary>
        public async Task<int> GetRecordsCount(string jobIdentifier, string unitConnection)
        {
            return await LoadSingleAsync<int>(string.Format(GetChannelDataCountSql, $"[{EscapeIdentifier(jobIdentifier)}_Data_{EscapeIdentifier(unitConnection)}]"));
        }

        private string BuildSql(string jobIdentifier, string unitConnection, string channelName)
        {
            // The channel column is aliased Value so that any channel maps onto the same
            // ChannelData property.
            var sql = $"select [ID], [DateTime], [{EscapeIdentifier(channelName)}] Value " +
                      $"from [{EscapeIdentifier(jobIdentifier)}_Data_{EscapeIdentifier(unitConnection)}] " +
                      "where [DateTime] > @LastRecordTime";

            return sql;
        }

        private string BuildSql(string jobIdentifier, string unitConnection, IEnumerable<string> channelNames)
        {
            var columnNames = channelNames.Select(cn => $"[{EscapeIdentifier(cn)}]");
            // Channel columns are joined with commas in the order given; the trailing space keeps
            // room for conditions appended below.
            var sql = $"select [ID], [DateTime], {string.Join(',', columnNames)} from " +
                      $"[{EscapeIdentifier(jobIdentifier)}_Data_{EscapeIdentifier(unitConnection)}] " +
                      "where [DateTime] > @LastRecordTime ";

            // Only when the unit connection is exactly DC are rows with a null in any requested
            // channel dropped: channels A and B append "and [A] is not null and [B] is not null".
            if (unitConnection == "DC")
            {
                sql += $"{string.Join(' ', channelNames.Select(cn => $"and [{EscapeIdentifier(cn)}] is not null"))}";
            }

            return sql;
        }

        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("]", "]]");
        }

    }
}
