/*
 * Chooses channels of one given job (database and job index from ReadDatabases). The job's units and
 * channels are read from its server the first time. ShowWindow returns the database list with the
 * chosen channels marked isSelected (DB.ConvertToChannelList reads them); on Cancel the marks are
 * as they were. Without multipleChannels only one channel stays checked; keepSelection starts from
 * the channels already marked, otherwise from none. With unitDisabled, the channels whose unit, or
 * the unit's physical size, is not unitFilter are shown but cannot be checked.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using dct;

namespace dmslib
{
    public partial class ReadChannels : Window
    {
        private List<DatabaseType> dbList;
        private int selectedDbIndex;
        private int selectedJobIndex;
        private MainData mainData;
        private LngDictionary dictionary;
        private bool multipleChannels;
        private bool unitDisabled;
        private string unitFilter = "";
        private UnitConverter unitConverter;
        private Dictionary<ChannelType, bool> selectionBefore = new Dictionary<ChannelType, bool>();
        private bool done = false;

        public ReadChannels(List<DatabaseType> dbList, int selectedDbIndex, int selectedJobIndex, MainData mainData, LngDictionary dictionary)
        {
            this.dbList = dbList ?? new List<DatabaseType>();
            this.selectedDbIndex = selectedDbIndex;
            this.selectedJobIndex = selectedJobIndex;
            this.mainData = mainData;
            this.dictionary = dictionary;
            InitializeComponent();

            Title = dictionary.Translate("SelectChannel");
            btnCancel.Content = dictionary.Translate("Cancel");
        }

        public List<DatabaseType> ShowWindow(Window owner, bool multipleChannels, bool keepSelection, bool unitDisabled, string unitFilter)
        {
            if (!JobChosen) return dbList;
            this.multipleChannels = multipleChannels;
            this.unitDisabled = unitDisabled;
            this.unitFilter = unitFilter ?? "";

            LoadJob();
            JobType job = dbList[selectedDbIndex].jobList[selectedJobIndex];
            foreach (UnitType unit in job.unitList)
                foreach (ChannelType channel in unit.channelList)
                {
                    selectionBefore[channel] = channel.isSelected;
                    if (!keepSelection) channel.isSelected = false;
                }

            if (owner != null && owner.IsVisible) Owner = owner;
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowDialog();

            if (!done)
                foreach (KeyValuePair<ChannelType, bool> s in selectionBefore) s.Key.isSelected = s.Value;
            return dbList;
        }

        private bool JobChosen
        {
            get
            {
                return selectedDbIndex >= 0 && selectedDbIndex < dbList.Count && dbList[selectedDbIndex].jobList != null
                    && selectedJobIndex >= 0 && selectedJobIndex < dbList[selectedDbIndex].jobList.Count;
            }
        }

        /// <summary>
        /// Reads the job's units and channels where they are still missing
        /// </summary>
        private void LoadJob()
        {
            DatabaseType database = dbList[selectedDbIndex];
            JobType job = database.jobList[selectedJobIndex];
            DB db = new DB(DB.GetConnectionString(database.ip, mainData), mainData);
            if (job.unitList.Count == 0) job.unitList = db.ReadUnitList(job.identifier, dictionary);
            foreach (UnitType unit in job.unitList)
            {
                if (unit.channelList.Count == 0) unit.channelList = db.ReadChannelList(job.identifier, unit.connection, dictionary);
            }
            if (unitDisabled && unitFilter.Length > 0)
            {
                unitConverter = new UnitConverter(DB.GetConnectionString(database.ip, mainData), mainData.SQLDatabaseName, "UnitConverter");
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            JobType job = dbList[selectedDbIndex].jobList[selectedJobIndex];
            lblJob.Content = job.name;
            lbUnits.ItemsSource = job.unitList;
            if (job.unitList.Count > 0) lbUnits.SelectedIndex = 0;
        }

        private bool PassesFilter(ChannelType channel)
        {
            return !unitDisabled || ChannelCheckList.PassesUnitFilter(channel, unitFilter, unitConverter);
        }

        private void lbUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ChannelCheckList.Fill(lbChannels, lbUnits.SelectedItem as UnitType, PassesFilter, true,
                dbList[selectedDbIndex].jobList[selectedJobIndex], multipleChannels);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            done = true;
            Close();
        }
    }
}
