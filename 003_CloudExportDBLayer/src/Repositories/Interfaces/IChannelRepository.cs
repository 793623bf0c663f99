/*
 * Declares reading the channels of one unit by its id, with a nullable result.
 */
namespace CloudExport.DBLayer.Repositories.Interfaces
{
    using CloudExport.DBLayer.Entities;

    public interface IChannelRepository
    {
        Task<IEnumerable<Channel>?> ReadChannelList(int unitId);
    }
}
