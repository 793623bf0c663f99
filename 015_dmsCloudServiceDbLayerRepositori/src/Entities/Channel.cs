namespace dmsCloudService.DbLayer.Entities
{
    /// <summary>
    /// Row of [{job}_Channels_{connection}]
    /// </summary>
    public class Channel
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Unit { get; set; }

        public string NameUser { get; set; }

        public string Parameters { get; set; }

        /// <summary>
        /// Not a column: set from the export settings before the channel is sent to the cloud
        /// </summary>
        public bool RequiresSpecialPrivileges { get; set; }
    }
}
