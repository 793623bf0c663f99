/*
 * Lists the channels of one unit that are flagged for cloud export (ExportToCloud = 1), read
 * through the base Repository helper.
 */
using CloudExport.DBLayer.Entities;
using CloudExport.DBLayer.Repositories.Interfaces;

namespace CloudExport.DBLayer.Repositories;

public class ChannelRepository : Repository, IChannelRepository
{
	public ChannelRepository(string connectionString) : base(connectionString) { }
	public async Task<IEnumerable<Channel>> ReadChannelList(int unitId)
	{
		return await ReadAsync<Channel>($"SELECT * FROM channels WHERE UnitId = {unitId} and ExportToCloud = 1");
	}
}
