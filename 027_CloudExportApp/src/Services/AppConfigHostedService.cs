/*
 * Loads the app config into the shared settings at startup, retrying every second until
 * Configs.ReadAppConfig returns a value; DataReaderHostedService waits until it is set.
 */
using CloudExport.Common.Models.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using CloudExport.Common;

namespace CloudExport.App.Services
{
    public class AppConfigHostedService : BaseHostedService
    {
        private readonly AppSettingsExtended _appSettings;

        public AppConfigHostedService(AppSettingsExtended appSettings, ILogger<AppConfigHostedService> logger) : base(logger)
        {
            _appSettings = appSettings;
        }

        protected override async Task ExecuteAsync(System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.Register(() => _logger.LogInformation($"AppConfigHostedService hosted service is stopping."));

            _logger.LogInformation($"Reading AppConfig...");
            // If the host stops first, Task.Delay throws OperationCanceledException and AppConfig
            // stays null.
            while ((_appSettings.AppConfig = Configs.ReadAppConfig(_appSettings.BaseDir)) == null)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }

            _logger.LogInformation($"Reading AppConfig... OK");
        }
    }
}
