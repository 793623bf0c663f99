// Stand-in for the maker's licence download (DMSHelper.DMSLibrary), which no registry serves.
// It stands for a licence server that always refuses: no licence file is ever downloaded.
namespace DMSHelper
{
    public class DMSLibrary
    {
        public DMSLibrary(int timeoutMs)
        {
        }

        /// <summary>
        /// Asks the licence server for the licence file: always refused, so it returns false and leaves licenseFileContent as it was.
        /// </summary>
        public bool GetLicenseFile(string url, string licenseId, string hardwareCode, ref string licenseFileContent,
            string deviceName, string versionNumber, bool onlyOneLicense, bool onlyOneCloud)
        {
            return false;
        }
    }
}
