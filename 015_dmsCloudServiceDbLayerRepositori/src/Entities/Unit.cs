/*
 * Holds one unit row of a job: its connection, maker, names, channel list and UId, all as text
 * except the integer Id.
 */
namespace dmsCloudService.DbLayer.Entities
{
    /// <summary>
    /// Row of [{job}_UnitList]
    /// </summary>
    public class Unit
    {
        public int Id { get; set; }

        public string Connection { get; set; }

        public string Manufacturer { get; set; }

        public string Name { get; set; }

        public string NameUser { get; set; }

        public string ChannelList { get; set; }

        public string UId { get; set; }
    }
}
