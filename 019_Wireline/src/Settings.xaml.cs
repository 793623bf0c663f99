/*
 * A settings window with three tabs (window appearance, gauges and wellbore) edits the shared
 * LDData in place. Window_Loaded copies the current values into the controls. Each tab's Apply
 * button writes back only its own tab and asks MainWindow.Instance to redraw, while OK applies all
 * three in turn and closes. Cancel only closes, so tabs applied earlier keep their changes. A
 * number field whose text fails to parse turns red, and applying it keeps the stored value.
 */
using dmslib;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wireline
{
    /// <summary>
    /// Logica di interazione per Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// Shared settings object. The Apply methods write straight into it, so there is no copy to
        /// roll back to.
        /// </summary>
        LDData ldData;
        UnitConverter unitConverter;
        dct.LngDictionary dictionary;

        public Settings(LDData ldData, UnitConverter unitConverter, dct.LngDictionary dictionary)
        {
            this.unitConverter = unitConverter;
            this.ldData = ldData;
            this.dictionary = dictionary;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Combo box indices are stored directly as the frame style number and the theme
            // number.
            cbWindowFrameStyle.SelectedIndex = ldData.WindowFrameStyle;
            cbColorTheme.SelectedIndex = ldData.colorTheme;

            LoadTabGauges();
            LoadTabWellbore();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            
        }

        #region TabWindow

        /// <summary>
        /// Writes the selected indices back, then asks the main window to update and to restyle its
        /// frame.
        /// </summary>
        private void TabWindowApply()
        {
            ldData.WindowFrameStyle = cbWindowFrameStyle.SelectedIndex;

            ldData.colorTheme = cbColorTheme.SelectedIndex;
            MainWindow.Instance.UpdateWindow();
            MainWindow.Instance.ChangeWindowStyle();
        }

        private void btnTabWindowApply_Click(object sender, RoutedEventArgs e)
        {
            TabWindowApply();
        }

        /// <summary>
        /// Only resets the combo boxes to the MyGlobals defaults; nothing is stored until Apply or
        /// OK.
        /// </summary>
        private void btnTabWindowDefault_Click(object sender, RoutedEventArgs e)
        {
            cbWindowFrameStyle.SelectedIndex = MyGlobals.defaultWindowFrameStyle;

            cbColorTheme.SelectedIndex = MyGlobals.DefaultColorTheme;
        }

        #endregion TabWindow

        #region TabGauges

        /// <summary>
        /// Adds four gauge fields in the fixed order tension, differential tension, incremental
        /// tension, speed. TabGaugesApply reads them back by child index 0 to 3, so the two orders
        /// must stay in step.
        /// </summary>
        private void LoadTabGauges()
        {
            cbInnerGaugeVisible.IsChecked = ldData.wirelineSettings.InnerGaugeVisible;

            // Combo index 1 stands for incremental mode and 0 for the other mode; TabGaugesApply
            // reverses the same mapping.
            if (ldData.wirelineSettings.IncrementalMode)
                cbIncMode.SelectedIndex = 1;
            else
                cbIncMode.SelectedIndex = 0;

            tbDiffTimeBase.Text = ldData.wirelineSettings.DiffModeTimeBaseSec.ToString();

            spGaugesSettings.Children.Add(new ucGaugeSettingsField(ldData.wirelineSettings.GaugeTensionSettings));
            spGaugesSettings.Children.Add(new ucGaugeSettingsField(ldData.wirelineSettings.GaugeDiffTensionSettings));
            spGaugesSettings.Children.Add(new ucGaugeSettingsField(ldData.wirelineSettings.GaugeIncTensionSettings));
            spGaugesSettings.Children.Add(new ucGaugeSettingsField(ldData.wirelineSettings.GaugeSpeedSettings));
        }

        private void cbIncMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void TabGaugesApply()
        {
            ldData.wirelineSettings.InnerGaugeVisible = cbInnerGaugeVisible.IsChecked.Value;
            ldData.wirelineSettings.IncrementalMode = cbIncMode.SelectedIndex == 1;

            double value;
            // An unparsable time base keeps the previous value; the red text set by
            // tbDiffTimeBase_TextChanged is the only feedback.
            if (ConvertDouble.TryConvertToDouble(tbDiffTimeBase.Text, out value))
                ldData.wirelineSettings.DiffModeTimeBaseSec = value;
            ucGaugeSettingsField uc_GaugeTension = spGaugesSettings.Children[0] as ucGaugeSettingsField;
            WirelineSettingsType.GaugeSettingsType gaugeTensionSettings;
            // Each gauge is replaced only when its field returns valid settings, so one bad field
            // does not block the others.
            if (uc_GaugeTension.GetSettings(out gaugeTensionSettings))
                ldData.wirelineSettings.GaugeTensionSettings = gaugeTensionSettings;

            ucGaugeSettingsField uc_GaugeDiffTension = spGaugesSettings.Children[1] as ucGaugeSettingsField;
            WirelineSettingsType.GaugeSettingsType gaugeDiffTensionSettings;
            if (uc_GaugeDiffTension.GetSettings(out gaugeDiffTensionSettings))
                ldData.wirelineSettings.GaugeDiffTensionSettings = gaugeDiffTensionSettings;

            ucGaugeSettingsField uc_GaugeIncTension = spGaugesSettings.Children[2] as ucGaugeSettingsField;
            WirelineSettingsType.GaugeSettingsType gaugeIncTensionSettings;
            if (uc_GaugeIncTension.GetSettings(out gaugeIncTensionSettings))
                ldData.wirelineSettings.GaugeIncTensionSettings = gaugeIncTensionSettings;

            ucGaugeSettingsField uc_GaugeSpeed = spGaugesSettings.Children[3] as ucGaugeSettingsField;
            WirelineSettingsType.GaugeSettingsType gaugeSpeedSettings;
            if (uc_GaugeSpeed.GetSettings(out gaugeSpeedSettings))
                ldData.wirelineSettings.GaugeSpeedSettings = gaugeSpeedSettings;

            // Both refreshes run after all gauge values are written, so the main window sees the
            // full set.
            MainWindow.Instance.RefreshView();
            MainWindow.Instance.RefreshUnits();
        }

        /// <summary>
        /// Colors the text red while it does not parse as a number; the value itself is read only
        /// on Apply.
        /// </summary>
        private void tbDiffTimeBase_TextChanged(object sender, TextChangedEventArgs e)
        {
            double value;
            if (ConvertDouble.TryConvertToDouble(tbDiffTimeBase.Text, out value))
                tbDiffTimeBase.Foreground = Brushes.Black;
            else
                tbDiffTimeBase.Foreground = Brushes.Red;
        }

        private void btnTabGaugesApply_Click(object sender, RoutedEventArgs e)
        {
            TabGaugesApply();
        }

        #endregion TabGauges


        #region TabWellbore

        private void LoadTabWellbore()
        {
            cbWellboreVisible.IsChecked = ldData.wirelineSettings.WellboreVisible;
            tbWellboreTopMD.Text = ldData.wirelineSettings.WellTopMD.ToString();
            tbWellboreBottomMD.Text = ldData.wirelineSettings.WellBottomMD.ToString();

            // The list is cleared first so that it mirrors the stored zones. Each field gets its
            // remove handler hooked so it can delete itself from lvZones.
            lvZones.Items.Clear();
            foreach (WirelineSettingsType.ZoneType iZone in ldData.wirelineSettings.Zones)
            {
                ucZoneSettingsField z = new ucZoneSettingsField(iZone);
                z.removeClick += new ucZoneSettingsField.RemoveClick(z_removeClick);
                lvZones.Items.Add(z);
            }
        }

        private void lvZones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }

        private void btnAddZone_Click(object sender, RoutedEventArgs e)
        {
            // A new zone is built from 0, 100 and yellow and is not stored until the wellbore tab
            // is applied.
            WirelineSettingsType.ZoneType zone = new WirelineSettingsType.ZoneType(0, 100, Colors.Yellow);
            ucZoneSettingsField z = new ucZoneSettingsField(zone);
            z.removeClick += new ucZoneSettingsField.RemoveClick(z_removeClick);
            lvZones.Items.Add(z);
        }

        /// <summary>
        /// Removes only the list item; the stored zone goes away when TabWellboreApply rebuilds the
        /// list.
        /// </summary>
        private void z_removeClick(ucZoneSettingsField uczf)
        {
            lvZones.Items.Remove(uczf);
        }

        private void btnTabWellboreApply_Click(object sender, RoutedEventArgs e)
        {
            TabWellboreApply();
        }

        private void TabWellboreApply()
        {
            ldData.wirelineSettings.WellboreVisible = cbWellboreVisible.IsChecked.Value;

            double value;

            if (ConvertDouble.TryConvertToDouble(tbWellboreTopMD.Text, out value))
                ldData.wirelineSettings.WellTopMD = value;

            if (ConvertDouble.TryConvertToDouble(tbWellboreBottomMD.Text, out value))
                ldData.wirelineSettings.WellBottomMD = value;

            // Stored zones are rebuilt from the list items. A field whose GetSettings fails is
            // dropped, not kept in its old form.
            ldData.wirelineSettings.Zones.Clear();
            foreach (ucZoneSettingsField iUcZonefield in lvZones.Items)
            {
                WirelineSettingsType.ZoneType zone;
                if (iUcZonefield.GetSettings(out zone))
                    ldData.wirelineSettings.Zones.Add(zone);
            }

            MainWindow.Instance.RefreshView();
        }

        #endregion TabWellbore

        #region Event Handlers
        
        /// <summary>
        /// Applies the tabs in a fixed order (window, gauges, wellbore), so the main window is
        /// refreshed several times.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            TabWindowApply();
            TabGaugesApply();
            TabWellboreApply();

            this.Close();
        }

        /// <summary>
        /// Closes without writing; anything already applied with a tab's Apply button stays.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Shared numeric check for text boxes: the text is red while it does not convert to a
        /// double and black otherwise.
        /// </summary>
        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            double value;
            if (ConvertDouble.TryConvertToDouble(tb.Text, out value))
                tb.Foreground = Brushes.Black;
            else
                tb.Foreground = Brushes.Red;
        }

        #endregion Event Handlers
    }
}
