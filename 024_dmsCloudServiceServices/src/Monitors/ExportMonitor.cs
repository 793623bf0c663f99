/*
 * Holds the shared state of one export run and raises events as that state changes: the jobs and
 * their cancellation sources, the channels being exported, the status of each export block, the
 * request headers, the errors and the export settings. Callers report block progress through the
 * Start, Pause, Complete, Fail and Clear block methods. Those methods update ExportBlockStatus and
 * then work out job-level results from every block that shares a job identifier. When every block
 * is Completed or Failed, or StopExport leaves no jobs, CompleteExport cancels all tokens and
 * empties the run state. Only CompleteExport and StopExport take the lock.
 */
using dmsCloudService.Services.Enums;
using dmsCloudService.Services.Responses;
using dmsCloudService.Services.Settings;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace dmsCloudService.Services.Monitors
{
    public class ExportMonitor
    {
        /// <summary>
        /// EventHandler for Language change
        /// </summary>
        public event EventHandler<Language> LanguageChanged;
        /// <summary>
        /// Guards only CompleteExport and StopExport, so that cancelling and clearing the run state
        /// do not interleave with each other; the other methods run without it.
        /// </summary>
        private object lockObj = new Object();

        /// <summary>
        /// Builds empty collections so that no property starts out null, and leaves the run not
        /// started (ExportId empty) and not initialized.
        /// </summary>
        public ExportMonitor()
        {
            SettingType = SettingType.Cloud;
            ExportChannels = new List<ExportChannel>();
            ExportBlockStatus = new ConcurrentDictionary<ExportBlock, ExportStatus>();
            // Seeds one default settings entry with an empty unit list; GetCurrentExportSetting
            // finds it only if its SettingsType equals SettingType.
            ExportSettings = new List<ExportSettings>() { new ExportSettings() {Units = new List<ExportUnitSettings>()} };
            Errors = new Dictionary<string, List<ErrorResponse>>();
            CompanyId = Guid.Empty;
            Headers = new ConcurrentDictionary<string, string>();
            Jobs = new ConcurrentDictionary<string, ExportJobResponse>();
            CompletedJobs = new ConcurrentDictionary<string, ExportJobResponse>();
            ExportId = Guid.Empty;
            LicenseId = string.Empty;
            LicenseResponse = new ResponseItem<LicenseInfo>();
        }

        /// <summary>
        /// Non-empty while an export is running; CompleteExport sets it back to Guid.Empty, which
        /// is what IsExportStarted checks.
        /// </summary>
        public Guid ExportId { get; set; }

        public SettingType SettingType { get; set; }

        /// <summary>
        /// Settings entries are chosen by SettingsType, and the first entry whose type matches
        /// SettingType is the current one.
        /// </summary>
        public List<ExportSettings> ExportSettings { get; set; }

        public bool IsPaused { get; set; }

        public Guid CompanyId { get; set; }

        public string AccessToken { get; set; }

        /// <summary>
        /// Errors are grouped by identifier, and each key holds every error added for it, in the
        /// order added.
        /// </summary>
        public Dictionary<string, List<ErrorResponse>> Errors { get; set; }

        public ConcurrentDictionary<string, string> Headers { get; }

        public string LicenseId { get; set; }

        /// <summary>
        /// Jobs of the running export keyed by job identifier; CompleteExport empties it and
        /// StopExport removes single entries.
        /// </summary>
        public ConcurrentDictionary<string, ExportJobResponse> Jobs { get; set; }

        /// <summary>
        /// Jobs whose blocks all completed; CompleteExport and StopExport leave it untouched, so
        /// entries outlive the run.
        /// </summary>
        public ConcurrentDictionary<string, ExportJobResponse> CompletedJobs { get; set; }

        public ResponseItem<LicenseInfo> LicenseResponse { get; set; }

        public bool IsCompanyNotActivated { get; set; }

        /// <summary>
        /// Source of the current job, unit and channel names; pausing, channel lookups and the
        /// per-job status broadcasts all read from this list.
        /// </summary>
        public List<ExportChannel> ExportChannels { get; set; }

        /// <summary>
        /// Status per export block; AllJobsCompleted and the IsJob* checks derive job and export
        /// state from these values.
        /// </summary>
        public ConcurrentDictionary<ExportBlock, ExportStatus> ExportBlockStatus { get; set; }

        /// <summary>
        /// Returns null and raises no LanguageChanged event when no setting matches SettingType;
        /// otherwise it changes the setting in place and returns it.
        /// </summary>
        public ExportSettings SetLanguage(Language language)
        {
            var setting = GetCurrentExportSetting();
            if (setting != null)
            {
                setting.Language = language;
                LanguageChanged?.Invoke(this, language);
            }
            return setting;
        }

        /// <summary>
        /// Falls back to English when no setting matches SettingType.
        /// </summary>
        public Language GetCurrentLanguage()
        {
            var setting = GetCurrentExportSetting();
            if (setting != null)
            {
                return setting.Language;
            }
            return Language.English;
        }

        public ExportSettings GetCurrentExportSetting()
        {
            return ExportSettings.FirstOrDefault(c => c.SettingsType == SettingType);
        }

        /// <summary>
        /// All four values must be present before the monitor counts as ready: a company, a
        /// license, at least one header and an access token.
        /// </summary>
        public bool IsInitialized()
        {
            return CompanyId != Guid.Empty 
                   && !string.IsNullOrEmpty(LicenseId) 
                   && Headers.Count != 0 
                   && !string.IsNullOrEmpty(AccessToken);
        }

        /// <summary>
        /// EventHandler raised when a job status changed (started, paused, failed)
        /// </summary>
        public event EventHandler<KeyValuePair<string, ExportStatus>> JobStatusChanged;

        /// <summary>
        /// EventHandler raised when the export status changed (started, paused)
        /// </summary>
        public event EventHandler<ExportResponse> ExportStatusChanged;

        /// <summary>
        /// EventHandler raised when job data cleared
        /// </summary>
        public event EventHandler<string> JobDataCleared;

        /// <summary>
        /// EventHandler raised when job was updated
        /// </summary>
        public event EventHandler<string> JobUpdated;

        /// <summary>
        /// Generate new cancelation token for a job
        /// </summary>
        /// <returns></returns>
        public CancellationToken GenerateToken(string jobIdentifier)
        {
            // A known job gets a fresh source that replaces any earlier one, so later cancellation
            // reaches only the newest token; an unknown job gets CancellationToken.None, which
            // never cancels.
            if (Jobs.ContainsKey(jobIdentifier))
            {
                var tokenSource = new CancellationTokenSource();
                Jobs[jobIdentifier].TokenSource = tokenSource;
                return tokenSource.Token;
            }
            return CancellationToken.None;
        }

        /// <summary>
        /// Add header for API calls
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void AddHeader(string key, string value)
        {
            // The first value stored for a key is kept, and later calls with the same key are
            // ignored.
            if (!Headers.ContainsKey(key))
            {
                Headers.TryAdd(key, value);
            }
        }

        /// <summary>
        /// Start export process
        /// </summary>
        public void StartExport(ExportResponse response)
        {
            // Clears the pause flag and reports Started for each job named in ExportChannels;
            // channel pause flags are left as they are.
            IsPaused = false;
            UpdateJobExportStatuses(ExportStatus.Started);
            UpdateExportStatus(response);
        }

        /// <summary>
        /// Pause export process
        /// </summary>
        public void PauseExport(ExportResponse response)
        {
            // Reports Paused per job before the channels are flagged, so handlers run while
            // channel flags still hold their earlier values.
            IsPaused = true;
            UpdateJobExportStatuses(ExportStatus.Paused);
            UpdateExportStatus(response);

            foreach (ExportChannel exportChannel in ExportChannels)
            {
                exportChannel.Channel.IsPaused = true;
            }
        }

        public void UpdateExportStatus(ExportResponse response)
        {
            ExportStatusChanged?.Invoke(this, response);
        }

        /// <summary>
        /// Job identifiers come from ExportChannels, not from Jobs, so a job with no channels gets
        /// no status event.
        /// </summary>
        public void UpdateJobExportStatuses(ExportStatus status)
        {
            foreach (var job in GetCurrentExportingJobIdentifiers())
            {
                JobStatusChanged?.Invoke(this, KeyValuePair.Create(job, status));
            }
        }

        /// <summary>
        /// Export block started for a job by jobIdentifier, unitconnection and data are being exported
        /// </summary>
        /// <param name="jobIdentifier"></param>
        /// <param name="unitConnection"></param>
        /// <param name="lastProcessed"></param>
        public void StartExportBlock(string jobIdentifier, string unitConnection, string lastProcessed)
        {
            // A new key is built from the three values for the lookup, so whether an existing
            // block is found depends on ExportBlock's equality for those values.
            var job = new ExportBlock(jobIdentifier, unitConnection, lastProcessed);
            if (ExportBlockStatus.ContainsKey(job))
            {
                ExportBlockStatus[job] = ExportStatus.Started;
            }
            else
            {
                ExportBlockStatus.TryAdd(
                    new ExportBlock(jobIdentifier, unitConnection, lastProcessed)
                    , ExportStatus.Started);
                // Started is reported only the first time a block appears; restarting a known
                // block changes its status without an event.
                JobStatusChanged?.Invoke(this, KeyValuePair.Create(jobIdentifier, ExportStatus.Started));
            }
        }

        /// <summary>
        /// Export block paused for a job by jobIdentifier, unitconnection because the export is paused
        /// </summary>
        /// <param name="jobIdentifier"></param>
        /// <param name="unitConnection"></param>
        /// <param name="lastProcessed"></param>
        public void PauseExportBlock(string jobIdentifier, string unitConnection, string lastProcessed)
        {
            // Unknown blocks are ignored, so pausing never adds an entry.
            var job = new ExportBlock(jobIdentifier, unitConnection, lastProcessed);
            if (ExportBlockStatus.ContainsKey(job))
            {
                ExportBlockStatus[job] = ExportStatus.Paused;
            }
        }

        /// <summary>
        /// Export block completed for a job by jobIdentifier, unitconnection all required channels were exported succesfully
        /// </summary>
        /// <param name="jobIdentifier"></param>
        /// <param name="unitConnection"></param>
        /// <param name="lastProcessed"></param>
        public void CompleteExportBlock(string jobIdentifier, string unitConnection, string lastProcessed)
        {
            // Example: job A has blocks (A,u1) Completed and (A,u2) Started; completing (A,u2)
            // makes IsJobCompleted(A) true, so Completed is raised and A is copied to
            // CompletedJobs.
            var job = new ExportBlock(jobIdentifier, unitConnection, lastProcessed);
            if (ExportBlockStatus.ContainsKey(job))
            {
                ExportBlockStatus[job] = ExportStatus.Completed;
            }

            // The job-level check runs even if the block was unknown, so a call for a job whose
            // blocks are already all completed raises Completed again.
            if (IsJobCompleted(jobIdentifier))
            {
                JobStatusChanged?.Invoke(this, KeyValuePair.Create(jobIdentifier, ExportStatus.Completed));
                if (Jobs.ContainsKey(jobIdentifier))
                {
                    Jobs[jobIdentifier].IsCompleted = true;
                    CompletedJobs[jobIdentifier] = Jobs[jobIdentifier];
                }
            }

            // An empty ExportBlockStatus also counts as all completed. ExportStatusChanged is
            // raised after CompleteExport, so handlers see the cleared state.
            if (AllJobsCompleted())
            {
                CompleteExport();
                ExportStatusChanged?.Invoke(this, new ExportResponse());
            }
        }

        /// <summary>
        /// Export block failed for a job by jobIdentifier, unitconnection because of an exception
        /// </summary>
        /// <param name="jobIdentifier"></param>
        /// <param name="unitConnection"></param>
        /// <param name="lastProcessed"></param>
        public void FailExportBlock(string jobIdentifier, string unitConnection, string lastProcessed)
        {
            // Marks the block Failed if known; the job's HasErrors flag below is set whether or
            // not the block was found.
            var job = new ExportBlock(jobIdentifier, unitConnection, lastProcessed);
            if (ExportBlockStatus.ContainsKey(job))
            {
                ExportBlockStatus[job] = ExportStatus.Failed;
            }
            if (Jobs.ContainsKey(jobIdentifier))
            {
                Jobs[jobIdentifier].HasErrors = true;
            }

            // Failed is raised only when every block of the job has failed. A job with one failed
            // block and one completed block raises neither Failed nor Completed, but
            // AllJobsCompleted still counts both blocks as finished.
            if (IsJobFailed(jobIdentifier))
            {
                JobStatusChanged?.Invoke(this, KeyValuePair.Create(jobIdentifier, ExportStatus.Failed));
            }

            if (AllJobsCompleted())
            {
                CompleteExport();
                ExportStatusChanged?.Invoke(this, new ExportResponse());
            }
        }

        /// <summary>
        /// Clearing needs every block of the job to reach Cleared before the job's data counts as
        /// cleared.
        /// </summary>
        public void ClearExportBlock(string jobIdentifier, string unitConnection, string lastProcessed)
        {
            var job = new ExportBlock(jobIdentifier, unitConnection, lastProcessed);
            if (ExportBlockStatus.ContainsKey(job))
            {
                ExportBlockStatus[job] = ExportStatus.Cleared;
            }

            // Once all blocks are Cleared, handlers are told to drop the job's data, and every
            // block of the job is then set back to Started without a JobStatusChanged event.
            if (IsJobCleared(jobIdentifier))
            {
                JobDataCleared?.Invoke(this, jobIdentifier);

                // ToList takes a snapshot of the keys before their values are rewritten.
                foreach (var exportBlock in ExportBlockStatus
                      .Where(c => c.Key.JobIdentifier == jobIdentifier).Select(c => c.Key)
                      .ToList())
                {
                    ExportBlockStatus[exportBlock] = ExportStatus.Started;
                }

            }
        }

        /// <summary>
        /// Gets status of export by jobIdentifier, unitconnection
        /// </summary>
        public ExportStatus GetExportBlockStatus(string jobIdentifier, string unitConnection, string lastProcessed)
        {
            // An unknown block reads as Failed, so IsExportBlockFinished returns true for blocks
            // that were never started or were already cleared away.
            var job = new ExportBlock(jobIdentifier, unitConnection, lastProcessed);
            if (ExportBlockStatus.ContainsKey(job))
            {
                return ExportBlockStatus[job];
            }
            return ExportStatus.Failed;
        }

        public bool IsExportBlockFinished(string jobIdentifier, string unitConnection, string lastProcessed)
        {
            var status = GetExportBlockStatus(jobIdentifier, unitConnection, lastProcessed);
            return status == ExportStatus.Completed || status == ExportStatus.Failed;
        }

        /// <summary>
        /// An empty channel list returns false, because All would otherwise return true for no
        /// channels.
        /// </summary>
        public bool AllChannelsPaused()
        {
            if (ExportChannels.Count > 0)
            {
                return ExportChannels.All(c => c.Channel.IsPaused);
            }
            return false;
        }

        /// <summary>
        /// Finished means Completed or Failed; any block that is Started, Paused or Cleared keeps
        /// the export running, and no blocks at all returns true.
        /// </summary>
        public bool AllJobsCompleted()
        {
            foreach (ExportBlock key in ExportBlockStatus.Keys)
            {
                if (ExportBlockStatus[key] != ExportStatus.Completed
                    && ExportBlockStatus[key] != ExportStatus.Failed)
                {
                    return false;
                }
            }
            return true;
        }

        public bool IsExportStarted()
        {
            return ExportId != Guid.Empty;
        }

        /// <summary>
        /// Job is in progress if one of the export blocks are in progress
        /// </summary>
        /// <returns></returns>
        public bool IsJobStarted(string jobIdentifier)
        {
            // Returns true if any one block of the job is Started; with no blocks, or none for
            // this job, returns false.
            if (ExportBlockStatus.Count == 0)
            {
                return false;
            }
            var exports = ExportBlockStatus
                .Where(c => c.Key.JobIdentifier == jobIdentifier)
                .Select(c => c.Key);

            if (!exports.Any())
                return false;

            foreach (ExportBlock export in exports)
            {
                if (ExportBlockStatus[export] == ExportStatus.Started)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Job is failed if all the export blocks are failed
        /// </summary>
        /// <returns></returns>
        public bool IsJobFailed(string jobIdentifier)
        {
            // Returns true only if every block of the job is Failed, and false when the job has no
            // blocks.
            if (ExportBlockStatus.Count == 0)
            {
                return false;
            }

            var exports = ExportBlockStatus
                .Where(c => c.Key.JobIdentifier == jobIdentifier)
                .Select(c => c.Key);

            if (!exports.Any())
                return false;

            foreach (ExportBlock export in exports)
            {
                if (ExportBlockStatus[export] != ExportStatus.Failed)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Job is paused if all the export blocks are paused
        /// </summary>
        /// <returns></returns>
        public bool IsJobPaused(string jobIdentifier)
        {
            // Returns true only if every block of the job is Paused, and false when the job has no
            // blocks.
            if (ExportBlockStatus.Count == 0)
            {
                return false;
            }

            var exports = ExportBlockStatus
                .Where(c => c.Key.JobIdentifier == jobIdentifier)
                .Select(c => c.Key);

            if (!exports.Any())
                return false;

            foreach (ExportBlock export in exports)
            {
                if (ExportBlockStatus[export] != ExportStatus.Paused)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Job is completed if all the export blocks are completed
        /// </summary>
        /// <returns></returns>
        public bool IsJobCompleted(string jobIdentifier)
        {
            // Returns true only if every block of the job is Completed, and false when the job has
            // no blocks.
            if (ExportBlockStatus.Count == 0)
            {
                return false;
            }

            var exports = ExportBlockStatus
                .Where(c => c.Key.JobIdentifier == jobIdentifier)
                .Select(c => c.Key);

            if (!exports.Any())
                return false;

            foreach (ExportBlock export in exports)
            {
                if (ExportBlockStatus[export] != ExportStatus.Completed)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true only if every block of the job is Cleared, and false when the job has no
        /// blocks; ClearExportBlock relies on this.
        /// </summary>
        public bool IsJobCleared(string jobIdentifier)
        {
            if (ExportBlockStatus.Count == 0)
            {
                return false;
            }

            var exports = ExportBlockStatus
                .Where(c => c.Key.JobIdentifier == jobIdentifier)
                .Select(c => c.Key);

            if (!exports.Any())
                return false;

            foreach (ExportBlock export in exports)
            {
                if (ExportBlockStatus[export] != ExportStatus.Cleared)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Determine if channel is paused one by one
        /// </summary>
        /// <param name="jobIdentifier"></param>
        /// <param name="unitConnection"></param>
        /// <param name="channelName"></param>
        /// <returns></returns>
        public bool IsChannelPaused(string jobIdentifier, string unitConnection, string channelName)
        {
            // All three values must match one channel; if none matches, the channel counts as not
            // paused.
            var channel = ExportChannels.FirstOrDefault(c => c.JobIdentifier.Equals(jobIdentifier) && c.UnitConnection.Equals(unitConnection) && c.Channel.Name.Equals(channelName));
            if (channel == null)
                return false;
            return channel.Channel.IsPaused;
        }

        public void UpdateJob(string jobIdentifier)
        {
            JobUpdated?.Invoke(this, jobIdentifier);
        }

        /// <summary>
        /// Raises JobUpdated once per distinct job in ExportChannels, the same set the status
        /// broadcasts use.
        /// </summary>
        public void UpdateExportJobs()
        {
            foreach (var jobIdentifier in GetCurrentExportingJobIdentifiers())
            {
                JobUpdated?.Invoke(this, jobIdentifier);
            }
        }

        /// <summary>
        /// Complete export, cancel all running jobs and delete all datas
        /// </summary>
        public void CompleteExport(bool cancellation = false)
        {
            // Tokens are cancelled before the collections are emptied, so running work is
            // signalled while its job entries still exist.
            lock (lockObj)
            {
                foreach (var job in Jobs.Values)
                {
                    job.TokenSource?.Cancel();
                }
                // Canceled is reported for each job only when the caller asks for it; the normal
                // completion paths call this without the flag.
                if (cancellation)
                {
                    foreach (var job in Jobs.Keys)
                    {
                        JobStatusChanged?.Invoke(this, KeyValuePair.Create(job, ExportStatus.Canceled));
                    }
                }
                // Errors, Headers, CompletedJobs and settings are not cleared, so they carry over
                // to the next export.
                ExportChannels.Clear();
                ExportBlockStatus.Clear();
                Jobs.Clear();
                ExportId = Guid.Empty;
            }
        }

        /// <summary>
        /// Stop export by job
        /// </summary>
        public void StopExport(string jobIdentifier)
        {
            // StopExport calls CompleteExport while it holds this lock. The nested lock on the
            // same object succeeds because Monitor locks are reentrant for the owning thread.
            lock (lockObj)
            {
                if (Jobs.ContainsKey(jobIdentifier))
                {
                    Jobs[jobIdentifier].TokenSource?.Cancel();
                }
                // The removal and the Canceled event below run even when the job identifier was
                // unknown.
                Jobs.TryRemove(jobIdentifier, out var response);

                foreach (var exportChannel in ExportChannels.Where(c => c.JobIdentifier == jobIdentifier).ToList())
                {
                    ExportChannels.Remove(exportChannel);
                }

                // Enumerating a ConcurrentDictionary while removing from it does not throw, so
                // every block of the job is dropped in this one pass.
                foreach (var exportStatus in ExportBlockStatus
                              .Where(c => c.Key.JobIdentifier == jobIdentifier))
                {
                    ExportBlockStatus.TryRemove(exportStatus.Key, out _);
                }
                JobStatusChanged?.Invoke(this, KeyValuePair.Create(jobIdentifier, ExportStatus.Canceled));
                // Stopping the last job, or leaving only finished blocks, ends the whole export
                // and reports it with an empty response.
                if (AllJobsCompleted() || !Jobs.Any())
                {
                    CompleteExport();
                    ExportStatusChanged?.Invoke(this, new ExportResponse());
                }
            }
        }

        /// <summary>
        /// Set last processed data identifier for a job by jobidentifier, unitConnection
        /// This is useful, when there are no channel datas in a range
        /// </summary>
        public void SetLastProcessedForUnitByIdentifier(string jobIdentifier, string unitConnection, string lastProcessed)
        {
            // Updates or creates the unit's LastProcessed for a known job; unknown jobs are
            // ignored.
            if (Jobs.ContainsKey(jobIdentifier))
            {
                if (Jobs[jobIdentifier].Units.ContainsKey(unitConnection))
                {
                    Jobs[jobIdentifier].Units[unitConnection].LastProcessed = lastProcessed;
                }
                else
                {
                    Jobs[jobIdentifier].Units.Add(unitConnection, new ExportUnitResponse(){LastProcessed = lastProcessed});
                }
            }
        }

        /// <summary>
        /// Add empty units to a job by jobIdentifier
        /// </summary>
        /// <param name="jobIdentifier"></param>
        /// <param name="unitConnections"></param>
        public void AddEmptyUnits(string jobIdentifier, IEnumerable<string> unitConnections)
        {
            // Adds only missing units with an empty response, so existing unit progress is kept;
            // unknown jobs are ignored.
            if (Jobs.ContainsKey(jobIdentifier))
            {
                foreach (var unitConnection in unitConnections)
                {
                    if (!Jobs[jobIdentifier].Units.ContainsKey(unitConnection))
                    {
                        Jobs[jobIdentifier].Units.Add(unitConnection, new ExportUnitResponse());
                    }
                }
            }
        }

        public List<string> GetCurrentExportingJobIdentifiers()
        {
            return ExportChannels.Select(c => c.JobIdentifier).Distinct().ToList();
        }

        /// <summary>
        /// Returns distinct unit connections for the job, taken from ExportChannels.
        /// </summary>
        public List<string> GetCurrentExportingUnitConnectionsByJobIdentifier(string jobIdentifier)
        {
            return ExportChannels.Where(c => c.JobIdentifier == jobIdentifier).Select(c => c.UnitConnection).Distinct().ToList();
        }

        /// <summary>
        /// Returns distinct channel names for one job and unit, so several channel entries with the
        /// same name appear once.
        /// </summary>
        public List<string> GetCurrentExportingChannelNamesByJobIdentifierAndUnitConnection(string jobIdentifier, string unitConnection)
        {
            return ExportChannels.Where(c => c.JobIdentifier == jobIdentifier && c.UnitConnection == unitConnection).Select(c => c.Channel.Name).Distinct().ToList();
        }

        /// <summary>
        /// Add errors during the process
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="error"></param>
        public void AddErrorResponse(string identifier, ErrorResponse error)
        {
            // Appends to the identifier's list, creating the list the first time, so repeated
            // errors build up rather than replace each other.
            if (Errors.ContainsKey(identifier))
            {
                Errors[identifier].Add(error);
            }
            else
            {
                Errors.Add(identifier, new List<ErrorResponse>() { error });
            }
        }

    }
}
