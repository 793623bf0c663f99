/*
 * Loads the device's configuration from files under the base folder and the hardware-code folder
 * that AppSettings names. ReadAsync fills SoftwareInfo first, then loops until HardwareConfig.txt
 * parses, and afterwards can wait for the licence id and AppConfig.json. The static readers also
 * work on their own and return null rather than throw on a missing or broken file. AppConfig is
 * read and written as indented JSON with Newtonsoft.Json and PortConfigJsonConverter registered,
 * using the same settings in both directions.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace CloudExport.Common
{
    /// <summary>
    /// Reads the program's settings under the base folder: config/HardwareConfig.txt, config/AppConfig.json,
    /// config/LicenseId.txt, and the hardware code SDir/hCode
    /// </summary>
    public class Configs
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by reading and writing, so text from ConvertAppConfigToString reads back through
        /// the same converter.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings()
        {
            Formatting = Formatting.Indented,
            Converters = new List<JsonConverter> { new PortConfigJsonConverter() },
        };

        /// <summary>
        /// Supplies BaseDir and SDir to ReadAsync; replace it before calling ReadAsync to read from
        /// other folders.
        /// </summary>
        public AppSettings AppSettings { get; set; } = new AppSettings();
        public SoftwareInfo SoftwareInfo { get; set; }
        public HardwareConfig HardwareConfig { get; set; }
        public AppConfig AppConfig { get; set; }
        public string LicenseId { get; set; }

        /// <summary>
        /// Reads software info and hardware config (waiting until the hardware config is there),
        /// the licence id and the AppConfig, each waited for when asked
        /// </summary>
        public async Task ReadAsync(bool waitForLicenseId, bool waitForAppConfig)
        {
            SoftwareInfo = await ReadSoftwareInfo();

            // The loop ends only once the file reads and parses; a missing or broken
            // HardwareConfig.txt keeps it retrying every 5 s, with an error logged each time.
            while ((HardwareConfig = ReadHardwareConfig(AppSettings.BaseDir, AppSettings.SDir)) == null)
            {
                logger.Error("Waiting for HardwareConfig...");
                await Task.Delay(5000);
            }

            // The id is assigned before the flag is tested, so with waitForLicenseId false the
            // first read is kept even when it is null. Otherwise the read is retried each second
            // until a non-empty id appears.
            while ((LicenseId = ReadLicenseId(AppSettings.BaseDir)) == null && waitForLicenseId)
                await Task.Delay(1000);

            // Same pattern: AppConfig may stay null when waitForAppConfig is false.
            while ((AppConfig = ReadAppConfig(AppSettings.BaseDir)) == null && waitForAppConfig)
            {
                logger.Warn("Waiting for AppConfig...");
                await Task.Delay(1000);
            }
        }

        public static Task<SoftwareInfo> ReadSoftwareInfo()
        {
            // Completes at once with a newly constructed SoftwareInfo; nothing is read from disk.
            return Task.FromResult(new SoftwareInfo());
        }

        /// <summary>
        /// config/HardwareConfig.txt: one "Key=Value" a line, '#' starts a comment.
        /// Keys: DeviceName, DbType (SQLite/MySQL), ConnectionString, MaxDBSizeMB, DbStorage, SdPartition, SdMountPoint.
        /// Without a ConnectionString, SQLite uses db/cloudexport.db in the base folder.
        /// </summary>
        /// <returns>null if the file is missing or wrong</returns>
        public static HardwareConfig ReadHardwareConfig(string baseDir, string sDir)
        {
            try
            {
                var path = Path.Combine(baseDir, "config", "HardwareConfig.txt");
                if (!File.Exists(path))
                    return null;

                var config = new HardwareConfig();
                foreach (var rawLine in File.ReadAllLines(path))
                {
                    var line = rawLine.Trim();
                    var eq = line.IndexOf('=');
                    // eq < 1 skips lines with no '=' and lines that start with it (an empty key);
                    // e.g. "DbType=MySQL" gives eq 6, key DbType, value MySQL.
                    if (line.StartsWith("#") || eq < 1)
                        continue;

                    var key = line.Substring(0, eq).Trim();
                    // Only the first '=' splits the line, so "ConnectionString=Data Source=a.db"
                    // gives the value "Data Source=a.db" with its own '=' kept.
                    var value = line.Substring(eq + 1).Trim();
                    // Keys must match the property names exactly, case included; unknown keys are
                    // ignored.
                    switch (key)
                    {
                        case nameof(HardwareConfig.DeviceName): config.DeviceName = value; break;
                        // Parsing ignores case, so "sqlite" works. An unknown name throws, the
                        // catch turns that into null, and ReadAsync keeps waiting.
                        case nameof(HardwareConfig.DbType): config.DbType = Enum.Parse<DbTypes>(value, true); break;
                        case nameof(HardwareConfig.ConnectionString): config.ConnectionString = value; break;
                        // Invariant culture, so the decimal separator is '.' whatever the device
                        // locale, e.g. 512.5.
                        case nameof(HardwareConfig.MaxDBSizeMB): config.MaxDBSizeMB = double.Parse(value, CultureInfo.InvariantCulture); break;
                        case nameof(HardwareConfig.DbStorage): config.DbStorage = value; break;
                        case nameof(HardwareConfig.SdPartition): config.SdPartition = value; break;
                        case nameof(HardwareConfig.SdMountPoint): config.SdMountPoint = value; break;
                    }
                }

                // Only SQLite gets a default database path; a MySQL config without
                // ConnectionString keeps it empty.
                if (string.IsNullOrEmpty(config.ConnectionString) && config.DbType == DbTypes.SQLite)
                    config.ConnectionString = $"Data Source={Path.Combine(baseDir, "db", "cloudexport.db")}";

                var hCodePath = Path.Combine(sDir, "hCode");
                // The hardware code is optional; without the file HardwareCode keeps its default.
                if (File.Exists(hCodePath))
                    config.HardwareCode = File.ReadAllText(hCodePath).Trim();

                return config;
            }
            catch (Exception ex)
            {
                // Any error while reading or parsing yields null, which ReadAsync treats as not
                // ready yet.
                logger.Error(ex, "ReadHardwareConfig error");
                return null;
            }
        }

        /// <returns>null if config/AppConfig.json is missing or cannot be read</returns>
        public static AppConfig ReadAppConfig(string baseDir)
        {
            try
            {
                var path = Path.Combine(baseDir, "config", "AppConfig.json");
                if (!File.Exists(path))
                    return null;
                // A file that exists but does not parse also yields null, through
                // ConvertStringToAppConfig.
                return ConvertStringToAppConfig(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ReadAppConfig error");
                return null;
            }
        }

        /// <returns>the licence id of config/LicenseId.txt, or null if there is none</returns>
        public static string ReadLicenseId(string baseDir)
        {
            try
            {
                var path = Path.Combine(baseDir, "config", "LicenseId.txt");
                if (!File.Exists(path))
                    return null;
                var licenseId = File.ReadAllText(path).Trim();
                // An empty or whitespace-only file counts as having no licence id.
                return licenseId.Length > 0 ? licenseId : null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ReadLicenseId error");
                return null;
            }
        }

        public static string ConvertAppConfigToString(AppConfig appConfig)
        {
            return JsonConvert.SerializeObject(appConfig, jsonSettings);
        }

        /// <returns>null if the text is not an AppConfig</returns>
        public static AppConfig ConvertStringToAppConfig(string json)
        {
            try
            {
                // JsonConvert returns null without throwing for the JSON text null, so a null
                // result does not always come with a logged error.
                return JsonConvert.DeserializeObject<AppConfig>(json, jsonSettings);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "AppConfig cannot be read");
                return null;
            }
        }
    }
}
