// Stand-in for the maker's licence validator (DMSHelper.LicenseValidator), which no registry serves.
// It checks the signed licence codes of a licence file against the maker's keys. This stand-in
// validates nothing: every licence file gives an empty list, so every module stays invalid.
using System;
using System.Collections.Generic;

namespace DMSHelper
{
    public class LicenseValidator
    {
        /// <summary>
        /// A licence code whose signature was verified
        /// </summary>
        public class ValidatedLicense
        {
            public string LicenseId { get; set; }
            public string HardwareCode { get; set; }
            public string DmsModule { get; set; }
            public DateTime StartDateTime { get; set; }
        }

        /// <summary>
        /// List of verified licence codes
        /// </summary>
        public class ValidatedLicenseList : List<ValidatedLicense>
        {
        }

        public LicenseValidator(string publicInstanceKeyPath, string publicLicenseKeyPath, string licenseId, string instanceId)
        {
        }

        /// <summary>
        /// Returns the licence codes of the file content that pass verification: none, here. Never throws.
        /// </summary>
        public ValidatedLicenseList ValidateLicenseCodesFromContent(string licenseFileContent)
        {
            return new ValidatedLicenseList();
        }
    }
}
