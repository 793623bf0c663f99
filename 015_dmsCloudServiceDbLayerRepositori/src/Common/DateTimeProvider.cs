using System;
using System.Globalization;

namespace dmsCloudService.Common.Providers
{
    /// <summary>
    /// Date conversions between the DMS database (local time), SQL text and the cloud (unix milliseconds, UTC)
    /// </summary>
    public static class DateTimeProvider
    {
        private const string SqlFormat = "yyyy-MM-ddTHH:mm:ss.fff";

        public static string Format(DateTime dateTime)
        {
            return dateTime.ToString(SqlFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unix milliseconds to the local time of this machine
        /// </summary>
        public static DateTime ToDateTime(long unixTimestamp)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(unixTimestamp).LocalDateTime;
        }

        public static DateTimeOffset ToDateTimeOffset(long unixTimestamp)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(unixTimestamp);
        }

        /// <summary>
        /// A UTC time to unix milliseconds
        /// </summary>
        public static long ToUnixTime(DateTime utcDateTime)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// A UTC time to the time of the time zone
        /// </summary>
        public static DateTime ApplyTimeZone(DateTime utcDateTime, string timeZone)
        {
            if (string.IsNullOrEmpty(timeZone))
            {
                return utcDateTime;
            }
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc),
                TimeZoneInfo.FindSystemTimeZoneById(timeZone));
        }

        /// <summary>
        /// A time of the time zone to UTC
        /// </summary>
        public static DateTime ApplyTimeZoneInverted(DateTime dateTime, string timeZone)
        {
            if (string.IsNullOrEmpty(timeZone))
            {
                return dateTime;
            }
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified),
                TimeZoneInfo.FindSystemTimeZoneById(timeZone));
        }

        public static string GetRegionName(TimeZoneInfo timeZoneInfo)
        {
            return timeZoneInfo.Id;
        }

        /// <summary>
        /// Offset of this machine's time zone from UTC at the given time (now when none)
        /// </summary>
        public static TimeSpan GetOffset(DateTime? dateTime)
        {
            return TimeZoneInfo.Local.GetUtcOffset(dateTime ?? DateTime.Now);
        }
    }
}
