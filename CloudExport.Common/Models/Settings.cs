/*
 * Plain settings blocks of AppConfig, each with the defaults that apply when the JSON lacks a
 * field; AppConfig holds two JobSettings and two DataStreamSettings, one of each for each job.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Models.ProcessingService;

namespace CloudExport.Common.Models
{
    /// <summary>
    /// Settings of one job; AppConfig.GetJobSettings returns the second set for job number 1 and
    /// the first set for any other number.
    /// </summary>
    public class JobSettings
    {
        public bool IsEnabled { get; set; } = false;
        public JobStartModes StartMode { get; set; } = JobStartModes.Auto;
        public string JobNamePrefix { get; set; } = "Job";
        public JobTypes JobType { get; set; } = JobTypes.Job;
        public bool OneJobPerDay { get; set; } = false;
        /// <summary>
        /// ConfigValidation requires a value greater than 0 when the job is enabled.
        /// </summary>
        public double BaseRecordingPeriodSec { get; set; } = 1;
        public bool SaveOnlyChanges { get; set; } = false;
        public int WaitingForChangesTimeout { get; set; } = 60;
        public bool AutoDeletingOldJobs { get; set; } = false;
        public int RemoveJobsOlderThanDays { get; set; } = 365;
        public bool ExportJobProperties { get; set; } = false;
        public bool JobPropertiesRSP { get; set; } = false;
    }

    public class GPSSettings
    {
        public bool SaveLocation { get; set; } = false;
        public int SaveLocationPeriodSec { get; set; } = 60;
        public GPSDataSources DataSource { get; set; } = GPSDataSources.Emulator;
        public GPSProtocols Protocol { get; set; } = GPSProtocols.NMEA0183;
        public string SerialPortName { get; set; } = string.Empty;
        public int SerialPortBaudrate { get; set; } = 9600;
        public bool AutoDeletingOldData { get; set; } = false;
        public int RemoveDataOlderThanDays { get; set; } = 365;
    }

    public class DataStreamSettings
    {
        public bool TcpIpIsEnabled { get; set; } = false;
        /// <summary>
        /// Both jobs' streams default to 7010, so if TCP/IP is enabled on both without a change,
        /// ConfigValidation reports it.
        /// </summary>
        public int Port { get; set; } = 7010;
        /// <summary>
        /// [sep] stands for the data separator
        /// </summary>
        public string DateTimeFormat { get; set; } = "yyyy-MM-dd[sep]HH:mm:ss";
        /// <summary>
        /// With ";", the default DateTimeFormat becomes "yyyy-MM-dd;HH:mm:ss".
        /// </summary>
        public string DataSeparator { get; set; } = ";";
        public string DecimalSeparator { get; set; } = ".";
        public int Rounding { get; set; } = 3;
    }

    public class CloudSettings
    {
        public bool ExportToCloud { get; set; } = false;
        public bool ExportOfflineJobs { get; set; } = false;
        public int ExportOfflineJobsDays { get; set; } = 7;
    }

    public class RemoteAccessSettings
    {
        /// <summary>
        /// Starts disabled (the SshEndpoint default) with the id "DMH";
        /// OpenSshTunnelMessage.GetAllEndpoints adds it after the message's own endpoints.
        /// </summary>
        public SshEndpoint DMHEndpoint { get; set; } = new SshEndpoint() { Id = "DMH" };
    }
}
