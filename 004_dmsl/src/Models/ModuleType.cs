using static dmsl.LicenseLibrary;


namespace dmsl.Models
{
    public class ModuleType
    {
        static public int EXPIRATION_LEVEL_DAYS = 30;
        static public int VALIDITY_WARNING_LEVEL_DAYS = 30;

        /// <summary>
        /// Module license expiration UTC time.
        /// Example of how to change to Local time:
        /// TimeZone.CurrentTimeZone.ToLocalTime(DateTime.UtcNow);
        /// </summary>
        public DateTime ExpirationDateTimeUtc { get; set; } = new DateTime();

        /// <summary>
        /// Module license Validity UTC time.
        /// Example of how to change to Local time:
        /// TimeZone.CurrentTimeZone.ToLocalTime(DateTime.UtcNow)
        /// </summary>
        public DateTime ValidityDateTimeUtc { get; set; } = new DateTime();
        /// <summary>
        /// Module license Subscription UTC time.
        /// Example of how to change to Local time:
        /// TimeZone.CurrentTimeZone.ToLocalTime(DateTime.UtcNow)
        /// </summary>
        public DateTime SubscriptionDateTimeUtc { get; set; } = new DateTime();

        /// <summary>
        /// Flag indicating whether the license is valid or not (true, false).
        /// Teh license is also invalid when expired.
        /// </summary>
        public bool IsValid { get; set; } = new bool();

        public bool ExpirationWarning
        {
            get => ( DateTime.UtcNow.AddDays(EXPIRATION_LEVEL_DAYS)> ExpirationDateTimeUtc);
        }

        public bool ValidityWarning
        {
            get => (DateTime.UtcNow.AddDays(VALIDITY_WARNING_LEVEL_DAYS) > ValidityDateTimeUtc);
        }


        /// <summary>
        /// Number of licenses. 
        /// </summary>
        public int NumberOfLicenses { get; set; } = new int();

        public Statuses Status { get; set; } = Statuses.Null;

    }
}
