/*
 * Declares two queries on one unit of a job: how many records it has, and its latest timestamp,
 * which may be null.
 */
using System;
using System.Threading.Tasks;

namespace dmsCloudService.DbLayer.Repositories.Interfaces
{
    public interface IAggregationRepository
    {
        Task<int> GetRecordCountByUnit(string jobIdentifier, string unitConnection);

        Task<DateTime?> GetLatestTimestampByUnit(string jobIdentifier, string unitConnection);
    }
}
