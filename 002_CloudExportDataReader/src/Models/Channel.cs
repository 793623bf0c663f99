using CloudExport.Common.Models.Configuration;

namespace CloudExport.DataReader.Models
{
    /// <summary>
    /// A channel of a unit: its settings and last value (the parsed value times the channel's Factor)
    /// </summary>
    public class Channel
    {
        private readonly object valueLock = new();
        private float value;
        private bool changed;
        private DateTime lastSavedUtc;

        public PortConfig_Base PortConfig { get; }
        public ChannelConfig_Base ChannelConfig { get; }

        /// <summary>
        /// Id of the channel in the running job's DB; -1 = not in the DB
        /// </summary>
        public int DbChannelId { get; set; } = -1;

        public DateTime ValueTimeStampUTC { get; private set; }

        public Channel(PortConfig_Base portConfig, ChannelConfig_Base channelConfig)
        {
            PortConfig = portConfig;
            ChannelConfig = channelConfig;
        }

        public void SetValue(DateTime timeUtc, float newValue)
        {
            lock (valueLock)
            {
                newValue *= ChannelConfig.Factor;
                if (newValue != value || ValueTimeStampUTC == default)
                    changed = true;
                value = newValue;
                ValueTimeStampUTC = timeUtc;
            }
        }

        /// <param name="toSave">true when the value is written to the DB: it is then no longer a change</param>
        public float GetValue(bool toSave = false)
        {
            lock (valueLock)
            {
                if (toSave)
                {
                    changed = false;
                    lastSavedUtc = DateTime.UtcNow;
                }
                return value;
            }
        }

        /// <summary>
        /// A channel in the DB with a value is saved each period, or, with saveOnlyChanges, when its value changed
        /// or waitingForChangesTimeout seconds have gone by since it was last saved
        /// </summary>
        public bool IsToSave(bool saveOnlyChanges, int waitingForChangesTimeout)
        {
            lock (valueLock)
            {
                if (DbChannelId < 0 || ValueTimeStampUTC == default)
                    return false;
                if (!saveOnlyChanges)
                    return true;
                return changed || (DateTime.UtcNow - lastSavedUtc).TotalSeconds >= waitingForChangesTimeout;
            }
        }
    }
}
