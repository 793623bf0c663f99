/*
 * Reads summary figures from one unit's data table for a job, whose name is the job identifier,
 * then "_Data_", then the unit connection. Both queries go through the Repository helpers, which
 * open a fresh connection for each call, and return the row count and the newest DateTime value.
 */
using System;
using System.Threading.Tasks;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.DbLayer.Repositories.Interfaces;

namespace dmsCloudService.DbLayer.Repositories
{
    public class AggregationRepository : Repository, IAggregationRepository
    {
        public AggregationRepository(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Counts every row in the table, so an empty table yields 0.
        /// </summary>
        public async Task<int> GetRecordCountByUnit(string jobIdentifier, string unitConnection)
        {
            var sql = "select count(*) " +
                      $"from [{EscapeIdentifier(jobIdentifier)}_Data_{EscapeIdentifier(unitConnection)}]";

            return await LoadSingleAsync<int>(sql);
        }

        /// <summary>
        /// max over an empty table returns NULL, which is why the result is nullable and comes back
        /// as null rather than a default date.
        /// </summary>
        public async Task<DateTime?> GetLatestTimestampByUnit(string jobIdentifier, string unitConnection)
        {
            var sql = "select max(DateTime) " +
                      $"from [{EscapeIdentifier(jobIdentifier)}_Data_{EscapeIdentifier(unitConnection)}]";

            return await LoadSingleAsync<DateTime?>(sql);
        }

        /// <summary>
        /// Doubles each closing bracket so that a name such as a]b becomes a]]b inside [ ] quoting;
        /// a null value stays null.
        /// </summary>
        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("]", "]]");
        }
    }
}
