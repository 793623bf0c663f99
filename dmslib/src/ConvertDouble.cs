using System;
using System.Globalization;

namespace dmslib
{
    /// <summary>
    /// Rounding to a number of significant digits, and number parsing that accepts '.' and ','
    /// </summary>
    public static class ConvertDouble
    {
        /// <summary>
        /// Rounds to nrOfImportantDigits significant digits (at most 10 decimals). Values nearer to 0
        /// than 0.001 are rounded to nrOfImportantDigits decimals when at least 3 digits are asked for.
        /// </summary>
        public static double ToDouble(double value, int nrOfImportantDigits)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value == 0.0) return value;
            int digits = Math.Min(Math.Max(nrOfImportantDigits, 0), 10);
            if (Math.Abs(value) < 0.001 && digits >= 3) return Math.Round(value, digits);

            int integerDigits = (int)Math.Floor(Math.Log10(Math.Abs(value))) + 1;
            int decimals = integerDigits > 0 ? Math.Max(digits - integerDigits, 0) : digits - integerDigits;
            return Math.Round(value, Math.Min(decimals, 10));
        }

        public static double ToDouble(float value, int nrOfImportantDigits)
        {
            return ToDouble((double)value, nrOfImportantDigits);
        }

        public static string ToString(double value, int nrOfImportantDigits)
        {
            return ToDouble(value, nrOfImportantDigits).ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(double value, int nrOfImportantDigits, string decimalSeparator)
        {
            return ToString(value, nrOfImportantDigits).Replace(".", decimalSeparator);
        }

        /// <summary>
        /// Parses a number written with '.' or ',' as the decimal separator
        /// </summary>
        public static bool TryConvertToDouble(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
