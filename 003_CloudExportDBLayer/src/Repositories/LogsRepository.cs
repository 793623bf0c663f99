/*
 * Reads the most recent entries from the logdata table, newest first.
 */
namespace CloudExport.DBLayer.Repositories
{
    using CloudExport.DBLayer.Entities;
    using CloudExport.DBLayer.Repositories.Interfaces;
    using System.Threading.Tasks;

    public class LogsRepository : Repository, ILogsRepository
    {
        private const string READ_LAST_LOGS = @"SELECT * FROM logdata order by Timestamp desc limit @limit";

        public LogsRepository(string connectionString) : base(connectionString)
        {  }

        /// <summary>
        /// The limit is a bound parameter, so the default returns up to 5000 entries.
        /// </summary>
        public async Task<IEnumerable<LogEntry>> GetLogs(int limit = 5000)
        {
            return await this.ReadAsync<LogEntry>(READ_LAST_LOGS, 
                new { limit });
        }
    }
}
