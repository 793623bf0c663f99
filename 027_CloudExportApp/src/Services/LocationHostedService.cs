/*
 * Starts or stops GPS location recording as license, free-space state and configuration allow.
 * After waiting for license, database and configuration, it subscribes to license-check and
 * free-space events, applies the current state once, then idles until cancellation. Every event
 * reruns the same decision.
 */
using CloudExport.Common;
using CloudExport.Common.Models.Configuration;
using CloudExport.DataReader;
using CloudExport.DBLayer.Repositories;
using CloudExport.DBLayer.Repositories.Interfaces;
using mivira;

namespace CloudExport.App.Services
{
    public class LocationHostedService : BaseHostedService
    {
        private readonly AppSettingsExtended _appSettings;
        private readonly LicenseMonitor _licenseMonitor;
        private readonly IDBWriter _dbWriter;
        public DataPortsMng dataPortsMng;
        private MiviRa _miviRa;

        /// <summary>
        /// Created at most once, on the first evaluation where SaveLocation is set; it is never
        /// replaced, so later GPS setting changes do not rebuild it.
        /// </summary>
        private Location location = null;

        public LocationHostedService(DataPortsMng dataPortsMng,
            AppSettingsExtended appSettings, LicenseMonitor licenseMonitor, IDBWriter dbWriter,
            ILogger<LocationHostedService> logger, MiviRa miviRa) : base(logger)
        {
            this.dataPortsMng = dataPortsMng;
            _appSettings = appSettings;
            _licenseMonitor = licenseMonitor;
            _dbWriter = dbWriter;
            _miviRa = miviRa;
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            cancellationToken.Register(() => _logger.LogInformation($"LocationHostedService hosted service is stopping."));

            await _licenseMonitor.WaitForLicenseAsync();
            await _dbWriter.WaitForDBAsync();
            await _appSettings.WaitForAppConfigAsync();

            // Subscribing after the waits means earlier events are missed; the direct StartOrStop
            // call below covers this by applying the current state.
            _licenseMonitor.LicenseChecked += _licenseMonitor_LicenseChecked;
            _dbWriter.FreeSpaceErrorStateChanged += _dbWriter_FreeSpaceErrorStateChanged;

            StartOrStop();

            // An infinite delay keeps the service alive; it ends only through cancellation, which
            // throws.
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
            if (_appSettings.AppConfig is null || _licenseMonitor.License is null)
                return;

			if (_appSettings.AppConfig.GPSSettings.SaveLocation && location is null)
            {
                int serrr = 0;
				// A non-numeric license ID leaves the value at 0, while "12345" gives 12345.
				if (Int32.TryParse(_licenseMonitor.LicenseId, out int val))
                    serrr = val;

                location = new Location(_appSettings.AppConfig.GPSSettings, _dbWriter, serrr, _miviRa);
            }

			// Recording runs only with a valid data reader license and no active free-space error;
			// Start and Stop check IsStarted, so repeated events do not start or stop it twice.
			if (_licenseMonitor.IsDataReaderLicenseValid(out _) && !_dbWriter.FreeSpaceErrorActive)
                Start();
            else
                Stop();
        }

        private void Start()
        {
            if (_appSettings.AppConfig?.GPSSettings.SaveLocation == true && location is not null && !location.IsStarted)
            {
                _logger.LogInformation("Starting Location service");

                location?.Start();
            }
        }

        private void Stop()
        {
            if (location?.IsStarted == true)
            {
                _logger.LogInformation("Stopping Location service");

                location?.Stop();
            }
        }
    }
}
