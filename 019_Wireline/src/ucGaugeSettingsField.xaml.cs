/*
 * Editor of one gauge's settings (range and alarm/warning limits) on the Gauges tab of Settings.
 */
using System.Windows.Controls;
using System.Windows.Media;
using dmslib;
using static dmslib.WirelineSettingsType;

namespace Wireline
{
    public partial class ucGaugeSettingsField : UserControl
    {
        /// <summary>
        /// Kept only for Name, which GetSettings copies into the new object; this object itself is
        /// never written to.
        /// </summary>
        GaugeSettingsType settings;

        public ucGaugeSettingsField(GaugeSettingsType settings)
        {
            // Must run before the named controls below are used.
            InitializeComponent();
            this.settings = settings;
            gbGauge.Header = settings.Name;
            tbRangeMax.Text = settings.RangeMax.ToString();
            cbRangePlusMinus.IsChecked = settings.RangePlusMinus;
            cbMinAlarm.IsChecked = settings.MinAlarmEnabled;
            tbMinAlarm.Text = settings.MinAlarmValue.ToString();
            cbMinWarning.IsChecked = settings.MinWarningEnabled;
            tbMinWarning.Text = settings.MinWarningValue.ToString();
            cbMaxWarning.IsChecked = settings.MaxWarningEnabled;
            tbMaxWarning.Text = settings.MaxWarningValue.ToString();
            cbMaxAlarm.IsChecked = settings.MaxAlarmEnabled;
            tbMaxAlarm.Text = settings.MaxAlarmValue.ToString();
        }

        /// <summary>
        /// A new settings object from the fields; false (and nothing) while a number does not parse.
        /// </summary>
        public bool GetSettings(out GaugeSettingsType result)
        {
            // Stays null whenever the method returns false.
            result = null;
            double rangeMax, minAlarm, minWarning, maxWarning, maxAlarm;
            // Stops at the first text that does not parse. All five numbers must parse, even for
            // limits whose checkbox is cleared.
            if (!ConvertDouble.TryConvertToDouble(tbRangeMax.Text, out rangeMax)
                || !ConvertDouble.TryConvertToDouble(tbMinAlarm.Text, out minAlarm)
                || !ConvertDouble.TryConvertToDouble(tbMinWarning.Text, out minWarning)
                || !ConvertDouble.TryConvertToDouble(tbMaxWarning.Text, out maxWarning)
                || !ConvertDouble.TryConvertToDouble(tbMaxAlarm.Text, out maxAlarm))
                return false;

            result = new GaugeSettingsType()
            {
                Name = settings.Name,
                RangeMax = rangeMax,
                RangePlusMinus = cbRangePlusMinus.IsChecked == true,
                MinAlarmEnabled = cbMinAlarm.IsChecked == true,
                MinAlarmValue = minAlarm,
                MinWarningEnabled = cbMinWarning.IsChecked == true,
                MinWarningValue = minWarning,
                MaxWarningEnabled = cbMaxWarning.IsChecked == true,
                MaxWarningValue = maxWarning,
                MaxAlarmEnabled = cbMaxAlarm.IsChecked == true,
                MaxAlarmValue = maxAlarm,
            };
            // The values are taken as typed; nothing here checks that the limits are ordered or
            // that they lie within the range.
            return true;
        }

        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            // Uses the same parse as GetSettings, so a red box marks exactly the text that makes
            // GetSettings return false.
            tb.Foreground = ConvertDouble.TryConvertToDouble(tb.Text, out double _) ? Brushes.Black : Brushes.Red;
        }
    }
}
