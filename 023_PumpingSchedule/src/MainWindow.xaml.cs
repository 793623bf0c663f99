/*
 * Shows a job's pumping schedule from SQL as a WPF grid and refreshes it once a second. The
 * constructor turns prefixed command-line arguments into fields. Window_Loaded then loads the
 * config, checks the license, loads settings into ldData, picks a database and job, merges stored
 * unit choices into the channel list, fills the grid and starts a timer and a named-pipe listener.
 * RefreshPumpingSchedule reads the schedule and rebuilds the table only when it changed;
 * ChannelSelected picks the columns from the page and filter indices in ldData. Most methods index
 * databases with currentDbIndex and currentJobIndex, which must point at a real job.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Threading;
using System.Data;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace PumpingSchedule
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Assigned in the constructor before InitializeComponent runs; the lower-case instance
		/// field further down is set later, in Window_Loaded.
		/// </summary>
		public static MainWindow Instance; //allows other pages to access the instance of this page
		/// <summary>
		/// Built from the application resources at field initialisation; Window_Loaded later
		/// replaces Application.Current.Resources with what SetLanguage returns for the configured
		/// language.
		/// </summary>
		public dct.LngDictionary dictionary = new dct.LngDictionary (Application.Current.Resources);

		/// <summary>
		/// Filled from the PRIMARYSERVER and SECONDARYSERVER arguments by stripping the prefix;
		/// both stay empty when the argument is absent or carries nothing after the prefix.
		/// </summary>
		public string primaryServer = "";
		public string secondaryServer = "";

		/// <summary>
		/// Counted in timer ticks, and the timer ticks once per second, so 1 refreshes on every
		/// tick.
		/// </summary>
		private const int REFRESHING_TIME = 1; //second
		/// <summary>
		/// Written to refreshTime when the grid selection changes, so the next refresh waits five
		/// ticks instead of one.
		/// </summary>
		private const int FREEZING_TIME = 5; //seconds
		/// <summary>
		/// Settings object serialized to disk by SaveSettings; null until Window_Loaded
		/// deserializes or creates it.
		/// </summary>
		public dmslib.LDData ldData;
		/// <summary>
		/// Runs timer1_Timer on the UI thread; RefreshPumpingSchedule and cmChangeJob_Click stop
		/// and restart it around their work.
		/// </summary>
		private DispatcherTimer timer1 = new DispatcherTimer();
		/// <summary>
		/// Created once by GenerateDataTable and reused; its DefaultView is bound to dgTable. While
		/// it is null, RefreshPumpingSchedule treats the table as changed and RefreshButtons does
		/// nothing.
		/// </summary>
		private DataTable dataTable;

		/// <summary>
		/// Set only when the DMSCONFIG argument names an existing file; left empty, it makes
		/// Window_Loaded close the window at once.
		/// </summary>
		private string dmsConfigFilepath = ""; //full filepath to ldm.cfg file (DMSsw)
		/// <summary>
		/// Stays null if Window_Loaded closes early, which is why Window_Closing checks it before
		/// saving anything.
		/// </summary>
		private dmslib.MainData mainData = null;
		/// <summary>
		/// Servers with their job lists; the job on screen is
		/// databases[currentDbIndex].jobList[currentJobIndex].
		/// </summary>
		private List<dmslib.DatabaseType> databases = new List<dmslib.DatabaseType>();
		/// <summary>
		/// -1 means no database or job is chosen; NewJob, the timer refresh and ChangeJob test for
		/// it.
		/// </summary>
		private int currentDbIndex = -1;
		private int currentJobIndex = -1;
		/// <summary>
		/// Filled from CONNECTEDSERVER arguments, each address kept once.
		/// </summary>
		private List<string> serverIpList = new List<string>();
		/// <summary>
		/// When set, settings are read from this file, the saved window position is restored, and
		/// SaveSettings stops writing psc.cfg.
		/// </summary>
		private string currentSettingsFilepath = "";
		/// <summary>
		/// Raw SELECTEDJOB value, expected as "ip;identifier"; cleared in Window_Loaded when that
		/// job cannot be found.
		/// </summary>
		private string selectedJob = "";
		/// <summary>
		/// Set by the presence of the AP_QUICK_JOBREPORT argument; it makes the job-report resize
		/// task close the window once it is done.
		/// </summary>
		private bool quickJobReport = false;
		public bool showModifiedData = true;
		/// <summary>
		/// Replaced in Window_Loaded by the name GetFilename builds from mainData with the "psc"
		/// extension; it names the temporary settings copy.
		/// </summary>
		private string settingsFilename = "xxx";


		//For printing Pumping Schedule report
		public string jobReportDestinationPictureFile = "";
		/// <summary>
		/// When set, SaveSettings writes ldData here instead of the temporary folder and
		/// RemoveTemporarySaveFile leaves files alone.
		/// </summary>
		public string jobReportDestinationSettingsFile = "";
		/// <summary>
		/// Stages from the most recent database read; GenerateDataTable and the export methods read
		/// it.
		/// </summary>
		private List<dmslib.PumpingScheduleType.PumpingStageType> pumpingSchedule = new List<dmslib.PumpingScheduleType.PumpingStageType>();
		/// <summary>
		/// The previous read, compared with the new one so the table is rebuilt only when the
		/// schedule changed.
		/// </summary>
		private List<dmslib.PumpingScheduleType.PumpingStageType> previousPumpingSchedule = new List<dmslib.PumpingScheduleType.PumpingStageType>();
		/// <summary>
		/// Set from JOB_START and JOB_END arguments; new DateTime() is DateTime.MinValue, which
		/// stays when an argument is missing or does not parse.
		/// </summary>
		private DateTime JobStart = new DateTime ();
		private DateTime JobEnd = new DateTime ();

		/// <summary>
		/// Filled by Checker.Access in Window_Loaded; its valid flag gates the timed refresh and
		/// its warning flags colour the expiry label.
		/// </summary>
		private dmslib.Checker.Statuses licStatus = new dmslib.Checker.Statuses();

		/// <summary>
		/// One-based row number of the stage with the latest start time in a running job, or -1;
		/// dgTable_LoadingRow highlights that row.
		/// </summary>
		public int currentStep = -1;

		/// <summary>
		/// Ticks left before the next timed refresh; timer1_Timer counts it down and
		/// dgTable_SelectedCellsChanged raises it.
		/// </summary>
		private int refreshTime = REFRESHING_TIME;

		/// <summary>
		/// Created in Window_Loaded against the chosen server; it turns stored values into each
		/// channel's selected unit.
		/// </summary>
		private dmslib.UnitConverter unitConverter = null;

		#region Private class

		private class DataGridData
		{
			private List<string> str { get; set; }

			public DataGridData()
			{
			}
		}
		#endregion


		/// <summary>
		/// Set in Window_Loaded, separately from Instance, which the constructor sets.
		/// </summary>
		public static MainWindow instance; //singleton

		#region Initialisation

		/// <summary>
		/// Reads every command-line argument. An argument counts only if it starts with a known
		/// prefix and carries text after it: an argument that is exactly a prefix is skipped. The
		/// else-if chain runs in this order, so the first prefix that matches takes the argument.
		/// </summary>
		public MainWindow()
		{
			if (Environment.GetCommandLineArgs ().Length != 0)
			{
				foreach (string arg in Environment.GetCommandLineArgs ())
				{
					// File-path arguments are kept only if the file exists; otherwise the field
					// keeps its empty default.
					if (arg.StartsWith (dmslib.Constants.DMSCONFIG))
					{
						if (arg.Length > dmslib.Constants.DMSCONFIG.Length)
						{
							// Remove(0, prefix length) strips the prefix, so for a prefix P the
							// argument "P" + path yields just the path.
							string filepath = arg.Remove (0, dmslib.Constants.DMSCONFIG.Length);
							if (File.Exists (filepath))
							{
								dmsConfigFilepath = filepath;
							}
						}
					}
					else if (arg.StartsWith (dmslib.Constants.PRIMARYSERVER))
					{
						if (arg.Length > dmslib.Constants.PRIMARYSERVER.Length)
						{
							try
							{
								string ip = arg.Remove (0, dmslib.Constants.PRIMARYSERVER.Length);
								primaryServer = ip;
							}
							catch { }
						}
					}
					else if (arg.StartsWith (dmslib.Constants.SECONDARYSERVER))
					{
						if (arg.Length > dmslib.Constants.SECONDARYSERVER.Length)
						{
							try
							{
								string ip = arg.Remove (0, dmslib.Constants.SECONDARYSERVER.Length);
								secondaryServer = ip;
							}
							catch { }
						}
					}
					else if (arg.StartsWith (dmslib.Constants.CONNECTEDSERVER))
					{
						if (arg.Length > dmslib.Constants.CONNECTEDSERVER.Length)
						{
							string ip = arg.Remove (0, dmslib.Constants.CONNECTEDSERVER.Length);
							// Duplicate server addresses are dropped, so passing the same one
							// twice adds one entry.
							if (!serverIpList.Exists (x => x == ip))
							{
								serverIpList.Add (ip);
							}
						}
					}
					else if (arg.StartsWith (dmslib.Constants.CURRENTSETTINGS))
					{
						if (arg.Length > dmslib.Constants.CURRENTSETTINGS.Length)
						{
							string filepath = arg.Remove (0, dmslib.Constants.CURRENTSETTINGS.Length);
							if (File.Exists (filepath))
							{
								currentSettingsFilepath = filepath;
							}
						}
					}
					else if (arg.StartsWith (dmslib.Constants.SELECTEDJOB))
					{
						if (arg.Length > dmslib.Constants.SELECTEDJOB.Length)
						{
							// Not checked here; Window_Loaded splits it on ';' and looks the
							// identifier up in SQL.
							selectedJob = arg.Remove (0, dmslib.Constants.SELECTEDJOB.Length);
						}
					}

					//Povezano sa izvjestajem u vezi PumpingSchedule-a

					else if (arg.StartsWith(dmslib.Constants.LIMITEDACCESS))
					{
						// LIMITEDACCESS is recognised and consumed so no later prefix test sees
						// it, but it sets nothing.
						continue;
					}
					else if (arg.StartsWith (dmslib.Constants.AP_QUICK_JOBREPORT))
					{
						// Only the prefix matters; any text after it is ignored.
						quickJobReport = true;
					}
					else if (arg.StartsWith (dmslib.Constants.DESTINATION_PICTUREFILE))
					{
						if (arg.Length > dmslib.Constants.DESTINATION_PICTUREFILE.Length)
						{
							string filepath = arg.Remove (0, dmslib.Constants.DESTINATION_PICTUREFILE.Length);
							// Not checked for existence because it is an output target:
							// Window_Closing writes the grid image there.
							jobReportDestinationPictureFile = filepath;
						}
					}
					else if (arg.StartsWith (dmslib.Constants.DESTINATION_SETTINGSFILE))
					{
						if (arg.Length > dmslib.Constants.DESTINATION_SETTINGSFILE.Length)
						{
							string filepath = arg.Remove (0, dmslib.Constants.DESTINATION_SETTINGSFILE.Length);
							jobReportDestinationSettingsFile = filepath;
						}
					}
					else if (arg.StartsWith (dmslib.Constants.JOB_START))
					{
						if (arg.Length > dmslib.Constants.JOB_START.Length)
						{
							DateTime dt;
							// ParseFromSQLFormat reports success; on failure JobStart keeps
							// DateTime.MinValue.
							if (dmslib.DateTimeFunction.ParseFromSQLFormat (arg.Remove (0, dmslib.Constants.JOB_START.Length), out dt)) JobStart = dt;
						}
					}
					else if (arg.StartsWith (dmslib.Constants.JOB_END))
					{
						if (arg.Length > dmslib.Constants.JOB_END.Length)
						{
							DateTime dt;
							if (dmslib.DateTimeFunction.ParseFromSQLFormat (arg.Remove (0, dmslib.Constants.JOB_END.Length), out dt)) JobEnd = dt;
						}
					}
				}
			}

			// Set before InitializeComponent so the static reference exists while the XAML is
			// loading.
			Instance = this;
			InitializeComponent ();
		}


		/// <summary>
		/// The steps run in a fixed order: mainData supplies every path, ldData must exist before
		/// the database and channel steps, the unit converter needs a server address from
		/// databases, and the channel merge needs the unit converter. The grid refresh at the end
		/// needs a valid job index.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			instance = this;

			#region DmsConfig.cfg

			if (!string.IsNullOrEmpty (dmsConfigFilepath))
			{
				//Load configuration parameters in ldm.cfg file
				dmslib.SaveLoadMainData smd = new dmslib.SaveLoadMainData ();
				// Load returns the settings parsed from the config file; language, folders, SQL
				// credentials and file names all come from it.
				mainData = smd.Load (dmsConfigFilepath);

				dmslib.MyLog.Write (mainData, "Program start");

				//Čita lng file iz mainData-a i navodi koja lng ide primarno, a koje su varijante. Pročitane rječnike stavlja u app.xaml.
				Application.Current.Resources = dictionary.SetLanguage (mainData.language);

				//Add the same extension as .cfg file has
				settingsFilename = dmslib.Serialization.GetFilename (mainData, "psc");
			}
			else
			{
				// Without a config file nothing else can run. Close fires Window_Closing, which
				// returns early because mainData is still null, and the return skips the rest of
				// this method.
				Close ();
				return;
			}

			#endregion

			#region License

			string licFilepath = System.IO.Path.Combine (mainData.mainDirectoryPath, mainData.configFolder, mainData.licenseFilename);
			bool access = false;
			// Access both returns whether the license grants the ppskd option and fills licStatus,
			// which later stops the timed refresh when it is not valid.
			access = dmslib.Checker.Access (mainData, licFilepath, dmslib.Checker.Options.ppskd, out licStatus);
			if (access)
			{
				// warning2 wins over warning1: red when both are set, orange for warning1 alone.
				if (licStatus.warning1 || licStatus.warning2)
				{
					if (licStatus.warning2) lblDemo.Foreground = Brushes.Red;
					else lblDemo.Foreground = Brushes.Orange;
					lblDemo.Content = dictionary.Translate ("LicenseExpirationDate") + ": " + licStatus.expDate.ToShortDateString ();
					gdDemo.Visibility = Visibility.Visible;
				}
				else
				{
					gdDemo.Visibility = Visibility.Hidden;
				}
			}
			else
			{
				// Without access the window still loads and shows the demo label; the timer
				// refreshes data only while licStatus.valid is true.
				lblDemo.Foreground = Brushes.Red;
				lblDemo.Content = dictionary.Translate ("DemoMode");
				gdDemo.Visibility = Visibility.Visible;
			}

			#endregion

			#region LDData (ldData) - Load settings

			if (!string.IsNullOrEmpty(currentSettingsFilepath))
			{
				// Settings forwarded as an argument are used as they are, window title included,
				// and the saved geometry is restored only in this branch.
				ldData = dmslib.Serialization.DeserializeObject<dmslib.LDData>(currentSettingsFilepath);
				LoadWindowParameters();
			}
			else
			{
				// Otherwise the shared psc.cfg in the config folder is tried; a missing file or a
				// null result from deserializing leads to new defaults below.
				string filepath = System.IO.Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, "psc.cfg");
				if (System.IO.File.Exists(filepath)) ldData = dmslib.Serialization.DeserializeObject<dmslib.LDData>(filepath);

				//If there is no settings file or if the file exists but cannot be deserialized - create everything from the scratch (Load defaults)
				if (ldData == null) ldData = new dmslib.LDData();

				// The title is reset from the dictionary only here, so settings loaded from
				// psc.cfg get it in the current language.
				ldData.WindowTitle = dictionary.Translate("DMSButtonPumpingSchedule");
			}

			#endregion

			#region Determine current database table and find the index for selected job

			// Rebuilt from scratch: one entry for a forwarded job or for the local machine.
			databases = new List<dmslib.DatabaseType>();

			//Selected job is forwarded. Find db where this job is located
			if (!string.IsNullOrEmpty(selectedJob))
			{
				string selectedIp = "";
				string identifier = "";
				char[] delimit = ";".ToArray();
				// Splitting "host;JOB1" gives selectedIp "host" and identifier "JOB1"; any other
				// number of parts skips the lookup and falls through to the local search.
				string[] listParameters = selectedJob.Split(delimit);
				if (listParameters.Length == 2)
				{
					selectedIp = listParameters[0];
					identifier = listParameters[1];

					// The connection is built from the forwarded address, so the job is read from
					// that server and not the local one.
					string connectionString = dmslib.DB.CreateConnectionString (selectedIp, mainData.SQLServerName, mainData.SQLAdminName, mainData.SQLAdminPassword);
					dmslib.DatabaseType dbt = new dmslib.DatabaseType { ip = selectedIp, port = mainData.SQLServerName };
					databases.Add (dbt);
					dmslib.DB db = new dmslib.DB (connectionString, mainData);

					currentDbIndex = 0;
					databases[currentDbIndex].jobList = db.ReadJobList();
					currentJobIndex = -1;
					// FindIndex returns -1 when no job has that identifier, which the next check
					// turns into a fallback.
					if (databases[currentDbIndex].jobList.Count > 0) currentJobIndex = databases[currentDbIndex].jobList.FindIndex(x => x.identifier == identifier);
					// Not found: both indices are reset and selectedJob is cleared, so the
					// local-machine branch below runs.
					if (currentJobIndex == -1)
					{
						currentDbIndex = -1;
						selectedJob = ""; //There is no entry in SQL for that identifier or that identifier is not in the list
					}
				}
			}


			//Current job on local computer (not forwarded as argument) - try to find job on local computer
			if (string.IsNullOrEmpty(selectedJob))
			{
				// Clear drops the forwarded entry left over from a failed lookup, so index 0
				// always means the local server here.
				databases.Clear();
				dmslib.DB db = new dmslib.DB(mainData);
				dmslib.DatabaseType dbt = new dmslib.DatabaseType { ip = Environment.MachineName, port = mainData.SQLServerName };
				databases.Add(dbt);
				databases[0].jobList = db.ReadJobList();
				if (databases[0].jobList.Count > 0)
				{
					// Only the first job in the list is tested: a stopJob of DateTime.MinValue
					// means it has not stopped, so it is shown at once; any other value opens the
					// job selection dialog.
					if (databases[0].jobList[0].stopJob == DateTime.MinValue)
					{
						currentDbIndex = 0;
						currentJobIndex = 0;
					}
					else
					{
						//Local database does not contains current job, popup window Select job
						if (!ChangeJob())
						{
							// The user cancelled job selection with no earlier job to go back to,
							// so the window closes.
							Close();
							return;
						}
					}
					// With an empty local job list neither index is set and the title stays as it
					// was.
					if (currentDbIndex != -1 && currentJobIndex != -1) Title = ldData.WindowTitle + " - " + databases[currentDbIndex].jobList[currentJobIndex].name;
				}
			}

			#endregion

			#region Load unit conversion factors (read all existing units and update dictionary)

			// Math.Max turns an index of -1 into 0, so the converter still gets a server address
			// when no job was chosen.
			string connectionStringUnitConversion = dmslib.DB.GetConnectionString(databases[Math.Max(currentDbIndex, 0)].ip, mainData);
			unitConverter = new dmslib.UnitConverter(connectionStringUnitConversion, mainData.SQLDatabaseName, "UnitConverter");
			// Loads the conversion tables from SQL and applies the default units held in mainData.
			unitConverter.ReadDefaultUnitsAndUpdate(mainData);

			#endregion

			#region Update channel list

			// Older settings files may lack this block; a fresh object avoids null access further
			// down.
			if (ldData.pumpingScheduleSettings == null) ldData.pumpingScheduleSettings = new dmslib.PumpingScheduleSettings();

			// A fresh list of every channel the library defines, carrying default units and flags.
			List<dmslib.PumpingScheduleType.ChannelIntType> channelList = dmslib.PumpingScheduleType.GetChannelList();

			//Use all channels loaded from template from file, but set selected unit correctly
			//The following case is for the first call (first start of the DMS) and also due to the resons described below (refreshing UI).
			if(ldData.pumpingScheduleSettings.ChannelListSettings == null) ldData.pumpingScheduleSettings.ChannelListSettings = channelList;

			//The following case occurs only on restarting DMS without deleting settings file (i.e. reset)
			//This case can happen if developer has changed in the code channel information.
			//Channel information are updated when the template is loaded.
			//Only old unit must be remembered
			if (ldData.pumpingScheduleSettings.ChannelListSettings.Count == 0) ldData.pumpingScheduleSettings.ChannelListSettings = channelList;


			//Ako programeri nisu mijenjali pumping schedule channel liste kasnije i dmslib.lib je tek nadograđen onda u nekim slučajevima ovaj uvjet neće biti ispunjen.
			if (ldData.pumpingScheduleSettings.ChannelListSettings != channelList)
			{
				// The != above compares references, so it is false only when ChannelListSettings
				// was just set to channelList because it was null or empty. Otherwise each fresh
				// channel takes selectedUnit and IsCustom from the stored entry with the same
				// name; stored names missing from the fresh list are dropped and new channels keep
				// their defaults.
				for (int i = 0; i < channelList.Count; i++)
				{
					// Matching is by name, so channels that were reordered or added keep the
					// user's unit and custom flag.
					int ix = ldData.pumpingScheduleSettings.ChannelListSettings.FindIndex (x => x.name == channelList[i].name);
					if (ix != -1)
					{
						channelList[i].selectedUnit = ldData.pumpingScheduleSettings.ChannelListSettings[ix].selectedUnit;
                        channelList[i].IsCustom = ldData.pumpingScheduleSettings.ChannelListSettings[ix].IsCustom;
                    }
				}
				// The merged fresh list replaces the stored one, so stored channel data other than
				// unit and custom flag is renewed from the library.
				ldData.pumpingScheduleSettings.ChannelListSettings = channelList;
			}
			else
			{
				//On every refresh of the pumping schedule unit must be updated to correspond to default unit!
				for (int x = 0; x < ldData.pumpingScheduleSettings.ChannelListSettings.Count; x++)
				{
					// The list was just taken from the library: each channel gets the default unit
					// for its physical size, or keeps its own unit when the converter does not
					// know that unit.
					dmslib.UnitConverter.unitType kat;
					if (unitConverter.TryGetUnitParameters (ldData.pumpingScheduleSettings.ChannelListSettings[x].unit, out kat))
						ldData.pumpingScheduleSettings.ChannelListSettings[x].selectedUnit = unitConverter.GetDefaultUnit (kat.physicalSize);
					else ldData.pumpingScheduleSettings.ChannelListSettings[x].selectedUnit = ldData.pumpingScheduleSettings.ChannelListSettings[x].unit;
				}
			}

			#endregion

			// Frame style, title and background come from ldData before the first data load;
			// RefreshButtons needs the DataTable that RefreshPumpingSchedule creates.
			ChangeWindowStyle();
			UpdateTitle();
			SetBackgroundStyle();
			RefreshPumpingSchedule(false);
			RefreshButtons();

			// One-second interval, matching REFRESHING_TIME and FREEZING_TIME, which are counted
			// in seconds.
			timer1.Tick += new EventHandler(timer1_Timer);
			timer1.Interval = TimeSpan.FromSeconds(1.0);
			timer1.Start();

			// Writes the temporary copy and, without a forwarded settings file, psc.cfg, so the
			// merged channel list is stored at once.
			SaveSettings();

			//Named Pipe - this application is master of the pipe and wait to read a message from DMS
			int processID = Process.GetCurrentProcess().Id;
			// The pipe is named after this process ID, so each running copy gets messages meant
			// only for it.
			NamedPipe_StartListen(processID.ToString(), 1);

			// A caller that forwarded a settings file gets back the loaded message plus this
			// process ID.
			if (!string.IsNullOrEmpty(currentSettingsFilepath))
			{
				Process thisProc = Process.GetCurrentProcess();
				NamedPipe_SendToDMS(dmslib.Constants.NP_PUMPINGSCHEDULE_LOADED + thisProc.Id.ToString());
			}
		}


		/// <summary>
		/// Runs also when Window_Loaded closes early, which is why mainData is tested first.
		/// </summary>
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			if (mainData == null) return;
			if (!string.IsNullOrEmpty (jobReportDestinationPictureFile))
			{
				// In job-report mode the grid picture is written on every close, including the one
				// a quick job report triggers.
				ExportData (jobReportDestinationPictureFile, false);
			}

			// SaveSettings writes the temporary copy (and psc.cfg without forwarded settings),
			// then that copy is deleted, so only psc.cfg or the job-report file outlives the
			// window.
			SaveSettings();
            RemoveTemporarySaveFile();
        }


		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
		}


		/// <summary>
		/// Runs once a second: first saves the settings if the window moved or was resized, then
		/// counts refreshTime down and reloads the schedule when it reaches zero.
		/// </summary>
		private void timer1_Timer(object sender, EventArgs e)
		{
			//local settings are only saved when user changes window


			//Save window parameters after user changes window
			if (ldData != null)
			{
				// Any one of the four coordinates changing triggers a save, so dragging the window
				// saves once per tick while it moves.
				if (ldData.WindowHeight != WindowResizeBar.ResizeWindow.GetWindowCoordinates(this).Height ||
				ldData.WindowWidth != WindowResizeBar.ResizeWindow.GetWindowCoordinates(this).Width ||
				ldData.WindowX != WindowResizeBar.ResizeWindow.GetWindowCoordinates(this).Left ||
				ldData.WindowY != WindowResizeBar.ResizeWindow.GetWindowCoordinates(this).Top)
				{
					SaveWindowParameters();
					SaveSettings();
				}
			}

			// With refreshTime at 5 after a click in the grid, ticks bring it to 4, 3, 2, 1, 0 and
			// the fifth tick refreshes; at 1 every tick refreshes.
			if (refreshTime > 0) refreshTime--;

			if (refreshTime == 0)
			{
				// A job report reads the data once, so the periodic reload is skipped while a
				// picture file is set; it also needs a chosen job and a valid license.
				if (currentDbIndex != -1 && currentJobIndex != -1 && string.IsNullOrWhiteSpace(jobReportDestinationPictureFile)) //JobReport se svodi na jednokratan upit
				{
					if (licStatus.valid) RefreshPumpingSchedule(false);
				}

				// Reset to one second even if no refresh ran, so a selection freeze lasts only
				// once.
				refreshTime = REFRESHING_TIME;
			}
		}

		#endregion


		#region NamedPipes

		/// <summary>
		/// Both handlers are attached before Listen so no message or log line arrives without a
		/// receiver.
		/// </summary>
		private void NamedPipe_StartListen(string namedPipe, int maxNumberOfServerInstances)
		{
			dmslib.NamedPipes np = new dmslib.NamedPipes();
			np.logMessage += NamedPipe_logMessage;
			np.PipeMessage += NamedPipe_PipeMessage;
			np.Listen(namedPipe, maxNumberOfServerInstances);
		}


		/// <summary>
		/// Close is passed through the Dispatcher because this handler can run on the pipe's
		/// thread; NewJob handles its own dispatching.
		/// </summary>
		private void NamedPipe_PipeMessage(string message)
		{
			if (message == dmslib.Constants.NP_CLOSEWINDOW)
			{
				this.Dispatcher.Invoke(new Action(() =>
				{
					Close();
				}));
			}
			else if (message.StartsWith(dmslib.Constants.NP_JOBIDENTIFIER))
			{
				if (message.Length > dmslib.Constants.NP_JOBIDENTIFIER.Length)
				{
					string identifier = message.Remove(0, dmslib.Constants.NP_JOBIDENTIFIER.Length);
					// An identifier of "Error" is ignored and the current job stays on screen.
					if (identifier != "Error")
					{
						NewJob(identifier);
					}
				}
			}
		}


		/// <summary>
		/// Pipe log lines go to the same log as the start-up message, using the paths in mainData.
		/// </summary>
		private void NamedPipe_logMessage(string message)
		{
			dmslib.MyLog.Write(mainData, message);
		}



		//Slanje poruke DMS
		public void NamedPipe_SendToDMS(string message)
		{
			// A fresh NamedPipes object is made for every message and sends it to the pipe named
			// "DMS".
			dmslib.NamedPipes np = new dmslib.NamedPipes();
			np.logMessage += NamedPipe_logMessage;
			np.Send(message, "DMS", 1000);
		}


		#endregion


		#region User interface formatting - Colors, sizes

		#region Update 

		/// <summary>
		/// Hidden keeps the label's layout space, so the grid does not shift when the title is
		/// toggled.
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
		/// colorTheme is stored as an int and compared with the ColorTheme values; any other number
		/// leaves the current style unchanged.
		/// </summary>
		public void SetBackgroundStyle()
		{
			int ix = ldData.colorTheme;

			if (ix == (int)dmslib.LDData.ColorTheme.GrayDMS)
			{
				gdAll.Style = this.FindResource("GrayBackgroundStyle") as Style;
			}
			else if (ix == (int)dmslib.LDData.ColorTheme.DarkDMS)
			{
				gdAll.Style = this.FindResource("DarkBackgroundStyle") as Style;
			}
			else if (ix == (int)dmslib.LDData.ColorTheme.ProjectDifferent)
			{
				gdAll.Style = this.FindResource("BlueBackgroundStyle") as Style;
			}
			else if (ix == (int)dmslib.LDData.ColorTheme.WhitePrintView)
			{
				gdAll.Style = this.FindResource("PrintViewBackgroundStyle") as Style;
			}
		}

		/// <summary>
		/// Called only when settings were forwarded; otherwise the window keeps its XAML position
		/// and size.
		/// </summary>
		private void LoadWindowParameters()
		{
			if (ldData != null)
			{
				ucResizeBar.LoadWindowParameters(this, ldData.WindowX, ldData.WindowY, ldData.WindowWidth, ldData.WindowHeight);
			}
		}

		/// <summary>
		/// Copies the current position and size into ldData; timer1_Timer then saves them.
		/// </summary>
		private void SaveWindowParameters()
		{
			if (ldData != null)
			{
				double left, top, width, height;
				ucResizeBar.GetWindowParameters(this, out left, out top, out width, out height);

				ldData.WindowHeight = height;
				ldData.WindowWidth = width;
				ldData.WindowX = left;
				ldData.WindowY = top;
			}
		}


		/// <summary>
		/// The two frameless styles show the custom close button; style 0 and any unknown value
		/// fall back to the standard frame and hide it.
		/// </summary>
		public void ChangeWindowStyle()
		{
			if (ldData == null) return;

			if (ldData.WindowFrameStyle == (int)dmslib.LDData.FrameStyle.FramelessWithSimpleResizeFrame)
			{
				ucResizeBar.ChangeWindowsFrameStyle(this, WindowResizeBar.ResizeBar.WindowFrameStyle.FramelessWithSimpleResizeFrame);

				ucCloseButton.Visibility = Visibility.Visible;
				ucCloseButton.ShowCloseButton();
				ucCloseButton.HideCloseButton(true);
			}
			else if (ldData.WindowFrameStyle == (int)dmslib.LDData.FrameStyle.FramelessWithCustomFrame)
			{
				ucResizeBar.ChangeWindowsFrameStyle(this, WindowResizeBar.ResizeBar.WindowFrameStyle.FramelessWithCustomResizeFrame);

				ucCloseButton.Visibility = Visibility.Visible;
				ucCloseButton.ShowCloseButton();
				ucCloseButton.HideCloseButton(true);
			}
			else //ucResizeBar.WindowFrameStyle = 0 and others
			{
				ucResizeBar.ChangeWindowsFrameStyle(this, WindowResizeBar.ResizeBar.WindowFrameStyle.Standard);

				ucCloseButton.Visibility = Visibility.Hidden;
				ucCloseButton.HideCloseButton(false);
			}
		}
		#endregion

		#region Remove Temporal Save File
		/// <summary>
		/// Runs on close; in job-report mode nothing was written to the temporary folder, so
		/// nothing is deleted.
		/// </summary>
		private void RemoveTemporarySaveFile()
        {
			if (string.IsNullOrEmpty(jobReportDestinationSettingsFile))
			{
				string file2 = System.IO.Path.Combine(mainData.mainDirectoryPath, mainData.LSTempFolder, settingsFilename);
				if (System.IO.File.Exists(file2))
				{
					// File.Delete fails on a read-only file, so the attributes are cleared first.
					System.IO.File.SetAttributes(file2, System.IO.FileAttributes.Normal);
					System.IO.File.Delete(file2);
				}
			}
		}



		#endregion

		#region Save settings

		#region Save
		/// <summary>
		/// Two destinations: normally the temporary folder plus psc.cfg, or in job-report mode only
		/// the report settings file, with the grid layout added.
		/// </summary>
		public void SaveSettings()
		{
			if (string.IsNullOrEmpty (jobReportDestinationSettingsFile))
			{
				//Save current settings to the settings file in the temporary directory
				string filepath = System.IO.Path.Combine(mainData.mainDirectoryPath, mainData.LSTempFolder, settingsFilename);
				// Clearing a read-only flag first lets the serializer overwrite a file that was
				// left read-only.
				if (File.Exists(filepath)) File.SetAttributes(filepath, FileAttributes.Normal);
				dmslib.Serialization.SerializeObject(filepath, ldData);

				// A session started from forwarded settings does not overwrite the shared defaults
				// in psc.cfg.
				if (string.IsNullOrEmpty(currentSettingsFilepath))
					SaveDefaultSettings();
			}
			else
			{
				//Get current datagrid properties
				dmslib.ConvertDataGrid.DataGridProperties dgp = new dmslib.ConvertDataGrid.DataGridProperties();
				// If GetProperties fails, the layout from the previous save is kept.
				if (dmslib.ConvertDataGrid.GetProperties (dgTable, -1, -1, out dgp))
				{
					ldData.dataGridProperties = dgp;
				}

				//Save jobReport option settings - choosen option will be shown when user opens options again
				if (File.Exists(jobReportDestinationSettingsFile)) File.SetAttributes(jobReportDestinationSettingsFile, FileAttributes.Normal);
				dmslib.Serialization.SerializeObject(jobReportDestinationSettingsFile, ldData);
			}
		}


		/// <summary>
		/// Any failure writing psc.cfg is swallowed, so a read-only config folder does not stop a
		/// save or close.
		/// </summary>
		public void SaveDefaultSettings()
		{
			try
			{
				string filepath = System.IO.Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, "psc.cfg");
				dmslib.Serialization.SerializeObject(filepath, ldData);
			}
			catch { }
		}
		#endregion

		#endregion


		#endregion


		#region Action functions

		/// <summary>
		/// Runs from a pipe message when another process reports a new job. It acts only while the
		/// job on screen is still running, in which case the current server's list is reread and
		/// the new job is selected.
		/// </summary>
		private void NewJob(string identifier)
		{
			if (currentDbIndex == -1 || currentJobIndex == -1) return;
			// A stopped job means an older job is being viewed, so the new job is not switched to.
			if (databases[currentDbIndex].jobList[currentJobIndex].stopJob != DateTime.MinValue) return; //other db than current job
			// On success only currentJobIndex changes; currentDbIndex stays, since the new job is
			// looked up on the same server.
			if (ReloadDbWithNewJob (ldData, identifier, databases, currentDbIndex, out int newJobIndex))
			{
				currentJobIndex = newJobIndex;
				this.Dispatcher.Invoke (new Action (() =>
				{
					RefreshPumpingSchedule (false);
				}));
			}
		}

		/// <summary>
		/// Rereads the job list of dbList[selectedDbIndex] and returns the identifier's position in
		/// it. The stored list is replaced only when the identifier is found, so a miss returns
		/// false and leaves the old list and indices as they were.
		/// </summary>
		private bool ReloadDbWithNewJob(dmslib.LDData lddata, string identifier, List<dmslib.DatabaseType> dbList, int selectedDbIndex, out int selectedJobIndex)
		{
			//Reaload current database (if multiple databases are in UI, ignore others) and find new index for current job; the list of current jobs is updated only when the new job is in it
			string connectionString = dmslib.DB.GetConnectionString(dbList[selectedDbIndex].ip, mainData);
			dmslib.DB db = new dmslib.DB(connectionString, mainData);
			var jobList = db.ReadJobList();

			selectedJobIndex = -1;
			if (jobList.Count > 0) selectedJobIndex = jobList.FindIndex(x => x.identifier == identifier);

			//New job was found, reload channels for new job and refresh pumping schedule
			if (selectedJobIndex != -1)
			{
				dbList[selectedDbIndex].jobList = jobList;
				return true;
			}

			return false;
		}

		//------------------------------------------------------------------------------------------
		//------------------------------------------------------------------------------------------

		//------------------------------------------------------------------------------------------
		//------------------------------------------------------------------------------------------

		private bool CompareSchedules(List<dmslib.PumpingScheduleType.PumpingStageType> schedule1, List<dmslib.PumpingScheduleType.PumpingStageType> schedule2)
		{
			// Reports whether the two lists match; RefreshPumpingSchedule rebuilds the table when
			// they do not.
			return dmslib.Serialization.CompareObjects(schedule1, schedule2);
		}

		//------------------------------------------------------------------------------------------
		//------------------------------------------------------------------------------------------

		private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Clicking the background clears the grid selection.
			dgTable.SelectedIndex = -1;
		}

		#endregion

		#region DataTable

		//------------------------------------------------------------------------------------------
		//------------------------------------------------------------------------------------------

		/// <summary>
		/// Generate DataTable with PumpingSchedule information
		/// </summary>
		public void GenerateDataTable()
		{
			// Reset before the null check, so a run that returns early still leaves no highlighted
			// step.
			currentStep = -1; //Step with the latest startTime

			#region Prepare DataTable

			// The same table object is reused, so the DefaultView bound to dgTable stays valid.
			if (dataTable == null) dataTable = new DataTable();

			if (pumpingSchedule == null) return;

			#endregion

			#region DataColumns

			// Export options give the date format, digits and decimal separator used for cell
			// text.
			dmslib.DataExportOptionsType deot = new dmslib.DataExportOptionsType(mainData, dmslib.DataExportOptionsType.SettingsType.dotForApplication);
			dmslib.ExportData iex = new dmslib.ExportData(mainData, deot);

			// Columns and rows are rebuilt on every call, after a page or filter change too.
			dataTable.Columns.Clear();
			dataTable.Rows.Clear();

			// With no stages, column names come from the stored channel list alone.
			if (pumpingSchedule.Count == 0)
			{
				for (int i = 0; i < ldData.pumpingScheduleSettings.ChannelListSettings.Count; i++)
				{
					if (i < ldData.pumpingScheduleSettings.ChannelListSettings.Count)
					{
						if (ChannelSelected(ldData.pumpingScheduleSettings.ChannelListSettings[i])) dataTable.Columns.Add(ldData.pumpingScheduleSettings.ChannelListSettings[i].name);
					}
				}
			}
			else //Generate channel list from Pumping Schedule, even if ldData.pumpingScheduleSettings has not been updated!
			{
				// Columns are chosen by position among the first stage's channels: a stored entry
				// at the same index wins, and only positions past the stored list use the stage's
				// own entry. The row loop fills cells by counting selected channels, so both lists
				// must select the same channels in the same order.
				List<dmslib.PumpingScheduleType.ChannelIntType> csp = dmslib.PumpingScheduleType.GetChannelList(pumpingSchedule[0]);
				for (int i = 0; i < csp.Count; i++)
				{
					if (i < ldData.pumpingScheduleSettings.ChannelListSettings.Count)
					{
						if (ChannelSelected(ldData.pumpingScheduleSettings.ChannelListSettings[i])) dataTable.Columns.Add(ldData.pumpingScheduleSettings.ChannelListSettings[i].name); //local channel list has priority over pumping schedule derived channel list
					}
					else
					{
						if (ChannelSelected(csp[i])) dataTable.Columns.Add(csp[i].name);
					}
				}
			}

			#endregion

			// Start times not later than 1900-01-01 appear as "-"; the same date seeds the search
			// for the latest step.
			DateTime firstDateTime = new DateTime(1900, 1, 1); //earlier dates are shown as "-"
			DateTime lastStepTime = firstDateTime; //for determining latest Step


			//------------------------------------------------------------------------------------------

			for (int i = 0; i < pumpingSchedule.Count; i++)
			{
				// Each stage gives its own channel list with the values filled in.
				List<dmslib.PumpingScheduleType.ChannelIntType> stepValuesAndChannelsInfo = dmslib.PumpingScheduleType.GetChannelList(pumpingSchedule[i]);

				DataRow dataRow = null;
				dataRow = dataTable.NewRow();
				// The row is added before its cells are set; values assigned afterwards still show
				// in the table.
				dataTable.Rows.Add(dataRow);
				int s = 0;
				for (int j = 0; j < stepValuesAndChannelsInfo.Count; j++)
				{
					dmslib.PumpingScheduleType.ChannelIntType channel = stepValuesAndChannelsInfo[j];
					// The stored entry with the same name decides whether the channel is shown and
					// which unit it uses.
					int ix = ldData.pumpingScheduleSettings.ChannelListSettings.FindIndex(x => x.name == stepValuesAndChannelsInfo[j].name);
					if (ix != -1) channel = ldData.pumpingScheduleSettings.ChannelListSettings[ix]; //local channel list has priority over pumping schedule derived channel list

					string v = "";
					// Channels of boolType hold a date-time text in SQL format; a missing or
					// unparsable value shows "-".
					if (stepValuesAndChannelsInfo[j].dataType == dmslib.PumpingScheduleType.ChannelIntType.DataTypes.boolType)
					{
						v = "-";

						//Get start DateTime field - startTime
						DateTime t1;
						if (dmslib.DateTimeFunction.ParseFromSQLFormat(stepValuesAndChannelsInfo[j].value, out t1))
						{
							if (t1 > firstDateTime) v = iex.ConvertDateTimeFormat(t1);

							// Only a job that has not stopped gets a current step. With start
							// times 10:00 in row 1 and 10:05 in row 2, currentStep ends as 2;
							// because of >=, a tie goes to the later row.
							if (databases[currentDbIndex].jobList[currentJobIndex].stopJob == DateTime.MinValue) //for active (running) job, determine latest Step
							{
								//Find current step
								if (t1 >= lastStepTime)
								{
									currentStep = i + 1; //Set current step
									lastStepTime = t1;
								}
							}
						}
					}
					else if (stepValuesAndChannelsInfo[j].dataType == dmslib.PumpingScheduleType.ChannelIntType.DataTypes.floatType)
					{
						//Numerical values are stored in SQL as float
						v = "0"; //Default string
						double t;
						// A value that does not parse as a number shows "0".
						if (dmslib.ConvertDouble.TryConvertToDouble(stepValuesAndChannelsInfo[j].value, out t))
						{
							double result = t;
							//Convert value to unit defined by channel.selectedUnit if SI units are to be converted to Field units
							dmslib.UnitConverter.unitType ut1, ut2;
							// Conversion needs a real source unit, a selected unit other than "-"
							// and both units known to the converter; otherwise the stored value is
							// shown unconverted.
							if (stepValuesAndChannelsInfo[j].unit != "-" && !string.IsNullOrWhiteSpace(channel.selectedUnit) && channel.selectedUnit != "-")
							{
								if (unitConverter.TryGetUnitParameters(stepValuesAndChannelsInfo[j].unit, out ut1) && unitConverter.TryGetUnitParameters(channel.selectedUnit, out ut2)) result = dmslib.UnitConverter.CalculateValue(t, ut1.factor, ut1.offset, ut2.factor, ut2.offset);
							}

							// Formatted with DigitsPrograms digits and the export decimal
							// separator, so the grid matches the application's number settings.
							v = dmslib.ConvertDouble.ToString(result, deot.DigitsPrograms, iex.DecimalSeparator());
						}
					}
					else
					{
						// Any other type is copied as text without conversion.
						v = stepValuesAndChannelsInfo[j].value; //intType
					}

					// s counts only selected channels, so each value lands in the column at its
					// position among the selected ones.
					if (ChannelSelected(channel))
					{
						dataRow[s++] = v;
					}
				}
			}
		}

		//------------------------------------------------------------------------------------------
		//------------------------------------------------------------------------------------------

		public void RefreshPumpingSchedule(bool forceReload = false)
		{
			// Stopped during the read and restarted after it, so the next tick waits a full
			// interval from the end of this refresh.
			timer1.Stop();

			// Needs valid database and job indices; every caller reaches this only after a job was
			// chosen.
			Title = ldData.WindowTitle + " - " + databases[currentDbIndex].jobList[currentJobIndex].name;

			dmslib.DB db = new dmslib.DB(dmslib.DB.GetConnectionString(databases[currentDbIndex].ip, mainData), mainData);
			dmslib.PumpingScheduleType psi = new dmslib.PumpingScheduleType(db);
			// Reads the stages of the job on screen by its identifier.
			psi.ReadPumpingSchedule (databases[currentDbIndex].jobList[currentJobIndex].identifier); 
			pumpingSchedule = psi.Schedule;

			// Rebuilt when the schedule differs from the last read, on the first call (no table
			// yet) or when forced by a user action.
			if ((!CompareSchedules(previousPumpingSchedule, pumpingSchedule) || dataTable == null) || forceReload)
			{
				GenerateDataTable();

				// A changed row count, an empty previous read or a forced reload rebinds the grid.
				// That makes the grid create its columns again, so SetDataGridStyle must reapply
				// styles and headers.
				if ((pumpingSchedule.Count != previousPumpingSchedule.Count || previousPumpingSchedule.Count == 0) || forceReload)
				{
					dgTable.ItemsSource = null;
					dgTable.ItemsSource = dataTable.DefaultView; //Refresh headers, dataTable

					SetDataGridStyle();
				}
				else
				{
					//Less memory, less flashing, better solution
					dgTable.Items.Refresh(); //Update dataTable - refresh until "Page" or "Filter" action is executed.
					dgTable.SelectedItem = null; //when dgTable.Items.Refresh(); is used, the first row is highlighted!
				}
			}

			// Stored for the comparison on the next refresh.
			previousPumpingSchedule = pumpingSchedule;

			timer1.Start();

			// Forced reloads come from page, filter and job changes, so the new choice is saved
			// right away.
			if (forceReload) SaveSettings(); //if user changes something forced reload is true

			// In job-report mode a background task fits the window to the grid: first height 1000
			// so rows get laid out, then width = sum of visible column widths + 60 and height =
			// grid height + 120. Columns of 100, 150 and 80 give width 390.
			if (!string.IsNullOrWhiteSpace(jobReportDestinationPictureFile))
			{
				Task t = new Task(() =>
				{
					this.Dispatcher.Invoke(new Action(() =>
					{
						this.Height = 1000;
					}));
					Thread.Sleep(10);
					this.Dispatcher.Invoke(new Action(() =>
					{
						double w = 0;
						for (int i = 0; i < dgTable.Columns.Count; i++)
						{
							if (dgTable.Columns[i].Visibility == Visibility.Visible) w += dgTable.Columns[i].ActualWidth;
						}
						this.Width = w + 60;
						this.Height = dgTable.ActualHeight + 120;
					}));
					Thread.Sleep(10);

					//Only when screenshot is to be created automatically
					if (quickJobReport)
					{
						this.Dispatcher.Invoke(new Action(() =>
						{
							Close();
						}));
					}
				});
				t.Start();
			}
			// Page and filter buttons are updated on every refresh, so their bold state follows
			// the indices in ldData.
			RefreshButtons(); //Update pages and filter buttons
		}

		//------------------------------------------------------------------------------------------
		//------------------------------------------------------------------------------------------

		public void UpdateHeader()
		{
			// Sets column headers by position g among the selected channels, in the same order the
			// styles were applied.
			if (ldData.pumpingScheduleSettings.ChannelListSettings == null) return;

			List<dmslib.PumpingScheduleType.ChannelIntType> csp = dmslib.PumpingScheduleType.GetChannelList();
			if (pumpingSchedule.Count != 0) csp = dmslib.PumpingScheduleType.GetChannelList(pumpingSchedule[0]);

			int g = 0;
			for (int i = 0; i < csp.Count; i++)
			{
				dmslib.PumpingScheduleType.ChannelIntType channel = csp[i];
				int ix = ldData.pumpingScheduleSettings.ChannelListSettings.FindIndex(x => x.name == csp[i].name);
				if (ix != -1) channel = ldData.pumpingScheduleSettings.ChannelListSettings[ix]; //local channel list has priority over pumping schedule derived channel list

				if (channel != null)
				{
					string colName = "";

					//Channels that are in group name with ID - MSKO, FSKO, ...
					if (channel.IsInGroupNameWithID)
					{
						// Grouped channel names carry a three-character group and a three-digit
						// number: a name "ABC007Rate" becomes "ABC 7" on one line and the
						// translated "Rate" below it.
						string numberInString = channel.name.Substring(3, 3);
						int number = -1;
						// Parsing drops leading zeros; a part that is not a number is shown as it
						// stands.
						if (int.TryParse(numberInString, out number)) numberInString = number.ToString();
						colName = channel.name.Remove(3) + " " + numberInString + Environment.NewLine + ConvertChannelName(dictionary.Translate(channel.name.Remove(0, 6)));
					}
					else colName = ConvertChannelName(dictionary.Translate(channel.name));

					if (ChannelSelected(channel))
					{
						if (channel.dataType == dmslib.PumpingScheduleType.ChannelIntType.DataTypes.boolType)
						{
							dgTable.Columns[g].Header = colName;
						}
						else if (channel.dataType == dmslib.PumpingScheduleType.ChannelIntType.DataTypes.floatType)
						{
							// The unit goes on its own line in brackets; selectedUnit is shown
							// unless it is empty or "-", then the stored unit. For colName "Rate",
							// unit "u1" and selectedUnit "u2" the header is "Rate", newline, "
							// [u2]".
							if (string.IsNullOrWhiteSpace(channel.unit)) dgTable.Columns[g].Header = colName;
							else
							{
								if (string.IsNullOrWhiteSpace(channel.selectedUnit) || channel.selectedUnit == "-") dgTable.Columns[g].Header = colName + Environment.NewLine + " [" + channel.unit + "]";
								else dgTable.Columns[g].Header = colName + Environment.NewLine + " [" + channel.selectedUnit + "]";
							}
						}
						else if (channel.dataType == dmslib.PumpingScheduleType.ChannelIntType.DataTypes.intType)
						{
							dgTable.Columns[g].Header = colName;
						}

						// g moves only for shown channels, so it stays in step with dgTable's
						// column order.
						g++;
					}
				}
			}
		}


		/// <summary>
		/// Wraps a translated name onto lines of about ten characters, counting the joining space.
		/// "Slurry Rate Total Volume" gives "Slurry Rate" (11), then "Total", then "Volume", since
		/// 5 + 6 exceeds 10. A name without spaces is returned unchanged.
		/// </summary>
		private string ConvertChannelName(string name)
		{
			int maxCharactersPerRow = 10;

			string[] names = name.Split(" ".ToArray());
			if (names.Length <= 1) return name;
			else
			{
				string converted = names[0];
				int n = names[0].Length;
				for (int i = 1; i < names.Length; i++)
				{
					if (n > maxCharactersPerRow) { converted += Environment.NewLine + names[i]; n = names[i].Length; }
					else if (n != 0 && n + names[i].Length > maxCharactersPerRow) { converted += Environment.NewLine + names[i]; n = names[i].Length; }
					else { converted += " " + names[i]; n += names[i].Length + 1; }
				}

				return converted;
			}
		}


		private void SetDataGridStyle()
		{
			if (ldData.pumpingScheduleSettings.ChannelListSettings == null) return;

			//Reference: http://www.codeproject.com/Articles/37534/Overview-of-the-WPF-DataGrid-Part-12

			dgTable.CanUserAddRows = false;
			// The grid is display-only: no adding, deleting, row resizing or column reordering.
			dgTable.CanUserDeleteRows = false;
			dgTable.CanUserResizeRows = false;
			dgTable.CanUserReorderColumns = false;
			dgTable.IsReadOnly = true;
			dgTable.RowHeaderWidth = 0;
			dgTable.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed;

			// The right and bottom header border of 1 with a -1 right margin lets neighbouring
			// borders overlap into single lines.
			Style dataGridHeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
			dataGridHeaderStyle.Setters.Add(new Setter(Control.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
			dataGridHeaderStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
			dataGridHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, TextAlignment.Center));
			dataGridHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.FontWeightProperty, FontWeights.Bold));
			dataGridHeaderStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10.0)));

			dataGridHeaderStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0.0, 0.0, 1.0, 1.0)));
			dataGridHeaderStyle.Setters.Add(new Setter(Control.BorderBrushProperty, System.Windows.Media.Brushes.Black));
			dataGridHeaderStyle.Setters.Add(new Setter(Control.MarginProperty, new Thickness(0.0, 0.0, -1.0, 0.0)));


			// Four cell styles: text and time cells are centred, numeric cells right-aligned, and
			// the "Current" variants add ExtraBold.
			Style dataGridCellStyle = new Style();
			dataGridCellStyle.Setters.Add(new Setter(Control.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
			dataGridCellStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
			dataGridCellStyle.Setters.Add(new Setter(Control.MarginProperty, new Thickness(0.0, 0.0, -1.0, -1.0)));
			dataGridCellStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, TextAlignment.Center));
			dataGridCellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0)));
			dataGridCellStyle.Setters.Add(new Setter(Control.MinHeightProperty, 20.0));
			dataGridCellStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.PaddingProperty, new Thickness(10.0)));



			Style dataGridCellStyleCurrent = new Style();
			dataGridCellStyleCurrent.Setters.Add(new Setter(Control.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
			dataGridCellStyleCurrent.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
			dataGridCellStyleCurrent.Setters.Add(new Setter(Control.MarginProperty, new Thickness(0.0, 0.0, -1.0, -1.0)));
			dataGridCellStyleCurrent.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, TextAlignment.Center));
			dataGridCellStyleCurrent.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0)));
			dataGridCellStyleCurrent.Setters.Add(new Setter(Control.MinHeightProperty, 20.0));
			dataGridCellStyleCurrent.Setters.Add(new Setter(System.Windows.Controls.TextBlock.PaddingProperty, new Thickness(10.0)));
			dataGridCellStyleCurrent.Setters.Add(new Setter(System.Windows.Controls.TextBlock.FontWeightProperty, FontWeights.ExtraBold));

			Style dataGridCellNumericStyle = new Style();
			dataGridCellNumericStyle.Setters.Add(new Setter(Control.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
			dataGridCellNumericStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
			dataGridCellNumericStyle.Setters.Add(new Setter(Control.MarginProperty, new Thickness(0.0, 0.0, -1.0, -1.0)));
			dataGridCellNumericStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, TextAlignment.Right));
			dataGridCellNumericStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0)));
			dataGridCellNumericStyle.Setters.Add(new Setter(Control.MinHeightProperty, 20.0));
			dataGridCellNumericStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.PaddingProperty, new Thickness(10.0)));

			Style dataGridCellNumericStyleCurrent = new Style();
			dataGridCellNumericStyleCurrent.Setters.Add(new Setter(Control.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
			dataGridCellNumericStyleCurrent.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
			dataGridCellNumericStyleCurrent.Setters.Add(new Setter(Control.MarginProperty, new Thickness(0.0, 0.0, -1.0, -1.0)));
			dataGridCellNumericStyleCurrent.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, TextAlignment.Right));
			dataGridCellNumericStyleCurrent.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0)));
			dataGridCellNumericStyleCurrent.Setters.Add(new Setter(Control.MinHeightProperty, 20.0));
			dataGridCellNumericStyleCurrent.Setters.Add(new Setter(System.Windows.Controls.TextBlock.PaddingProperty, new Thickness(10.0)));
			dataGridCellNumericStyleCurrent.Setters.Add(new Setter(System.Windows.Controls.TextBlock.FontWeightProperty, FontWeights.ExtraBold));

			List<dmslib.PumpingScheduleType.ChannelIntType> csp = dmslib.PumpingScheduleType.GetChannelList();
			if (pumpingSchedule.Count != 0) csp = dmslib.PumpingScheduleType.GetChannelList(pumpingSchedule[0]);

			// A simulated job never gets the bold current-value styling.
			bool isJobSimulation = databases[currentDbIndex].jobList[currentJobIndex].isJobSimulation;
			int j = 0;
			for (int i = 0; i < csp.Count; i++)
			{
				dmslib.PumpingScheduleType.ChannelIntType channel = csp[i];
				int ix = ldData.pumpingScheduleSettings.ChannelListSettings.FindIndex(x => x.name == csp[i].name);
				if (ix != -1) channel = ldData.pumpingScheduleSettings.ChannelListSettings[ix]; //local channel list has priority over pumping schedule derived channel list

				if (ChannelSelected(channel))
				{
					// j counts only shown channels, matching the column order GenerateDataTable
					// produced.
					dgTable.Columns[j].HeaderStyle = dataGridHeaderStyle;
					dgTable.Columns[j].MinWidth = 30;

					if (channel.dataType == dmslib.PumpingScheduleType.ChannelIntType.DataTypes.boolType)
					{
						if (channel.IsCurrent && !channel.IsDesign && !isJobSimulation) dgTable.Columns[j].CellStyle = dataGridCellStyleCurrent;
						else dgTable.Columns[j].CellStyle = dataGridCellStyle;
					}
					else if (channel.dataType == dmslib.PumpingScheduleType.ChannelIntType.DataTypes.floatType)
					{
						if (channel.IsCurrent && !channel.IsDesign && !isJobSimulation) dgTable.Columns[j].CellStyle = dataGridCellNumericStyleCurrent;
						else dgTable.Columns[j].CellStyle = dataGridCellNumericStyle;
					}
					else if (channel.dataType == dmslib.PumpingScheduleType.ChannelIntType.DataTypes.intType)
					{
						if (channel.IsCurrent && !channel.IsDesign && !isJobSimulation) dgTable.Columns[j].CellStyle = dataGridCellStyleCurrent;
						else dgTable.Columns[j].CellStyle = dataGridCellStyle;
					}

					j++;
				}
			}

			// Runs last because the headers need the columns that rebinding just created.
			UpdateHeader(); //Add unit to header
		}

		private void dgTable_LoadingRow(object sender, DataGridRowEventArgs e)
		{
			var dataGridRow = e.Row;

			// GetIndex is zero-based and currentStep one-based, so adding 1 lines them up. Both
			// branches set a background because the grid can reuse row containers.
			int step = e.Row.GetIndex() + 1;

			// Set the row background color
			if (step != -1 && currentStep != -1 && step == currentStep)
				dataGridRow.Background = System.Windows.Media.Brushes.LightGreen;
			else
				dataGridRow.Background = System.Windows.Media.Brushes.White;
		}

		private void dgTable_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
		{
			// Delays the next timed refresh so the selection is not reset straight away.
			refreshTime = FREEZING_TIME;
		}

		#endregion


		#region Pages

		/// <summary>
		/// The six page buttons set pumpingScheduleViewFilterIndex1 to 0..5; clicking the page
		/// already shown does nothing, otherwise a forced refresh rebuilds the columns and saves
		/// the choice.
		/// </summary>
		private void btnPage1_Click(object sender, RoutedEventArgs e)
		{
			if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 == 0) return;
			ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 = 0;

			RefreshPumpingSchedule(true);
		}


		private void btnPage2_Click(object sender, RoutedEventArgs e)
		{
			if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 == 1) return;
			ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 = 1;

			RefreshPumpingSchedule(true);
		}


		private void btnPage3_Click(object sender, RoutedEventArgs e)
		{
			if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 == 2) return;
			ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 = 2;

			RefreshPumpingSchedule(true);
		}


		private void btnPage4_Click(object sender, RoutedEventArgs e)
		{
			if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 == 3) return;
			ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 = 3;
			RefreshButtons();
			RefreshPumpingSchedule(true);
		}


		private void btnPage5_Click(object sender, RoutedEventArgs e)
		{
			if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 == 4) return;
			ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 = 4;

			RefreshPumpingSchedule(true);
		}

        private void btnPage6_Click(object sender, RoutedEventArgs e)
        {
			if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 == 5) return;

			// With no custom channels the settings dialog opens on its custom channel tab; the
			// page switches only if at least one channel is marked custom after the dialog closes.
			if(!ldData.pumpingScheduleSettings.ChannelListSettings.Exists(x => x.IsCustom == true)) Settings("CustomChannelList");

			if (ldData.pumpingScheduleSettings.ChannelListSettings.Exists(x => x.IsCustom == true))
			{
				ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 = 5;
				RefreshPumpingSchedule(true);
			}
		}

        #endregion

        #region Filters

        /// <summary>
        /// Filter index 0 shows current-value channels, 1 design channels, 2 both.
        /// </summary>
        private void btnCurrent_Click(object sender, RoutedEventArgs e)
		{
			if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex2 == 0) return;
			ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex2 = 0;

			RefreshPumpingSchedule(true);
		}


		private void btnDesign_Click(object sender, RoutedEventArgs e)
		{
			if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex2 == 1) return;
			ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex2 = 1;

			RefreshPumpingSchedule(true);
		}


		private void btnCurrentAndDesign_Click(object sender, RoutedEventArgs e)
		{
			if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex2 == 2) return;
			ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex2 = 2;

			RefreshPumpingSchedule(true);
		}

		#endregion

		#region Buttons

		public void RefreshButtons()
		{
			// Nothing is updated before the first table exists.
			if (ldData.pumpingScheduleSettings.ChannelListSettings == null) return;
			if (dataTable == null) return;

			//If there is Simlation, there is another "Page" include in the design activity,
			//so we have to show Design by default
			if (databases[currentDbIndex].jobList[currentJobIndex].isJobSimulation)
			{
				// A simulated job always shows both current and design channels and hides the
				// filter buttons.
				ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex2 = 2;
				spFilterButtons.Visibility = Visibility.Hidden;
			}
			else
			{
				spFilterButtons.Visibility = Visibility.Visible;
			}

			for (int i = 0; i < spPagesButtons.Children.Count; i++)
			{
				if (spPagesButtons.Children[i] is Button)
				{
					Button b = spPagesButtons.Children[i] as Button;
					// Page buttons are matched by a Tag of 1..6, one more than the page index, so
					// every Button in these panels needs a Tag.
					if (b.Tag.ToString() == (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 + 1).ToString())
						b.FontWeight = FontWeights.ExtraBold;
					else b.FontWeight = FontWeights.Normal;
				}
			}
			// Pages 0 to 4 use the filters; the custom page disables the filter buttons.
			if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 <= 4)
			{
				for (int i = 0; i < spFilterButtons.Children.Count; i++)
				{
					if (spFilterButtons.Children[i] is Button)
					{
						Button b = spFilterButtons.Children[i] as Button;
						b.IsEnabled = true;
						if (b.Tag.ToString() == (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex2 + 1).ToString())
							b.FontWeight = FontWeights.ExtraBold;
						else b.FontWeight = FontWeights.Normal;
					}
				}
			}
			else //custom channel page
			{
				for (int i = 0; i < spFilterButtons.Children.Count; i++)
				{
					if (spFilterButtons.Children[i] is Button)
					{
						Button b = spFilterButtons.Children[i] as Button;
						b.FontWeight = FontWeights.Normal;
						b.IsEnabled = false;
					}
				}
			}
		}

		#endregion


		#region Filter data functions

		/// <summary>
		/// Three tests in order: the channel must belong to the job type (simulation or normal), to
		/// the current page, and, on pages 0 to 4, to the current/design filter. An unknown page
		/// index hides every channel.
		/// </summary>
		private bool ChannelSelected(dmslib.PumpingScheduleType.ChannelIntType channel)
		{
			//Prvo se provjerava da li cijev pripada trenutnoj aktivnosti
			if (databases[currentDbIndex].jobList[currentJobIndex].isJobSimulation)
			{
				if (!channel.IsInGroupJobSimulation) return false;
			}
			else
			{
				if (!channel.IsInGroupAll) return false;
			}


			//Zatim se provjerava da li cijev pripada stranici
			if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 == 0) //MainPage - expected to be different than Page2, so not included in Page2
			{
				//If-else is double-checking procedure
				if (databases[currentDbIndex].jobList[currentJobIndex].isJobSimulation)
				{
					if (!channel.IsInGroupJobSimulation) return false;
				}
				else
				{
					if (!channel.IsInGroupAll) return false;
				}
			}
			else if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 == 1)
			{
				if (!channel.IsInGroupFluid) return false;
			}
			else if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 == 2)
			{
				if (!channel.IsInGroupProppant) return false;
			}
			else if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 == 3)
			{
				if (!channel.IsInGroupAdditives) return false;
			}
			else if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 == 4)
			{
				if (!channel.IsInGroupBase) return false;
			}
			else if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 == 5)
			{
				if (!channel.IsCustom) return false;
			}
			else return false;


			//Samo za stranice 1-5 je dozvoljeno gledati na filtere
			if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex1 <= 4)
			{
				// Filter 0 needs IsCurrent, 1 needs IsDesign; filter 2 or any other value lets
				// both through.
				if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex2 == 0)
				{
					if (!channel.IsCurrent) return false;
				}
				else if (ldData.pumpingScheduleSettings.pumpingScheduleViewFilterIndex2 == 1)
				{
					if (!channel.IsDesign) return false;
				}
			}

			return true;
		}

		#endregion


		#region Sva komunikacija sa SQL-om
		private void cmChangeJob_Click(object sender, RoutedEventArgs e)
		{
			// Stopped while the dialog is open; the return after Close skips the restart.
			timer1.Stop();

			if (ChangeJob())
			{
				if (currentDbIndex != -1 && currentJobIndex != -1) Title = ldData.WindowTitle + " - " + databases[currentDbIndex].jobList[currentJobIndex].name;
				// Clearing rows first means the forced refresh below starts from an empty table.
				if (dataTable != null) dataTable.Clear();
				RefreshPumpingSchedule(true); //Load everything from the beginning
			}
			else
			{
				Close();
				return;
			}

			timer1.Start();
        }

		/// <summary>
		/// Shows the database dialog, which returns a new database list and the chosen indices. A
		/// cancel returns -1; the previous indices are then restored, so the result is false only
		/// when no job was shown before, as at start-up.
		/// </summary>
		private bool ChangeJob()
		{
			int oldCurrentDbIndex = currentDbIndex;
			int oldCurrentJobIndex = currentJobIndex;

			List<dmslib.ServerIpAndPortType> xserverIpList = new List<dmslib.ServerIpAndPortType>();
			dmslib.ReadDatabases readDatabases = new dmslib.ReadDatabases(databases, xserverIpList, mainData, dictionary);
			int tempCurrentDbIndex = currentDbIndex;
			int tempCurrentJobIndex = currentJobIndex;
			databases = readDatabases.ShowWindow(this, out currentDbIndex, out currentJobIndex);
			if (currentDbIndex == -1 || currentJobIndex == -1)
			{
				currentDbIndex = tempCurrentDbIndex;
				currentJobIndex = tempCurrentJobIndex;
			}

			if (currentDbIndex == -1 || currentJobIndex == -1)
			{
				return false;
			}

			return true;
		}
		#endregion

		#region Print out and export functions


		private void btnPrintOut_Click(object sender, RoutedEventArgs e)
		{
			PrintOut();
		}


		private void PrintOut()
		{
			// No output for an empty grid.
			if (dgTable == null) return;
			if (dgTable.Items.Count == 0) return;
			// Clearing the selection keeps the selection highlight out of the image.
			dgTable.SelectedIndex = -1;

			Image img = new Image();
			img.Stretch = Stretch.Uniform;
			img.Source = PrepareScreenShot();


			print.PrintDialog1 pd1 = new print.PrintDialog1(img, dictionary);
			pd1.Owner = this;
			pd1.ShowDialog();
		}


		/// <summary>
		/// Prepare Image with DataGrid info and dpTable return RenderTargetBitmap for export
		/// </summary>
		/// <returns></returns>
		private RenderTargetBitmap PrepareScreenShot()
		{
			// Prepare variables for rendering image
			double dpiX = 96d;
			// At 96 dpi one device-independent unit is one pixel; the bitmap size is dpTable's
			// actual size truncated to whole pixels.
			double dpiY = 96d;

			// Get RenderTargetBitmap from dpTable
			RenderTargetBitmap renderBitmap = new RenderTargetBitmap((int)dpTable.ActualWidth, (int)dpTable.ActualHeight, dpiX, dpiY, PixelFormats.Pbgra32);
			renderBitmap.Render(dpTable);

			return renderBitmap;
		}

		private void btnExport_Click(object sender, RoutedEventArgs e)
		{
			if (dgTable == null) return;
			// An empty path makes ExportData ask for a file with the save dialog.
			ExportData("", true);
		}

		/// <summary>
		/// Writes either delimited text from pumpingSchedule or a picture of dpTable. Any exception
		/// is shown in a message box, so a failed write leaves the window open.
		/// </summary>
		private void ExportData(string filepath, bool exportAsCSV)
		{
			if (dataTable == null) return;
			if (dataTable.Columns.Count == 0) return;
			if (ldData == null) return;
			try
			{
				if (exportAsCSV)
				{
					dmslib.ExportData iex = null;
					dmslib.DataExportOptionsType deot = null;

					// A given path uses the application's export options; otherwise the dialog
					// returns both the path and the options, and cancelling ends the export.
					if (!string.IsNullOrEmpty(filepath))
					{
						deot = new dmslib.DataExportOptionsType(mainData, dmslib.DataExportOptionsType.SettingsType.dotForApplication);
						iex = new dmslib.ExportData(mainData, deot);
					}
					else
					{
						dmslib.DMSSafeFileDialog dsfd = new dmslib.DMSSafeFileDialog (dictionary, mainData);
						if (dsfd.ShowWindow("PumpingSchedule", out filepath, out deot))
						{
							iex = new dmslib.ExportData(mainData, deot);
						}
						else return;
					}

					List<string> channelsToExport = new List<string>();
					// Header names come from the visible grid columns with line breaks turned into
					// spaces, so they include the unit in brackets.
					for (int i = 0; i < dgTable.Columns.Count; i++)
					{
						if (dgTable.Columns[i].Visibility == Visibility.Visible) channelsToExport.Add(((string)dgTable.Columns[i].Header).Replace(Environment.NewLine, " "));
					}

					StringBuilder sb = new StringBuilder();
					sb.Append(iex.GetChannelNamesString(channelsToExport) + Environment.NewLine);
					foreach (dmslib.PumpingScheduleType.PumpingStageType psd in pumpingSchedule)
					{
						List<dmslib.PumpingScheduleType.ChannelIntType> csp = dmslib.PumpingScheduleType.GetChannelList(psd);
						for (int i = 0; i < csp.Count; i++)
						{
							// Selection here goes by index into the stored channel list, not by
							// name.
							if (ChannelSelected(ldData.pumpingScheduleSettings.ChannelListSettings[i]))
							{

								if (csp[i].dataType == dmslib.PumpingScheduleType.ChannelIntType.DataTypes.floatType)
								{
									double t = 0;
									if (dmslib.ConvertDouble.TryConvertToDouble(csp[i].value, out t))
									{
										double result = t;
										//Convert value to unit defined by channel.selectedUnit if SI units are to be converted to Field units
										dmslib.UnitConverter.unitType ut1, ut2;
										if (csp[i].unit != "-" && !string.IsNullOrWhiteSpace(ldData.pumpingScheduleSettings.ChannelListSettings[i].selectedUnit) && ldData.pumpingScheduleSettings.ChannelListSettings[i].selectedUnit != "-")
										{
											if (unitConverter.TryGetUnitParameters(csp[i].unit, out ut1) && unitConverter.TryGetUnitParameters(ldData.pumpingScheduleSettings.ChannelListSettings[i].selectedUnit, out ut2)) result = dmslib.UnitConverter.CalculateValue(t, ut1.factor, ut1.offset, ut2.factor, ut2.offset);
										}

										// Uses deot.Digits, the export setting, rather than the
										// grid's DigitsPrograms.
										string fix = dmslib.ConvertDouble.ToString(result, deot.Digits, iex.DecimalSeparator());
										sb.Append(fix + iex.DataSeparator());
									}
									else sb.Append("0" + iex.DataSeparator());
								}
								else if (csp[i].dataType == dmslib.PumpingScheduleType.ChannelIntType.DataTypes.boolType)
								{
									DateTime d1;
									if (dmslib.DateTimeFunction.ParseFromSQLFormat(csp[i].value, out d1))
									{
										if (d1.Year > 1900)
										{
											sb.Append(iex.ConvertDateTimeFormat(d1) + iex.DataSeparator());
										}
										else sb.Append("-" + iex.DataSeparator());
									}
									else sb.Append("-" + iex.DataSeparator());
								}
								else sb.Append(csp[i].value + iex.DataSeparator());
							}
						}
						sb.Append(Environment.NewLine);
					}

					if (!string.IsNullOrEmpty (filepath))
					{
						// Encoding.Unicode writes UTF-16 with a byte-order mark.
						File.WriteAllText (filepath, sb.ToString (), Encoding.Unicode);
					}
				}
				else //as PNG image
				{
					// The same render that PrintOut uses is written to the given path.
					print.ExportDialog.ExportBitmapToFile(PrepareScreenShot(), filepath);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}
		#endregion


		#region Settings

		/// <summary>
		/// An empty tag opens the dialog on its default tab.
		/// </summary>
		private void cmSettingsAll_Click(object sender, RoutedEventArgs e)
		{
			Settings("");
		}

		/// <summary>
		/// The dialog gets ldData, the converter and whether the current job is a simulation;
		/// callers read ldData again after it closes.
		/// </summary>
		private void Settings(string startTabItemTag = "")
		{
			Settings settings = new Settings(ldData, dictionary, unitConverter, startTabItemTag, databases[currentDbIndex].jobList[currentJobIndex].isJobSimulation);
			settings.Owner = this;
			settings.ShowDialog();
		}


		/// <summary>
		/// Builds the same delimited text as the file export, but with its own converter for the
		/// current server and using the stage's channel entry where the stored list is shorter.
		/// </summary>
		private void cmCopyToClipboard_Click(object sender, RoutedEventArgs e)
		{
			if (dgTable.Items.Count == 0) return;

			dmslib.DataExportOptionsType deot = new dmslib.DataExportOptionsType(mainData, dmslib.DataExportOptionsType.SettingsType.dotForApplication);
			dmslib.ExportData iex = new dmslib.ExportData(mainData, deot);

			string cs = dmslib.DB.GetConnectionString(databases[currentDbIndex].ip, mainData);
			dmslib.UnitConverter uc = new dmslib.UnitConverter(cs, mainData.SQLDatabaseName, "UnitConverter");

			List<string> channelsToExport = new List<string>();
			for (int i = 0; i < dgTable.Columns.Count; i++)
			{
				if (dgTable.Columns[i].Visibility == Visibility.Visible) channelsToExport.Add(((string)dgTable.Columns[i].Header).Replace(Environment.NewLine, " "));
			}

			StringBuilder sb = new StringBuilder();
			sb.Append(iex.GetChannelNamesString(channelsToExport) + Environment.NewLine);
			foreach (dmslib.PumpingScheduleType.PumpingStageType psd in pumpingSchedule)
			{
				List<dmslib.PumpingScheduleType.ChannelIntType> csp = dmslib.PumpingScheduleType.GetChannelList(psd);
				for (int i = 0; i < csp.Count; i++)
				{
					bool selected = false;
					if (i < ldData.pumpingScheduleSettings.ChannelListSettings.Count)
					{
						selected = ChannelSelected(ldData.pumpingScheduleSettings.ChannelListSettings[i]);
					}
					else
					{
						selected = ChannelSelected(csp[i]);
					}

					if (selected)
					{

						if (csp[i].dataType == dmslib.PumpingScheduleType.ChannelIntType.DataTypes.floatType)
						{
							double t = 0;
							if (dmslib.ConvertDouble.TryConvertToDouble(csp[i].value, out t))
							{
								//Convert value to unit defined by channel.selectedUnit if SI units are to be converted to Field units
								dmslib.UnitConverter.unitType ut1, ut2;
								double result = t;
								// Past the end of the stored list the value is written
								// unconverted.
								if (i < ldData.pumpingScheduleSettings.ChannelListSettings.Count)
								{
									if (csp[i].unit != "-" && !string.IsNullOrWhiteSpace(ldData.pumpingScheduleSettings.ChannelListSettings[i].selectedUnit) && ldData.pumpingScheduleSettings.ChannelListSettings[i].selectedUnit != "-")
									{
										if (uc.TryGetUnitParameters(csp[i].unit, out ut1) && uc.TryGetUnitParameters(ldData.pumpingScheduleSettings.ChannelListSettings[i].selectedUnit, out ut2)) result = dmslib.UnitConverter.CalculateValue(t, ut1.factor, ut1.offset, ut2.factor, ut2.offset);
									}
									else
									{
										// When the stored selected unit is empty or "-", the stage
										// channel's own selectedUnit is tried instead.
										if (uc.TryGetUnitParameters(csp[i].unit, out ut1) && uc.TryGetUnitParameters(csp[i].selectedUnit, out ut2)) result = dmslib.UnitConverter.CalculateValue(t, ut1.factor, ut1.offset, ut2.factor, ut2.offset);
									}
								}

								string fix = dmslib.ConvertDouble.ToString(result, deot.Digits, iex.DecimalSeparator());
								sb.Append(fix + iex.DataSeparator());
							}
							else sb.Append("0" + iex.DataSeparator());
						}
						else if (csp[i].dataType == dmslib.PumpingScheduleType.ChannelIntType.DataTypes.boolType)
						{
							DateTime d1;
							if (dmslib.DateTimeFunction.ParseFromSQLFormat(csp[i].value, out d1))
							{
								if (d1.Year > 1900)
								{
									sb.Append(iex.ConvertDateTimeFormat(d1) + iex.DataSeparator());
								}
								else sb.Append("-" + iex.DataSeparator());
							}
							else sb.Append("-" + iex.DataSeparator());
						}
						else sb.Append(csp[i].value + iex.DataSeparator());
					}
				}
				sb.Append(Environment.NewLine);
				// Set after each stage, so once the loop ends the clipboard holds the header and
				// every row.
				Clipboard.SetText(sb.ToString());
			}
		}
		#endregion
	}
}
