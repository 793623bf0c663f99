/*
 * Starts up to two TCP/IP data streams, one per export job, once the application configuration is
 * available. Each stream is built from its job's data stream settings and the matching port set
 * from DataPortsMng, given a log prefix and initialised. The service then waits with no timeout
 * until it is stopped, keeping the streams referenced through its fields.
 */
using CloudExport.Common;
using CloudExport.Common.Models.Configuration;
using CloudExport.DataReader;
using CloudExport.DBLayer.Repositories.Interfaces;

namespace CloudExport.App.Services
{
    public class DataStreamHostedService : BaseHostedService
    {
        private readonly AppSettingsExtended _appSettings;
        private readonly LicenseMonitor _licenseMonitor;
        private readonly IDBWriter _dbWriter;
        public readonly DataPortsMng _dataPortsMng;

        /// <summary>
        /// Stays null unless ExecuteAsync finds job 1 enabled with TCP/IP on; dataStream2 follows
        /// the same rule for job 2.
        /// </summary>
        private DataStream dataStream = null;
        private DataStream dataStream2 = null;

        public DataStreamHostedService(DataPortsMng dataPortsMng,
                                       AppSettingsExtended appSettings,
                                       LicenseMonitor licenseMonitor,
                                       IDBWriter dbWriter,
                                       ILogger<DataStreamHostedService> logger) : base(logger)
        {
			_dataPortsMng = dataPortsMng;

			_appSettings = appSettings;

            _licenseMonitor = licenseMonitor;
            _dbWriter = dbWriter;
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Configuration is awaited before any check; the conditions below read
            // _appSettings.AppConfig, and their ?. operators make a null config count as disabled.
            var AppConfig = await _appSettings.WaitForAppConfigAsync();

            //data stream job 1
            if (_appSettings.AppConfig?.JobSettings.IsEnabled == true && _appSettings.AppConfig?.DataStreamSettings.TcpIpIsEnabled == true)
            {
                _logger.LogInformation("Starting data stream for job 1");

                // Job 1 pairs DataStreamSettings with DataPortsJob, and job 2 pairs
                // DataStreamSettings2 with DataPortsJob2; the prefixes keep their log lines apart.
                dataStream = new DataStream(_appSettings.AppConfig.DataStreamSettings, _dataPortsMng.DataPortsJob) { LogPrefix = "Job1: "  };
                dataStream?.Init();
            }

            //data stream job 2
            if (_appSettings.AppConfig?.JobSettings2.IsEnabled == true && _appSettings.AppConfig?.DataStreamSettings2.TcpIpIsEnabled == true)
            {
                _logger.LogInformation("Starting data stream for job 2");

                dataStream2 = new DataStream(_appSettings.AppConfig.DataStreamSettings2, _dataPortsMng.DataPortsJob2) { LogPrefix = "Job2: "  };
                dataStream2?.Init();
            }

            // This test reads only the two TCP/IP flags. If either is set, Delay(-1) waits until
            // the token is cancelled and then throws TaskCanceledException. With both off, the
            // method returns at once.
            if (_appSettings.AppConfig?.DataStreamSettings.TcpIpIsEnabled == true || _appSettings.AppConfig?.DataStreamSettings2.TcpIpIsEnabled == true)
                await Task.Delay(-1, cancellationToken);
        }
    }
}
