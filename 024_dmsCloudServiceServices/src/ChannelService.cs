/*
 * Builds the export list for one unit of one job by pairing the repository's channels with the
 * current export setting from ExportMonitor. A missing setting, a unit absent from it, or a unit
 * marked None gives an empty list. Otherwise each repository channel is kept when AllChannels is
 * selected or when a channel setting of the same name exists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dmsCloudService.DbLayer.Repositories.Interfaces;
using dmsCloudService.Services.Interfaces;
using dmsCloudService.Services.Monitors;
using dmsCloudService.Services.Responses;

namespace dmsCloudService.Services
{
    /// <summary>
    /// Channels of a job's unit that the current export settings select
    /// </summary>
    public class ChannelService : IChannelService
    {
        private readonly IChannelRepository channelRepository;
        private readonly ExportMonitor exportMonitor;

        public ChannelService(IChannelRepository channelRepository, ExportMonitor exportMonitor)
        {
            this.channelRepository = channelRepository;
            this.exportMonitor = exportMonitor;
        }

        public async Task<IEnumerable<ExportChannel>> GetExportChannelsByJobIdentifiersAndUnitConnection(string jobIdentifier, string unitConnection)
        {
            // Connections must match exactly; the first matching unit setting wins.
            var unitSetting = exportMonitor.GetCurrentExportSetting()?.Units?.FirstOrDefault(c => c.Connection == unitConnection);
            if (unitSetting == null || unitSetting.None)
            {
                return Enumerable.Empty<ExportChannel>();
            }

            var exportChannels = new List<ExportChannel>();
            foreach (var channel in await channelRepository.GetUnitChannels(jobIdentifier, unitConnection))
            {
                // Names compare case-sensitively.
                var channelSetting = unitSetting.Channels.FirstOrDefault(c => c.Name == channel.Name);
                if (!unitSetting.AllChannels.Selected && channelSetting == null)
                {
                    continue;
                }
                // A channel setting's privilege flag takes precedence over the unit-wide one. For
                // example, AllChannels selected with false and one channel setting with true gives
                // true for that channel and false for the rest.
                exportChannels.Add(new ExportChannel()
                {
                    JobIdentifier = jobIdentifier,
                    UnitConnection = unitConnection,
                    Channel = new ChannelResponse()
                    {
                        Name = channel.Name,
                        RequiresSpecialPrivileges = channelSetting?.RequiresSpecialPrivileges ?? unitSetting.AllChannels.RequiresSpecialPrivileges
                    }
                });
            }
            return exportChannels;
        }
    }
}
