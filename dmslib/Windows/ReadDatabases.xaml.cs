/*
 * Chooses a job on one of the DMS servers. The servers are the given databases and each server
 * of the given server list that is not among them; the job lists that are still empty are read from the servers
 * when the window opens, and all of them again on Refresh. ShowWindow returns the database list
 * (with the jobs read) and the indices of the chosen database and job, -1 when none was chosen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using dct;

namespace dmslib
{
    public partial class ReadDatabases : Window
    {
        /// <summary>
        /// One row of the job list.
        /// </summary>
        public class JobRow
        {
            public int DbIndex { get; set; }
            public int JobIndex { get; set; }
            public string Server { get; set; }
            public string Job { get; set; }
            public string Start { get; set; }
            public string End { get; set; }
        }

        private List<DatabaseType> databases;
        private MainData mainData;
        private LngDictionary dictionary;
        private bool showJobs = true;
        private bool showJobSimulations = true;
        private bool onlyFinishedJobs = false;
        private int selectedDbIndex = -1;
        private int selectedJobIndex = -1;

        public ReadDatabases(List<DatabaseType> databases, List<ServerIpAndPortType> serverList, MainData mainData, LngDictionary dictionary)
        {
            this.mainData = mainData;
            this.dictionary = dictionary;
            this.databases = databases ?? new List<DatabaseType>();
            if (serverList != null)
            {
                foreach (ServerIpAndPortType server in serverList)
                    if (!this.databases.Exists(d => d.ip == server.ip))
                        this.databases.Add(new DatabaseType() { ip = server.ip, port = server.port });
            }
            InitializeComponent();

            Title = dictionary.Translate("SelectJob");
            gvcServer.Header = dictionary.Translate("Server");
            gvcJob.Header = dictionary.Translate("Job");
            gvcStart.Header = dictionary.Translate("Start");
            gvcEnd.Header = dictionary.Translate("End");
            btnRefresh.Content = dictionary.Translate("Refresh");
            btnCancel.Content = dictionary.Translate("Cancel");
        }

        /// <summary>
        /// Opens the window centred on the given screen point.
        /// </summary>
        public ReadDatabases(List<DatabaseType> databases, List<ServerIpAndPortType> serverList, MainData mainData, LngDictionary dictionary, double centerX, double centerY)
            : this(databases, serverList, mainData, dictionary)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = centerX - Width / 2;
            Top = centerY - Height / 2;
        }

        public List<DatabaseType> ShowWindow(Window owner, out int selectedDbIndex, out int selectedJobIndex)
        {
            return ShowWindow(owner, true, true, false, out selectedDbIndex, out selectedJobIndex);
        }

        /// <summary>
        /// Lists the recorded jobs when showJobs is set and the job simulations when
        /// showJobSimulations is set; with onlyFinishedJobs, jobs still running are left out.
        /// </summary>
        public List<DatabaseType> ShowWindow(Window owner, bool showJobs, bool showJobSimulations, bool onlyFinishedJobs, out int selectedDbIndex, out int selectedJobIndex)
        {
            this.showJobs = showJobs;
            this.showJobSimulations = showJobSimulations;
            this.onlyFinishedJobs = onlyFinishedJobs;
            if (owner != null && owner.IsVisible) Owner = owner;
            else if (WindowStartupLocation == WindowStartupLocation.CenterOwner) WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowDialog();
            selectedDbIndex = this.selectedDbIndex;
            selectedJobIndex = this.selectedJobIndex;
            return databases;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ReadJobLists(false);
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            ReadJobLists(true);
        }

        /// <summary>
        /// Reads the job list of each server (only the empty ones unless all is set); a server
        /// that cannot be read gets an empty list.
        /// </summary>
        private void ReadJobLists(bool all)
        {
            Cursor = Cursors.Wait;
            foreach (DatabaseType database in databases)
            {
                if (!all && database.jobList != null && database.jobList.Count > 0) continue;
                DB db = new DB(DB.GetConnectionString(database.ip, mainData), mainData);
                database.jobList = db.ReadJobList();
            }
            Cursor = null;
            RefreshList();
        }

        private void RefreshList()
        {
            List<JobRow> rows = new List<JobRow>();
            for (int i = 0; i < databases.Count; i++)
            {
                if (databases[i].jobList == null) continue;
                string server = new ServerIpAndPortType(databases[i].ip, databases[i].port).ToString();
                for (int j = 0; j < databases[i].jobList.Count; j++)
                {
                    JobType job = databases[i].jobList[j];
                    bool running = job.stopJob == default(DateTime);
                    if (job.isJobSimulation ? !showJobSimulations : !showJobs) continue;
                    if (onlyFinishedJobs && running) continue;

                    rows.Add(new JobRow()
                    {
                        DbIndex = i,
                        JobIndex = j,
                        Server = server,
                        Job = job.name,
                        Start = job.startJob == default(DateTime) ? "" : job.startJob.ToString("yyyy-MM-dd HH:mm:ss"),
                        End = running ? dictionary.Translate("Running") : job.stopJob.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                }
            }
            lvJobs.ItemsSource = rows;
        }

        private void lvJobs_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lvJobs.SelectedItem != null) btnOK_Click(sender, e);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            JobRow row = lvJobs.SelectedItem as JobRow;
            if (row == null) return;
            selectedDbIndex = row.DbIndex;
            selectedJobIndex = row.JobIndex;
            Close();
        }
    }
}
