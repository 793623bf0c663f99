/*
 * Declares creating a job's data tables for a unit's channels, its unit list, events and
 * properties tables, and dropping the job's tables.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dmsCloudService.DbLayer.Repositories.Interfaces
{
    public interface IImportRepository
    {
        Task CreateChannelDataTables(string jobIdentifier, string unitConnection, IEnumerable<string> channelNames);

        Task CreateUnitListTable(string jobIdentifier);

        Task CreateEventsTable(string jobIdentifier);

        Task CreateJobPropertiesTable(string jobIdentifier);

        Task DropJobRelatedTables(string jobIdentifier);
    }
}
