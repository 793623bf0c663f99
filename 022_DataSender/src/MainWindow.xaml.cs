/*
 * Runs a WPF window that picks measurement channels and a database job, then drives one or more
 * data-sender instances that send those channels' data. Window_Loaded reads the config, checks the
 * license and server list, and gets the channel list from a channel dialog, saved files or a
 * settings file named on the command line. It then starts a named-pipe listener and writes a
 * working copy of the settings. Every sender row in lvInstances wraps a DataSenderPort bound to
 * the chosen job, and ChangeState pushes the window's started, paused or stopped state to each
 * port. Most user actions end in SaveSettings, so the working copy follows dsData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DataSender;
using MessageBox = System.Windows.MessageBox;
using System.IO;
using dmslib;
using dct;
using System.Net.NetworkInformation;
using System.Windows.Media;
using static dmslib.Checker;
using System.Windows.Input;

namespace DataSender
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    using Path = System.IO.Path;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Window-wide sending state. ChangeState forwards it to every port, and
        /// EnableDisableButtons maps it to button colours and availability; waitingForData is not
        /// handled by either of them.
        /// </summary>
        private enum DataSenderState { started, paused, waitingForData, stopped };

        /// <summary>
        /// Set from a command-line argument, or to the local machine name in data-repeater mode;
        /// used to build the server list and the connection string for a preselected job.
        /// </summary>
        public string primaryServer = "";
        public string secondaryServer = "";

        /// <summary>
        /// Path of the main config file; the window closes at load if this is still empty.
        /// </summary>
        private string dmsConfigFilepath = "";
        private List<ServerIpAndPortType> serverList = new List<ServerIpAndPortType>();
        private List<string> serverIpList = new List<string>();
        public LngDictionary dictionary = new LngDictionary(Application.Current.Resources);
        public MainData mainData = new MainData();
        private string licensePath = "";

        private List<DatabaseType> databases = new List<DatabaseType>();
        /// <summary>
        /// Index into databases of the chosen database; -1 means none is chosen, and adding
        /// instances or mapping channels is then skipped.
        /// </summary>
        private int currentDbIndex = -1;
        /// <summary>
        /// Index of the chosen job inside databases[currentDbIndex].jobList; -1 means none is
        /// chosen.
        /// </summary>
        private int currentJobIndex = -1;
        /// <summary>
        /// Mirrors cbExportModifiedData and is passed by value into each new DataSenderPort, so a
        /// change affects only ports created afterwards.
        /// </summary>
        private bool exportModifiedData = false;
        private DataSenderState state = DataSenderState.stopped;

        /// <summary>
        /// Channel list, sender configurations and sender settings; this is what SaveSettings
        /// serializes and what a settings file restores.
        /// </summary>
        public DSData dsData = new DSData();

        /// <summary>
        /// True when a PERIOD argument was given. It switches the window to the fixed local config,
        /// disables settings saving and forces SendOnlyNewData off.
        /// </summary>
        private bool dataRepeater = false;
        private int dataRepeaterPeriod = 0;

        /// <summary>
        /// How many important digits from left will be taken to account when new number is written to disk.
        /// This means. If nrOfImportantDigits = 1 then previous value 22.33 and current value 22.24 will not considiered different, because only first digits will be compared 2 = 2.
        /// </summary>
        int nrOfImportantDigits = 6;

        /// <summary>
        /// Filled by Checker.Access in Window_Loaded; Start refuses to run while its valid flag is
        /// false.
        /// </summary>
        private Checker.Statuses licStatus = new Checker.Statuses();

        /// <summary>
        /// Settings file given on the command line; when set, loading skips the channel dialogs and
        /// sending starts automatically.
        /// </summary>
        private string currentSettingsFilepath = "";
        /// <summary>
        /// Working copy of dsData under the LS temp folder, rewritten by SaveSettings and deleted
        /// in Window_Closing.
        /// </summary>
        private string settingsFilepath = "";

        /// <summary>
        /// Optional preselected job as "ip;identifier", resolved in Window_Loaded and cleared when
        /// no job matches.
        /// </summary>
        private string selectedJob = "";

        /// <summary>
        /// Set when the DMS pipe asks the window to close, so that Stop and Window_Closing skip
        /// their confirmation prompts.
        /// </summary>
        private bool forceClose = false;

        #region Initialize

        public MainWindow()
        {
            // Each argument is matched by prefix, and the first matching branch wins. The prefix
            // is stripped and the rest is used as the value. Arguments that equal a prefix
            // exactly, or that match none, are ignored.
            if (Environment.GetCommandLineArgs().Length > 0)
            {
                foreach (string commandLineArg in Environment.GetCommandLineArgs())
                {
                    if (commandLineArg.StartsWith(Constants.DMSCONFIG))
                    {
                        if (commandLineArg.Length > Constants.DMSCONFIG.Length)
                        {
                            // Remove(0, n) strips the prefix, so an argument equal to the prefix
                            // followed by a path yields just that path; a path that does not exist
                            // is dropped.
                            string tmpStr = commandLineArg.Remove(0, Constants.DMSCONFIG.Length);
                            if (File.Exists(tmpStr))
                            {
                                dmsConfigFilepath = tmpStr;
                            }
                        }
                    }
                    else if (commandLineArg.StartsWith(Constants.PRIMARYSERVER))
                    {
                        if (commandLineArg.Length > Constants.PRIMARYSERVER.Length)
                        {
                            try
                            {
                                string tmpStr = commandLineArg.Remove(0, Constants.PRIMARYSERVER.Length);
                                primaryServer = tmpStr;
                            }
                            catch
                            { }
                        }
                    }
                    else if (commandLineArg.StartsWith(Constants.SECONDARYSERVER))
                    {
                        if (commandLineArg.Length > Constants.SECONDARYSERVER.Length)
                        {
                            try
                            {
                                string tmpStr = commandLineArg.Remove(0, Constants.SECONDARYSERVER.Length);
                                secondaryServer = tmpStr;
                            }
                            catch
                            { }
                        }
                    }
                    else if (commandLineArg.StartsWith(Constants.CURRENTSETTINGS))
                    {
                        if (commandLineArg.Length > Constants.CURRENTSETTINGS.Length)
                        {
                            string tmpStr = commandLineArg.Remove(0, Constants.CURRENTSETTINGS.Length);
                            if (File.Exists(tmpStr))
                            {
                                currentSettingsFilepath = tmpStr;
                            }
                        }
                    }
                    else if (commandLineArg.StartsWith(Constants.SELECTEDJOB))
                    {
                        if (commandLineArg.Length > Constants.SELECTEDJOB.Length)
                        {
                            selectedJob = commandLineArg.Remove(0, Constants.SELECTEDJOB.Length);
                        }
                    }
                    else if (commandLineArg.StartsWith("PERIOD"))
                    {
                        if (commandLineArg.Length > "PERIOD".Length)
                        {
                            // The text after "PERIOD" is parsed as an int, e.g. "PERIOD30" gives
                            // dataRepeaterPeriod 30; Convert.ToInt32 throws on text that is not a
                            // number.
                            var strPeriod = commandLineArg.Remove(0, "PERIOD".Length);
                            dataRepeaterPeriod = Convert.ToInt32(strPeriod);
                            dataRepeater = true;
                        }
                    }
                }
            }

            // InitializeComponent runs after argument parsing, so the fields set above are in
            // place before any XAML-triggered handler such as Window_Loaded.
            InitializeComponent();
        }

        /// <summary>
        /// True only when a and b differ by exactly one in either direction: (5,4) and (4,5) give
        /// true, while (5,5) and (5,7) give false.
        /// </summary>
        private bool IsDifferenceEqualOne(int a, int b)
        {
            if (a - b == 1) return true;
            else if (b - a == 1) return true;
            else return false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Repeater mode ignores any DMSCONFIG or PRIMARYSERVER argument and uses the fixed
            // config under Constants.DMS_MAIN_FOLDER with this machine as primary server.
            if (dataRepeater)
            {
                dmsConfigFilepath = Path.Combine(Constants.DMS_MAIN_FOLDER, "cfg", "dms.cfg");
                primaryServer = Environment.MachineName;
            }

            // mainData must be loaded first, because the language, license path, settings path and
            // server list below are all derived from it.
            if (!string.IsNullOrEmpty(dmsConfigFilepath))
            {
                SaveLoadMainData saveLoadMainData = new SaveLoadMainData();
                mainData = saveLoadMainData.Load(dmsConfigFilepath);

                MyLog.Write(mainData, "Program start");

                Application.Current.Resources = dictionary.SetLanguage(mainData.language);
                licensePath = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, mainData.licenseFilename);
            }
            else
            {
                this.Close();
                return;
            }
            // Fixed name inside the temp folder, so every instance started from the same main
            // directory writes to the same working-copy path.
            settingsFilepath = Path.Combine(mainData.mainDirectoryPath, mainData.LSTempFolder, "dsr.cfg");

            bool checkRes = false;
            checkRes = Checker.Access(mainData, licensePath, Checker.Options.CheckAll, out licStatus);
            // A valid license with warning2 shows the expiry date in red, one with only warning1
            // shows it in orange, and one with neither hides the banner. A failed check shows the
            // demo text instead.
            if (checkRes == true)
            {
                if (licStatus.warning1 == true || licStatus.warning2 == true)
                {
                    if (licStatus.warning2 == true)
                    {
                        lblDemo.Foreground = Brushes.Red;
                    }
                    else
                    {
                        lblDemo.Foreground = Brushes.Orange;
                    }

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

            // The resulting server list is later handed to the ReadDatabases and SelectingChannels
            // dialogs for choosing a database.
            serverList = DB.GetServerList(Environment.MachineName, primaryServer, secondaryServer, serverIpList, mainData.SQLServerName);

            string LSTempFileFolder = Path.Combine(mainData.mainDirectoryPath, "ds");
            bool isLSTempFilesInFolder = false;
            // The two flags tell ChooseChannels whether saved sender files in the "ds" folder and
            // saved channel folders in LSFolder exist, so that it offers only the sources that
            // have content.
            if (Directory.Exists(LSTempFileFolder)) if (Directory.GetFiles(LSTempFileFolder).Length > 0) isLSTempFilesInFolder = true;

            string LSDirPath = Path.Combine(mainData.mainDirectoryPath, mainData.LSFolder);
            bool isDMSSvaesFilesInFolder = false;
            if (Directory.Exists(LSDirPath)) if (Directory.GetDirectories(LSDirPath).Length > 0) isDMSSvaesFilesInFolder = true;

            // With no settings file the user picks a channel source. LoadChannels opens channel
            // selection, and LoadSave merges saved channel lists. LSTempFile restores a saved
            // sender setup, and any other answer closes the window.
            if (string.IsNullOrEmpty(currentSettingsFilepath))
            {
                ChooseChannels cc2 = new ChooseChannels(dictionary);
                cc2.Owner = this;
                var res = cc2.ShowWindow(true, isDMSSvaesFilesInFolder, true, isLSTempFilesInFolder);
                if (res == ChooseChannels.Option.LoadChannels)
                {
                    ReadDatabase();
                }
                else if (res == ChooseChannels.Option.LoadSave)
                {
                    var loadSaveTempWindow = new LoadSaveWindow(mainData, dictionary);
                    loadSaveTempWindow.Owner = this;
                    List<string> filenames = loadSaveTempWindow.ShowWindow();
                    // An empty file selection is treated as a cancel and closes the window.
                    if (filenames.Count == 0)
                    {
                        Close();
                        return;
                    }
                    foreach (string filename in filenames)
                    {
                        // Only files whose names start with "chv" or "dgv" and end in ".cfg" are
                        // read. A channel already present with the same unitName and channelName
                        // pair is skipped, so overlapping files add each channel once.
                        if ((Path.GetFileName(filename).StartsWith("chv") || Path.GetFileName(filename).StartsWith("dgv")) && Path.GetExtension(filename) == ".cfg")
                        {
                            LDData ldData = Serialization.DeserializeObject<LDData>(filename);
                            foreach (var channel in ldData.channelList)
                            {
                                bool isAlreadyInChannelList = false;
                                foreach (var ch in dsData.channelList)
                                {
                                    if (ch.unitName == channel.unitName && ch.channelName == channel.channelName)
                                    {
                                        isAlreadyInChannelList = true;
                                        break;
                                    }
                                }
                                if (isAlreadyInChannelList == false)
                                    dsData.channelList.Add(channel);
                            }
                        }
                    }

                    if (dsData != null)
                    {
                        // True makes ReadDatabase2 show the database and job dialog before mapping
                        // the merged channels.
                        ReadDatabase2(true);
                    }
                }
                else if (res == ChooseChannels.Option.LSTempFile)
                {
                    DMSSaves dMSSaves = new DMSSaves();
                    var lsTempWindow = new LoadSaveWindow2(LoadSaveWindow2.LsOption.Load, dMSSaves, dictionary, LSTempFileFolder);
                    lsTempWindow.Owner = this;
                    dMSSaves = lsTempWindow.ShowWindow();
                    // dsData is replaced by whatever the dialog returned; a null result is taken
                    // as a cancel and closes the window.
                    dsData = dMSSaves.dsData;

                    if (dsData != null)
                    {
                        ReadDatabase2(true);
                    }
                    else
                    {
                        Close();
                        return;
                    }
                }
                else
                {
                    Close();
                    return;
                }
            }
            else
            {
                MyLog.Write(mainData, "Reading settings file");
                DMSSaves dmsSaves = Serialization.DeserializeObject<DMSSaves>(currentSettingsFilepath);
                // A file that does not deserialize ends loading here, before buttons, channel list
                // and pipe listener are set up.
                if (dmsSaves == null) return;
                dsData = dmsSaves.dsData;

                if (dsData != null)
                {
                    // A preselected job is split on ';' and used only with exactly two parts:
                    // "srv;J1" gives ip "srv" and identifier "J1", while "srv;J1;x" skips the
                    // lookup and leaves both indexes at -1.
                    if (string.IsNullOrEmpty(selectedJob) == false)
                    {
                        string ip = "";
                        string identifier = "";
                        char[] separator = new char[] { ';' };
                        var data = selectedJob.Split(separator);
                        if (data.Length == 2)
                        {
                            ip = data[0];
                            identifier = data[1];

                            // The job list is read through the primary server's connection string,
                            // and the parsed ip is recorded only on the DatabaseType entry.
                            DatabaseType database = new DatabaseType()
                            {
                                ip = ip,
                                port = mainData.SQLServerName
                            };
                            databases.Add(database);
                            string connString = DB.GetConnectionString(primaryServer, mainData);
                            DB db = new DB(connString, mainData);
                            currentDbIndex = 0;
                            databases[currentDbIndex].jobList = db.ReadJobList();
                            currentJobIndex = -1;
                            // FindIndex gives -1 when no job has that identifier; both indexes are
                            // then reset so ReadDatabase2 skips channel mapping and only refreshes
                            // the list.
                            if (databases[currentDbIndex].jobList.Count > 0)
                                currentJobIndex = databases[currentDbIndex].jobList.FindIndex(x => x.identifier == identifier);
                            if (currentJobIndex == -1)
                            {
                                currentDbIndex = -1;
                                selectedJob = "";
                            }
                        }
                        // Passing false reuses the indexes found above instead of showing the job
                        // dialog.
                        ReadDatabase2(false);
                    }
                }
                else
                {
                    Close();
                    return;
                }

                MyLog.Write(mainData, "Loading settings file");
            }

            EnableDisableButtons();
            RefreshChannelList();
            // An empty channel list, from a cancelled dialog or from a job without matching
            // channels, closes the window before the pipe listener starts.
            if (dsData.channelList == null || dsData.channelList.Count == 0) { Close(); return; }

            // Repeater mode turns SendOnlyNewData off after loading, whatever the loaded settings
            // held.
            if (dataRepeater)
                dsData.dataSenderSettings.SendOnlyNewData = false;

            // The pipe is named after this process id, so another process that knows the id can
            // ask this window to activate or close.
            NamedPipe_StartListen(Process.GetCurrentProcess().Id.ToString(), 1);

            // Sending starts on its own only when launched with a settings file; Start still
            // blocks it without a valid license.
            if (string.IsNullOrWhiteSpace(currentSettingsFilepath) == false)
            {
                Start();
            }
            SaveSettings();
        }


        void NamedPipe_StartListen(string namedPipe, int maxNumberOfServerInstances)
        {
            NamedPipes namedPipes = new NamedPipes();
            namedPipes.logMessage += NamedPipe_logMessage;
            namedPipes.PipeMessage += NamedPipe_PipeMessage;
            namedPipes.Listen(namedPipe, maxNumberOfServerInstances);
        }
        /// <summary>
        /// Handles the two known pipe commands and ignores any other text. Dispatcher.Invoke runs
        /// the window changes on the window's dispatcher thread.
        /// </summary>
        private void NamedPipe_PipeMessage(string message)
        {
            if (message == Constants.NP_ACTIVATE_WINDOW)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // A window that is not minimized is minimized and then restored, so it is
                    // shown again before Activate brings it to the front.
                    if (this.WindowState == WindowState.Minimized) this.WindowState = WindowState.Normal;
                    else
                    {
                        this.WindowState = WindowState.Minimized;
                        this.WindowState = WindowState.Normal;
                    }
                    this.Activate();
                }));
            }
            else if (message == Constants.NP_CLOSEWINDOW)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // forceClose is set before Stop and Close, so neither Stop nor Window_Closing
                    // asks for confirmation.
                    forceClose = true;
                    Stop();
                    this.Close();
                }));
            }
        }
        private void NamedPipe_logMessage(string message)
        {
        }
        /// <summary>
        /// Sends one message to the pipe named "DMS", with 1000 passed as the Send timeout
        /// argument.
        /// </summary>
        private void NamedPipe_SendToDMS(string message)
        {
            NamedPipes namedPipes = new NamedPipes();
            namedPipes.logMessage += NamedPipe_logMessage;
            namedPipes.Send(message, "DMS", 1000);
        }


        /// <summary>
        /// Rebuilds the channel tab from dsData.channelList using the user-facing names. The job
        /// name box shows the job of the first channel, or stays empty when there are none.
        /// </summary>
        private void RefreshChannelList()
        {
            lvChannels.Items.Clear();
            foreach (var channel in dsData.channelList)
            {
                lvChannels.Items.Add(new ListViewType
                {
                    unitName = channel.unitNameUser,
                    channelName = channel.channelNameUser,
                    channelUnit = channel.channelUnitNameUser,
                });
            }

            if (dsData.channelList.Count > 0)
                ucJobName.tbBox.Text = dsData.channelList[0].jobName;
            else
                ucJobName.tbBox.Text = "";
        }

        /// <summary>
        /// Maps the loaded channels onto a database job and creates one sender row for each saved
        /// sender configuration. With selectJob true the job is chosen in a dialog centred on this
        /// window; otherwise the current indexes are used as they stand.
        /// </summary>
        private void ReadDatabase2(bool selectJob = true)
        {
            double centerX = this.Left + this.ActualWidth / 2;
            double centerY = this.Top + this.ActualHeight / 2;

            if (selectJob == true)
            {
                ReadDatabases readDatabases = new ReadDatabases(databases, serverList, mainData, dictionary, centerX, centerY);
                databases = readDatabases.ShowWindow(this, out currentDbIndex, out currentJobIndex);
            }

            if (currentDbIndex != -1 && currentJobIndex != -1)
            {
                List<ChannelViewType> channels = dsData.channelList;
                // prevChannelCount is compared after the DB calls below; a drop means some loaded
                // channels were not found in the chosen job.
                string prevServer = databases[currentDbIndex].ip + ";" + databases[currentDbIndex].jobList[currentJobIndex].identifier;
                int prevChannelCount = channels.Count;
                // The channels are retargeted to the chosen server and job identifier before
                // databases, currentDbIndex and currentJobIndex are rebuilt from them by
                // DB.ReadDatabases.
                DB.RenameServerAndJobIdInChannelList(channels, databases[currentDbIndex].ip, mainData.SQLServerName, databases[currentDbIndex].jobList[currentJobIndex].identifier);

                databases = DB.ReadDatabases(channels, mainData, null, dictionary, out currentDbIndex, out currentJobIndex);

                // If no channel survives, the window warns and closes. If only some are lost, it
                // warns and continues with the rest.
                if (channels.Count == 0)
                {
                    MessageBox.Show(dictionary.Translate("CannotFindLoadedChannelsInChosenJob!") ?? "", dictionary.Translate("Warning!"));
                    this.Close();
                    return;
                }
                else if (channels.Count != prevChannelCount)
                {
                    MessageBox.Show(dictionary.Translate("CannotFindSomeLoadedChannelsInChosenJob") + "!", dictionary.Translate("Warning!"));
                }

                DB.RenameChannelAcordingLanguage(channels, databases, mainData, dictionary);
                if ((databases != null) && (channels != null))
                {
                    // For every selected channel in the chosen job, the orderIndex is copied from
                    // the loaded channel with the same unit connection and channel name; unmatched
                    // channels keep their own order.
                    foreach (var unit in databases[currentDbIndex].jobList[currentJobIndex].unitList)
                    {
                        foreach (var channel in unit.channelList)
                        {
                            if (channel.isSelected)
                            {
                                var i = channels.FindIndex(x => x.unitConnection == unit.connection && x.channelName == channel.name);
                                if (i != -1) channel.orderIndex = channels[i].orderIndex;
                            }
                        }
                    }
                }

                // Each saved sender configuration gets a new port bound to the chosen job and the
                // current exportModifiedData value, shown as a ucDataSender row.
                foreach (var dataSender in dsData.dataSenders)
                {
                    var dataSenderPort = new DataSenderPort(this, dataSender, dictionary, exportModifiedData, databases[currentDbIndex].jobList[currentJobIndex], mainData, dsData);
                    ucDataSender ucds = new ucDataSender(dataSenderPort, dataRepeater, dataRepeaterPeriod, nrOfImportantDigits);
                    lvInstances.Items.Add(ucds);
                }
            }
            RefreshChannelList();
        }

        /// <summary>
        /// Opens the channel selection dialog on a wrapper around the current channel list, then
        /// takes back the edited list, the chosen database and job indexes and the export option.
        /// </summary>
        private void ReadDatabase()
        {
            LDData ldData = new LDData();
            ldData.channelList = dsData.channelList;
            SelectingChannels selChannels = new SelectingChannels(databases, true, exportModifiedData, false, false,
                                                                    ldData, mainData, currentDbIndex, currentJobIndex, primaryServer,
                                                                    serverList, "", dictionary, null);

            bool autoRefresh;
            bool copyChannelsToClipboard;
            selChannels.ShowWindow(this, out currentDbIndex, out currentJobIndex, out exportModifiedData, out autoRefresh, out copyChannelsToClipboard);

            cbExportModifiedData.IsChecked = exportModifiedData;
            dsData.channelList = ldData.channelList;
            RefreshChannelList();
            // Selection moves straight to the sender tab, where the first instance is requested if
            // none exists yet.
            tcMainTab.SelectedIndex = 1;
            if (lvInstances.Items.Count == 0) AddNewInstance();
        }

        #endregion


        #region Window Function

        /// <summary>
        /// The close is confirmed only while sending is not stopped and the close was not forced by
        /// the pipe. The working copy of the settings is then deleted.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (forceClose == false)
            {
                if (state != DataSenderState.stopped)
                {
                    if (MyMessageBox.ShowWindow(this, dictionary.Translate("AreYouSureYouWantToCloseWindow?"), dictionary.Translate("Exit")) == false)
                    {
                        e.Cancel = true;
                    }
                }
            }
            if (File.Exists(settingsFilepath))
            {
                File.Delete(settingsFilepath);
            }
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            // Removing the selected item moves the selection on, so the loop repeats until nothing
            // is selected. Each sender configuration is found by reference and its port is closed.
            while (lvInstances.SelectedIndex != -1)
            {
                var ucDataSender = lvInstances.Items[lvInstances.SelectedIndex] as ucDataSender;
                var i = dsData.dataSenders.FindIndex(x => x == ucDataSender.dataSenderPort.dst);
                if (i != -1) dsData.dataSenders.RemoveAt(i);

                ucDataSender.dataSenderPort.Close();
                lvInstances.Items.Remove(lvInstances.SelectedItem);
            }
            // With no rows left, ChangeState(stopped) sets the window state; no ports remain to
            // stop.
            if (lvInstances.Items.Count == 0) ChangeState(DataSenderState.stopped);
            EnableDisableButtons();
            SaveSettings();
        }

        private void btnAddNew_Click(object sender, RoutedEventArgs e)
        {
            AddNewInstance();
        }

        /// <summary>
        /// Does nothing until a database and job are chosen. The dialog returns a new sender
        /// configuration or null on cancel. The configuration is bound to the current job and
        /// appended to dsData, so ReadDatabase2 can rebuild it from saved settings.
        /// </summary>
        private void AddNewInstance()
        {
            if (currentDbIndex == -1 || currentJobIndex == -1) return;
            AddNewInstance addNewInstance = new AddNewInstance(mainData, dictionary);
            addNewInstance.Owner = this;
            var dataSender = addNewInstance.ShowWindow();
            if (dataSender == null) return;

            var dataSenderPort = new DataSenderPort(this, dataSender, dictionary, exportModifiedData, databases[currentDbIndex].jobList[currentJobIndex], mainData, dsData);
            if (dataSender != null)
            {
                ucDataSender ucds = new ucDataSender(dataSenderPort, dataRepeater, dataRepeaterPeriod, nrOfImportantDigits);
                lvInstances.Items.Add(ucds);
            }
            EnableDisableButtons();

            dsData.dataSenders.Add(dataSender);
            SaveSettings();
        }

        private void lvInstances_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EnableDisableButtons();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // The buttons are never disabled; Opacity 1 acts as the enabled flag, and
            // EnableDisableButtons sets 0.2 when an action is unavailable.
            if (btnStart.Opacity != 1) return;
            Start();
        }
        private void Start()
        {
            // Starting while started does nothing, and without a valid license it only shows a
            // warning and changes no state.
            if (state == DataSenderState.started) return;

            if (licStatus.valid == false)
            {
                MessageBox.Show(dictionary.Translate("NotAvailableInDemoMode!"), dictionary.Translate("Warning!"));
                return;
            }

            ChangeState(DataSenderState.started);
            EnableDisableButtons();
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            if (btnPause.Opacity != 1) return;
            // Pausing needs the pause button at full opacity, which holds only while started or
            // paused, and a confirmation from the user.
            if (state == DataSenderState.paused) return;

            if (MyMessageBox.ShowWindow(this, dictionary.Translate("AreYouSureYouWantToPauseSendingData?"), dictionary.Translate("Pause")))
            {
                ChangeState(DataSenderState.paused);
                EnableDisableButtons();
            }
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            if (btnStop.Opacity != 1) return;
            Stop();
        }
        /// <summary>
        /// A user-initiated stop asks for confirmation and keeps running if declined; a forced stop
        /// from the pipe skips the question.
        /// </summary>
        private void Stop()
        {
            if (state == DataSenderState.stopped) return;

            if (forceClose == false)
            {
                if (MyMessageBox.ShowWindow(this, dictionary.Translate("AreYouSureYouWantToStopSendingData?"), dictionary.Translate("Stop")))
                {
                    ChangeState(DataSenderState.stopped);
                    EnableDisableButtons();
                }
            }
            else
            {
                ChangeState(DataSenderState.stopped);
                EnableDisableButtons();
            }
        }

        /// <summary>
        /// Stores the new state and applies it to every row: started calls Start, paused calls
        /// Pause, and any other state calls Stop. nrOfImportantDigits is pushed first, so each port
        /// uses the current value.
        /// </summary>
        private void ChangeState(DataSenderState state)
        {
            this.state = state;

            foreach (var item in lvInstances.Items)
            {
                var ucDataSender = item as ucDataSender;
                ucDataSender.dataSenderPort.nrOfImportantDigits = nrOfImportantDigits;
                if (state == DataSenderState.started) ucDataSender.dataSenderPort.Start();
                else if (state == DataSenderState.paused) ucDataSender.dataSenderPort.Pause();
                else ucDataSender.dataSenderPort.Stop();
            }
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            Settings settingsWindow = new Settings(dsData, dictionary);
            settingsWindow.Owner = this;
            // The dialog's result replaces the sender settings, then every row refreshes its send
            // label and the settings are saved.
            dsData.dataSenderSettings = settingsWindow.ShowWindow();

            foreach (var ucds in lvInstances.Items)
            {
                ucDataSender ucDataSender = ucds as ucDataSender;
                ucDataSender.dataSenderPort.RefreshLabelSend();
            }

            SaveSettings();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion


        #region Other Functions

        /// <summary>
        /// Sets the button look for the current state. Start is dimmed only when no instances
        /// exist, and Pause is dimmed only while stopped. Add, Settings and Remove work only while
        /// stopped, and Remove only with a selection. waitingForData matches no branch and leaves
        /// the buttons unchanged.
        /// </summary>
        private void EnableDisableButtons()
        {
            if (state == DataSenderState.stopped)
            {
                if (lvInstances.Items.Count == 0)
                {
                    btnStart.Background = Brushes.LightGray;
                    btnStart.Opacity = 0.2;
                }
                else
                {
                    btnStart.Background = Brushes.LightGray;
                    btnStart.Opacity = 1;
                }
                btnPause.Background = Brushes.LightGray;
                btnPause.Opacity = 0.2;
                btnStop.Background = Brushes.Red;
                btnStop.Opacity = 1;

                btnAddNew.IsEnabled = true;
                btnSettings.IsEnabled = true;
                if (lvInstances.SelectedIndex != -1) btnRemove.IsEnabled = true;
            }
            else if (state == DataSenderState.paused)
            {
                if (lvInstances.Items.Count == 0)
                {
                    btnStart.Background = Brushes.LightGray;
                    btnStart.Opacity = 0.2;
                }
                else
                {
                    btnStart.Background = Brushes.LightGray;
                    btnStart.Opacity = 1;
                }
                btnPause.Background = Brushes.Yellow;
                btnPause.Opacity = 1;
                btnStop.Background = Brushes.LightGray;
                btnStop.Opacity = 1;

                btnAddNew.IsEnabled = false;
                btnSettings.IsEnabled = false;
                btnRemove.IsEnabled = false;
            }
            else if (state == DataSenderState.started)
            {
                btnStart.Background = Brushes.Green;
                btnStart.Opacity = 1;
                btnPause.Background = Brushes.LightGray;
                btnPause.Opacity = 1;
                btnStop.Background = Brushes.LightGray;
                btnStop.Opacity = 1;

                btnAddNew.IsEnabled = false;
                btnSettings.IsEnabled = false;
                btnRemove.IsEnabled = false;
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Saves go into the "ds" folder, the same folder Window_Loaded checks to offer the
            // LSTempFile source.
            string pathDest = Path.Combine(mainData.mainDirectoryPath, "ds");
            if (Directory.Exists(pathDest) == false) Directory.CreateDirectory(pathDest);

            DMSSaves dmsSaves = new DMSSaves();
            dmsSaves.dsData = dsData;
            var lsWindow = new LoadSaveWindow2(LoadSaveWindow2.LsOption.Save, dmsSaves, dictionary, pathDest);
            lsWindow.Owner = this;
            lsWindow.ShowWindow();
        }

        /// <summary>
        /// Writes dsData to the working-copy path unless in repeater mode; a null dsData writes
        /// nothing.
        /// </summary>
        private void SaveSettings()
        {
            if (dataRepeater)
                return;

            DMSSaves dmsSaves = new DMSSaves();
            if (dsData != null)
            {
                dmsSaves.dsData = dsData;
                Serialization.SerializeObject(settingsFilepath, dmsSaves);
            }
        }


        private void btnExportChannelList_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog()
            {
                FileName = "ChannelList.txt",
                DefaultExt = ".txt",
                Filter = "Text documents (.txt)|*.txt",
            };

            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // One line per channel as "channel name;unit", written as UTF-16, then opened with
                // the shell's default program for .txt files.
                StringBuilder stringBuilder = new StringBuilder();
                foreach (var channel in dsData.channelList)
                {
                    stringBuilder.AppendLine(channel.channelNameUser + ";" + channel.channelUnitNameUser);
                }
                File.WriteAllText(saveFileDialog.FileName, stringBuilder.ToString(), Encoding.Unicode);
                System.Diagnostics.Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
            }
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // Moves to the next tab and asks for a first instance when none exists; AddNewInstance
            // returns at once while no job is chosen.
            tcMainTab.SelectedIndex++;
            if (lvInstances.Items.Count == 0) AddNewInstance();
        }

        private void cbExportModifiedData_Checked(object sender, RoutedEventArgs e)
        {
            // Only ports created after this point see the new value, since each port gets the flag
            // when it is built.
            exportModifiedData = true;
        }

        private void cbExportModifiedData_Unchecked(object sender, RoutedEventArgs e)
        {
            exportModifiedData = false;
        }

        private void ucJobName_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the job name reopens channel selection, which can change the job and
            // channel list.
            ReadDatabase();
        }

        /// <summary>
        /// Goes back to the channel tab. While sending is not stopped, the job name and export
        /// option are locked, so the channel setup cannot change under running ports.
        /// </summary>
        private void btnChannelList_Click(object sender, RoutedEventArgs e)
        {
            tcMainTab.SelectedIndex--;
            RefreshChannelList();

            if (state != DataSenderState.stopped)
            {
                cbExportModifiedData.IsEnabled = false;
                ucJobName.IsEnabled = false;
            }
            else
            {
                cbExportModifiedData.IsEnabled = true;
                ucJobName.IsEnabled = true;
            }
        }
        #endregion
    }
}

/// <summary>
/// Row object that RefreshChannelList adds to lvChannels, holding the user-facing unit, channel and
/// channel unit names.
/// </summary>
class ListViewType
{
    public string unitName { get; set; }
    public string channelName { get; set; }
    public string channelUnit { get; set; }
}
