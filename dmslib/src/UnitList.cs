using System;
using System.Windows.Media;

namespace dmslib
{
    /// <summary>
    /// Options of a channel, kept in the Parameters column of its channel table as
    /// "Key" or "Key=Value" items separated by ';' (e.g. "Total;Visible=0;Color=#FF0000FF")
    /// </summary>
    public static class UnitList
    {
        public enum OutputValueTypes { String, Bool, Int, Double }

        public const string VISIBLE = "Visible";
        public const string COLOR = "Color";

        /// <summary>
        /// True if the item is present; value is its value converted to the asked type (true for a bare key)
        /// </summary>
        public static bool GetFromParameters(string parameters, string name, OutputValueTypes type, out object value)
        {
            value = null;
            if (string.IsNullOrEmpty(parameters)) return false;
            foreach (string item in parameters.Split(';'))
            {
                string[] kv = item.Split(new char[] { '=' }, 2);
                if (kv[0].Trim() != name) continue;
                string text = kv.Length > 1 ? kv[1].Trim() : "";
                switch (type)
                {
                    case OutputValueTypes.Bool: value = kv.Length == 1 || text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case OutputValueTypes.Int: value = int.TryParse(text, out int i) ? i : 0; break;
                    case OutputValueTypes.Double: value = ConvertDouble.TryConvertToDouble(text, out double d) ? d : 0.0; break;
                    default: value = text; break;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// A channel is visible unless its parameters say Visible=0
        /// </summary>
        public static bool GetVisibilityFromParameters(string parameters)
        {
            return !GetFromParameters(parameters, VISIBLE, OutputValueTypes.Bool, out object visible) || (bool)visible;
        }

        /// <summary>
        /// The channel's colour, null if it has none
        /// </summary>
        public static Brush GetColorFromParameters(string parameters)
        {
            if (!GetFromParameters(parameters, COLOR, OutputValueTypes.String, out object text)) return null;
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString((string)text));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
