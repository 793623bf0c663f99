/*
 * Carries the web app's settings on top of the program folders, and lets code that starts before
 * the AppConfig has been read wait for it: WaitForAppConfigAsync polls until another part of the
 * program assigns AppConfig.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Threading.Tasks;

namespace CloudExport.Common.Models.Configuration
{
    /// <summary>
    /// Settings of the web app: folders, hardware config, DB connection, and the AppConfig once it has been read
    /// </summary>
    public class AppSettingsExtended : AppSettings
    {
        public IConfiguration Configuration { get; }
        public HardwareConfig HardwareConfig { get; set; }
        public string ConnectionString { get; set; }
        public AppConfig AppConfig { get; set; }
        /// <summary>
        /// Captured once, in UTC, when this object is constructed.
        /// </summary>
        public DateTime ProgramStartTime { get; } = DateTime.UtcNow;

        public AppSettingsExtended(IConfiguration configuration, HardwareConfig hardwareConfig, string baseDir, string sDir, string connectionString)
            : base(baseDir, sDir)
        {
            Configuration = configuration;
            HardwareConfig = hardwareConfig;
            ConnectionString = connectionString;
        }

        public async Task<AppConfig> WaitForAppConfigAsync()
        {
            // Checks once a second with no timeout, so the caller waits for as long as AppConfig
            // stays null.
            while (AppConfig == null)
                await Task.Delay(1000);
            return AppConfig;
        }
    }
}
