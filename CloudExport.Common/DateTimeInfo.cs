using System;

namespace CloudExport.Common
{
    public static class DateTimeInfo
    {
        /// <summary>
        /// A device without a real-time clock starts at an old date until its time is set from the network
        /// </summary>
        private static readonly DateTime EarliestSynchronisedTimeUtc = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static bool CheckIfTimeSynchronised()
        {
            return DateTime.UtcNow >= EarliestSynchronisedTimeUtc;
        }
    }
}
