using DMSHelper;
using dmsl.Models;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace dmsl
{
/// <summary>
    /// License library for the DMS Health Information Management software to validate software licenses and to generate software hardware codes
    /// </summary>
    public class LicenseLibrary
    {
        #region Public variables

        /// <summary>
        /// Statuses of the licenses
        /// </summary>
        public enum Statuses
        {
            /// <summary>
            /// Status is null, probably not initialized
            /// </summary>
            Null = 0,
            /// <summary>
            /// License is OK
            /// </summary>
            OK,
            /// <summary>
            /// Validity time has expired. License was validated successfully and will run normally, but DMS server will send a license violation message to the main recipient of the project. If the license is going to expire and if the DMS is used in a production environment, then a new license must be uploaded.
            /// </summary>
            ValidityTimeExpired,
            /// <summary>
            /// Folder for the DMS doesn't exist
            /// </summary>
            DmsFolderDoesNotExist,
            /// <summary>
            /// File with License ID doesn't exist
            /// </summary>
            FileWithLicenseIdDoesNotExist,
            /// <summary>
            /// License ID is empty
            /// </summary>
            LicenseIdIsEmpty,
            /// <summary>
            /// License file doesn't exists
            /// </summary>
            LisenseFileDoesNotExists,
            /// <summary>
            /// License file is empty
            /// </summary>
            LisenseFileEmpty,
            /// <summary>
            /// Hardware code is empty
            /// </summary>
            HardwareCodeIsEmpty,
            /// <summary>
            /// Error when generating hardware code
            /// </summary>
            GenerateHardwareCodeError,
            /// <summary>
            /// Hardware code inside license file doesn't match the hardware code of the current computer
            /// </summary>
            InvalidHardwareCode,
            /// <summary>
            /// Email address to identify the license files on the cloud server is empty
            /// </summary>
            EmailAddressIsEmpty,
            /// <summary>
            /// Error when downloading the license file
            /// </summary>
            DownloadLicenseFileError,
            /// <summary>
            /// License is invalid for some other reason
            /// </summary>
            InvalidLicenseFile,
            /// <summary>
            /// No subscription for the current software version
            /// </summary>
            InvalidSoftwareVersion,
            /// <summary>
            /// Failed to parse license file
            /// </summary>
            ParseLicenseFileError,
            /// <summary>
            /// Email address for the cloud server is not matching
            /// </summary>
            EmailAddressMatchingError,
            /// <summary>
            /// No valid license in the license file
            /// </summary>
            NoValidLicense,
            /// <summary>
            /// Invalid license
            /// </summary>
            InvalidLicense,
            /// <summary>
            /// License has expired and will not work anymore
            /// </summary>
            ExpirationTimeExpired,
            /// <summary>
            /// Computer date and time are invalid and possibly configured incorrectly 
            /// </summary>
            ComputerDateAndTimeInvalid,
            /// <summary>
            /// Internal library error
            /// </summary>
            Error,
            /// <summary>
            /// DMS License Validator Error
            /// </summary>
            LicenseValidatorError
        }

        /// <summary>
        /// Class of license files
        /// </summary>
        public class LicenseFile
        {
            /// <summary>
            /// Client properties
            /// </summary>
            [JsonProperty("client")]
            public ClientProperties Client { get; set; }
            /// <summary>
            /// List of License IDs
            /// </summary>
            [JsonProperty("license_codes")]
            public List<LicenseProperties> Licenses { get; set; }
            /// <summary>
            /// Date and time when the license file has been generated
            /// </summary>
            [JsonProperty("generatedDtTm")]
            public DateTime GeneratedTimeUtc { get; set; }
            /// <summary>
            /// Return license file property by license ID
            /// </summary>
            /// <param name="licenseID"></param>
            /// <returns></returns>
            public LicenseProperties GetLicenseById(string licenseID)
            {
                return Licenses.Find(x => x.LicenseId == licenseID);
            }
            /// <summary>
            /// Returns Cloud License ID and Hardware code (it is equal to the encoded email address)
            /// </summary>
            /// <param name="licenseID"></param>
            /// <param name="hardwareCode"></param>
            /// <returns></returns>
            public bool GetCloudLicenseID(out string licenseID, out string hardwareCode)
            {
                licenseID = "";
                hardwareCode = "";

                foreach (LicenseProperties license in Licenses)
                {
                    var module = license.GetModuleByName(LicenseType.CloudModules.CloudServer.ToString());
                    if (Client.EmailAddressEncoded == license.HardwareCode && module != null)
                    {
                        licenseID = license.LicenseId;
                        hardwareCode = license.HardwareCode;
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// ClientProperties class
        /// </summary>
        public class ClientProperties
        {
            /// <summary>
            /// Encoded E-mail address
            /// </summary>
            [JsonProperty("email")]
            public string EmailAddressEncoded { get; set; }
            /// <summary>
            /// E-mail address
            /// </summary>
            public string EmailAddress { get { return PrivateDataDecode(EmailAddressEncoded); } }
            /// <summary>
            /// Company name
            /// </summary>
            [JsonProperty("company_name")]
            public string CompanyName { get; set; }
            /// <summary>
            /// Encoded username (or e-mail address) to login to login to the license server
            /// </summary>
            [JsonProperty("username")]
            public string UsernameEncoded { get; set; }
            /// <summary>
            /// Decoded username (e-mail address) to login to login to the license server
            /// </summary>
            public string Username { get { return PrivateDataDecode(UsernameEncoded); } }
        }

        /// <summary>
        /// LicenseProperties class
        /// </summary>
        public class LicenseProperties
        {
            /// <summary>
            /// License ID
            /// </summary>
            [JsonProperty("license_id")]
            public string LicenseId { get; set; }
            /// <summary>
            /// License description
            /// </summary>
            [JsonProperty("license_name")]
            public string DescriptionEncoded { get; set; }
            /// <summary>
            /// Description
            /// </summary>
            public string Description { get { return PrivateDataDecode(DescriptionEncoded); } }
            /// <summary>
            /// Hardware Code
            /// </summary>
            [JsonProperty("hardware_code")]
            public string HardwareCode { get; set; }
            /// <summary>
            /// List of the DMS modules
            /// </summary>
            [JsonProperty("dms_modules")]
            public List<ModuleProperties> Modules { get; set; }
            /// <summary>
            /// Returnes module by name
            /// </summary>
            /// <param name="moduleName"></param>
            /// <returns></returns>
            public ModuleProperties GetModuleByName(string moduleName)
            {
                return Modules.Find(x => x.Name == moduleName);
            }
        }

        /// <summary>
        /// DMS Module Properties
        /// </summary>
        public class ModuleProperties
        {
            /// <summary>
            /// Name of the DMS module
            /// </summary>
            [JsonProperty("dms_module")]
            public string Name { get; set; }
            /// <summary>
            /// Start date time UTC
            /// </summary>
            [JsonProperty("start_date_time")]
            public DateTime StartDtTmUtc { get; set; }
            /// <summary>
            /// Validity date time UTC
            /// </summary>
            [JsonProperty("validity_date_time")]
            public DateTime ValidityDtTmUtc { get; set; }
            /// <summary>
            /// Expiration date time UTC
            /// </summary>
            [JsonProperty("expiration_date_time")]
            public DateTime ExpirationDtTmUtc { get; set; }
            /// <summary>
            /// Maintenance/subscription date time
            /// </summary>
            [JsonProperty("maintenance_date_time")]
            public DateTime MaintenanceDtTmUtc { get; set; }
            /// <summary>
            /// Number of licenses (Service +)
            /// </summary>
            [JsonProperty("number_of_licenses")]
            public int NumberOfLicenses { get; set; }
            /// <summary>
            /// Validation Flag
            /// </summary>
            [JsonIgnore]
            public bool IsValid { get; set; }
            /// <summary>
            /// Validation Status
            /// </summary>
            [JsonIgnore]
            public Statuses Status { get; set; }
        }

        #endregion Public variables

        #region Preset variables

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static string urlLicFiles = "https://license-server.example/api/license-files-v2/";
        private static int downloadFileTimeout = 3000;
        private static string publicLicenseKey = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Keys", "LicPubKey.pem");
        private static string publicInstanceKey = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Keys", "InstPubKey.pem");

        #endregion Preset variables

        #region Public methods

        /// <summary>
        /// Returns the UTC modification date of the license file
        /// </summary>
        /// <param name="licenseFileContent"></param>
        /// <returns></returns>
        public static DateTime? GetFileModificationDate(string licenseFileContent)
        {
            LicenseFile licenseFile = JsonConvert.DeserializeObject<LicenseFile>(licenseFileContent);
            return licenseFile?.GeneratedTimeUtc;
        }

        /// <summary>
        /// Validates the license file for the application and cloud server
        /// </summary>
        /// <param name="appLicenseId">License ID of the application</param>
        /// <param name="appHardwareCode">Hardware code of the application</param>
        /// <param name="licenseFileContent">License file content</param>
        /// <param name="softwareVersionDateUtc">DMS software version date in UCT +0</param>
        /// <returns></returns>
        public static async Task<LicenseType> ValidateLicenseAsync(
            string appLicenseId, string appHardwareCode, 
            string licenseFileContent, DateTime softwareVersionDateUtc = default(DateTime))
        {
            string cloudLicenseId;
            string cloudHardwareCode;

            LicenseType license = new LicenseType();

            if (string.IsNullOrEmpty(licenseFileContent))
                return license;

            license.LicenseId = appLicenseId;
            license.HardwareCode = appHardwareCode;

            Statuses status = Statuses.Null;
            LicenseFile appLicense = null;
            await Task.Run(() => ParseAndValidateLicenseFile(appLicenseId, appHardwareCode, licenseFileContent, 
                softwareVersionDateUtc, out appLicense, out status));
            license.LicenseStatus = status;

            if (appLicense != null)
            {

                license.ModificationDateUTC = appLicense.GeneratedTimeUtc;
                license.Company = appLicense.Client.CompanyName;
                license.Email = appLicense.Client.EmailAddress;

                // By default, add all DMS Modules
                foreach (LicenseType.AppModules module in Enum.GetValues(typeof(LicenseType.AppModules)))
                {
                    var moduleProperties = new ModuleType();

                    license.LicenseModules.Add(module, moduleProperties);
                    license.LicenseAndCloudModules.Add(module.ToString(), moduleProperties);

                    // Certificate doesn't contain module so use defaults
                    if (appLicense.Licenses != null)
                    {
                        foreach (LicenseProperties lic in appLicense.Licenses)
                        {
                            if (lic.LicenseId == appLicenseId && lic.HardwareCode == appHardwareCode)
                            {
                                license.LicenseName = lic.Description;
                                // Overwrite default license parameter values
                                if (lic.Modules != null)
                                {
                                    foreach (var mod in lic.Modules)
                                    {
                                        if (mod.Name == module.ToString())
                                        {
                                            moduleProperties.IsValid = mod.IsValid;
                                            moduleProperties.SubscriptionDateTimeUtc = mod.MaintenanceDtTmUtc;
                                            moduleProperties.ValidityDateTimeUtc = mod.ValidityDtTmUtc;
                                            moduleProperties.ExpirationDateTimeUtc = mod.ExpirationDtTmUtc;
                                            moduleProperties.NumberOfLicenses = mod.NumberOfLicenses;
                                            moduleProperties.Status = mod.Status;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            LicenseFile cloudLicense = null;
            // Validate Cloud Server
            if (GetCloudLicenseID(licenseFileContent, out cloudLicenseId, out cloudHardwareCode))
            {
                license.CloudLicenseID = cloudLicenseId;
                license.CloudHardwareCode = cloudHardwareCode;

                await Task.Run(() => ParseAndValidateLicenseFile(cloudLicenseId, cloudHardwareCode, licenseFileContent, 
                    default(DateTime), out cloudLicense, out status));

                license.CloudLicenseStatus = status;

                if (cloudLicense != null)
                {
                    // By default, add all DMS Modules
                    foreach (LicenseType.CloudModules module in Enum.GetValues(typeof(LicenseType.CloudModules)))
                    {
                        var moduleProperties = new ModuleType();
                        license.CloudLicenseModules.Add(module, moduleProperties);
                        license.LicenseAndCloudModules.Add(module.ToString(), moduleProperties);

                        // Certificate doesn't contain module so use defaults
                        if (cloudLicense.Licenses != null)
                        {
                            foreach (LicenseProperties lic in cloudLicense.Licenses)
                            {
                                if (lic.LicenseId == cloudLicenseId)
                                {
                                    // Overwrite default license parameter values
                                    if (lic.Modules != null)
                                    {
                                        foreach (var mod in lic.Modules)
                                        {
                                            if (mod.Name == module.ToString())
                                            {
                                                moduleProperties.IsValid = mod.IsValid;
                                                moduleProperties.SubscriptionDateTimeUtc = mod.MaintenanceDtTmUtc;
                                                moduleProperties.ValidityDateTimeUtc = mod.ValidityDtTmUtc;
                                                moduleProperties.ExpirationDateTimeUtc = mod.ExpirationDtTmUtc;
                                                moduleProperties.NumberOfLicenses = mod.NumberOfLicenses;
                                                moduleProperties.Status = mod.Status;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (!license.CloudLicenseModules[LicenseType.CloudModules.CloudServer].IsValid)
                        license.CloudLicenseStatus = license.CloudLicenseModules[LicenseType.CloudModules.CloudServer].Status;
                }
            }

            // Fill the License And Cloud Modules dictionary
            if (appLicense != null)
            {
                if (appLicense.Licenses != null)
                {
                    foreach (LicenseProperties lic in appLicense.Licenses)
                    {
                        if (lic.LicenseId == appLicenseId && lic.HardwareCode == appHardwareCode)
                        {
                            foreach (var mod in lic.Modules)
                            {
                                // If module is not added by Client module, add it now
                                if (!license.LicenseAndCloudModules.ContainsKey(mod.Name))
                                {
                                    var moduleProperties = new ModuleType();
                                    moduleProperties.IsValid = mod.IsValid;
                                    moduleProperties.SubscriptionDateTimeUtc = mod.MaintenanceDtTmUtc;
                                    moduleProperties.ValidityDateTimeUtc = mod.ValidityDtTmUtc;
                                    moduleProperties.ExpirationDateTimeUtc = mod.ExpirationDtTmUtc;
                                    moduleProperties.NumberOfLicenses = mod.NumberOfLicenses;
                                    moduleProperties.Status = mod.Status;
                                    license.LicenseAndCloudModules.Add(mod.Name, moduleProperties);
                                }
                            }
                        }
                    }
                }
            }

            if (cloudLicense != null)
            {
                if (cloudLicense.Licenses != null)
                {
                    foreach (LicenseProperties lic in cloudLicense.Licenses)
                    {
                        if (lic.LicenseId == cloudLicenseId)
                        {
                            if (lic.Modules != null)
                            {
                                foreach (var mod in lic.Modules)
                                {
                                    // If module is not added by Client module, add it now
                                    if (!license.LicenseAndCloudModules.ContainsKey(mod.Name))
                                    {
                                        var moduleProperties = new ModuleType();
                                        moduleProperties.IsValid = mod.IsValid;
                                        moduleProperties.SubscriptionDateTimeUtc = mod.MaintenanceDtTmUtc;
                                        moduleProperties.ValidityDateTimeUtc = mod.ValidityDtTmUtc;
                                        moduleProperties.ExpirationDateTimeUtc = mod.ExpirationDtTmUtc;
                                        moduleProperties.NumberOfLicenses = mod.NumberOfLicenses;
                                        moduleProperties.Status = mod.Status;
                                        license.LicenseAndCloudModules.Add(mod.Name, moduleProperties);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return license;
        }

        /// <summary>
        /// Validates the cloud license file
        /// </summary>
        /// <param name="cloudLicenseId">Cloud License ID</param>
        /// <param name="emailAddress">Cloud E-mail Address for the client</param>
        /// <param name="licenseFileContent">License file content</param>
        /// <returns></returns>
        public static async Task<LicenseType> ValidateCloudLicenseAsync(string cloudLicenseId, string emailAddress, string licenseFileContent)
        {
            string cloudHardwareCode;

            LicenseType license = new LicenseType();

            if (string.IsNullOrEmpty(licenseFileContent))
                return license;

            Statuses status = Statuses.Null;
            if (!GenerateHardwareCodePublicServer(emailAddress, out cloudHardwareCode, out status))
            {
                license.CloudLicenseStatus = status;
                return license;
            }

            license.CloudLicenseID = cloudLicenseId;
            license.CloudHardwareCode = cloudHardwareCode;

            LicenseFile cloudLicense = null;
            await Task.Run(() => ParseAndValidateLicenseFile(cloudLicenseId, cloudHardwareCode, licenseFileContent,
                default(DateTime), out cloudLicense, out status));

            license.CloudLicenseStatus = status;

            if (cloudLicense != null && license.CloudLicenseStatus == Statuses.OK)
            {
                // By default, add all DMS Modules
                foreach (LicenseType.CloudModules module in Enum.GetValues(typeof(LicenseType.CloudModules)))
                {
                    var moduleProperties = new ModuleType();
                    license.CloudLicenseModules.Add(module, moduleProperties);

                    // Certificate doesn't contain module so use defaults
                    if (cloudLicense.Licenses != null)
                    {
                        foreach (LicenseProperties lic in cloudLicense.Licenses)
                        {
                            if (lic.LicenseId == cloudLicenseId)
                            {
                                // Overwrite default license parameter values
                                if (lic.Modules != null)
                                {
                                    foreach (var mod in lic.Modules)
                                    {
                                        if (mod.Name == module.ToString())
                                        {
                                            moduleProperties.IsValid = mod.IsValid;
                                            moduleProperties.SubscriptionDateTimeUtc = mod.MaintenanceDtTmUtc;
                                            moduleProperties.ValidityDateTimeUtc = mod.ValidityDtTmUtc;
                                            moduleProperties.ExpirationDateTimeUtc = mod.ExpirationDtTmUtc;
                                            moduleProperties.NumberOfLicenses = mod.NumberOfLicenses;
                                            moduleProperties.Status = mod.Status;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (!license.CloudLicenseModules[LicenseType.CloudModules.CloudServer].IsValid)
                    license.CloudLicenseStatus = license.CloudLicenseModules[LicenseType.CloudModules.CloudServer].Status;
            }

            // Fill the License And Cloud Modules dictionary
            if (cloudLicense != null)
            {
                if (cloudLicense.Licenses != null)
                {
                    foreach (LicenseProperties lic in cloudLicense.Licenses)
                    {
                        if (lic.LicenseId == cloudLicenseId)
                        {
                            // Overwrite default license parameter values
                            if (lic.Modules != null)
                            {
                                foreach (var mod in lic.Modules)
                                {
                                    // If module is not added by Client module, add it now
                                    if (!license.LicenseAndCloudModules.ContainsKey(mod.Name))
                                    {
                                        var moduleProperties = new ModuleType();
                                        moduleProperties.IsValid = mod.IsValid;
                                        moduleProperties.SubscriptionDateTimeUtc = mod.MaintenanceDtTmUtc;
                                        moduleProperties.ValidityDateTimeUtc = mod.ValidityDtTmUtc;
                                        moduleProperties.ExpirationDateTimeUtc = mod.ExpirationDtTmUtc;
                                        moduleProperties.NumberOfLicenses = mod.NumberOfLicenses;
                                        moduleProperties.Status = mod.Status;
                                        license.LicenseAndCloudModules.Add(mod.Name, moduleProperties);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return license;
        }

        #endregion Public methods

        #region Private methods

        private static bool ParseAndValidateLicenseFile(string licenseId, string hardwareCode, string licenseFileContent,
            DateTime softwareVersionDateUtc, out LicenseFile validatedLicenseFile, out Statuses status)
        {
            validatedLicenseFile = null;

            if(string.IsNullOrWhiteSpace(licenseFileContent))
            {
                status = Statuses.LisenseFileEmpty;
                return false;
            }

            LicenseFile licFile = JsonConvert.DeserializeObject<LicenseFile>(licenseFileContent);

            if (licFile.Licenses == null)
            {
                status = Statuses.NoValidLicense;
                return false;
            }
            else if (licFile.Licenses.Count == 0)
            {
                status = Statuses.NoValidLicense;
                return false;
            }

            // Remove duplicate modules with same date/time values 
            foreach (LicenseProperties license in licFile.Licenses)
            {
                for (int i=license.Modules.Count-1; i>=0; i--)
                {
                    for (int j = 0; j < license.Modules.Count; j++)
                    {
                        if (i != j)
                        {
                            if (license.Modules[i].Name == license.Modules[j].Name)
                            {
                                if (license.Modules[i].StartDtTmUtc < license.Modules[j].StartDtTmUtc)
                                {
                                    license.Modules.RemoveAt(i);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            validatedLicenseFile = licFile;

            // License generation time is in the future. Seduce user to update his computer date & time
            if(validatedLicenseFile.GeneratedTimeUtc > DateTime.UtcNow.AddHours(12))
            {
                logger.Error($"License validation error: Computer time invalid. License creation time UTC: {validatedLicenseFile.GeneratedTimeUtc}, DateTime.UtcNow: {DateTime.UtcNow}");
                status = Statuses.ComputerDateAndTimeInvalid;
                return false;
            }

            try
            {
                DMSHelper.LicenseValidator licVal = new DMSHelper.LicenseValidator(publicInstanceKey, publicLicenseKey, licenseId, "");
                DMSHelper.LicenseValidator.ValidatedLicenseList validatedLicenseCodes = licVal.ValidateLicenseCodesFromContent(licenseFileContent);
                if (validatedLicenseCodes != null)
                {
                    // Remove null
                    if (validatedLicenseCodes.Count > 0)
                    {
                        for (int i = validatedLicenseCodes.Count - 1; i >= 0; i--)
                            if (validatedLicenseCodes[i] == null)
                                validatedLicenseCodes.RemoveAt(i);
                    }
                }
                // Remove older
                DMSHelper.LicenseValidator.ValidatedLicenseList validatedNewest = new DMSHelper.LicenseValidator.ValidatedLicenseList();
                foreach (var ve in validatedLicenseCodes)
                {
                    int index = validatedNewest.FindIndex(x => x.LicenseId == ve.LicenseId && x.DmsModule == ve.DmsModule);
                    if (index == -1)
                        validatedNewest.Add(ve);
                    else
                    {
                        if (ve.StartDateTime > validatedNewest[index].StartDateTime)
                            validatedNewest[index] = ve;
                    }
                }

                foreach (var license in validatedLicenseFile.Licenses)
                {
                    for (int i = 0; i < license.Modules.Count; i++)
                    {
                        if (validatedNewest == null)
                        {
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.Null;
                        }
                        else if (!validatedNewest.Exists(x => x.LicenseId == license.LicenseId
                                                        && x.HardwareCode == license.HardwareCode
                                                        && x.DmsModule == license.Modules[i].Name
                                                        && x.StartDateTime == license.Modules[i].StartDtTmUtc))
                        {
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.Null;
                        }
                        else if (license.LicenseId == licenseId && (string.IsNullOrWhiteSpace(hardwareCode) || license.HardwareCode != hardwareCode))
                        {
                            license.Modules[i].IsValid = false;
                            if (string.IsNullOrWhiteSpace(hardwareCode))
                            {
                                logger.Warn("Invalid license: hardware code empty. LicenseID: " + license.LicenseId);
                                license.Modules[i].Status = Statuses.HardwareCodeIsEmpty;
                            }
                            if (license.HardwareCode != hardwareCode)
                            {
                                logger.Warn($"Invalid license: hardware code doesn't match. {license.LicenseId}/{license.Modules[i].Name}. {license.HardwareCode} / {hardwareCode}");
                                license.Modules[i].Status = Statuses.InvalidHardwareCode;
                            }
                        }
                        else if (DateTime.UtcNow < license.Modules[i].StartDtTmUtc)
                        {
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.InvalidLicense;
                        }
                        else if (softwareVersionDateUtc > license.Modules[i].MaintenanceDtTmUtc)
                        {
                            logger.Warn($"Invalid license: subscription expired. Software release date: {softwareVersionDateUtc}, subscription expired: {license.Modules[i].MaintenanceDtTmUtc}");
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.InvalidSoftwareVersion;
                        }
                        else if (license.Modules[i].Name == LicenseType.CloudModules.CloudServer.ToString() 
                                    && PrivateDataDecode(hardwareCode).ToLower() != validatedLicenseFile.Client.EmailAddress.ToLower())
                        {
                            logger.Warn("Invalid license. Email address doesn't match");
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.EmailAddressMatchingError;
                        }
                        else if (DateTime.UtcNow > license.Modules[i].ExpirationDtTmUtc)
                        {
                            logger.Warn("Invalid license: expiration date expired");
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.ExpirationTimeExpired;
                        }
                        else if (DateTime.UtcNow > license.Modules[i].ValidityDtTmUtc)
                        {
                            logger.Warn("Invalid license: validity date expired");
                            license.Modules[i].IsValid = false;
                            license.Modules[i].Status = Statuses.ValidityTimeExpired;
                        }
                        else
                        {
                            license.Modules[i].IsValid = true;
                            license.Modules[i].Status = Statuses.OK;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                status = Statuses.LicenseValidatorError;
                return false;
            }

            status = Statuses.OK;

            return true;
        }

        /// <summary>
        /// Downloads the license file identified by License ID
        /// </summary>
        /// <param name="licenseId">License ID</param>
        /// <param name="hardwareCode">Hardware code</param>
        /// <param name="versionNumber">DMS Version number</param>
        /// <param name="onlyOneLicenseAndCloud">true - to return only one valid license for the DMS and Cloud Server</param>
        /// <returns></returns>
        public static async Task<string> DownloadLicenseFileAsync(string licenseId, string hardwareCode, string versionNumber, bool onlyOneLicenseAndCloud = false)
        {
            return await DownloadLicenseFileAsync(licenseId, hardwareCode, Environment.MachineName, versionNumber, onlyOneLicenseAndCloud);
        }

        /// <summary>
        /// Downloads the license file identified by License ID
        /// </summary>
        /// <param name="licenseId">License ID</param>
        /// <param name="hardwareCode">Hardware code</param>
        /// <param name="deviceName">Machine name of the device where the DMS is running</param>
        /// <param name="versionNumber">DMS Version number</param>
        /// <param name="onlyOneLicenseAndCloud">true - to return only one valid license for the DMS and Cloud Server</param>
        /// <returns></returns>
        public async static Task<string> DownloadLicenseFileAsync(string licenseId, string hardwareCode, string deviceName, string versionNumber, bool onlyOneLicenseAndCloud = false)
        {
            string licenseFileContent = string.Empty;

            #region Validate input parameters

            if (string.IsNullOrWhiteSpace(licenseId))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(hardwareCode))
            {
                return null;
            }

            #endregion Validate input parameters

            DMSLibrary dl = new DMSLibrary(downloadFileTimeout);

            // Download the file from the licensing server
            // Download from the main OLM server
            bool getLicenseFileResult =
         await Task.Run(() => dl.GetLicenseFile(urlLicFiles, licenseId, hardwareCode, ref licenseFileContent, deviceName, versionNumber, onlyOneLicenseAndCloud, onlyOneLicenseAndCloud));

            if (!getLicenseFileResult)
            {
                return null;
            }

            return licenseFileContent;
        }

        /// <summary>
        /// Returns Cloud License ID and hardware code from the license file content
        /// </summary>
        /// <param name="licenseFileContent"></param>
        /// <param name="cloudLicenseId"></param>
        /// <param name="cloudHardwareCode"></param>
        /// <returns></returns>
        public static bool GetCloudLicenseID(string licenseFileContent, out string cloudLicenseId, out string cloudHardwareCode)
        {
            cloudLicenseId = "";
            cloudHardwareCode = "";
            LicenseFile licenseFile = JsonConvert.DeserializeObject<LicenseFile>(licenseFileContent);

            if (licenseFile != null)
            {
                if (licenseFile.GetCloudLicenseID(out string licenseId, out string hardwareCode))
                {
                    cloudLicenseId = licenseId;
                    cloudHardwareCode = hardwareCode;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the availability of the OLM License Server
        /// </summary>
        /// <returns>True - server is available</returns>
        public static async Task<bool> CheckIfOLMAvailableAsync()
        {
            using (var client = new HttpClient())
            {
                try
                {
                    var values = new Dictionary<string, string>{
                        {
                            "license_id",
                            "X"
                        },
                        {
                            "hardware_code",
                            "X"
                        }};

                    var content = new FormUrlEncodedContent(values);

                    var response = await client.PostAsync(urlLicFiles, content);

                    if (response.StatusCode != HttpStatusCode.NotFound)
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Generates unique new hardware code for the public OLM cloud server
        /// </summary>
        /// <param name="emailAddress">Email of the OLM cloud client</param>
        /// <param name="hardwareCode">Returns the calculated hardware code</param>
        /// <param name="status">Operation status</param>
        /// <returns></returns>
        public static bool GenerateHardwareCodePublicServer(string emailAddress, out string hardwareCode, out Statuses status)
        {
            hardwareCode = string.Empty;

            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                status = Statuses.EmailAddressIsEmpty;
                return false;
            }

            hardwareCode = PrivateDataEncode(emailAddress);
            status = Statuses.OK;

            return true;
        }

        /// <summary>
        /// Generates unique new hardware code for the host computer
        /// </summary>
        /// <param name="hardwareCode">Returns the calculated hardware code</param>
        /// <param name="status">Operation status</param>
        /// <returns></returns>
        public static bool GenerateHardwareCode(out string hardwareCode, out Statuses status)
        {
            hardwareCode = string.Empty;

            string gdn = GDN();
            string gpn = GPN();

            if (string.IsNullOrWhiteSpace(gdn) && string.IsNullOrWhiteSpace(gpn))
            {
                status = Statuses.GenerateHardwareCodeError;
                return false;
            }

            string guid = "---" + gdn + gpn;

            hardwareCode = Encode(guid);
            status = Statuses.OK;

            return true;
        }

        private static string Encode(string inputString)
        {
            byte[] buffer = Encoding.ASCII.GetBytes(inputString);
            buffer = new SHA256Managed().ComputeHash(buffer);
            string outputString = Convert.ToBase64String(buffer);
            if (outputString.Length > 50) outputString = outputString.Remove(50);
            return outputString;
        }

        private static string GDN()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
                searcher.Options.Timeout = new TimeSpan(1, 1, 5);
                ManagementObjectCollection collection = searcher.Get();
                foreach (ManagementObject module in collection)
                {
                    return module["SerialNumber"].ToString();
                }
            }
            catch (Exception error)
            {
                logger.Error(error, "Read GDN error");
                throw new NotImplementedException("Read BSN error!" + Environment.NewLine + error.Message, error);
            }

            return string.Empty;
        }

        private static string GPN()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorID FROM Win32_Processor");
                ManagementObjectCollection collection = searcher.Get();
                foreach (ManagementObject module in collection)
                {
                    return module["ProcessorID"].ToString();
                }
            }
            catch (Exception error)
            {
                logger.Error(error, "Read GPN error");
                throw new NotImplementedException("Read PSN error!" + Environment.NewLine + error.Message, error);
            }

            return string.Empty;
        }

        private static string PrivateDataEncode(string dataToEncode)
        {
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(dataToEncode));
        }

        private static string PrivateDataDecode(string dataToDecode)
        {
            try
            {
                var encodedDataBytes = Convert.FromBase64String(dataToDecode);
                string returnValue = Encoding.UTF8.GetString(encodedDataBytes);
                return returnValue;
            }
            catch { return dataToDecode; }
        }

        #endregion Private methods
    }
}
