/*
 * Runs four maintenance tasks against the database server through a dmslib.DB object that is
 * created when the window loads. Reading tables and data recovery both fetch the table names and
 * sort them. Recovery then picks each unit-list table, derives a job id from its name, and reads
 * every unit's table info and channel list. From these it writes a rebuilt job-list row holding
 * the earliest start, the latest stop and a size figure. Every outcome goes through AddMessage,
 * which appends a timestamped, colour-coded label to the log list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using dct;
using System.Windows.Media;

namespace DBR
{
	public partial class MainWindow : Window
	{
		public LngDictionary dictionary = new dct.LngDictionary(Application.Current.Resources);
		/// <summary>
		/// The server part joins the local machine name with the instance name, so the tool
		/// connects to a server on the same computer; the same string feeds both db and the unit
		/// converter.
		/// </summary>
		private string connectionString
			= string.Format(@"Server={0}\{1};Initial Catalog={2};User={3};Password={4};Integrated Security={5};",
			Environment.MachineName, "DMSSERVER", "catabase", "sa", "YOUR_PASSWORD", "False");
		private string databaseName = "catabase";
		dmslib.DB db = null;
		string unitConverterFile = @"C:\DMS\units\UnitConverter.txt";

		public MainWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// db is created here rather than in the constructor, and every button handler
			// dereferences it, so the handlers rely on Loaded having run first.
			dmslib.MainData mainDataForDB = new dmslib.MainData();
			db = new dmslib.DB(connectionString, mainDataForDB);

			dictionary.SetLanguage("en-GB");
		}

		private void btnCreateUnitConverter_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The converter reads unitConverterFile; a false result and a thrown exception are
				// both reported in red.
				dmslib.UnitConverter unitConverter = new dmslib.UnitConverter(unitConverterFile);
				if (unitConverter.CreateTableInSQL(connectionString, databaseName, "UnitConverter"))
					AddMessage("Create unit converter OK");
				else
					AddMessage("Create unit converter false", 2);
			}
			catch (Exception ex)
			{
				AddMessage("Create unit Converter: " + ex.Message, 2);
			}
		}

		private void btnCreateJobList_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (db.CreateTableJobList())
					AddMessage("Create JobList OK");
				else
				{
					AddMessage("Create JobList false", 2);
					return;
				}
			}
			catch(Exception exp)
			{
				AddMessage("Create job list" + Environment.NewLine + exp.Message, 2);
			}
		}
		private void btnReadTables_Click(object sender, RoutedEventArgs e)
		{
			List<string> tablesNames = new List<string>();
			if (db.GetTablesNames(ref tablesNames))
				AddMessage("Read tables OK. Number of tables: " + tablesNames.Count.ToString(), 1);
			else
			{
				AddMessage("Read tables fault");
				return;
			}
			tablesNames.Sort((x, y) => x.CompareTo(y));
			foreach (string s in tablesNames)
			{
				AddMessage("Table name: _" + s);
			}
		}

		private void btnDataRecovery_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				List<string> tablesNames = new List<string>();
				if (db.GetTablesNames(ref tablesNames))
					AddMessage("Read tables OK. Number of tables: " + tablesNames.Count.ToString(), 1);
				else
				{
					AddMessage("Read tables fault");
					return;
				}
				tablesNames.Sort((x, y) => x.CompareTo(y));
				foreach (string table in tablesNames)
				{
					//Read unit list tables
					if (table.Contains("_UnitList"))
					{
						// The job id is the first 15 characters of the unit-list table name, and
						// it is reused to read that job's units, channels and table info.
						string idJob = table.Remove(15);

						// Starts at -1 and is passed by reference for ReadTopId to fill; the final
						// value is stored as the job's connection count.
						int connectionsNumber = -1;
						db.ReadTopId(table, ref connectionsNumber);

						List<dmslib.UnitType> unitList = db.ReadUnitList(idJob, dictionary);
						// A default DateTime means "not yet set", so the first unit with data sets
						// each bound and later units can only widen the range.
						DateTime startJob = new DateTime();
						DateTime stopJob = new DateTime();
						bool oneUnitExist = false;
						double totalBytes = 0;
						foreach (dmslib.UnitType unit in unitList)
						{
							try
							{
								dmslib.DataTableInfoType tableInfo = db.ReadTableInfo(unit, idJob, dictionary);
								// An endID of -1 marks a unit without data, and such a unit adds
								// nothing to the times or the size.
								if (tableInfo.endID != -1)
								{
									if (startJob == new DateTime() || tableInfo.startDateTime < startJob)
										startJob = tableInfo.startDateTime;
									if (stopJob == new DateTime() || tableInfo.endDateTime > stopJob)
										stopJob = tableInfo.endDateTime;
									oneUnitExist = true;
									List<dmslib.ChannelType> channelList = db.ReadChannelList(idJob, unit.connection, dictionary);
									// For example, 3 channels and endID 2000 give 3 * 2000 * 4 /
									// 1000 = 24 added to the total.
									totalBytes += (channelList.Count * tableInfo.endID * 4) / 1000.0;
								}
							}
							catch (Exception exp)
							{
								// Caught per unit, so one unreadable unit does not stop the
								// remaining units from being counted.
								AddMessage("Read table info " + unit.name + ". " + exp.Message, 2);
							}
						}

						dmslib.JobType jobList = new dmslib.JobType();
						string jobName = "";
						// If no unit had data, the job name falls back to the id.
						if (startJob == new DateTime())
							jobName = idJob;
						else
							jobName = "Job " + startJob.ToString();
						// A row is written only when at least one unit had data. The insert runs
						// first so that the two updates find the row, and each failure is logged
						// while the later steps still run.
						if (oneUnitExist)
						{
							if (!db.InsertIntoJobListTable(idJob, jobName
								, "PrimaryServer", connectionsNumber, 0))
								AddMessage(idJob + " Insert into job list false");
							if (!db.UpdateJobListTable(idJob, startJob))
								AddMessage(idJob + " Update job list (start) false");
							if (!db.UpdateJobListTable(idJob, stopJob, totalBytes))
								AddMessage(idJob + " Update job list (stop) false");
							AddMessage("Job has been added. ID: _" + idJob + ". Units connected: "
								+ connectionsNumber.ToString() + ". Start Job: " + startJob.ToString() + ". Stop Job: "
								+ stopJob.ToString() + ". Data size: " + totalBytes.ToString());
						}
					}
				}
			}
			catch(Exception exp)
			{
				AddMessage("DataRecovery: " + exp.Message, 2);
			}
		}


		/// <summary>
		/// Type 0 keeps the default colour, 1 is orange and 2 is red; the method returns without
		/// logging while the list does not exist.
		/// </summary>
		private void AddMessage(string message, int type = 0) 
		{
			if (lvMessages == null)
				return;
			Label label = new Label();
			label.Padding = new Thickness(0);
			label.FontSize = 10;
			if (type == 1)
				label.Foreground = Brushes.Orange;
			else if (type == 2)
				label.Foreground = Brushes.Red;
			label.Content = DateTime.Now.ToString() + ">" + message;
			lvMessages.Items.Add(label);
			// Keeps the newest message visible.
			lvMessages.ScrollIntoView(label);
		}
	}
}
