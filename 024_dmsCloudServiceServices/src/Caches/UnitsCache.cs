/*
 * Resolves a unit by its connection string, searching jobs newest first and caching the first
 * match per connection in a concurrent dictionary. Misses are not cached, so an unknown connection
 * repeats the whole search on each call. A null connection throws from TryGetValue.
 */
using System.Collections.Concurrent;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.DbLayer.Repositories.Interfaces;

namespace dmsCloudService.Caches
{
    /// <summary>
    /// Units by connection, taken from the newest job that has a unit on that connection
    /// </summary>
    public class UnitsCache
    {
        private readonly IJobRepository jobRepository;
        private readonly IUnitRepository unitRepository;
        private readonly ConcurrentDictionary<string, Unit> units = new ConcurrentDictionary<string, Unit>();

        public UnitsCache(IJobRepository jobRepository, IUnitRepository unitRepository)
        {
            this.jobRepository = jobRepository;
            this.unitRepository = unitRepository;
        }

        public Unit GetUnitByConnection(string connection)
        {
            if (units.TryGetValue(connection, out var cached))
            {
                return cached;
            }

            // Blocks on each repository task; because jobs come in descending order, the first hit
            // comes from the newest job holding that connection.
            foreach (var job in jobRepository.GetAllJobsDescendingOrder().Result)
            {
                var unit = unitRepository.GetUnitByJobIdentifierAndConnection(job.Identifier, connection).Result;
                if (unit != null)
                {
                    // GetOrAdd keeps whichever unit another thread stored first, so all callers
                    // get one instance per connection.
                    return units.GetOrAdd(connection, unit);
                }
            }
            return null;
        }
    }
}
