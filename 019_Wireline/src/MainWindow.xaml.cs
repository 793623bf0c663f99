/*
 * Shows live wireline readings (depth, tension, differential or incremental tension and line
 * speed) on gauges and a wellbore view, fed from a database that a background thread polls. The
 * constructor reads command-line prefixes into fields, and Window_Loaded then loads the config,
 * checks the license, and picks settings, job and channels before it starts two timers and, with a
 * valid license, the reader thread in Start. Start appends rows to the shared `data` list under
 * `lock (data)`; timer2 redraws the newest row through RefreshData every 0.1 s, and timer1 saves
 * settings when the window geometry changes. Settings live in `ldData` and are written by
 * SaveSettings.
 */
using dct;
using dmslib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static dmslib.DataExportOptionsType;
using static dmslib.WirelineSettingsType;

namespace Wireline
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Built at the end of the constructor; Window_Loaded and the dialogs use it for every
        /// caption and for switching the resource language.
        /// </summary>
        public LngDictionary dictionary;
        /// <summary>
        /// Assigned in Window_Loaded once the config path has been checked, so it stays null if the
        /// window closes before that point.
        /// </summary>
        public static MainWindow Instance;

        /// <summary>
        /// Ticks once a second once Window_Loaded starts it; persists settings only when the window
        /// has moved or been resized.
        /// </summary>
        DispatcherTimer timer1 = new DispatcherTimer();
        /// <summary>
        /// Ticks every 0.1 s on the UI thread and redraws the gauges from the newest buffered row.
        /// </summary>
        DispatcherTimer timer2 = new DispatcherTimer();

        /// <summary>
        /// Replaced by the configuration loaded from dmsConfigFilepath in Window_Loaded; the
        /// default instance only fills the gap until then.
        /// </summary>
        public MainData mainData = new MainData();
        string dmsConfigFilepath = "";
        string licensePath = "";
        UnitConverter unitConverter = null;

        /// <summary>
        /// Per-window settings: channel list, gauge and wellbore settings, geometry, frame style
        /// and color theme. It is never null after Window_Loaded, and it is serialized by
        /// SaveSettings.
        /// </summary>
        LDData ldData = null;
        DataExportOptionsType dataFormatOptions = null;
        /// <summary>
        /// Server entries offered to the channel dialog; selectedDbIndex and selectedJobIndex point
        /// into this list and its jobList, with -1 meaning nothing is selected.
        /// </summary>
        List<DatabaseType> dbList = new List<DatabaseType>();
        int selectedDbIndex = -1;
        int selectedJobIndex = -1;
        /// <summary>
        /// Chosen in the channel dialog and passed on to every data read in Start.
        /// </summary>
        bool useModifiedData = false;

        public string primaryServer = "";
        public string secondaryServer = "";
        /// <summary>
        /// Server addresses from CONNECTEDSERVER arguments, kept free of duplicates by
        /// AddToserverIpList and handed to the channel dialog.
        /// </summary>
        List<string> serverIpList = new List<string>();
        /// <summary>
        /// Set in Window_Closing; both loops of the reader thread test it and end once it is true.
        /// </summary>
        bool programClosed = false;
        /// <summary>
        /// Set after the user changes channels. The reader thread then breaks out and reloads its
        /// channel snapshot, and RefreshData draws nothing until the thread clears the flag again.
        /// </summary>
        bool channelListChanged = false;

        public MyStyles myStyles = new MyStyles(Application.Current.Resources);

        /// <summary>
        /// Sets the window icon from images/icon.png beside the assembly and then scans the command
        /// line. Each argument is matched by its prefix constant, and the text after the prefix
        /// becomes the value; an argument that is only the prefix is ignored.
        /// </summary>
        public MainWindow()
        {
            string fullPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string iconfullPath = Path.Combine(fullPath, "images", "icon.png");
            ImageSourceConverter ic = new ImageSourceConverter();
            Icon = (ImageSource)ic.ConvertFromString(iconfullPath);

            InitializeComponent();

            if (Environment.GetCommandLineArgs().Length != 0)
            {
                foreach (string argument in Environment.GetCommandLineArgs())
                {
                    // A config path is kept only if the file exists; otherwise dmsConfigFilepath
                    // stays empty and Window_Loaded closes the window.
                    if (argument.StartsWith(Constants.DMSCONFIG))
                    {
                        if (argument.Length > Constants.DMSCONFIG.Length)
                        {
                            string arg = argument.Remove(0, Constants.DMSCONFIG.Length);
                            if (File.Exists(arg))
                            {
                                dmsConfigFilepath = arg;
                            }
                        }
                    }
                    else if (argument.StartsWith(Constants.PRIMARYSERVER))
                    {
                        if (argument.Length > Constants.PRIMARYSERVER.Length)
                        {
                            try
                            {
                                string arg = argument.Remove(0, Constants.PRIMARYSERVER.Length);
                                primaryServer = arg;
                            }
                            catch { }
                        }
                    }
                    else if (argument.StartsWith(Constants.SECONDARYSERVER))
                    {
                        if (argument.Length > Constants.SECONDARYSERVER.Length)
                        {
                            try
                            {
                                string arg = argument.Remove(0, Constants.SECONDARYSERVER.Length);
                                secondaryServer = arg;
                            }
                            catch { }
                        }
                    }
                    else if (argument.StartsWith(Constants.CONNECTEDSERVER))
                    {
                        if (argument.Length > Constants.CONNECTEDSERVER.Length)
                        {
                            string arg = argument.Remove(0, Constants.CONNECTEDSERVER.Length);
                            // The same server may be passed more than once; duplicates are dropped
                            // when the entry is added.
                            AddToserverIpList(arg);
                        }
                    }
                    else if (argument.StartsWith(Constants.CURRENTSETTINGS))
                    {
                        if (argument.Length > Constants.CURRENTSETTINGS.Length)
                        {
                            string arg = argument.Remove(0, Constants.CURRENTSETTINGS.Length);
                            if (File.Exists(arg))
                            {
                                // The settings file named here is tried before the default
                                // settings file in Window_Loaded, but only if it exists.
                                currentSettingsFilepath = arg;
                            }
                        }
                    }
                    else if (argument.StartsWith(Constants.SELECTEDJOB))
                    {
                        if (argument.Length > Constants.SELECTEDJOB.Length)
                        {
                            // Stored without checks; Window_Loaded later splits it on ';' and
                            // expects exactly two parts, an address and a job identifier.
                            selectedJob = argument.Remove(0, Constants.SELECTEDJOB.Length);
                        }
                    }
                }
            }

            // Created after argument parsing; Window_Loaded calls SetLanguage on it before it
            // translates any text.
            dictionary = new LngDictionary(Application.Current.Resources);
        }

        /// <summary>
        /// Rows shared between the reader thread (Add, Clear) and the UI-thread readers
        /// (RefreshData, the tension calculations, the reset button). Every access is wrapped in
        /// lock (data), and the list is emptied each time the reader restarts its outer loop.
        /// </summary>
        List<RecordDataType> data = new List<RecordDataType>();
        /// <summary>
        /// One timestamped sample. data[j] holds the value of channel j, in the order of the
        /// channel list snapshot taken by Start.
        /// </summary>
        public class RecordDataType
        {
            public DateTime dateTime { get; set; }
            public float[] data { get; set; }
        }

        string currentSettingsFilepath = "";
        string selectedJob = "";
        /// <summary>
        /// Tension baseline set by the reset button; incremental tension is the latest tension
        /// minus this value, so it starts at 0.
        /// </summary>
        float incTensionOffset = 0;

        /// <summary>
        /// Startup runs in a fixed order: config and language, license banner, settings, job and
        /// channel selection, then timers and the reader thread. Any failed step that calls Close
        /// and returns leaves the timers stopped. With an empty config path, Close is called at
        /// once, and the File.Exists check further down then fails and returns.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(dmsConfigFilepath))
            {
                SaveLoadMainData s = new SaveLoadMainData();
                mainData = s.Load(dmsConfigFilepath);
            }
            else Close();

            Instance = this;

            string configfullPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Name of the per-instance settings copy in the temp folder, derived from mainData
            // with the "wir" tag; SaveSettings writes it and RemoveTemporarySaveFile deletes it.
            settingsFilename = Serialization.GetFilename(mainData, "wir");

            if (File.Exists(dmsConfigFilepath))
            {
                SaveLoadMainData s = new SaveLoadMainData();
                mainData = s.Load(dmsConfigFilepath);

                // The license file sits in the config folder under the main directory, with its
                // name taken from the config.
                licensePath = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, mainData.licenseFilename);

                Application.Current.Resources = dictionary.SetLanguage(mainData.language);

                MyLog.Write(mainData, "Program start");
            }
            else
            {
                Close();
                return;
            }

            licensePath = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, mainData.licenseFilename);
            bool check = false;
            // Fills licStatus. A passing check can still carry warning flags: warning2 shows the
            // expiry date in red, warning1 in orange, and neither hides the banner. A failing
            // check shows the demo-mode banner instead.
            check = Checker.Access(mainData, licensePath, Checker.Options.inMemory | Checker.Options.WithExpDate, out licStatus);
            if (check)
            {
                if (licStatus.warning1 || licStatus.warning2)
                {
                    if (licStatus.warning2) lblDemo.Foreground = Brushes.Red;
                    else lblDemo.Foreground = Brushes.Orange;
                    lblDemo.Content = dictionary.Translate("LicenseExpirationDate") + ": " + licStatus.expDate.ToShortDateString();
                    gdDemo.Visibility = Visibility.Visible;
                }
                else
                {
                    gdDemo.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                lblDemo.Foreground = Brushes.Red;
                lblDemo.Content = dictionary.Translate("DemoMode");
                gdDemo.Visibility = Visibility.Visible;
            }

            Application.Current.Resources = dictionary.SetLanguage(mainData.language);
            licensePath = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, mainData.licenseFilename);

            {
                tbTension.Text = dictionary.TranslateToUpper("Tension");
                tbTension2.Text = dictionary.TranslateToUpper("DiffTension");
                tbSpeed.Text = dictionary.TranslateToUpper("LineSpeed");
                btnResetIncTension.Content = dictionary.TranslateToUpper("Reset");
                btnDepthZero.Content = dictionary.TranslateToUpper("Zero");
            }

            // The same connection string serves the unit converter and, when a job was passed in,
            // the job list read below.
            string connectionString = DB.GetConnectionString(mainData);
            unitConverter = new UnitConverter(connectionString, mainData.SQLDatabaseName, "UnitConverter");

            dataFormatOptions = new DataExportOptionsType(mainData, SettingsType.Display);

            // The pipe is named after this process id with one server instance, so other processes
            // can send messages to this window by its id.
            int pid = Process.GetCurrentProcess().Id;
            NamedPipe_StartListen(pid.ToString(), 1);

            // Settings are chosen in this order: the file given on the command line, then the
            // default file in the config folder (with its frame style reset to the default), then
            // a new LDData. LoadWindowParameters does nothing here if deserialization returned
            // null.
            if (!string.IsNullOrEmpty(currentSettingsFilepath))
            {
                if (File.Exists(currentSettingsFilepath)) ldData = Serialization.DeserializeObject<LDData>(currentSettingsFilepath);
                LoadWindowParameters();
            }

            if (ldData == null)
            {
                string filepath = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, MyGlobals.defaultSettingsFilename);
                if (File.Exists(filepath)) ldData = Serialization.DeserializeObject<LDData>(filepath);

                if (ldData != null)
                {
                    ldData.WindowFrameStyle = MyGlobals.defaultWindowFrameStyle;
                }
            }

            if (ldData == null)
            {
                ldData = new LDData();
                // A new settings object takes the current window geometry straight away, so timer1
                // does not find a difference on its first tick.
                SaveWindowParameters();
            }

            // Later code indexes and iterates these members without null checks, so they are
            // created here when a loaded file lacks them.
            if (ldData.channelList == null) ldData.channelList = new List<ChannelViewType>();
            if (ldData.wirelineSettings == null) ldData.wirelineSettings = new WirelineSettingsType();

            // Gauge names are replaced with translations on every start, so names stored in a
            // settings file do not survive a language change.
            ldData.wirelineSettings.GaugeTensionSettings.Name = dictionary.Translate("Tension");
            ldData.wirelineSettings.GaugeDiffTensionSettings.Name = dictionary.Translate("DifferentialTension");
            ldData.wirelineSettings.GaugeIncTensionSettings.Name = dictionary.Translate("IncrementalTension");
            ldData.wirelineSettings.GaugeSpeedSettings.Name = dictionary.Translate("Speed");

            // Applies the color theme, then the frame style, then the first gauge layout, before
            // any channel is chosen.
            UpdateWindow();
            ChangeWindowStyle();

            RefreshView();

            // The selected job has the form "address;identifier". For example, "hostA;J42" gives
            // ip "hostA" and identifier "J42". Any other number of parts skips this block and
            // leaves the loaded channel list unchanged.
            if (!string.IsNullOrEmpty(selectedJob))
            {
                string ip = "";
                string identifier = "";
                char[] delimiterChars = Enumerable.ToArray<char>(";");
                string[] arr = selectedJob.Split(delimiterChars);
                if (arr.Length == 2)
                {
                    ip = arr[0];
                    identifier = arr[1];

                    // The only server entry. Its port holds the SQL server name, and it becomes
                    // index 0 for the job lookup below.
                    DatabaseType db = new DatabaseType
                    {
                        ip = ip,
                        port = mainData.SQLServerName
                    };
                    dbList.Add(db);

                    DB d = new DB(connectionString, mainData);
                    selectedDbIndex = 0;
                    dbList[selectedDbIndex].jobList = d.ReadJobList();
                    selectedJobIndex = -1;
                    // FindIndex gives -1 when no job matches the identifier; both indices and
                    // selectedJob are then cleared, and the user must pick channels.
                    if (dbList[selectedDbIndex].jobList.Count > 0) selectedJobIndex = dbList[selectedDbIndex].jobList.FindIndex(x => x.identifier == identifier);
                    if (selectedJobIndex == -1)
                    {
                        selectedDbIndex = -1;
                        selectedJob = "";
                    }

                    if (selectedDbIndex != -1)
                    {
                        // Points the stored channels at this server and job before checking them.
                        // If any channel is missing from the database, the whole list is dropped
                        // and the channel dialog must succeed, or the window closes.
                        dmslib.DB.RenameServerAndJobIdInChannelList(ldData.channelList, ip, mainData.SQLServerName, dbList[selectedDbIndex].jobList[selectedJobIndex].identifier);

                        bool check2 = true;
                        foreach (var item in ldData.channelList)
                        {
                            if (dmslib.DB.CheckIfChannelExists(item, mainData) == false)
                            {
                                check2 = false;
                                break;
                            }
                        }
                        if (check2) RefreshUnits();
                        else
                        {
                            ldData.channelList.Clear();
                            if (ChooseChannels() == false)
                            {
                                Close();
                                return;
                            }
                        }

                    }
                    else
                    {
                        ldData.channelList.Clear();
                        if (ChooseChannels() == false)
                        {
                            Close();
                            return;
                        }
                    }
                }
            }
            else
            {
                // With no job on the command line, the local machine is the only server, the first
                // job is preselected, and the user has to choose channels; cancelling the dialog
                // closes the window.
                ldData.channelList.Clear();

                DB d = new DB(mainData);
                dbList.Add(new DatabaseType
                {
                    ip = Environment.MachineName,
                    port = mainData.SQLServerName,
                    jobList = d.ReadJobList()
                });
                selectedDbIndex = 0;
                selectedJobIndex = 0;

                if (ChooseChannels() == false)
                {
                    Close();
                    return;
                }
            }

            // The timers start only after a channel list exists, because RefreshData and
            // RefreshUnits index into it.
            timer1.Tick += timer1_Timer;
            timer1.Interval = TimeSpan.FromSeconds(1);
            timer1.Start();

            timer2.Tick += timer2_Timer;
            timer2.Interval = TimeSpan.FromSeconds(0.1);
            timer2.Start();

            // The reader thread runs only with a valid license, so in demo mode the gauges are
            // laid out but never receive data.
            if (licStatus.valid) Start();
        }

        /// <summary>
        /// Compares the saved geometry with the live window coordinates. Any difference saves both
        /// the geometry and the settings files, so dragging the window writes the files at most
        /// once a second.
        /// </summary>
        private void timer1_Timer(object sender, EventArgs e)
        {
            if (ldData != null)
            {
                if (ldData.WindowHeight != WindowResizeBar.ResizeWindow.GetWindowCoordinates(this).Height
                || ldData.WindowWidth != WindowResizeBar.ResizeWindow.GetWindowCoordinates(this).Width
                || ldData.WindowX != WindowResizeBar.ResizeWindow.GetWindowCoordinates(this).Left
                || ldData.WindowY != WindowResizeBar.ResizeWindow.GetWindowCoordinates(this).Top
                )
                {
                    SaveWindowParameters();
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// RefreshData reads several rows from the shared list, so the lock keeps the reader thread
        /// from adding or clearing rows in the middle of a redraw.
        /// </summary>
        private void timer2_Timer(object sender, EventArgs e)
        {
            lock (data) RefreshData();
        }

        /// <summary>
        /// Both handlers are attached before Listen, so messages and log lines that arrive right
        /// away are not lost.
        /// </summary>
        void NamedPipe_StartListen(string namedPipe, int maxNumberOfServerInstances)
        {
            NamedPipes n = new NamedPipes();
            n.logMessage += NamedPipe_logMessage;
            n.PipeMessage += NamedPipe_PipeMessage;
            n.Listen(namedPipe, maxNumberOfServerInstances);
        }

        /// <summary>
        /// Window changes go through Dispatcher.Invoke so they run on the UI thread, whatever
        /// thread raises the pipe event.
        /// </summary>
        private void NamedPipe_PipeMessage(string message)
        {
            if (message == Constants.NP_ACTIVATE_WINDOW)
            {
                Dispatcher.Invoke((Action)(() =>
                {
                    // A minimized window is restored; a window that is not minimized is minimized
                    // and restored. Either way it ends in the Normal state before Activate is
                    // called.
                    if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                    else
                    {
                        WindowState = WindowState.Minimized;
                        WindowState = WindowState.Normal;
                    }
                    Activate();
                }));
            }
            else if (message == Constants.NP_CLOSEWINDOW)
            {
                Dispatcher.Invoke((Action)(() =>
                {
                    Close();
                }));
            }
            else if (message.StartsWith(Constants.NP_JOBIDENTIFIER))
            {
                // The text after the job prefix is passed to NewJob unless it is the literal
                // "Error"; a message that is only the prefix is ignored.
                if (message.Length > Constants.NP_JOBIDENTIFIER.Length)
                {
                    string arg = message.Remove(0, Constants.NP_JOBIDENTIFIER.Length);
                    if (arg != "Error")
                    {
                        NewJob(arg);
                    }
                }
            }


        }

        private void NamedPipe_logMessage(string message)
        {
            MyLog.Write(mainData, message);
        }

        /// <summary>
        /// Each call creates a new pipe client and sends to the pipe named "DMS" with a timeout
        /// argument of 1000; failures are reported through the log handler.
        /// </summary>
        public void NamedPipe_SendToDMS(string message)
        {
            NamedPipes n = new NamedPipes();
            n.logMessage += NamedPipe_logMessage;
            n.Send(message, "DMS", 1000);
        }

        void NewJob(string identifier)
        {
        }

        /// <summary>
        /// Saving runs first, then programClosed stops the reader thread, and finally the temp copy
        /// just written is deleted. Only the default settings file in the config folder survives a
        /// normal close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveSettings();
            programClosed = true;
            RemoveTemporarySaveFile();
        }

        /// <summary>
        /// Writes the same settings to two places: a per-instance copy in the temp folder and the
        /// default file that the next start falls back to. The window geometry is captured first so
        /// both copies hold it.
        /// </summary>
        void SaveSettings()
        {
            string path0 = Path.Combine(mainData.mainDirectoryPath, mainData.LSTempFolder, settingsFilename);
            string path = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, MyGlobals.defaultSettingsFilename);
            SaveWindowParameters();
            Serialization.SerializeObject(path0, ldData);
            Serialization.SerializeObject(path, ldData);
        }

        void RemoveTemporarySaveFile()
        {
            string path0 = Path.Combine(mainData.mainDirectoryPath, mainData.LSTempFolder, settingsFilename);
            if (File.Exists(path0))
            {
                // File.Delete throws on a read-only file, so the attributes are reset to Normal
                // first.
                File.SetAttributes(path0, FileAttributes.Normal);
                File.Delete(path0);
            }
        }

        /// <summary>
        /// Rebuilds all gauge scales between BeginInit and EndInit. When the inner ring is shown,
        /// the outer labels move out to 125 so they clear it, and the ring uses the incremental or
        /// differential settings, depending on IncrementalMode.
        /// </summary>
        private void RefreshViewInt()
        {
            ggGaugeTension.BeginInit();

            tbTension.Text = dictionary.TranslateToUpper("Tension");
            UpdateGaugeScales(scaleTension, scaleTensionAlarmMin, scaleTensionWarningMin, scaleTensionGreen, scaleTensionWarningMax, scaleTensionAlarmMax, ldData.wirelineSettings.GaugeTensionSettings);
            if (ldData.wirelineSettings.InnerGaugeVisible)
            {
                scaleTension.LabelDistance = 125;
                scaleTension2.Visibility = Visibility.Visible;
                this.scaleTension2.DialShape = Arction.Gauges.Dials.DialShape.Segment270;
                scaleTension2AlarmMin.Visibility = Visibility.Visible;
                scaleTension2WarningMin.Visibility = Visibility.Visible;
                scaleTension2Green.Visibility = Visibility.Visible;
                scaleTension2WarningMax.Visibility = Visibility.Visible;
                scaleTension2AlarmMax.Visibility = Visibility.Visible;

                if (ldData.wirelineSettings.IncrementalMode)
                {
                    tbTension2.Text = dictionary.TranslateToUpper("IncTension");
                    UpdateGaugeScales(scaleTension2, scaleTension2AlarmMin, scaleTension2WarningMin, scaleTension2Green, scaleTension2WarningMax, scaleTension2AlarmMax, ldData.wirelineSettings.GaugeIncTensionSettings);
                }
                else
                {
                    tbTension2.Text = dictionary.TranslateToUpper("DiffTension");
                    UpdateGaugeScales(scaleTension2, scaleTension2AlarmMin, scaleTension2WarningMin, scaleTension2Green, scaleTension2WarningMax, scaleTension2AlarmMax, ldData.wirelineSettings.GaugeDiffTensionSettings);
                }
            }
            else
            {
                scaleTension.LabelDistance = 85;
                scaleTension2.Visibility = Visibility.Hidden;
                this.scaleTension2.DialShape = Arction.Gauges.Dials.DialShape.Ellipse;
                scaleTension2AlarmMin.Visibility = Visibility.Hidden;
                scaleTension2WarningMin.Visibility = Visibility.Hidden;
                scaleTension2Green.Visibility = Visibility.Hidden;
                scaleTension2WarningMax.Visibility = Visibility.Hidden;
                scaleTension2AlarmMax.Visibility = Visibility.Hidden;
            }

            tbSpeed.Text = dictionary.TranslateToUpper("LineSpeed");
            UpdateGaugeScales(scaleSpeed, scaleSpeedAlarmMin, scaleSpeedWarningMin, scaleSpeedGreen, scaleSpeedWarningMax, scaleSpeedAlarmMax, ldData.wirelineSettings.GaugeSpeedSettings);

            ggGaugeTension.EndInit();
        }

        /// <summary>
        /// The depth-zero button is enabled only when a job is selected and still running (stopJob
        /// is DateTime.MinValue) and the first channel carries a Total or DMHTotal parameter.
        /// btnDepthZero_Click repeats the same check.
        /// </summary>
        public void RefreshView()
        {
            btnDepthZero.IsEnabled = false;
            if (selectedDbIndex != -1 && selectedJobIndex != -1 && ldData.channelList.Count > 0)
            {
                if (dbList[selectedDbIndex].jobList[selectedJobIndex].stopJob == DateTime.MinValue)
                {
                    if (UnitList.GetFromParameters(ldData.channelList[0].Parameters, "Total", default(UnitList.OutputValueTypes), out object _)
                    || UnitList.GetFromParameters(ldData.channelList[0].Parameters, "DMHTotal", default(UnitList.OutputValueTypes), out object _)
                    )
                    {
                        btnDepthZero.IsEnabled = true;
                    }
                }
            }

            // The minimum width also serves as the reference size in Window_SizeChanged, so
            // showing the wellbore changes the content scale.
            if (ldData.wirelineSettings.WellboreVisible)
            {
                gdWellbore.Visibility = Visibility.Visible;
                this.MinWidth = 800;
            }
            else
            {
                gdWellbore.Visibility = Visibility.Hidden;
                this.MinWidth = 600;
            }

            ucWell.TopMD = ldData.wirelineSettings.WellTopMD;
            ucWell.BottomMD = ldData.wirelineSettings.WellBottomMD;
            ucWell.RefreshZones(ldData.wirelineSettings.Zones);

            //Gauges
            if (ldData.wirelineSettings.InnerGaugeVisible && ldData.wirelineSettings.IncrementalMode) btnResetIncTension.Visibility = Visibility.Visible;
            else btnResetIncTension.Visibility = Visibility.Hidden;

            // RefreshViewInt is queued onto the UI thread twice, 10 ms apart, from a background
            // thread; RefreshView returns before either pass runs.
            Thread t = new Thread(() =>
            {
                Dispatcher.Invoke((Action)(() =>
                {
                    RefreshViewInt();
                }));

                Thread.Sleep(10);

                Dispatcher.Invoke((Action)(() =>
                {
                    RefreshViewInt();
                }));
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Reads units from the channel layout that RefreshData also uses: 0 depth, 1 tension, then
        /// a differential tension channel only when it is not calculated, then an incremental
        /// channel only when it is not calculated, then speed. For example, calculated differential
        /// and measured incremental give speed at index 3. A calculated value shows the tension
        /// unit.
        /// </summary>
        public void RefreshUnits()
        {
            tbDepthUnit.Text = ldData.channelList[0].channelUnitNameUser;
            ucWell.tbUnit.Text = ldData.channelList[0].channelUnitNameUser;
            tbTensionUnit.Text = ldData.channelList[1].channelUnitNameUser;
            int num = 2;
            if (!ldData.wirelineSettings.CalculateDiffTention)
            { 
                if (!ldData.wirelineSettings.IncrementalMode) tbTension2Unit.Text = ldData.channelList[num].channelUnitNameUser;
                num++;
            }
            else
            {
                if(!ldData.wirelineSettings.IncrementalMode) tbTension2Unit.Text = ldData.channelList[1].channelUnitNameUser;
            }

            if (!ldData.wirelineSettings.CalculateIncTention)
            {
                if (ldData.wirelineSettings.IncrementalMode) tbTension2Unit.Text = ldData.channelList[num].channelUnitNameUser;
                num++;
            }
            else if (ldData.wirelineSettings.IncrementalMode) tbTension2Unit.Text = ldData.channelList[1].channelUnitNameUser;
            tbSpeedUnit.Text = ldData.channelList[num].channelUnitNameUser;
            num++;
        }

        /// <summary>
        /// Draws only the newest row and uses the row before it to find the direction of travel.
        /// Rows with fewer than 3 values are skipped, and any trailing value the row lacks reads as
        /// 0.
        /// </summary>
        public void RefreshData()
        {
            if (data.Count == 0) return;
            if (data.Last().data.Length < 3) return;
            // While a channel change is pending, the buffered rows may still follow the old
            // layout, so nothing is drawn.
            if (channelListChanged) return;

            int i = 0;
            var dp = data.Last();
            var dp0 = data.Last();
            // With a single row, dp0 is the same row, so the direction check further down is
            // skipped anyway.
            if (data.Count > 1) dp0 = data[data.Count - 2];

            var time = dp.dateTime;
            double depth = dp.data[i++];
            double tension = dp.data[i++];
            double dTension = 0;
            // The row index i advances only for channels that really exist, matching the layout
            // described in RefreshUnits.
            if (!ldData.wirelineSettings.CalculateDiffTention) dTension = dp.data[i++];
            else dTension = CalculateDifTension();
            double iTension = 0;
            if (!ldData.wirelineSettings.CalculateIncTention)
            {
                if (i < dp.data.Length)
                    iTension = dp.data[i++];
            }
            else iTension = CalculateIncTension();
            double speed = 0;
            if (i < dp.data.Length) speed = dp.data[i++];
            double p1 = 0;
            if (!ldData.wirelineSettings.Pressure1NotAvailable)
            {
                if (i < dp.data.Length) p1 = dp.data[i++];
            }
            double p2 = 0;
            if (!ldData.wirelineSettings.Pressure2NotAvailable)
            {
                if (i < dp.data.Length) p2 = dp.data[i++];
            }

            tbTime.Text = time.ToString("HH:mm:ss");
            tbDepthValue.Text = ConvertDouble.ToString(depth, dataFormatOptions.DigitsPrograms);
            #region Wellbore
            ucWell.CurrentMD = depth;
            #endregion

            #region tension
            tbTensionValue.Text = ConvertDouble.ToString(tension, dataFormatOptions.DigitsPrograms);
            SetScale(scaleTension, tension);
            
            if (!ldData.wirelineSettings.IncrementalMode)
            {
                SetScale(scaleTension2, dTension);
                tbTension2Value.Text = ConvertDouble.ToString(dTension, dataFormatOptions.DigitsPrograms);
            }
            else
            {
                SetScale(scaleTension2, iTension);
                tbTension2Value.Text = ConvertDouble.ToString(iTension, dataFormatOptions.DigitsPrograms);
            }
            #endregion
            #region speed
            SetScale(scaleSpeed, speed);
            tbSpeedValue.Text = ConvertDouble.ToString(speed, dataFormatOptions.DigitsPrograms);
            #endregion

            // Depths are compared after rounding to the display digits. A falling depth points the
            // arrow to 270 and a rising one to 90, while an equal depth keeps the previous angle.
            // Rounded speed above 0 paints the arrow green; anything else paints it red.
            if (data.Count > 1)
            {

                double val1 = ConvertDouble.ToDouble(depth, dataFormatOptions.DigitsPrograms);
                double val0 = ConvertDouble.ToDouble((double)dp0.data[0], dataFormatOptions.DigitsPrograms);
                if (val1 < val0)
                {
                    ptArrowRotation.Angle = 270;
                }
                else if (val1 > val0) ptArrowRotation.Angle = 90;
                double spd = ConvertDouble.ToDouble(speed, dataFormatOptions.DigitsPrograms);
                if (spd > 0) ptArrow.Fill = Brushes.Green; else ptArrow.Fill = Brushes.Red;

                // The wellbore arrow is hidden while that control's line is shorter than 20, and
                // otherwise mirrors the main arrow.
                if (ucWell.rctLine.Height < 20) ucWell.ptArrow.Visibility = Visibility.Hidden;
                else ucWell.ptArrow.Visibility = Visibility.Visible;

                ucWell.ptArrowRotation.Angle = ptArrowRotation.Angle;
                ucWell.ptArrow.Fill = ptArrow.Fill;
            }
        }

        /// <summary>
        /// Clamps the needle to 2% of the range beyond either end. For example, with a 0..1000
        /// range the margin is 20: a value of -50 shows as -20, 1050 shows as 1020, and 500 shows
        /// as 500 rounded to the display digits.
        /// </summary>
        void SetScale(Arction.Gauges.Scale scale, double val)
        {
            double off = 0.02;
            double range = scale.RangeEnd - scale.RangeBegin;
            if (val < scale.RangeBegin - range * off) scale.Value = scale.RangeBegin - range * off;
            else if (val > scale.RangeEnd + range * off) scale.Value = scale.RangeEnd + range * off;
            else scale.Value = ConvertDouble.ToDouble(val, dataFormatOptions.DigitsPrograms);
        }

        /// <summary>
        /// Returns the latest tension minus the tension of the newest row that is older than
        /// DiffModeTimeBaseSec before the last row. For example, with a 10 s base and the last row
        /// at 12:00:30, the scan goes back to the first row before 12:00:20. If no row is that old,
        /// both indices are the last row and the result is 0.
        /// </summary>
        float CalculateDifTension()
        {
            if (data.Count < 1) return 0;
            DateTime now = data.Last().dateTime;
            DateTime then = now.AddSeconds(ldData.wirelineSettings.DiffModeTimeBaseSec * -1d);

            int num = data.Count - 1;
            for (int i = data.Count - 1; i >= 0; i--)
            {
                if (data[i].dateTime < then)
                {
                    num = i;
                    break;
                }
            }
            return data.Last().data[1] - data[num].data[1];
        }

        /// <summary>
        /// Column 1 is the tension channel; the result is relative to the baseline set by
        /// btnResetIncTension_Click.
        /// </summary>
        float CalculateIncTension()
        {
            if (data.Count > 0) return (float)(data.Last().data[1] - incTensionOffset);
            return 0;
        }

        /// <summary>
        /// The dial sweeps from 230° to -50° (280° in total), and the colored bands sit 2° inside
        /// the main scale. A value v maps to (v - RangeBegin) / (RangeEnd - RangeBegin) × (AngleEnd
        /// - AngleBegin) + AngleBegin. For example, with a 0..1000 range, 100 maps to 230 - 28 =
        /// 202°. The bands chain alarm-min, warning-min, green, warning-max and alarm-max, each
        /// starting where the previous one ends.
        /// </summary>
        void UpdateGaugeScales(Arction.Gauges.Scale mainScale, Arction.Gauges.Scale alarmMinScale, Arction.Gauges.Scale warningMinScale, Arction.Gauges.Scale greenScale, Arction.Gauges.Scale warningMaxScale, Arction.Gauges.Scale alarmMaxScale, GaugeSettingsType settings)
        {
            const int ang0 = 230;
            const int ang1 = -50;
            const int majo = 2;

            mainScale.AngleBegin = ang0;
            mainScale.AngleEnd = ang1;
            alarmMinScale.AngleBegin = ang0 + majo;
            alarmMinScale.AngleEnd = ang1 - majo;
            warningMinScale.AngleBegin = ang0 + majo;
            warningMinScale.AngleEnd = ang1 - majo;
            greenScale.AngleBegin = ang0 + majo;
            greenScale.AngleEnd = ang1 - majo;
            warningMaxScale.AngleBegin = ang0 + majo;
            warningMaxScale.AngleEnd = ang1 - majo;
            alarmMaxScale.AngleBegin = ang0 + majo;
            alarmMaxScale.AngleEnd = ang1 - majo;

            // With RangePlusMinus the scale is symmetric, -RangeMax..RangeMax; otherwise it runs
            // 0..RangeMax.
            if (settings.RangePlusMinus == false) mainScale.RangeBegin = 0;
            else mainScale.RangeBegin = settings.RangeMax * -1;
            mainScale.RangeEnd = settings.RangeMax;

            double minAlarm = settings.MinAlarmValue;
            if (settings.MinAlarmEnabled) alarmMinScale.Visibility = Visibility.Visible;
            else
            {
                alarmMinScale.Visibility = Visibility.Hidden;
                // A disabled limit collapses its band onto the range edge (for alarms) or onto the
                // alarm value (for warnings), so the neighbouring band fills the gap.
                minAlarm = mainScale.RangeBegin;
            }
            alarmMinScale.AngleEnd = (minAlarm - mainScale.RangeBegin) / (mainScale.RangeEnd - mainScale.RangeBegin) * (mainScale.AngleEnd - mainScale.AngleBegin) + mainScale.AngleBegin;

            double minWarning = settings.MinWarningValue;
            if (settings.MinWarningEnabled) warningMinScale.Visibility = Visibility.Visible;
            else
            {
                warningMinScale.Visibility = Visibility.Hidden;
                minWarning = minAlarm;
            }
            warningMinScale.AngleBegin = alarmMinScale.AngleEnd;
            // A band that would start exactly at the dial's outer angle is moved in by the same 2°
            // inset as the other bands.
            if (warningMinScale.AngleBegin == ang0) warningMinScale.AngleBegin = ang0 + majo;
            warningMinScale.AngleEnd = (minWarning - mainScale.RangeBegin) / (mainScale.RangeEnd - mainScale.RangeBegin) * (mainScale.AngleEnd - mainScale.AngleBegin) + mainScale.AngleBegin;


            double maxAlarm = settings.MaxAlarmValue;
            if (settings.MaxAlarmEnabled) alarmMaxScale.Visibility = Visibility.Visible;
            else
            {
                alarmMaxScale.Visibility = Visibility.Hidden;
                maxAlarm = mainScale.RangeEnd;
            }
            alarmMaxScale.AngleBegin = (maxAlarm - mainScale.RangeBegin) / (mainScale.RangeEnd - mainScale.RangeBegin) * (mainScale.AngleEnd - mainScale.AngleBegin) + mainScale.AngleBegin;

            double maxWarning = settings.MaxWarningValue;
            if (settings.MaxWarningEnabled) warningMaxScale.Visibility = Visibility.Visible;
            else
            {
                warningMaxScale.Visibility = Visibility.Hidden;
                maxWarning = maxAlarm;
            }
            warningMaxScale.AngleEnd = alarmMaxScale.AngleBegin;
            if (warningMaxScale.AngleEnd == ang1) warningMaxScale.AngleEnd = ang1 - majo;
            warningMaxScale.AngleBegin = (maxWarning - mainScale.RangeBegin) / (mainScale.RangeEnd - mainScale.RangeBegin) * (mainScale.AngleEnd - mainScale.AngleBegin) + mainScale.AngleBegin;

            greenScale.AngleBegin = warningMinScale.AngleEnd;
            if (greenScale.AngleBegin == ang0) greenScale.AngleBegin = ang0 + majo;
            greenScale.AngleEnd = warningMaxScale.AngleBegin;
            if (greenScale.AngleEnd == ang1) greenScale.AngleEnd = ang1 - majo;
        }

        /// <summary>
        /// Swaps which gauge is large over 0.25 s. The gauge at full size shrinks to half size, and
        /// its transform origin moves to (-0.8, 1.3) so it slides aside, while the other grows back
        /// to full size at origin (1, 1). The speed gauge's current ScaleX decides the direction.
        /// </summary>
        void ChangeGaugePosition()
        {
            TimeSpan dur = TimeSpan.FromSeconds(0.25);
            var da1 = new System.Windows.Media.Animation.DoubleAnimation() { From = 0.5, To = 1, Duration = dur };
            var da2 = new System.Windows.Media.Animation.DoubleAnimation() { From = 1, To = 0.5, Duration = dur };
            var pa1 = new System.Windows.Media.Animation.PointAnimation() { From = new Point(-0.8, 1.3), To = new Point(1, 1), Duration = dur };
            var pa2 = new System.Windows.Media.Animation.PointAnimation() { From = new Point(1, 1), To = new Point(-0.8, 1.3), Duration = dur };

            if (stGaugeSpeed.ScaleX == 1)
            {
                stGaugeSpeed.BeginAnimation(ScaleTransform.ScaleXProperty, da2);
                stGaugeSpeed.BeginAnimation(ScaleTransform.ScaleYProperty, da2);
                gdGaugeSpeed.BeginAnimation(RenderTransformOriginProperty, pa2);

                stGaugeTension.BeginAnimation(ScaleTransform.ScaleXProperty, da1);
                stGaugeTension.BeginAnimation(ScaleTransform.ScaleYProperty, da1);
                gdGaugeTension.BeginAnimation(RenderTransformOriginProperty, pa1);
            }
            else
            {
                stGaugeSpeed.BeginAnimation(ScaleTransform.ScaleXProperty, da1);
                stGaugeSpeed.BeginAnimation(ScaleTransform.ScaleYProperty, da1);
                gdGaugeSpeed.BeginAnimation(RenderTransformOriginProperty, pa1);

                stGaugeTension.BeginAnimation(ScaleTransform.ScaleXProperty, da2);
                stGaugeTension.BeginAnimation(ScaleTransform.ScaleYProperty, da2);
                gdGaugeTension.BeginAnimation(RenderTransformOriginProperty, pa2);
            }
        }

        private void elGaugeSpeed_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking a gauge only swaps when that gauge is the shrunken one (scale below 0.9).
            if (stGaugeSpeed.ScaleX < 0.9) ChangeGaugePosition();
        }

        private void elGaugeTension_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (stGaugeTension.ScaleX < 0.9) ChangeGaugePosition();
        }

        /// <summary>
        /// On the large tension gauge, a click on the inner ring switches between incremental and
        /// differential display, when the ring is shown. View and units are both refreshed, because
        /// the label, scale and unit all depend on the mode.
        /// </summary>
        private void elGaugeTension2_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (stGaugeTension.ScaleX < 0.9)
            {
                ChangeGaugePosition();
            }
            else
            {
                if (ldData.wirelineSettings.InnerGaugeVisible)
                {
                    ldData.wirelineSettings.IncrementalMode = !ldData.wirelineSettings.IncrementalMode;
                    RefreshView();
                    RefreshUnits();
                }
            }
        }

        public void UpdateWindow()
        {
            // Applies the stored color theme to the application resources.
            myStyles.SetResource(ldData.colorTheme);
        }

        void LoadWindowParameters()
        {
            if (ldData != null)
            {
                // Restores the saved position and size through the resize bar control.
                ucResizeBar.LoadWindowParameters(this, ldData.WindowX, ldData.WindowY, ldData.WindowWidth, ldData.WindowHeight);
            }
        }

        void SaveWindowParameters()
        {
            if (ldData != null)
            {
                double x, y, h, w;
                // The helper reports width before height, while ldData keeps them as separate
                // named fields.
                ucResizeBar.GetWindowParameters(this, out x, out y, out w, out h);
                ldData.WindowHeight = h;
                ldData.WindowWidth = w;
                ldData.WindowX = x;
                ldData.WindowY = y;
            }
        }

        private void cmWindowFrame_Standard_Click(object sender, RoutedEventArgs e)
        {
            if (ldData == null) return;
            // Each frame menu item stores the style as an int in ldData, so it is saved with the
            // settings, and applies it at once.
            ldData.WindowFrameStyle = (int)WindowResizeBar.ResizeBar.WindowFrameStyle.STANDARD;
            ChangeWindowStyle();
        }

        private void cmWindowFrame_Frame_Click(object sender, RoutedEventArgs e)
        {
            if (ldData == null) return;
            ldData.WindowFrameStyle = (int)WindowResizeBar.ResizeBar.WindowFrameStyle.FRAME;
            ChangeWindowStyle();
        }

        private void cmWindowFrame_None_Click(object sender, RoutedEventArgs e)
        {
            if (ldData == null) return;
            ldData.WindowFrameStyle = (int)WindowResizeBar.ResizeBar.WindowFrameStyle.NONE;
            ChangeWindowStyle();
        }

        /// <summary>
        /// FRAME and NONE show the window's own close button; any other stored value falls back to
        /// the standard frame and hides that button.
        /// </summary>
        public void ChangeWindowStyle()
        {
            if (ldData == null) return;
            if (ldData.WindowFrameStyle == (int)WindowResizeBar.ResizeBar.WindowFrameStyle.FRAME)
            {
                ucResizeBar.ChangeWindowsFrameStyle(this, WindowResizeBar.ResizeBar.WindowFrameStyle.FRAME);
                ucCloseButton.Visibility = Visibility.Visible;
                ucCloseButton.ShowCloseButton();
                ucCloseButton.HideCloseButton(true);
            }
            else if (ldData.WindowFrameStyle == (int)WindowResizeBar.ResizeBar.WindowFrameStyle.NONE)
            {
                ucResizeBar.ChangeWindowsFrameStyle(this, WindowResizeBar.ResizeBar.WindowFrameStyle.NONE);
                ucCloseButton.Visibility = Visibility.Visible;
                ucCloseButton.ShowCloseButton();
                ucCloseButton.HideCloseButton(true);
            }
            else
            {
                ucResizeBar.ChangeWindowsFrameStyle(this, WindowResizeBar.ResizeBar.WindowFrameStyle.STANDARD);
                ucCloseButton.Visibility = Visibility.Hidden;
                ucCloseButton.HideCloseButton(false);
            }
        }

        /// <summary>
        /// Variant for callers that only need to know whether the dialog was accepted.
        /// </summary>
        bool ChooseChannels()
        {
            bool test = false;
            return ChooseChannels(out test);
        }

        /// <summary>
        /// The dialog works on the shared ldData and writes the server, job and modified-data
        /// choices straight back into the fields through out parameters, which C# requires it to
        /// assign even when it is cancelled. On acceptance, settings are saved only if they
        /// changed, then units and view are refreshed. At startup, false makes the caller close the
        /// window.
        /// </summary>
        bool ChooseChannels(out bool settingsChanged)
        {
            SelectChannels sc = new SelectChannels(dbList, ldData, mainData, serverIpList, primaryServer, secondaryServer, selectedDbIndex, selectedJobIndex, useModifiedData, dictionary);
            sc.Owner = this;
            if (sc.ShowWindow(out selectedDbIndex, out selectedJobIndex, out useModifiedData, out settingsChanged))
            {
                if (settingsChanged)
                {
                    SaveSettings();
                }
                RefreshUnits();
                RefreshView();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Linear scan so that each address appears once; any exception is logged rather than
        /// thrown, so a bad argument cannot stop the constructor.
        /// </summary>
        void AddToserverIpList(string ip)
        {
            try
            {
                bool exists = false;
                foreach (string item in serverIpList)
                {
                    if (ip == item) exists = true;
                }
                if (!exists)
                {
                    serverIpList.Add(ip);
                }
            }
            catch (Exception err)
            {
                MyLog.Write(mainData, "VW.AddToServerIpList: " + err.Message);
            }
        }

        /// <summary>
        /// Filled in Window_Loaded from mainData; the temp settings file uses it as its name.
        /// </summary>
        string settingsFilename = "";

        /// <summary>
        /// Written by Checker.Access in Window_Loaded; valid decides whether the reader thread
        /// starts.
        /// </summary>
        dmslib.Checker.Statuses licStatus = new dmslib.Checker.Statuses();

        /// <summary>
        /// ChooseChannels has already saved and refreshed the view. Raising the flag also makes the
        /// reader thread drop its buffer and reload the new channel list.
        /// </summary>
        private void cmChannels_Click(object sender, RoutedEventArgs e)
        {
            bool test;
            ChooseChannels(out test);
            if (test) channelListChanged = true;
        }

        /// <summary>
        /// Renders the whole window into a bitmap sized to the main grid at 96 dpi, which is one
        /// pixel per device-independent unit, and hands it to the print dialog wrapped in a
        /// uniformly stretched Image.
        /// </summary>
        private void cmPrint_Click(object sender, RoutedEventArgs e)
        {
            double dpi = 96.0;
            double dpi2 = 96.0;
            RenderTargetBitmap capturedBitmap = new RenderTargetBitmap((int)gdMainWindow.ActualWidth, (int)gdMainWindow.ActualHeight, dpi, dpi2, PixelFormats.Pbgra32);
            capturedBitmap.Render(this);

            Image image = new Image();
            image.Stretch = Stretch.Uniform;
            image.Source = capturedBitmap;

            print.PrintDialog1 dlg = new print.PrintDialog1(image, dictionary);
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Same capture as printing, but the bitmap itself goes to the export dialog with the "exp"
        /// argument.
        /// </summary>
        private void cmExport_Click(object sender, RoutedEventArgs e)
        {
            double dpi = 96.0;
            double dpi2 = 96.0;
            RenderTargetBitmap capturedBitmap = new RenderTargetBitmap((int)gdMainWindow.ActualWidth, (int)gdMainWindow.ActualHeight, dpi, dpi2, PixelFormats.Pbgra32);
            capturedBitmap.Render(this);
            var image = capturedBitmap;

            print.ExportDialog dlg = new print.ExportDialog(image, dictionary, "exp");
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        /// <summary>
        /// The dialog edits ldData directly, and the settings are saved whatever the dialog result.
        /// </summary>
        private void cmSettingsAll_Click(object sender, RoutedEventArgs e)
        {
            Settings settings = new Settings(ldData, unitConverter, dictionary);
            settings.Owner = this;
            settings.ShowDialog();
            SaveSettings();
        }

        /// <summary>
        /// Returns the largest id, or -1 for an empty list; for example [3, 7, 5] gives 7. Start
        /// treats -1 as "no data" and restarts its outer loop.
        /// </summary>
        int GetTheHighestValue(List<int> ids)
        {
            int num = -1;
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] > num) num = ids[i];
            }
            return num;
        }

        /// <summary>
        /// Needs a non-empty list because it starts from ids[0]; for example [3, 7, 5] gives 3.
        /// </summary>
        int GetTheLowestValue(List<int> ids)
        {
            int num = ids[0];
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] < num) num = ids[i];
            }
            return num;
        }

        /// <summary>
        /// The background reader. Each pass of the outer loop copies the channel list, so later
        /// edits cannot change a running query, zeroes the per-channel last-read ids, clears the
        /// buffer and clears channelListChanged. The inner loop then polls the database until the
        /// program closes or the channels change.
        /// </summary>
        void Start()
        {
            Thread t = new Thread(() =>
            {
                while (!programClosed)
                {
                    MyLog.Write(mainData, "Start");
                    DB db = new DB(mainData);
                    var ch = Serialization.CopyObject<List<ChannelViewType>>(ldData.channelList);
                    List<int> lastNums = new List<int>();
                    if (lastNums.Count == 0)
                    {
                        // One last-read id per channel, starting at 0, so the first read begins
                        // from the oldest stored rows.
                        for (int j = 0; j < ch.Count; j++) lastNums.Add(0);
                    }
                    int num = 0;
                    lock (data) data.Clear();
                    channelListChanged = false;
                    while (!programClosed)
                    {
                        if (channelListChanged)
                        {
                            break;
                        }

                        // A failed query is retried after 200 without leaving the loop. A highest
                        // id of -1 breaks out, so the outer loop restarts and clears the buffer.
                        if (db.TryReadTopIdsAllChannels(ch, out List<int> nums))
                        {
                            num = GetTheHighestValue(nums);
                            if (num == -1)
                            {
                                Thread.Sleep(200);
                                break;
                            }
                        }
                        else
                        {
                            Thread.Sleep(200);
                            continue;
                        }

                        // Reading only up to the lowest top id means every channel has rows up to
                        // that point, which lets the rows be combined column by column.
                        int num2 = GetTheLowestValue(nums);

                        if (num > 0)
                        {
                            int last = num2;
                            // At most 10000 ids beyond channel 0's last read are requested per
                            // pass. For example, with lastNums[0] = 0 and a lowest top id of
                            // 25000, the read stops at 10000.
                            if (last - lastNums[0] > 10000) last = lastNums[0] + 10000;
                            var b = db.ReadDataAllChannelsIndependent(lastNums, ch, useModifiedData, last, out bool ok, out List<List<DB.DataPoint>> rows);
                            if (b)
                            {
                                if (ok)
                                {
                                    // rows holds one list per channel. Row i takes its timestamp
                                    // from channel 0 and one value from each channel, so every
                                    // channel list must be at least as long as channel 0's.
                                    for (int i = 0; i < rows[0].Count; i++)
                                    {
                                        float[] datarow = new float[ch.Count];
                                        for (int j = 0; j < rows.Count; j++)
                                        {
                                            datarow[j] = rows[j][i].value;
                                        }
                                        lock (data) data.Add(new RecordDataType { dateTime = rows[0][i].dateTime, data = datarow });
                                    }
                                }
                            }
                        }

                        // Polls again after 10 while channel 0 is still behind the lowest top id,
                        // and after 200 once it has caught up.
                        if (lastNums[0] < num2)
                        {
                            Thread.Sleep(10);
                        }
                        else
                        {
                            Thread.Sleep(200);
                        }
                    }
                    MyLog.Write(mainData, "End");
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Takes the latest tension as the new zero for incremental tension, or 0 when no data has
        /// arrived; the lock keeps the reader from changing the list meanwhile.
        /// </summary>
        private void btnResetIncTension_Click(object sender, RoutedEventArgs e)
        {
            lock (data)
            {
                if (data.Count > 0) incTensionOffset = data.Last().data[1];
                else incTensionOffset = 0;
            }
        }

        /// <summary>
        /// Scales the content uniformly by the smaller of the two size ratios against the minimum
        /// size, so nothing is clipped. For example, with MinWidth 800 and a MinHeight of 500, a
        /// 1200×600 window gives 1.5 and 1.2, so the scale is 1.2.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.ActualHeight > 0 && this.ActualWidth > 0)
            {
                double heightCoef = this.ActualHeight / this.MinHeight;
                double widthCoef = this.ActualWidth / this.MinWidth;
                if (heightCoef > widthCoef)
                {
                    gdMainScale.ScaleX = widthCoef;
                    gdMainScale.ScaleY = widthCoef;
                }
                else
                {
                    gdMainScale.ScaleX = heightCoef;
                    gdMainScale.ScaleY = heightCoef;
                }
            }
        }

        /// <summary>
        /// Repeats the enabling checks from RefreshView, then asks for confirmation. The reset
        /// request (prefix, the first channel's connection, ";;;" and its channel name) is sent to
        /// every running process with the server process name, using each process id as the pipe
        /// name and a timeout argument of 100.
        /// </summary>
        private void btnDepthZero_Click(object sender, RoutedEventArgs e)
        {
            if (dbList[selectedDbIndex].jobList[selectedJobIndex].stopJob == DateTime.MinValue)
            {
                //check if first channel contains parameter Total
                if (UnitList.GetFromParameters(ldData.channelList[0].Parameters, "Total", default(UnitList.OutputValueTypes), out object _)
                    || UnitList.GetFromParameters(ldData.channelList[0].Parameters, "DMHTotal", default(UnitList.OutputValueTypes), out object _)
                    )
                {
                    if (MessageBox.Show(dictionary.Translate("DoYouWantToResetChannel") + "'?", dictionary.Translate("Reset Total"), MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        NamedPipes namedPipes = new NamedPipes();
                        Process[] localByName = Process.GetProcessesByName(dmslib.Globals.serverProcessName);
                        foreach (Process process in localByName)
                        {
                            namedPipes.Send(Constants.NP_RESET_TOTAL + ldData.channelList[0].unitConnection + ";;;" + ldData.channelList[0].channelName, process.Id.ToString(), 100);
                        }
                    }
                }
            }
        }
    }
}
