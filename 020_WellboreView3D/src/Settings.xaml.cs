/*
 * A settings dialog that edits the shared LDData object across four tabs: window look, per-channel
 * value boxes, advanced bottom-hole calculation options and wellbore view options. On Loaded, each
 * tab's loader copies the current values from ldData into that tab's controls. Each tab's Apply
 * method copies them back, and the window and value box tabs also ask MainWindow.Instance to
 * refresh. OK runs the Apply of every loaded tab and closes, while Cancel just closes. The mode
 * passed in decides whether the BHP-only options appear and whether stage-number colouring is
 * allowed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using dct;
using dmslib;

namespace WellboreView3D
{
    public partial class Settings : Window
    {
        /// <summary>
        /// The mode the main window passed in, used to decide whether the BHP options are shown and
        /// whether stage-number colouring is forced off.
        /// </summary>
        MainWindow.Modes mode = MainWindow.Modes.BHC;

        /// <summary>
        /// The shared settings object: every loader reads from it and every Apply writes straight
        /// back into it.
        /// </summary>
        LDData ldData = null;
        UnitConverter unitConverter = null;
        LngDictionary dictionary = null;
        /// <summary>
        /// Channel groups (surface, wellhead, control point, bottom hole) that decide which value
        /// box editors are built.
        /// </summary>
        MainWindow.ChannelLists channelLists;
        //-----------------------------------------------------------------------------------------
        public Settings(LDData ldData, ref MainWindow.ChannelLists channelLists, UnitConverter unitConverter, LngDictionary dictionary, MainWindow.Modes mode)
        {
            this.unitConverter = unitConverter;
            this.channelLists = channelLists;
            this.ldData = ldData;
            this.dictionary = dictionary;
            this.mode = mode;
            InitializeComponent();
        }
        //-----------------------------------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadTabWindow();
            LoadTabValueBoxes();
            LaoadTabAdvanced();
            LoadTabWellboreView();
        }
        //-----------------------------------------------------------------------------------------
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
        // TAB WINDOW METHODS /////////////////////////
        //-----------------------------------------------------------------------------------------
        void LoadTabWindow()
        {
            // Combo indexes are stored directly as the setting values, so the order of items in
            // each combo must match the stored numbering.
            cbWindowFrameStyle.SelectedIndex = ldData.WindowFrameStyle;
            cbColorTheme.SelectedIndex = ldData.colorTheme;
        }
        //-----------------------------------------------------------------------------------------
        void TabWindowApply()
        {
            // The values are stored first, and only then is the main window told to update and
            // restyle itself.
            ldData.WindowFrameStyle = cbWindowFrameStyle.SelectedIndex;
            ldData.colorTheme = cbColorTheme.SelectedIndex;

            MainWindow.Instance.UpdateWindow();
            MainWindow.Instance.ChangeWindowStyle();
        }
        //-----------------------------------------------------------------------------------------
        private void btnTabWindowApply_Click(object sender, RoutedEventArgs e)
        {
            TabWindowApply();
        }
        //-----------------------------------------------------------------------------------------
        private void btnTabWindowDefault_Click(object sender, RoutedEventArgs e)
        {
            // This only resets the combo boxes, and nothing is stored until Apply or OK.
            cbWindowFrameStyle.SelectedIndex = MyGlobals.defaultWindowFrameStyle;
            cbColorTheme.SelectedIndex = MyGlobals.DefaultColorTheme;
        }
        // TAB VALUEBOXES /////////////////////////
        //-----------------------------------------------------------------------------------------
        BottomHoleSettings.ChannelPropertiesType GetChannelProperty(string name)
        {
            // Precondition: every channel name must be present in visibleChannelsProperties,
            // because FindIndex returns -1 otherwise and the indexer then throws
            // ArgumentOutOfRangeException.
            int index = ldData.bottomHoleSettings.visibleChannelsProperties.FindIndex(x => x.Name == name);
            return ldData.bottomHoleSettings.visibleChannelsProperties[index];
        }
        //-----------------------------------------------------------------------------------------
        void LoadTabValueBoxes()
        {
            // Each group panel is cleared and rebuilt with one editor per channel, each bound to
            // its stored properties. A group's label is made visible only when the group got at
            // least one editor, and it is never hidden here.
            spSurfaceChannels.Children.Clear();
            foreach (ChannelViewType channel in channelLists.surface) {
                ucChannelSettingsField ucChannel = new ucChannelSettingsField(channel, unitConverter, dictionary, GetChannelProperty(channel.channelName));
                spSurfaceChannels.Children.Add(ucChannel);
            }
            if (spSurfaceChannels.Children.Count > 0) lblSurface.Visibility = Visibility.Visible;

            spWellheadChannels.Children.Clear();
            foreach (ChannelViewType channel in channelLists.wellhead) {
                ucChannelSettingsField ucChannel = new ucChannelSettingsField(channel, unitConverter, dictionary, GetChannelProperty(channel.channelName));
                spWellheadChannels.Children.Add(ucChannel);
            }
            if (spWellheadChannels.Children.Count > 0) lblWellhead.Visibility = Visibility.Visible;

            spControlPointChannels.Children.Clear();
            foreach (ChannelViewType channel in channelLists.controlPoint) {
                ucChannelSettingsField ucChannel = new ucChannelSettingsField(channel, unitConverter, dictionary, GetChannelProperty(channel.channelName));
                spControlPointChannels.Children.Add(ucChannel);
            }
            if (spControlPointChannels.Children.Count > 0) lblControlPoint.Visibility = Visibility.Visible;

            spBottomHoleChannels.Children.Clear();
            foreach (ChannelViewType channel in channelLists.bottomHole) {
                ucChannelSettingsField ucChannel = new ucChannelSettingsField(channel, unitConverter, dictionary, GetChannelProperty(channel.channelName));
                spBottomHoleChannels.Children.Add(ucChannel);
            }
            if (spBottomHoleChannels.Children.Count > 0) lblBottomHole.Visibility = Visibility.Visible;
        }
        //-----------------------------------------------------------------------------------------
        private void btnTabValueBoxesApply_Click(object sender, RoutedEventArgs e)
        {
            TabValueBoxesApply();
        }
        //-----------------------------------------------------------------------------------------
        void TabValueBoxesApply()
        {
            // This expects every child to be a ucChannelSettingsField as built by
            // LoadTabValueBoxes. Each editor saves its own values, and then the main window
            // refreshes its value boxes once.
            foreach (object obj in spSurfaceChannels.Children) {
                ucChannelSettingsField ucChannel = obj as ucChannelSettingsField;
                ucChannel.SaveSettings();
            }
            foreach (object obj in spWellheadChannels.Children) {
                ucChannelSettingsField ucChannel = obj as ucChannelSettingsField;
                ucChannel.SaveSettings();
            }
            foreach (object obj in spControlPointChannels.Children) {
                ucChannelSettingsField ucChannel = obj as ucChannelSettingsField;
                ucChannel.SaveSettings();
            }
            foreach (object obj in spBottomHoleChannels.Children) {
                ucChannelSettingsField ucChannel = obj as ucChannelSettingsField;
                ucChannel.SaveSettings();
            }
            MainWindow.Instance.SetValueBoxesProperty();
        }
        //-----------------------------------------------------------------------------------------
        // TAB SETTINGS METHODS /////////////////////////
        //-----------------------------------------------------------------------------------------
        void LaoadTabAdvanced()
        {
            // Maps the stored resolution to a combo index: 1 to 0, 3 to 1, 10 to 2, 20 to 3. Any
            // other value, for example 5, shows index 2, so a later Apply stores 10.
            if (ldData.bottomHoleSettings.RecalculationResolution == 1) cbRecalculationResolution.SelectedIndex = 0;
            else if (ldData.bottomHoleSettings.RecalculationResolution == 3) cbRecalculationResolution.SelectedIndex = 1;
            else if (ldData.bottomHoleSettings.RecalculationResolution == 10) cbRecalculationResolution.SelectedIndex = 2;
            else if (ldData.bottomHoleSettings.RecalculationResolution == 20) cbRecalculationResolution.SelectedIndex = 3;
            else cbRecalculationResolution.SelectedIndex = 2;

            tbBHPSmoothingLevel.Text = ldData.bottomHoleSettings.BHPSmothingLevel.ToString();
            tbDerivativesSmoothingLevel.Text = ldData.bottomHoleSettings.DerivativesSmothingLevel.ToString();

            // The slurry-reset option is shown and loaded only in BHP mode. In other modes its
            // combo keeps whatever index it already has.
            if (mode == MainWindow.Modes.BHP) {
                gdBHPOptions.Visibility = Visibility.Visible;
                cbIgnoreSlurryTotalReset.SelectedIndex = ldData.bottomHoleSettings.IgnoreSlurryTotalResetLevel;
            } else gdBHPOptions.Visibility = Visibility.Collapsed;
        }
        //-----------------------------------------------------------------------------------------
        private void btnTabAdvancedApply_Click(object sender, RoutedEventArgs e)
        {
            TabAdvancedApply();
        }
        //-----------------------------------------------------------------------------------------
        void TabAdvancedApply()
        {
            // This is the inverse of the mapping in LaoadTabAdvanced. An index outside 0 to 3,
            // such as -1 with nothing selected, stores 10.
            if (cbRecalculationResolution.SelectedIndex == 0) ldData.bottomHoleSettings.RecalculationResolution = 1;
            else if (cbRecalculationResolution.SelectedIndex == 1) ldData.bottomHoleSettings.RecalculationResolution = 3;
            else if (cbRecalculationResolution.SelectedIndex == 2) ldData.bottomHoleSettings.RecalculationResolution = 10;
            else if (cbRecalculationResolution.SelectedIndex == 3) ldData.bottomHoleSettings.RecalculationResolution = 20;
            else ldData.bottomHoleSettings.RecalculationResolution = 10;
            int tmpBHPSmoothingLevel;
            // A smoothing level is stored only when it parses as an integer of 0 or more.
            // Otherwise the text turns red and the previously stored value stays. For example, "4"
            // is stored, while "-2" or "abc" is not.
            if (int.TryParse(tbBHPSmoothingLevel.Text, out tmpBHPSmoothingLevel)) {
                if (tmpBHPSmoothingLevel >= 0) {
                    tbBHPSmoothingLevel.Foreground = Brushes.Black;
                    ldData.bottomHoleSettings.BHPSmothingLevel = tmpBHPSmoothingLevel;
                } else {
                    tbBHPSmoothingLevel.Foreground = Brushes.Red;
                }
            } else {
                tbBHPSmoothingLevel.Foreground = Brushes.Red;
            }

            int tmpDerivativesSmoothingLevel;
            if (int.TryParse(tbDerivativesSmoothingLevel.Text, out tmpDerivativesSmoothingLevel)) {
                if (tmpDerivativesSmoothingLevel >= 0) {
                    tbDerivativesSmoothingLevel.Foreground = Brushes.Black;
                    ldData.bottomHoleSettings.DerivativesSmothingLevel = tmpDerivativesSmoothingLevel;
                } else {
                    tbDerivativesSmoothingLevel.Foreground = Brushes.Red;
                }
            } else {
                tbDerivativesSmoothingLevel.Foreground = Brushes.Red;
            }
            // This is stored from the combo in every mode, including when the BHP options are
            // collapsed.
            ldData.bottomHoleSettings.IgnoreSlurryTotalResetLevel = cbIgnoreSlurryTotalReset.SelectedIndex;
        }
        //-----------------------------------------------------------------------------------------
        private void btnTabAdvancedDefault_Click(object sender, RoutedEventArgs e)
        {
            // Resets only the resolution combo to index 2, which Apply turns into 10. The
            // smoothing text boxes are left unchanged, and nothing is stored until Apply.
            cbRecalculationResolution.SelectedIndex = 2;
        }
        // TAB WELLBORE VIEW /////////////////////////
        //-----------------------------------------------------------------------------------------
        private void LoadTabWellboreView()
        {
            cbShowAnnotations.IsChecked = ldData.bottomHoleSettings.ShowAnnotation;
            // In BHC mode, stage-number colouring is switched off in ldData right at load, before
            // any Apply, so it stays off even if the dialog is cancelled.
            if (mode == MainWindow.Modes.BHC) {
                ldData.bottomHoleSettings.ColorsBasedOnStageNumber = false;
                // Feature disbanded for BHC mode
                rbStepNumber.IsEnabled = false;
            }
            rbStepNumber.IsChecked = ldData.bottomHoleSettings.ColorsBasedOnStageNumber;

            CBDoNotGenerateEvents.IsChecked = ldData.bottomHoleSettings.DoNotGenerateEvents;
        }
        //-----------------------------------------------------------------------------------------
        private void btnTabWellboreViewApply_Click(object sender, RoutedEventArgs e)
        {
            // Writes the three wellbore view options straight into ldData. Unlike the window and
            // value box tabs, this tab asks for no main window refresh.
            ldData.bottomHoleSettings.ShowAnnotation = (bool)cbShowAnnotations.IsChecked;
            ldData.bottomHoleSettings.ColorsBasedOnStageNumber = (bool)rbStepNumber.IsChecked;
            ldData.bottomHoleSettings.DoNotGenerateEvents = (bool)CBDoNotGenerateEvents.IsChecked;
        }
        // MAIN WINDOW BUTTONS  /////////////////////////
        //-----------------------------------------------------------------------------------------
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // OK applies only the tabs whose TabItem reports IsLoaded and then closes. A tab
            // already applied with its own button is simply written again.
            if (tiWindow.IsLoaded) TabWindowApply();
            if (tiValueBoxes.IsLoaded) TabValueBoxesApply();
            if (tiAdvanced.IsLoaded) TabAdvancedApply();
            if (tiWellboreView.IsLoaded) btnTabWellboreViewApply_Click(sender, e);
            Close();
        }
        //-----------------------------------------------------------------------------------------
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without applying, but anything already applied through a tab's Apply button,
            // and the BHC colouring change made at load, stays in ldData.
            Close();
        }
    }
}
