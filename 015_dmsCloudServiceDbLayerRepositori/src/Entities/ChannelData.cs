using System;

namespace dmsCloudService.DbLayer.Entities
{
    /// <summary>
    /// One value of one channel in [{job}_Data_{connection}]
    /// </summary>
    public class ChannelData
    {
        public int Id { get; set; }

        public DateTime DateTime { get; set; }

        public float? Value { get; set; }
    }
}
