using System;
using System.Globalization;

namespace dmslib
{
    /// <summary>
    /// Date and time as written to SQL Server and passed on command lines (ISO 8601, no spaces)
    /// </summary>
    public static class DateTimeFunction
    {
        public const string SqlFormat = "yyyy-MM-ddTHH:mm:ss.fff";

        public static string ConvertToSqlFormat(DateTime dateTime)
        {
            return dateTime.ToString(SqlFormat, CultureInfo.InvariantCulture);
        }

        public static bool ParseFromSQLFormat(string text, out DateTime dateTime)
        {
            return DateTime.TryParse(text?.Trim('"', ' '), CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime);
        }
    }

    /// <summary>
    /// Job report helpers
    /// </summary>
    public static class JobReportSettings
    {
        /// <summary>
        /// A job name that can be used as a folder or file name
        /// </summary>
        public static string ConvertJobName(string jobName)
        {
            char[] name = (jobName ?? "").Trim().ToCharArray();
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            for (int i = 0; i < name.Length; i++)
                if (Array.IndexOf(invalid, name[i]) >= 0 || name[i] == '\\' || name[i] == '/' || name[i] == ':') name[i] = '_';
            return new string(name);
        }
    }
}
