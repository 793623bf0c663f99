/*
 * Plain property bags with no logic of their own: responses describing total channels, the
 * database, jobs and containers, plus requests that carry a new channel value or a license id.
 * Every string property starts as an empty string rather than null, so an unset field reads as "".
 * SetNewValueRequest is the only one that derives from another type.
 */
using System;

namespace CloudExport.Common.Models.WebServerApi
{
    /// <summary>
    /// A total (software counter, GPIO or workhours channel) of the data reader
    /// </summary>
    public class TotalChannelResponse
    {
        public string Connection { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public string ChannelID { get; set; } = string.Empty;
        public string ChannelName { get; set; } = string.Empty;
        public string ChannelUnit { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// The value travels as text here, while SetNewValueRequest carries a float, so any parsing
        /// or formatting is left to the code that uses it.
        /// </summary>
        public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// Sets a new value of a total channel
    /// </summary>
    public class SetNewValueRequest : namedpipe.NamedPipeRequest
    {
        public string Connection { get; set; } = string.Empty;
        public string ChannelId { get; set; } = string.Empty;
        public float Value { get; set; }
    }

    /// <summary>
    /// A log line of the program with its NLog level ordinal
    /// </summary>
    public class LogEntry
    {
        public string Message { get; set; } = string.Empty;
        public int Level { get; set; }

        /// <summary>
        /// Leaves Message empty and Level 0, so the object can be created first and filled through
        /// its setters afterwards.
        /// </summary>
        public LogEntry()
        {
        }

        public LogEntry(string message, int level)
        {
            Message = message;
            Level = level;
        }
    }

    public class DbInfoResponse
    {
        public string DbType { get; set; } = string.Empty;
        /// <summary>
        /// Sizes are long, so values above int.MaxValue bytes (about 2 GiB) still fit.
        /// </summary>
        public long DbSizeLimitBytes { get; set; }
        public string DbStorage { get; set; } = string.Empty;
        public string SdPartition { get; set; } = string.Empty;
        public string SdMountPoint { get; set; } = string.Empty;
        public long CurrentDbSizeBytes { get; set; }
        public int NumberOfJobs { get; set; }
    }

    public class JobStatusResponse
    {
        public bool IsEnabled { get; set; }
        public string StartMode { get; set; } = string.Empty;
        public bool IsStarted { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// When never set, this holds DateTime.MinValue rather than a real start time.
        /// </summary>
        public DateTime StartDateTime { get; set; }
    }

    public class LicenseIdRequest
    {
        public string LicenseId { get; set; } = string.Empty;
    }

    public class ContainerStateResponse
    {
        public string Name { get; set; } = string.Empty;
        public string ImageName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public bool IsRunning { get; set; }
        public string Info { get; set; } = string.Empty;
    }
}
