/*
 * Keeps a current licence result for the program. A loop waits for a licence id, then every ten
 * minutes validates the stored licence file; before that it downloads a fresh file, at most once a
 * day or whenever the file is missing. Each check replaces License and raises LicenseChecked.
 * Callers can wait for the first result or ask whether a given module is valid. A new licence id
 * can be passed in at any time, which forces an immediate download and check.
 */
using dmsl;
using dmsl.Models;
using NLog;
using System;
using System.IO;
using System.Threading.Tasks;

namespace CloudExport.Common.Models.Configuration
{
    /// <summary>
    /// Keeps the licence of the device: downloads config/LicenseFile.json for the licence id and the hardware code
    /// from the licence server, validates it with dmsl.LicenseLibrary and tells after each check which modules are valid
    /// </summary>
    public class LicenseMonitor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private static readonly TimeSpan CHECK_PERIOD = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan DOWNLOAD_PERIOD = TimeSpan.FromDays(1);

        public delegate void LicenseCheckedEvent(object sender);
        public event LicenseCheckedEvent LicenseChecked;

        private readonly string baseDir;
        private readonly string hardwareCode;
        private readonly string versionForOLM;
        private readonly DateTime? releaseDate;
        private DateTime lastDownloadUtc = DateTime.MinValue;

        /// <summary>
        /// Volatile because the check loop writes it while other tasks read it through the query
        /// methods.
        /// </summary>
        private volatile LicenseType license;
        /// <summary>
        /// Result of the last check, null until the first check
        /// </summary>
        public LicenseType License { get => license; private set => license = value; }

        public string LicenseId { get; set; }

        private string LicenseFilePath => Path.Combine(baseDir, "config", "LicenseFile.json");

        public LicenseMonitor(string versionForOLM, DateTime? releaseDate, Configs configs)
        {
            this.versionForOLM = versionForOLM;
            this.releaseDate = releaseDate;
            baseDir = configs.AppSettings.BaseDir;
            // A missing hardware config gives an empty hardware code rather than null.
            hardwareCode = configs.HardwareConfig?.HardwareCode ?? string.Empty;
            LicenseId = configs.LicenseId;
        }

        /// <summary>
        /// Leaves LicenseId null, so the parameterless RunLicenseMonitorAsync waits for the id
        /// file.
        /// </summary>
        public LicenseMonitor(string baseDir, SoftwareInfo softwareInfo, string hardwareCode)
        {
            this.baseDir = baseDir;
            this.hardwareCode = hardwareCode ?? string.Empty;
            versionForOLM = softwareInfo?.VersionForOLM;
            releaseDate = softwareInfo?.ReleaseDate;
        }

        /// <summary>
        /// Waits for config/LicenseId.txt, then checks the licence periodically
        /// </summary>
        public async Task RunLicenseMonitorAsync()
        {
            string licenseId;
            // An id that is already set wins over the file; otherwise the file is polled once a
            // second.
            while ((licenseId = LicenseId ?? Configs.ReadLicenseId(baseDir)) == null)
                await Task.Delay(1000);

            await RunLicenseMonitorAsync(licenseId);
        }

        public async Task RunLicenseMonitorAsync(string licenseId)
        {
            LicenseId = licenseId;
            while (true)
            {
                // lastDownloadUtc starts at MinValue, so the first check always downloads. After
                // that, a check runs every 10 minutes but downloads only once a full day has
                // passed, or sooner if the file has disappeared.
                await CheckLicenseAsync(download: DateTime.UtcNow - lastDownloadUtc >= DOWNLOAD_PERIOD || !File.Exists(LicenseFilePath));
                await Task.Delay(CHECK_PERIOD);
            }
        }

        /// <summary>
        /// Takes a new licence id: downloads its licence file and validates it
        /// </summary>
        public async Task AssignLicenseIdDownloadAndValidateLicense(string licenseId)
        {
            LicenseId = licenseId;
            await CheckLicenseAsync(download: true);
        }

        public async Task<LicenseType> WaitForLicenseAsync()
        {
            while (License == null)
                await Task.Delay(1000);
            return License;
        }

        /// <param name="singleUnitLicense">true if only the single unit data reader is licensed</param>
        public bool IsDataReaderLicenseValid(out bool singleUnitLicense)
        {
            var current = License;
            // No check yet (License null) counts as not valid.
            var multiUnit = current?.Module(LicenseType.AppModules.DataReaderMultiUnit).IsValid ?? false;
            var singleUnit = current?.Module(LicenseType.AppModules.DataReaderSingleUnit).IsValid ?? false;
            // The single-unit flag is set only when the multi-unit module is invalid: with both
            // modules valid, the method returns true and singleUnitLicense is false.
            singleUnitLicense = !multiUnit && singleUnit;
            return multiUnit || singleUnit;
        }

        public bool IsCloudExportLicenseValid()
        {
            return License?.Module(LicenseType.AppModules.CloudExport).IsValid ?? false;
        }

        private async Task CheckLicenseAsync(bool download)
        {
            try
            {
                if (download && !string.IsNullOrEmpty(LicenseId))
                {
                    // Stamped before the download, so a failed download is not retried for another
                    // day unless the file is missing.
                    lastDownloadUtc = DateTime.UtcNow;
                    var content = await LicenseLibrary.DownloadLicenseFileAsync(LicenseId, hardwareCode, versionForOLM);
                    // An empty download keeps the previous file, which is still validated below.
                    if (!string.IsNullOrEmpty(content))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath));
                        await File.WriteAllTextAsync(LicenseFilePath, content);
                    }
                    else
                        logger.Warn("Licence file cannot be downloaded");
                }

                // With no file, an empty string is validated, together with an empty id if none is
                // set.
                var licenseFileContent = File.Exists(LicenseFilePath) ? await File.ReadAllTextAsync(LicenseFilePath) : string.Empty;
                License = await LicenseLibrary.ValidateLicenseAsync(LicenseId ?? string.Empty, hardwareCode, licenseFileContent,
                    releaseDate ?? default(DateTime));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Licence check error");
                // An error in download or validation still leaves a non-null result, so
                // WaitForLicenseAsync returns and the module queries read this result.
                License = new LicenseType();
            }

            if (!License.AnyModuleValid)
                logger.Warn($"No valid licence module, licence status: {License.LicenseStatus}");

            // Raised after every check, including failed ones.
            LicenseChecked?.Invoke(this);
        }
    }
}
