using System.Collections.Concurrent;
using CloudExport.App.Models;
using Job = CloudExport.DBLayer.Entities.Job;

namespace CloudExport.App.Helpers
{
    /// <summary>
    /// State of the cloud export shared by the services: the company id, the queue of export requests and the running exports
    /// </summary>
    public class InMemoryStorage
    {
        private readonly TaskCompletionSource<Guid> companyIdSource = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly ConcurrentQueue<Export> exportQueue = new ConcurrentQueue<Export>();
        private readonly ConcurrentDictionary<Guid, Export> exports = new ConcurrentDictionary<Guid, Export>();
        private Guid companyId;

        /// <summary>
        /// Company of the licence's user in the cloud; once it is set, the cloud is ready
        /// </summary>
        public Guid CompanyId
        {
            get => companyId;
            set
            {
                companyId = value;
                companyIdSource.TrySetResult(value);
            }
        }

        public Task WaitForCloudInitialization() => companyIdSource.Task;

        public Task<Guid> WaitForCompanyId() => companyIdSource.Task;

        public IDictionary<string, string> GetHeaders()
        {
            return new Dictionary<string, string> { ["CompanyId"] = CompanyId.ToString() };
        }

        public void AddExportRequest(ExportRequest request, Job job)
        {
            var export = new Export { Id = Guid.NewGuid(), JobId = request.JobId, Job = job, StartTime = DateTime.UtcNow };
            exports[export.Id] = export;
            exportQueue.Enqueue(export);
        }

        /// <summary>
        /// Next export to start (cancelled ones are skipped), or null
        /// </summary>
        public Export? GetExportRequest()
        {
            while (exportQueue.TryDequeue(out var export))
                if (exports.ContainsKey(export.Id))
                    return export;
            return null;
        }

        public IEnumerable<KeyValuePair<Guid, Export>> GetActiveExports()
        {
            return exports.Where(e => e.Value.IsInitialized).ToList();
        }

        public void AddExportBlocks(Guid exportId, ExportBlock exportBlock)
        {
            if (exports.TryGetValue(exportId, out var export))
                lock (export.Blocks)
                    export.Blocks.Add(exportBlock);
        }

        public IEnumerable<int> GetExportingJobIds()
        {
            return exports.Values.Select(e => e.JobId).ToList();
        }

        /// <summary>
        /// An offline job waits until no export request is queued
        /// </summary>
        public bool CanAddOfflineJobToQueue()
        {
            return exportQueue.IsEmpty;
        }

        /// <summary>
        /// Drops the exports whose blocks have all completed
        /// </summary>
        public Task CleanUpExports()
        {
            foreach (var export in exports.Values.Where(e => e.IsInitialized))
            {
                bool completed;
                lock (export.Blocks)
                    completed = export.Blocks.Count > 0 && export.Blocks.All(b => b.IsCompleted);
                if (completed)
                    exports.TryRemove(export.Id, out _);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Cancels and drops the exports of the job
        /// </summary>
        public void CancelExport(int jobId)
        {
            foreach (var export in exports.Values.Where(e => e.JobId == jobId))
            {
                lock (export.Blocks)
                    foreach (var block in export.Blocks)
                        block.TokenSource.Cancel();
                exports.TryRemove(export.Id, out _);
            }
        }
    }
}
