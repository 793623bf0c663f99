/*
 * Declares the write side of the database layer: job creation, updates, deletion marks and
 * removal; channel, GPS, command and log writes; and old-data cleanup. It also covers database
 * size monitoring. The monitoring state appears as size properties and free-space warning and
 * error flags, with change events, so callers can react without polling.
 */
using CloudExport.Common;
using CloudExport.Common.Models;
using CloudExport.DBLayer.Entities;
using CloudExport.DBLayer.Models;

namespace CloudExport.DBLayer.Repositories.Interfaces;

public interface IDBWriter
{
    long CurrentDBSizeBytes { get; }
    long CurrentDBSizeBytesMB { get; }
    bool FreeSpaceErrorActive { get; }
    bool FreeSpaceWarningActive { get; }
    bool IsRunning { get; }
    bool IsReady { get; }
    /// <summary>
    /// Callers can set ManualWriteLock, but WriteLock is read-only here.
    /// </summary>
    bool ManualWriteLock { get; set; }
    double MaxDbSizeBytes { get; }
    /// <summary>
    /// Only the MB limit is settable; MaxDbSizeBytes is read-only.
    /// </summary>
    double MaxDbSizeBytesMB { get; set; }
    bool WriteLock { get; }

    /// <summary>
    /// These delegate types are nested in the DBWriter class, so this interface depends on that
    /// class.
    /// </summary>
    event DBWriter.FreeSpaceStateChangedEvent FreeSpaceErrorStateChanged;
    event DBWriter.FreeSpaceStateChangedEvent FreeSpaceWarningStateChanged;
    event DBWriter.JobRemovingEvent JobRemoving;

    bool ApplyMigration();

    Task<bool> AddUnitsToJobAsync(Job job);
    Task ConnectAsync();
    Task<bool> CreateNewJobAsync(Job job);

    /// <summary>
    /// Each mark operation takes either a job id or a Job instance, and "deleted" and "to delete"
    /// are separate marks.
    /// </summary>
    Task<bool> MarkJobAsDeletedAsync(int id);
    Task<bool> MarkJobAsDeletedAsync(Job job);
    Task<bool> MarkJobAsToDeleteAsync(int id);
    Task<bool> MarkJobAsToDeleteAsync(Job job);

    Task<bool> RemoveGPSDataOlderThanWithLimitAsync(DateTime timestamp);
    Task<bool> RemoveJobByIdAsync(Job job);
    Task<bool> RemoveUnitsByJobIdAsync(int jobId);

    /// <summary>
    /// Each overload takes either the whole Configs or a narrower config section.
    /// </summary>
    Task RunDataRemovalAsync(Configs configs);
    Task RunDataRemovalAsync(AppConfig appConfig);

    Task RunDBMonitorAsync(Configs configs);
    Task RunDBMonitorAsync(HardwareConfig hardwareConfig);

    Task<bool> UpdateJobAsync(Job job);
    Task<bool> UpdateJobSizeAsync(Job job);
    Task<bool> UpdateJobNameAsync(Job job);
    Task UpdateJobsStopTimeAsync();

    /// <summary>
    /// The write lock is chosen per call, separately from the properties above.
    /// </summary>
    Task<bool> WriteAsync(Command command, bool writeLock);
    Task<bool> WriteAsync(List<Command> commands, bool writeLock);
    Task<bool> WriteChannelsDataAsync(List<ChannelData> channelsData, Job job);
    Task<bool> WriteGPSDataAsync(GPSData gpsData);
    /// <summary>
    /// Unlike the other writes, this one is synchronous, and forceWriting defaults to false.
    /// </summary>
    void WriteLog(LogEntry log, bool forceWriting = false);

    Task<bool> WaitForDBAsync();

    Task<bool> UpsertJobPropertyAsync(JobProperty jobProperty);
    Task<bool> RemoveJobPropertyByIdAsync(int id);
    Task<bool> RemoveJobPropertyByJobIdAsync(int jobId);

}
