/*
 * Reads rows from the gpsdata table through the shared Repository helpers: either the newest fix,
 * or the fixes after a given timestamp, capped by a row limit.
 */
namespace CloudExport.DBLayer.Repositories
{
    using CloudExport.DBLayer.Entities;
    using CloudExport.DBLayer.Repositories.Interfaces;
    using System.Threading.Tasks;

    public class GPSDataRepository : Repository, IGPSRepository
    {
        private const int DEFAULT_LIMIT = 5000;

        private const string READ_LAST_GPSCOORDS = @"SELECT * FROM gpsdata order by Timestamp desc limit 1";

        private const string READ_GPSCOORDS_GREATER_THAN_TIMESTAMP = @"SELECT * FROM gpsdata where Timestamp > @timestamp";


        public GPSDataRepository(string connectionString) : base(connectionString)
        {  }

        /// <summary>
        /// Returns the row with the largest Timestamp, or null when the table is empty or the read
        /// fails.
        /// </summary>
        public async Task<GPSData?> ReadLastGPSCoords()
        {
            return await this.ReadAsyncFirstOrDefault<GPSData>(READ_LAST_GPSCOORDS);
        }

        public async Task<IEnumerable<GPSData>> ReadGPSCoordsGreaterThanTimestampWithLimit(long timestamp, int limit = DEFAULT_LIMIT)
        {
            // The limit is written into the SQL text, so the default gives "... Timestamp >
            // @timestamp limit 5000", while timestamp stays a bound parameter; the comparison is
            // strict, so a row at exactly that timestamp is skipped.
            string query = $"{READ_GPSCOORDS_GREATER_THAN_TIMESTAMP} limit {limit}";

            return await this.ReadAsync<GPSData>(query, 
                new { timestamp});
        }
    }
}
