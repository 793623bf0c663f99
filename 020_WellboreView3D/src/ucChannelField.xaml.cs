/*
 * A row control that lets the user pick one measurement channel from a database job and shows that
 * channel's unit name, channel name and channel unit in three labels. The constructor keeps a
 * trimmed private copy of the database list, which SelectChannel hands to the ReadChannels dialog
 * and then replaces with the list the dialog returns. A picked channel is kept only if it passes a
 * unit-name check and a unit-converter check. Two check boxes act as alternatives to a channel:
 * while either is checked, the labels show "-". Every change to the channel or to the boxes ends
 * in RefreshField, which is the only method that writes those labels.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using dct;
using dmslib;

namespace WellboreView3D
{
    /// <summary>
    /// Interaktionslogik für ucChannelField.xaml
    /// </summary>
    public partial class ucChannelField : UserControl
    {
        /// <summary>
        /// Explicit makes the two alternative check boxes mutually exclusive, while Parallel lets
        /// both be checked at once.
        /// </summary>
        public enum AlternativeModes { Explicit, Parallel }
        public List<ChannelViewType> channelsTemp = new List<ChannelViewType>();
        Window owner = null;
        ChannelViewType channel = null;
        MainData mainData = null;
        LngDictionary dictionary = null;
        List<DatabaseType> dbList = null;
        Brush background = null;
        string unitFilter = "";
        UnitConverter unitConverter = null;
        AlternativeModes alternativeMode = AlternativeModes.Explicit;

        public ucChannelField(Window owner, MainData mainData,List<DatabaseType> dbList, int selectedDbIndex, int selectedJobIndex, LngDictionary dictionary, UnitConverter unitConverter)
        {
            // Defaults to true before any caller can change it, and is passed on to the pick
            // dialog.
            UnitDisabled = true;
            InitializeComponent();
            this.owner = owner;
            this.mainData = mainData;
            // Works on a copy, so the list the dialog fills and returns never touches the caller's
            // objects.
            this.dbList = CopyDbList(dbList);
            this.SelectedDbIndex = selectedDbIndex;
            this.SelectedJobIndex = selectedJobIndex;

            this.dictionary = dictionary;
            this.unitConverter = unitConverter;

            // Items 0 to 10 sit at indexes 0 to 10, so Filter's SelectedIndex is also the chosen
            // value, and it is -1 while nothing is chosen.
            for(int i=0;i<=10;i++)cbFilter.Items.Add(i);
        }
        public AlternativeModes AlternativeMode
        {
            get { return alternativeMode; }
            set { alternativeMode = value; }
        }
        public string ChannelName
        {
            get { return lblChannel.Content.ToString(); }
            set { lblChannel.Content = value; }
        }
        public string AlternativeOptionText
        {
            get { return tbAlternativeOption.Text.ToString(); }
            set { tbAlternativeOption.Text = value; }
        }
        /// <summary>
        /// Disabling a box also unchecks it, which fires the Unchecked handler and refreshes the
        /// labels. Hidden keeps the box's column width, so the row layout does not shift.
        /// </summary>
        public bool EnableAlternativeOption
        {
            get { return cbAlternativeOption.IsEnabled; }
            set 
            {
                if (value)
                {
                    cbAlternativeOption.Visibility = Visibility.Visible;
                }
                else
                {
                    cbAlternativeOption.IsChecked = false;
                    cbAlternativeOption.Visibility = Visibility.Hidden;
                }
                cbAlternativeOption.IsEnabled = value; 
            }
        }
        public bool AlternativeOptionIsSelected
        {
            get { return (bool)cbAlternativeOption.IsChecked; }
            set { cbAlternativeOption.IsChecked = value; }
        }
        public string AlternativeOptionText2
        {
            get { return tbAlternativeOption2.Text.ToString(); }
            set { tbAlternativeOption2.Text = value; }
        }
        public bool EnableAlternativeOption2
        {
            get { return cbAlternativeOption2.IsEnabled; }
            set
            {
                if (value)
                {
                    cbAlternativeOption2.Visibility = Visibility.Visible;
                }
                else
                {
                    cbAlternativeOption2.IsChecked = false;
                    cbAlternativeOption2.Visibility = Visibility.Hidden;
                }
                cbAlternativeOption2.IsEnabled = value;
            }
        }
        public bool AlternativeOptionIsSelected2
        {
            get { return (bool)cbAlternativeOption2.IsChecked; }
            set { cbAlternativeOption2.IsChecked = value; }
        }
        public bool UnitDisabled { get; set; }
        public bool EnableFilter
        {
            get { return cbFilter.Visibility == Visibility.Visible; }
            set
            {
                if (value) cbFilter.Visibility = Visibility.Visible;
                else       cbFilter.Visibility = Visibility.Hidden;
            }
        }
        public int Filter
        {
            set { cbFilter.SelectedIndex = value; }
            get { return cbFilter.SelectedIndex; }
        }
        /// <summary>
        /// Setting the channel redraws the labels at once, but it skips the BHP/BHC and unit checks
        /// that SelectChannel applies.
        /// </summary>
        public ChannelViewType Channel
        {
            get { return channel; }
            set { channel = value; RefreshField(); }
        }
        /// <summary>
        /// Copies each database's ip and port and each job's identifier and start/stop, but gives
        /// every job a new empty unit list, so no earlier unit or channel selection carries into
        /// the dialog.
        /// </summary>
        List<DatabaseType> CopyDbList(List<DatabaseType> dbList)
        {
            List<DatabaseType> localDbList = new List<DatabaseType>();
            foreach (DatabaseType db in dbList)
            {
                localDbList.Add(new DatabaseType() {ip = db.ip,port = db.port, jobList = new List<JobType>() });
                foreach (JobType job in db.jobList)
                {
                    localDbList.Last().jobList.Add(new JobType() { identifier = job.identifier, unitList = new List<UnitType>(), startJob = job.startJob, stopJob = job.stopJob });
                }
            }
            return localDbList;
        }
        public string UnitFilter
        {
            get { return unitFilter; }
            set { unitFilter = value; }
        }
        public int SelectedDbIndex { get; set; }
        public int SelectedJobIndex { get; set; }
        /// <summary>
        /// Remembers the brush that SetRedBackground(false) restores, as well as applying it.
        /// </summary>
        public Brush DefaultBackground
        {
            get { return background; }
            set { background = value; Background = background; }
        }
        public void SetRedBackground(bool set)
        {
            if (set) Background = Brushes.Red;
            else Background = background;
        }

        /// <summary>
        /// In Explicit mode, unchecking the other box fires its Unchecked handler, so RefreshField
        /// runs twice; both calls give the same result.
        /// </summary>
        private void cbAlternativeOption_Checked(object sender, RoutedEventArgs e)
        {
            if (alternativeMode == AlternativeModes.Explicit) cbAlternativeOption2.IsChecked = false;
            RefreshField();
        }

        private void cbAlternativeOption2_Checked(object sender, RoutedEventArgs e)
        {
            if (alternativeMode == AlternativeModes.Explicit) cbAlternativeOption.IsChecked = false;
            RefreshField();
        }

        private void cbAlternativeOption_Unchecked(object sender, RoutedEventArgs e)
        {
            RefreshField();
        }

        private void cbAlternativeOption2_Unchecked(object sender, RoutedEventArgs e)
        {
            RefreshField();
        }

        /// <summary>
        /// An alternative option overrides the channel and shows "-". With no option checked, the
        /// channel's user-facing names are shown only when a list, a database index, a job index
        /// and a channel are all present; otherwise the labels are blank.
        /// </summary>
        void RefreshField()
        {
            if (AlternativeOptionIsSelected || AlternativeOptionIsSelected2)
            {
                lblChannelName.Content = "-";
                lblUnitName.Content = "-";
                lblChannelUnit.Content = "-";
            }
            else
            {
                // Both indexes use -1 to mean "nothing selected".
                if ((dbList != null) && (SelectedDbIndex != -1) && (SelectedJobIndex != -1) && (channel != null))
                {
                    lblUnitName.Content = channel.unitNameUser;
                    lblChannelName.Content = channel.channelNameUser;
                    lblChannelUnit.Content = channel.channelUnitNameUser;
                }
                else
                {
                    lblChannelName.Content = "";
                    lblUnitName.Content = "";
                    lblChannelUnit.Content = "";
                }
            }
        }

        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            SelectChannel();
        }
        
        /// <summary>
        /// Opens the channel dialog on the current copy. The list it returns becomes the new copy,
        /// so the next call starts from this selection.
        /// </summary>
        public void SelectChannel()
        {
            ReadChannels rc = new ReadChannels(dbList, SelectedDbIndex, SelectedJobIndex, mainData, dictionary);
            dbList = rc.ShowWindow(owner, false, true, UnitDisabled, unitFilter);
            // Only the first converted channel is used, even if the dialog returns several.
            List<ChannelViewType> list = DB.ConvertToChannelList(dbList);
            if (list.Count > 0)
            {
                if ((list[0].unitName == "BHP") || (list[0].unitName == "BHC"))
                {
                    MessageBox.Show(dictionary.Translate("ChannelsFromBHPOrBHCAreNotAllowed!"), dictionary.Translate("Error!"));
                    channel = null;
                    // Clears the channel and reopens the dialog. This repeats until the user picks
                    // a channel from another unit, or nothing.
                    SelectChannel();
                }
                else
                {
                    UnitConverter.unitType unitType;
                    // A channel whose unit the converter does not know is rejected, because the
                    // display needs its unit parameters.
                    if (!unitConverter.TryGetUnitParameters(list[0].channelUnitName, out unitType))
                    {
                        MessageBox.Show(dictionary.Translate("UnknownChannelUnit") + ": " + list[0].channelUnitName + "'!", dictionary.Translate("Error!"));
                        channel = null;
                    }
                    else channel = list[0];
                }
            }
            else channel = null;
            RefreshField();
        }
    }
}
