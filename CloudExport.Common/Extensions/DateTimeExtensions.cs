using System;
using System.Net;

namespace CloudExport.Common.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Unix time in milliseconds. A time of unspecified kind is taken as UTC.
        /// </summary>
        public static long ToUnixTime(this DateTime dateTime)
        {
            var utc = dateTime.Kind switch
            {
                DateTimeKind.Local => dateTime.ToUniversalTime(),
                DateTimeKind.Unspecified => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc),
                _ => dateTime,
            };
            return new DateTimeOffset(utc).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// UTC time from unix time in milliseconds
        /// </summary>
        public static DateTime ToUtcDateTime(this long unixTimeMs)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(unixTimeMs).UtcDateTime;
        }

        public static bool IsNotSuccessful(this HttpStatusCode statusCode)
        {
            return (int)statusCode < 200 || (int)statusCode > 299;
        }
    }
}
