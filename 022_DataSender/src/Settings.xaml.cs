/*
 * Edits the stream settings held in dsData.dataSenderSettings in a dialog. Window_Loaded fills the
 * combo boxes from the static tables in DataSenderSettings, selects the entries that match the
 * stored values, and pads the stored channel name and WITS code lists to one entry per channel,
 * adding one ucChannelNameField row per channel to each list view. OK writes every control back
 * into dss, and Cancel only closes. ShowWindow blocks until the dialog closes and returns dss in
 * both cases, so after Cancel it still holds the defaults that Loaded added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using dct;
using dmslib;

namespace DataSender
{
    /// <summary>
    /// Interakční logika Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// The settings object this window edits: Loaded reads it, btnOK_Click writes it and
        /// ShowWindow returns it.
        /// </summary>
        DataSenderSettings dss;
        LngDictionary dictionary;
        DSData dsData;
        public Settings(DSData dsData, LngDictionary dictionary)
        {
            dss = dsData.dataSenderSettings;
            this.dictionary = dictionary;
            this.dsData = dsData;
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The tab control's SelectedIndex is bound to cbMode, so this also picks the Text or
            // WITS tab.
            cbMode.SelectedIndex = dss.OutputStreamMode == 2 ? 1 : 0;
            // This raises Checked and so RefreshExample, which returns at once because the combo
            // boxes are still empty.
            cbSendDateAndTime.IsChecked = dss.SendDateAndTime;
            for(int i=0;i< DataSenderSettings.DateAndTimeFormats.Length; i++)
            {
                cbDateTimeFormat.Items.Add(DataSenderSettings.DateAndTimeFormats[i]);
                // If the stored format matches no table entry, the selection stays at -1 and the
                // preview stays blank.
                if(DataSenderSettings.DateAndTimeFormats[i]==dss.DateAndTimeFormat)
                    cbDateTimeFormat.SelectedIndex = i;
            }
            // The separator tables are two-column arrays: column 0 holds a label key for Translate
            // and column 1 the separator value. Length/2 is the row count, so 3 rows give a Length
            // of 6 and a count of 3.
            for (int i = 0; i < DataSenderSettings.DecimalSeparators.Length/2; i++)
            {
                cbDecimalSeparator.Items.Add(dictionary.Translate(DataSenderSettings.DecimalSeparators[i, 0]));
                if (dss.DecimalSeparator == DataSenderSettings.DecimalSeparators[i, 1])
                    cbDecimalSeparator.SelectedIndex = i;
            }
            // A missing data separator falls back to the first table row, so that combo box always
            // gets a selection. The decimal separator has no such fallback.
            if (dss.DataSeparator == null)
            {
                dss.DataSeparator = DataSenderSettings.DataSeparators[0, 1];
            }
            for (int i = 0; i < DataSenderSettings.DataSeparators.Length/2; i++)
            {
                cbDataSeparator.Items.Add(dictionary.Translate(DataSenderSettings.DataSeparators[i, 0]));
                if (dss.DataSeparator == DataSenderSettings.DataSeparators[i, 1])
                    cbDataSeparator.SelectedIndex = i;
            }
            cbBufferingData.IsChecked = dss.SendOnlyNewData;
            // Stored names are reused by index. Each channel past the end of the stored list gets
            // its user channel name, which is also appended to the list.
            for (int i = 0; i < dsData.channelList.Count; i++)
            {
                string channelName = "";
                if (dss.channelNames == null) dss.channelNames = new List<string>();
                if (i < dss.channelNames.Count) { 
                    channelName = dss.channelNames[i];
                }
                else
                {
                    channelName = dsData.channelList[i].channelNameUser;
                    dss.channelNames.Add(channelName);
                }
                // Only the shown copy is cut to the field's 10-character limit, so "Temperature1"
                // shows as "Temperatur". The entry in dss keeps its full length until OK rebuilds
                // the list.
                if(channelName.Length > 10) channelName = channelName.Remove(10);
                ucChannelNameField ch_name = new ucChannelNameField(dsData.channelList[i].unitNameUser + " / " + dsData.channelList[i].channelNameUser, channelName);
                lvChannelNames.Items.Add(ch_name);
            }
            for (int i = 0; i < dsData.channelList.Count; i++)
            {
                string witsCode = "";
                if (dss.witsCodes == null) dss.witsCodes = new List<string>();
                if (i < dss.witsCodes.Count)
                {
                    witsCode = dss.witsCodes[i];
                }
                else
                {
                    witsCode = "";
                    dss.witsCodes.Add(witsCode);
                }
                ucChannelNameField witsc = new ucChannelNameField(dsData.channelList[i].unitNameUser + " / " + dsData.channelList[i].channelNameUser, witsCode);
                lvWitsCodes.Items.Add(witsc);
            }
            
        }
        public DataSenderSettings ShowWindow()
        {
            ShowDialog();
            return dss;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The combo offers Text (item 0, mode 0) and WITS (item 1, mode 2).
            dss.OutputStreamMode = cbMode.SelectedIndex == 1 ? 2 : 0;
            // Text mode takes the checkbox value, and WITS mode always sends only new data. Any
            // other index leaves SendOnlyNewData unchanged.
            if (dss.OutputStreamMode == 0)
            {
                dss.SendOnlyNewData = cbBufferingData.IsChecked.Value;
            }
            else if(dss.OutputStreamMode == 2)
            {
                dss.SendOnlyNewData = true;
            }
            dss.SendDateAndTime = cbSendDateAndTime.IsChecked.Value;
            dss.DataSeparator = DataSenderSettings.DataSeparators[cbDataSeparator.SelectedIndex, 1];
            dss.DateAndTimeFormat = (string)cbDateTimeFormat.SelectedItem;
            dss.DataSeparator = DataSenderSettings.DataSeparators[cbDataSeparator.SelectedIndex, 1];
            if (cbDecimalSeparator.SelectedIndex != -1)
                dss.DecimalSeparator = DataSenderSettings.DecimalSeparators[cbDecimalSeparator.SelectedIndex, 1];
            // Both lists are rebuilt from the rows. Each ends with one entry per channel, and the
            // DisplayedName getter caps each entry at 10 characters.
            dss.channelNames = new List<string>();
            foreach (ucChannelNameField ch_name in lvChannelNames.Items)
            {
                dss.channelNames.Add(ch_name.DisplayedName);
            }
            dss.witsCodes = new List<string>();
            foreach (ucChannelNameField witsc in lvWitsCodes.Items)
            {
                dss.witsCodes.Add(witsc.DisplayedName);
            }
            Close();
        }

        private void cbSendDateAndTime_Checked(object sender, RoutedEventArgs e)
        {
            RefreshExample();
        }

        private void cbSendDateAndTime_Unchecked(object sender, RoutedEventArgs e)
        {
            RefreshExample();
        }

        private void cbDateTimeFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshExample();
        }

        private void cbDataSeparator_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshExample();
        }

        private void cbDecimalSeparator_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshExample();
        }
        private void RefreshExample()
        {
            if (cbMode.SelectedIndex == 0)
            {
                // The -1 check skips calls that arrive while Loaded is still filling the combo
                // boxes.
                if (tbExample == null || cbDateTimeFormat == null || cbDataSeparator == null || cbDecimalSeparator == null || cbSendDateAndTime == null)
                    return;
                if (cbDateTimeFormat.SelectedIndex == -1 || cbDataSeparator.SelectedIndex == -1 || cbDecimalSeparator.SelectedIndex == -1)
                    return;
                string example = "";
                string dataSep = DataSenderSettings.DataSeparators[cbDataSeparator.SelectedIndex, 1];
                // The stored format marks the date and time gap with [sep], which becomes the data
                // separator before formatting. For example, "yyyy-MM-dd[sep]HH:mm" with ";" gives
                // "yyyy-MM-dd;HH:mm".
                string timeFormat = ((string)cbDateTimeFormat.SelectedItem).Replace("[sep]", dataSep);
                string decSep = DataSenderSettings.DecimalSeparators[cbDecimalSeparator.SelectedIndex, 1];
                if (cbSendDateAndTime.IsChecked.GetValueOrDefault())
                    example = DateTime.Now.ToString(timeFormat, CultureInfo.InvariantCulture) + "[sep2]";
                // With decimal separator "," and data separator ";" this becomes
                // "1,123;2,23456;3,1234...". When the date is sent, the formatted time and ";"
                // come first.
                example += "1[sep1]123[sep2]2[sep1]23456[sep2]3[sep1]1234...";
                example = example.Replace("[sep1]", decSep);
                example = example.Replace("[sep2]", dataSep);
                tbExample.Text = example;
            }
        }
    }
}
