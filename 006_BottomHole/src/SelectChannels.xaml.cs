/*
 * Channel dialog of the bottom-hole view: the job (from the servers' job lists), the discharge total
 * (channel 0) and the surface concentration (channel 1), whether modified data are read (finished
 * jobs only) and whether the bottom-hole channels are written into the job (running jobs, when
 * allowed). OK fills ldData.channelList.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using dct;
using dmslib;

namespace BottomHole
{
    public partial class SelectChannels : Window
    {
        /// <summary>
        /// Shared with the caller; tbJob_MouseDown replaces its contents in place, so the caller
        /// sees the newly read list.
        /// </summary>
        List<DatabaseType> dbList;
        LDData ldData;
        MainData mainData;
        List<string> serverIpList;
        string primaryServer;
        string secondaryServer;
        /// <summary>
        /// -1 in either index means no job; see JobSelected.
        /// </summary>
        int selectedDbIndex;
        int selectedJobIndex;
        bool allowCreatingData;
        LngDictionary dictionary;
        List<ServerIpAndPortType> serverList = new List<ServerIpAndPortType>();
        /// <summary>
        /// Index 0 is the discharge total and index 1 the concentration, in the same order as
        /// ldData.channelList.
        /// </summary>
        List<ucChannelField> fields = new List<ucChannelField>();
        bool done = false;

        /// <summary>
        /// Only stores its arguments; the channel fields and the server list are built in
        /// Window_Loaded.
        /// </summary>
        public SelectChannels(List<DatabaseType> dbList, LDData ldData, MainData mainData, List<string> serverIpList, string primaryServer, string secondaryServer,
            int selectedDbIndex, int selectedJobIndex, bool useModifiedData, bool allowCreatingData, bool createNewChannels, LngDictionary dictionary)
        {
            InitializeComponent();
            this.dbList = dbList;
            this.ldData = ldData;
            this.mainData = mainData;
            this.serverIpList = serverIpList;
            this.primaryServer = primaryServer;
            this.secondaryServer = secondaryServer;
            this.selectedDbIndex = selectedDbIndex;
            this.selectedJobIndex = selectedJobIndex;
            this.allowCreatingData = allowCreatingData;
            this.dictionary = dictionary;
            cbUseModifiedData.IsChecked = useModifiedData;
            cbCreateNewChannels.IsChecked = createNewChannels;
            Title = dictionary.Translate("Channels");
            tbJobText.Text = dictionary.Translate("Job");
        }

        /// <summary>
        /// Returns the indices and check-box states even after cancel; the bool tells the caller
        /// whether to use them. RefreshJob may have forced the boxes to false.
        /// </summary>
        public bool ShowWindow(out int selectedDbIndex, out int selectedJobIndex, out bool useModifiedData, out bool createNewChannels)
        {
            ShowDialog();
            selectedDbIndex = this.selectedDbIndex;
            selectedJobIndex = this.selectedJobIndex;
            useModifiedData = cbUseModifiedData.IsChecked == true;
            createNewChannels = cbCreateNewChannels.IsChecked == true;
            return done;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Servers are resolved once at load and passed to the job picker.
            serverList = DB.GetServerList(System.Environment.MachineName, primaryServer, secondaryServer, serverIpList, mainData.SQLServerName);
            string[] names = { "DischargeTotal", "Concentration" };
            for (int i = 0; i < names.Length; i++)
            {
                ucChannelField field = new ucChannelField(this, mainData, dbList, selectedDbIndex, selectedJobIndex, dictionary);
                field.ChannelName = dictionary.Translate(names[i]);
                field.UnitEnabled = true;
                field.EnableAlternativeOption = false;
                field.DefaultBackground = i % 2 == 0 ? Brushes.LightGray : new SolidColorBrush(Color.FromArgb(255, 235, 234, 234));
                // Prefills a field when an earlier selection has a channel at that index.
                if (ldData.channelList != null && ldData.channelList.Count > i) field.Channel = ldData.channelList[i];
                fields.Add(field);
                icChannels.Items.Add(field);
            }
            // Sets the job name and the two check boxes from the job given at start.
            RefreshJob();
        }

        private bool JobSelected
        {
            get { return selectedDbIndex != -1 && selectedJobIndex != -1; }
        }

        private void RefreshJob()
        {
            tbJob.Text = JobSelected ? dbList[selectedDbIndex].jobList[selectedJobIndex].name : "";
            // A job with no stop time counts as running.
            bool running = JobSelected && dbList[selectedDbIndex].jobList[selectedJobIndex].stopJob == default(System.DateTime);
            // Modified data exist only for a selected, finished job. The box is unchecked whenever
            // it is disabled, so ShowWindow then reports false.
            cbUseModifiedData.IsEnabled = JobSelected && !running;
            if (!cbUseModifiedData.IsEnabled) cbUseModifiedData.IsChecked = false;
            // Bottom-hole channels can be written only into a running job, and only when creating
            // data is allowed.
            cbCreateNewChannels.IsEnabled = allowCreatingData && running;
            if (!cbCreateNewChannels.IsEnabled) cbCreateNewChannels.IsChecked = false;
        }

        /// <summary>
        /// Picks another job; the caller's database list keeps the result, and the channels of the
        /// earlier job are dropped.
        /// </summary>
        private void tbJob_MouseDown(object sender, MouseButtonEventArgs e)
        {
            int dbIndex, jobIndex;
            ReadDatabases readDb = new ReadDatabases(dbList, serverList, mainData, dictionary);
            List<DatabaseType> result = readDb.ShowWindow(this, out dbIndex, out jobIndex);
            // The picker's list, when new, is copied into the shared list rather than replacing
            // the reference.
            if (result != null && result != dbList)
            {
                dbList.Clear();
                dbList.AddRange(result);
            }
            // When no job is picked, the current job and channels stay.
            if (dbIndex == -1 || jobIndex == -1) return;
            // Channels belong to one job, so a different job clears every field; picking the same
            // job keeps them.
            if (dbIndex != selectedDbIndex || jobIndex != selectedJobIndex)
            {
                selectedDbIndex = dbIndex;
                selectedJobIndex = jobIndex;
                foreach (ucChannelField field in fields)
                {
                    field.Channel = null;
                    field.SelectedDbIndex = selectedDbIndex;
                    field.SelectedJobIndex = selectedJobIndex;
                }
            }
            RefreshJob();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Every field is checked before returning, so all missing channels turn red, not only
            // the first.
            bool missing = !JobSelected;
            foreach (ucChannelField field in fields)
            {
                field.SetRedBackground(field.Channel == null);
                if (field.Channel == null) missing = true;
            }
            if (missing) return;

            // Filled in field order, so ldData.channelList keeps the discharge total first and the
            // concentration second.
            List<ChannelViewType> channelList = new List<ChannelViewType>();
            foreach (ucChannelField field in fields) channelList.Add(field.Channel);
            ldData.channelList = channelList;
            done = true;
            Close();
        }
    }
}
