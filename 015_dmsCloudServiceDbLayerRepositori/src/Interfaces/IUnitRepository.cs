/*
 * Declares reading a job's units, all of them or one by connection, and inserting a unit from its
 * text fields, keyed by the job identifier.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using dmsCloudService.DbLayer.Entities;

namespace dmsCloudService.DbLayer.Repositories.Interfaces
{
    public interface IUnitRepository
    {
        Task<IEnumerable<Unit>> GetUnitsByJobIdentifier(string identifier);

        Task<Unit> GetUnitByJobIdentifierAndConnection(string identifier, string connection);

        Task InsertUnit(string identifier, string connection, string manufacturer, string name,
            string nameUser, string channelList, string uId);
    }
}
