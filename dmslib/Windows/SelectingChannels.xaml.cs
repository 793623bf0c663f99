/*
 * Chooses the channels of one job. The job comes from ReadDatabases (asked for at once when none
 * is chosen yet); its units and channels are read from the server the first time. The channels
 * already in ldData.channelList start checked. On OK, ldData.channelList becomes the checked
 * channels: those that were there keep their order, new ones follow in unit order, and orderIndex
 * numbers them; the chosen channels are also marked isSelected in the database list. Without
 * multipleChannels only one channel stays checked. A non-empty unitFilter shows only channels
 * whose unit, or the unit's physical size, equals it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using dct;

namespace dmslib
{
    public partial class SelectingChannels : Window
    {
        /// <summary>
        /// ChooseJob hands this list to ReadDatabases, which can append servers to the same list
        /// object, so the caller sees those additions without any return value.
        /// </summary>
        private List<DatabaseType> dbList;
        private bool multipleChannels;
        /// <summary>
        /// The caller's value, reported back unchanged when the dialog is cancelled.
        /// </summary>
        private bool useModifiedData;
        private LDData ldData;
        private MainData mainData;
        /// <summary>
        /// Indices into dbList and its job list; -1 or an out-of-range value means no job, as
        /// JobChosen checks.
        /// </summary>
        private int selectedDbIndex;
        private int selectedJobIndex;
        /// <summary>
        /// Servers offered to ReadDatabases besides those already in dbList.
        /// </summary>
        private List<ServerIpAndPortType> serverList;
        private string unitFilter;
        private LngDictionary dictionary;
        /// <summary>
        /// Passed through with unitFilter to ChannelCheckList.PassesUnitFilter; this class only
        /// stores it.
        /// </summary>
        private UnitConverter unitConverter;
        /// <summary>
        /// Set only by btnOK_Click; ShowWindow uses it to tell OK from any other way of closing.
        /// </summary>
        private bool done = false;

        public SelectingChannels(List<DatabaseType> dbList, bool multipleChannels, bool useModifiedData, bool autoRefresh, bool copyToClipboard,
            LDData ldData, MainData mainData, int selectedDbIndex, int selectedJobIndex, string primaryServer,
            List<ServerIpAndPortType> serverList, string unitFilter, LngDictionary dictionary, UnitConverter unitConverter)
        {
            this.dbList = dbList ?? new List<DatabaseType>();
            this.multipleChannels = multipleChannels;
            this.useModifiedData = useModifiedData;
            this.ldData = ldData;
            this.mainData = mainData;
            this.selectedDbIndex = selectedDbIndex;
            this.selectedJobIndex = selectedJobIndex;
            this.serverList = serverList ?? new List<ServerIpAndPortType>();
            // With no server list, one entry is built from primaryServer and
            // mainData.SQLServerName, so ReadDatabases still has a server to read.
            if (this.serverList.Count == 0 && !string.IsNullOrEmpty(primaryServer))
                this.serverList.Add(new ServerIpAndPortType(primaryServer, mainData.SQLServerName));
            this.unitFilter = unitFilter ?? "";
            this.dictionary = dictionary;
            this.unitConverter = unitConverter;
            // Replaces null on the caller's ldData object, so that LoadJob's Exists and the loop
            // in btnOK_Click need no null checks.
            if (ldData.channelList == null) ldData.channelList = new List<ChannelViewType>();
            InitializeComponent();

            Title = dictionary.Translate("SelectChannels");
            cbUseModifiedData.Content = dictionary.Translate("UseModifiedData");
            cbAutoRefresh.Content = dictionary.Translate("AutoRefresh");
            cbCopyToClipboard.Content = dictionary.Translate("CopyToClipboard");
            btnCancel.Content = dictionary.Translate("Cancel");
            // The check boxes start from the caller's values, and ShowWindow reads them back after
            // closing.
            cbUseModifiedData.IsChecked = useModifiedData;
            cbAutoRefresh.IsChecked = autoRefresh;
            cbCopyToClipboard.IsChecked = copyToClipboard;
        }

        public void ShowWindow(Window owner, out int selectedDbIndex, out int selectedJobIndex, out bool useModifiedData, out bool autoRefresh, out bool copyToClipboard)
        {
            // ChooseJob can change the indices while the dialog is open even if the user then
            // cancels, so the values on entry are kept to report on Cancel.
            int dbIndexBefore = this.selectedDbIndex;
            int jobIndexBefore = this.selectedJobIndex;
            if (owner != null && owner.IsVisible) Owner = owner;
            ShowDialog();

            if (done)
            {
                selectedDbIndex = this.selectedDbIndex;
                selectedJobIndex = this.selectedJobIndex;
                useModifiedData = cbUseModifiedData.IsChecked == true;
            }
            else
            {
                selectedDbIndex = dbIndexBefore;
                selectedJobIndex = jobIndexBefore;
                useModifiedData = this.useModifiedData;
            }
            // Auto-refresh and clipboard come from their check boxes whether or not OK was
            // pressed.
            autoRefresh = cbAutoRefresh.IsChecked == true;
            copyToClipboard = cbCopyToClipboard.IsChecked == true;
        }

        private bool JobChosen
        {
            get
            {
                // Both indices are checked against dbList and the chosen database's job list; e.g.
                // selectedDbIndex 2 with a two-entry dbList counts as no job.
                return selectedDbIndex >= 0 && selectedDbIndex < dbList.Count
                    && selectedJobIndex >= 0 && selectedJobIndex < dbList[selectedDbIndex].jobList.Count;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With no job yet, the chooser opens before this window is filled; if there is still
            // none, the window closes at once and ShowWindow reports the indices it had on entry.
            if (!JobChosen) ChooseJob();
            if (!JobChosen)
            {
                Close();
                return;
            }
            LoadJob();
        }

        private void tbJob_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Cancelling the chooser keeps the previous job, and LoadJob reloads it, so any checks
            // made since are reset from ldData.channelList.
            ChooseJob();
            if (JobChosen) LoadJob();
        }

        private void ChooseJob()
        {
            int dbIndex, jobIndex;
            ReadDatabases window = new ReadDatabases(dbList, serverList, mainData, dictionary);
            dbList = window.ShowWindow(this, out dbIndex, out jobIndex);
            // ReadDatabases reports -1 for both when nothing was chosen; the previous job then
            // stays.
            if (dbIndex != -1 && jobIndex != -1)
            {
                selectedDbIndex = dbIndex;
                selectedJobIndex = jobIndex;
            }
        }

        /// <summary>
        /// Reads the job's units and channels where they are still missing, checks the channels
        /// that are in ldData.channelList and shows the units.
        /// </summary>
        private void LoadJob()
        {
            DatabaseType database = dbList[selectedDbIndex];
            JobType job = database.jobList[selectedJobIndex];
            tbJob.Text = job.name;

            // Modified data is offered only for a finished job (stopJob set); for a running job
            // the box is disabled and unchecked.
            if (job.stopJob != default(DateTime)) cbUseModifiedData.IsEnabled = true;
            else
            {
                cbUseModifiedData.IsEnabled = false;
                cbUseModifiedData.IsChecked = false;
            }

            DB db = new DB(DB.GetConnectionString(database.ip, mainData), mainData);
            // Lists already read are reused; only empty unit and channel lists are read from the
            // server.
            if (job.unitList.Count == 0) job.unitList = db.ReadUnitList(job.identifier, dictionary);
            foreach (UnitType unit in job.unitList)
            {
                if (unit.channelList.Count == 0) unit.channelList = db.ReadChannelList(job.identifier, unit.connection, dictionary);
            }

            foreach (UnitType unit in job.unitList)
            {
                // Every channel's mark is overwritten: it is true only when ldData.channelList
                // holds the same unit connection and channel name, so marks left from earlier use
                // are dropped.
                foreach (ChannelType channel in unit.channelList)
                    channel.isSelected = ldData.channelList.Exists(x => x.unitConnection == unit.connection && x.channelName == channel.name);
            }

            // Setting null first makes the list box rebind even when job.unitList is the same list
            // object as before; it also clears the selection, so setting index 0 below raises
            // SelectionChanged and fills lbChannels.
            lbUnits.ItemsSource = null;
            lbUnits.ItemsSource = job.unitList;
            lbChannels.Items.Clear();
            if (job.unitList.Count > 0) lbUnits.SelectedIndex = 0;
        }

        private bool PassesFilter(ChannelType channel)
        {
            // Unlike in ReadChannels, the unit filter always applies here.
            return ChannelCheckList.PassesUnitFilter(channel, unitFilter, unitConverter);
        }

        private void lbUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The channel check boxes are rebuilt for the selected unit of the current job, with
            // multipleChannels applied.
            ChannelCheckList.Fill(lbChannels, lbUnits.SelectedItem as UnitType, PassesFilter, false,
                dbList[selectedDbIndex].jobList[selectedJobIndex], multipleChannels);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Without a job, OK does nothing and the window stays open.
            if (!JobChosen) return;
            DatabaseType database = dbList[selectedDbIndex];
            JobType job = database.jobList[selectedJobIndex];

            List<ChannelViewType> chosen = new List<ChannelViewType>();
            // Channels are collected from their isSelected marks, in unit order and then channel
            // order.
            foreach (UnitType unit in job.unitList)
                foreach (ChannelType channel in unit.channelList)
                    if (channel.isSelected) chosen.Add(DB.ToChannelView(database, job, unit, channel));

            List<ChannelViewType> channelList = new List<ChannelViewType>();
            // Example: old list [U2:B, U1:A] with U1:A, U1:C and U2:B checked gives chosen [U1:A,
            // U1:C, U2:B]; B and then A move over, C follows, giving [U2:B, U1:A, U1:C] with
            // orderIndex 0, 1, 2. An old entry that is no longer checked is dropped.
            foreach (ChannelViewType old in ldData.channelList)
            {
                // Matching uses only unit connection and channel name, not server or job, and the
                // fresh view from DB.ToChannelView replaces the old object.
                int i = chosen.FindIndex(x => x.unitConnection == old.unitConnection && x.channelName == old.channelName);
                if (i == -1) continue;
                channelList.Add(chosen[i]);
                chosen.RemoveAt(i);
            }
            channelList.AddRange(chosen);
            for (int i = 0; i < channelList.Count; i++) channelList[i].orderIndex = i;

            // ldData changes only here; Cancel leaves the caller's channel list as it was.
            ldData.channelList = channelList;
            done = true;
            Close();
        }
    }
}
