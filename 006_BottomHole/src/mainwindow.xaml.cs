/*
 * Reads start-up options from the command line, loads the main configuration and either saved or
 * default view settings, checks the license, and then runs a background reader that pulls
 * discharge and concentration records from the job database and draws them as colored bars in a
 * wellbore chart. Channel 0 supplies a cumulative discharge and channel 1 a surface concentration;
 * each record becomes a point with discharge as Y and concentration as X. The Y axis is slid so
 * the view spans one wellbore volume, ending a surface volume below the latest discharge, and
 * readouts come from searching the series for the point nearest a Y value. When channel creation
 * is allowed, values found at the bottom of the view are written back into a derived database
 * table. The UI thread, named-pipe callbacks and the reader thread share dbList, the selected
 * indexes and flags such as parametersChanged; job changes are guarded by lock on ldData, and
 * chart work is marshalled with Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using dct;
using dmslib;
using print;
using WindowResizeBar;
using Point = Arction.WPF.LightningChartUltimate.SeriesPoint;
using OldWellParameters = dmslib.WellParameters.OldWellParameters;


namespace BottomHole
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Indexes into the per-record data list. They depend on the reader passing channels[0] and
        /// then channels[1] as visibleChannels, so discharge must stay first and concentration
        /// second in ldData.channelList.
        /// </summary>
        private const int DISCHARGE = 0;
        private const int CONCENTRATION = 1;
        /// <summary>
        /// Round-trip timestamp format stored as a string in each point's Tag with invariant
        /// culture. AddPointToView and SolveSurfaceConcentrationAndDateTimeAndDischarge parse it
        /// back with ParseExact, so writer and readers must use this exact format.
        /// </summary>
        private const string dateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fff";

        /// <summary>
        /// Set in the constructor before InitializeComponent, so the window is reachable through
        /// this field while its XAML is still being built.
        /// </summary>
        public static MainWindow Instance;

        /// <summary>
        /// Filled from command-line options and only handed to the SelectChannels dialog; an empty
        /// string means the option was absent.
        /// </summary>
        public string primaryServer = "";
        public string secondaryServer = "";

        /// <summary>
        /// Holds a path only if the file existed when arguments were parsed; Window_Loaded closes
        /// the window when it stays empty.
        /// </summary>
        private string dmsConfigFilepath = "";
        private string currentSettingsFilepath = "";

        /// <summary>
        /// Ticks once per second while the window is open; each tick persists the window geometry
        /// whenever it has moved or resized.
        /// </summary>
        private DispatcherTimer timer1 = new DispatcherTimer();

        public LngDictionary dictionary = new LngDictionary(System.Windows.Application.Current.Resources);
        public MyStyles myStyles = new MyStyles(System.Windows.Application.Current.Resources);

        private List<string> serverIpList = new List<string>();
        private string selectedJob = "";

        /// <summary>
        /// Replaced by the configuration loaded in Window_Loaded; the database credentials, folders
        /// and system role all come from it.
        /// </summary>
        public MainData mainData = new MainData();
        private string licensePath = "";

        /// <summary>
        /// One entry per database server, each carrying its job list. selectedDbIndex and
        /// selectedJobIndex point into it, and -1 means nothing is selected. Most methods below
        /// index dbList[selectedDbIndex].jobList[selectedJobIndex] directly, so they require both
        /// indexes to be valid, which Window_Loaded checks before starting the reader.
        /// </summary>
        private List<DatabaseType> dbList = new List<DatabaseType>();
        private int selectedDbIndex = -1;
        private int selectedJobIndex = -1;

        /// <summary>
        /// Any value other than Constants.BHC, from the default or the command line, makes
        /// Window_Loaded close the window.
        /// </summary>
        private string viewMode = Constants.BHC;

        /// <summary>
        /// wellParametersOrigin keeps the volumes in the units stored with the job. wellParameters
        /// holds the same volumes converted by RefreshLabels into
        /// ldData.bottomHoleSettings.VolumeUnit, and it is the set the chart arithmetic uses.
        /// </summary>
        private OldWellParameters wellParametersOrigin;
        private OldWellParameters wellParameters;
        private UnitConverter unitConverter = null;

        /// <summary>
        /// During replay the reader fetches replaySpeed / 10 records per pass, so the default 30
        /// gives 3 records per pass. replayStart toggles between Play and Pause, and replayEnabled
        /// stays true while the replay window is open.
        /// </summary>
        private int replaySpeed = 30;
        private bool replayStart = false;
        private bool replayEnabled = false;

        /// <summary>
        /// Index 0 receives the negative total of surface and wellbore volume when the reader sets
        /// up; index 1 receives the latest discharge.
        /// </summary>
        private double[] AxisYBoundaries = new double[2];

        /// <summary>
        /// Raised by dialogs, NewJob and the replay controls. The reader's inner loop clears it and
        /// breaks, which makes the outer loop rebuild its channel setup and restart reading with
        /// lastId at -1.
        /// </summary>
        private bool parametersChanged = true;
        private bool useModifiedData = false;

        /// <summary>
        /// Settings object that is serialized to the temporary or report settings file. It is also
        /// the lock object for changes to dbList and selectedJobIndex made by NewJob and read by
        /// the reader thread.
        /// </summary>
        private LDData ldData = null;

        /// <summary>
        /// In demo mode the reader reads records for only 60 seconds, counted from
        /// demoModeStartDateTime, which BHCStart resets.
        /// </summary>
        private bool demoMode = false;
        private DateTime demoModeStartDateTime = DateTime.Now;

        /// <summary>
        /// When both destination paths are given, closing renders the window into the picture file
        /// and writes settings to the settings file instead of the temporary file.
        /// </summary>
        public string jobReportDestinationPictureFile = "";
        public string jobReportDestinationSettingsFile = "";
        /// <summary>
        /// Set true only for the PrimaryServer role. It is cleared again for stopped jobs, locked
        /// data creation, or by the channel dialog, and it decides whether derived rows are written
        /// to the database.
        /// </summary>
        public bool createNewChannels = false;
        /// <summary>
        /// Ends both loops of the reader thread. Only Window_Closing sets it.
        /// </summary>
        private bool programClosed = false;
        /// <summary>
        /// Set by the command-line flag, the Client role, a report picture destination or demo
        /// mode. While set, the reader never creates the derived table.
        /// </summary>
        private bool lockCreatingData = false;
        /// <summary>
        /// Hides the context menu and disables resizing and the close button in Window_Loaded.
        /// </summary>
        private bool limitedAccess = false;

        /// <summary>
        /// Set only by the force-close pipe message; Window_Closing then skips the report and
        /// confirmation paths and only removes the temporary file.
        /// </summary>
        private bool forceCloseWindow = false;

        /// <summary>
        /// Overwritten in Window_Loaded by Serialization.GetFilename; it names the temporary
        /// settings file inside the LSTempFolder.
        /// </summary>
        private string settingsFilename = "xxx";

        /// <summary>
        /// When set, the reader closes the window once it has caught up with the highest record id.
        /// </summary>
        private bool quickJobReport = false;

        /// <summary>
        /// Digits passed to ConvertDouble for every displayed number; the default applies until it
        /// is read from the export options in Window_Loaded and again in the reader.
        /// </summary>
        private int nrOfImportantDigits = 2;

        private Checker.Statuses licStatus = new Checker.Statuses();

        /// <summary>
        /// Matches each command-line argument against known prefixes; the value is whatever follows
        /// the prefix with no separator. Because the branches are an else-if chain, the first
        /// matching prefix wins. Value options whose argument is exactly the prefix are skipped by
        /// the length checks, while flag options need only the prefix.
        /// </summary>
        public MainWindow()
        {
            if (Environment.GetCommandLineArgs().Length > 0)
            {
                foreach (string channel in Environment.GetCommandLineArgs())
                {
                    if (channel.StartsWith(Constants.DMSCONFIG))
                    {
                        if (channel.Length > Constants.DMSCONFIG.Length)
                        {
                            string filepath = channel.Remove(0, Constants.DMSCONFIG.Length);
                            // Path options for files that must already exist are kept only when
                            // the file is present; otherwise the field stays empty.
                            if (File.Exists(filepath))
                            {
                                dmsConfigFilepath = filepath;
                            }
                        }
                    }
                    else if (channel.StartsWith(Constants.PRIMARYSERVER))
                    {
                        if (channel.Length > Constants.PRIMARYSERVER.Length)
                        {
                            // Any exception while extracting the address is swallowed, and the
                            // field keeps its previous value.
                            try
                            {
                                string ip = channel.Remove(0, Constants.PRIMARYSERVER.Length);
                                primaryServer = ip;
                            }
                            catch
                            {
                            }
                        }
                    }
                    else if (channel.StartsWith(Constants.SECONDARYSERVER))
                    {
                        if (channel.Length > Constants.SECONDARYSERVER.Length)
                        {
                            try
                            {
                                string ip = channel.Remove(0, Constants.SECONDARYSERVER.Length);
                                secondaryServer = ip;
                            }
                            catch
                            {
                            }
                        }
                    }
                    else if (channel.StartsWith(Constants.DESTINATION_PICTUREFILE))
                    {
                        if (channel.Length > Constants.DESTINATION_PICTUREFILE.Length)
                        {
                            string filepath = channel.Remove(0, Constants.DESTINATION_PICTUREFILE.Length);
                            jobReportDestinationPictureFile = filepath;
                        }
                    }
                    else if (channel.StartsWith(Constants.DESTINATION_SETTINGSFILE))
                    {
                        if (channel.Length > Constants.DESTINATION_SETTINGSFILE.Length)
                        {
                            string filepath = channel.Remove(0, Constants.DESTINATION_SETTINGSFILE.Length);
                            jobReportDestinationSettingsFile = filepath;
                        }
                    }
                    else if (channel.StartsWith(Constants.CURRENTSETTINGS))
                    {
                        if (channel.Length > Constants.CURRENTSETTINGS.Length)
                        {
                            string filepath = channel.Remove(0, Constants.CURRENTSETTINGS.Length);
                            if (File.Exists(filepath))
                            {
                                currentSettingsFilepath = filepath;
                            }
                        }
                    }
                    else if (channel.StartsWith(Constants.CONNECTEDSERVER))
                    {
                        if (channel.Length > Constants.CONNECTEDSERVER.Length)
                        {
                            string ip = channel.Remove(0, Constants.CONNECTEDSERVER.Length);
                            // This option may appear several times; AddToserverIpList keeps each
                            // address once.
                            AddToserverIpList(ip);
                        }
                    }
                    else if (channel.StartsWith(Constants.SELECTEDJOB))
                    {
                        if (channel.Length > Constants.SELECTEDJOB.Length)
                        {
                            // The value is later split on ';' in Window_Loaded and must then have
                            // exactly two parts: the server address and the job identifier.
                            selectedJob = channel.Remove(0, Constants.SELECTEDJOB.Length);
                        }
                    }
                    else if (channel.StartsWith(Constants.VIEWMODE))
                    {
                        if (channel.Length > Constants.VIEWMODE.Length)
                        {
                            string mode = channel.Remove(0, Constants.VIEWMODE.Length);
                            viewMode = mode;
                        }
                    }
                    else if (channel.StartsWith(Constants.LOCKCREATINGDATA))
                    {
                        // Flag options take no value; the presence of the prefix alone sets the
                        // field.
                        lockCreatingData = true;
                    }
                    else if (channel.StartsWith(Constants.LIMITEDACCESS))
                    {
                        limitedAccess = true;
                    }
                    else if (channel.StartsWith(Constants.AP_QUICK_JOBREPORT))
                    {
                        quickJobReport = true;
                    }
                }
            }

            Instance = this;
            // Instance is assigned before InitializeComponent so it already points at this window
            // while the XAML is loaded.
            InitializeComponent();
        }

        #region window management

        /// <summary>
        /// Start-up runs in a fixed order: configuration, settings, license, timer, pipe listener,
        /// then either interactive channel selection or restoring from a settings file, then well
        /// parameters, and finally the reader thread. Each failed step closes the window, and most
        /// of them also return before any later step runs.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Limited access removes the menu and disables both resizing and closing from the
            // window itself.
            if (limitedAccess)
            {
                cmMenu.IsEnabled = false;
                cmMenu.Visibility = Visibility.Hidden;
                ucResizeBar.IsEnabled = false;
                ucCloseButton.IsEnabled = false;
            }

            dictionary = new LngDictionary(System.Windows.Application.Current.Resources);

            string directory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string icon = "";

            // Without the configuration file nothing else can run, so the window closes
            // immediately.
            if (File.Exists(dmsConfigFilepath))
            {
                SaveLoadMainData sl = new SaveLoadMainData();
                mainData = sl.Load(dmsConfigFilepath);
                licensePath = System.IO.Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, mainData.licenseFilename);
                // Language resources are switched here, before any Translate call further down.
                System.Windows.Application.Current.Resources = dictionary.SetLanguage(mainData.language);
                // The Client role always locks data creation, whatever the command line said.
                if (mainData.roleInSystem == RoleInSystem.Client) lockCreatingData = true;
                MyLog.Write(mainData, "Program start");
                settingsFilename = Serialization.GetFilename(mainData, viewMode);
            }
            else
            {
                Close();
                return;
            }

            // A settings file supplied on the command line restores a saved view; otherwise a new
            // settings object starts with the defaults from LoadDefaultSettings.
            if (!string.IsNullOrEmpty(currentSettingsFilepath))
            {
                ldData = Serialization.DeserializeObject<LDData>(currentSettingsFilepath);
            }
            else
            {
                ldData = new LDData();
                ldData.bottomHoleSettings = LoadDefaultSettings();
            }

            // Producing a report picture implies read-only use, so data creation is locked and the
            // lock is also copied into the persisted settings.
            if (!string.IsNullOrEmpty(jobReportDestinationPictureFile)) lockCreatingData = true;
            if (lockCreatingData) ldData.bottomHoleSettings.lockCreatingData = true;

            // Applies the color theme and saves settings, so ldData must already be set.
            UpdateWindow();

            icon = "";
            if (viewMode == Constants.BHC)
            {
                bool licensed = false;

                // A licensed run with warnings shows the expiration date in red when warning2 is
                // set and in orange for warning1 alone.
                licensed = Checker.Access(mainData, licensePath, Checker.Options.BottomHole, out licStatus);

                if (licensed)
                {
                    if (licStatus.warning1 | licStatus.warning2)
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

                    lblDemoModeTimeout.Visibility = Visibility.Hidden;
                }
                else
                {
                    // Without a license the window runs in demo mode: data creation is locked and
                    // the 60-second countdown label is shown.
                    lblDemo.Foreground = Brushes.Red;

                    lblDemo.Content = dictionary.Translate("DemoMode");
                    gdDemo.Visibility = Visibility.Visible;
                    demoMode = true;
                    lockCreatingData = true;
                    lblDemoModeTimeout.Visibility = Visibility.Visible;
                }

                icon = System.IO.Path.Combine(directory, "images", "bhIcon.png");

                Title = dictionary.Translate("WindowTitleWellboreView");
                tcMain.SelectedIndex = 0;

                cmPrint.Visibility = Visibility.Visible;
                cmExport.Visibility = Visibility.Visible;
                cmChannels.Visibility = Visibility.Visible;
                cmWellParameters.Visibility = Visibility.Visible;
                cmReplay.Visibility = Visibility.Visible;
                cmColorsAndRange.Visibility = Visibility.Visible;
            }
            else
            {
                // Only the BHC view mode is handled; any other mode closes the window.
                Close();
                return;
            }

            if (!string.IsNullOrEmpty(icon))
            {
                ImageSourceConverter c = new ImageSourceConverter();
                Icon = (ImageSource)c.ConvertFromString(icon);
            }

            // The tick handler is attached once, here, so geometry saving starts only after
            // settings are loaded.
            timer1.Tick += timer1_Timer;
            timer1.Interval = TimeSpan.FromSeconds(1);
            timer1.Start();

            ChangeWindowStyle();

            // The pipe is named after this process id, so a controller can address this instance;
            // closing and job changes arrive through it.
            NamedPipe_StartListen(Process.GetCurrentProcess().Id.ToString(), 1);

            UpdateTitle();

            // Only the PrimaryServer role starts with channel creation enabled; later steps may
            // still turn it off.
            if (mainData.roleInSystem != RoleInSystem.PrimaryServer) createNewChannels = false;
            else // primaryServer
            {
                createNewChannels = true;
            }

            DataExportOptionsType options = new DataExportOptionsType(mainData, DataExportOptionsType.SettingsType.Programs);
            nrOfImportantDigits = options.DigitsPrograms;

            if (viewMode == Constants.BHC)
            {
                // Fresh start: resolve the job passed on the command line, let the user choose
                // channels, then colors and range.
                if (string.IsNullOrEmpty(currentSettingsFilepath))
                {
                    if (!string.IsNullOrEmpty(selectedJob))
                    {
                        string ip = "";
                        string identifier = "";

                        // Only a value with exactly two ';'-separated parts is used; anything else
                        // leaves both indexes at -1, and the dialog opens without a preselected
                        // job.
                        char[] splitTab = { ';' };
                        string[] tmpStr = selectedJob.Split(splitTab);
                        if (tmpStr.Length == 2)
                        {
                            ip = tmpStr[0];
                            identifier = tmpStr[1];
                            string connectionString = DB.CreateConnectionString(ip, mainData.SQLServerName, mainData.SQLAdminName, mainData.SQLAdminPassword);
                            // dbList gets a single entry for the given server, so selectedDbIndex
                            // 0 refers to it.
                            DatabaseType databaseType = new DatabaseType()
                            {
                                ip = ip,
                                port = mainData.SQLServerName,
                            };
                            dbList.Add(databaseType);

                            DB db = new DB(connectionString, mainData);
                            selectedDbIndex = 0;
                            dbList[selectedDbIndex].jobList = db.ReadJobList();
                            selectedJobIndex = -1;
                            // If the identifier is not in the job list, both indexes reset and
                            // selectedJob is cleared so the dialog starts without a selection.
                            if (dbList[selectedDbIndex].jobList.Count > 0) selectedJobIndex = dbList[selectedDbIndex].jobList.FindIndex(x => x.identifier == identifier);
                            if (selectedJobIndex == -1)
                            {
                                selectedDbIndex = -1;
                                selectedJob = "";
                            }
                        }
                    }

                    // Cancelling the channel dialog ends the program.
                    if (!ChooseChannels())
                    {
                        Close();
                        return;
                    }

                    if (!IsActive)
                    {

                    }

                    ColorsAndRangeSettings();
                }
                else
                {
                    // Restoring: the server address is the first ';'-separated part of
                    // selectedJob.
                    string ip = selectedJob.Split(new char[] { ';' })[0];
                    string connectionString = DB.CreateConnectionString(ip, mainData.SQLServerName, mainData.SQLAdminName, mainData.SQLAdminPassword);

                    ldData = Serialization.DeserializeObject<LDData>(currentSettingsFilepath);

                    DB db = new DB(connectionString, mainData);

                    // Validates the saved channels against the job on the server and fills dbList
                    // and both indexes by reference; a false result closes the window.
                    if (!db.CheckAndModifyChannelList(this, ldData.channelList, selectedJob, mainData, dictionary, true, ref dbList, ref selectedDbIndex, ref selectedJobIndex))
                    {
                        Close();
                        return;
                    }

                    // On this path the unit converter is created here; on the fresh path
                    // ChooseChannels creates it. RefreshLabels needs it before it converts
                    // volumes.
                    unitConverter = new UnitConverter(connectionString, mainData.SQLDatabaseName, "UnitConverter");
                    LoadWindowParameters();

                    // A job with a stop time set is finished, so no derived rows are written for
                    // it.
                    if (selectedDbIndex != -1 && selectedJobIndex != -1)
                    {
                        if (dbList[selectedDbIndex].jobList[selectedJobIndex].stopJob != default(DateTime)) createNewChannels = false;
                    }

                }

                // The title stored here is the base that the reader extends with the job name on
                // every outer pass.
                ldData.WindowTitle = Title;

                // The color bar is configured before well parameters and the reader run, because
                // AddPointToView takes bar colors from it.
                SetBarColorsAndRange();
                GetAndCalculateWellParameters();
                if (wellParameters == null) Close();

                // The reader starts only with at least one channel and a valid job; BHCStart
                // additionally relies on channels 0 and 1 both existing.
                if (ldData.channelList.Count == 0)
                {
                    Close();
                }
                else if (selectedDbIndex == -1 || selectedJobIndex == -1)
                {
                    Close();
                }
                else
                {
                    BHCStart(ldData.channelList);

                    // A window opened from a settings file reports back with its process id once
                    // reading has started.
                    if (!string.IsNullOrEmpty(currentSettingsFilepath))
                    {
                        Process process = Process.GetCurrentProcess();
                        NamedPipe_SendToDMS(Constants.NP_BHC_LOADED + process.Id.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// The handlers are attached before Listen so that no early message or log entry is missed.
        /// </summary>
        void NamedPipe_StartListen(string namedPipe, int maxNumberOfServerInstances)
        {
            NamedPipes namedpipes = new NamedPipes();
            namedpipes.logMessage += NamedPipe_logMessage;
            namedpipes.PipeMessage += NamedPipe_PipeMessage;
            namedpipes.Listen(namedPipe, maxNumberOfServerInstances);
        }

        /// <summary>
        /// Close requests go through Dispatcher.Invoke because Close must run on the window's
        /// thread; the forced variant sets forceCloseWindow first so Window_Closing takes the short
        /// path.
        /// </summary>
        private void NamedPipe_PipeMessage(string message)
        {
            if (message == Constants.NP_CLOSEWINDOW)
            {
                this.Dispatcher.Invoke(() =>
                {
                    Close();
                });
            }
            else if (message == Constants.NP_FORCE_CLOSEWINDOW)
            {
                this.Dispatcher.Invoke(() =>
                {
                    forceCloseWindow = true;
                    Close();
                });
            }
            else if (message.StartsWith(Constants.NP_JOBIDENTIFIER))
            {
                // The message is the prefix followed by the new job identifier; "Error" is
                // ignored. NewJob runs on whichever thread raises the event, not through the
                // dispatcher.
                if (message.Length > Constants.NP_JOBIDENTIFIER.Length)
                {
                    string identifier = message.Remove(0, Constants.NP_JOBIDENTIFIER.Length);
                    if (identifier != "Error")
                    {
                        NewJob(identifier);
                    }
                }
            }
        }

        /// <summary>
        /// Switches the view to a new job on the same server. Nothing happens without a valid job,
        /// for a stopped job, or without channels. The new job list is loaded into a copy, and only
        /// if every current channel exists in the new job is the copy swapped in under the lock.
        /// The previous job's well parameters are then written for the new job, and
        /// parametersChanged makes the reader rebuild.
        /// </summary>
        private void NewJob(string identifier)
        {
            if (selectedDbIndex == -1 || selectedJobIndex == -1) return;
            if (dbList[selectedDbIndex].jobList[selectedJobIndex].stopJob != default(DateTime)) return;

            if (ldData.channelList == null) return;
            if (ldData.channelList.Count == 0) return;

            string connectionString = DB.GetConnectionString(ldData.channelList[0].serverIp, mainData);
            DB db = new DB(connectionString, mainData);

            // The new job list is read aside and put in place with its index under the lock that the reader thread takes
            List<DatabaseType> newDbList = new List<DatabaseType>(dbList);
            // A new DatabaseType with the same ip and port receives the fresh job list, so the
            // live entry is untouched if matching fails. The copied list is shallow: other entries
            // are still shared with dbList.
            newDbList[selectedDbIndex] = new DatabaseType() { ip = dbList[selectedDbIndex].ip, port = dbList[selectedDbIndex].port };
            if (ReloadDbWithNewJob(ldData, identifier, newDbList, selectedDbIndex, out int newJobIndex))
            {
                lock (ldData)
                {
                    dbList[selectedDbIndex] = newDbList[selectedDbIndex];
                    selectedJobIndex = newJobIndex;
                    foreach (ChannelViewType channel in ldData.channelList)
                    {
                        channel.identifier = identifier;
                        channel.jobName = dbList[selectedDbIndex].jobList[selectedJobIndex].name;
                    }
                }

                // Writes the volumes of the previous job under the new job's identifier, carrying
                // the well parameters over.
                db.WriteWellParameters(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, wellParametersOrigin);
                parametersChanged = true;
            }

        }

        /// <summary>
        /// Reads the job list, units and channels for identifier into dbList[selectedDbIndex] (the
        /// caller's copy), marks each matching channel as selected, and returns true only when the
        /// number of matches equals the number of channels in lddata. For example, 3 channels with
        /// 2 matches returns false. A missing job, a null unit list or any unit with a null channel
        /// list returns false at once. The connection string comes from the ldData field; matching
        /// uses the lddata parameter.
        /// </summary>
        private bool ReloadDbWithNewJob(LDData lddata, string identifier, List<DatabaseType> dbList, int selectedDbIndex, out int selectedJobIndex)
        {
            string connectionString = DB.GetConnectionString(ldData.channelList[0].serverIp, mainData);
            DB db = new DB(connectionString, mainData);
            dbList[selectedDbIndex].jobList = db.ReadJobList();

            selectedJobIndex = -1;
            if (dbList[selectedDbIndex].jobList.Count > 0) selectedJobIndex = dbList[selectedDbIndex].jobList.FindIndex(x => x.identifier == identifier);
            int found = 0;
            int index;

            if (selectedJobIndex != -1)
            {
                dbList[selectedDbIndex].jobList[selectedJobIndex].unitList = db.ReadUnitList(identifier, dictionary);
                if (dbList[selectedDbIndex].jobList[selectedJobIndex].unitList != null)
                {
                    foreach (UnitType unit in dbList[selectedDbIndex].jobList[selectedJobIndex].unitList)
                    {
                        unit.channelList = db.ReadChannelList(identifier, unit.connection, dictionary);
                        if (unit.channelList != null)
                        {
                            foreach (ChannelViewType ch in lddata.channelList)
                            {
                                // A channel matches only when both its name and its unit
                                // connection agree.
                                index = unit.channelList.FindIndex(x => x.name == ch.channelName && unit.connection == ch.unitConnection);
                                if (index != -1)
                                {
                                    unit.channelList[index].isSelected = true;
                                    found++;
                                }
                            }
                        }
                        else return false;
                    }

                    if (lddata.channelList.Count != found) return false;
                    else return true;
                }
                else return false;
            }
            else return false;

        }

        void NamedPipe_logMessage(string message)
        {

        }

        /// <summary>
        /// Each message uses a new NamedPipes object sent to the pipe named "DMS", with 1000 as the
        /// third argument.
        /// </summary>
        private void NamedPipe_SendToDMS(string message)
        {
            NamedPipes namedpipes = new NamedPipes();
            namedpipes.logMessage += NamedPipe_logMessage;
            namedpipes.Send(message, "DMS", 1000);
        }

        /// <summary>
        /// Refreshes the bottom and surface readouts when any series has points. The loop returns
        /// after the first non-empty series, so the refresh runs at most once per resize.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (viewMode == Constants.BHC)
            {
                if (lcuWell.ViewXY.PointLineSeries.Count == 0) return;
                for (int i = lcuWell.ViewXY.PointLineSeries.Count - 1; i >= 0; i--)
                {
                    if (lcuWell.ViewXY.PointLineSeries[i].PointCount > 0)
                    {
                        RefreshBHCValue();
                        SolveSurfaceConcentrationAndDateTimeAndDischarge();
                        return;
                    }
                }


            }
        }
        /// <summary>
        /// Three paths: forced close only removes the temporary file; report mode saves the picture
        /// and stops the reader; otherwise the user may have to confirm. In the non-forced paths
        /// the temporary file is removed even when the close was cancelled.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (forceCloseWindow)
            {
                RemoveTemporarySaveFile();
            }
            else
            {
                if (!string.IsNullOrEmpty(jobReportDestinationSettingsFile) && !string.IsNullOrEmpty(jobReportDestinationPictureFile))
                {
                    JobReportSave();

                    if (lcuWell != null)
                    {
                        lcuWell.Dispose();
                    }
                    programClosed = true;
                }
                else
                {
                    // The confirmation applies only while a process named
                    // Globals.serverProcessName is running. If it is not running, neither the
                    // chart disposal nor the programClosed assignment happens here; the reader is
                    // a background thread, so process exit still ends it.
                    bool process = false;
                    foreach (Process p in Process.GetProcesses())
                    {
                        if (p.ProcessName == Globals.serverProcessName)
                        {
                            process = true;
                            break;
                        }
                    }

                    if (process)
                    {
                        // Asks only when this instance is writing derived rows for two real
                        // channels, meaning neither unit connection is "-". Declining cancels the
                        // close.
                        if (createNewChannels && ldData.channelList.Count >= 2)
                        {
                            if (ldData.channelList[0].unitConnection != "-" && ldData.channelList[1].unitConnection != "-")
                            {
                                if (!MyMessageBox.ShowWindow(this, dictionary.Translate("AreYouSureYouWantCloseProgram?"), dictionary.Translate("WindowTitleWellboreView")))
                                    e.Cancel = true;
                            }
                        }
                        else
                        {
                            if (lcuWell != null)
                            {
                                lcuWell.Dispose();
                            }
                            programClosed = true;
                        }
                    }
                }

                RemoveTemporarySaveFile();
            }
        }

        /// <summary>
        /// Renders the window at 96 DPI into a bitmap sized to gdMainWindow, so one
        /// device-independent unit becomes one pixel, and writes it to the report picture path.
        /// </summary>
        private void JobReportSave()
        {
            double dpiX = 96;
            double dpiY = 96;

            RenderTargetBitmap rtb = new RenderTargetBitmap((int)gdMainWindow.ActualWidth, (int)gdMainWindow.ActualHeight, dpiX, dpiY, PixelFormats.Pbgra32);
            rtb.Render(this);
            ExportDialog.ExportBitmapToFile(rtb, jobReportDestinationPictureFile);
        }

        /// <summary>
        /// Applies only when there is no report settings destination. The ReadOnly attribute that
        /// SaveSettings sets must be cleared before the delete.
        /// </summary>
        private void RemoveTemporarySaveFile()
        {
            if (string.IsNullOrEmpty(jobReportDestinationSettingsFile))
            {
                if (!string.IsNullOrEmpty(mainData.mainDirectoryPath) && !string.IsNullOrEmpty(mainData.LSTempFolder))
                {
                    string filepath = System.IO.Path.Combine(mainData.mainDirectoryPath, mainData.LSTempFolder, GetLSFilename());
                    if (File.Exists(filepath))
                    {
                        File.SetAttributes(filepath, FileAttributes.Normal);
                        File.Delete(filepath);
                    }
                }
            }
        }

        /// <summary>
        /// Writes ldData either to mainDirectoryPath/LSTempFolder/settingsFilename, clearing
        /// ReadOnly before the overwrite and setting it again afterwards, or to the report settings
        /// file, which stays writable. Nothing is written when either folder setting is empty.
        /// </summary>
        private void SaveSettings()
        {
            if (string.IsNullOrEmpty(jobReportDestinationSettingsFile))
            {
                if (!string.IsNullOrEmpty(mainData.mainDirectoryPath) && !string.IsNullOrEmpty(mainData.LSTempFolder))
                {
                    string filepath = System.IO.Path.Combine(mainData.mainDirectoryPath, mainData.LSTempFolder, GetLSFilename());
                    if (File.Exists(filepath)) File.SetAttributes(filepath, FileAttributes.Normal);
                    Serialization.SerializeObject(filepath, ldData);
                    File.SetAttributes(filepath, FileAttributes.ReadOnly);
                }
            }
            else
            {
                if (File.Exists(jobReportDestinationSettingsFile)) File.SetAttributes(jobReportDestinationSettingsFile, FileAttributes.Normal);
                Serialization.SerializeObject(jobReportDestinationSettingsFile, ldData);
            }
        }

        private string GetLSFilename()
        {
            return settingsFilename;
        }

        private void timer1_Timer(object sender, EventArgs e)
        {
            if (ldData != null)
            {
                // The non-short-circuit | evaluates all four comparisons; any difference between
                // stored and current geometry triggers a save of geometry and settings.
                if (ldData.WindowHeight != ResizeWindow.GetWindowCoordinates(this).Height |
                ldData.WindowWidth != ResizeWindow.GetWindowCoordinates(this).Width |
                ldData.WindowX != ResizeWindow.GetWindowCoordinates(this).Left |
                ldData.WindowY != ResizeWindow.GetWindowCoordinates(this).Top)
                {
                    SaveWindowParameters(ldData);
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Shows the stored title, which is set to the window title in Window_Loaded, and hides it
        /// when showTitle is off.
        /// </summary>
        public void UpdateTitle()
        {
            lblTitle.Content = ldData.WindowTitle;
            if (ldData.showTitle)
            {
                lblTitle.Visibility = Visibility.Visible;
            }
            else
            {
                lblTitle.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// The theme resources are applied before the chart colors, then settings are saved.
        /// </summary>
        public void UpdateWindow()
        {
            myStyles.SetResource(ldData.colorTheme);

            if (viewMode == Constants.BHC)
            {
                UpdateChart();
                SaveSettings();
            }
        }

        /// <summary>
        /// Restores the saved position and size through the resize bar; it is only called on the
        /// restore path.
        /// </summary>
        private void LoadWindowParameters()
        {
            if (ldData != null)
            {
                ucResizeBar.LoadWindowParameters(this, ldData.WindowX, ldData.WindowY, ldData.WindowWidth, ldData.WindowHeight);
            }
        }

        private void SaveWindowParameters(LDData ldData)
        {
            //save window parameters
            if (ldData != null)
            {
                double x, y, h, w;
                // The resize bar returns x, y, w and h in that order, and they are stored under
                // their matching names.
                ucResizeBar.GetWindowParameters(this, out x, out y, out w, out h);
                ldData.WindowHeight = h;
                ldData.WindowWidth = w;
                ldData.WindowX = x;
                ldData.WindowY = y;
            }
        }
        #endregion

        #region frame settings

        /// <summary>
        /// Adds the address only if it is not already in serverIpList; the same address given twice
        /// is kept once.
        /// </summary>
        private void AddToserverIpList(string ip)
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
            catch (Exception ex)
            {
                MyLog.Write(mainData, "VW.AddToServerIpList: " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Frame styles are stored as 0 for standard, 1 for frame and 2 for none; ChangeWindowStyle
        /// treats any other value as standard.
        /// </summary>
        private void cmWindowFrame_Standard_Click(object sender, RoutedEventArgs e)
        {
            if (ldData == null) return;
            ldData.WindowFrameStyle = 0;
            ChangeWindowStyle();
        }

        private void cmWindowFrame_Frame_Click(object sender, RoutedEventArgs e)
        {
            if (ldData == null) return;
            ldData.WindowFrameStyle = 1;
            ChangeWindowStyle();
        }

        private void cmWindowFrame_None_Click(object sender, RoutedEventArgs e)
        {
            if (ldData == null) return;
            ldData.WindowFrameStyle = 2;
            ChangeWindowStyle();
        }
        /// <summary>
        /// The settings dialog receives ldData itself as its model.
        /// </summary>
        private void cmSettingsAll_Click(object sender, RoutedEventArgs e)
        {
            Settings frm = new Settings(ldData, dictionary);

            frm.Owner = this;
            frm.ShowDialog();
        }
        #endregion

        /// <summary>
        /// Both custom frame styles show the window's own close button; the standard style hides
        /// it. The chosen style is saved at once.
        /// </summary>
        public void ChangeWindowStyle()
        {
            if (ldData == null) return;

            if (ldData.WindowFrameStyle == 1)
            {
                ucResizeBar.ChangeWindowsFrameStyle(this, ResizeBar.WindowFrameStyle.Frame);
                ucCloseButton.Visibility = Visibility.Visible;
                ucCloseButton.ShowCloseButton();
                ucCloseButton.HideCloseButton(true);
            }
            else if (ldData.WindowFrameStyle == 2)
            {
                ucResizeBar.ChangeWindowsFrameStyle(this, ResizeBar.WindowFrameStyle.None);
                ucCloseButton.Visibility = Visibility.Visible;
                ucCloseButton.ShowCloseButton();
                ucCloseButton.HideCloseButton(true);
            }
            else
            {
                ucResizeBar.ChangeWindowsFrameStyle(this, ResizeBar.WindowFrameStyle.Standard);
                ucCloseButton.Visibility = Visibility.Hidden;
                ucCloseButton.HideCloseButton(false);
            }

            SaveSettings();
        }

        #region set default settings methods

        /// <summary>
        /// Defaults: volume unit "m³", five color-bar colors that SetBarColorsAndRange maps to
        /// Gradient_1 through Gradient_5 in order, and a color range from 0 to 1500.
        /// </summary>
        private BottomHoleSettings LoadDefaultSettings()
        {
            BottomHoleSettings settings = new BottomHoleSettings();

            //default bottomHole settings
            settings.VolumeUnit = "m³";
            settings.barBolors = new SerializedColor[]{(SerializedColor)Color.FromArgb(255, 0, 0, 75), (SerializedColor)Colors.Blue, (SerializedColor)Colors.Lime,
                (SerializedColor)Colors.Yellow, (SerializedColor)Colors.Red};
            settings.Minimum = 0;
            settings.Maximum = 1500;
            return settings;
        }

        #endregion

        #region correct position in myStyles.SetResource and set styles

        /// <summary>
        /// Theme 0 gets white Y labels and grid lines; every other theme gets black.
        /// </summary>
        private void UpdateChart()
        {
            if (ldData.colorTheme == 0)
            {
                lcuWell.ViewXY.YAxes[0].LabelsColor = Colors.White;
                lcuWell.ViewXY.YAxes[0].MajorGrid.Color = Colors.White;
            }
            else
            {
                lcuWell.ViewXY.YAxes[0].LabelsColor = Colors.Black;
                lcuWell.ViewXY.YAxes[0].MajorGrid.Color = Colors.Black;
            }
        }



        #endregion

        /// <summary>
        /// Starts the background reader. Each outer pass builds the derived channel definitions,
        /// creates the derived table if allowed and resets the view. The inner loop then reads
        /// batches of records on the UI thread and adds them to the chart until parametersChanged
        /// asks for a rebuild or the program closes. channels must hold at least two entries, and
        /// the selected job must be valid.
        /// </summary>
        private void BHCStart(List<ChannelViewType> channels)
        {
            if (channels.Count == 0) return;

            if (demoMode) MessageBox.Show(dictionary.Translate("InDemoModeProgramReadsDataOnlyOneMinute!"), dictionary.Translate("Warning"));

            // The demo countdown starts from this call, not from program start.
            demoModeStartDateTime = DateTime.Now;

            lblDemoModeTimeout.Content = "(" + 60.ToString() + ")";

            Thread thread = new Thread(delegate ()
            {

                while (!programClosed)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // The title is refreshed on every outer pass, so a job switched by NewJob
                        // appears after the rebuild.
                        Title = ldData.WindowTitle + " - " + channels[0].jobName;
                    }));

                    // parametersChanged is cleared here, and the block below runs on every outer
                    // pass whether or not it was set.
                    if (parametersChanged) parametersChanged = false;
                    {
                        string accessIp = "";

                        int numberOfRecordsToRead = 100;

                        accessIp = channels[0].serverIp;
                        DB db = new DB(DB.GetConnectionString(accessIp, mainData), mainData);

                        string tableName = "WV";
                        string unitName = dictionary.Translate("WellboreView");
                        // The derived data table name is built from channels[1].identifier and
                        // "WV", while the table itself is created under channels[0].identifier.
                        string wellboreViewTableName = DB.GetDataTableName(channels[1].identifier, tableName);
                        string channelString = "";
                        List<ChannelListType> dbChannels = new List<ChannelListType>();
                        List<ChannelViewType> channelListForSavingDataInDb = new List<ChannelViewType>();

                        for (int i = 0; i < channels.Count; i++)
                        {
                            // The first two channels are described with the unit stored on the
                            // server and saved with identity scaling (A = 1, B = 0). Further
                            // channels are copied unchanged. FindChannelOriginInDbList must find
                            // each of the first two channels, because its result is dereferenced
                            // directly.
                            if (i < 2)
                            {
                                ChannelType chOrigin = FindChannelOriginInDbList(channels[i]);
                                ChannelListType dbCh = new ChannelListType()
                                {
                                    name = dictionary.Translate("BottomHole_Prefix") + " " + GetChannelNameUser(channels, i),
                                    unit = chOrigin.unitOrigin,
                                };
                                dbChannels.Add(dbCh);
                                channelListForSavingDataInDb.Add(new ChannelViewType()
                                {
                                    serverIp = channels[i].serverIp,
                                    serverPort = channels[i].serverPort,
                                    jobName = channels[i].jobName,
                                    identifier = channels[i].identifier,
                                    unitConnection = channels[i].unitConnection,
                                    unitName = channels[i].unitName,
                                    unitNameUser = channels[i].unitNameUser,
                                    channelName = channels[i].channelName,
                                    channelNameUser = channels[i].channelNameUser,
                                    channelUnitName = chOrigin.unitOrigin,
                                    channelUnitNameUser = chOrigin.unitOrigin,
                                    A0 = 1d,
                                    B0 = 0d,
                                    A1 = 1d,
                                    B1 = 0d,
                                });
                            }
                            else
                            {
                                ChannelListType dbCh = new ChannelListType()
                                {
                                    name = dictionary.Translate("BottomHole_Prefix") + " " + GetChannelNameUser(channels, i),
                                    unit = channels[i].channelUnitName,
                                };
                                dbChannels.Add(dbCh);
                                channelListForSavingDataInDb.Add(channels[i]);
                            }

                            // Under the lock shared with NewJob, each unit is searched by channel
                            // name alone, and any match supplies translated user names with the
                            // prefix. A unit-connection suffix is added when two channels share a
                            // user name.
                            lock (ldData)
                            {
                                foreach (UnitType unit in dbList[selectedDbIndex].jobList[selectedJobIndex].unitList)
                                {
                                    int index = unit.channelList.FindIndex(x => x.name == channels[i].channelName);
                                    if (index != -1)
                                    {
                                        ChannelType channel = unit.channelList[index];
                                        dbChannels.Last().nameUser = dictionary.AddPrefixToTranslations(channel.channelTranslations, dictionary.Translate("BottomHole_Prefix") + " ");
                                        if (CheckIfChannelNameIsMoreThanOne(channels, i)) dbChannels.Last().nameUser = dictionary.AddSuffixToTranslations(dbChannels.Last().nameUser, " " + channels[i].unitConnection);
                                    }
                                }
                            }
                        }

                        List<string> channelNames = new List<string>();
                        foreach (ChannelListType channel in dbChannels)
                        {
                            channelNames.Add(channel.name);
                        }
                        // Column list used by every database write in this pass, in the same order
                        // as dbChannels.
                        channelString = db.PrepareChannelNamesString(channelNames, true);

                        // The derived table is created only when creation is enabled and not
                        // locked; a failed creation is not acted on.
                        if (createNewChannels && !lockCreatingData)
                        {
                            if (!CreateTableInDatabase(channels[0].identifier, dbChannels, tableName, unitName))
                            {

                            }
                        }

                        if (!string.IsNullOrEmpty(currentSettingsFilepath))
                        {
                            NamedPipe_SendToDMS(Constants.NP_BHC_TABLE_CREATED);
                        }

                        // Labels and the initial Y range from -WellboreVolume to 0 are set on the
                        // UI thread before any data is read.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            tbSurfaceChannelName.Text = channels[1].channelNameUser;
                            tbBHChannelName.Text = dictionary.Translate("BottomHole_Prefix") + " " + GetChannelNameUser(ldData.channelList, 1);

                            lblDischargeTotalUnit.Content = "[ " + dictionary.ExcludeTranslation(channels[0].channelUnitNameUser, channels[0].channelUnitName) + " ]";
                            lblBHDischargeTotalUnit.Content = "[ " + dictionary.ExcludeTranslation(channels[0].channelUnitNameUser, channels[0].channelUnitName) + " ]";

                            lblSurfaceChannelUnit.Content = "[ " + dictionary.ExcludeTranslation(channels[1].channelUnitNameUser, channels[1].channelUnitName) + " ]";
                            lblBHChannelUnit.Content = "[ " + dictionary.ExcludeTranslation(channels[1].channelUnitNameUser, channels[1].channelUnitName) + " ]";

                            lcuWell.ViewXY.YAxes[0].SetRange(wellParameters.WellboreVolume * -1, 0);
                            srWellView.Minimum = 0;
                        }));

                        AxisYBoundaries[0] = -1 * (wellParameters.SurfaceVolume + wellParameters.WellboreVolume);
                        AxisYBoundaries[1] = 0;

                        List<ChannelViewType> visibleChannels = new List<ChannelViewType>();
                        visibleChannels.Add(channels[0]);
                        visibleChannels.Add(channels[1]);

                        // Starting with lastId -1 and theHighestId 0 makes the first pass skip the
                        // highest-id query: -1 >= 0 is false, so it reads from the first record,
                        // and each read updates theHighestId.
                        int lastId = -1;
                        int theHighestId = 0;

                        DataExportOptionsType options = new DataExportOptionsType(mainData, DataExportOptionsType.SettingsType.Programs);
                        nrOfImportantDigits = options.DigitsPrograms;

                        while (!programClosed)
                        {
                            if (parametersChanged)
                            {
                                parametersChanged = false;
                                break;
                            }

                            DateTime dateTime;
                            List<float> data = new List<float>();
                            int actualRecordId = -1;

                            {
                                bool blockReading = false;
                                // Remaining time is 60 minus the whole elapsed seconds; 45.7
                                // seconds elapsed shows 15. After 60 seconds blockReading is set
                                // and each pass reads nothing, while the loop keeps running.
                                if (demoMode)
                                {
                                    int timeout = 0;
                                    if (!blockReading)
                                    {
                                        if (DateTime.Now <= demoModeStartDateTime.AddSeconds(60))
                                        {
                                            timeout = 60 - (int)(DateTime.Now - demoModeStartDateTime).TotalSeconds;
                                        }
                                        else
                                        {
                                            blockReading = true;
                                            timeout = 0;
                                        }
                                        lblDemoModeTimeout.Dispatcher.Invoke(new Action(() =>
                                        {
                                            lblDemoModeTimeout.Content = "(" + timeout.ToString() + ")";
                                        }));
                                    }
                                }

                                // All reading happens inside Dispatcher.Invoke because every
                                // record updates labels and the chart; BeginUpdate and EndUpdate
                                // batch the chart changes of one pass.
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    lcuWell.BeginUpdate();

                                    // Records per pass: 0 when demo time is over, replaySpeed / 10
                                    // in replay (30 gives 3), otherwise 200.
                                    if (blockReading) numberOfRecordsToRead = 0;
                                    else if (replayEnabled) numberOfRecordsToRead = replaySpeed / 10;
                                    else
                                    {
                                        numberOfRecordsToRead = 200;
                                    }

                                    // The highest id is re-queried only after catching up. If it
                                    // is now lower than lastId, the data was replaced, and reading
                                    // restarts from -1.
                                    if (lastId >= theHighestId)
                                    {
                                        theHighestId = db.ReadTheHighestId(visibleChannels);

                                        if (theHighestId < lastId) lastId = -1;
                                    }

                                    // Reading also stops while the left mouse button is held, so
                                    // dragging the slider is not overridden by new records. Each
                                    // successful read returns the record after lastId and updates
                                    // theHighestId.
                                    while (!programClosed && lastId < theHighestId && numberOfRecordsToRead > 0 && Mouse.LeftButton == MouseButtonState.Released && db.ReadDataLineAllChannels(lastId, visibleChannels, useModifiedData, out data, out dateTime, out actualRecordId, out theHighestId))
                                    {
                                        numberOfRecordsToRead--;
                                        lastId = actualRecordId;
                                        lblCurrentDataTime.Content = dateTime.ToString("T");
                                        lblDischargeTotal.Content = ConvertDouble.ToDouble(data[DISCHARGE], nrOfImportantDigits).ToString();
                                        // Bottom-hole discharge is total discharge minus surface
                                        // and wellbore volume. With surface 2, wellbore 10 and
                                        // discharge 15 it shows 3; at 12 or less it shows "-".
                                        if (data[DISCHARGE] > wellParameters.SurfaceVolume + wellParameters.WellboreVolume)
                                            lblBHDischargeTotal.Content = ConvertDouble.ToDouble(data[DISCHARGE] - (wellParameters.SurfaceVolume + wellParameters.WellboreVolume), nrOfImportantDigits).ToString();
                                        else
                                            lblBHDischargeTotal.Content = "-";
                                        lblSurfaceChannelValue.Content = ConvertDouble.ToDouble(data[CONCENTRATION], nrOfImportantDigits).ToString();

                                        // The slider's range and position follow the latest
                                        // discharge, so its right end is always the newest data.
                                        srWellView.Maximum = data[DISCHARGE];
                                        srWellView.Value = data[DISCHARGE];

                                        AddPointToView(dateTime, data.ToArray(), db, wellboreViewTableName, channelString, actualRecordId, channelListForSavingDataInDb);

                                    }

                                    lcuWell.EndUpdate();
                                    RefreshBHCValue();
                                }));
                            }

                            // Sleeps 200 ms when caught up and 10 ms while behind. In replay it
                            // waits while paused, then 100 ms per pass.
                            if (!replayEnabled)
                            {
                                if (lastId == theHighestId) Thread.Sleep(200);
                                else Thread.Sleep(10);
                            }
                            else
                            {
                                while (replayEnabled && !replayStart) Thread.Sleep(100);
                                Thread.Sleep(100);
                            }

                            // In quick report mode the window closes as soon as the reader has
                            // caught up; Window_Closing then writes the report.
                            if (quickJobReport)
                            {
                                if (theHighestId == lastId)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        Close();
                                    }));
                                }
                            }
                        }
                    }
                    // Pause between outer passes, after a rebuild request or once the program is
                    // closed.
                    Thread.Sleep(100);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Counts every channel whose user name equals the one at index, including itself; a count
        /// of 2 or more returns true.
        /// </summary>
        private static bool CheckIfChannelNameIsMoreThanOne(List<ChannelViewType> channels, int index)
        {
            int count = 0;
            foreach (ChannelViewType ch in channels)
            {
                if (channels[index].channelNameUser == ch.channelNameUser) count++;
            }
            if (count > 1) return true; else return false;
        }

        /// <summary>
        /// Colliding user names get the unit connection appended so the derived channel names stay
        /// distinct.
        /// </summary>
        public static string GetChannelNameUser(List<ChannelViewType> channels, int index)
        {
            if (CheckIfChannelNameIsMoreThanOne(channels, index)) return channels[index].channelNameUser + " " + channels[index].unitConnection;
            else return channels[index].channelNameUser;
        }

        /// <summary>
        /// Looks up the server-side channel for a view channel by unit connection and then by name,
        /// under the shared lock; returns null when either is missing.
        /// </summary>
        private ChannelType FindChannelOriginInDbList(ChannelViewType channel)
        {
            lock (ldData)
            {
                int indexUnit = dbList[selectedDbIndex].jobList[selectedJobIndex].unitList.FindIndex(x => x.connection == channel.unitConnection);
                if (indexUnit == -1) return null;
                int indexChannel = dbList[selectedDbIndex].jobList[selectedJobIndex].unitList[indexUnit].channelList.FindIndex(x => x.name == channel.channelName);
                if (indexChannel == -1) return null;
                return dbList[selectedDbIndex].jobList[selectedJobIndex].unitList[indexUnit].channelList[indexChannel];
            }
        }

        /// <summary>
        /// Prepares the derived unit for a job: first the channel-name table (created and filled,
        /// or missing names inserted and existing ones updated), then the data table (created, or
        /// missing columns added), then a unit-list entry if none has this id. It uses the default
        /// connection from mainData and returns false at the first failing step, leaving earlier
        /// steps in place.
        /// </summary>
        private bool CreateTableInDatabase(string identifier, List<ChannelListType> newChannels, string generatedTableName, string generatedUnitName)
        {
            string connectionString = DB.GetConnectionString(mainData);
            DB db = new DB(connectionString, mainData);


            string unitId = generatedTableName;
            bool tableDataExists = false;
            bool tableChannelNamesExists = false;
            string dataTableName = DB.GetDataTableName(identifier, unitId);
            string channelTableName = DB.GetChannelTableName(identifier, unitId);

            if (!db.CheckIfTableExists(channelTableName, ref tableChannelNamesExists)) return false;
            if (!tableChannelNamesExists)
            {
                if (!db.CreateChannelTable(identifier, unitId)) return false;
                foreach (ChannelListType channel in newChannels)
                {
                    if (!db.InsertIntoChannelNamesTable(identifier, unitId, channel)) return false;
                }
            }
            else
            {
                List<ChannelType> existingChannels = db.ReadChannelList(identifier, unitId, dictionary);
                foreach (ChannelListType channel in newChannels)
                {
                    if (!existingChannels.Exists(x => x.name == channel.name))
                    {
                        if (!db.InsertIntoChannelNamesTable(identifier, unitId, channel)) return false;
                    }
                    else
                    {
                        if (!db.UpdateInChannelNamesTable(identifier, unitId, channel.name, channel)) return false;
                    }
                }
            }

            if (!db.CheckIfTableExists(dataTableName, ref tableDataExists)) return false;
            if (!tableDataExists)
            {
                if (!db.CreateDataTable(identifier, unitId, newChannels)) return false;
            }
            else
            {
                List<string> channelNames = db.ReadColumnNames(dataTableName);
                foreach (ChannelListType channel in newChannels)
                {
                    if (!channelNames.Exists(x => x == channel.name))
                    {
                        if (!db.AddColumnInTable(dataTableName, channel.name)) return false;
                    }
                }
            }

            List<UnitType> units = db.ReadUnitList(identifier, dictionary);
            if (!units.Exists(x => x.connection == unitId))
            {
                UnitListType unit = new UnitListType()
                {
                    id = unitId,
                    name = generatedUnitName,
                    nameUser = dictionary.inFiveCHarLanguage + ":" + dictionary.Translate(generatedUnitName) + ",",
                    channelListFilename = "",
                    manufacturer = "",
                };
                if (!db.InsertIntoUnitListTable(identifier, unit)) return false;
            }
            return true;
        }

        /// <summary>
        /// A discharge of zero or less clears all series and ticks and, when creating, writes an
        /// all-zero row. Otherwise the record becomes a point (X concentration, Y discharge, Tag
        /// timestamp), colored by the color bar. Then the view is slid to the new discharge, and,
        /// when creating, the record found at the bottom of the view is written to the derived
        /// table under the current record id.
        /// </summary>
        private void AddPointToView(DateTime dateTime, float[] data, DB db, string dcTableName, string channelString, int actualRecordId, List<ChannelViewType> channelListForSavingDataInDb)
        {
            Point[] points = new Point[1];
            if (data[DISCHARGE] <= 0) //is ending and new point is not needed
            {
                lcuWell.ViewXY.PointLineSeries.Clear();
                lcuWell.ViewXY.YAxes[0].CustomTicks.Clear();

                if (createNewChannels)
                {
                    float[] zeroArray = new float[channelListForSavingDataInDb.Count];
                    for (int index = 0; index < zeroArray.Length; index++) zeroArray[index] = 0;
                    AddPointToDatabase(actualRecordId, dateTime, zeroArray, db, dcTableName, channelString);
                }
            }
            else
            {
                points[0].X = data[CONCENTRATION];
                points[0].Y = data[DISCHARGE];
                points[0].Tag = dateTime.ToString(dateTimeFormat, CultureInfo.InvariantCulture);

                AxisYBoundaries[1] = data[DISCHARGE];

                Color color = rctColors.GetColor(data[CONCENTRATION]);

                Arction.WPF.LightningChartUltimate.SeriesXY.PointLineSeries serie = null;

                if (lcuWell.ViewXY.PointLineSeries.Count == 0)
                {
                    serie = AddSerie(color);
                    lcuWell.ViewXY.PointLineSeries.Add(serie);
                }
                else serie = lcuWell.ViewXY.PointLineSeries[lcuWell.ViewXY.PointLineSeries.Count - 1];

                // A color change ends the current series: the point goes into the old series and
                // also starts a new one, so adjacent bars meet without a gap.
                if (serie.LineStyle.Color != color)
                {
                    serie.AddPoints(points, true);
                    serie = AddSerie(color);
                    lcuWell.ViewXY.PointLineSeries.Add(serie);
                }

                serie.AddPoints(points, true);

                if (lcuWell.ViewXY.PointLineSeries.Count > 0)
                {
                    // A concentration tick is added at the first point and whenever discharge has
                    // risen more than one twentieth of the total volume since the last tick; with
                    // a total of 12, that is more than 0.6.
                    if (lcuWell.ViewXY.YAxes[0].CustomTicks.Count == 0)
                        AddCustomTick(points[0]);
                    else if (data[DISCHARGE] - lcuWell.ViewXY.YAxes[0].CustomTicks[lcuWell.ViewXY.YAxes[0].CustomTicks.Count - 1].AxisValue > (wellParameters.SurfaceVolume + wellParameters.WellboreVolume) / 20)
                        AddCustomTick(points[0]);
                }
                else lcuWell.ViewXY.YAxes[0].CustomTicks.Clear();

                if (Mouse.LeftButton == MouseButtonState.Released)
                {
                    // Y range is [D - W - S, D - S]. With discharge D 15, surface S 2 and wellbore
                    // W 10 it becomes [3, 13], a window one wellbore volume tall. The range is
                    // left alone while the user holds the mouse button.
                    lcuWell.ViewXY.YAxes[0].SetRange(data[DISCHARGE] - wellParameters.WellboreVolume - wellParameters.SurfaceVolume, data[DISCHARGE] - wellParameters.SurfaceVolume);
                }

                lcuWell.ViewXY.XAxes[0].SetRange(-1e+201, 1.4e+201);

                if (createNewChannels)
                {
                    float[] d = new float[channelListForSavingDataInDb.Count];
                    Point point = new Point();
                    int serieNr = 0;
                    // Takes the point nearest the current bottom of the view, reads every channel
                    // at that point's timestamp and stores that row under the new record id; zeros
                    // are stored when no point or row is found.
                    if (FindPointAtYValue(lcuWell.ViewXY.YAxes[0].Minimum, out point, out serieNr))
                    {
                        DateTime dt = DateTime.ParseExact((string)point.Tag, dateTimeFormat, CultureInfo.InvariantCulture);

                        List<float> zData;
                        int idOriginal;

                        if (db.ReadDataLineAllChannelsAtTime(dt, channelListForSavingDataInDb, useModifiedData, out zData, out idOriginal))
                        {
                            d = zData.ToArray();
                        }
                        else
                        {
                            for (int index = 0; index < d.Length; index++) d[index] = 0;
                        }
                    }
                    else
                    {
                        for (int index = 0; index < d.Length; index++) d[index] = 0;
                    }

                    AddPointToDatabase(actualRecordId, dateTime, d, db, dcTableName, channelString);
                }
            }
        }

        /// <summary>
        /// Writes are skipped during replay, so replaying the data does not rewrite derived rows.
        /// </summary>
        void AddPointToDatabase(int recordId, DateTime dateTime, float[] data, DB db, string dcTableName, string channelString)
        {
            if (!replayEnabled)
            {
                db.AddOrUpdatePointInDatabase(recordId, channelString, dateTime, data, dcTableName);
            }
        }

        void AddCustomTick(Point point)
        {
            // The tick sits at the point's discharge and is labelled with its concentration,
            // rounded to nrOfImportantDigits.
            Arction.WPF.LightningChartUltimate.Axes.CustomAxisTick tick = new Arction.WPF.LightningChartUltimate.Axes.CustomAxisTick(lcuWell.ViewXY.YAxes[0], point.Y, ConvertDouble.ToDouble(point.X, nrOfImportantDigits).ToString());
            lcuWell.ViewXY.YAxes[0].CustomTicks.Add(tick);
            lcuWell.ViewXY.YAxes[0].InvalidateCustomTicks();
        }

        private Arction.WPF.LightningChartUltimate.SeriesXY.PointLineSeries AddSerie(Color color)
        {
            Arction.WPF.LightningChartUltimate.SeriesXY.PointLineSeries serie = new Arction.WPF.LightningChartUltimate.SeriesXY.PointLineSeries();

            // Series use a 100-wide line and 100 by 3 rectangle points in one flat color, with
            // mouse highlighting off.
            serie = new Arction.WPF.LightningChartUltimate.SeriesXY.PointLineSeries(lcuWell.ViewXY, lcuWell.ViewXY.XAxes[0], lcuWell.ViewXY.YAxes[0]);

            serie.LineStyle.Width = 100;
            serie.PointStyle.Shape = Arction.WPF.LightningChartUltimate.Shape.Rectangle;
            serie.PointStyle.Width = 100;
            serie.PointStyle.Height = 3;
            serie.PointStyle.Color1 = color;
            serie.PointStyle.Color2 = color;
            serie.PointStyle.Color3 = color;
            serie.PointStyle.GradientFill = Arction.WPF.LightningChartUltimate.GradientFillPoint.None;
            serie.PointsVisible = true;
            serie.MouseHighlight = Arction.WPF.LightningChartUltimate.MouseOverHighlight.None;

            serie.LineStyle.Color = color;

            return serie;
        }

        /// <summary>
        /// Shows the concentration at the bottom of the current Y range and moves the color bar's
        /// arrow to it; "-" when no point is found.
        /// </summary>
        private void RefreshBHCValue()
        {
            if (lcuWell == null) return;
            if (lcuWell.ViewXY == null) return;
            Point point;
            int serieNr = 0;
            if (FindPointAtYValue((double)lcuWell.ViewXY.YAxes[0].Minimum, out point, out serieNr))
            {
                lblBHChannelValue.Content = ConvertDouble.ToDouble(point.X, nrOfImportantDigits).ToString();
                rctColors.ArrowPosition = point.X;
            }
            else
            {
                lblBHChannelValue.Content = "-";
            }
        }
        /// <summary>
        /// Looks up the discharge at Maximum + SurfaceVolume. After AddPointToView's range that is
        /// the latest discharge D (D - S + S); after slider moves it is the slider position. Shows
        /// that point's concentration, time, total discharge and bottom-hole discharge, or "-" when
        /// no point is found.
        /// </summary>
        private void SolveSurfaceConcentrationAndDateTimeAndDischarge() // for line above x axis
        {
            if (FindPointAtYValue((double)lcuWell.ViewXY.YAxes[0].Maximum + wellParameters.SurfaceVolume, out Point point, out int serieNr))
            {
                lblSurfaceChannelValue.Content = ConvertDouble.ToDouble(point.X, nrOfImportantDigits).ToString();
                DateTime dateTime = DateTime.ParseExact((string)point.Tag, dateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None);
                lblCurrentDataTime.Content = dateTime.ToString("T");
                lblDischargeTotal.Content = ConvertDouble.ToDouble(point.Y, nrOfImportantDigits).ToString();
                if (point.Y > wellParameters.SurfaceVolume + wellParameters.WellboreVolume)
                    lblBHDischargeTotal.Content = ConvertDouble.ToDouble(point.Y - (wellParameters.SurfaceVolume + wellParameters.WellboreVolume), nrOfImportantDigits).ToString();
                else
                    lblBHDischargeTotal.Content = "-";
            }
            else
            {
                lblSurfaceChannelValue.Content = "-";
                lblDischargeTotal.Content = "-";
                lblBHDischargeTotal.Content = "-";
            }
        }

        /// <summary>
        /// Returns the stored point nearest YValue. At least two points must exist across all
        /// series. Series are walked from last to first, skipping empty ones and those whose first
        /// point lies above YValue. A one-point series is paired with the first point of the next
        /// series; otherwise its points are scanned from the end for the first lower neighbour
        /// below YValue. With Y values 1, 3, 5 and YValue 4, the pair (3, 5) ties, and the higher
        /// point, 5, is returned. A YValue below every series start returns false.
        /// </summary>
        private bool FindPointAtYValue(double YValue, out Point point, out int serieNr) // serie with points separated with n-points
        {
            point = new Point();
            Point point1 = new Point(); // lower boundary with 2 points
            Point point2 = new Point(); // higher boundary with 2 points
            serieNr = -1;

            int totalCount = 0;
            for (int i = 0; i < lcuWell.ViewXY.PointLineSeries.Count; i++)
            {
                totalCount += lcuWell.ViewXY.PointLineSeries[i].PointCount;
                // Counting stops once more than two points are seen; only the at-least-two
                // condition matters.
                if (totalCount > 2)
                {
                    break;
                }
            }
            if (totalCount < 2) return false;

            for (int i = lcuWell.ViewXY.PointLineSeries.Count - 1; i >= 0; i--)
            {
                while (lcuWell.ViewXY.PointLineSeries[i].PointCount == 0)
                {
                    i--;
                    if (i < 0) return false;
                }
                while (YValue < lcuWell.ViewXY.PointLineSeries[i].Points[0].Y)
                {
                    i--;
                    if (i < 0) return false;
                }

                if (lcuWell.ViewXY.PointLineSeries[i].PointCount == 1)
                {
                    if (i + 1 < lcuWell.ViewXY.PointLineSeries.Count)
                    {
                        point1 = lcuWell.ViewXY.PointLineSeries[i + 1].Points[0]; // upper point
                        point2 = lcuWell.ViewXY.PointLineSeries[i].Points[0];     // lower point
                        point = FindPoint(YValue, point2, point1);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                for (int ind = lcuWell.ViewXY.PointLineSeries[i].PointCount - 1; ind > 0; ind--)
                {
                    if (lcuWell.ViewXY.PointLineSeries[i].Points[ind - 1].Y < YValue)
                    {
                        point1 = lcuWell.ViewXY.PointLineSeries[i].Points[ind];      // upper point
                        point2 = lcuWell.ViewXY.PointLineSeries[i].Points[ind - 1];  // lower point
                        point = FindPoint(YValue, point2, point1);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns whichever point is closer in Y; a tie returns the higher point.
        /// </summary>
        private Point FindPoint(double YValue, Point pointLower, Point pointHigher)
        {
            if (ABS(YValue, pointLower.Y) < ABS(YValue, pointHigher.Y)) return pointLower;
            else return pointHigher;
        }

        /// <summary>
        /// Returns false when the series is empty or YValue lies outside its first and last Y;
        /// inside, the nearer point of the first pair from the end whose lower Y is below YValue is
        /// returned, with ties going to the higher point.
        /// </summary>
        private bool FindPoint(Arction.WPF.LightningChartUltimate.SeriesXY.PointLineSeries serie, double YValue, out Point point) // serie with points separated with 2-points
        {
            point = new Point();

            if (serie.PointCount == 0) return false;

            if (YValue < serie.Points[0].Y) return false;
            if (YValue > serie.Points[serie.PointCount - 1].Y) return false;

            if (serie.PointCount == 1)
            {
                point = serie.Points[0];
                return true;
            }

            else for (int i = serie.PointCount - 2; i >= 0; i--)
                {
                    if (serie.Points[i].Y < YValue)
                    {
                        if (ABS(YValue, serie.Points[i].Y) < ABS(YValue, serie.Points[i + 1].Y)) point = serie.Points[i];
                        else point = serie.Points[i + 1];
                        return true;
                    }
                }
            return false;
        }

        /// <summary>
        /// Absolute difference of the two numbers, never negative.
        /// </summary>
        private double ABS(double number1, double number2)
        {
            if (number1 > number2) return number1 - number2;
            return number2 - number1;
        }

        string AxisY_FormatValueLabel(Arction.WPF.LightningChartUltimate.Axes.AxisBase axis, double value)
        {
            return null;
        }

        #region chart options
        #region setting channel

        /// <summary>
        /// Cancelling the channel dialog from the menu closes the window.
        /// </summary>
        private void cmChannels_Click(object sender, RoutedEventArgs e)
        {
            if (!ChooseChannels()) Close();
        }

        /// <summary>
        /// Opens the channel dialog with creation forced off in demo or locked mode. Its out values
        /// overwrite the selection fields however it ends. On OK the volume unit becomes channel
        /// 0's unit, labels and settings refresh, a unit converter is built for the chosen server,
        /// and well parameters are loaded. On the first run RefreshLabels returns early because
        /// wellParameters is still null, so the converter is not needed yet.
        /// </summary>
        private bool ChooseChannels()
        {
            if (demoMode) lockCreatingData = true;
            if (lockCreatingData)
            {
                createNewChannels = false;
            }
            SelectChannels frm = new SelectChannels(dbList, ldData, mainData, serverIpList, primaryServer, secondaryServer,
            selectedDbIndex, selectedJobIndex, useModifiedData, !lockCreatingData, createNewChannels, dictionary);
            frm.Owner = this;

            if (frm.ShowWindow(out selectedDbIndex, out selectedJobIndex, out useModifiedData, out createNewChannels))
            {
                ldData.bottomHoleSettings.VolumeUnit = ldData.channelList[0].channelUnitName;
                parametersChanged = true;
                RefreshLabels();
                SaveSettings();

                string connectionString = DB.GetConnectionString(dbList[selectedDbIndex].ip, mainData);
                unitConverter = new UnitConverter(connectionString, mainData.SQLDatabaseName, "UnitConverter");

                GetAndCalculateWellParameters();
                return true;
            }

            else
            {
                return false;
            }
        }
        #endregion

        #region set well parameters
        /// <summary>
        /// When stored parameters exist, the entry dialog opens prefilled with them; its result
        /// replaces wellParametersOrigin (null on cancel). GetAndCalculateWellParameters then reads
        /// the stored values again and refreshes the labels.
        /// </summary>
        private void cmWellParameters_Click(object sender, RoutedEventArgs e)
        {
            string connectionString = DB.GetConnectionString(dbList[selectedDbIndex].ip, mainData);
            DB db = new DB(connectionString, mainData);
            if (db.ReadWellParameters(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, out wellParametersOrigin)) wellParametersOrigin = GetWellParameters();

            GetAndCalculateWellParameters();
        }

        /// <summary>
        /// Creates wellParameters if needed with the current volume unit, then loads the job's
        /// stored parameters. If none exist, the user must enter them, and cancelling closes the
        /// window. RefreshLabels then converts the volumes.
        /// </summary>
        private void GetAndCalculateWellParameters()
        {
            if (wellParameters == null) wellParameters = new OldWellParameters();
            wellParameters.SurfaceVolumeUnit = ldData.bottomHoleSettings.VolumeUnit;
            wellParameters.WellboreVolumeUnit = ldData.bottomHoleSettings.VolumeUnit;

            string connectionString = DB.GetConnectionString(dbList[selectedDbIndex].ip, mainData);
            DB db = new DB(connectionString, mainData);
            OldWellParameters tmpWellParameters = new OldWellParameters();
            if (db.ReadWellParameters(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, out tmpWellParameters)) wellParametersOrigin = tmpWellParameters;
            else
            {
                wellParametersOrigin = new OldWellParameters();
                wellParametersOrigin = GetWellParameters();
            }
            if (wellParametersOrigin == null)
            {
                Close();
                return;
            }

            RefreshLabels();
            SaveSettings();
        }

        /// <summary>
        /// Converts surface and wellbore volume from their stored units to the current volume unit
        /// using the converter's factors and offsets. Each label shows the converted value with its
        /// unit and, when the units differ, the stored value and unit in parentheses. Returns early
        /// when either parameter set or bottomHoleSettings is missing.
        /// </summary>
        private void RefreshLabels()
        {
            if (wellParameters == null || wellParametersOrigin == null || ldData.bottomHoleSettings == null) return;

            if (ldData.channelList.Count >= 2)
            {
                tbSurfaceChannelName.Text = ldData.channelList[1].channelNameUser;
                tbBHChannelName.Text = dictionary.Translate("BottomHole_Prefix") + " " + GetChannelNameUser(ldData.channelList, 1);
            }

            UnitConverter.unitType unitOrigin = unitConverter.GetUnitParameters(wellParametersOrigin.SurfaceVolumeUnit);
            UnitConverter.unitType unitNew = unitConverter.GetUnitParameters(ldData.bottomHoleSettings.VolumeUnit);
            wellParameters.SurfaceVolume = UnitConverter.CalculateValue(wellParametersOrigin.SurfaceVolume, unitOrigin.factor, unitOrigin.offset, unitNew.factor, unitNew.offset);
            UnitConverter.unitType unitOrigin2 = unitConverter.GetUnitParameters(wellParametersOrigin.WellboreVolumeUnit);
            wellParameters.WellboreVolume = UnitConverter.CalculateValue(wellParametersOrigin.WellboreVolume, unitOrigin2.factor, unitOrigin2.offset, unitNew.factor, unitNew.offset);
            if (unitOrigin.name == unitNew.name)
                lblSurfaceVolume.Content = string.Format("{0} [ {1}]", ConvertDouble.ToDouble(wellParameters.SurfaceVolume, nrOfImportantDigits), dictionary.ExcludeTranslation(unitNew.nameUser, unitNew.name));
            else
                lblSurfaceVolume.Content = string.Format("{0} [ {1} ]   ({2} [ {3} ])", ConvertDouble.ToDouble(wellParameters.SurfaceVolume, nrOfImportantDigits), dictionary.ExcludeTranslation(unitNew.nameUser, unitNew.name), ConvertDouble.ToDouble(wellParametersOrigin.SurfaceVolume, nrOfImportantDigits), dictionary.ExcludeTranslation(unitOrigin.nameUser, unitOrigin.name));
            if (unitOrigin2.name == unitNew.name)
                lblWellboreVolume.Content = string.Format("{0} [ {1} ]", ConvertDouble.ToDouble(wellParameters.WellboreVolume, nrOfImportantDigits), dictionary.ExcludeTranslation(unitNew.nameUser, unitNew.name));
            else
                lblWellboreVolume.Content = string.Format("{0} [ {1} ]   ({2} [ {3} ])", ConvertDouble.ToDouble(wellParameters.WellboreVolume, nrOfImportantDigits), dictionary.ExcludeTranslation(unitNew.nameUser, unitNew.name), ConvertDouble.ToDouble(wellParametersOrigin.WellboreVolume, nrOfImportantDigits), dictionary.ExcludeTranslation(unitOrigin2.nameUser, unitOrigin2.name));
        }

        /// <summary>
        /// On OK the values in wellParametersOrigin, which the dialog was given, are written for
        /// the selected job and returned, and parametersChanged triggers a reader rebuild; on
        /// cancel the result is null.
        /// </summary>
        private OldWellParameters GetWellParameters()
        {
            EnterWellParameters frm = new EnterWellParameters(unitConverter, dictionary, wellParametersOrigin);
            frm.Owner = this;

            if (frm.ShowWindow())
            {
                parametersChanged = true;
                string connectionString = DB.GetConnectionString(dbList[selectedDbIndex].ip, mainData);
                DB db = new DB(connectionString, mainData);

                db.WriteWellParameters(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, wellParametersOrigin);

                return wellParametersOrigin;
            }
            else return null;
        }

        #endregion
        #region print method
        /// <summary>
        /// Renders the window at 96 DPI into a bitmap and hands it to the print dialog inside a
        /// uniformly stretched Image.
        /// </summary>
        private void cmPrint_Click(object sender, RoutedEventArgs e)
        {
            double dpiX = 96;
            double dpiY = 96;

            RenderTargetBitmap rtb = new RenderTargetBitmap((int)gdMainWindow.ActualWidth, (int)gdMainWindow.ActualHeight, dpiX, dpiY, PixelFormats.Pbgra32);
            rtb.Render(this);

            Image image = new Image();
            image.Stretch = Stretch.Uniform;
            image.Source = rtb;

            PrintDialog1 frm = new PrintDialog1(image, dictionary);
            frm.Owner = this;
            frm.ShowDialog();
        }

        #endregion

        #region export

        private void cmExport_Click(object sender, RoutedEventArgs e)
        {
            double dpiX = 96;
            double dpiY = 96;
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)gdMainWindow.ActualWidth, (int)gdMainWindow.ActualHeight, dpiX, dpiY, PixelFormats.Pbgra32);
            rtb.Render(this);
            // The suggested export name is the job name with '.', '/' and ':' removed.
            ExportDialog frm = new ExportDialog(rtb, dictionary, ldData.channelList[0].jobName.Replace(".", "").Replace("/", "").Replace(":", ""));
            frm.Owner = this;
            frm.ShowDialog();
        }

        #endregion

        /// <summary>
        /// Opening replay raises parametersChanged so the reader rebuilds and starts again from the
        /// first record. Reading stays paused until Play, and the menu item stays disabled until
        /// the replay window closes. The window is placed a quarter of the way down and at the
        /// horizontal middle of this window.
        /// </summary>
        private void cmReplay_Click(object sender, RoutedEventArgs e)
        {
            parametersChanged = true;
            cmReplay.IsEnabled = false;
            Replay frm = new Replay(ResizeWindow.GetWindowCoordinates(this).Top + ResizeWindow.GetWindowCoordinates(this).Height / 4, ResizeWindow.GetWindowCoordinates(this).Left + ResizeWindow.GetWindowCoordinates(this).Width / 2);
            frm.buttonPressed += new Replay.ButtonPressed(rp_buttonPressed);
            frm.speedChanged += new Replay.SpeedChanged(rp_speedChanged);
            frm.windowClosing += new Replay.WindowClosing(rp_windowClosing);
            frm.Owner = this;
            frm.Show();
            replayEnabled = true;
            replayStart = false;
        }

        private void rp_windowClosing()
        {
            cmReplay.IsEnabled = true;
            replayEnabled = false;
        }

        private void rp_speedChanged(int speed)
        {
            replaySpeed = speed;
        }

        /// <summary>
        /// Read restarts from the first record through a rebuild; Pause and Play only toggle
        /// replayStart, which the reader polls.
        /// </summary>
        private void rp_buttonPressed(Replay.Buttons btn)
        {
            if (btn == Replay.Buttons.Read)
            {
                parametersChanged = true;
            }
            else if (btn == Replay.Buttons.Pause)
            {
                replayStart = false;
            }
            else if (btn == Replay.Buttons.Play)
            {
                replayStart = true;
            }
        }

        #endregion

        #region settings colors

        private void cmColorsAndRange_Click(object sender, RoutedEventArgs e)
        {
            ColorsAndRangeSettings();
        }

        /// <summary>
        /// The dialog is given exactly five colors, and on OK all five are copied back into the
        /// settings, applied to the color bar and followed by a reader rebuild.
        /// </summary>
        private void ColorsAndRangeSettings()
        {
            Color[] colors = new Color[5] {(Color)ldData.bottomHoleSettings.barBolors[0], (Color)ldData.bottomHoleSettings.barBolors[1],
            (Color)ldData.bottomHoleSettings.barBolors[2], (Color)ldData.bottomHoleSettings.barBolors[3],
            (Color)ldData.bottomHoleSettings.barBolors[4] };
            ColorsAndRange frm = new ColorsAndRange(ldData.bottomHoleSettings.Minimum, ldData.bottomHoleSettings.Maximum,
            colors);
            frm.Owner = this;
            if (frm.ShowWindow(out double min, out double max, out colors))
            {
                ldData.bottomHoleSettings.Minimum = min;
                ldData.bottomHoleSettings.Maximum = max;
                ldData.bottomHoleSettings.barBolors[0] = (SerializedColor)colors[0];
                ldData.bottomHoleSettings.barBolors[1] = (SerializedColor)colors[1];
                ldData.bottomHoleSettings.barBolors[2] = (SerializedColor)colors[2];
                ldData.bottomHoleSettings.barBolors[3] = (SerializedColor)colors[3];
                ldData.bottomHoleSettings.barBolors[4] = (SerializedColor)colors[4];

                SetBarColorsAndRange();
                parametersChanged = true;
            }
        }

        /// <summary>
        /// The color bar set here is what AddPointToView queries for each point's color and where
        /// RefreshBHCValue moves the arrow.
        /// </summary>
        private void SetBarColorsAndRange()
        {
            rctColors.Minimum = ldData.bottomHoleSettings.Minimum;
            rctColors.Maximum = ldData.bottomHoleSettings.Maximum;
            rctColors.Gradient_1 = (Color)ldData.bottomHoleSettings.barBolors[0];
            rctColors.Gradient_2 = (Color)ldData.bottomHoleSettings.barBolors[1];
            rctColors.Gradient_3 = (Color)ldData.bottomHoleSettings.barBolors[2];
            rctColors.Gradient_4 = (Color)ldData.bottomHoleSettings.barBolors[3];
            rctColors.Gradient_5 = (Color)ldData.bottomHoleSettings.barBolors[4];
        }

        #endregion
        #region slider valueChange method
        /// <summary>
        /// Reacts only while the left button is pressed, because the reader also sets Value;
        /// meanwhile the reader's loop stops reading. The Y range uses the same formula as
        /// AddPointToView with the slider value as discharge.
        /// </summary>
        private void srWellView_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                Slider slider = sender as Slider;
                lcuWell.ViewXY.YAxes[0].SetRange(slider.Value - wellParameters.WellboreVolume - wellParameters.SurfaceVolume, slider.Value - wellParameters.SurfaceVolume);
                RefreshBHCValue();
                SolveSurfaceConcentrationAndDateTimeAndDischarge();
                lcuWell.ViewXY.XAxes[0].SetRange(-1e+201, 1.4e+201);
            }
        }

        #endregion

        /// <summary>
        /// Each wheel step moves the slider by one thousandth of its range, clamped to its ends;
        /// with a range of 0 to 2000 a step is 2. The view and readouts are then updated as in a
        /// drag.
        /// </summary>
        private void srWellView_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0)
            {
                srWellView.Value += (srWellView.Maximum - srWellView.Minimum) / 1000;
                if (srWellView.Value > srWellView.Maximum) srWellView.Value = srWellView.Maximum;
            }
            else
            {
                srWellView.Value -= (srWellView.Maximum - srWellView.Minimum) / 1000;
                if (srWellView.Value < srWellView.Minimum) srWellView.Value = srWellView.Minimum;
            }

            lcuWell.ViewXY.YAxes[0].SetRange(srWellView.Value - wellParameters.WellboreVolume - wellParameters.SurfaceVolume, srWellView.Value - wellParameters.SurfaceVolume);
            RefreshBHCValue();
            SolveSurfaceConcentrationAndDateTimeAndDischarge();
            lcuWell.ViewXY.XAxes[0].SetRange(-1e+201, 1.4e+201);
        }
    }
}
