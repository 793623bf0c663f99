using System.Windows.Media;

namespace dmslib
{
    /// <summary>
    /// A colour that can be written to a settings file
    /// </summary>
    public class SerializedColor
    {
        public byte A = 255, R, G, B;

        public static explicit operator SerializedColor(Color color)
        {
            return new SerializedColor() { A = color.A, R = color.R, G = color.G, B = color.B };
        }

        public static explicit operator Color(SerializedColor color)
        {
            return color == null ? Colors.Transparent : Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// A colour typed as text (#AARRGGBB, #RRGGBB or a colour name); false if the text is none
        /// </summary>
        public static bool TryParse(string text, out Color color)
        {
            color = Colors.Transparent;
            try
            {
                color = (Color)ColorConverter.ConvertFromString(text);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
