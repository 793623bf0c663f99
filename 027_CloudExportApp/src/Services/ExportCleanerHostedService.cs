/*
 * Repeatedly runs CleanUpExports on in-memory storage, and cancels a job's export when the DB
 * writer reports that job being removed. The loop waits refreshDelay after each cleanup. After any
 * other error it logs and waits errorDelay before retrying. It leaves the loop when the stopping
 * token is cancelled. The JobRemoving subscription made in the constructor works apart from the
 * loop.
 */
using CloudExport.App.Helpers;
using CloudExport.DBLayer.Repositories.Interfaces;

namespace CloudExport.App.Services
{
    public class ExportCleanerHostedService : BaseHostedService
    {
        #region Properties and Constructor

        private readonly InMemoryStorage _inMemoryStorage;
        private readonly IDBWriter _dbWriter;

        public ExportCleanerHostedService(InMemoryStorage inMemoryStorage, IDBWriter dbWriter,
            ILogger<ExportCleanerHostedService> logger) : base(logger)
        {
            _inMemoryStorage = inMemoryStorage;
            _dbWriter = dbWriter;
            // Subscribed at construction, so removals reach CancelExport whether or not the
            // cleanup loop is running.
            _dbWriter.JobRemoving += _dbWriter_JobRemoving;
        }

        #endregion Properties and Constructor

        #region ExecuteAsync

        /// <summary>
        /// Check remove queue to handle file data
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // This method will be triggered before hosted services are shut down            
            cancellationToken.Register(() => _logger.LogInformation("ExportCleanerHostedService hosted service is stopping."));

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await _inMemoryStorage.CleanUpExports();
                    await Task.Delay(refreshDelay, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Only cancellations that happen while the token is cancelled end the loop
                    // quietly; any other OperationCanceledException goes to the general handler
                    // and is logged.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError($"An error has occurred in ExportCleanerHostedService. Message: {ex.Message} \n Stack: {ex.StackTrace}");
                    // This delay is outside the try, so cancelling here throws out of ExecuteAsync
                    // instead of being caught.
                    await Task.Delay(errorDelay, cancellationToken);
                }
            }
        }

        #endregion ExecuteAsync

        #region DB event handlers

        /// <summary>
        /// The job id from the DB writer is passed through unchanged.
        /// </summary>
        private void _dbWriter_JobRemoving(int jobId)
        {
            _inMemoryStorage.CancelExport(jobId);
        }

        #endregion DB event handlers
    }
}
