/*
 * Starts and stops the two data port jobs according to license state and database free space.
 * After waiting for a license, the database and the app config, it runs StartOrStop once, and
 * again on every license check and every change in the free-space error state. It then idles until
 * cancellation. StartOrStop initialises each job that is not ready. It starts the auto-start jobs
 * when the data reader license is valid and no free-space error is active, and otherwise stops
 * running jobs in the background.
 */
using CloudExport.Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using CloudExport.Common.Models.Configuration;
using CloudExport.DataReader;
using CloudExport.DBLayer.Repositories;
using mivira;
using CloudExport.DBLayer.Repositories.Interfaces;
using System;

namespace CloudExport.App.Services
{
    public class DataReaderHostedService : BaseHostedService
    {
        private readonly AppSettingsExtended _appSettings;
        private readonly LicenseMonitor _licenseMonitor;
        public DataPortsMng dataPortsMng;
        private readonly IDBWriter _dbWriter;
        private readonly MiviRa _miviRa;

        public DataReaderHostedService(DataPortsMng dataPortsMng,
            AppSettingsExtended appSettings,
            LicenseMonitor licenseMonitor,
            IDBWriter dbWriter,
            ILogger<DataReaderHostedService> logger, MiviRa miviRa) : base(logger)
        {
            this.dataPortsMng = dataPortsMng;
            _appSettings = appSettings;
            _licenseMonitor = licenseMonitor;
            _dbWriter = dbWriter;
            _miviRa = miviRa;
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            cancellationToken.Register(() =>
                _logger.LogInformation("DataReaderHostedService hosted service is stopping."));

            // Handlers are attached only after all three waits, so StartOrStop never runs before a
            // license, the database and the config are available.
            await _licenseMonitor.WaitForLicenseAsync();
            await _dbWriter.WaitForDBAsync();
            await _appSettings.WaitForAppConfigAsync();

            _licenseMonitor.LicenseChecked += _licenseMonitor_LicenseChecked;
            _dbWriter.FreeSpaceErrorStateChanged += _dbWriter_FreeSpaceErrorStateChanged;

            StartOrStop();
            // A -1 delay waits indefinitely; it ends only when the token is cancelled, which
            // throws OperationCanceledException.
            await Task.Delay(-1, cancellationToken);
        }

        private void _licenseMonitor_LicenseChecked(object sender)
        {
            StartOrStop();
        }

        private void _dbWriter_FreeSpaceErrorStateChanged(double dbUsedSizeInPercent)
        {
            StartOrStop();
        }

        private void StartOrStop()
        {
            // Returns early while config or license is missing, leaving both jobs untouched.
            if (_appSettings.AppConfig == null || _licenseMonitor.License == null)
                return;

            if (!dataPortsMng.DataPortsJob.IsReady)
                dataPortsMng.DataPortsJob.Init(_appSettings, _appSettings.AppConfig.JobSettings,
                    _appSettings.AppConfig.DataPorts, _licenseMonitor.License, _dbWriter, _miviRa);

            if (!dataPortsMng.DataPortsJob2.IsReady)
                dataPortsMng.DataPortsJob2.Init(_appSettings, _appSettings.AppConfig.JobSettings2,
                    _appSettings.AppConfig.DataPorts2, _licenseMonitor.License, _dbWriter, _miviRa);

            // The singleUnit value from the license check is applied to both jobs before they
            // start.
            if (_licenseMonitor.IsDataReaderLicenseValid(out var singleUnit) && !_dbWriter.FreeSpaceErrorActive)
            {
                dataPortsMng.DataPortsJob.SingleUnit = singleUnit;
                dataPortsMng.DataPortsJob2.SingleUnit = singleUnit;
                Start();
            }
            else
            {
                _logger.LogWarning("Invalid license, stopping service");
                // Stop runs on a thread-pool task that is not awaited, so the handler returns at
                // once and exceptions from stopping are not observed here.
                Task.Run(() =>Stop());
            }
        }

        private void Start()
        {
            // Only enabled jobs in Auto start mode that are not already running are started; jobs
            // in other start modes are left alone.
            if (_appSettings.AppConfig?.JobSettings.IsEnabled == true &&
                _appSettings.AppConfig?.JobSettings.StartMode == Common.Enums.JobStartModes.Auto &&
                dataPortsMng?.DataPortsJob.IsStarted == false)
            {
                dataPortsMng.DataPortsJob.Start();
            }

            if (_appSettings.AppConfig?.JobSettings2.IsEnabled == true &&
                _appSettings.AppConfig?.JobSettings2.StartMode == Common.Enums.JobStartModes.Auto &&
                dataPortsMng?.DataPortsJob2.IsStarted == false)
            {
                dataPortsMng.DataPortsJob2.Start();
            }
        }

        private async Task Stop()
        {
            // Only enabled jobs that are running are stopped, the first job and then the second,
            // each awaited in turn.
            if (_appSettings.AppConfig?.JobSettings.IsEnabled == true && dataPortsMng?.DataPortsJob.IsStarted == true)
            {
                await dataPortsMng.DataPortsJob.Stop();
            }

            if (_appSettings.AppConfig?.JobSettings2.IsEnabled == true && dataPortsMng?.DataPortsJob2.IsStarted == true)
            {
                await dataPortsMng.DataPortsJob2.Stop();
            }
        }
    }
}
