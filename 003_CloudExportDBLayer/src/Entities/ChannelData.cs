/*
 * A single sample of a channel, which inherits every channel field and adds the channel's id, a
 * numeric timestamp and a float value.
 */
namespace CloudExport.DBLayer.Entities
{
    using CloudExport.Common.Extensions;

    public class ChannelData : Channel
    {
        public int ChannelId { get; set; }
        public long Timestamp { get; set; }

        /// <summary>
        /// Computed on each read from Timestamp through ToUtcDateTime; it has no setter, so only
        /// Timestamp holds state.
        /// </summary>
        public DateTime TimestampUtc => Timestamp.ToUtcDateTime();

        public float Value { get; set; }

        public ChannelData()
        { }

        public ChannelData(int channelId, long timestamp, float value)
        {
            ChannelId = channelId;
            Timestamp = timestamp;
            Value = value;
        }

        public ChannelData(int channelId, DateTime timestamp, float value)
        {
            ChannelId = channelId;
            Timestamp = timestamp.ToUnixTime();
            Value = value;
        }
    }
}
