/*
 * Reads stored log entries asynchronously, given an integer limit.
 */
using CloudExport.DBLayer.Entities;

namespace CloudExport.DBLayer.Repositories.Interfaces;

public interface ILogsRepository
{
    Task<IEnumerable<LogEntry>> GetLogs(int limit);
}
