/*
 * Editor of one zone of the wellbore diagram (top, bottom, colour as #AARRGGBB) on the Wellbore tab
 * of Settings; its remove button asks the owner to drop it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using dmslib;
using static dmslib.WirelineSettingsType;

namespace Wireline
{
    public partial class ucZoneSettingsField : UserControl
    {
        public delegate void RemoveClick(ucZoneSettingsField sender);
        public event RemoveClick removeClick;

        public ucZoneSettingsField(ZoneType zone)
        {
            InitializeComponent();
            tbTop.Text = zone.Top.ToString();
            tbBottom.Text = zone.Bottom.ToString();
            tbColor.Text = zone.Color.ToString();
        }

        /// <summary>
        /// A new zone from the fields; false (and nothing) while a field does not parse.
        /// </summary>
        public bool GetSettings(out ZoneType zone)
        {
            zone = null;
            double top, bottom;
            Color color;
            if (!ConvertDouble.TryConvertToDouble(tbTop.Text, out top)) return false;
            if (!ConvertDouble.TryConvertToDouble(tbBottom.Text, out bottom)) return false;
            if (!SerializedColor.TryParse(tbColor.Text, out color)) return false;
            zone = new ZoneType(top, bottom, color);
            return true;
        }

        private void tbColor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SerializedColor.TryParse(tbColor.Text, out Color color))
            {
                rctColor.Fill = new SolidColorBrush(color);
                tbColor.Foreground = Brushes.Black;
            }
            else tbColor.Foreground = Brushes.Red;
        }

        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            tb.Foreground = ConvertDouble.TryConvertToDouble(tb.Text, out double _) ? Brushes.Black : Brushes.Red;
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (removeClick != null) removeClick(this);
        }
    }
}
