/*
 * Data shapes returned by the endpoints and pushed to clients: a generic success, item and message
 * wrapper, licence, error and job views, the import state keyed by cloud job id, and the export
 * state per job and unit. Cancellation sources sit beside the state they control but carry both
 * JSON libraries' ignore attributes, so neither serializer writes them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using dmsCloudService.Common.Enums;
using dmsCloudService.Services.Enums;

namespace dmsCloudService.Services.Responses
{
    /// <summary>
    /// Wraps a call's outcome; Item and Message are independent of IsSuccessful, so a failed result
    /// can still carry an item.
    /// </summary>
    public class ResponseItem<T>
    {
        public bool IsSuccessful { get; set; }

        public T Item { get; set; }

        public string Message { get; set; }
    }

    public class LicenseInfo
    {
        public string LicenseId { get; set; }

        public string Name { get; set; }
    }

    public class ErrorResponse
    {
        public ErrorResponseType Type { get; set; }

        public string Header { get; set; }

        public string[] Messages { get; set; }
    }

    public class JobResponse
    {
        public string Identifier { get; set; }

        public string Name { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? StopTime { get; set; }

        public bool IsLive { get; set; }

        public bool IsStarted { get; set; }

        public bool IsPaused { get; set; }

        public bool IsFailed { get; set; }

        public bool IsCompleted { get; set; }

        public bool IsDisabled { get; set; }

        public bool AllSettingsNone { get; set; }
    }

    /// <summary>
    /// A cloud job offered for import, with its import state
    /// </summary>
    public class ImportJobResponse
    {
        public int Id { get; set; }

        public string Identifier { get; set; }

        public string Name { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? StopTime { get; set; }

        public string TimeZone { get; set; }

        public JobType JobType { get; set; }

        public string LicenseId { get; set; }

        public string LicenseName { get; set; }

        public ImportStatus Status { get; set; }

        public JobType LocalJobType { get; set; }

        public double ProgressPct { get; set; }

        /// <summary>
        /// Starts as an empty list so error entries can be added without a null check; the
        /// cloud-to-import map leaves it untouched.
        /// </summary>
        public List<ErrorResponse> ErrorLogs { get; set; } = new List<ErrorResponse>();

        [System.Text.Json.Serialization.JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public CancellationTokenSource CancellationTokenSource { get; set; }
    }

    public class ImportResponse
    {
        public Guid? ImportId { get; set; }

        /// <summary>
        /// Concurrent and keyed by job id, so parallel import tasks can update their own entries;
        /// ImportMonitor looks jobs up here by that id.
        /// </summary>
        public ConcurrentDictionary<int, ImportJobResponse> Jobs { get; set; } = new ConcurrentDictionary<int, ImportJobResponse>();
    }

    /// <summary>
    /// Export status pushed to the "ExportNotifications" group
    /// </summary>
    public class ExportResponse
    {
    }

    public class ExportJobResponse
    {
        [System.Text.Json.Serialization.JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public CancellationTokenSource TokenSource { get; set; }

        public string OneJobPassword { get; set; }

        public string OneJobPasswordLink { get; set; }

        public bool IsCompleted { get; set; }

        public bool HasErrors { get; set; }

        /// <summary>
        /// Starts empty, so units can be added without creating the dictionary first.
        /// </summary>
        public Dictionary<string, ExportUnitResponse> Units { get; set; } = new Dictionary<string, ExportUnitResponse>();
    }

    public class ExportUnitResponse
    {
        /// <summary>
        /// Kept as text, as are the LastProcessed values of ExportChannelRequestApi and
        /// ExportBlock.
        /// </summary>
        public string LastProcessed { get; set; }
    }

    /// <summary>
    /// One channel of a job's unit that is being exported
    /// </summary>
    public class ExportChannel
    {
        public string JobIdentifier { get; set; }

        public string UnitConnection { get; set; }

        /// <summary>
        /// Carries the channel's name with its paused and special-privilege flags; the export start
        /// endpoint fills lists of these through the channel service.
        /// </summary>
        public ChannelResponse Channel { get; set; }
    }

    public class ChannelResponse
    {
        public string Name { get; set; }

        public bool IsPaused { get; set; }

        public bool RequiresSpecialPrivileges { get; set; }
    }
}
