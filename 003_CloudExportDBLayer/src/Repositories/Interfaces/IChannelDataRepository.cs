namespace CloudExport.DBLayer.Repositories.Interfaces
{
    using CloudExport.DBLayer.Entities;
    public interface IChannelDataRepository
    {
        /// <summary>
        /// Reads latest channel data
        /// </summary>
        Task<ChannelData?> ReadLastValueByChannelId(int channelsId);

        /// <summary>
        /// Reads latest channel data
        /// </summary>
        Task<IEnumerable<ChannelData>?> ReadLastValuesByChannelIds(IEnumerable<int> channelsIds);

        /// <summary>
        /// Reads all latest value of all channels of passed job/unit
        /// </summary>
        Task<IEnumerable<ChannelData>?> ReadLastValuesByJobAndUnitIds(int? jobId = null, int? unitId = null);
        Task<IEnumerable<int>?> ReadChannelIdsByJobAndUnitIds(int? jobId = null, int? unitId = null);

        Task<DateTime?> ReadMaxTimestampByJobId(int? jobId = null);
        /// <summary>
        /// Reads flow of data in given time interval
        /// </summary>
        /// <param name="from">Timestamp [ms]</param>
        /// <param name="to">Timestamp [ms]</param>
        Task<IEnumerable<ChannelData>?> ReadChannelDataByChannelIdsAndInterval(IEnumerable<int> channelIds, long from, long to);
    }
}
