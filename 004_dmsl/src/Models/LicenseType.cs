using System.Text.Json.Serialization;
using static dmsl.LicenseLibrary;
using NLog;

namespace dmsl.Models
{
    public class LicenseType
    {
        public DateTime ModificationDateUTC { get; internal set; } = new DateTime();
        
        #region Modules related
        public enum AppModules
        {
            DMS = 0,
            DataReaderSingleUnit,
            DataReaderMultiUnit,
            DigitalView,
            ChartView,
            DataCreator,
            DataSender,
            Email,
            EventLogger,
            Export,
            Fact,
            Import,
            JobReport,
            QuickJobReport,
            WellboreView,
            CloudExport,
            JobSimulation,
            BHC,
            BHP,
            MultiPumpControl,
            MultiPumpControl_OtherPumps,
            Wireline,
        }

        /// <summary>
        /// Dictionary containing all modules
        /// </summary>
        internal Dictionary <AppModules, ModuleType> LicenseModules { get; set; } = new Dictionary<AppModules, ModuleType>();

        /// <summary>
        /// Flag indicating that any module is valid
        /// </summary>
        public bool AnyModuleValid
        {
            get
            {
                return LicenseModules.Values.Any(module => module.IsValid);
            }
        }

        /// <summary>
        /// Flag that indicates that there are any modules with expiration warning 
        /// Checks only the modules that are valid.
        /// </summary>
        public bool AnyExpirationWarnings
        {
            get
            {
                return LicenseModules.Values.Any(module => (module.IsValid && module.ExpirationWarning));
            }
        }

        /// <summary>
        /// Flag that indicates that there are any modules with validity level warnings
        /// Checks only the modules that are valid.
        /// </summary>
        public bool AnyValidityWarnings
        {
            get
            {
                return LicenseModules.Values.Any(module => (module.IsValid && module.ValidityWarning));
            }
        }

        /// <summary>
        /// List of all modules with expiration warnings
        /// The flag is valid only if the module is valid.
        /// </summary>
        public List<KeyValuePair<string, ModuleType>> ModulesWithExpirationWarning
        {
            // The select result is a list and not a dictionary, because the dictionary would change the order of the modules, by sorting them by "module key".
            get => LicenseModules.Where(module => module.Value.IsValid && module.Value.ExpirationWarning).Select(module => new KeyValuePair<string, ModuleType>(module.Key.ToString(), module.Value)).ToList();
        }

        /// <summary>
        /// List of all modules with validity warnings
        /// The flag is valid only if the module is valid.
        /// </summary>
        public List<KeyValuePair<string, ModuleType>> ModulesWithValidityWarning
        {
            // The select result is a list and not a dictionary, because the dictionary would change the order of the modules, by sorting them by "module key".
            get => LicenseModules.Where(module => module.Value.IsValid && module.Value.ValidityWarning).Select(module => new KeyValuePair<string, ModuleType>(module.Key.ToString(), module.Value)).ToList();
        }

        #endregion


        #region Cloud Modules related
        public enum CloudModules
        {
            CloudServer = 0,
            CloudServerUser,
            MMS,
            API,
            API_Plus,
        }

        /// <summary>
        /// Dictionary containing all modules
        /// </summary>
        internal Dictionary<CloudModules, ModuleType> CloudLicenseModules { get; set; } = new Dictionary<CloudModules, ModuleType>();

        public bool CloudServerModuleValid
        {
            get
            {
                return CloudModule(CloudModules.CloudServer).IsValid;
            }
        }

        #endregion


        #region Merged lists

        /// <summary>
        /// Dictionary containing License and Online modules names.
        /// </summary>
        internal Dictionary<string, ModuleType> LicenseAndCloudModules { get; set; } = new Dictionary<string, ModuleType>();

        /// <summary>
        /// Names of the valid license and cloud modules
        /// </summary>
        public IEnumerable<string> Packages => LicenseAndCloudModules.Where(module => module.Value.IsValid).Select(module => module.Key);
        #endregion

        #region Getters/setters
        public string Company { get; internal set; } = string.Empty;
        public string Email { get; internal set; } = string.Empty;
        public Statuses LicenseStatus { get; internal set; } = Statuses.Null;
        public string LicenseId { get; internal set; } = string.Empty;
        public string HardwareCode { get; internal set; } = string.Empty;
        public string LicenseName { get; internal set; } = string.Empty;
        public Statuses CloudLicenseStatus { get; internal set; } = Statuses.Null;
        public string CloudLicenseID { get; internal set; } = string.Empty;
        public string CloudHardwareCode { get; internal set; } = string.Empty;

        public ModuleType Module(string module)
        {
            if (LicenseAndCloudModules.ContainsKey(module))
                return LicenseAndCloudModules[module];
            else
                return new ModuleType();
        }

        public ModuleType Module(AppModules module)
        {
            if (LicenseModules.ContainsKey(module))
                return LicenseModules[module];
            else
                return new ModuleType();
        }

        public ModuleType CloudModule(CloudModules module)
        {
            if (CloudLicenseModules.ContainsKey(module))
                return CloudLicenseModules[module];
            else
                return new ModuleType();
        }
        #endregion
    }
}
