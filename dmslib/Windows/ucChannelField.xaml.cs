/*
 * One row of a channel-selection dialog (019 Wireline, 006 BottomHole): the row's name, a combo box
 * listing the channels of the chosen job (read from the job's database when it opens), the channel's
 * unit and an optional alternative (e.g. "Calculate") that stands for the channel.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using dct;

namespace dmslib
{
    public partial class ucChannelField : UserControl
    {
        Window owner;
        MainData mainData;
        List<DatabaseType> dbList;
        LngDictionary dictionary;
        /// <summary>
        /// The chosen channel; it stays set while the alternative is checked, so unchecking the
        /// alternative brings it back.
        /// </summary>
        ChannelViewType channel;
        /// <summary>
        /// The brush set through DefaultBackground; SetRedBackground(false) returns to it.
        /// </summary>
        Brush background;
        /// <summary>
        /// Key "ip;identifier" of the job whose channels fill the combo box; null makes the next
        /// drop-down read them again.
        /// </summary>
        string loadedJob = null;
        /// <summary>
        /// True while code changes the combo box, so cbChannel_SelectionChanged ignores those
        /// changes and does not overwrite channel.
        /// </summary>
        bool refreshing = false;

        public ucChannelField(Window owner, MainData mainData, List<DatabaseType> dbList, int selectedDbIndex, int selectedJobIndex, LngDictionary dictionary)
        {
            InitializeComponent();
            this.owner = owner;
            this.mainData = mainData;
            this.dbList = dbList;
            this.dictionary = dictionary;
            // Only stored here; the job is read on the first drop-down, not now.
            SelectedDbIndex = selectedDbIndex;
            SelectedJobIndex = selectedJobIndex;
        }

        public string ChannelName
        {
            get { return lblChannel.Content as string; }
            set { lblChannel.Content = value; }
        }

        public bool UnitEnabled
        {
            get { return lblChannelUnit.Visibility == Visibility.Visible; }
            // Hidden rather than Collapsed, so the row keeps its layout when the unit is switched
            // off.
            set { lblChannelUnit.Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        public bool EnableAlternativeOption
        {
            get { return cbAlternativeOption.IsEnabled; }
            set
            {
                // Switching the option off also unchecks it, so a hidden option never stands for
                // the channel.
                if (!value) cbAlternativeOption.IsChecked = false;
                cbAlternativeOption.Visibility = value ? Visibility.Visible : Visibility.Hidden;
                cbAlternativeOption.IsEnabled = value;
            }
        }

        public string AlternativeOptionText
        {
            get { return cbAlternativeOption.Content as string; }
            set { cbAlternativeOption.Content = value; }
        }

        public bool AlternativeOptionIsSelected
        {
            get { return cbAlternativeOption.IsChecked == true; }
            set { cbAlternativeOption.IsChecked = value; }
        }

        public ChannelViewType Channel
        {
            get { return channel; }
            // RefreshField adds an item for a channel that is not listed yet, so the combo box
            // shows it before any drop-down.
            set { channel = value; RefreshField(); }
        }

        public int SelectedDbIndex { get; set; }
        public int SelectedJobIndex { get; set; }

        public Brush DefaultBackground
        {
            get { return background; }
            set { background = value; Background = value; }
        }

        public void SetRedBackground(bool set)
        {
            Background = set ? Brushes.Red : background;
        }

        /// <summary>
        /// Reads the units and channels of the chosen job into the job's unit list (so that the
        /// caller finds the channels' origin there) and offers them in the combo box.
        /// </summary>
        private void cbChannel_DropDownOpened(object sender, System.EventArgs e)
        {
            // Out-of-range indices leave the combo box as it is.
            if (dbList == null || SelectedDbIndex < 0 || SelectedDbIndex >= dbList.Count) return;
            DatabaseType database = dbList[SelectedDbIndex];
            if (SelectedJobIndex < 0 || SelectedJobIndex >= database.jobList.Count) return;
            JobType job = database.jobList[SelectedJobIndex];
            // For the same job as last read, the items stay, including any channel added by
            // RefreshField.
            if (loadedJob == database.ip + ";" + job.identifier) return;

            DB db = new DB(DB.GetConnectionString(database.ip, mainData), mainData);
            // Unlike the dialogs, this reads the lists anew each time the job changes, replacing
            // job.unitList and each unit's channelList in the shared database list; null results
            // become empty lists.
            job.unitList = db.ReadUnitList(job.identifier, dictionary) ?? new List<UnitType>();
            refreshing = true;
            // Clearing also drops the item RefreshField added for the current channel; the
            // matching fresh item is selected again below by unit connection and channel name.
            cbChannel.Items.Clear();
            foreach (UnitType unit in job.unitList)
            {
                unit.channelList = db.ReadChannelList(job.identifier, unit.connection, dictionary) ?? new List<ChannelType>();
                foreach (ChannelType ch in unit.channelList)
                {
                    ChannelViewType view = DB.ToChannelView(database, job, unit, ch);
                    ComboBoxItem item = new ComboBoxItem() { Content = Describe(view), Tag = view };
                    cbChannel.Items.Add(item);
                    if (channel != null && channel.unitConnection == view.unitConnection && channel.channelName == view.channelName)
                        cbChannel.SelectedItem = item;
                }
            }
            refreshing = false;
            loadedJob = database.ip + ";" + job.identifier;
        }

        private void cbChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (refreshing) return;
            ComboBoxItem item = cbChannel.SelectedItem as ComboBoxItem;
            // No item, e.g. after the items were cleared, means no channel.
            channel = item == null ? null : item.Tag as ChannelViewType;
            RefreshField();
        }

        private void cbAlternativeOption_Changed(object sender, RoutedEventArgs e)
        {
            RefreshField();
        }

        private static string Describe(ChannelViewType view)
        {
            // Example: with unitNameUser empty and unitName "U1", the result is "U1: " followed by
            // the view's own text.
            return (string.IsNullOrEmpty(view.unitNameUser) ? view.unitName : view.unitNameUser) + ": " + view.ToString();
        }

        /// <summary>
        /// The alternative, when chosen, stands for the channel and the row shows "-".
        /// </summary>
        private void RefreshField()
        {
            // Kept set for the whole method because changing SelectedItem raises SelectionChanged,
            // which would otherwise overwrite channel.
            refreshing = true;
            cbChannel.IsEnabled = !AlternativeOptionIsSelected;
            if (AlternativeOptionIsSelected || channel == null)
            {
                cbChannel.SelectedItem = null;
                cbChannel.Text = "";
                // With the alternative checked the unit shows "-"; with no channel it shows
                // nothing.
                lblChannelUnit.Content = AlternativeOptionIsSelected ? "-" : "";
                // Without a channel, the list is emptied and loadedJob reset, so the next
                // drop-down reads the job again.
                if (channel == null) { cbChannel.Items.Clear(); loadedJob = null; }
            }
            else
            {
                ComboBoxItem selected = null;
                // When several items match unit connection and channel name, the last one is
                // selected.
                foreach (ComboBoxItem item in cbChannel.Items)
                {
                    ChannelViewType view = item.Tag as ChannelViewType;
                    if (view.unitConnection == channel.unitConnection && view.channelName == channel.channelName) selected = item;
                }
                if (selected == null)
                {
                    selected = new ComboBoxItem() { Content = Describe(channel), Tag = channel };
                    cbChannel.Items.Add(selected);
                }
                cbChannel.SelectedItem = selected;
                // The user's unit name is shown when set, otherwise the default unit name.
                lblChannelUnit.Content = string.IsNullOrEmpty(channel.channelUnitNameUser) ? channel.channelUnitName : channel.channelUnitNameUser;
            }
            refreshing = false;
        }
    }
}
