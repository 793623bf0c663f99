/*
 * State of one program module (docker container) of a device, as GetDeviceData reads it.
 */
using WebServerApi = CloudExport.Common.Models.WebServerApi;

namespace CloudExport.Toolbox.Models
{
    /// <summary>
    /// Each property is set through SetField. The subclasses add the database figures and a bounded
    /// log buffer for the CloudExport program.
    /// </summary>
    public class ModuleProperties : NotifyBase
    {
        private bool isInstalled;
        private bool isRunning;
        private string info = string.Empty;
        private DateTime createdAt;
        private string imageName = string.Empty;
        /// <summary>
        /// 10 seconds until changed.
        /// </summary>
        private int logInterval = 10;
        private string rawLog = string.Empty;

        public bool IsInstalled { get => isInstalled; set => SetField(ref isInstalled, value); }
        public bool IsRunning { get => isRunning; set => SetField(ref isRunning, value); }
        public string Info { get => info; set => SetField(ref info, value); }
        public DateTime CreatedAt { get => createdAt; set => SetField(ref createdAt, value); }
        public string ImageName { get => imageName; set => SetField(ref imageName, value); }
        /// <summary>
        /// Seconds between two reads of the container log; 0 reads none
        /// </summary>
        public int LogInterval { get => logInterval; set => SetField(ref logInterval, value); }
        /// <summary>
        /// The container log as text. CloudExportModuleProperties appends to it rather than
        /// replacing it.
        /// </summary>
        public string RawLog { get => rawLog; set => SetField(ref rawLog, value); }
    }

    /// <summary>
    /// Database module: sizes in GB, number of jobs, and the storage and SD card location of the
    /// database.
    /// </summary>
    public class DbModuleProperties : ModuleProperties
    {
        private string type = string.Empty;
        private double dbSizeUsedGB;
        private double dbSizeLimitGB;
        private int numberOfJobs;
        private string dbStorage = string.Empty;
        private string sdPartition = string.Empty;
        private string sdMountPoint = string.Empty;

        public string Type { get => type; set => SetField(ref type, value); }
        public double DbSizeUsedGB { get => dbSizeUsedGB; set => SetField(ref dbSizeUsedGB, value); }
        public double DbSizeLimitGB { get => dbSizeLimitGB; set => SetField(ref dbSizeLimitGB, value); }
        public int NumberOfJobs { get => numberOfJobs; set => SetField(ref numberOfJobs, value); }
        public string DbStorage { get => dbStorage; set => SetField(ref dbStorage, value); }
        public string SdPartition { get => sdPartition; set => SetField(ref sdPartition, value); }
        public string SdMountPoint { get => sdMountPoint; set => SetField(ref sdMountPoint, value); }
    }

    public class CloudExportModuleProperties : ModuleProperties
    {
        /// <summary>
        /// Most lines that RawLog holds after AddLogs.
        /// </summary>
        private const int maxLines = 1000;

        /// <summary>
        /// Appends the program's new log lines (the web API hands each line out once) to RawLog,
        /// keeping the last lines only
        /// </summary>
        public void AddLogs(WebServerApi.LogEntry[]? logs)
        {
            // A null array, or one with only null entries, leaves RawLog untouched and raises no
            // event.
            if (logs is null)
                return;
            var lines = logs.Where(x => x is not null).Select(x => x.Message).ToList();
            if (lines.Count == 0)
                return;
            // RemoveEmptyEntries drops the empty piece after the trailing newline and any blank
            // lines. With 998 lines stored and 5 new ones, 1003 lines result; TakeLast keeps 1000
            // and drops the 3 oldest.
            var all = RawLog.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Concat(lines);
            // The trailing newline is removed again by the next call's Split.
            RawLog = string.Join(Environment.NewLine, all.TakeLast(maxLines)) + Environment.NewLine;
        }
    }
}
