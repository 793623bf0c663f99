/*
 * Handles the main window's menu commands, pumping-schedule stage buttons, job-simulation
 * generation and the buttons that launch companion programs. The menu handlers open modal dialogs,
 * copy the chosen settings back into ldData, mark every wellbore segment as updated and refresh
 * wellboreView. GenerateData turns the loaded pumping schedule into one synthetic surface row per
 * second, keeps every JobSimulationSampling-th row, and feeds each kept row through wellboreData.
 * Each result becomes an SQL insert in dataToWriteToSQL, which is written in batches of up to 500.
 * AddEvents then writes stage and job-end events. Most handlers read the shared
 * selectedDbIndex/selectedJobIndex pair into dbList, so that pair must point at a valid job first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using dct;
using dmslib;
using System.Windows.Controls;
using System.Diagnostics;
using System.Threading;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;
using Button = System.Windows.Controls.Button;
using Constants = dmslib.Constants;
using System.Windows.Threading;
using RadioButton = System.Windows.Controls.RadioButton;
using System.Windows.Controls.Primitives;

namespace WellboreView3D
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Chooses which default settings file is used and, outside BHP, whether AddEvents writes a
        /// job-end event.
        /// </summary>
        public enum Modes { BHP, BHC, JobSimulation }

        /// <summary>
        /// Builds job constants by matching each property name against the SpecialBookmarks keys.
        /// Unknown names are ignored. A value that fails to parse leaves the field at its
        /// JobConstantData default. When a name appears twice, the later value wins.
        /// </summary>
        static public JobConstantData ParseConstantFromProperties(List<JobProperties.PropertyType> properties, MainData mainData, LngDictionary dictionary)
        {
            JobConstantData retVal = new JobConstantData();

            double valueD;
            foreach (var jp in properties)
            {
                // Numbers go through ConvertDouble.TryConvertToDouble rather than double.TryParse,
                // and each branch assigns only on success.
                if (jp.PropertyName == SpecialBookmarks.SURFACE_VOLUME)
                {
                    if (ConvertDouble.TryConvertToDouble(jp.PropertyValue, out valueD))
                        retVal.SurfaceLineVolume = valueD;
                }
                else if (jp.PropertyName == SpecialBookmarks.WELLBORE_INITIAL_FLUID)
                {
                    // The fluid list file at fluidListFilepath is read again each time this
                    // property appears. The fluid is matched by exact name.
                    FluidTableType fluidList = new FluidTableType();
                    fluidList.ReadFluidList(fluidListFilepath);
                    var wif = fluidList.Fluids.FindIndex(x => x.Name == jp.PropertyValue);
                    // When no fluid has that name, WellboreInitialFluid stays unset. GenerateData
                    // then skips seeding the wellbore with an initial fluid.
                    if(wif != -1)
                        retVal.WellboreInitialFluid = fluidList.Fluids[wif];
                }
                else if (jp.PropertyName == SpecialBookmarks.CLOSURE_PRESSURE)
                {
                    if (ConvertDouble.TryConvertToDouble(jp.PropertyValue, out valueD))
                        retVal.ClossurePressure = valueD;
                }
                else if (jp.PropertyName == SpecialBookmarks.CONTROL_POINT_MD)
                {
                    // Unlike the other branches, a parse failure here sets the depth to 0. A value
                    // that parses but is zero or negative leaves the previous or default depth in
                    // place. For example, "abc" gives 0, while "-5" changes nothing.
                    if (ConvertDouble.TryConvertToDouble(jp.PropertyValue, out valueD))
                    {
                        if(valueD > 0)
                        {
                            retVal.ControlPointDepth = valueD;
                        }
                    }
                    else
                        retVal.ControlPointDepth = 0;
                }
                else if (jp.PropertyName == SpecialBookmarks.INJECTION_ZONE_BHC)
                {
                    // Injection zone and proppant correction are parsed as plain integers, so a
                    // value such as "2.0" is rejected and the field keeps its default.
                    if (int.TryParse(jp.PropertyValue, out int valueI))
                    {
                        retVal.BHCInjectionZone = valueI;
                    }
                }
                else if (jp.PropertyName == SpecialBookmarks.PROPPANT_SG_BHC)
                {
                    if (ConvertDouble.TryConvertToDouble(jp.PropertyValue, out valueD))
                    {
                        retVal.ProppantSG = valueD;
                    }
                }
                else if (jp.PropertyName == SpecialBookmarks.PACKER_MD)
                {
                    if (ConvertDouble.TryConvertToDouble(jp.PropertyValue, out valueD))
                    {
                        retVal.PackerMD = valueD;
                    }
                }
                else if (jp.PropertyName == SpecialBookmarks.ANNULUS_PRESSURE_SIM)
                {
                    if (ConvertDouble.TryConvertToDouble(jp.PropertyValue, out valueD))
                    {
                        retVal.AnnulusPressure = valueD;
                    }
                }
                else if (jp.PropertyName == SpecialBookmarks.PROPPANT_CORRECTION)
                {
                    if (int.TryParse(jp.PropertyValue, out int valueI))
                    {
                        retVal.ProppantCorrection = valueI;
                    }
                }
                else if (jp.PropertyName == SpecialBookmarks.PROPP_CONC_DENS_TRESHOLD)
                {
                    if (ConvertDouble.TryConvertToDouble(jp.PropertyValue, out valueD))
                    {
                        retVal.PropFromDensityCalcThreshold = valueD;
                    }
                }
                else if (jp.PropertyName == SpecialBookmarks.PROPP_CONC_DENS_FACTOR)
                {
                    if (ConvertDouble.TryConvertToDouble(jp.PropertyValue, out valueD))
                    {
                        retVal.PropFromDensityCalcFactor = valueD;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Runs the colors dialog, then flags all segments as updated so the next refresh recolours
        /// every segment, not only the changed ones.
        /// </summary>
        private void cmColorsAndRange_Click(object sender, RoutedEventArgs e)
        {
            ColorsAndRangeSettings();
            //refresh the data so that the new colors will be applied 
            foreach (var ws in wellboreData.AllSegments)
                ws.isUpdated = true;
            wellboreView.RefreshView();
        }

        /// <summary>
        /// ldData's bar colour settings are replaced, and the colour bars redrawn, only when
        /// ShowWindow reports that the user accepted. Cancelling leaves them untouched.
        /// </summary>
        private void ColorsAndRangeSettings()
        {
            ColorsAndRange caw = new ColorsAndRange(ldData.bottomHoleSettings.barsColorSettings, channelLists.concentrations);
            caw.Owner = this;
            if (caw.ShowWindow(out List<BottomHoleSettings.BarColorsSettings> barsColorSettings))
            {
                ldData.bottomHoleSettings.barsColorSettings = barsColorSettings;
                SetColorsAndRangesInColorBars();
            }
        }

        /// <summary>
        /// Renders the whole window into a 96-dpi Pbgra32 bitmap sized to gdMainWindow's actual
        /// size. It wraps the bitmap in a uniformly stretched Image and hands it to the print
        /// dialog.
        /// </summary>
        private void cmPrint_Click(object sender, RoutedEventArgs e)
        {
            double dpiX = 96;
            double dpiY = 96;

            var rtb = new RenderTargetBitmap((int)gdMainWindow.ActualWidth, (int)gdMainWindow.ActualHeight, dpiX, dpiY, PixelFormats.Pbgra32);
            rtb.Render(this);

            var image = new System.Windows.Controls.Image();
            image.Stretch = System.Windows.Media.Stretch.Uniform;
            image.Source = rtb;

            print.PrintDialog1 pd = new print.PrintDialog1(image, dictionary);
            pd.Owner = this;
            pd.ShowDialog();
        }

        /// <summary>
        /// Uses the same 96-dpi window snapshot as printing, but passes the raw bitmap to the
        /// export dialog with "exp" as its third argument.
        /// </summary>
        private void cmExport_Click(object sender, RoutedEventArgs e)
        {
            double dpiX = 96;
            double dpiY = 96;

            var rtb = new RenderTargetBitmap((int)gdMainWindow.ActualWidth, (int)gdMainWindow.ActualHeight, dpiX, dpiY, PixelFormats.Pbgra32);
            rtb.Render(this);

            print.ExportDialog ed = new print.ExportDialog(rtb, dictionary, "exp");
            ed.Owner = this;
            ed.ShowDialog();
        }

        private void cmJobData_Click(object sender, RoutedEventArgs e)
        {
            // JobSettings is called only for its dialog; its result is not used here.
            if (JobSettings(false))
            {

            }
        }

        private void cmChannels_Click(object sender, RoutedEventArgs e)
        {
            bool doResumeDataViewerPoll = false;
            // The out flag from ChooseChannels is ignored by this menu path.
            ChooseChannels(out doResumeDataViewerPoll);
        }

        /// <summary>
        /// Modes.BHC and any unmatched mode fall through to the BHC file name. Only BHP and
        /// JobSimulation pick their own file.
        /// </summary>
        private string GetDefaultSettingsFilename()
        {
            string filename = MyGlobals.defaultSettingsFilenameBHC;
            if (mode == Modes.BHP)
                filename = MyGlobals.defaultSettingsFilenameBHP;
            else if (mode == Modes.JobSimulation)
                filename = MyGlobals.defaultSettingsFilenameJS;
            return filename;
        }

        private void SaveSettings()
        {
            // Nothing is saved until both the main directory and the LS temp folder are known.
            // Early calls are therefore silently skipped.
            if (!string.IsNullOrEmpty(mainData.mainDirectoryPath) && !string.IsNullOrEmpty(mainData.LSTempFolder))
            {
                // Window parameters are saved first, then ldData is serialized into the config
                // folder under the mode-specific default name.
                SaveWindowParameters();
                string settingsFilename;

                settingsFilename = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, GetDefaultSettingsFilename());
                Serialization.SerializeObject(settingsFilename, ldData);
            }
        }

        /// <summary>
        /// The settings dialog receives channelLists by reference and edits ldData in place. The
        /// view is refreshed and the settings saved whatever button closed the dialog.
        /// </summary>
        private void cmSettingsAll_Click(object sender, RoutedEventArgs e)
        {
            Settings settings = new Settings(ldData, ref channelLists, unitConverter, dictionary, mode);
            settings.Owner = this;
            settings.ShowDialog();
            wellboreView.RefreshViewNow();

            SaveSettings();
        }

        private void cbConcentrationChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire before wellboreView exists, for example while the window
            // is still initializing. The guard prevents using the view before it is created.
            if (wellboreView == null) return;
            // The static activeConcentration holds the combo's index, so the combo items must stay
            // in the same order as the concentration channels the view colours by.
            WellboreView.Settings.activeConcentration = cbConcentrationChannel.SelectedIndex;
            //refresh the data so that the new color of selected channel (well segment) will be applied
            foreach (var ws in wellboreData.AllSegments)
                ws.isUpdated = true;
            wellboreView.RefreshView();
        }

        private void btnHoldStage_Click(object sender, RoutedEventArgs e)
        {
            // Assumes a job is selected; both indices must be valid here.
            var identifier = dbList[selectedDbIndex].jobList[selectedJobIndex].identifier;

            // HoldOrReleaseStage toggles the hold state. Afterwards the button shows the action
            // that the next click will perform: "ReleaseStage" while holding, "HoldStage"
            // otherwise.
            jobData.PumpingSchedule.HoldOrReleaseStage(identifier);

            if (jobData.PumpingSchedule.HoldStage)
                btnHoldStage.Content = dictionary.Translate("ReleaseStage");
            else
                btnHoldStage.Content = dictionary.Translate("HoldStage");
                        
            RefreshPumpingSchedule();
        }

        private void btnNextStage_Click(object sender, RoutedEventArgs e)
        {
            var identifier = dbList[selectedDbIndex].jobList[selectedJobIndex].identifier;

            // Advances the schedule for the selected job, then redraws the pumping-schedule view.
            jobData.PumpingSchedule.NextStage(identifier);

            RefreshPumpingSchedule();
        }

        /// <summary>
        /// Sets up the job-simulation panel. It fills the sampling combo once and picks between
        /// overwriting the selected simulation or generating a new one.
        /// </summary>
        private void InitJobSim()
        {
            // Sampling choices are row intervals in seconds, because GenerateData keeps a
            // generated second j when (j - 1) is a multiple of the chosen value.
            var JobSimulationSampling = new int[] { 1, 3, 10, 60 };

            // A stored value of 0 means "never chosen", so the third option, 10, becomes the
            // default.
            if (ldData.bottomHoleSettings.JobSimulationSampling == 0)
                ldData.bottomHoleSettings.JobSimulationSampling = JobSimulationSampling[2];
            // The combo is filled only while empty, so calling InitJobSim again does not duplicate
            // items. A stored value not among the four options leaves no item selected.
            if (cbJobSimulationSampling.Items.Count == 0)
            {
                for (int k = 0; k < JobSimulationSampling.Length; k++)
                {
                    cbJobSimulationSampling.Items.Add(JobSimulationSampling[k]);
                    if (JobSimulationSampling[k] == ldData.bottomHoleSettings.JobSimulationSampling)
                        cbJobSimulationSampling.SelectedIndex = k;
                }
            }
            // Overwrite is offered only when the selected job is already a simulation. Otherwise
            // the panel is forced to "generate new" and the job selection is cleared to -1/-1.
            if (dbList.Count > 0 && selectedDbIndex != -1 && selectedJobIndex != -1 && dbList[selectedDbIndex].jobList[selectedJobIndex].isJobSimulation)
            {
                tbJobSimulationName.Text = dbList[selectedDbIndex].jobList[selectedJobIndex].name;
                rbOverwriteSimulation.IsChecked = true;
            }
            else
            {
                // A new simulation is named after the current local date and time.
                tbJobSimulationName.Text = DateTime.Now.ToString();
                spGenerateOrOverwrite.IsEnabled = false;
                rbGenerateNewSimulation.IsChecked = true;
                selectedDbIndex = -1;
                selectedJobIndex = -1;
            }
        }

        /// <summary>
        /// Restores the selected job's name when switching back to overwrite. With no selection the
        /// text box keeps its current text.
        /// </summary>
        private void rbOverwriteSimulation_Checked(object sender, RoutedEventArgs e)
        {
            if (selectedDbIndex != -1 && selectedJobIndex != -1)
            {
                tbJobSimulationName.Text = dbList[selectedDbIndex].jobList[selectedJobIndex].name;
            }
        }

        private void rbGenerateNewSimulation_Checked(object sender, RoutedEventArgs e)
        {
            tbJobSimulationName.Text = DateTime.Now.ToString();
        }

        private void btnJobData_Click(object sender, RoutedEventArgs e)
        {
            JobSettings(false);
        }

        /// <summary>
        /// In demo mode no data is generated.
        /// </summary>
        private void btnGenerateJobData_Click(object sender, RoutedEventArgs e)
        {
            if (!licStatus.valid)
            {
                MessageBox.Show(dictionary.Translate("NotAvailableInDemoMode!"), dictionary.Translate("DemoMode"));
                return;
            }
            var identifier = string.Empty;
            var jobName = tbJobSimulationName.Text;
            // Stores the chosen sampling interval in ldData before generation. The cast assumes an
            // item is selected, which InitJobSim arranges for the default values.
            ldData.bottomHoleSettings.JobSimulationSampling = (int)cbJobSimulationSampling.SelectedItem;

            // Overwrite reuses the selected job. GenerateData replays the schedule into it.
            if (rbOverwriteSimulation.IsChecked == true)
            {

                identifier = dbList[selectedDbIndex].jobList[selectedJobIndex].identifier;
                GenerateData();
            }
            else
            {
                // A new job gets an identifier derived from the current time, is inserted as a
                // simulation-type job, and then has its time updated to now.
                identifier = DB.GetIdentifier(DateTime.Now);
                var connectionString = DB.GetConnectionString(mainData);
                var db = new DB(connectionString, mainData);
                var success = db.InsertIntoJobListTable(identifier, jobName, RoleInSystem.PrimaryServer, 0,  dmslib.Constants.JOBTYPE_SIMULATION);

                if (success)
                {
                    var res = db.UpdateJobListTable(identifier, DateTime.Now);
                    if (res)
                    {
                        // The reloaded job list is stored as the first database entry. An entry is
                        // created from the machine name and SQL server name when none exists yet.
                        if (dbList.Count == 0)
                        {
                            dbList.Add(new DatabaseType { ip = Environment.MachineName, port = mainData.SQLServerName, jobList = db.ReadJobList() });
                        }
                        else
                            dbList[0].jobList = db.ReadJobList();

                        // Selects the first job of the first database. GenerateData and AddEvents
                        // read this selection for the identifier.
                        selectedDbIndex = 0;
                        selectedJobIndex = 0;

                        bool exists = false;
                        // Data is generated only when the UnitList table for this identifier had
                        // to be created and creation succeeded. If the table already exists, or
                        // any step fails, nothing is generated and no message is shown.
                        res = db.CheckIfTableExists(identifier + "UnitList", ref exists);
                        if (res)
                        {
                            if (!exists)
                            {
                                res = db.CreateTableUnitList(identifier);
                                if (res)
                                {
                                    dbList[selectedDbIndex].jobList[selectedJobIndex].unitList = db.ReadUnitList(identifier, dictionary);
                                    GenerateData();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the design stage that contains timeMinutes and interpolates the cumulative slurry
        /// total inside it. Stage JobTimeMinutesDesign values are cumulative end times. The method
        /// returns false, with both outputs 0, for an empty schedule or a time at or past the last
        /// stage end.
        /// </summary>
        private bool GetSlurryTotalAndRate(List<PumpingScheduleType.PumpingStageType> schedule, double timeMinutes, out double slurryTotal, out double flowRate)
        {
            PumpingScheduleType.PumpingStageType foundSchedule = null;
            double prevTime = 0;
            double prevTotal = 0;

            foreach (var stage in schedule)
            {
                // A stage matches when the time lies in the interval from the previous stage's end
                // (inclusive) to its own end (exclusive). The first stage starts at 0.
                if (timeMinutes >= prevTime && timeMinutes < stage.JobTimeMinutesDesign)
                {
                    foundSchedule = stage;
                    break;
                }
                prevTime = stage.JobTimeMinutesDesign;
                prevTotal = stage.JobSlurryTotalDesign;
            }

            if (foundSchedule != null)
            {
                // The stage start is recomputed as its end minus its own duration, and prevTotal
                // is the previous stage's cumulative total. For example, stage 1 ends at 5 min
                // with a total of 10, and stage 2 ends at 15 min with a 10-min step holding 40. At
                // t = 10, diff = 5, so slurryTotal = 10 + 5/10 * 40 = 30.
                prevTime = foundSchedule.JobTimeMinutesDesign - foundSchedule.StepTimeMinutesDesign;
                double diff = timeMinutes - prevTime;
                slurryTotal = prevTotal + diff / foundSchedule.StepTimeMinutesDesign * foundSchedule.StepSlurryTotalDesign;
                // The rate is the stage's design average and stays constant across the stage.
                flowRate = foundSchedule.SlurryFlowRateAverageDesign;
                return true;
            }
            else
            {
                slurryTotal = 0;
                flowRate = 0;
                return false;
            }

        }

        /// <summary>
        /// Runs the whole simulation on a background thread. UI access goes through
        /// Dispatcher.Invoke, and the job name is read from the text box beforehand on the UI
        /// thread.
        /// </summary>
        private void GenerateData()
        {
            string jobName = tbJobSimulationName.Text;
            Thread thread = new Thread(() =>
            {
                MyLog.Write(mainData, "Start");
                // listsChanged is set here and cleared again just before the record loop. Because
                // the loop breaks when it becomes true, any channel-list change made elsewhere
                // during generation stops the loop.
                channelLists.listsChanged = true;

                string lineWithToindex = "";
                // These flags make the model take proppant concentration, stage and annulus
                // pressure from the schedule and constants rather than from measured channels.
                ldData.bottomHoleSettings.CalculateProppantTotal = true; // (proppant concentration izracunavam svakako)
                ldData.bottomHoleSettings.CalculateSlurryDensity = true;
                ldData.bottomHoleSettings.ProppantConcFromPumpingSchedule = true;
                ldData.bottomHoleSettings.ProppantConcFromSlurryDensity = false;
                ldData.bottomHoleSettings.StageFromPumpingSchedule = true;
                ldData.bottomHoleSettings.UseConstantAnnullusPressure = true;
                ldData.bottomHoleSettings.FlowRateFromSlurryTotal = false;

                // The three input channels are volume, pressure and volume flow rate, in that
                // order. The generated rows fill data[0..2] in the same order.
                channelLists.toReadFromDatabase = new List<ChannelViewType>();
                
                channelLists.toReadFromDatabase.Add(new ChannelViewType()
                {
                    channelUnitName = BottomHoleSettings.Units.CALC_VOLUME_UNIT,
                });

                channelLists.toReadFromDatabase.Add(new ChannelViewType()
                {
                    channelUnitName = BottomHoleSettings.Units.CALC_PRESSURE_UNIT,
                });

                channelLists.toReadFromDatabase.Add(new ChannelViewType()
                {
                    channelUnitName = BottomHoleSettings.Units.CALC_VOLUME_FLOW_RATE_UNIT,
                });
                
                PrepareChannelLists();

                float[] lspOut = null;
                float[] lspOutPrev = null;
                // Column names follow toSaveInDatabase as rebuilt by PrepareChannelLists, so this
                // must run after that call.
                string[] names = new string[channelLists.toSaveInDatabase.Count];
                for (int j = 0; j < channelLists.toSaveInDatabase.Count; ++j)
                    names[j] = channelLists.toSaveInDatabase[j].name;

                // The wellbore state is cleared and optionally seeded with the initial fluid
                // before any record is added.
                wellboreData.ClearRecords(0);
                if (jobData.Constants.WellboreInitialFluid != null)
                {
                    wellboreData.InitialFluid(jobData.Constants.WellboreInitialFluid);
                }

                WriteJobDataToSQL();

                bool success;
                // lineWithToindex from PrepareDatabase is later passed to every PrepareSQLQuery
                // call.
                success = PrepareDatabase(out lineWithToindex);
                if (!success)
                {
                    MyLog.Write(mainData, "Prepare database error");
                    MessageBox.Show("Prepare database error", "Error");
                    return;
                }

                Stopwatch sw = new Stopwatch();
                sw.Start();

                // The schedule is loaded synchronously on the UI thread, so it is complete before
                // the emptiness check below.
                Dispatcher.Invoke(new Action(() =>
                {
                    LoadPumpingSchedule();
                }));

                if (jobData.PumpingSchedule.Schedule.Count == 0)
                {
                    MyLog.Write(mainData, "Pumping schedule is empty");
                    MessageBox.Show("Pumping schedule is empty", "Error");
                    return;
                }

                var startDateTime = DB.DateTimeFromIdentifier(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier);
                // The length is the last stage's cumulative end time in whole seconds, truncated.
                // For example, 12.5 min gives 750 s.
                var lengthInSeconds = (int)(jobData.PumpingSchedule.Schedule.Last().JobTimeMinutesDesign * 60);
                // Per second this counts 8 bytes plus 8 per saved channel; the total is divided by
                // 1000 and stored with the job at the end. For example, 10 channels over 600 s
                // give 88 * 600 = 52800, then 52.8.
                var numBytes = (double)(8 + channelLists.toSaveInDatabase.Count * 8) * lengthInSeconds;
                var gbSize = numBytes / 1000d;

                var db = new DB(mainData);
                // Before any rows are written, the job row gets its start time from the
                // identifier, a true flag and the job name.
                db.UpdateJobListTable(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, startDateTime);
                db.UpdateJobListTable(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, true);
                db.UpdateJobListTable(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, jobName);

                List<dataFromSqlType> generatedInputData = new List<dataFromSqlType>();
                double time = 0;
                // Time starts at second 1, not 0. The final second equals the last stage end and
                // is rejected by GetSlurryTotalAndRate, so it is never added.
                for (int j = 1; j <= lengthInSeconds; ++j)
                {
                    var newItem = new dataFromSqlType();
                    time = (double)j / 60;
                    double slurryTotal = 0;
                    double slurryRate = 0;
                    if (!GetSlurryTotalAndRate(jobData.PumpingSchedule.Schedule, time, out slurryTotal, out slurryRate)) continue;

                    newItem.dateTime = startDateTime.AddSeconds(j);
                    newItem.data = new float[3];
                    newItem.data[0] = (float)slurryTotal;
                    // Pressure input is always 0 in a simulation.
                    newItem.data[1] = 0;
                    newItem.data[2] = (float)slurryRate;

                    // Keeps seconds 1, 1+s, 1+2s and so on. With s = 10, the kept seconds are 1,
                    // 11, 21.
                    if ((j - 1) % ldData.bottomHoleSettings.JobSimulationSampling == 0)
                        generatedInputData.Add(newItem);
                }

                // The last kept row's time is used as the job stop time for events and the job
                // list.
                var timeOfLastRow = generatedInputData.Last().dateTime;

                channelLists.listsChanged = false;
                // Both stop flags are reset immediately before the loop, so only changes made
                // while it runs can abort it.
                overwriteData = false;
                dataToWriteToSQL.Clear();

                Dispatcher.Invoke(new Action(() =>
                {
                    pbGeneratingData.Minimum = 0;
                    pbGeneratingData.Maximum = generatedInputData.Count;
                    pbGeneratingData.Value = 1;
                    gdGenerating.Visibility = Visibility.Visible;
                    gdJobSimulation.IsEnabled = false;
                    lblGeneratingDataProgress.Content = "0%";
                }));

                for (int i = 0; i < generatedInputData.Count; i++)
                {
                    if (channelLists.listsChanged || overwriteData)
                    {
                        break;
                    }
                    // The lock keeps reading the three wellbore values and calling AddRecord
                    // together against other code that locks wellboreData. UpdateWellboreData runs
                    // after the lock is released.
                    lock (wellboreData)
                    {
                        double dischargeFlowRate = wellboreData.dischargeFlowRate;
                        double surfacePressure = wellboreData.surfacePressure;
                        double annulusPressure = wellboreData.annulusPressure;
                        if (i == 0)
                        {
                            // The first row has no previous raw row or previous buffered record.
                            var inputRecord0 = GenerateInputRecord(generatedInputData[i], null, unitConverter, null, ref dischargeFlowRate, ref surfacePressure, ref annulusPressure);
                            wellboreData.AddRecord(inputRecord0, dischargeFlowRate, surfacePressure, annulusPressure, false);
                        }
                        else
                        {
                            // prev record koristim za SlurryTotal
                            if (wellboreData.SurfaceVolumeBuffer.InputRecords.Count > 0)
                            {
                                // The last buffered input record is passed along with the previous
                                // generated row.
                                WellboreData.InputRecord prevRecord = wellboreData.SurfaceVolumeBuffer.InputRecords.Last();
                                var inputRecord = GenerateInputRecord(generatedInputData[i], generatedInputData[i - 1], unitConverter, prevRecord, ref dischargeFlowRate, ref surfacePressure, ref annulusPressure);
                                wellboreData.AddRecord(inputRecord, dischargeFlowRate, surfacePressure, annulusPressure, false);
                            }
                            else
                            {
                                var inputRecord = GenerateInputRecord(generatedInputData[i], generatedInputData[i - 1], unitConverter, null, ref dischargeFlowRate, ref surfacePressure, ref annulusPressure);
                                wellboreData.AddRecord(inputRecord, dischargeFlowRate, surfacePressure, annulusPressure, false);
                            }
                        }
                    }
                    wellboreData.UpdateWellboreData();
                    // Each output record becomes one insert query stamped with the generated row
                    // time. Queries are queued here and written only after the loop.
                    lspOut = GenerateOutputRecord(null, null, null);
                    
                    var query = PrepareSQLQuery(db, lineWithToindex, generatedInputData[i].dateTime, lspOut, names);
                    dataToWriteToSQL.Add(query);

                    if (lspOutPrev == null)
                        lspOutPrev = new float[lspOut.Length];

                    for (int j = 0; j < lspOutPrev.Length; j++)
                        lspOutPrev[j] = lspOut[j];

                    // Progress is updated about every 5%. With 1000 rows that is every 50 rows;
                    // with 20 or fewer rows it jumps straight from 0% to the final 100%.
                    if (generatedInputData.Count > 20)
                    {
                        if (i % (generatedInputData.Count / 20) == 0)
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                pbGeneratingData.Minimum = 0;
                                pbGeneratingData.Maximum = generatedInputData.Count;
                                pbGeneratingData.Value = i;
                                lblGeneratingDataProgress.Content = ((int)((double)i / generatedInputData.Count * 100)).ToString() + "%";
                            }));
                        }
                    }
                }

                Dispatcher.Invoke(new Action(() =>
                {
                    pbGeneratingData.Minimum = 0;
                    pbGeneratingData.Maximum = generatedInputData.Count;
                    pbGeneratingData.Value = generatedInputData.Count;
                    gdGenerating.Visibility = Visibility.Hidden;
                    lblGeneratingDataProgress.Content = "100%";
                }));

                // After the data rows, an update query for every schedule stage is queued, so
                // stage data is written after the generated rows.
                for (int k = 0; k < jobData.PumpingSchedule.Schedule.Count; k++)
                {
                    var identifier = dbList[selectedDbIndex].jobList[selectedJobIndex].identifier;
                    dataToWriteToSQL.Add(jobData.PumpingSchedule.PrepareSQLUpdateQuery(identifier, jobData.PumpingSchedule.Schedule[k]));
                }

                sw.Stop();

                // The generation phase is padded to at least one second. If 300 ms elapsed, the
                // thread sleeps 700 ms before saving.
                if (sw.ElapsedMilliseconds < 1000)
                {
                    Thread.Sleep(1000 - (int)sw.ElapsedMilliseconds);
                }
                // Queued queries are executed in chunks of up to 500 from the front, and only the
                // executed count is removed. If a call executes none, the same queries are retried
                // on the next pass.
                while (dataToWriteToSQL.Count > 0)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // Above 500 rows, the bar tracks rows written (count minus queries still
                        // queued, plus 1). Smaller jobs show a fixed one-third bar.
                        if (generatedInputData.Count > 500)
                        {
                            pbSaving.Maximum = generatedInputData.Count + 1;
                            pbSaving.Value = generatedInputData.Count - dataToWriteToSQL.Count + 1;
                            gdSaving.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            pbSaving.Maximum = 3;
                            pbSaving.Value = 1;
                        }

                        gdSaving.Visibility = Visibility.Visible;
                    }));

                    Thread.Sleep(1);

                    var executedQueries = db.ExecuteQueries(dataToWriteToSQL, 0, 500);

                    if (executedQueries > 0)
                        dataToWriteToSQL.RemoveRange(0, executedQueries);
                }

                // Events are written only after every query has been saved.
                AddEvents(timeOfLastRow);

                // Re-enables the panel and switches it to overwrite, since the generated job now
                // exists.
                Dispatcher.Invoke(new Action(() =>
                {
                    gdSaving.Visibility = Visibility.Hidden;
                    gdJobSimulation.IsEnabled = true;
                    spGenerateOrOverwrite.IsEnabled = true;
                    rbOverwriteSimulation.IsChecked = true;
                }));

                // Finally records the stop time and the size value on the job list row.
                db.UpdateJobListTable(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, timeOfLastRow, gbSize);

                MyLog.Write(mainData, "End");
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Creates, updates or deletes stage-start events and the job-end event for the selected
        /// job. The default stopDateTime is DateTime.MinValue, so without an argument the end event
        /// is written only when the schedule is empty.
        /// </summary>
        private void AddEvents(DateTime stopDateTime = new DateTime())
        {
            if(ldData.bottomHoleSettings.DoNotGenerateEvents)
                return;

            var eventLogger = new EventLogger(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, mainData, dbList[selectedDbIndex].ip);
            List<EventLogger.EventType> events;
            // If saved events cannot be read, the method starts from an empty list, so every stage
            // event is inserted as new.
            if (!eventLogger.TryGetSavedEvents(out events))
                events = new List<EventLogger.EventType>();

            for (int i = 0; i < jobData.PumpingSchedule.Schedule.Count; i++)
            {
                // Only stages up to and including CurrentStageIndex are processed. Later stages
                // keep any existing events unchanged.
                if (i > jobData.PumpingSchedule.CurrentStageIndex)
                {
                    break;
                }
                string description = dictionary.Translate("PumpingStage") + " " + jobData.PumpingSchedule.Schedule[i].StepNumber + ".";
                if (!string.IsNullOrWhiteSpace(jobData.PumpingSchedule.Schedule[i].Name))
                    description += " " + jobData.PumpingSchedule.Schedule[i].Name;

                // Stage events are keyed by sender "DMS" and message code 1000 plus the step
                // number. Step 3 therefore uses code 1003.
                var ev01 = events.FindIndex(x => x.TypeOfEvent == EventLogger.EventType.Types.Event && x.SenderName == "DMS" && x.MessageCode == 1000 + jobData.PumpingSchedule.Schedule[i].StepNumber);

                // A default (unset) start time means the stage has not started, so any existing
                // event for it is deleted.
                if (jobData.PumpingSchedule.Schedule[i].StartDateTime != new DateTime())
                {
                    DateTime startTimeSfromSchedule = jobData.PumpingSchedule.Schedule[i].StartDateTime;
                    if (ev01 == -1)
                    {
                        var newEvent = new EventLogger.EventType() { Datetime = startTimeSfromSchedule, Text = description };
                        newEvent.SenderName = "DMS";
                        newEvent.SenderUID = Globals.GetSenderUID(mainData);
                        newEvent.MessageCode = 1000 + jobData.PumpingSchedule.Schedule[i].StepNumber;
                        
                        eventLogger.SaveEvent(newEvent);
                    }
                    else
                    {
                        // An existing event is updated only for the first stage or a stage
                        // starting no earlier than stage 0. Otherwise it is deleted.
                        if (i == 0 || startTimeSfromSchedule >= jobData.PumpingSchedule.Schedule[0].StartDateTime)
                        {
                            events[ev01].Datetime = startTimeSfromSchedule;
                            events[ev01].Text = description;
                            events[ev01].SenderName = "DMS";
                            events[ev01].SenderUID = Globals.GetSenderUID(mainData);
                            // Clears Deleted so an event removed earlier is restored on update.
                            events[ev01].Deleted = false;
                            eventLogger.UpdateEvent(events[ev01]);
                        }
                        else
                        {
                            eventLogger.DeleteEvent(events[ev01]);
                        }
                    }
                }
                else // remove db item
                {
                    if (ev01 != -1)
                    {
                        eventLogger.DeleteEvent(events[ev01]);
                    }
                }
            }

            // BHP mode never writes the job-end event.
            if (mode != Modes.BHP)
            {
                if (jobData.PumpingSchedule.Schedule.Count == 0 || stopDateTime > jobData.PumpingSchedule.Schedule.Last().StartDateTime)
                {
                    DateTime stopTimeSfromSchedule = stopDateTime;
                    string description = dictionary.Translate("JobEnd") + ".";
                    // The job-end event uses message code 2. Only its time and text are refreshed
                    // when it already exists.
                    var processEnd = events.FindIndex(x => x.TypeOfEvent == EventLogger.EventType.Types.Event && x.SenderName == "DMS" && x.MessageCode == 2);
                    if (processEnd == -1)
                    {
                        var newEvent = new EventLogger.EventType() { Datetime = stopTimeSfromSchedule, Text = description, SenderName = "DMS", SenderUID = Globals.GetSenderUID(mainData), MessageCode = 2 };
                        eventLogger.SaveEvent(newEvent);
                    }
                    else
                    {
                        events[processEnd].Datetime = stopTimeSfromSchedule;
                        events[processEnd].Text = description;
                        eventLogger.UpdateEvent(events[processEnd]);
                    }
                }
            }
        }

        /// <summary>
        /// Starts the data viewer from the executable's directory in chart view, passing the config
        /// file path. When a job is selected it also passes the quoted "ip;identifier" pair.
        /// </summary>
        private void btnOpenChart_Click(object sender, RoutedEventArgs e)
        {
            string args = Constants.DMSCONFIG + Path.Combine(mainData.mainDirectoryPath, Globals.configFolder, Globals.dmsConfigFileName);
            args += " "+Constants.DATAVIEWEROPTION+ Constants.CHARTVIEW;
            if (selectedDbIndex != -1 && selectedJobIndex != -1)
            {
                var selectedJob = dbList[selectedDbIndex].ip + ";" + dbList[selectedDbIndex].jobList[selectedJobIndex].identifier;
                if (!string.IsNullOrEmpty(selectedJob))
                    args += " " + Constants.SELECTEDJOB +"\""+ selectedJob + "\"";
            }
            var executable = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var fN = Path.Combine(executable, Globals.dataViewerProgramName);

            var p = new Process();
            p.StartInfo.FileName = fN;
            p.StartInfo.Arguments = args;
            p.EnableRaisingEvents = true;
            p.Start();
        }

        /// <summary>
        /// Starts the pumping-schedule program with the config path, the primary server when one is
        /// set, and the selected job.
        /// </summary>
        private void btnOpenPumpingSchedule_Click(object sender, RoutedEventArgs e)
        {
            string args = Constants.DMSCONFIG + Path.Combine(mainData.mainDirectoryPath, Globals.configFolder, Globals.dmsConfigFileName);
            if(!string.IsNullOrWhiteSpace(primaryServer))
                args += " "+Constants.PRIMARYSERVER+primaryServer;
            if (selectedDbIndex != -1 && selectedJobIndex != -1)
            {
                var selectedJob = dbList[selectedDbIndex].ip + ";" + dbList[selectedDbIndex].jobList[selectedJobIndex].identifier;
                if (!string.IsNullOrEmpty(selectedJob))
                    args += " " + Constants.SELECTEDJOB + "\"" + selectedJob +"\"";
            }
            var executable = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var fN = Path.Combine(executable,Globals.PumpingScheduleProgramName);

            var p = new Process();

            p.StartInfo.FileName = fN;
            p.StartInfo.Arguments = args;
            p.EnableRaisingEvents = true;
            p.Start();
        }

        /// <summary>
        /// Starts the event logger program with the config path and the selected job, if any.
        /// </summary>
        private void btnOpenEventLogger_Click(object sender, RoutedEventArgs e)
        {
            string args = Constants.DMSCONFIG + Path.Combine(mainData.mainDirectoryPath, Globals.configFolder, Globals.dmsConfigFileName);
            if (selectedDbIndex != -1 && selectedJobIndex != -1)
            {
                var selectedJob = dbList[selectedDbIndex].ip + ";" + dbList[selectedDbIndex].jobList[selectedJobIndex].identifier;
                if (!string.IsNullOrEmpty(selectedJob))
                    args += " " + Constants.SELECTEDJOB + "\"" + selectedJob + "\"";
            }
            var executable = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var fN = Path.Combine(executable, Globals.EventLoggerName);

            var p = new Process();
            p.StartInfo.FileName = fN;
            p.StartInfo.Arguments = args;
            p.EnableRaisingEvents = true;
            p.Start();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
