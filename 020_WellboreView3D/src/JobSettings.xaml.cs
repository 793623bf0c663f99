/*
 * The job data window (MainWindow.JobSettings). Minimal form: it holds the constructor and ShowWindow
 * that MainWindow.5 calls, and chooses the job (ReadDatabases); the editors of the well, the pumping
 * schedule and the job constants are still to be joined here (issue 19). ShowWindow returns false on
 * Cancel; on OK the job data as it stands, the chosen job and jobSettingsChanged false (the main
 * window then builds the wellbore model anew).
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using dct;
using dmslib;

namespace WellboreView3D
{
    public partial class JobSettings : Window
    {
        private MainData mainData;
        private LDData ldData;
        private JobData jobData;
        private LngDictionary dictionary;
        private MainWindow.Modes mode;
        private List<DatabaseType> dbList;
        private List<ServerIpAndPortType> serverList;
        private int selectedDbIndex;
        private int selectedJobIndex;
        private bool demoMode;
        private int selectedConfiguration;
        private bool done = false;

        public JobSettings(MainData mainData, LDData ldData, JobData jobData, LngDictionary dictionary, MainWindow.Modes mode,
            ref List<DatabaseType> dbList, List<ServerIpAndPortType> serverList, int selectedDbIndex, int selectedJobIndex,
            bool demoMode, int selectedConfiguration)
        {
            this.mainData = mainData;
            this.ldData = ldData;
            this.jobData = jobData;
            this.dictionary = dictionary;
            this.mode = mode;
            this.dbList = dbList;
            this.serverList = serverList;
            this.selectedDbIndex = selectedDbIndex;
            this.selectedJobIndex = selectedJobIndex;
            this.demoMode = demoMode;
            this.selectedConfiguration = selectedConfiguration;
            InitializeComponent();

            Title = dictionary.Translate("JobData");
            lblJob.Content = dictionary.Translate("Job");
            btnCancel.Content = dictionary.Translate("Cancel");
            ShowJob();
        }

        public bool ShowWindow(bool firstStart, int wellboreStage, out JobData jobData, out int selectedDbIndex, out int selectedJobIndex, out bool jobSettingsChanged)
        {
            if (Owner == null) WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowDialog();
            jobData = this.jobData;
            selectedDbIndex = this.selectedDbIndex;
            selectedJobIndex = this.selectedJobIndex;
            jobSettingsChanged = false;
            return done;
        }

        private bool JobChosen
        {
            get
            {
                return selectedDbIndex >= 0 && selectedDbIndex < dbList.Count && dbList[selectedDbIndex].jobList != null
                    && selectedJobIndex >= 0 && selectedJobIndex < dbList[selectedDbIndex].jobList.Count;
            }
        }

        private void ShowJob()
        {
            tbJob.Text = JobChosen ? dbList[selectedDbIndex].jobList[selectedJobIndex].name : "";
        }

        private void tbJob_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ReadDatabases window = new ReadDatabases(dbList, serverList, mainData, dictionary);
            // the window fills and returns the same list
            window.ShowWindow(this, mode != MainWindow.Modes.JobSimulation, mode == MainWindow.Modes.JobSimulation, false, out int dbIndex, out int jobIndex);
            if (dbIndex != -1 && jobIndex != -1)
            {
                selectedDbIndex = dbIndex;
                selectedJobIndex = jobIndex;
            }
            ShowJob();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            done = true;
            Close();
        }
    }
}
