/*
 * Hosts a 3D wellbore view in one of three modes: bottom-hole pressure, bottom-hole concentration
 * or job simulation. The constructor reads the mode and a config path from the command line.
 * Window_Loaded then loads that config and checks the license, copies default data folders, and
 * restores saved layout before starting either the job simulation or the live channel view.
 * PrepareView builds the value boxes, pumping schedule panel and concentration colour bars from
 * channelLists. When the view refreshes, the boxes are updated from lastSQLRecord, whose data
 * array is read in the same order the boxes were added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using dmslib;

namespace WellboreView3D
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts as BHP and stays so unless a command-line mode argument names another Modes value
        /// exactly.
        /// </summary>
        public Modes mode = Modes.BHP;
        System.Windows.Threading.DispatcherTimer timer1 = new System.Windows.Threading.DispatcherTimer();
        private WellboreData wellboreData;
        /// <summary>
        /// Built as a field initializer, so it is created before the constructor body runs.
        /// </summary>
        private LightningChartLib.WPF.Charting.LightningChart ch = new LightningChartLib.WPF.Charting.LightningChart();
        private WellboreView wellboreView;
        /// <summary>
        /// Not read or written by any method here.
        /// </summary>
        private List<ChannelViewType> concentrationsTemp;

        public string primaryServer = "";
        public string secondaryServer = "";

        private string dmsConfigFilepath = "";
        /// <summary>
        /// Created at construction from the current resources, then rebuilt in Window_Loaded before
        /// the saved language is applied.
        /// </summary>
        public dct.LngDictionary dictionary = new dct.LngDictionary(Application.Current.Resources);
        /// <summary>
        /// Set in the constructor before InitializeComponent, so code running during component
        /// setup can reach the window through it.
        /// </summary>
        public static MainWindow Instance;

        public MyStyles myStyles = new MyStyles(Application.Current.Resources);
        private List<string> serverIpList = new List<string>();
        public MainData mainData = new MainData();
        private string licensePath = "";
        private List<DatabaseType> dbList = new List<DatabaseType>();
        /// <summary>
        /// Both selection indexes start at -1 and are not changed by any method here.
        /// </summary>
        private int selectedDbIndex = -1;
        private int selectedJobIndex = -1;
        private bool useModifiedData = false;
        private LDData ldData = null;
        private JobData jobData = null;
        private DataExportOptionsType dataFormatOptions = null;
        private ChannelLists channelLists = new ChannelLists();
        /// <summary>
        /// Both buffers are created with room for 100000 items, so adding that many does not force
        /// a resize. Window_Closing treats a non-empty dataToWriteToSQL as writes still pending.
        /// </summary>
        private List<dataFromSqlType> dataFromSqlExt = new List<dataFromSqlType>(100000);
        private List<string> dataToWriteToSQL = new List<string>(100000);
        /// <summary>
        /// Read by wellboreView_viewRefreshed under a lock on the record itself. While it is null,
        /// value boxes and the time label keep their old contents.
        /// </summary>
        private RecordType lastSQLRecord = null;
        /// <summary>
        /// Set to true once closing is confirmed in Window_Closing.
        /// </summary>
        private bool programClosed = false;
        private UnitConverter unitConverter = null;
        private bool overwriteData = false;
        private int replayDelay = 0;
        private List<ServerIpAndPortType> serverList = null;
        private Checker.Statuses licStatus = new Checker.Statuses();
        private bool inSettings = false;
        private bool testMode = false;
        private PumpingScheduleType.PumpingStageType previousStep = null;
        private bool pumpingScheduleStarted = false;

        private float[] previousDataToSql = null;//predavanje prethodnog filtriranog podatka u SQL
        private Point rightClickMousePosition = default(Point);

        public MainWindow()
        {
            // The chart library's deployment key is set before InitializeComponent creates any
            // chart control.
            LightningChartLib.WPF.Charting.LightningChart.SetDeploymentKey("YOUR_LIGHTNINGCHART_DEPLOYMENT_KEY");
            if (Environment.GetCommandLineArgs().Length != 0)
            {
                // Each argument is tested for one of three forms: the config prefix followed by a
                // file path, the mode prefix followed by a Modes name, or the word "test" in any
                // letter case.
                foreach (string s in Environment.GetCommandLineArgs())
                {
                    if (s.StartsWith(Constants.DMSCONFIG))
                    {
                        // An argument that is only the prefix is skipped. A path that does not
                        // exist leaves dmsConfigFilepath empty, and Window_Loaded then closes the
                        // window.
                        if (s.Length > Constants.DMSCONFIG.Length)
                        {
                            string dd = s.Remove(0, Constants.DMSCONFIG.Length);
                            if (File.Exists(dd))
                            {
                                dmsConfigFilepath = dd;
                            }
                        }
                    }
                    else if (s.StartsWith(Constants.WV_MODE))
                    {
                        if (s.Length > Constants.WV_MODE.Length)
                        {
                            string m = s.Remove(0, Constants.WV_MODE.Length);
                            // The comparison is case-sensitive. For example "BHC" selects
                            // Modes.BHC, while "bhc" leaves the default BHP.
                            foreach (Modes x in Enum.GetValues(typeof(Modes)))
                            {
                                if (m == x.ToString())
                                {
                                    mode = x;
                                }
                            }
                        }
                    }
                    else if (s.ToLower() == "test")
                    {
                        testMode = true;
                    }
                }
            }

            Instance = this;

            // By this point mode is final, so the icon and title chosen below always match the
            // mode used for the rest of the run.
            InitializeComponent();

            string folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string imagePath = "";
            if (mode == Modes.BHC)
            {
                imagePath = Path.Combine(folderPath, "images", "bhcIcon.png");
                this.Title = dictionary.Translate("WindowTitleBottomHoleConcentration");
            }
            else if (mode == Modes.BHP)
            {
                imagePath = Path.Combine(folderPath, "images", "bhpIcon.png");
                this.Title = dictionary.Translate("WindowTitleBottomHolePressure");
            }
            else if (mode == Modes.JobSimulation)
            {
                imagePath = Path.Combine(folderPath, "images", "jsIcon.png");
                this.Title = dictionary.Translate("WindowTitleJobSimulation");
            }
            // imagePath stays empty only when the mode is none of the three handled values; the
            // icon is then left as it is.
            if (!string.IsNullOrEmpty(imagePath))
            {
                ImageSourceConverter cv = new ImageSourceConverter();
                this.Icon = (ImageSource)cv.ConvertFromString(imagePath);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Built again here because the constructor's copy was made before the window's
            // resources were in place; SetLanguage below depends on this instance.
            this.dictionary = new dct.LngDictionary(Application.Current.Resources);

            string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Without a readable config file nothing else can be located, so the window closes
            // before any license or database work.
            if (File.Exists(dmsConfigFilepath))
            {
                SaveLoadMainData save = new SaveLoadMainData();
                mainData = save.Load(dmsConfigFilepath);
                licensePath = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, mainData.licenseFilename);
                fluidListFilepath = Path.Combine(mainData.mainDirectoryPath, Globals.WellboreViewDataFolder, Globals.FluidDataFilename);

                Application.Current.Resources = dictionary.SetLanguage(mainData.language);
                MyLog.Write(mainData, "Program start");
            }
            else
            {
                this.Close();
                return;
            }

            // Starts at WVBhc so opt has a value even if the mode matches none of the branches.
            Checker.Options opt = Checker.Options.WVBhc;
            if (mode == Modes.BHC) opt = Checker.Options.WVBhc;
            else if (mode == Modes.BHP) opt = Checker.Options.WVBhp;
            else if (mode == Modes.JobSimulation) opt = Checker.Options.WVJobSimulation;

            bool isLicensed = false;
            isLicensed = Checker.Access(mainData, licensePath, opt, out licStatus);
            // A licensed run shows the banner only near expiry: red for warning2, orange for
            // warning1 alone. An unlicensed run shows a red demo-mode banner instead.
            if (isLicensed)
            {
                if (licStatus.warning1 || licStatus.warning2)
                {
                    if (licStatus.warning2)
                        this.lblDemo.Foreground = Brushes.Red;
                    else
                        this.lblDemo.Foreground = Brushes.Orange;
                    this.lblDemo.Content = dictionary.Translate("LicenseExpirationDate") + ": " + licStatus.expDate.ToShortDateString();
                    this.gdDemo.Visibility = Visibility.Visible;
                }
                else
                {
                    this.gdDemo.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                this.lblDemo.Foreground = Brushes.Red;
                this.lblDemo.Content = dictionary.Translate("DemoMode");
                this.gdDemo.Visibility = Visibility.Visible;
            }

            string destJobSettingsFolder = Path.Combine(mainData.mainDirectoryPath, Globals.JobSettingsFolder);
            // Defaults are copied only when the folder did not exist and is empty right after
            // being created. An existing folder, even an empty one, is never refilled.
            if (!Directory.Exists(destJobSettingsFolder))
            {
                Directory.CreateDirectory(destJobSettingsFolder);
                if (Directory.Exists(destJobSettingsFolder))
                {
                    if (Directory.GetFiles(destJobSettingsFolder).Count() == 0)
                    {
                        string sourceJobSettingsFolder = Path.Combine(appDir, Globals.JobSettingsFolder);
                        string[] settingFiles = Directory.GetFiles(sourceJobSettingsFolder);
                        foreach (string s in settingFiles)
                        {
                            string filename = Path.GetFileName(s);
                            string dest = Path.Combine(destJobSettingsFolder, filename);
                            File.Copy(s, dest);
                        }
                    }
                }
            }

            //fluids
            string destWVFolder = Path.Combine(mainData.mainDirectoryPath, Globals.WellboreViewDataFolder);
            if (!Directory.Exists(destWVFolder)) Directory.CreateDirectory(destWVFolder);

            // Unlike job settings, every missing file is copied on each start, and files already
            // in the user's folder are never overwritten.
            if (Directory.Exists(destWVFolder))
            {
                string sourceWVFolder = Path.Combine(appDir, Globals.WellboreViewDataFolder);
                string[] settingFiles = Directory.GetFiles(sourceWVFolder);
                foreach (string s in settingFiles)
                {
                    string filename = Path.GetFileName(s);
                    string dest = Path.Combine(destWVFolder, filename);
                    if (!File.Exists(dest)) File.Copy(s, dest);
                }
            }


            string connString = DB.GetConnectionString(mainData);
            // Must come before the default BottomHoleSettings below, whose Units constructor takes
            // this converter.
            unitConverter = new UnitConverter(connString, mainData.SQLDatabaseName, "UnitConverter");
            unitConverter.ReadDefaultUnitsAndUpdate(mainData);

            dataFormatOptions = new DataExportOptionsType(mainData, DataExportOptionsType.SettingsType.Default);

            string appSettingsFile = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, GetDefaultSettingsFilename());
            if (File.Exists(appSettingsFile)) ldData = Serialization.DeserializeObject<LDData>(appSettingsFile);

            // With no saved settings file, or one that fails to deserialize to an object, the
            // non-simulation modes start at 1100x600. That size is stored into the new ldData so
            // LoadWindowParameters applies it below.
            if (ldData == null)
            {
                ldData = new LDData();
                if (mode != Modes.JobSimulation)
                {
                    this.Height = 600;
                    this.Width = 1100;
                    SaveWindowParameters();
                }
            }

            if (ldData.channelList == null) ldData.channelList = new List<ChannelViewType>();
            if (ldData.bottomHoleSettings == null)
            {
                ldData.bottomHoleSettings = new BottomHoleSettings();
                ldData.bottomHoleSettings.units = new BottomHoleSettings.Units(unitConverter);
            }

            // The live modes open tab 0 and restore the saved position, size and colour theme. Job
            // simulation opens tab 1 with a fixed size and skips the saved position.
            if (mode != Modes.JobSimulation)
            {
                this.tcMain.SelectedIndex = 0;
                ChangeWindowStyle();
                LoadWindowParameters();
                UpdateWindow();
            }
            else
            {
                this.tcMain.SelectedIndex = 1;
                ChangeWindowStyle();
                ResizeMode = ResizeMode.NoResize;
            }

            // A false result from the job settings step closes the window before any view or
            // listener is started.
            if (!JobSettings(true))
            {
                this.Close();
                return;
            }

            if (mode == Modes.JobSimulation)
            {
                InitJobSim();
            }
            else
            {
                // The pipe is named after this process id and allows one server instance, so
                // another process that knows the id can send it messages such as the close
                // command.
                NamedPipe_StartListen(Process.GetCurrentProcess().Id.ToString(), 1);
                this.cmPrint.Visibility = Visibility.Visible;
                this.cmExport.Visibility = Visibility.Visible;
                this.cmChannels.Visibility = Visibility.Visible;

                bool isChLoaded = false;
                // If channel selection fails the window closes without calling Start.
                if (!ChooseChannels(out isChLoaded)) { this.Close(); return; }
                Start();
            }
            // The main grid is shown only after every start-up step has succeeded; every early
            // return above leaves it hidden.
            this.gdAll.Visibility = Visibility.Visible;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Bar heights depend on the height of the concentration group box, so they are
            // recomputed on every window resize.
            RefreshColorBars();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Pending database rows trigger a confirmation. Cancelling keeps the window open and
            // skips disposal and saving.
            if (dataToWriteToSQL.Count > 0)
            {
                if (!MyMessageBox.ShowWindow(this, dictionary.Translate("SavingInDatabase") + " !" + Environment.NewLine + dictionary.Translate("AreYouSureYouWantCloseProgram?"), dictionary.Translate("Warning!")))
                {
                    e.Cancel = true;
                    return;
                }
            }
            programClosed = true;
            if (this.lcuWell != null)
            {
                // The chart control is disposed before SaveSettings runs.
                this.lcuWell.Dispose();
            }

            SaveSettings();
        }

        /// <summary>
        /// Fixes the channel column at its current pixel width and sizes the second chart grid to
        /// the first one before a splitter drag begins.
        /// </summary>
        private void GridSplitter_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.cdChannels.Width = new GridLength(this.cdChannels.ActualWidth);
            this.gdChart2.Height = this.gdChart.ActualHeight;
            this.gdChart2.Width = this.gdChart.ActualWidth;
        }

        private void GridSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // After the drag the colour bars are resized to the new space, and the widths are
            // fixed again at their new pixel values.
            this.RefreshColorBars();
            this.cdChannels.Width = new GridLength(this.cdChannels.ActualWidth);
            this.gdChart2.Height = this.gdChart.ActualHeight;
            this.gdChart2.Width = this.gdChart.ActualWidth;
        }



        private void btnTest_Click(object sender, RoutedEventArgs e)
        {


        }
        /// <summary>
        /// Hooks the log and message handlers before Listen so no message arriving after listening
        /// begins goes unhandled.
        /// </summary>
        private void NamedPipe_StartListen(string namedPipe, int maxNumberOfServerInstances)
        {
            NamedPipes np = new NamedPipes();
            np.logMessage += new NamedPipes.LogMessage(NamedPipe_logMessage);
            np.PipeMessage += new NamedPipes.NamedPipeMessage(NamedPipe_PipeMessage);
            np.Listen(namedPipe, maxNumberOfServerInstances);
        }

        private void NamedPipe_PipeMessage(string message)
        {
            if (message == Constants.NP_CLOSEWINDOW)
            {
                // The pipe event can be raised off the UI thread; Dispatcher.Invoke runs Close on
                // the window's own thread, which the Window API requires.
                this.Dispatcher.Invoke(() =>
                {
                    this.Close();
                });
            }
        }

        private void NamedPipe_logMessage(string message)
        {
            //vraca poruku u slucaju da nastane greska
        }

        /// <summary>
        /// Each send uses a fresh NamedPipes object wired to the same log handler, targeting the
        /// pipe named "DMS".
        /// </summary>
        private void NamedPipe_SendToDMS(string message)
        {
            NamedPipes np = new NamedPipes();
            np.logMessage += new NamedPipes.LogMessage(NamedPipe_logMessage);
            np.Send(message, "DMS", 100);
        }

        public void UpdateWindow()
        {
            // Applies the saved colour theme to the shared resources, then redraws the view's
            // annotations if the view has already been built.
            myStyles.SetResource(ldData.colorTheme);
            if (wellboreView != null) wellboreView.UpdateAnnotations();
        }

        private void LoadWindowParameters()
        {
            if (ldData != null)
            {
                this.ucResizeBar.LoadWindowParameters(this, ldData.WindowX, ldData.WindowY, ldData.WindowWidth, ldData.WindowHeight);
            }
        }

        private void SaveWindowParameters()
        {
            if (ldData != null)
            {
                // Reads the window's current position and size through the resize bar and stores
                // them in ldData. SaveSettings, outside this file, uses ldData when the window
                // closes.
                this.ucResizeBar.GetWindowParameters(this, out double x, out double y, out double width, out double height);
                ldData.WindowHeight = height;
                ldData.WindowWidth = width;
                ldData.WindowX = x;
                ldData.WindowY = y;
            }
        }

        private void cmWindowFrame_Standard_Click(object sender, RoutedEventArgs e)
        {
            if (ldData == null) return;
            ldData.WindowFrameStyle = (int)WindowResizeBar.ResizeBar.WindowFrameStyle.Standard;
            ChangeWindowStyle();
        }

        private void cmWindowFrame_Frame_Click(object sender, RoutedEventArgs e)
        {
            if (ldData == null) return;
            ldData.WindowFrameStyle = (int)WindowResizeBar.ResizeBar.WindowFrameStyle.Frame;
            ChangeWindowStyle();
        }

        private void cmWindowFrame_None_Click(object sender, RoutedEventArgs e)
        {
            if (ldData == null) return;
            ldData.WindowFrameStyle = (int)WindowResizeBar.ResizeBar.WindowFrameStyle.None;
            ChangeWindowStyle();
        }

        /// <summary>
        /// Frame and None both hide the system title bar, so they show the custom close button.
        /// Standard keeps the system frame and collapses the custom button.
        /// </summary>
        public void ChangeWindowStyle()
        {
            if (ldData == null) return;
            if (ldData.WindowFrameStyle == (int)WindowResizeBar.ResizeBar.WindowFrameStyle.Frame)
            {
                this.ucResizeBar.ChangeWindowsFrameStyle(this, WindowResizeBar.ResizeBar.WindowFrameStyle.Frame);
                ucCloseButton.Visibility = Visibility.Visible;
                ucCloseButton.ShowCloseButton();
                ucCloseButton.HideCloseButton(true);
            }
            else if (ldData.WindowFrameStyle == (int)WindowResizeBar.ResizeBar.WindowFrameStyle.None)
            {
                this.ucResizeBar.ChangeWindowsFrameStyle(this, WindowResizeBar.ResizeBar.WindowFrameStyle.None);
                ucCloseButton.Visibility = Visibility.Visible;
                ucCloseButton.ShowCloseButton();
                ucCloseButton.HideCloseButton(true);
            }
            else
            {
                this.ucResizeBar.ChangeWindowsFrameStyle(this, WindowResizeBar.ResizeBar.WindowFrameStyle.Standard);
                ucCloseButton.Visibility = Visibility.Collapsed;
                ucCloseButton.HideCloseButton(false);
            }
        }
        /// <summary>
        /// Makes every channel saved to the database visible. A unit the converter recognises is
        /// swapped for the default unit of its physical size; an unrecognised unit is kept as
        /// given.
        /// </summary>
        private void SetDefaultChannelProperties()
        {
            if (ldData.bottomHoleSettings.visibleChannelsProperties == null) ldData.bottomHoleSettings.visibleChannelsProperties = new List<BottomHoleSettings.ChannelPropertiesType>();
            foreach (ChannelListType chlist in channelLists.toSaveInDatabase)
            {
                if (unitConverter.TryGetUnitParameters(chlist.unit, out UnitConverter.unitType ut))
                    ldData.bottomHoleSettings.visibleChannelsProperties.Add(new BottomHoleSettings.ChannelPropertiesType() { Name = chlist.name, Unit = unitConverter.GetDefaultUnit(ut.physicalSize), Visibility = true });
                else
                    ldData.bottomHoleSettings.visibleChannelsProperties.Add(new BottomHoleSettings.ChannelPropertiesType() { Name = chlist.name, Unit = chlist.unit, Visibility = true });
            }
        }
        /// <summary>
        /// Builds the view panel from scratch, so calling it again replaces old boxes and bars
        /// rather than adding to them.
        /// </summary>
        private void PrepareView()
        {
            if (ldData.bottomHoleSettings.visibleChannelsProperties == null) SetDefaultChannelProperties();
            this.wpBoxes.Children.Clear();

            //surface
            Label lblSurface = new Label();
            lblSurface.Style = this.FindResource("LabelStyle7") as Style;
            lblSurface.Content = dictionary.Translate("Surface");
            lblSurface.Tag = "Surface";
            this.wpBoxes.Children.Add(lblSurface);
            foreach (ChannelViewType ch in channelLists.surface) this.wpBoxes.Children.Add(new ucValueBox(ch));

            //wellhead
            Label lblWellhead = new Label();
            lblWellhead.Style = this.FindResource("LabelStyle7") as Style;
            lblWellhead.Content = dictionary.Translate("Wellhead");
            lblWellhead.Tag = "Wellhead";
            this.wpBoxes.Children.Add(lblWellhead);
            foreach (ChannelViewType ch in channelLists.wellhead) this.wpBoxes.Children.Add(new ucValueBox(ch));

            //controlPoint
            Label lblControlPoint = new Label();
            lblControlPoint.Style = this.FindResource("LabelStyle7") as Style;
            lblControlPoint.Content = dictionary.Translate("ControlPoint");
            lblControlPoint.Tag = "ControlPoint";
            this.wpBoxes.Children.Add(lblControlPoint);
            foreach (ChannelViewType ch in channelLists.controlPoint) this.wpBoxes.Children.Add(new ucValueBox(ch));

            //bottomHole
            Label lblBottomHole = new Label();
            lblBottomHole.Style = this.FindResource("LabelStyle7") as Style;
            lblBottomHole.Content = dictionary.Translate("BottomHole");
            lblBottomHole.Tag = "BottomHole";
            this.wpBoxes.Children.Add(lblBottomHole);
            foreach (ChannelViewType ch in channelLists.bottomHole) this.wpBoxes.Children.Add(new ucValueBox(ch));

            // Runs after all boxes and labels exist, because it hides headings whose channels are
            // all invisible.
            SetValueBoxesProperty();

            LoadPumpingSchedule();
            ShowPumpingScheduleWindow();

            this.wpConcentrationBars.Children.Clear();
            if (ldData.bottomHoleSettings.barsColorSettings == null) ldData.bottomHoleSettings.barsColorSettings = new List<BottomHoleSettings.BarColorsSettings>();
            // Prepares one colour setting per concentration channel so that
            // SetColorsAndRangesInColorBars below can index barsColorSettings by bar position.
            ldData.bottomHoleSettings.InitColorBars(channelLists.concentrations.Count);
            ucColorsRectangle[] cr = new ucColorsRectangle[channelLists.concentrations.Count];
            for (int i = 0; i < channelLists.concentrations.Count; i++)
            {
                ucColorsRectangle crNew = new ucColorsRectangle();
                crNew.Width = 150;
                crNew.NrOfSteps = 30;
                crNew.ChannelName = channelLists.concentrations[i].channelNameUser;
                crNew.ChannelUnit = channelLists.concentrations[i].channelUnitNameUser;
                cr[i] = crNew;
                // The first concentration bar is added but collapsed. For example, four
                // concentration channels give three visible bars, which is why RefreshColorBars
                // divides by Count - 1.
                if (i == 0) crNew.Visibility = Visibility.Collapsed;
                this.wpConcentrationBars.Children.Add(crNew);
            }
            SetColorsAndRangesInColorBars();
            RefreshColorBars();

            lcuWell.ChartRenderOptions.DeviceType = (LightningChartLib.WPF.Charting.RendererDeviceType)mainData.ChartRenderOption;
            // The renderer type is set on the chart before the view is created. The view receives
            // the bar array cr, which holds the bars built above, including the hidden first one.
            wellboreView = new WellboreView(mode, this.lcuWell, cr, this.wellboreData, ldData, dictionary, unitConverter, WellboreView.ViewModes.Work);
            wellboreView.viewRefreshed += new WellboreView.ViewRefreshed(wellboreView_viewRefreshed);
            this.lcuWell.Visibility = Visibility.Visible;
            wellboreView.RefreshView();
        }

        /// <summary>
        /// Walks the panel's children and gives each value box the next element of the record's
        /// data array, skipping heading labels. The index still advances for hidden boxes, because
        /// RefrechValueBoxValue only skips drawing them, so positions stay aligned.
        /// </summary>
        private void wellboreView_viewRefreshed(WellboreData wellboreData)
        {
            if (lastSQLRecord != null)
            {
                // The record is locked while it is read, so the boxes, time label and schedule
                // refresh all use one consistent read.
                lock (lastSQLRecord)
                {
                    int i = 0;
                    for (int j = 0; j < wpBoxes.Children.Count; j++)
                    {
                        if (wpBoxes.Children[j] is ucValueBox)
                        {
                            // If the record has fewer values than there are boxes, the extra boxes
                            // keep their previous values.
                            if (i < lastSQLRecord.data.Length) RefrechValueBoxValue(wpBoxes.Children[j] as ucValueBox, lastSQLRecord.data[i++]);
                        }
                    }
                    this.lblTime.Content = lastSQLRecord.dateTime.ToLongTimeString();
                    RefreshPumpingSchedule();
                }
            }
        }

        private void RefreshPumpingSchedule()
        {
            // The schedule is refreshed only in BHP mode and only while its group box is visible.
            if (mode == Modes.BHP && gbPumpingSchedule.Visibility == Visibility.Visible)
            {
                this.ucPumpingSchedule.RefreshPumpingSchedule();
            }
        }

        private void RefreshColorBars()
        {
            if (wpConcentrationBars == null) return;
            // One child means only the collapsed first bar exists, so the whole group is hidden.
            if (wpConcentrationBars.Children.Count <= 1) 
            { 
                gbConcentrationBars.Visibility = Visibility.Collapsed; 
                return; 
            }
            else
            {
                gbConcentrationBars.Visibility = Visibility.Visible;

                if (channelLists == null) return;
                if (channelLists.concentrations == null) return;

                double hp = this.ActualHeight;
                double pchildren = wpConcentrationBars.ActualHeight;
                double deltaHeight = 300;

                // Available height is the group box height less 30. When the box has not been laid
                // out yet (ActualHeight 0), its set Height is used instead.
                if (gbConcentrationBars.ActualHeight > 0) deltaHeight = gbConcentrationBars.ActualHeight - 30;
                else deltaHeight = gbConcentrationBars.Height - 30;

                // For example, with 900 of space and 6 channels (5 visible bars) the start is 180.
                // The loop gives 900/5 = 180, then 900/4 = 225 and stops, so every bar is 225
                // high. With 240 or less of space the loop is skipped and the floor below sets
                // 200.
                double barHeight = deltaHeight / (channelLists.concentrations.Count - 1);
                //za minimalnu velicinu
                double nrOfBars = channelLists.concentrations.Count - 1;
                if (deltaHeight > 240)
                {
                    // Each pass divides by one bar fewer until a height of at least 200 is
                    // reached. When the count reaches 1 the result equals deltaHeight, which is
                    // above 240, so the loop always ends.
                    while (barHeight < 200)
                    {
                        barHeight = deltaHeight / nrOfBars;
                        nrOfBars--;
                    }
                }
                if (barHeight < 200) barHeight = 200;

                // The height is applied to every child, the collapsed first bar included.
                foreach (ucColorsRectangle ucCr in wpConcentrationBars.Children)
                {
                    ucCr.Height = barHeight;
                }
            }
        }
        private void ShowPumpingScheduleWindow()
        {
            if (mode == Modes.BHP)
            {
                gbPumpingSchedule.Visibility = Visibility.Visible;
                // The schedule step buttons appear only when ldData's bottom-hole settings have
                // StageFromPumpingSchedule set.
                if (ldData.bottomHoleSettings.StageFromPumpingSchedule) spScheduleButtons.Visibility = Visibility.Visible;
                else spScheduleButtons.Visibility = Visibility.Collapsed;
            }
            else gbPumpingSchedule.Visibility = Visibility.Collapsed;
        }
        private void LoadPumpingSchedule()
        {
            // jobData must already hold the job's data here. BHP mode also refreshes the schedule
            // and its unit labels, while job simulation only loads it.
            if (mode == Modes.BHP)
            {
                ucPumpingSchedule.LoadSchedule(jobData.PumpingSchedule, ldData, unitConverter, dataFormatOptions);
                ucPumpingSchedule.RefreshPumpingSchedule();
                ucPumpingSchedule.RefreshPumpingScheduleUnits(dictionary);
            }else if(mode == Modes.JobSimulation)
            {
                ucPumpingSchedule.LoadSchedule(jobData.PumpingSchedule, ldData, unitConverter, dataFormatOptions);
            }
        }
        private void SetColorsAndRangesInColorBars()
        {
            // Child i takes the minimum, maximum and five gradient colours of
            // barsColorSettings[i]. This relies on InitColorBars having made at least as many
            // settings as there are bars.
            for (int i = 0; i < wpConcentrationBars.Children.Count; i++)
            {
                ucColorsRectangle ucCr = wpConcentrationBars.Children[i] as ucColorsRectangle;
                ucCr.Minimum = ldData.bottomHoleSettings.barsColorSettings[i].Minimum;
                ucCr.Maximum = ldData.bottomHoleSettings.barsColorSettings[i].Maximum;
                ucCr.Gradient_1 = ldData.bottomHoleSettings.barsColorSettings[i].BarBolors[0];
                ucCr.Gradient_2 = ldData.bottomHoleSettings.barsColorSettings[i].BarBolors[1];
                ucCr.Gradient_3 = ldData.bottomHoleSettings.barsColorSettings[i].BarBolors[2];
                ucCr.Gradient_4 = ldData.bottomHoleSettings.barsColorSettings[i].BarBolors[3];
                ucCr.Gradient_5 = ldData.bottomHoleSettings.barsColorSettings[i].BarBolors[4];
            }
        }
        private void RefrechValueBoxValue(ucValueBox vb, double val)
        {
            // Hidden boxes are not recalculated or redrawn. The value is converted with the
            // channel's own coefficients, then rounded to the configured number of program digits.
            if (vb.Visibility == Visibility.Visible)
            {
                double cVal = UnitConverter.CalculateValue(val, vb.channel.A0, vb.channel.B0, vb.channel.A1, vb.channel.B1);
                vb.Refresh(ConvertDouble.ToDouble(cVal, dataFormatOptions.DigitsPrograms));
            }
        }

        public void SetValueBoxesProperty()
        {
            for (int i = 0; i < wpBoxes.Children.Count; i++)
            {
                if (wpBoxes.Children[i] is ucValueBox)
                    SetValueBoxProperty(wpBoxes.Children[i] as ucValueBox);
                else if (wpBoxes.Children[i] is Label)
                {
                    Label lbl = wpBoxes.Children[i] as Label;
                    lbl.Visibility = Visibility.Collapsed;
                    List<ChannelViewType> channels = null;
                    if (lbl.Tag.ToString() == "Surface") channels = channelLists.surface;
                    else if (lbl.Tag.ToString() == "Wellhead") channels = channelLists.wellhead;
                    else if (lbl.Tag.ToString() == "ControlPoint") channels = channelLists.controlPoint;
                    else if (lbl.Tag.ToString() == "BottomHole") channels = channelLists.bottomHole;

                    if (channels != null)
                    {
                        foreach (ChannelViewType channel in channels)
                        {
                            // Channels are matched by name alone, so a group is shown if any saved
                            // entry with that name is visible.
                            if (ldData.bottomHoleSettings.visibleChannelsProperties.Exists(x => x.Name == channel.channelName && x.Visibility == true))
                            {
                                lbl.Visibility = Visibility.Visible;
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
