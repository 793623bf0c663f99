/*
 * Turns single NMEA 0183 sentences into values kept on the instance: TryParse splits the sentence
 * at commas and dispatches on the first field to GGA (position) or ZDA (date and time) handling.
 * The properties keep their last values between calls, so the object holds the latest known fix
 * and clock.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace gpslib
{
    public class ParseNmea0183
    {
        public DateTime? Date { get; private set; }
        public DateTime? Time { get; private set; }
        /// <summary>
        /// Combines the ZDA date with Time's hour, minute and second; fractions of a second are
        /// dropped, and the result's Kind is Unspecified.
        /// </summary>
        public DateTime? DateAndTime { get => Date.HasValue && Time.HasValue ? new DateTime(Date.Value.Year, Date.Value.Month, Date.Value.Day, Time.Value.Hour, Time.Value.Minute, Time.Value.Second) : (DateTime?)null; }
        public double? Longitude { get; private set; }
        public double? Latitude { get; private set; }

        public bool TryParse(string nmeaSentence, out string receivedSentence)
        {
            receivedSentence = "";
            try
            {
                if (string.IsNullOrEmpty(nmeaSentence))
                    return false;

                var parts = nmeaSentence.Split(',');

                if (parts.Length == 0)
                    return false;
                // Set before dispatch, so callers learn the sentence type even when it is
                // unsupported or fails to parse.
                receivedSentence = parts[0];

                if (parts[0] == "$GPGGA")
                {
                    return ParseGga(parts);
                }
                else if (parts[0] == "$GPZDA")
                {
                    return ParseZda(parts);
                }

                return false;
            }
            catch (Exception ex)
            {
                // Format errors end up here; a property assigned before the failure keeps its new
                // value.
                Debug.WriteLine(ex.Message);
                return false;
            }
        }

        private bool ParseGga(string[] parts)
        {
            // At least 7 fields are required. A sentence without a fix has empty position fields,
            // which sets both properties to null and returns false.
            if (parts.Length < 7)
                return false;
            // GGA has coordinates in parts[2], parts[3], parts[4] and parts[5]
            Latitude = ParseLatitude(parts[2], parts[3]);
            Longitude = ParseLongitude(parts[4], parts[5]);

            return Latitude.HasValue && Longitude.HasValue;
        }

        private bool ParseZda(string[] parts)
        {
            if (parts.Length < 5)
                return false;

            // ZDA has time in parts[1] and date in parts[2], parts[3], parts[4]
            if (!string.IsNullOrEmpty(parts[1]) && parts[1].Length >= 6)
            {
                // Accepts zero to three fractional-second digits; any other form throws, and
                // TryParse returns false.
                Time = DateTime.ParseExact(parts[1], new[] { "HHmmss", "HHmmss.f", "HHmmss.ff", "HHmmss.fff" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            }
            if (!string.IsNullOrEmpty(parts[2]) && !string.IsNullOrEmpty(parts[3]) && !string.IsNullOrEmpty(parts[4]))
            {
                // The fields are day, month and year, in that order.
                Date = new DateTime(int.Parse(parts[4]), int.Parse(parts[3]), int.Parse(parts[2]));
            }

            // A true result may rely on a Date or Time kept from an earlier sentence.
            return Date.HasValue && Time.HasValue;
        }

        private double? ParseLatitude(string value, string direction)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(direction))
                return null;

            // Format ddmm.mmmm: e.g. "4807.038","N" gives 48 + 7.038 / 60 = 48.1173; only "S"
            // makes the result negative.
            double degrees = double.Parse(value.Substring(0, 2));
            double minutes = StringToDouble(value.Substring(2));
            double latitude = degrees + minutes / 60;

            return direction == "S" ? -latitude : latitude;
        }

        private double? ParseLongitude(string value, string direction)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(direction))
                return null;

            // Format dddmm.mmmm: e.g. "01131.000","E" gives 11 + 31 / 60 ≈ 11.5167; only "W" makes
            // the result negative.
            double degrees = double.Parse(value.Substring(0, 3));
            double minutes = StringToDouble(value.Substring(3));
            double longitude = degrees + minutes / 60;

            return direction == "W" ? -longitude : longitude;
        }

        private double StringToDouble(string value)
        {
            // Sets '.' as the decimal separator, so minutes parse the same under any current
            // culture.
            NumberFormatInfo nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";
            nfi.NumberGroupSeparator = "";

            return double.Parse(value, nfi);
        }
    }
}
