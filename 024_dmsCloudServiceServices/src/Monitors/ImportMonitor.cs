/*
 * Holds the shared import state: one ImportResponse whose jobs are keyed by job id, and the
 * licences offered for import. UpdateJobImportStatus changes a job's status and then raises
 * ImportStatusChanged with the whole response. The event fires even when the id is not found.
 */
using System;
using System.Collections.Generic;
using dmsCloudService.Services.Enums;
using dmsCloudService.Services.Responses;

namespace dmsCloudService.Services.Monitors
{
    public class ImportMonitor
    {
        public ImportMonitor()
        {
            ImportResponse = new ImportResponse();
            AvailableLicenses = new List<LicenseInfo>();
        }

        /// <summary>
        /// EventHandler raised when the status of an imported job changed
        /// </summary>
        public event EventHandler<ImportResponse> ImportStatusChanged;

        /// <summary>
        /// Get-only, so the response object itself is never replaced; its Jobs dictionary is
        /// concurrent.
        /// </summary>
        public ImportResponse ImportResponse { get; }

        public IEnumerable<LicenseInfo> AvailableLicenses { get; set; }

        public void UpdateJobImportStatus(int jobId, ImportStatus status)
        {
            if (ImportResponse.Jobs.TryGetValue(jobId, out var job))
            {
                job.Status = status;
            }
            ImportStatusChanged?.Invoke(this, ImportResponse);
        }
    }
}
