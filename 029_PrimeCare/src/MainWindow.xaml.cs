/*
 * Shows license status in a window. The license id in TBLicenseId is saved to LicenseId.txt under
 * folderPath and then used on a background task to fetch and validate a license through
 * dmsl.LicenseLibrary. The results fill the License object that serves as DataContext. The
 * constructor reads the saved id so the box starts pre-filled, and both the Window_Loaded and
 * Button_Click handlers start the same download. A downloaded license is cached in License.json
 * and read back when the download returns null. The Support module is checked before MDT_MSS, and
 * MDT_MSS may take its expiry date from a "(dd-MMM-yyyy)" suffix on the license name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

using System.IO;
using System.Diagnostics;
using System.Globalization;

using PrimeCare.models;
using NLog;

namespace PrimeCare
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Properties
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Cleared and refilled by DownloadLicenseAsync, and set as DataContext in the constructor
        /// so the window's bindings read its fields.
        /// </summary>
        public models.License License { get; set; } = new models.License();

        #endregion

        #region Variables
        /// <summary>
        /// Holds both LicenseId.txt and License.json; GenerateFolder creates it when it is missing.
        /// </summary>
        private string folderPath = "C:/ProgramData/PrimeCare";
        private string softwareVersion = "1.1.1.10";
        /// <summary>
        /// Sent with every download request, while softwareVersion only appears in the window
        /// title.
        /// </summary>
        private string softwareVersionForOLM = "PrimeCare:01.01.01.10";
        #endregion

        #region Constructor
        public MainWindow()
        {
            // Stays empty when no saved id exists, so the text box starts blank and the Loaded
            // handler starts no download.
            string? licenseId = "";
            if (System.IO.File.Exists(System.IO.Path.Combine(folderPath, "LicenseId.txt")))
            {
                licenseId = System.IO.File.ReadAllText(System.IO.Path.Combine(folderPath, "LicenseId.txt"));
            }
            InitializeComponent();
            this.Title = "PrimeCare " + softwareVersion;
            DataContext = License;
            GenerateFolder();
            // Set after InitializeComponent because TBLicenseId does not exist before it.
            TBLicenseId.Text = licenseId;
        }
        #endregion

        #region Functions
        /// <summary>
        /// A failure here is shown in a message box rather than thrown, so the window still opens,
        /// though later writes of LicenseId.txt would then fail.
        /// </summary>
        public void GenerateFolder()
        {
            try
            {
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error: ");
            }
        }
        /// <summary>
        /// Same steps as Button_Click, so a saved id triggers a license check as soon as the window
        /// loads.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var licenseID = TBLicenseId.Text;
            if (!String.IsNullOrWhiteSpace(licenseID))
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(this.folderPath, "LicenseId.txt"), licenseID);
                // The task is not awaited; DownloadLicenseAsync catches and logs its own
                // exceptions.
                var t = Task.Run(() => this.DownloadLicenseAsync(licenseID));
                return;
            }
            else return;
        }

        /// <summary>
        /// Saves the typed id first, so the next start pre-fills it even if the download fails.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var licenseID = TBLicenseId.Text;
            if (!String.IsNullOrWhiteSpace(licenseID))
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(this.folderPath, "LicenseId.txt"), licenseID);
                var t = Task.Run(() => this.DownloadLicenseAsync(licenseID));
                return;
            }
            else return;
        }



        async Task DownloadLicenseAsync(string licenseID)
        {
            // Resets every field first, so a failed download, read or validation leaves an empty,
            // invalid, not-expired license rather than the previous result.
            this.License.Company = "";
            this.License.Name = "";
            this.License.Packages = "";
            this.License.IsValid = false;
            this.License.ValidTo = "";
            this.License.Module = "";
            this.License.Expired = false;

            logger.Info("Download license file...");
            try
            {
                string licenseIdFilepath = System.IO.Path.Combine(this.folderPath, "LicenseId.txt");
                string licenseFilepath = System.IO.Path.Combine(this.folderPath, "License.json");

                dmsl.LicenseLibrary.Statuses status = new();

                if (!String.IsNullOrWhiteSpace(licenseID))
                {
                    string hardwareCode;
                    // Validation needs the hardware code, so nothing past the reset happens when
                    // it cannot be generated.
                    if (dmsl.LicenseLibrary.GenerateHardwareCode(out hardwareCode, out status))
                    {
                        var licenseFile = await dmsl.LicenseLibrary.DownloadLicenseFileAsync(licenseID, hardwareCode, softwareVersionForOLM, true);

                        // A null download falls back to the cached License.json; the availability
                        // check below only adds a log line and does not change the result.
                        if (licenseFile == null)
                        {
                            logger.Warn("Cannot download License File. Getting license from file");
                            licenseFile = this.ReadFromFile(licenseFilepath);

                            if (!(await dmsl.LicenseLibrary.CheckIfOLMAvailableAsync())) { logger.Warn("OLM not availlable"); }
                        }
                        else
                        {
                            // Caches the fresh license for later runs in which the download
                            // returns null.
                            this.WriteToFile(licenseFilepath, licenseFile);
                            logger.Info("New license file has been saved");
                        }

                        if (licenseFile != null)
                        {
                            Debug.WriteLine("Validating license file");
                            var LicenseType = await dmsl.LicenseLibrary.ValidateLicenseAsync(licenseID, hardwareCode, licenseFile);
                            // A null result from validation leaves the fields in their reset
                            // state.
                            if (LicenseType != null)
                            {
                                this.License.Company = LicenseType.Company;
                                this.License.Name = LicenseType.LicenseName;
                                this.License.Packages = String.Join(", ", LicenseType.Packages);
                                
                                // IsValid is always false here because of the reset; only a valid
                                // Support module fills ValidTo and Module.
                                if (this.License.IsValid == false)
                                {
                                    var maduleName = "Support";
                                    var module = LicenseType.Module(maduleName);
                                    if (module != null)
                                    {
                                        this.License.IsValid = module.IsValid;

                                        if (this.License.IsValid)
                                        {
                                            // A validity more than 50 years ahead is shown as "∞"
                                            // instead of a date.
                                            if (module.ValidityDateTimeUtc > DateTime.Now.AddYears(50))
                                                this.License.ValidTo = "∞";
                                            else
                                                this.License.ValidTo = module.ValidityDateTimeUtc.ToShortDateString();
                                            this.License.Module = maduleName;
                                        }
                                    }
                                }
                            }

                            if (LicenseType != null)
                            {

                                // MDT_MSS is checked only when Support did not give a valid
                                // license, so Support wins when both are valid.
                                if (this.License.IsValid == false)
                                {
                                    var maduleName = "MDT_MSS";
                                    var module = LicenseType.Module(maduleName);
                                    if (module != null)
                                    {
                                        this.License.IsValid = module.IsValid;

                                        if (this.License.IsValid)
                                        {
                                            this.License.Company = LicenseType.Company;
                                            this.License.Name = LicenseType.LicenseName;

                                            // Parse valid date from 'License Name' field
                                            DateTime expiryDate;
                                            // A date parsed from the name overrides the module's
                                            // date, and only this path can set Expired; for
                                            // example, a name ending "(05-Mar-2020)" checked now
                                            // gives ValidTo "05-Mar-2020"'s short date plus "
                                            // EXPIRED!".
                                            if (TryParseExpiryDate(this.License.Name, out expiryDate))
                                            {
                                                this.License.ValidTo = expiryDate.ToShortDateString();

                                                // Check if expired
                                                if (expiryDate < DateTime.Now)
                                                {
                                                    this.License.ValidTo += " EXPIRED!";
                                                    this.License.Expired = true;
                                                }
                                            }
                                            else
                                            {
                                                // Without a date suffix the module's own validity
                                                // date is shown and Expired stays false.
                                                this.License.ValidTo = module.ValidityDateTimeUtc.ToShortDateString();
                                            }
                                            this.License.Module = maduleName;
                                        }
                                    }
                                }
                            }
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                // Any exception is logged only; fields already filled before it stay as they are.
                logger.Error(ex, "DownloadLicenseAsync error");
            }
        }

        /// <summary>
        /// Parses expiry date from license name if it ends with (dd-MMM-yyyy)
        /// </summary>
        /// <param name="licenseName">License name that may contain expiry date at the end</param>
        /// <param name="expiryDate">Parsed expiry date if successful</param>
        /// <returns>True if date was successfully parsed, false otherwise</returns>
        private bool TryParseExpiryDate(string licenseName, out DateTime expiryDate)
        {
            // Out parameter must be set on every path, including the early false returns.
            expiryDate = default;
            
            if (string.IsNullOrWhiteSpace(licenseName))
                return false;
            
            // Check if license name ends with pattern (dd-MMM-yyyy)
            // Minimum length would be "(dd-MMM-yyyy)" = 13 characters
            if (!licenseName.EndsWith(")"))
                return false;
            
            // For "Pro (05-Mar-2030)", length 17, the substring starts at 17 − 12 = 5 and takes 11
            // characters, giving "05-Mar-2030"; month names are matched with the invariant
            // culture.
            if (licenseName.Length < 13)
                return false;
            
            // Extract the 11 characters "dd-MMM-yyyy" before the closing parenthesis
            var dateString = licenseName.Substring(licenseName.Length - 12, 11);
            
            // Try to parse the date in format dd-MMM-yyyy
            return DateTime.TryParseExact(dateString, "dd-MMM-yyyy", 
                CultureInfo.InvariantCulture, DateTimeStyles.None, out expiryDate);
        }



        /// <summary>
        /// Returns null for a missing file, an empty file or a read error, which
        /// DownloadLicenseAsync treats as having no license.
        /// </summary>
        private string? ReadFromFile(string filepath)
        {
            try
            {
                if (File.Exists(filepath))
                {
                    var content = System.IO.File.ReadAllText(filepath);
                    if (content != "") return content;
                    return null;
                }
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "CheckLicense.ReadFromFile " + filepath + " error");
                return null;
            }
        }

        /// <summary>
        /// Write errors are logged and not thrown, so validation of the downloaded license still
        /// runs.
        /// </summary>
        private void WriteToFile(string filepath, string content)
        {
            try
            {
                System.IO.File.WriteAllText(filepath, content);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "CheckLicense.WriteToFile " + filepath + " error");
            }
        }
        #endregion
    }
}
