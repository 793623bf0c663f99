/*
 * Describes one measurement channel: its identifiers, name and unit text, the unit it belongs to,
 * and two flags, ExportToCloud (default true) and RSP (default false).
 */
namespace CloudExport.DBLayer.Entities
{
    public class Channel
    {
        public int Id { get; set; }

        public int UnitId { get; set; }
        public string ChannelUId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;

        public string UnitName { get; set; } = string.Empty;
        public string UnitUId { get; set; } = string.Empty;

        public bool ExportToCloud { get; set; } = true;
        public bool RSP { get; set; } = false;

        public Channel()
        {
        }

        /// <summary>
        /// Sets only the channel's own fields; Id, UnitId, UnitName and UnitUId keep their
        /// defaults.
        /// </summary>
        public Channel(string channelUId, string name, string unit, bool exportToCloud, bool rsp)
        {
            ChannelUId = channelUId;
            Name = name;
            Unit = unit;
            ExportToCloud = exportToCloud;
            RSP = rsp;
        }
    }
}
