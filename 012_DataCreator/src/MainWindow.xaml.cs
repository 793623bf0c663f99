/*
 * The window reads its startup settings from command-line arguments, loads the main configuration
 * and checks the license. It then reads the job list, units and channels of one database job. The
 * user builds a list of new channels, each defined by a formula that refers to source channels by
 * positional codes such as [U1C2] and to named constants; the list is written to a temp settings
 * file after each edit. Start makes sure a generated channel table and data table exist for the
 * job, then runs a background thread that reads source rows, evaluates every formula and writes
 * the results back. Named pipes let another process activate, close or retarget the window, and
 * messages go out to a pipe named "DMS". The shared state (databases, the two indices,
 * allChannels, newChannels, isStarted) has to be refreshed in order: ReadUnits, then
 * RefreshChannelsDictionary, then any formula check or start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using dmslib;
using dct;
using System.Windows.Media.Effects;

namespace DataCreator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set from the command line; Window_Loaded closes the window when it is still empty, and
        /// its connection string is used for all job, unit and worker reads.
        /// </summary>
        public string primaryServer = "";
        public string secondaryServer = "";
        /// <summary>
        /// Assigned only when the argument names an existing file; an empty value makes
        /// Window_Loaded close the window.
        /// </summary>
        private string dmsConfigFilepath = "";
        /// <summary>
        /// Filled by DB.GetServerList in Window_Loaded and handed to the ReadDatabases dialog when
        /// the user changes job.
        /// </summary>
        private List<ServerIpAndPortType> serverList = new List<ServerIpAndPortType>();
        private List<string> serverIpList = new List<string>();
        public LngDictionary dictionary = new LngDictionary(Application.Current.Resources);
        public MainData mainData = new MainData();
        private string licensePath = "";
        private List<DatabaseType> databases = new List<DatabaseType>();
        /// <summary>
        /// Index into databases; -1 means no database is selected. Together with currentJobIndex it
        /// selects the job whose units and channels are shown.
        /// </summary>
        private int currentDbIndex = -1;
        /// <summary>
        /// Index into the selected database's jobList; -1 means no job matched.
        /// </summary>
        private int currentJobIndex = -1;
        private string connectionString = "";
        /// <summary>
        /// The outer index is the unit position and the inner index is the channel position within
        /// that unit, so element [i][j] carries code [U(i+1)C(j+1)].
        /// </summary>
        private List<List<ChannelWithCodeType>> allChannels = new List<List<ChannelWithCodeType>>();
        private dmslib.UnitConverter unitConverter;
        /// <summary>
        /// Holds the named constants that formulas may use; CheckChannel and the worker thread both
        /// read its constants list.
        /// </summary>
        private DataCreatorSaveType dataCreatorSaves;
        /// <summary>
        /// The user-defined channels. Each list view row holds one of these objects, so the list
        /// and the rows must be changed together.
        /// </summary>
        private List<NewChannelType> newChannels;
        private string currentSettingsFilepath = "";
        /// <summary>
        /// The worker thread in CreateData polls this flag, so clearing it in Stop ends the data
        /// loop after its current row.
        /// </summary>
        private bool isStarted = false;
        /// <summary>
        /// Read by the worker thread for every source row, so toggling the checkbox takes effect
        /// without a restart.
        /// </summary>
        private bool useModifiedData = false;
        /// <summary>
        /// Expected as "serverIp;identifier"; cleared when the identifier matches no job.
        /// </summary>
        private string selectedJob = "";
        /// <summary>
        /// Temp file that receives the current channel list from SaveSettings and is deleted in
        /// Window_Closing.
        /// </summary>
        private string settingsFilepath = "";
        /// <summary>
        /// Filled by Checker.Access; Start refuses to run unless its valid flag is set, which is
        /// separate from the boolean that Access returns.
        /// </summary>
        Checker.Statuses licStatus = new Checker.Statuses();

        /// <summary>
        /// Each argument is matched against the prefixes in the order of the if-chain, so only the
        /// first prefix that matches is applied. A later argument with the same prefix overwrites
        /// an earlier one. An argument that consists of nothing but a prefix is ignored by the
        /// length checks.
        /// </summary>
        public MainWindow()
        {
            if (Environment.GetCommandLineArgs().Length != 0)
            {
                foreach (string str in Environment.GetCommandLineArgs())
                {
                    if (str.StartsWith(Constants.DMSCONFIG))
                    {
                        if (str.Length > Constants.DMSCONFIG.Length)
                        {
                            // Remove strips the prefix; for example, the prefix followed by
                            // C:\cfg\main.cfg leaves C:\cfg\main.cfg.
                            string filepath = str.Remove(0, Constants.DMSCONFIG.Length);
                            if (File.Exists(filepath))
                            {
                                dmsConfigFilepath = filepath;
                            }
                        }
                    }
                    else if (str.StartsWith(Constants.PRIMARYSERVER))
                    {
                        if (str.Length > Constants.PRIMARYSERVER.Length)
                        {
                            try
                            {
                                string primaryServer = str.Remove(0, Constants.PRIMARYSERVER.Length);
                                this.primaryServer = primaryServer;
                            }
                            catch { }
                        }
                    }
                    else if (str.StartsWith(Constants.SECONDARYSERVER))
                    {
                        if (str.Length > Constants.SECONDARYSERVER.Length)
                        {
                            try
                            {
                                string secondaryServer = str.Remove(0, Constants.SECONDARYSERVER.Length);
                                this.secondaryServer = secondaryServer;
                            }
                            catch { }
                        }
                    }
                    else if (str.StartsWith(Constants.CURRENTSETTINGS))
                    {
                        if (str.Length > Constants.CURRENTSETTINGS.Length)
                        {
                            string currentSettingsFilepath = str.Remove(0, Constants.CURRENTSETTINGS.Length);
                            // A settings path to a missing file is dropped, so no channels are
                            // loaded and Start is not called automatically on load.
                            if (File.Exists(currentSettingsFilepath))
                            {
                                this.currentSettingsFilepath = currentSettingsFilepath;
                            }
                        }
                    }
                    else if (str.StartsWith(Constants.SELECTEDJOB))
                    {
                        if (str.Length > Constants.SELECTEDJOB.Length)
                        {
                            // Kept as raw text; Window_Loaded later splits it on ';' and uses it
                            // only when there are exactly two parts.
                            this.selectedJob = str.Remove(0, Constants.SELECTEDJOB.Length);
                        }
                    }
                }
            }
            // Arguments are parsed before the controls are created; the parsing touches only
            // fields.
            InitializeComponent();
        }

        /// <summary>
        /// Runs in this order: configuration and language, the dc.cfg constants, the license, the
        /// server list, the unit converter, job selection, units, channel codes, buttons, the pipe
        /// listener, and finally the optional auto-load and start. The window closes without a
        /// primary server or a configuration file.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(primaryServer)) { Close(); return; }

            if (!string.IsNullOrEmpty(dmsConfigFilepath))
            {
                SaveLoadMainData saveLoadConfigData2 = new SaveLoadMainData();
                mainData = saveLoadConfigData2.Load(dmsConfigFilepath);

                MyLog.Write(mainData, "Program start");

                // The language resources are set before any Translate call below, so every label
                // text comes from the configured language.
                Application.Current.Resources = dictionary.SetLanguage(mainData.language);

                licensePath = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, mainData.licenseFilename);
            }
            else { Close(); return; }

            // dc.cfg holds the constants used in formulas; when the file is absent, a default
            // instance is used instead.
            string dcSaveFilepath = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, "dc.cfg");
            if (File.Exists(dcSaveFilepath))
            {
                dataCreatorSaves = Serialization.DeserializeObject<DataCreatorSaveType>(dcSaveFilepath);
            }
            else dataCreatorSaves = new DataCreatorSaveType();

            newChannels = new List<NewChannelType>();

            bool licOk = false;
            // With a license, a second-level warning shows the expiry date in red, and a
            // first-level warning alone shows it in orange. Without a license the red demo label
            // is shown.
            licOk = Checker.Access(mainData, licensePath, Checker.Options.FUM, out licStatus);
            if (licOk)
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
                    gdDemo.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                lblDemo.Foreground = Brushes.Red;
                lblDemo.Content = dictionary.Translate("DemoMode");
                gdDemo.Visibility = Visibility.Visible;
            }

            serverList = DB.GetServerList(Environment.MachineName, primaryServer, secondaryServer, serverIpList, mainData.SQLServerName);

            //unit converter path
            unitConverter = new dmslib.UnitConverter(Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder, "UnitConverter.txt"));

            // Built for the primary server and reused for the job list, unit reads and the worker
            // thread.
            connectionString = DB.GetConnectionString(primaryServer, mainData);
            // A job passed on the command line is looked up through the primary-server connection
            // string. The IP from the argument is only stored on the new database entry, with
            // mainData.SQLServerName in its port field.
            if (!string.IsNullOrEmpty(selectedJob))
            {
                string serverIp = "";
                string identifier = "";

                char[] delimiters = ";".ToArray();

                string[] values = selectedJob.Split(delimiters);
                // A value that does not split into exactly two parts adds no database entry.
                if (values.Length == 2)
                {
                    serverIp = values[0];
                    identifier = values[1];
                    DatabaseType newDb = new DatabaseType();
                    newDb.ip = serverIp;
                    newDb.port = mainData.SQLServerName;
                    databases.Add(newDb);

                    DB readDatabase = new DB(connectionString, mainData);
                    currentDbIndex = 0;
                    databases[currentDbIndex].jobList = readDatabase.ReadJobList();
                    // izšcemo job glede na formulo, ki smo jo dobili prek konfiguracije
                    currentJobIndex = -1;
                    if (databases[currentDbIndex].jobList.Count > 0) currentJobIndex = databases[currentDbIndex].jobList.FindIndex(x => x.identifier == identifier);
                    // An identifier that matches no job resets both indices to -1 and clears
                    // selectedJob.
                    if (currentJobIndex == -1)
                    {
                        currentDbIndex = -1;
                        selectedJob = "";
                    }
                }
            }
            else
            {
                // Without a job argument, the first job read from the primary server is selected
                // (index 0 of database 0).
                DB readDatabase = new DB(connectionString, mainData);
                List<JobType> jl = readDatabase.ReadJobList();
                databases.Add(new DatabaseType() { ip = primaryServer, port = mainData.SQLDatabaseName, jobList = jl });
                currentDbIndex = 0;
                currentJobIndex = 0;
            }
            // Needs both indices to point at an existing job.
            ucJobName.tbBox.Text = databases[currentDbIndex].jobList[currentJobIndex].name;

            // ReadUnits fills the units and channels of the selected job,
            // RefreshChannelsDictionary builds codes from them, and EnableDisableButtons looks at
            // the list view, so this order must be kept.
            ReadUnits();
            RefreshChannelsDictionary();
            EnableDisableButtons();

            // The pipe name is this process id, so a sender has to know the id to reach this
            // window; only one server instance listens.
            NamedPipe_StartListen(Process.GetCurrentProcess().Id.ToString(), 1);

            settingsFilepath = Path.Combine(mainData.mainDirectoryPath, mainData.LSTempFolder, "dcr.cfg");

            // Auto-load path: channels from the given settings file are merged and validated, and
            // LoadChannelsFromSettings closes the window if any of them do not fit the job.
            if (!string.IsNullOrEmpty(currentSettingsFilepath))
            {
                DMSSaves dmsSaves = Serialization.DeserializeObject<DMSSaves>(currentSettingsFilepath);
                LoadChannelsFromSettings(dmsSaves);
                Start();
            }
        }

        /// <summary>
        /// Confirmation is asked only while data creation runs and channels exist; declining
        /// cancels the close. Every close that goes ahead deletes the temp settings file.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (isStarted && lvInstances.HasItems)
            {
                if (!MyMessageBox.ShowWindow(this, dictionary.Translate("AreYouSureYouWantCloseProgram?"), dictionary.Translate("Close")))
                {
                    e.Cancel = true;
                    return;
                }
            }

            if (File.Exists(settingsFilepath))
            {
                File.Delete(settingsFilepath);
            }
        }

        /// <summary>
        /// Only the channel list is put into the saved object; other DMSSaves members keep their
        /// defaults. This method is called after add, remove, edit and start.
        /// </summary>
        private void SaveSettings()
        {
            DMSSaves dmsSaves = new DMSSaves();
            if (newChannels != null) 
            {
                dmsSaves.newChannels = newChannels;
                Serialization.SerializeObject(settingsFilepath, dmsSaves);
            }
        }

        /// <summary>
        /// Pretty self explaining
        /// </summary>
        /// <param name="namedPipe">Choosen pipe name</param>
        /// <param name="maxNumberOfServerInstances">How many servers can listen on same pipe name (should be always 1)</param>
        private void NamedPipe_StartListen(string namedPipe, int maxNumberOfServerInstances)
        {
            // The events are attached before Listen, so messages that arrive right away still
            // reach the handlers.
            NamedPipes namedPipes = new NamedPipes();
            namedPipes.logMessage += NamedPipe_logMessage;
            namedPipes.PipeMessage += NamedPipe_PipeMessage;
            namedPipes.Listen(namedPipe, maxNumberOfServerInstances);
        }

        /// <summary>
        /// Every branch that touches the window goes through Dispatcher.Invoke. That runs the
        /// action on the UI thread and blocks the pipe handler until it finishes.
        /// </summary>
        private void NamedPipe_PipeMessage(string message)
        {
            if (message == Constants.NP_ACTIVATE_WINDOW)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    // A minimized window is only restored. Any other window is minimized and
                    // restored before Activate.
                    if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                    else
                    {
                        WindowState = WindowState.Minimized;
                        WindowState = WindowState.Normal;
                    }
                    Activate();
                }), null);
            }
            else if (message == Constants.NP_CLOSEWINDOW)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    // Stop clears isStarted so the worker loop ends before the window closes.
                    Stop();
                    Close();
                }), null);
            }
            else if (message.StartsWith(Constants.NP_JOBIDENTIFIER))
            {
                // The prefix is stripped to get a job identifier. The text "Error" is ignored, and
                // nothing happens unless data creation is running.
                if (message.Length > Constants.NP_JOBIDENTIFIER.Length)
                {
                    string identifier = message.Remove(0, Constants.NP_JOBIDENTIFIER.Length);
                    if (identifier != "Error")
                    {
                        if (isStarted)
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                // Stop must run first, because Start returns at once while
                                // isStarted is set. The job list of database 0 is reread and the
                                // matching job's unit list is cleared, so ReadUnits reloads it.
                                // The channel codes are rebuilt before the restart. The existing
                                // formulas are kept, and their codes now refer to the new job's
                                // channels by position.
                                Stop();
                                DB readDatabase = new DB(connectionString, mainData);
                                currentDbIndex = 0;
                                databases[currentDbIndex].jobList = readDatabase.ReadJobList();
                                // izšcemo job glede na formulo, ki smo jo dobili prek konfiguracije
                                currentJobIndex = -1;
                                if (databases[currentDbIndex].jobList.Count > 0) currentJobIndex = databases[currentDbIndex].jobList.FindIndex(x => x.identifier == identifier);
                                ucJobName.tbBox.Text = databases[currentDbIndex].jobList[currentJobIndex].name;
                                databases[currentDbIndex].jobList[currentJobIndex].unitList.Clear();
                                ReadUnits();
                                RefreshChannelsDictionary();
                                Start();
                            }), null);
                        }
                    }
                }
            }
            
            Dispatcher.Invoke(new Action(() =>
            {
            }), null);
        }

        private void NamedPipe_logMessage(string message)
        {
        }

        /// <summary>
        /// A new pipe client is made for each message; it tells the "DMS" process when channels
        /// have been loaded or data creation has started.
        /// </summary>
        private void NamedPipe_SendToDMS(string message)
        {
            NamedPipes namedPipes = new NamedPipes();
            namedPipes.logMessage += NamedPipe_logMessage;
            //send message with 1000 ms timeout
            namedPipes.Send(message, "DMS", 1000);
        }

        /// <summary>
        /// Channel codes are positional within a job, so changing job with channels present first
        /// asks whether to drop them all. Declining leaves everything unchanged; accepting clears
        /// both newChannels and the list view before the new job is read.
        /// </summary>
        private void ucJobName_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (lvInstances.HasItems)
            {
                if (MyMessageBox.ShowWindow(this, dictionary.Translate("DoYouWantToRemoveAllChannelsAndChangeJob?"), dictionary.Translate("Warning!")))
                {
                    newChannels.Clear();
                    lvInstances.Items.Clear();
                    ReadDatabase();
                    RefreshChannelsDictionary();
                }
            }
            else
            {
                ReadDatabase();
                RefreshChannelsDictionary();
            }
        }

        /// <summary>
        /// Codes are refreshed first so the dialog sees the current job's channels. A null result
        /// means the dialog was cancelled, but the buttons and the temp settings are still
        /// refreshed.
        /// </summary>
        private void btnAddNew_Click(object sender, RoutedEventArgs e)
        {
            RefreshChannelsDictionary();
            AddNewFormula window = new AddNewFormula(allChannels, dictionary, mainData, unitConverter, dataCreatorSaves, newChannels);
            window.Owner = this;
            NewChannelType result = window.ShowWindow();
            if (result != null)
            {
                newChannels.Add(result);
                RefreshChannelList();
            }
            EnableDisableButtons();
            SaveSettings();
        }

        /// <summary>
        /// The channel is removed from both newChannels and the list view, so the two stay in step.
        /// </summary>
        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (lvInstances.SelectedIndex != -1)
            {
                ucNewChannelField index = lvInstances.SelectedItem as ucNewChannelField;
                newChannels.Remove(index.newChannel);
                lvInstances.Items.Remove(index);
            }
            EnableDisableButtons();
            SaveSettings();
        }

        /// <summary>
        /// The dialog gets the row's current channel, and its result replaces the channel held by
        /// that row before the row is redrawn.
        /// </summary>
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (lvInstances.SelectedIndex != -1)
            {
                ucNewChannelField index = lvInstances.SelectedItem as ucNewChannelField;
                AddNewFormula window = new AddNewFormula(allChannels, dictionary, mainData, unitConverter, dataCreatorSaves, newChannels);
                window.Owner = this;
                index.newChannel = window.ShowWindow(index.newChannel);
                index.RefreshUC();
                SaveSettings();
            }
        }

        /// <summary>
        /// One row control is rebuilt per channel, in the order of newChannels.
        /// </summary>
        private void RefreshChannelList()
        {
            lvInstances.Items.Clear();
            foreach (NewChannelType newChannel in newChannels)
            {
                ucNewChannelField ucNewChannel = new ucNewChannelField(newChannel);
                lvInstances.Items.Add(ucNewChannel);
            }
        }

        /// <summary>
        /// Saved channel sets live in a "dc" folder under the main directory, created here when
        /// missing. Whatever the dialog returns is merged in by LoadChannelsFromSettings.
        /// </summary>
        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            string directory = Path.Combine(mainData.mainDirectoryPath, "dc");
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            DMSSaves dmsSaves = new DMSSaves();
            LoadSaveWindow2 window = new LoadSaveWindow2(LoadSaveWindow2.LsOption.Load, dmsSaves, dictionary, directory);
            window.Owner = this;
            dmsSaves = window.ShowWindow();
            LoadChannelsFromSettings(dmsSaves);
        }

        /// <summary>
        /// A null channel list beeps and returns. Otherwise loaded channels are merged by name, so
        /// existing [A, B] plus loaded [B, C] gives [A, B, C]. Every channel, old and new, is then
        /// checked against the current job's codes and constants. If any fail, a warning is shown,
        /// the "DMS" pipe is notified and the window closes.
        /// </summary>
        private void LoadChannelsFromSettings(DMSSaves dmsSaves)
        {
            List<NewChannelType> loadedNewChannels = dmsSaves.newChannels;

            if (loadedNewChannels == null)
            {
                System.Console.Beep();
                return;
            }

            foreach (NewChannelType channel in loadedNewChannels)
            {
                if (!newChannels.Exists(x => x.name == channel.name)) newChannels.Add(channel);
            }

            if (newChannels != null)
            {
                if (newChannels.Count > 0)
                {
                    int c = newChannels.Count;
                    // The loop runs backwards so RemoveAt does not shift entries that are still to
                    // be checked. For example, three channels where one uses [U5C1] in a job with
                    // four units end with c = 3 and a count of 2, which leads to the warning and
                    // the close.
                    for (int i = newChannels.Count - 1; i >= 0; i--)
                    {
                        if (!CheckChannel(newChannels[i], allChannels, dataCreatorSaves)) newChannels.RemoveAt(i);
                    }
                    if (c != newChannels.Count)
                    {
                        if (newChannels.Count > 0) MessageBox.Show(dictionary.Translate("CannotFindSomeLoadedChannelsInChosenJob") + "!", dictionary.Translate("Warning!"));
                        else MessageBox.Show(dictionary.Translate("CannotFindLoadedChannelsInChosenJob!"), dictionary.Translate("Warning!"));
                        NamedPipe_SendToDMS(Constants.NP_DATACREATOR_LOADED);
                        Close();
                        return;
                    }
                    // The list view is rebuilt only when every channel passed.
                    RefreshChannelList();
                }
            }
            EnableDisableButtons();
        }

        /// <summary>
        /// The current channel list goes to the save dialog, which writes it into the "dc" folder.
        /// Buttons are refreshed afterwards because Load depends on files existing there.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string directory = Path.Combine(mainData.mainDirectoryPath, "dc");
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            DMSSaves dmsSaves = new DMSSaves();
            dmsSaves.newChannels = newChannels;
            LoadSaveWindow2 window = new LoadSaveWindow2(LoadSaveWindow2.LsOption.Save, dmsSaves, dictionary, directory);
            window.Owner = this;
            window.ShowWindow();
            EnableDisableButtons();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            Start();
        }

        /// <summary>
        /// Does nothing when already running or when the license is not valid. isStarted is set
        /// before the worker starts because the worker loop runs only while it is true.
        /// </summary>
        private void Start()
        {
            if (isStarted) return;
            if (!licStatus.valid)
            {
                MessageBox.Show(dictionary.Translate("NotAvailableInDemoMode!"), dictionary.Translate("DemoMode"));
                return;
            }

            isStarted = true;
            btnStart.Background = Brushes.Green;
            btnStop.Background = Brushes.LightGray;

            // The source channels whose codes appear in any formula. CreateTableInDatabase and
            // CreateData take the job identifier from its first element, so at least one formula
            // must reference a source code.
            List<ChannelWithCodeType> usedChannels = GetUsedChannelList(allChannels, newChannels);
            foreach (ucNewChannelField ucNewChannel in lvInstances.Items)
            {
                ucNewChannel.ResetCounter();
            }

            CreateTableInDatabase(usedChannels, newChannels);
            NamedPipe_SendToDMS(Constants.NP_DATACREATOR_LOADED);
            CreateData(usedChannels, newChannels);
            SaveSettings();

            // After one second, a background task minimizes the window through the dispatcher.
            Task tsk = new Task(new Action(() =>
            {
                Thread.Sleep(1000);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    WindowState = WindowState.Minimized;
                }));
            }));
            tsk.Start();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            Stop();
        }

        /// <summary>
        /// Stop only clears the flag and recolors the buttons. The worker thread notices the flag
        /// at its next check and leaves its loop; it is not waited for.
        /// </summary>
        private void Stop()
        {
            isStarted = false;
            btnStart.Background = Brushes.LightGray;
            btnStop.Background = Brushes.Red;
        }

        /// <summary>
        /// The previous indices are kept so that a cancelled dialog, which returns -1, restores the
        /// old selection. The unit list is cleared even for the same job, so ReadUnits always
        /// reloads it.
        /// </summary>
        private void ReadDatabase()
        {
            int lastJobId = currentJobIndex;
            int lastDbId = currentDbIndex;
            string lastJobName = databases[currentDbIndex].jobList[currentJobIndex].name;

            ReadDatabases window = new ReadDatabases(databases, serverList, mainData, dictionary);
            databases = window.ShowWindow(this, out currentDbIndex, out currentJobIndex);
            if (currentDbIndex == -1 || currentJobIndex == -1)
            {
                currentDbIndex = lastDbId;
                currentJobIndex = lastJobId;
            }
            ucJobName.tbBox.Text = databases[currentDbIndex].jobList[currentJobIndex].name;
            databases[currentDbIndex].jobList[currentJobIndex].unitList.Clear();
            ReadUnits();
        }

        /// <summary>
        /// The unit list works as a cache: units and channels are read only when the job has no
        /// units loaded. For each unit the channels are read by unit connection. Each channel's
        /// unitOrigin is looked up in a converter built from the database's "UnitConverter" table,
        /// not the file-based field, and on a match unitUser is set from ExcludeTranslation.
        /// </summary>
        private void ReadUnits()
        {
            if (databases[currentDbIndex].jobList[currentJobIndex].unitList.Count == 0)
            {
                DB readDatabase = new DB(connectionString, mainData);
                List<UnitType> ult = readDatabase.ReadUnitList(databases[currentDbIndex].jobList[currentJobIndex].identifier, dictionary);
                dmslib.UnitConverter unitConverter = new dmslib.UnitConverter(connectionString, mainData.SQLDatabaseName, "UnitConverter");

                databases[currentDbIndex].jobList[currentJobIndex].unitList = ult;
                foreach (UnitType unit in databases[currentDbIndex].jobList[currentJobIndex].unitList)
                {
                    List<ChannelType> cl = readDatabase.ReadChannelList(databases[currentDbIndex].jobList[currentJobIndex].identifier, unit.connection, dictionary);

                    dmslib.UnitConverter.unitType tmp = new dmslib.UnitConverter.unitType();
                    foreach (ChannelType channel in cl)
                    {
                        if (unitConverter.TryGetUnitParameters(channel.unitOrigin, out tmp)) channel.unitUser = dictionary.ExcludeTranslation(tmp.nameUser, channel.unitUser);
                        unit.channelList = cl;
                    }
                }
            }
        }

        /// <summary>
        /// Codes come from positions and are one-based, so the third channel of the second unit
        /// becomes [U2C3]. Each entry copies the server, job, unit and channel names and the A0,
        /// B0, A1 and B1 values, and starts with value 0 and isUsed false. Changing the order of
        /// units or channels changes what saved formulas refer to.
        /// </summary>
        private void RefreshChannelsDictionary()
        {
            allChannels.Clear();
            DatabaseType db = databases[currentDbIndex];
            JobType job = db.jobList[currentJobIndex];
            for (int i = 0; i < job.unitList.Count; i++)
            {
                UnitType unit = job.unitList[i];
                allChannels.Add(new List<ChannelWithCodeType>());
                for (int j = 0; j < unit.channelList.Count; j++)
                {
                    ChannelType channel = unit.channelList[j];

                    string code = "[N.A.]";
                    code = "[U" + (i + 1) + "C" + (j + 1) + "]";

                    allChannels[i].Add(new ChannelWithCodeType()
                    {
                        code = code,
                        value = 0.0,
                        isUsed = false,
                        channel = new ChannelViewType()
                        {
                            serverIp = db.ip,
                            serverPort = db.port,
                            serverRoleInSystem = job.roleInSystem,
                            jobName = job.name,
                            identifier = job.identifier,
                            unitConnection = unit.connection,
                            unitName = unit.name,
                            unitNameUser = unit.nameUser,
                            channelName = channel.name,
                            channelUnitName = channel.unit,
                            channelNameUser = channel.nameUser,
                            channelUnitNameUser = channel.unitUser,
                            A0 = channel.A0,
                            B0 = channel.B0,
                            A1 = channel.A1,
                            B1 = channel.B1
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Each parameter in the formula must be a number, a channel code from any unit, or a
        /// constant name. The first parameter that is none of these returns false, and a formula
        /// with no parameters passes.
        /// </summary>
        private bool CheckChannel(NewChannelType newChannel, List<List<ChannelWithCodeType>> allChannels, DataCreatorSaveType dataCreatorSaves)
        {
            string[] parameters = MathParser.GetAllParameters(newChannel.formula);
            bool ok = true;
            foreach (string parameter in parameters)
            {
                ok = false;
                if (ConvertDouble.TryConvertToDouble(parameter, out double value)) ok = true;

                if (!ok)
                {
                    foreach (List<ChannelWithCodeType> channels in allChannels)
                    {
                        if (channels.Exists(x => x.code == parameter))
                        {
                            ok = true;
                        }
                    }
                }
                if (!ok)
                {
                    if (dataCreatorSaves.constants.Exists(x => x.name == parameter))
                    {
                        ok = true;
                    }
                }

                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A channel counts as used when its code is a substring of any formula. The brackets keep
        /// [U1C1] from matching inside [U1C11]. Channels are visited unit by unit and are added
        /// once each. CreateData binds the values it reads to codes by position in this list, so
        /// the order matters.
        /// </summary>
        private List<ChannelWithCodeType> GetUsedChannelList(List<List<ChannelWithCodeType>> allChannels, List<NewChannelType> newChannels)
        {
            List<ChannelWithCodeType> usedChannels = new List<ChannelWithCodeType>();
            foreach (List<ChannelWithCodeType> channels in allChannels)
            {
                foreach (ChannelWithCodeType channel in channels)
                {
                    foreach (NewChannelType newChannel in newChannels)
                    {
                        if (newChannel.formula.Contains(channel.code))
                        {
                            if (!usedChannels.Exists(x => x == channel))
                                usedChannels.Add(channel);
                        }
                    }
                }
            }

            return usedChannels;
        }

        /// <summary>
        /// Same substring test for a single formula. Each channel is visited once, so no duplicate
        /// check is needed.
        /// </summary>
        public static List<ChannelWithCodeType> GetCodesFromFormula(string formula, List<List<ChannelWithCodeType>> allChannels)
        {
            List<ChannelWithCodeType> usedChannels = new List<ChannelWithCodeType>();
            foreach (List<ChannelWithCodeType> channels in allChannels)
            {
                foreach (ChannelWithCodeType channel in channels)
                {
                    if (formula.Contains(channel.code)) usedChannels.Add(channel);
                }
            }

            return usedChannels;
        }

        /// <summary>
        /// Uses DB.GetConnectionString(mainData) rather than the field. The channel table is
        /// created with all names, or only missing names are inserted. The data table is then
        /// created with those columns, or missing columns are added. Finally the generated unit is
        /// registered when the job lacks it. Any failing call returns false at once, and earlier
        /// steps stay in place. Channels removed from newChannels are never dropped from the
        /// tables.
        /// </summary>
        private bool CreateTableInDatabase(List<ChannelWithCodeType> usedChannels, List<NewChannelType> newChannels)
        {
            string connectionString = DB.GetConnectionString(mainData);
            DB db = new DB(connectionString, mainData);

            string identifier = usedChannels[0].channel.identifier;
            string unitId = Constants.GENERATED_TABLE_ID;

            bool tableOfDataExist = false;
            bool tableOfChannelExist = false;

            string dataTableName = DB.GetDataTableName(identifier, unitId);
            string channelTableName = DB.GetChannelTableName(identifier, unitId);

            List<ChannelListType> channelList = new List<ChannelListType>();
            foreach (NewChannelType newChannel in newChannels)
            {
                channelList.Add(new ChannelListType() { name = newChannel.name, unit = newChannel.unit });
            }

            if (!db.CheckIfTableExists(channelTableName, ref tableOfChannelExist)) return false;
            if (!tableOfChannelExist)
            {
                if (!db.CreateChannelTable(identifier, unitId)) return false;
                foreach (ChannelListType channel in channelList)
                {
                    if (!db.InsertIntoChannelNamesTable(identifier, unitId, channel)) return false;
                }
            }
            else
            {
                List<ChannelType> currenctChannelList = db.ReadChannelList(identifier, unitId, dictionary);
                foreach (ChannelListType channel in channelList)
                {
                    if (!currenctChannelList.Exists(x => x.name == channel.name))
                    {
                        if (!db.InsertIntoChannelNamesTable(identifier, unitId, channel)) return false;
                    }
                }
            }

            if (!db.CheckIfTableExists(dataTableName, ref tableOfDataExist)) return false;
            if (!tableOfDataExist)
            {
                if (!db.CreateDataTable(identifier, unitId, channelList)) return false;
            }
            else
            {
                List<string> columnNames = db.ReadColumnNames(dataTableName);
                foreach (ChannelListType channel in channelList)
                {
                    if (!columnNames.Exists(x => x == channel.name))
                    {
                        if (!db.AddColumnInTable(dataTableName, channel.name)) return false;
                    }
                }
            }

            List<UnitType> unitList = db.ReadUnitList(identifier, dictionary);
            if (!unitList.Exists(x => x.connection == unitId))
            {
                // The user name is the five-character language code, a colon, the translated unit
                // name and a trailing comma.
                UnitListType unit = new UnitListType() { id = unitId, name = Constants.GENERATED_UNIT_NAME, nameUser = dictionary.inFiveCHarLanguage + ":" + dictionary.Translate(Constants.GENERATED_UNIT_NAME) + ",", channelListFilename = "" };
                if (!db.InsertIntoUnitListTable(identifier, unit)) return false;
            }

            return true;
        }

        /// <summary>
        /// The source channel descriptions are copied in usedChannels order before the thread
        /// starts, so the values read line up with their codes.
        /// </summary>
        private void CreateData(List<ChannelWithCodeType> usedChannels, List<NewChannelType> newChannels)
        {
            JobType currJob = databases[currentDbIndex].jobList[currentJobIndex];
            string identifier = usedChannels[0].channel.identifier;
            string unitId = Constants.GENERATED_TABLE_ID;
            string dataTableName = DB.GetDataTableName(identifier, unitId);

            List<ChannelViewType> channels = new List<ChannelViewType>();
            foreach (ChannelWithCodeType usedChannel in usedChannels)
            {
                channels.Add(usedChannel.channel);
            }

            Thread task = new Thread(new ThreadStart(delegate
            {
                DB readDatabase = new DB(connectionString, mainData);

                string channelNamesString = "";
                List<string> names = new List<string>();
                foreach (NewChannelType newChannel in newChannels)
                {
                    names.Add(newChannel.name);
                    // previousValue is reset so each run starts from 0 for formulas that use the
                    // last result.
                    newChannel.previousValue = 0;
                }
                channelNamesString = readDatabase.PrepareChannelNamesString(names, true);

                MathParser mathParser = new MathParser();

                // Rows are tracked by id. At the start, lastId -1 is below maxId 0, so the first
                // pass reads right away, and each read also returns the current maximum id.
                int lastId = -1;
                List<float> valueList = new List<float>();
                DateTime dateTime;
                int newId = -1;
                int maxId = 0;

                while (isStarted)
                {
                    // At most 200 rows are processed before the sleep, which caps each batch.
                    int maxReadCount = 200;
                    if (lastId >= maxId)
                    {
                        // Once caught up, the highest source id is queried. If it has dropped
                        // below lastId, for example after source rows were deleted, reading starts
                        // again from -1.
                        maxId = readDatabase.ReadTheHighestId(channels);//want to know do we need to wait for new values or should we read old
                        if (maxId < lastId) lastId = -1;
                    }
                    while (isStarted && lastId < maxId && maxReadCount > 0 && readDatabase.ReadDataLineAllChannels(lastId, channels, useModifiedData, out valueList, out dateTime, out newId, out maxId))
                    {
                        maxReadCount--;
                        lastId = newId;

                        mathParser.Parameters.Clear();
                        int k = 0;
                        foreach (float value in valueList)
                        {
                            // valueList[k] is bound to usedChannels[k].code, so the read must
                            // return values in the order of the channels list.
                            mathParser.Parameters.Add(usedChannels[k].code, value);
                            k++;
                        }
                        foreach (ConstantType constant in dataCreatorSaves.constants)
                        {
                            mathParser.Parameters.Add(constant.name, constant.value);
                        }

                        float[] values = new float[newChannels.Count];
                        try
                        {
                            // Formulas are evaluated in list order, and each one gets its own
                            // previous result. A failed calculation stores 0, logs the
                            // description, and that 0 becomes the next previousValue.
                            for (int i = 0; i < newChannels.Count; i++)
                            {
                                double result = 0;
                                string resultDescription = "";
                                if (mathParser.Calculate(newChannels[i].formula, out result, out resultDescription, newChannels[i].previousValue)) values[i] = (float)result;
                                else
                                {
                                    values[i] = 0f;
                                    MyLog.Write(mainData, "CreateData: " + resultDescription);
                                }
                                newChannels[i].previousValue = values[i];
                            }
                            string dataString = readDatabase.PrepareDataString(dateTime, values);
                            // The result row is written under the source row id lastId, so the
                            // generated table keeps the same ids as the source. The row counters
                            // are updated only after a successful write.
                            if (readDatabase.AddOrUpdatePointInDatabase(lastId, channelNamesString, dateTime, values, dataTableName))
                            {
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    foreach (ucNewChannelField ucNewChannel in lvInstances.Items)
                                    {
                                        ucNewChannel.SentData(lastId);
                                    }
                                }), null);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception is logged and the loop moves on to the next row, so one
                            // bad row does not stop data creation.
                            MyLog.Write(mainData, "CreateData: " + ex.Message);
                        }
                    }
                    // The thread sleeps 50 ms when caught up with the source and 10 ms between
                    // batches otherwise.
                    if (lastId == maxId) Thread.Sleep(50);
                    else Thread.Sleep(10);
                }
            }));
            // As a background thread it does not keep the process alive after the window closes.
            task.IsBackground = true;
            task.Start();
        }

        /// <summary>
        /// A default DateTime counts as failure. On an exception the error is logged, datetime is
        /// set to the current time and false is returned.
        /// </summary>
        private bool ReadDateTime(ExportData ed, DB dbReader, int dataTableIndex, int recordId, out DateTime datetime)
        {
            try
            {
                datetime = dbReader.ReadDateTime(ed.dataTablesInfo[dataTableIndex].dataTableName, recordId);

                if (datetime != default(DateTime)) return true;
                else return false;
            }
            catch (Exception ex)
            {
                MyLog.Write(mainData, "ReadDateTime: " + ex.Message);
                datetime = DateTime.Now;
                return false;
            }
        }

        /// <summary>
        /// useModifiedData selects between the modified and the original reader. A null line or an
        /// exception gives false and null data, and the exception is logged.
        /// </summary>
        private bool ReadDataLine(ExportData ed, DB dbReader, int dataTableIndex, int recordId, out float[] data)
        {
            try
            {

                if (useModifiedData) data = dbReader.ReadModifiedDataLine(ed.dataTablesInfo[dataTableIndex].dataTableName, recordId, ed.dataTablesInfo[dataTableIndex].channels);
                else data = dbReader.ReadDataLine(ed.dataTablesInfo[dataTableIndex].dataTableName, recordId, ed.dataTablesInfo[dataTableIndex].channels);

                if (data != null) return true;
                else return false;
            }
            catch (Exception ex)
            {
                MyLog.Write(mainData, "ReadDataLine: " + ex.Message);
                data = null;
                return false;
            }
        }

        private void cbShowModifiedData_Checked(object sender, RoutedEventArgs e)
        {
            useModifiedData = true;
        }

        private void cbShowModifiedData_Unchecked(object sender, RoutedEventArgs e)
        {
            useModifiedData = false;
        }

        /// <summary>
        /// Start needs at least one channel. Load also needs saved files in the "dc" folder, no
        /// running creation and a job name. Save needs at least one channel.
        /// </summary>
        private void EnableDisableButtons()
        {
            if (lvInstances.HasItems)
            {
                btnStart.IsEnabled = true;
                btnStart.Opacity = 1.0;
            }
            else
            {
                btnStart.IsEnabled = false;
                btnStart.Opacity = 0.5;
            }

            string directory = Path.Combine(mainData.mainDirectoryPath, "dc");
            bool filesExist = false;
            if (Directory.Exists(directory))
            {
                if (Directory.GetFiles(directory).Length > 0) filesExist = true;
            }
            if (filesExist && !isStarted && ucJobName.tbBox.Text != "") btnLoad.IsEnabled = true;
            else btnLoad.IsEnabled = false;

            if (lvInstances.HasItems) btnSave.IsEnabled = true;
            else btnSave.IsEnabled = false;
        }
    }
}
