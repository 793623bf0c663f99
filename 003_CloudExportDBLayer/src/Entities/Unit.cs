/*
 * A unit within a job, identified by Id and UId, with an optional Connection value that
 * UnitRepository can look up, and its channels.
 */
namespace CloudExport.DBLayer.Entities
{
    public class Unit
    {
        public int Id { get; set; }
        public int JobId { get; set; }
        public string? Connection { get; set; }
        public string Name { get; set; } = string.Empty;
        public string UId { get; set; } = string.Empty;
        public List<Channel> Channels { get; set; } = new List<Channel>();

        public Unit()
        {
        }

        /// <summary>
        /// Keeps the passed list reference itself, so later changes to that list show up in
        /// Channels.
        /// </summary>
        public Unit(string? connection, string name, string uid, List<Channel> channels)
        {
            Connection = connection;
            Name = name;
            UId = uid;
            Channels = channels;
        }
    }
}
