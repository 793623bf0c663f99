/*
 * Prepares the database and then runs its long-lived upkeep tasks. ExecuteAsync connects and
 * applies migrations, and stops early if they fail. It then waits for the app config and marks
 * jobs left in progress by an earlier termination as stopped. Finally it runs data removal and DB
 * monitoring together until both end. The constructor subscribes to the writer's free-space
 * events, so changes in warning and error state get logged.
 */
using CloudExport.DataReader;
using CloudExport.DBLayer.Repositories;
using CloudExport.DBLayer.Repositories.Interfaces;
using CloudExport.Common.Models.Configuration;

namespace CloudExport.App.Services
{
    public class DbMonitorHostedService : BaseHostedService
    {
        private readonly IDBWriter _dbWriter;
        private readonly AppSettingsExtended _appSettings;

        public DbMonitorHostedService(IDBWriter dbWriter,
                                      AppSettingsExtended appSettings,
                                      ILogger<DbMonitorHostedService> logger) : base(logger)
        {
            _dbWriter = dbWriter;
            _appSettings = appSettings;

            _dbWriter.FreeSpaceWarningStateChanged += _dbWriter_FreeSpaceWarningStateChanged;
            _dbWriter.FreeSpaceErrorStateChanged += _dbWriter_FreeSpaceErrorStateChanged;
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            cancellationToken.Register(() => _logger.LogInformation("DbMonitorHostedService hosted service is stopping."));           

            //connect db and check migrations
            await _dbWriter.ConnectAsync();
            _logger.LogInformation("Applying DB migrations");
            // Migration has to succeed first. On a false result the method returns, and no config
            // wait, job update or background task follows.
            bool applyResult = _dbWriter.ApplyMigration();

            if (!applyResult)
            {
                _logger.LogError("App exited due to DB migration error");
                return;
            }
            
            // The config is awaited only after migration, and it is passed to RunDataRemovalAsync
            // below.
            var AppConfig = await _appSettings.WaitForAppConfigAsync();

            //set job stops to "STOPPED" in DB is case of application was terminated when job was in progress.
            await _dbWriter.UpdateJobsStopTimeAsync();

            //spawn additional background tasks
            List<Task> tasks = new List<Task>();
            // Both tasks are started before WhenAll. If one faults, the exception surfaces only
            // after the other has also completed.
            tasks.Add(_dbWriter.RunDataRemovalAsync(AppConfig));
            tasks.Add(_dbWriter.RunDBMonitorAsync(_appSettings.HardwareConfig));
            await Task.WhenAll(tasks);
        }

        private void _dbWriter_FreeSpaceWarningStateChanged(double dbUsedSizeInPercent)
        {
            // The percentage argument is ignored. A line is logged only when the flag shows the
            // state is now active, so a change back to inactive logs nothing.
            if (_dbWriter?.FreeSpaceWarningActive == true) _logger.LogWarning($"Warning: DB free space to low!");
        }

        private void _dbWriter_FreeSpaceErrorStateChanged(double dbUsedSizeInPercent)
        {
            if (_dbWriter?.FreeSpaceErrorActive == true) _logger.LogError("Error: DB free space to low!");
        }
    }
}
