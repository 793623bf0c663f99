/*
 * A log record whose message id, level and source are chosen from the nested enums but stored as
 * strings, along with a numeric timestamp, optional text and optional exception text. The
 * parameterless constructor leaves Timestamp at 0, LogLevel and Source empty, and MessageId as
 * "None".
 */
namespace CloudExport.DBLayer.Entities
{
    using CloudExport.Common.Extensions;

    public class LogEntry
    {
        public enum MessageIds
        {
            None = 0,
            Configuration, 
            DBMigration,
            DBSpace,
            LicenseExpiration,
            LicenseValidity,
            SoftwareUpdate
        }

        public enum LogLevels
        {
            Info,
            Warning, 
            Error
        }

        public enum LogSources
        {
            Config,
            DataReader,
            DB,
            DBMigrations,
            CloudExport,
            WebServer
        }

        public long Timestamp { get; set; }
        public DateTime TimestampUtc => Timestamp.ToUtcDateTime();
        public string MessageId { get; set; } = LogEntry.MessageIds.None.ToString();
        public string? MessageText { get; set; }
        public string LogLevel { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string? Exception { get; set; }      // Optional

        public LogEntry()
        {
            
        }

        /// <summary>
        /// Stamps the current UTC time and turns each enum into its name, so LogLevels.Warning is
        /// stored as "Warning".
        /// </summary>
        public LogEntry(LogEntry.MessageIds messageId, LogEntry.LogLevels logLevel, LogEntry.LogSources source, string? messageText = null, string? exception = null)
        {
            Timestamp = DateTime.UtcNow.ToUnixTime();
            MessageId = messageId.ToString();
            LogLevel = logLevel.ToString();
            Source = source.ToString();
            MessageText = messageText;
            Exception = exception;
        }
    }
}
