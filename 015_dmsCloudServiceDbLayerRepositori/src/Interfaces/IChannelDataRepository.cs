/*
 * Declares reading, writing and counting of the channel values of one unit in a job.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using dmsCloudService.DbLayer.Entities;

namespace dmsCloudService.DbLayer.Repositories.Interfaces
{
    public interface IChannelDataRepository
    {
        /// <summary>
        /// Returns untyped rows for several channels at once, unlike the typed ChannelData list of
        /// the single-channel read. The last record time is passed as text, not as a DateTime.
        /// </summary>
        Task<IEnumerable<object>> GetDataByChannelNames(string jobIdentifier, string unitConnection,
            IEnumerable<string> channelNames, string lastRecordTime);

        Task<IEnumerable<ChannelData>> GetDataByChannelName(string jobIdentifier, string unitConnection,
            string channelName, string lastRecordTime);

        /// <summary>
        /// Writes one timestamped row from two separate sequences: the channel names and their
        /// values.
        /// </summary>
        Task InsertData(string jobIdentifier, string unitConnection, DateTime dateTime,
            IEnumerable<string> channelNames, IEnumerable<double> values);

        Task<int> GetRecordsCount(string jobIdentifier, string unitConnection);
    }
}
