using CloudExport.Common.Enums;

namespace CloudExport.Common.Models
{
    /// <summary>
    /// Settings of the device, read from config/HardwareConfig.txt (Key=Value lines) in the base folder.
    /// HardwareCode comes from the file hCode in the S folder.
    /// </summary>
    public class HardwareConfig
    {
        public string DeviceName { get; set; } = string.Empty;
        public DbTypes DbType { get; set; } = DbTypes.SQLite;
        public string ConnectionString { get; set; } = string.Empty;
        public double MaxDBSizeMB { get; set; } = 1000;
        public string DbStorage { get; set; } = string.Empty;
        public string SdPartition { get; set; } = string.Empty;
        public string SdMountPoint { get; set; } = string.Empty;
        public string HardwareCode { get; set; } = string.Empty;
    }
}
