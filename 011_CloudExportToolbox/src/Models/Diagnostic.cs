/*
 * Health of a device read over SSH: clock, processor, memory and disks.
 */
namespace CloudExport.Toolbox.Models
{
    /// <summary>
    /// Every value is set through SetField, so writing the same value again raises no event.
    /// </summary>
    public class Diagnostic : NotifyBase
    {
        private DateTime deviceDateTime;
        private double cpuUsage;
        /// <summary>
        /// Memory figures are in megabytes, and the disk figures below in gigabytes.
        /// </summary>
        private double memoryTotalMb;
        private double memoryUsedMb;
        /// <summary>
        /// Name of the root partition as read from the device.
        /// </summary>
        private string rootPartition = string.Empty;
        private double rootDiskSpaceTotalGb;
        private double rootDiskSpaceUsedGb;
        /// <summary>
        /// The SD card's total and used space, kept apart from the root disk.
        /// </summary>
        private double sdDiskSpaceTotalGb;
        private double sdDiskSpaceUsedGb;

        public DateTime DeviceDateTime { get => deviceDateTime; set => SetField(ref deviceDateTime, value); }
        public double CpuUsage { get => cpuUsage; set => SetField(ref cpuUsage, value); }
        public double MemoryTotalMb { get => memoryTotalMb; set => SetField(ref memoryTotalMb, value); }
        public double MemoryUsedMb { get => memoryUsedMb; set => SetField(ref memoryUsedMb, value); }
        public string RootPartition { get => rootPartition; set => SetField(ref rootPartition, value); }
        public double RootDiskSpaceTotalGb { get => rootDiskSpaceTotalGb; set => SetField(ref rootDiskSpaceTotalGb, value); }
        public double RootDiskSpaceUsedGb { get => rootDiskSpaceUsedGb; set => SetField(ref rootDiskSpaceUsedGb, value); }
        public double SdDiskSpaceTotalGb { get => sdDiskSpaceTotalGb; set => SetField(ref sdDiskSpaceTotalGb, value); }
        public double SdDiskSpaceUsedGb { get => sdDiskSpaceUsedGb; set => SetField(ref sdDiskSpaceUsedGb, value); }
    }
}
