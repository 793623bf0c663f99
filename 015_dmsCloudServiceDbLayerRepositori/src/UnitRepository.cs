/*
 * Reads and inserts rows of a job's unit list table, named job identifier + "_UnitList", with one
 * row per connected unit. The table name is escaped into the SQL text and the column values are
 * bound as Dapper parameters.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.DbLayer.Repositories.Interfaces;

namespace dmsCloudService.DbLayer.Repositories
{
    public class UnitRepository : Repository, IUnitRepository
    {
        /// <summary>
        /// {0} receives the bracketed table name built in InsertUnit.
        /// </summary>
        private const string InsertUnitSql = @"
            insert into [dbo].{0}
            ([Connection],[Manufacturer],[Name],[NameUser],[ChannelList],[UID])
            values
            (@Connection, @Manufacturer, @Name, @NameUser, @ChannelList, @UId);";

        public UnitRepository(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Returns every unit row of the job, one per connection that was inserted.
        /// </summary>
        public async Task<IEnumerable<Unit>> GetUnitsByJobIdentifier(string identifier)
        {
            return await LoadCollectionAsync<Unit>("select * " +
                                                   $"from [{EscapeIdentifier(identifier)}_UnitList]");
        }

        /// <summary>
        /// Connection is matched exactly; no row gives null, and several rows with the same
        /// connection make the call throw.
        /// </summary>
        public async Task<Unit> GetUnitByJobIdentifierAndConnection(string identifier, string connection)
        {
            return await LoadSingleAsync<Unit>("select * " +
                                               $"from [{EscapeIdentifier(identifier)}_UnitList] " +
                                               "where Connection = @Connection",
                                               new { Connection = connection });
        }

        public async Task InsertUnit(string identifier, string connection, string manufacturer, string name,
            string nameUser, string channelList, string uId)
        {
            var sql = string.Format(InsertUnitSql, $"[{EscapeIdentifier(identifier)}_UnitList]");

            // Null text inputs are stored as empty strings. ChannelList is built from the
            // connection: DC gives DC.txt, and a null connection gives .txt while Connection
            // itself is stored empty.
            await ExecuteAsync(sql, new
            {
                Connection = connection ?? string.Empty,
                Manufacturer = manufacturer ?? string.Empty,
                Name = name ?? string.Empty,
                NameUser = nameUser ?? string.Empty,
                ChannelList = $"{connection}.txt",
                UId = uId ?? string.Empty
            });
        }

        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("]", "]]");
        }
    }
}
