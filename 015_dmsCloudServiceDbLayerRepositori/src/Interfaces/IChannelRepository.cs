/*
 * Declares lookup of a unit's channels in a job, either all of them or one by name, and insertion
 * of a channel from its text fields.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using dmsCloudService.DbLayer.Entities;

namespace dmsCloudService.DbLayer.Repositories.Interfaces
{
    public interface IChannelRepository
    {
        Task<IEnumerable<Channel>> GetUnitChannels(string jobIdentifier, string unitConnection);

        Task<Channel> GetUnitChannelByName(string jobIdentifier, string unitConnection, string channelName);

        Task InsertChannel(string jobIdentifier, string unitConnection, string name, string unit,
            string nameUser, string parameters);
    }
}
