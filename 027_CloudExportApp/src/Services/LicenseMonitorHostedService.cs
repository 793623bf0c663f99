using CloudExport.Common;
using CloudExport.Common.Models.Configuration;

namespace CloudExport.App.Services
{
    /// <summary>
    /// This hosted service waits for the license ID and then runs the license monitor in the background
    /// </summary>
    public class LicenseMonitorHostedService : BaseHostedService
    {
        private readonly AppSettingsExtended _appSettings;
        private LicenseMonitor licenseMonitor;
        private string? licenseFile;

        public LicenseMonitorHostedService(AppSettingsExtended appSettings, LicenseMonitor licenseMonitor, ILogger<LicenseMonitorHostedService> logger) : base(logger)
        {
            _appSettings = appSettings;
            this.licenseMonitor = licenseMonitor;
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Reading License ID...");
            string? licenseId;
            while ((licenseId = Configs.ReadLicenseId(_appSettings.BaseDir)) == null) // wait until license ID found to get license content
            {
                await Task.Delay(1000, cancellationToken);
            }

            licenseMonitor.LicenseId = licenseId;

            _logger.LogInformation("License ID: " + licenseMonitor.LicenseId);

            await licenseMonitor.RunLicenseMonitorAsync(licenseMonitor.LicenseId);
        }

    }
}
