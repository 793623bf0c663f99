/*
 * Reads and inserts channel definitions stored in a table for each job and unit, named job
 * identifier + "_Channels_" + unit connection. The table name is placed in the SQL text after
 * bracket escaping, while the channel values are passed as Dapper parameters, and each call runs
 * on its own connection through Repository.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.DbLayer.Repositories.Interfaces;

namespace dmsCloudService.DbLayer.Repositories
{
    public class ChannelRepository : Repository, IChannelRepository
    {
        /// <summary>
        /// {0} takes the bracketed table name; the four values are bound by name from the anonymous
        /// object.
        /// </summary>
        private const string InsertChannelSql = @"
            insert into [dbo].{0}
            ([Name],[Unit],[NameUser],[Parameters])
            values
            (@Name, @Unit, @NameUser, @Parameters);";

        public ChannelRepository(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Returns every row of the channels table, in whatever order the database produces.
        /// </summary>
        public async Task<IEnumerable<Channel>> GetUnitChannels(string jobIdentifier, string unitConnection)
        {
            return await LoadCollectionAsync<Channel>("select * " +
                                                      $"from [{EscapeIdentifier(jobIdentifier)}_Channels_{EscapeIdentifier(unitConnection)}]");
        }

        /// <summary>
        /// Uses QuerySingleOrDefault, so no match gives null and more than one row with the same
        /// Name makes the call throw.
        /// </summary>
        public async Task<Channel> GetUnitChannelByName(string jobIdentifier, string unitConnection, string channelName)
        {
            return await LoadSingleAsync<Channel>("select * " +
                                                  $"from [{EscapeIdentifier(jobIdentifier)}_Channels_{EscapeIdentifier(unitConnection)}] " +
                                                  "where Name = @Name",
                                                  new { Name = channelName });
        }

        public async Task InsertChannel(string jobIdentifier, string unitConnection, string name, string unit,
            string? nameUser, string? parameters)
        {
            var sql = string.Format(InsertChannelSql, $"[{EscapeIdentifier(jobIdentifier)}_Channels_{EscapeIdentifier(unitConnection)}]");

            // Null inputs become empty strings before binding, so an omitted nameUser or
            // parameters is stored as empty text rather than NULL.
            await ExecuteAsync(sql, new
            {
                Name = name ?? string.Empty,
                Unit = unit ?? string.Empty,
                NameUser = nameUser ?? string.Empty,
                Parameters = parameters ?? string.Empty
            });
        }

        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("]", "]]");
        }
    }
}
