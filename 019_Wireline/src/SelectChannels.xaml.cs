/*
 * A modal dialog lets the user pick a database job and map its channels to five wireline inputs:
 * depth, tension, differential tension, incremental tension and line speed. The caller builds it
 * with the current selections, then calls ShowWindow, which blocks until the dialog closes and
 * hands back the chosen indices, the modified-data flag, whether anything changed and whether OK
 * was accepted. Window_Loaded fetches the server list and builds one ucChannelField per input.
 * Clicking the job box opens ReadDatabases and pushes the new indices into every field. On OK,
 * fields set to Calculate are left out, so ldData.channelList holds only database-assigned
 * channels in field order, the same order LoadChannelList uses to read them back.
 */
using dct;
using dmslib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Wireline
{
    /// <summary>
    /// Logica di interazione per SelectChannels.xaml
    /// </summary>
    public partial class SelectChannels : Window
    {
        /// <summary>
        /// Shared with the caller: btnOK_Click replaces its channelList and writes its
        /// wirelineSettings flags directly, before ShowWindow returns.
        /// </summary>
        private LDData ldData = null;
        private List<string> serverIpList = null;
        private string primaryServer = "";
        private string secondaryServer = "";
        private List<DatabaseType> dbList;
        /// <summary>
        /// A value of -1 in either index means no job is selected; both indices are checked
        /// together before dbList is indexed.
        /// </summary>
        private int selectedDbIndex = -1;
        private int selectedJobIndex = -1;
        /// <summary>
        /// Set only after OK passes validation; stays false when the window is closed any other
        /// way, and ShowWindow returns it.
        /// </summary>
        private bool done = false;
        private List<ServerIpAndPortType> ServerList = null;
        /// <summary>
        /// Raised when the job changes, when the modified-data checkbox differs from its initial
        /// value, or when the confirmed channel list differs from the previous one.
        /// </summary>
        bool settingsChanged = false;
        /// <summary>
        /// Initial state of the modified-data checkbox, kept so ShowWindow can tell whether the
        /// user toggled it.
        /// </summary>
        bool useModifiedData = false;
        MainData mainData;
        LngDictionary dictionary;

        /// <summary>
        /// Only stores the arguments; the server list, the job name and the channel fields are set
        /// up in Window_Loaded.
        /// </summary>
        public SelectChannels(List<DatabaseType> dbList, LDData ldData, MainData mainData, List<string> serverIpList, string primaryServer, string secondaryServer, int selectedDbIndex,
            int selectedJobIndex, bool useModifiedData, LngDictionary dictionary)
        {
            this.dbList = dbList;
            this.ldData = ldData;
            this.mainData = mainData;
            this.serverIpList = serverIpList;
            this.primaryServer = primaryServer;
            this.secondaryServer = secondaryServer;
            this.selectedDbIndex = selectedDbIndex;
            this.selectedJobIndex = selectedJobIndex;
            this.dictionary = dictionary;
            // Must run before cbUseModifiedData is touched, because that control is created from
            // the XAML here.
            InitializeComponent();
            this.useModifiedData = useModifiedData;
            cbUseModifiedData.IsChecked = useModifiedData;
        }

        /// <summary>
        /// ShowDialog blocks until the window closes, so the out values reflect the final state.
        /// The return value is true only when OK succeeded.
        /// </summary>
        public bool ShowWindow(out int selectedDbIndex, out int selectedJobIndex, out bool useModifiedData, out bool settingsChanged)
        {
            this.ShowDialog();
            selectedDbIndex = this.selectedDbIndex;
            selectedJobIndex = this.selectedJobIndex;
            // Toggling the checkbox counts as a settings change even if the channel mapping stayed
            // the same.
            if (cbUseModifiedData.IsChecked.Value != this.useModifiedData)
                this.settingsChanged = true;
            useModifiedData = cbUseModifiedData.IsChecked.Value;
            settingsChanged = this.settingsChanged;
            return done;
        }

        #region Event Handlers

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The server list is kept for the ReadDatabases dialog opened from tbJob_MouseDown.
            ServerList = DB.GetServerList(System.Environment.MachineName, primaryServer, secondaryServer, serverIpList, mainData.SQLServerName);
            // With no servers the job name is not shown, but LoadChannelList still builds the
            // channel fields and runs EnableDisableButtons at its end.
            if (ServerList.Count == 0)
            {
                LoadChannelList();
                return;
            }

            if (selectedDbIndex != -1 && selectedJobIndex != -1)
            {
                tbJob.Text = dbList[selectedDbIndex].jobList[selectedJobIndex].name;
            }

            EnableDisableButtons();
            LoadChannelList();
        }

        private void tbJob_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The previous indices are kept so a cancelled choice can be undone and a real change
            // detected.
            int currSelectedDbIndex = selectedDbIndex;
            int currSelectedJobIndex = selectedJobIndex;
            ReadDatabases readDb = new ReadDatabases(dbList, ServerList, mainData, dictionary);
            // ReadDatabases may return an updated database list, which replaces dbList for every
            // later lookup.
            dbList = readDb.ShowWindow(this, out selectedDbIndex, out selectedJobIndex);
            // Either index at -1 is treated as no choice, and the previous pair is restored.
            if (selectedDbIndex == -1 || selectedJobIndex == -1)
            {
                selectedDbIndex = currSelectedDbIndex;
                selectedJobIndex = currSelectedJobIndex;
            }
            // A different job invalidates all mapped channels. The stored list is emptied and
            // every field cleared, so the user must map them again before OK passes
            // CheckChannelFields.
            if (selectedDbIndex != currSelectedDbIndex || selectedJobIndex != currSelectedJobIndex)
            {
                ldData.channelList.Clear();
                for (int i = 0; i < icChannels.Items.Count; i++)
                {
                    ucChannelField cf = icChannels.Items[i] as ucChannelField;
                    cf.Channel = null;
                }

                this.settingsChanged = true;
            }

            if (selectedDbIndex != -1 && selectedJobIndex != -1)
            {
                tbJob.Text = dbList[selectedDbIndex].jobList[selectedJobIndex].name;
            }
            else
            {
                // Reached only when no job was selected before either, because a -1 result is
                // replaced by the previous indices.
                tbJob.Text = "";
            }

            EnableDisableButtons();

            // Each field holds its own copy of the job indices, so every field is updated here.
            // The Channel reset repeats the clearing done above.
            foreach (ucChannelField iChannelField in icChannels.Items)
            {
                if (selectedDbIndex != currSelectedDbIndex || selectedJobIndex != currSelectedJobIndex)
                    iChannelField.Channel = null;
                iChannelField.SelectedDbIndex = selectedDbIndex;
                iChannelField.SelectedJobIndex = selectedJobIndex;
            }
        }

        #endregion Event Handlers


        /// <summary>
        /// Builds the fields only once; when the control already has items, only
        /// EnableDisableButtons runs.
        /// </summary>
        private void LoadChannelList()
        {
            if (icChannels.Items.Count == 0)
            {
                // i walks ldData.channelList, which holds only database-assigned channels. A field
                // with Calculate on takes no entry, so i is not advanced for it. Example: with
                // differential tension calculated, the stored list is depth, tension, incremental
                // tension, line speed, and incremental tension reads index 2.
                int i = 0;

                // Depth
                ucChannelField channelField_0 = new ucChannelField(this, mainData, dbList, selectedDbIndex, selectedJobIndex, dictionary);
                channelField_0.ChannelName = dictionary.Translate("Depth");
                channelField_0.UnitEnabled = true;
                channelField_0.EnableAlternativeOption = false;
                // A shorter or empty stored list leaves the remaining fields with no channel.
                if (ldData.channelList.Count > i)
                    channelField_0.Channel = ldData.channelList[i];
                i++;
                AddChannel(channelField_0);

                // Tension
                ucChannelField channelField_1 = new ucChannelField(this, mainData, dbList, selectedDbIndex, selectedJobIndex, dictionary);
                channelField_1.ChannelName = dictionary.Translate("Tension");
                channelField_1.UnitEnabled = true;
                channelField_1.EnableAlternativeOption = false;
                if (ldData.channelList.Count > i)
                    channelField_1.Channel = ldData.channelList[i];
                i++;
                AddChannel(channelField_1);

                // Differential Tension
                ucChannelField channelField_2 = new ucChannelField(this, mainData, dbList, selectedDbIndex, selectedJobIndex, dictionary);
                channelField_2.ChannelName = dictionary.Translate("DifferentialTension");
                channelField_2.UnitEnabled = true;
                channelField_2.EnableAlternativeOption = true;
                channelField_2.AlternativeOptionText = dictionary.Translate("Calculate");
                // When the saved setting says calculate, the Calculate option is ticked and no
                // stored channel is used up.
                if (!ldData.wirelineSettings.CalculateDiffTention)
                {
                    channelField_2.AlternativeOptionIsSelected = false;
                    if (ldData.channelList.Count > i)
                        channelField_2.Channel = ldData.channelList[i];
                    i++;
                }
                else
                    channelField_2.AlternativeOptionIsSelected = true;
                AddChannel(channelField_2);

                // Incremental Tension
                ucChannelField channelField_3 = new ucChannelField(this, mainData, dbList, selectedDbIndex, selectedJobIndex, dictionary);
                channelField_3.ChannelName = dictionary.Translate("IncrementalTension");
                channelField_3.UnitEnabled = true;
                channelField_3.EnableAlternativeOption = true;
                channelField_3.AlternativeOptionText = dictionary.Translate("Calculate");
                // Same rule as differential tension; the index here is one lower when differential
                // tension was calculated.
                if (!ldData.wirelineSettings.CalculateIncTention)
                {
                    channelField_3.AlternativeOptionIsSelected = false;
                    if (ldData.channelList.Count > i)
                        channelField_3.Channel = ldData.channelList[i];
                    i++;
                }
                else
                    channelField_3.AlternativeOptionIsSelected = true;

                AddChannel(channelField_3);

                // Line Speed
                ucChannelField channelField_4 = new ucChannelField(this, mainData, dbList, selectedDbIndex, selectedJobIndex, dictionary);
                channelField_4.ChannelName = dictionary.Translate("LineSpeed");
                channelField_4.UnitEnabled = true;
                channelField_4.EnableAlternativeOption = false;
                if (ldData.channelList.Count > i)
                    channelField_4.Channel = ldData.channelList[i];
                i++;
                AddChannel(channelField_4);
            }

            EnableDisableButtons();
        }

        /// <summary>
        /// Alternates row backgrounds by position: the first, third and fifth rows get LightGray,
        /// the others an ARGB 255,235,234,234 shade.
        /// </summary>
        private void AddChannel(ucChannelField channelField)
        {
            channelField.Margin = new Thickness(1, 1, 2, 1);
            if (icChannels.Items.Count % 2 == 0)
                channelField.DefaultBackground = Brushes.LightGray;
            else
                channelField.DefaultBackground = new SolidColorBrush(Color.FromArgb(255, 235, 234, 234    ));
            icChannels.Items.Add(channelField);
        }

        /// <summary>
        /// The null check covers calls made while the checkbox does not exist yet.
        /// </summary>
        private void EnableDisableButtons()
        {
            if (cbUseModifiedData != null)
            {
                // With no job selected, the checkbox is left as it is.
                if (selectedDbIndex != -1 && selectedJobIndex != -1)
                {
                    // A stopJob equal to default(DateTime) means the job has no stop time.
                    // Modified data is then not available, so the box is unchecked and disabled,
                    // and ShowWindow reports false for it.
                    if (dbList[selectedDbIndex].jobList[selectedJobIndex].stopJob != new DateTime())
                        cbUseModifiedData.IsEnabled = true;
                    else
                    {
                        cbUseModifiedData.IsChecked = false;
                        cbUseModifiedData.IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Two channels count as equal when unitConnection and channelName match; their other
        /// fields are ignored.
        /// </summary>
        private bool CompareChannels(ChannelViewType channel1, ChannelViewType channel2)
        {
            if (channel1.unitConnection != channel2.unitConnection)
                return false;

            if (channel1.channelName != channel2.channelName)
                return false;

            return true;
        }

        /// <summary>
        /// Checks every field rather than stopping at the first gap, so all missing mandatory
        /// channels turn red at once. Fields with Calculate ticked never need a channel. Returns
        /// true when nothing is missing.
        /// </summary>
        private bool CheckChannelFields()
        {
            bool somethingMissing = false;

            foreach (ucChannelField iChannelField in icChannels.Items)
            {
                bool red = false;

                if (!iChannelField.AlternativeOptionIsSelected)
                {
                    if (iChannelField.Channel == null)
                    {
                        red = true;
                        somethingMissing = true;
                    }
                }
                iChannelField.SetRedBackground(red);
            }

            return !somethingMissing;
        }

        /// <summary>
        /// Nothing is saved until every mandatory field has a channel; otherwise the window stays
        /// open with the gaps highlighted.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (CheckChannelFields())
            {
                List<ChannelViewType> channelList = new List<ChannelViewType>();
                // without a pressure field there is no pressure channel
                ldData.wirelineSettings.Pressure1NotAvailable = ldData.wirelineSettings.Pressure2NotAvailable = true;
                for (int i = 0; i < icChannels.Items.Count; i++)
                {
                    ucChannelField channelField = icChannels.Items[i] as ucChannelField;

                    // Calculated channels are left out of the list, which matches how
                    // LoadChannelList skips them when reading the list back.
                    if (channelField.EnableAlternativeOption && channelField.AlternativeOptionIsSelected)
                    {
                        // ignore this channel, it is not assigned by database
                    }
                    else
                        channelList.Add(channelField.Channel);

                    // Indices follow the order in which LoadChannelList added the fields: 2 is
                    // differential tension and 3 is incremental tension.
                    if (i == 2)
                        ldData.wirelineSettings.CalculateDiffTention = channelField.AlternativeOptionIsSelected;
                    else if (i == 3)
                        ldData.wirelineSettings.CalculateIncTention = channelField.AlternativeOptionIsSelected;
                    else if (i == 5)
                        ldData.wirelineSettings.Pressure1NotAvailable = channelField.AlternativeOptionIsSelected;
                    else if (i == 6)
                        ldData.wirelineSettings.Pressure2NotAvailable = channelField.AlternativeOptionIsSelected;
                }

                // Compares by position with the previous mapping. The first differing pair, or a
                // new entry beyond the end of the old list, marks the settings as changed.
                // Example: an old list of 4 and a new list of 5 sets the flag at i = 4.
                for (int i = 0; i < channelList.Count; i++)
                {
                    if (i < ldData.channelList.Count)
                    {
                        if (!CompareChannels(channelList[i], ldData.channelList[i]))
                        {
                            settingsChanged = true;
                            break;
                        }
                    }
                    else
                    {
                        settingsChanged = true;
                        break;
                    }
                }

                // The new list replaces the old list object rather than editing it.
                ldData.channelList = channelList;


                // done makes ShowWindow return true once Close ends the modal loop.
                done = true;
                this.Close();
            }
        }
    }
}
