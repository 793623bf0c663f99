/*
 * Main window of the torque testing program. The constructor reads command-line arguments for a
 * config path, a settings path and a job, loads the configuration and language, checks the
 * license, creates the torque-testing and jobs folders, loads the JSON database and wires a DmsDB
 * instance. Torque samples then flow from DmsDB_NewData into TestingData, whose nut events are
 * recorded in Events and saved to TestingData.json in a folder per job. A named pipe named after
 * the process id lets other processes activate, close or re-initialise the window. Window
 * placement is written to a settings file in the temp folder, which is deleted on close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks; 

using dct;
using dmslib;
using static dmslib.EventLogger;
using TorqueTesting.models;
using TorqueTesting.usercontrols;
using WindowResizeBar;

using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace TorqueTesting
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Subfolder of the torque-testing folder that holds one folder per job identifier, each
        /// with its own TestingData.json.
        /// </summary>
        public static string JOBS_FOLDER = "Jobs";
        /// <summary>
        /// Database filename under the torque-testing folder; the constructor loads it and
        /// Window_Closing writes it back.
        /// </summary>
        public static string DB_FILE = "DB.json"; 
        /// <summary>
        /// Set only when its argument names an existing file; Window_Loaded then restores window
        /// placement from that file.
        /// </summary>
        private string currentSettingsFilepath;
        private string selectedJob;
        private string dbFilepath;

        /// <summary>
        /// Replaced by the loaded configuration in the constructor, so this default instance is
        /// used only until then.
        /// </summary>
        public MainData mainData = new MainData();
        public LngDictionary dictionary = new LngDictionary(Application.Current.Resources);
        public LDData ldData;
        /// <summary>
        /// Starts empty so File.Exists fails and the window force-closes unless a valid config
        /// argument was given.
        /// </summary>
        private string dmsConfigFilepath = "";

        /// <summary>
        /// Settings file in the temp folder of the main directory; SaveSettings writes it and every
        /// completed close deletes it.
        /// </summary>
        private string settingsFilename = "ftt.cfg"; 
        /// <summary>
        /// Filled by Checker.Access; its valid flag decides whether either report button opens a
        /// window.
        /// </summary>
        private Checker.Statuses licStatus = new Checker.Statuses();
        /// <summary>
        /// When true, Window_Closing skips the confirmation prompt; set on startup failures and
        /// when a job file already exists.
        /// </summary>
        private bool forceClosing;

        public TorqueTestingDB TorqueTestingDB { get; set; }
        public DmsDB DmsDB {get; set;}
        public Events Events { get; set; }
        public TestingData Data { get; set; }

        /// <summary>
        /// The order matters: arguments are parsed before InitializeComponent, the configuration
        /// loads before anything reads mainData, and the DmsDB handlers are attached before the
        /// pipe listener and Init run.
        /// </summary>
        public MainWindow() {
            // Each argument is matched by prefix and the text after the prefix is its value. An
            // argument that is only the prefix, with nothing after it, is ignored.
            foreach (var arg in Environment.GetCommandLineArgs()) {
                if (arg.StartsWith(Constants.DMSCONFIG))
                {
                    if (arg.Length > Constants.DMSCONFIG.Length)
                    {
                        var cfgFilepath = arg.Remove(0, Constants.DMSCONFIG.Length);
                        // A path to a missing file leaves dmsConfigFilepath empty, which leads to
                        // the forced close below.
                        if (File.Exists(cfgFilepath))
                        {
                            dmsConfigFilepath = cfgFilepath;
                        }
                    }
                }
                else if (arg.StartsWith(Constants.CURRENTSETTINGS))
                {
                    if (arg.Length > Constants.CURRENTSETTINGS.Length)
                    {
                        var settingsFilepath = arg.Remove(0, Constants.CURRENTSETTINGS.Length); 
                        if (File.Exists(settingsFilepath))
                        {
                            currentSettingsFilepath = settingsFilepath;
                        }
                    }
                }
                else if (arg.StartsWith(Constants.SELECTEDJOB))
                {
                    if (arg.Length > Constants.SELECTEDJOB.Length)
                    {
                        // Unlike the two paths, the job value is stored without checking that
                        // anything exists.
                        selectedJob = arg.Remove(0, Constants.SELECTEDJOB.Length);
                    }
                }
            }

            InitializeComponent();

            if (File.Exists(dmsConfigFilepath))
            {
                SaveLoadMainData saveLoadMainData = new SaveLoadMainData();
                mainData = saveLoadMainData.Load(dmsConfigFilepath);
                // The language is applied before any translated message is shown, so the
                // main-directory error below appears in the configured language.
                SetLanguage(mainData.language); 
            }
            else
            {
                // Returning here stops the constructor before Data, DmsDB or the database exist.
                // Window_Closing therefore returns at once because Data is still null.
                forceClosing = true; 
                Close(); 
                return; 
            }

            if (!Directory.Exists(mainData.mainDirectoryPath))
            {
                MessageBox.Show(dictionary.Translate("InvalidMainDirectory"), dictionary.Translate("Error"));
                forceClosing = true;
                Close();
                return; 
            }

            MyLog.Write(mainData, "Program start");

            // access license file
            var filepath = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, mainData.licenseFilename);
            // A failed check still leaves the window usable but shows the demo overlay;
            // licStatus.valid later blocks the report windows.
            var licOk = Checker.Access(mainData, filepath, Checker.Options.CheckLicense | Checker.Options.Modules, out licStatus);
            if (!licOk)
            {
                gdDemo.Visibility = Visibility.Visible;
                MyLog.Write(mainData, "Invalid license"); 
            }

            string torqueTestingFolder = Path.Combine(mainData.mainDirectoryPath, Constants.TORQUE_TESTING_FOLDER);
            if (!Directory.Exists(torqueTestingFolder))
            {
                Directory.CreateDirectory(torqueTestingFolder);
            }

            // The jobs folder is nested in the torque-testing folder, so it is created only once
            // that parent folder exists.
            if (Directory.Exists(torqueTestingFolder))
            {
                string jobsFolder = Path.Combine(torqueTestingFolder, JOBS_FOLDER);
                if (!Directory.Exists(jobsFolder))
                {
                    Directory.CreateDirectory(jobsFolder);
                }
            }

            dbFilepath = Path.Combine(mainData.mainDirectoryPath, Constants.TORQUE_TESTING_FOLDER, DB_FILE); 
            // The database must be loaded before DmsDB is built, because DmsDB receives its
            // Settings.
            TorqueTestingDB = TorqueTestingDB.Load(dbFilepath); 
            DmsDB = new DmsDB(mainData, dictionary, TorqueTestingDB.Settings);

            DmsDB.JobStarted += DmsDB_JobStarted;
            DmsDB.NewData += DmsDB_NewData;
            DmsDB.ButtonReleased += DmsDB_ButtonReleased; 

            // The pipe name is this process's id as text, the same naming NamedPipe_SendTo uses,
            // so another process that knows the id can reach this window; one server instance is
            // allowed.
            NamedPipe_StartListen(Process.GetCurrentProcess().Id.ToString(), 1);

            Init();
        }

        /// <summary>
        /// Builds a fresh TestingData from the database; called at startup and again when the pipe
        /// reports a different job identifier. DataContext is cleared first and set back afterwards
        /// so bindings read the new Data object, and the nut handlers are attached to that new
        /// instance.
        /// </summary>
        private void Init() {
            this.DataContext = null; 
            Data = new TestingData(TorqueTestingDB);

            Data.NutTorqued += Data_NutTorqued;
            Data.NutOvertigh += Data_NutOvertigh; 

            DmsDB.ClearJob();

            this.DataContext = this;
        }

        /// <summary>
        /// Raised when a nut reaches torque. The event is recorded, the flange end time is stamped
        /// once every nut on the flange is torqued, and progress is saved. The recording step uses
        /// Events, which is created only in DmsDB_JobStarted.
        /// </summary>
        private void Data_NutTorqued(object sender) {
            AddOrUpdateNutTorquedEvent(); 

            if (Data.CurrentFlangeData.AllNutsTorqued)
            {
                Data.CurrentFlangeData.EndTime = DateTime.Now; 
            }
            SaveProgress(); 
        }

        /// <summary>
        /// The overtight case records and saves the event in the same way but stamps no flange end
        /// time.
        /// </summary>
        private void Data_NutOvertigh(object sender) {
            AddOrUpdateNutTorquedEvent();
            SaveProgress();
        }

        /// <summary>
        /// The job's TestingData.json path is built from its identifier; if that file already
        /// exists, the window closes without saving anything for this job. The close runs through
        /// Dispatcher.Invoke so it executes on the window's thread.
        /// </summary>
        private void DmsDB_JobStarted(object sender) {
            MyLog.Write(mainData, "Job started");

            // check for another job in the same job folder
            var filepath = Path.Combine(new string[] { mainData.mainDirectoryPath, Constants.TORQUE_TESTING_FOLDER, JOBS_FOLDER, DmsDB.Job.identifier, "TestingData.json" }); 
            if (File.Exists(filepath))
            {
                System.Windows.MessageBox.Show("Job file for this job already exists!", "Error"); 
                MyLog.Write(mainData, "Job file for this job already exists, closing"); 
                Dispatcher.Invoke(() =>
                {
                    forceClosing = true; 
                    Close();
                });
                return; 
            }

            // The tool factor, setpoint and overtight limit are sent in a background task, with a
            // 100 ms pause after the factor, so this handler does not wait for them.
            Task.Run(async () => 
            {
                DmsDB.SetToolFactor(Data.Tool.KFactor);
                await Task.Delay(100);
                DmsDB.SetTorqueSetpoint(Data.CurrentTorqueSetpoint);
                DmsDB.SetTorqueOvertight(Data.CurrentTorqueOvertight); 
            }); 

            // Job details are copied into Data before SaveProgress, which does nothing while
            // JobInfo.Id is empty.
            Data.JobInfo.Id = DmsDB.Job.identifier;
            Data.JobInfo.Name = DmsDB.Job.name;
            Data.JobInfo.StartDate = DmsDB.Job.startJob;
            // Events is created per job here, and the nut handlers write to it from then on.
            Events = new Events(DmsDB.Job.identifier, mainData, mainData.myIp);
            SaveProgress();
        }

        /// <summary>
        /// Starts the job properties program found next to this executable, passing the config
        /// prefix followed by the config file path.
        /// </summary>
        private void BtnJobProperties_Click(object sender, RoutedEventArgs e) {
            var arg0 = Constants.DMSCONFIG + Path.Combine(mainData.mainDirectoryPath, Globals.configFolder, Globals.dmsConfigFileName);
            Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            string exePath = Path.GetDirectoryName(asm.Location);
            var jobPropertiesFilepath = Path.Combine(exePath, Globals.JobProperties);
            var jobPropertiesProcess = new Process();
            jobPropertiesProcess.StartInfo.FileName = jobPropertiesFilepath;
            jobPropertiesProcess.StartInfo.Arguments = arg0;
            jobPropertiesProcess.Start();
        }

        /// <summary>
        /// Each torque sample updates Data and the bar. Automatic nut switching starts only when
        /// all of these hold: switching is on, no tightening is in progress, torque is above
        /// ZeroPressure, the following nuts are not started, this is not the last nut, the current
        /// nut is torqued, and no wait is already pending.
        /// </summary>
        private void DmsDB_NewData(DateTime timestamp, float value) {
            Data.SetCurrentTorque(value, timestamp);
            RefreshTorqueBar(); 

            if (TorqueTestingDB.Settings.AutoNutSwitching && !DmsDB.Tightening && DmsDB.Torque > TorqueTestingDB.Settings.ZeroPressure && Data.NextNutsNotStarted && !Data.LastNut && Data.CurrentNutStatus == NutData.NutStates.Torqued && !Data.WaitingForPressureDrop)
                Task.Run(() => AutoNextNut());

            // The job name is refreshed from DmsDB on every sample.
            Data.JobInfo.Name = DmsDB.Job.name; 
        }

        private void DmsDB_ButtonReleased(object sender) {
        }

        /// <summary>
        /// Polls every 100 ms until torque falls to ZeroPressure or below, then advances to the
        /// next nut. With ZeroPressure 5 and torque at 40, it keeps looping until a reading of 5 or
        /// less arrives. Clearing WaitingForPressureDrop from elsewhere also ends the loop, and the
        /// next nut is then selected at once.
        /// </summary>
        private async Task AutoNextNut() {
            Data.WaitingForPressureDrop = true;
            while (DmsDB.Torque > TorqueTestingDB.Settings.ZeroPressure && Data.WaitingForPressureDrop)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100));
            }
            Data.WaitingForPressureDrop = false;
            Data.NextNut(); 
        }

        /// <summary>
        /// Restores ldData and the window placement from the settings file when one was passed.
        /// Otherwise it starts a new ldData holding the window title. In both cases the result is
        /// written at once to the temp settings file.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            if (File.Exists(currentSettingsFilepath))
            {
                MyLog.Write(mainData, "settings " +currentSettingsFilepath);
                ldData = Serialization.DeserializeObject<LDData>(currentSettingsFilepath);
                LoadWindowParameters();
            }
            else
            {
                ldData = new LDData();
                ldData.WindowTitle = Title;
            }

            SaveSettings(); 
        }

        /// <summary>
        /// Progress is saved only while a job runs. Unless forceClosing is set, the user must
        /// confirm, and answering No cancels the close before anything is deleted or saved.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) {
            if (Data == null) return;
            var res = false;
            if (Data.JobInfo != null && DmsDB.JobRunning) {
                SaveProgress();                
            }

            if (!forceClosing)
            {
                if (!res)
                {
                    var result = MessageBox.Show("Are you sure you want to close window", "Torque Testing", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.No)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }            

            // The temp settings file is removed on each close that is not cancelled.
            var filepath = Path.Combine(mainData.mainDirectoryPath, mainData.LSTempFolder, settingsFilename);
            if (File.Exists(filepath))
            {
                File.Delete(filepath);
            }            

            // The database is written on every close that gets past the prompt, including forced
            // closes after a successful startup.
            TorqueTestingDB.Save(dbFilepath, TorqueTestingDB);
        }

        public void SetLanguage(string inFiveCharLang) {
            // Replacing the application resources updates the translated strings for every window
            // that uses them.
            Application.Current.Resources = dictionary.SetLanguage(inFiveCharLang);
        }

        private void BtnPreviousNut_Click(object sender, RoutedEventArgs e) {
            Data.PreviousNut(); 
        }

        private void BtnNextNut_Click(object sender, RoutedEventArgs e) {
            Data.NextNut(); 
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e) {
            var settingsWindow = new SettingsWindow(this);
            settingsWindow.Owner = this;
            settingsWindow.ShowDialog(); 
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) {
            Close(); 
        }

        /// <summary>
        /// Nothing is saved until a job identifier exists. The job folder is created on demand, and
        /// Data is then written as TestingData.json inside it.
        /// </summary>
        private void SaveProgress() {
            if (String.IsNullOrEmpty(Data.JobInfo.Id)) return; 

            string filepath = Path.Combine(mainData.mainDirectoryPath, Constants.TORQUE_TESTING_FOLDER, JOBS_FOLDER, Data.JobInfo.Id);

            if (!Directory.Exists(filepath))
            {
                Directory.CreateDirectory(filepath); 
            }

            var filepath2 = Path.Combine(filepath, "TestingData.json"); 
            TestingData.Save(filepath2, Data); 
        } 

        /// <summary>
        /// A null selection occurs when the tool list is replaced; otherwise the chosen tool's K
        /// factor is sent to DmsDB at once.
        /// </summary>
        private void CBTools_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (CBTools.SelectedItem == null) return;
            Data.Tool = (Tool)CBTools.SelectedItem;

            DmsDB.SetToolFactor(Data.Tool.KFactor);
        }

        /// <summary>
        /// Fills the combo from the alphabetical list, selects the first entry and copies it into
        /// the current flange setup.
        /// </summary>
        private void CBFlangeType_Loaded(object sender, RoutedEventArgs e) {
            CBFlangeType.Items.Clear();
            foreach (var item in TorqueTestingDB.FlangeTypesAlphabetically)
            {
                CBFlangeType.Items.Add(item); 
            }
            CBFlangeType.SelectedIndex = 0;
            Data.CurrentFlangeSetup.FlangeType = (string)CBFlangeType.SelectedItem;
        }

        private void CBFlangeType_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Guards against the moment the selection is cleared.
            if (CBFlangeType.SelectedItem == null) return;   

            Data.CurrentFlangeSetup.FlangeType = (string)CBFlangeType.SelectedItem;
        }

        private void CurrentSetup_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // After the flange changes, the setpoint and overtight limit are sent again so DmsDB
            // matches the new flange.
            SetOrChangeFlange(); 
        }

        /// <summary>
        /// Typed text is trimmed, and blank input is ignored. A new name is added to the database
        /// and the combo, each without duplicates. Selecting it also raises
        /// CBFlangeType_SelectionChanged, which assigns the same value again.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e) {
            var text = TbFlangeType.Text.Trim(); 
            if (String.IsNullOrWhiteSpace(text)) return;
            if (!TorqueTestingDB.FlangeTypes.Contains(text)) TorqueTestingDB.FlangeTypes.Add(text);
            if (!CBFlangeType.Items.Contains(text)) CBFlangeType.Items.Add(text); 
            Data.CurrentFlangeSetup.FlangeType = text;
            CBFlangeType.SelectedItem = Data.CurrentFlangeSetup.FlangeType; 
        }

        private void SetOrChangeFlange() {
            Data.ChangeFlangeType(Data.CurrentFlangeSetup);
            DmsDB.SetTorqueSetpoint(Data.CurrentTorqueSetpoint);
            DmsDB.SetTorqueOvertight(Data.CurrentTorqueOvertight); 
        }

        private void BtnPreviousFlange_Click(object sender, RoutedEventArgs e) {
            Data.PreviousFlange();
        }

        private void BtnNextFlange_Click(object sender, RoutedEventArgs e) {
            Data.NextFlange(); 
        }

        private void CBToolTypes_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            var toolTypeAdMfg = (string)CBToolType.SelectedItem; 
            // Keeps the tools whose TypeAndMfg matches the selected type. Selecting the first of
            // them raises CBTools_SelectionChanged, which sends that tool's K factor.
            CBTools.ItemsSource = TorqueTestingDB.Tools.Where(x => x.TypeAndMfg == toolTypeAdMfg).ToList();
            if (CBTools.Items.Count > 0)
                CBTools.SelectedIndex = 0;
        }

        private void BtnResetNut_Click(object sender, RoutedEventArgs e) {
            // The nut is reset only after the user confirms.
            var result =  MessageBox.Show("Are you sure you want to reset nut", "Reset Nut", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                Data.ResetNut(); 
            }
        }

        /// <summary>
        /// Runs on the window's thread through Dispatcher.Invoke, since it is called from the
        /// sample handler. With a height of 220 and a threshold of 1.1, the red height is
        /// 0.1*220=22 and its margin is 220*100/110=200. With TorqueMax 50 and setpoint 100, the
        /// green margin is 0.5*220*100/110=100. A zero setpoint skips the green step, which would
        /// otherwise divide by zero.
        /// </summary>
        private void RefreshTorqueBar() {
            Dispatcher.Invoke(() =>
            {
                var totalHeight = GDTorqueBar.Height; 
                var overtightHeight = (TorqueTestingDB.Settings.TorqueOvertightsThreshold - 1) * totalHeight;
                RRed.Height = overtightHeight;
                var totalMargin = totalHeight * 100 / 110; 
                RRed.Margin = new Thickness(0, 0, 0, totalMargin);

                if (DmsDB.TorqueSetpoint != 0) 
                {
                    var nutHeght = Data.CurrentNut.TorqueMax / DmsDB.TorqueSetpoint * totalHeight * 100 / 110; 
                    RGreen.Margin = new Thickness(0, 0, 0, nutHeght);
                }
            });
        }

        /// <summary>
        /// The message code combines flange and nut: flange index 2 and nut index 5 give
        /// 10000+200+5=10205. This keeps one code per nut, so AddOrModifyEvent replaces that nut's
        /// event. Codes stay distinct only while nut indexes stay below 100. Any state other than
        /// Torqued marks the event as deleted.
        /// </summary>
        private void AddOrUpdateNutTorquedEvent() {
            var deleted = Data.CurrentNutStatus != NutData.NutStates.Torqued; 
            var eventType = new EventType
            {
                MessageCode = 10000 + Data.CurrentFlangeIndex * 100 + Data.CurrentNutIndex,
                Datetime = Data.CurrentNut.TorqueMaxAt,
                Text = $"Flange {Data.CurrentFlangeNumber} Nut {Data.CurrentNutNumber}",
                SenderName = "DMS",
                SenderUID = Globals.GetSenderUID(mainData),
                Deleted = deleted 
            };

            var updated = Events.AddOrModifyEvent(eventType);
            if (!updated) MyLog.Write(mainData, "Add or modify event error"); 
        }

        private void BtnAutoNextNut_Click(object sender, RoutedEventArgs e) {
            // The toggle lives in the database settings, so it reaches the file when the database
            // is saved on close.
            TorqueTestingDB.Settings.AutoNutSwitching = !TorqueTestingDB.Settings.AutoNutSwitching;
        }

        private void BtnReport_Click(object sender, RoutedEventArgs e) {
            // While a job runs, the report window receives the live Data; otherwise it receives
            // null.
            if (licStatus.valid)
            {
                TestingData data = null;
                if (DmsDB.JobRunning) data = Data;

                var windowReport = new ReportsWindow(mainData, TorqueTestingDB.Settings, dictionary, data);
                windowReport.Owner = this;
                windowReport.ShowDialog();
            }
            else
            {
                MessageBox.Show(dictionary.Translate("NotAvailableInDemoMode!"), dictionary.Translate("Warning"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        private void btnJobReports_Click(object sender, RoutedEventArgs e) {
            if (licStatus.valid)
            {
                // This button always opens the report window without live data.
                var windowReport = new ReportsWindow(mainData, TorqueTestingDB.Settings, dictionary, null);
                windowReport.Owner = this;
                windowReport.ShowDialog();
            }
            else
            {
                MessageBox.Show(dictionary.Translate("NotAvailableInDemoMode!"), dictionary.Translate("Warning"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Searches the running processes for one named JobReport. If there is none, it starts the
        /// program next to this executable with the config argument; otherwise it sends that
        /// process the activate message through its pipe.
        /// </summary>
        public static void OpenJobReport(MainData mainData) {
            var processes = Process.GetProcesses();
            var processId = -1; 
            Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            string exePath = Path.GetDirectoryName(asm.Location);
            foreach (var process in Process.GetProcesses())
            {
                if (process.ProcessName == "JobReport")
                {
                    processId = process.Id;
                    break;
                }
            }

            if (processId == -1)
            {
                var jrProcess = new Process();
                var arg0 = "";
                arg0 += " " + Constants.DMSCONFIG + Path.Combine(mainData.mainDirectoryPath, Globals.configFolder, Globals.dmsConfigFileName);
                var jobReportFilepath = Path.Combine(exePath, Globals.jobReportName);
                jrProcess.StartInfo.FileName = jobReportFilepath;
                jrProcess.StartInfo.Arguments = arg0;
                jrProcess.EnableRaisingEvents = true; 
                jrProcess.Start();
                return; 
            }
            else
            {
                NamedPipe_SendTo(processId, Constants.NP_ACTIVATE_WINDOW); 
            }
        }

        public static void NamedPipe_SendTo(int procId, string message) {
            // The pipe is addressed by the target's process id, matching the name
            // NamedPipe_StartListen uses for its own process.
            var np = new NamedPipes(); 
            np.Send(message, procId.ToString(), 100);
        }

        private void NamedPipe_StartListen(string namedPipe, int maxNumberOfServerInstances) {
            var np = new NamedPipes();
            np.PipeMessage += NamedPipe_PipeMessage; 
            np.Listen(namedPipe, maxNumberOfServerInstances);
        }

        /// <summary>
        /// Handles the three pipe messages. Activate restores a minimized window, or minimizes and
        /// restores a normal one, before calling Activate. Close closes the window on its own
        /// thread. A job identifier other than "Error" that differs from the current
        /// Data.JobInfo.Id rebuilds the data through Init.
        /// </summary>
        private void NamedPipe_PipeMessage(string message) {
            if (message == Constants.NP_ACTIVATE_WINDOW)
            {
                Dispatcher.Invoke(() =>
                {
                    if (WindowState == WindowState.Minimized)
                        WindowState = WindowState.Normal;
                    else
                    {
                        WindowState = WindowState.Minimized;
                        WindowState = WindowState.Normal;
                    }
                    Activate();
                });
            }
            else if (message == Constants.NP_CLOSEWINDOW)
            {
                Dispatcher.Invoke(() =>
                {
                    Close();
                });
            }
            else if (message.StartsWith(Constants.NP_JOBIDENTIFIER))
            {
                if (message.Length > Constants.NP_JOBIDENTIFIER.Length)
                {
                    var jobIdentifier = message.Remove(0, Constants.NP_JOBIDENTIFIER.Length);
                    if (jobIdentifier == "Error") { }
                    else
                    {
                        if (Data.JobInfo.Id != jobIdentifier)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                Init();
                            });
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Scales the content uniformly by the smaller of the two ratios. At 1200x600, propH is
        /// about 0.769 and propW is 1, so the scale is 0.769 and the margin is (1200-892.3-30)/2,
        /// about 138.8. The placement is saved only when it differs from ldData, and ldData stays
        /// null until Window_Loaded, so no save happens before that.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
            var propH = ActualHeight / 780;
            var propW = ActualWidth / 1200;
            var scaleX = Math.Min(propH, propW);
            STWindowContentScale.ScaleX = scaleX;
            STWindowContentScale.ScaleY = scaleX;
            var margin = (ActualWidth - (1160 * scaleX) - 30) / 2; 
            GdMain.Margin = new Thickness(margin, 0, 0, 0);

            if (ldData != null)
            {
                if (!(ldData.WindowHeight == ResizeWindow.GetWindowCoordinates(this).Height
                    && ldData.WindowWidth == ResizeWindow.GetWindowCoordinates(this).Width
                    && ldData.WindowX == ResizeWindow.GetWindowCoordinates(this).Left
                    && ldData.WindowY == ResizeWindow.GetWindowCoordinates(this).Top))
                {
                    SaveWindowParameters();
                    SaveSettings();
                }
            }
        }

        private void LoadWindowParameters() {
            if (ldData != null)
            {
                ucResizeBar.LoadWindowParameters(this, ldData.WindowX, ldData.WindowY, ldData.WindowWidth, ldData.WindowHeight);
            }
        } 

        private void SaveWindowParameters() {
            if (ldData != null) {
                ucResizeBar.GetWindowParameters(this, out double xPos, out double yPos, out double width, out double height);
                ldData.WindowHeight = height;
                ldData.WindowWidth = width;
                ldData.WindowX = xPos;
                ldData.WindowY = yPos;
            }
        }

        public void SaveSettings() {
            var filepath = Path.Combine(mainData.mainDirectoryPath, mainData.LSTempFolder, settingsFilename);
            // Resetting the attributes to Normal before serializing lets a read-only file be
            // written again.
            if (File.Exists(filepath)) File.SetAttributes(filepath, FileAttributes.Normal);
            Serialization.SerializeObject(filepath, ldData);
        }
    }
}
