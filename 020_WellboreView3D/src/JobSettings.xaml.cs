/*
 * The job data window (MainWindow.JobSettings): the job, the job constants and the wellbore's initial fluid,
 * the well (tubulars, deviation survey, injection points) and the pumping-schedule design. Well and schedule
 * are edited as text, one row a line, fields separated by ';', values in the calculation units
 * (BottomHoleSettings.Units.CALC_*). From here the fluid editor, the proppant editor and table, the pipe-size
 * table, the additives editor and SaveJobDesign are opened, and a saved job design is loaded (LoadSaveWindow2);
 * choosing a job reads its constants from its job properties (MainWindow.ParseConstantFromProperties).
 * ShowWindow returns false on Cancel. On OK it returns the edited job data and the chosen job (none is needed in JobSimulation mode);
 * jobSettingsChanged is true when only the pumping schedule changed on a running job (the main window then
 * updates the stages) and false when the wellbore model must be built anew.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using dct;
using dmslib;

namespace WellboreView3D
{
    public partial class JobSettings : Window
    {
        private MainData mainData;
        private LDData ldData;
        private JobData jobData;
        /// <summary>
        /// The caller's job data, returned unchanged on Cancel. Its PumpingSchedule object is the
        /// same one jobData holds, so SetDesign on OK changes it too.
        /// </summary>
        private JobData jobDataIn;
        private LngDictionary dictionary;
        private MainWindow.Modes mode;
        private List<DatabaseType> dbList;
        private List<ServerIpAndPortType> serverList;
        private int selectedDbIndex;
        /// <summary>
        /// The current database and job choice; the ...In pair below keeps the values passed in,
        /// for Cancel and for the jobSettingsChanged comparison.
        /// </summary>
        private int selectedJobIndex;
        private int selectedDbIndexIn;
        private int selectedJobIndexIn;
        private bool demoMode;
        private int selectedConfiguration;
        /// <summary>
        /// Set only in btnOK_Click after the fields validated; ShowWindow chooses between edited
        /// and incoming values by it.
        /// </summary>
        private bool done = false;
        /// <summary>
        /// Both lists are loaded from their files by ReadLists and reloaded after any editor that
        /// may have rewritten those files.
        /// </summary>
        private FluidTableType fluidList = new FluidTableType();
        private ProppantTableType proppantList = new ProppantTableType();
        private string proppantListFilepath;
        /// <summary>
        /// Null until ReadFields succeeds or a job design is loaded (never in BHC mode).
        /// ShowSchedule prefers it over the job's stages, and it reaches the schedule only through
        /// SetDesign on OK.
        /// </summary>
        private List<PumpingScheduleType.PumpingStageType> designStages;

        public JobSettings(MainData mainData, LDData ldData, JobData jobData, LngDictionary dictionary, MainWindow.Modes mode,
            ref List<DatabaseType> dbList, List<ServerIpAndPortType> serverList, int selectedDbIndex, int selectedJobIndex,
            bool demoMode, int selectedConfiguration)
        {
            this.mainData = mainData;
            this.ldData = ldData;
            this.jobDataIn = jobData;
            // edited on a copy, so that Cancel leaves the job as it was (the schedule keeps its DB)
            // the schedule's stages are set on OK only (they keep what a running job pumped in them)
            this.jobData = new JobData()
            {
                PumpingSchedule = jobData.PumpingSchedule,
                WellParameters = Serialization.CopyObject(jobData.WellParameters) ?? new WellParameters(),
                Constants = Serialization.CopyObject(jobData.Constants) ?? new JobConstantData(),
                Additives = Serialization.CopyObject(jobData.Additives) ?? new List<PumpingScheduleType.AdditiveType>()
            };
            this.dictionary = dictionary;
            this.mode = mode;
            this.dbList = dbList;
            this.serverList = serverList;
            // The chained assignments store the incoming choice both as current and as the ...In
            // value.
            this.selectedDbIndex = selectedDbIndexIn = selectedDbIndex;
            this.selectedJobIndex = selectedJobIndexIn = selectedJobIndex;
            this.demoMode = demoMode;
            this.selectedConfiguration = selectedConfiguration;
            proppantListFilepath = Path.Combine(mainData.mainDirectoryPath, Globals.WellboreViewDataFolder, Globals.ProppantDataFilename);
            InitializeComponent();

            // in demo mode the job is the last one of the first database (read here at the first start) and stays so
            if (demoMode && dbList.Count == 0)
                dbList.Add(new DatabaseType() { ip = Environment.MachineName, port = mainData.SQLServerName, jobList = new DB(mainData).ReadJobList() });
            // Demo mode overrides the indices passed in with the first database's last job; tbJob
            // is disabled below so the user cannot change it.
            if (demoMode && dbList[0].jobList != null && dbList[0].jobList.Count > 0)
            {
                this.selectedDbIndex = 0;
                this.selectedJobIndex = dbList[0].jobList.Count - 1;
            }
            tbJob.IsEnabled = !demoMode;
            Translate();
            ReadLists();
            // The combos are filled in enum order, so a SelectedIndex equals the enum value;
            // ShowConstants and ReadFields cast between them on that basis.
            foreach (var pm in Enum.GetNames(typeof(WellboreData.PumpingMode)))
                cbPumpingMode.Items.Add(dictionary.Translate(pm));
            foreach (var il in Enum.GetNames(typeof(WellboreData.InjectionLocations)))
                cbInjectionLocation.Items.Add(dictionary.Translate(il));
            // BHC has no pumping schedule and one injection zone; BHP and JS use the schedule's zones and the packer
            bool bhc = mode == MainWindow.Modes.BHC;
            tiSchedule.Visibility = bhc ? Visibility.Collapsed : Visibility.Visible;
            foreach (UIElement e in new UIElement[] { lblPackerMD, tbPackerMD, lblAnnulusPressure, tbAnnulusPressure, lblProppantCorrection, cbProppantCorrection,
                lblPropThreshold, tbPropThreshold, lblPropFactor, tbPropFactor })
                e.Visibility = bhc ? Visibility.Collapsed : Visibility.Visible;
            foreach (UIElement e in new UIElement[] { lblInjectionZone, tbInjectionZone, lblProppantSG, tbProppantSG, btnChooseProppant })
                e.Visibility = bhc ? Visibility.Visible : Visibility.Collapsed;
            // Runs after the combos and lists are filled, because ShowConstants selects items in
            // them.
            ShowJob();
            ShowConstants();
            ShowWell();
            ShowSchedule();
        }

        public bool ShowWindow(bool firstStart, int wellboreStage, out JobData jobData, out int selectedDbIndex, out int selectedJobIndex, out bool jobSettingsChanged)
        {
            // With no owner window, the dialog is centred on screen instead.
            if (Owner == null) WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowDialog();
            // On Cancel or on closing the window, the caller gets back exactly what it passed in.
            jobData = done ? this.jobData : jobDataIn;
            selectedDbIndex = done ? this.selectedDbIndex : selectedDbIndexIn;
            selectedJobIndex = done ? this.selectedJobIndex : selectedJobIndexIn;
            // a running job whose well, constants and job stay: only its stages are updated
            jobSettingsChanged = done && !firstStart && jobDataIn != null && JobChosen
                && this.selectedDbIndex == selectedDbIndexIn && this.selectedJobIndex == selectedJobIndexIn
                && Serialization.CompareObjects(this.jobData.WellParameters, jobDataIn.WellParameters)
                && Serialization.CompareObjects(this.jobData.Constants, jobDataIn.Constants)
                && (mode == MainWindow.Modes.BHC || wellboreStage == 0 || this.jobData.PumpingSchedule.Schedule.Exists(x => x.StepNumber == wellboreStage));
            return done;
        }

        /// <summary>
        /// The XAML texts serve as translation keys, and units are appended afterwards. It is
        /// called once; a second call would translate translated text and append the units again.
        /// </summary>
        private void Translate()
        {
            Title = dictionary.Translate("JobData");
            btnCancel.Content = dictionary.Translate("Cancel");
            foreach (var l in new System.Windows.Controls.ContentControl[] { lblJob, lblSurfaceLineVolume, lblClosurePressure, cbControlPointEnabled, lblPackerMD,
                lblAnnulusPressure, lblInjectionZone, lblProppantSG, lblProppantCorrection, lblPropThreshold, lblPropFactor, lblInitialFluid, lblPumpingMode,
                lblInjectionLocation, btnAddFluid, btnEditFluid, btnProppantTable, btnAddProppant, btnAdditives, btnPipeSizes, btnLoadJobDesign, btnSaveJobDesign })
                l.Content = dictionary.Translate(l.Content.ToString());
            foreach (var t in new System.Windows.Controls.TabItem[] { tiConstants, tiWell, tiSchedule })
                t.Header = dictionary.Translate(t.Header.ToString());
            // Suffixes for lengths and diameters in the calculation units, reused in the column
            // captions below.
            string u = " [" + BottomHoleSettings.Units.CALC_DEPTH_LEGTH_UNIT + "]";
            string d = " [" + BottomHoleSettings.Units.CALC_INNER_DIAMETER_UNIT + "]";
            // The captions list the fields of each text row in order. That order must match
            // ShowWell, ShowSchedule and ReadFields.
            lblTubulars.Content = dictionary.Translate("Tubulars") + ": " + dictionary.Translate("TopMD") + u + "; " + dictionary.Translate("BottomMD") + u + "; "
                + dictionary.Translate("InnerDiameter") + d + "; " + dictionary.Translate("OuterDiameter") + d + "; "
                + dictionary.Translate("CasingInnerDiameter") + d + "; " + dictionary.Translate("CasingOuterDiameter") + d;
            lblDeviation.Content = dictionary.Translate("Deviation") + ": MD" + u + "; TVD" + u + "; " + dictionary.Translate("Azimuth") + " [°]";
            lblInjectionPoints.Content = dictionary.Translate("InjectionPoints") + ": " + dictionary.Translate("Zone") + "; " + dictionary.Translate("TopMD") + u + "; "
                + dictionary.Translate("BottomMD") + u + "; " + dictionary.Translate("NrOfPerforations") + "; " + dictionary.Translate("PerforationDiameter") + d;
            lblSchedule.Content = dictionary.Translate("PumpingSchedule") + ": " + dictionary.Translate("Name") + "; " + dictionary.Translate("Zone") + "; "
                + dictionary.Translate("Fluid") + "; " + dictionary.Translate("Proppant") + "; " + dictionary.Translate("SlurryTotal") + " [" + BottomHoleSettings.Units.CALC_VOLUME_UNIT + "]; "
                + dictionary.Translate("FlowRate") + " [" + BottomHoleSettings.Units.CALC_VOLUME_FLOW_RATE_UNIT + "]; "
                + dictionary.Translate("ProppantConcentrationStart") + " [" + BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT + "]; "
                + dictionary.Translate("ProppantConcentrationEnd") + " [" + BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT + "]; "
                + dictionary.Translate("BHPDesign") + " [" + BottomHoleSettings.Units.CALC_PRESSURE_UNIT + "]";
            // The units are appended after the translation loop, because that loop uses Content as
            // the key.
            lblSurfaceLineVolume.Content += " [" + BottomHoleSettings.Units.CALC_VOLUME_UNIT + "]";
            lblClosurePressure.Content += " [" + BottomHoleSettings.Units.CALC_PRESSURE_UNIT + "]";
            cbControlPointEnabled.Content += u;
            lblPackerMD.Content += u;
            lblAnnulusPressure.Content += " [" + BottomHoleSettings.Units.CALC_PRESSURE_UNIT + "]";
            lblProppantSG.Content += " [kg/l]";
            lblPropThreshold.Content += " [" + BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT + "]";
        }

        private void ReadLists()
        {
            // A missing file leaves an empty list rather than failing.
            fluidList = new FluidTableType();
            if (File.Exists(MainWindow.fluidListFilepath))
                fluidList.ReadFluidList(MainWindow.fluidListFilepath);
            proppantList = new ProppantTableType();
            if (File.Exists(proppantListFilepath))
                proppantList.ReadProppantList(proppantListFilepath);
        }

        private bool JobChosen
        {
            get
            {
                // True only when both indices fall inside their lists; -1 or any out-of-range
                // value means no job is chosen.
                return dbList != null && selectedDbIndex >= 0 && selectedDbIndex < dbList.Count && dbList[selectedDbIndex].jobList != null
                    && selectedJobIndex >= 0 && selectedJobIndex < dbList[selectedDbIndex].jobList.Count;
            }
        }

        private void ShowJob()
        {
            tbJob.Text = JobChosen ? dbList[selectedDbIndex].jobList[selectedJobIndex].name : "";
        }

        private static string ConvertToString(double value)
        {
            // The invariant culture writes '.' as the decimal separator, so no decimal comma can
            // clash with the ';' field separator.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static double ConvertToDouble(string text, string what, List<string> errors)
        {
            // On failure it records "what: text" and returns 0, so parsing goes on and every fault
            // lands in one message. The 0 is never kept, because ReadFields only commits when the
            // error list is empty.
            if (ConvertDouble.TryConvertToDouble(text.Trim(), out double value))
                return value;
            errors.Add(what + ": " + text);
            return 0;
        }

        private static int ConvertToInt(string text, string what, List<string> errors)
        {
            // Same pattern as ConvertToDouble: a fault is listed and 0 returned.
            if (int.TryParse(text.Trim(), out int value))
                return value;
            errors.Add(what + ": " + text);
            return 0;
        }

        private void ShowConstants()
        {
            JobConstantData c = jobData.Constants;
            tbSurfaceLineVolume.Text = ConvertToString(c.SurfaceLineVolume);
            tbClosurePressure.Text = ConvertToString(c.ClossurePressure);
            cbControlPointEnabled.IsChecked = c.ControlPointEnabled;
            tbControlPointDepth.Text = ConvertToString(c.ControlPointDepth);
            tbPackerMD.Text = ConvertToString(c.PackerMD);
            tbAnnulusPressure.Text = ConvertToString(c.AnnulusPressure);
            tbInjectionZone.Text = c.BHCInjectionZone.ToString();
            tbProppantSG.Text = ConvertToString(c.ProppantSG);
            // ProppantCorrection is clamped to 1..5 and shown as index 0..4; 0 shows index 0 and 7
            // shows index 4. ReadFields adds the 1 back.
            cbProppantCorrection.SelectedIndex = Math.Min(Math.Max(c.ProppantCorrection, 1), 5) - 1;
            tbPropThreshold.Text = ConvertToString(c.PropFromDensityCalcThreshold);
            tbPropFactor.Text = ConvertToString(c.PropFromDensityCalcFactor);
            cbPumpingMode.SelectedIndex = (int)c.PumpingMode;
            cbInjectionLocation.SelectedIndex = (int)c.InjectionLocation;
            // A missing fluid, or one whose name is not in the list, leaves the combo with nothing
            // selected.
            ShowFluids(c.WellboreInitialFluid?.Name);
        }

        private void ShowFluids(string selected)
        {
            cbInitialFluid.Items.Clear();
            foreach (var f in fluidList.Fluids)
                cbInitialFluid.Items.Add(f.Name);
            // Items are added in list order, so the combo index equals the index in
            // fluidList.Fluids, which the edit handler relies on. With duplicate names, the first
            // match is selected.
            cbInitialFluid.SelectedIndex = fluidList.Fluids.FindIndex(x => x.Name == selected);
        }

        private void ShowWell()
        {
            WellParameters w = jobData.WellParameters;
            // One line per tubular with six fields, in the order the Tubulars caption lists them
            // and ReadFields reads them.
            tbTubulars.Text = string.Join(Environment.NewLine, w.WellTubularData.Select(t => string.Join("; ",
                ConvertToString(t.topMD), ConvertToString(t.bottomMD), ConvertToString(t.innerDiameter), ConvertToString(t.outerDiameter), ConvertToString(t.casingInnerDiameter), ConvertToString(t.casingOuterDiameter))));
            tbDeviation.Text = string.Join(Environment.NewLine, w.WellDeviationData.Select(p => string.Join("; ", ConvertToString(p.md), ConvertToString(p.tvd), ConvertToString(p.azi))));
            tbInjectionPoints.Text = string.Join(Environment.NewLine, w.InjectionPoints.Select(p => string.Join("; ",
                p.Zone, ConvertToString(p.TopMD), ConvertToString(p.BottomMD), p.NrOfPerforation, ConvertToString(p.PerfDiameter))));
        }

        private void ShowSchedule()
        {
            // A validated or loaded design is shown in preference to the job's own stages, so it
            // is not lost when the tab redraws.
            tbSchedule.Text = string.Join(Environment.NewLine, (designStages ?? jobData.PumpingSchedule.Schedule).Select(s => string.Join("; ",
                s.Name, s.Zone, s.Fluid?.Name ?? "", s.Proppant?.Name ?? "", ConvertToString(s.StepSlurryTotalDesign), ConvertToString(s.SlurryFlowRateAverageDesign),
                ConvertToString(s.ProppantConcentrationStartDesign), ConvertToString(s.ProppantConcentrationEndDesign), ConvertToString(s.BHPDesign))));
        }

        private static IEnumerable<string[]> GetRows(string text)
        {
            // Splits on CR and LF separately and drops empty or blank lines, so CRLF text yields
            // no empty rows. Fields are not trimmed here: "1; 2;3" gives "1", " 2" and "3", and
            // the Convert helpers trim them.
            return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(l => l.Trim().Length > 0).Select(l => l.Split(';'));
        }

        /// <summary>
        /// Reads the window's fields into jobData; returns the faults found (none: the data is taken)
        /// </summary>
        private List<string> ReadFields()
        {
            List<string> errors = new List<string>();
            // Works on a copy, so a read that fails leaves jobData.Constants as it was.
            JobConstantData c = Serialization.CopyObject(jobData.Constants);
            c.SurfaceLineVolume = ConvertToDouble(tbSurfaceLineVolume.Text, dictionary.Translate("SurfaceLineVolume"), errors);
            c.ClossurePressure = ConvertToDouble(tbClosurePressure.Text, dictionary.Translate("ClosurePressure"), errors);
            c.ControlPointEnabled = cbControlPointEnabled.IsChecked == true;
            c.ControlPointDepth = ConvertToDouble(tbControlPointDepth.Text, dictionary.Translate("ControlPointMD"), errors);
            c.PackerMD = ConvertToDouble(tbPackerMD.Text, dictionary.Translate("PackerMD"), errors);
            c.AnnulusPressure = ConvertToDouble(tbAnnulusPressure.Text, dictionary.Translate("AnnulusPressure"), errors);
            c.BHCInjectionZone = ConvertToInt(tbInjectionZone.Text, dictionary.Translate("InjectionZoneBHC"), errors);
            c.ProppantSG = ConvertToDouble(tbProppantSG.Text, dictionary.Translate("ProppantSG"), errors);
            // Adds back the 1 that ShowConstants took off.
            c.ProppantCorrection = cbProppantCorrection.SelectedIndex + 1;
            c.PropFromDensityCalcThreshold = ConvertToDouble(tbPropThreshold.Text, dictionary.Translate("ProppantConcFromDensityThreshold"), errors);
            c.PropFromDensityCalcFactor = ConvertToDouble(tbPropFactor.Text, dictionary.Translate("ProppantConcFromDensityFactor"), errors);
            // No selection (-1) is read as the first enum value.
            c.PumpingMode = (WellboreData.PumpingMode)Math.Max(cbPumpingMode.SelectedIndex, 0);
            c.InjectionLocation = (WellboreData.InjectionLocations)Math.Max(cbInjectionLocation.SelectedIndex, 0);
            // The combo index maps straight into the fluid list because ShowFluids fills it in
            // list order.
            c.WellboreInitialFluid = cbInitialFluid.SelectedIndex == -1 ? null : fluidList.Fluids[cbInitialFluid.SelectedIndex];

            // A fresh object, so rows removed from the text disappear and nothing of the old well
            // remains.
            WellParameters w = new WellParameters();
            string tubulars = dictionary.Translate("Tubulars");
            foreach (var r in GetRows(tbTubulars.Text))
            {
                // A row with the wrong number of fields is listed as a fault and skipped. An id is
                // the 1-based position among the rows accepted so far.
                if (r.Length != 6) { errors.Add(tubulars + ": " + string.Join(";", r)); continue; }
                w.WellTubularData.Add(new WellParameters.WellTubularDataPoint()
                {
                    id = w.WellTubularData.Count + 1,
                    topMD = ConvertToDouble(r[0], tubulars, errors),
                    bottomMD = ConvertToDouble(r[1], tubulars, errors),
                    innerDiameter = ConvertToDouble(r[2], tubulars, errors),
                    outerDiameter = ConvertToDouble(r[3], tubulars, errors),
                    casingInnerDiameter = ConvertToDouble(r[4], tubulars, errors),
                    casingOuterDiameter = ConvertToDouble(r[5], tubulars, errors)
                });
            }
            string deviation = dictionary.Translate("Deviation");
            foreach (var r in GetRows(tbDeviation.Text))
            {
                if (r.Length != 3) { errors.Add(deviation + ": " + string.Join(";", r)); continue; }
                w.WellDeviationData.Add(new WellParameters.WellDeviationDataPoint()
                {
                    md = ConvertToDouble(r[0], deviation, errors),
                    tvd = ConvertToDouble(r[1], deviation, errors),
                    azi = ConvertToDouble(r[2], deviation, errors)
                });
            }
            string injectionPoints = dictionary.Translate("InjectionPoints");
            foreach (var r in GetRows(tbInjectionPoints.Text))
            {
                if (r.Length != 5) { errors.Add(injectionPoints + ": " + string.Join(";", r)); continue; }
                w.InjectionPoints.Add(new WellParameters.WellInjectionPoint()
                {
                    Zone = ConvertToInt(r[0], injectionPoints, errors),
                    TopMD = ConvertToDouble(r[1], injectionPoints, errors),
                    BottomMD = ConvertToDouble(r[2], injectionPoints, errors),
                    NrOfPerforation = ConvertToInt(r[3], injectionPoints, errors),
                    PerfDiameter = ConvertToDouble(r[4], injectionPoints, errors)
                });
            }
            // A well without tubulars is rejected.
            if (w.WellTubularData.Count == 0)
                errors.Add(dictionary.Translate("NoTubulars"));

            List<PumpingScheduleType.PumpingStageType> stages = new List<PumpingScheduleType.PumpingStageType>();
            // In BHC mode no schedule is read and stages stays empty.
            if (mode != MainWindow.Modes.BHC)
            {
                string schedule = dictionary.Translate("PumpingSchedule");
                double jobSlurryTotal = 0, jobTime = 0;
                foreach (var r in GetRows(tbSchedule.Text))
                {
                    if (r.Length != 9) { errors.Add(schedule + ": " + string.Join(";", r)); continue; }
                    var s = new PumpingScheduleType.PumpingStageType();
                    // Stages are numbered 1..n in the order of the text lines.
                    s.StepNumber = stages.Count + 1;
                    s.Name = r[0].Trim();
                    s.Zone = ConvertToInt(r[1], schedule, errors);
                    // Fluids are matched by exact name after trimming; an unknown fluid is a
                    // fault.
                    s.Fluid = fluidList.Fluids.Find(x => x.Name == r[2].Trim());
                    if (s.Fluid == null) errors.Add(dictionary.Translate("Fluid") + ": " + r[2]);
                    // an empty field is the program's "no proppant", the "-" proppant
                    s.Proppant = r[3].Trim().Length == 0 ? new ProppantTableType.ProppantType() { Name = "-" } : proppantList.Proppants.Find(x => x.Name == r[3].Trim());
                    if (r[3].Trim().Length > 0 && s.Proppant == null) errors.Add(dictionary.Translate("Proppant") + ": " + r[3]);
                    s.StepSlurryTotalDesign = ConvertToDouble(r[4], schedule, errors);
                    s.SlurryFlowRateAverageDesign = ConvertToDouble(r[5], schedule, errors);
                    s.ProppantConcentrationStartDesign = ConvertToDouble(r[6], schedule, errors);
                    s.ProppantConcentrationEndDesign = ConvertToDouble(r[7], schedule, errors);
                    s.BHPDesign = ConvertToDouble(r[8], schedule, errors);
                    // Step time is slurry over rate, and a rate of 0 or less gives 0. For example,
                    // 100 at rate 5 takes 20.
                    s.StepTimeMinutesDesign = s.SlurryFlowRateAverageDesign > 0 ? s.StepSlurryTotalDesign / s.SlurryFlowRateAverageDesign : 0;
                    // Running job totals: stages of 100 at 5 and 60 at 4 give job slurry 100 and
                    // then 160, and job time 20 and then 35.
                    jobSlurryTotal += s.StepSlurryTotalDesign;
                    jobTime += s.StepTimeMinutesDesign;
                    s.JobSlurryTotalDesign = jobSlurryTotal;
                    s.JobTimeMinutesDesign = jobTime;
                    stages.Add(s);
                }
                // A schedule needs at least one stage.
                if (stages.Count == 0)
                    errors.Add(dictionary.Translate("NoPumpingStages"));
                // the zones the stages pump into must be in the well
                foreach (var s in stages)
                    if (!w.InjectionPoints.Any(p => p.Zone == s.Zone))
                        errors.Add(dictionary.Translate("Zone") + " " + s.Zone + ": " + dictionary.Translate("NoInjectionPoint"));
            }
            else if (!w.InjectionPoints.Any(p => p.Zone == c.BHCInjectionZone))
                errors.Add(dictionary.Translate("Zone") + " " + c.BHCInjectionZone + ": " + dictionary.Translate("NoInjectionPoint"));

            // Only a read without faults replaces the constants and the well. Stages go to
            // designStages, not to the schedule, which changes only on OK.
            if (errors.Count == 0)
            {
                jobData.Constants = c;
                jobData.WellParameters = w;
                if (mode != MainWindow.Modes.BHC)
                    designStages = stages;
            }
            return errors;
        }

        /// <summary>
        /// The schedule with the design stages: a stage that is already there keeps what was pumped in it
        /// </summary>
        private static void SetDesign(PumpingScheduleType schedule, List<PumpingScheduleType.PumpingStageType> design)
        {
            for (int i = 0; i < design.Count; i++)
            {
                if (i >= schedule.Schedule.Count)
                {
                    schedule.Schedule.Add(design[i]);
                    continue;
                }
                var s = schedule.Schedule[i];
                var d = design[i];
                s.StepNumber = d.StepNumber;
                s.Name = d.Name;
                s.Zone = d.Zone;
                s.Fluid = d.Fluid;
                s.Proppant = d.Proppant;
                s.StepSlurryTotalDesign = d.StepSlurryTotalDesign;
                s.JobSlurryTotalDesign = d.JobSlurryTotalDesign;
                s.StepTimeMinutesDesign = d.StepTimeMinutesDesign;
                s.JobTimeMinutesDesign = d.JobTimeMinutesDesign;
                s.SlurryFlowRateAverageDesign = d.SlurryFlowRateAverageDesign;
                s.ProppantConcentrationStartDesign = d.ProppantConcentrationStartDesign;
                s.ProppantConcentrationEndDesign = d.ProppantConcentrationEndDesign;
                s.BHPDesign = d.BHPDesign;
            }
            if (schedule.Schedule.Count > design.Count)
                schedule.Schedule.RemoveRange(design.Count, schedule.Schedule.Count - design.Count);
        }

        private void tbJob_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ReadDatabases window = new ReadDatabases(dbList, serverList, mainData, dictionary);
            // the window fills and returns the same list
            window.ShowWindow(this, mode != MainWindow.Modes.JobSimulation, mode == MainWindow.Modes.JobSimulation, false, out int dbIndex, out int jobIndex);
            // Constants are reloaded only for a valid choice that differs from the current one, so
            // picking the same job keeps the edited constants.
            if (dbIndex != -1 && jobIndex != -1 && (dbIndex != selectedDbIndex || jobIndex != selectedJobIndex))
            {
                selectedDbIndex = dbIndex;
                selectedJobIndex = jobIndex;
                ReadJobConstants();
            }
            ShowJob();
        }

        /// <summary>
        /// The chosen job's constants, from the job properties the main window wrote for it
        /// </summary>
        private void ReadJobConstants()
        {
            JobType job = dbList[selectedDbIndex].jobList[selectedJobIndex];
            JobProperties jobProperties = new JobProperties(job.identifier, mainData, dbList[selectedDbIndex].ip);
            List<JobProperties.PropertyType> properties = new List<JobProperties.PropertyType>();
            // When no properties can be read, the constants stay as they were.
            if (!jobProperties.TryReadJobProperties(ref properties) || properties == null || properties.Count == 0)
                return;
            JobConstantData c = MainWindow.ParseConstantFromProperties(properties, mainData, dictionary);
            // what the job properties do not hold stays as set here
            c.ControlPointEnabled = c.ControlPointDepth > 0;
            c.PumpingMode = jobData.Constants.PumpingMode;
            c.InjectionLocation = jobData.Constants.InjectionLocation;
            if (c.WellboreInitialFluid == null)
                c.WellboreInitialFluid = jobData.Constants.WellboreInitialFluid;
            // The constants are replaced outright, and ShowConstants rewrites all constant fields,
            // so edits not yet read from that tab are lost.
            jobData.Constants = c;
            // Reloads the lists first so the fluid combo reflects the current file.
            ReadLists();
            ShowConstants();
        }

        private void btnAddFluid_Click(object sender, RoutedEventArgs e)
        {
            FluidTableType.FluidDescriptions description = FluidTableType.FluidDescriptions.Rheology;
            // A new fluid starts as a rheology description.
            AddOrEditFluid window = new AddOrEditFluid(new FluidTableType.FluidType() { Description = description }, description, mainData, dictionary, ldData.bottomHoleSettings);
            window.Owner = this;
            if (window.ShowWindow(out FluidTableType.FluidType fluid) && fluid != null)
            {
                // A fluid with the same name is replaced, otherwise it is added; the file is then
                // written and the new fluid selected.
                int index = fluidList.Fluids.FindIndex(x => x.Name == fluid.Name);
                if (index == -1)
                    fluidList.Fluids.Add(fluid);
                else
                    fluidList.Fluids[index] = fluid;
                SaveFluids(fluid.Name);
            }
        }

        private void btnEditFluid_Click(object sender, RoutedEventArgs e)
        {
            if (cbInitialFluid.SelectedIndex == -1)
                return;
            int index = cbInitialFluid.SelectedIndex;
            // The editor gets a copy, so a cancelled edit leaves the list untouched.
            FluidTableType.FluidType fluid = Serialization.CopyObject(fluidList.Fluids[index]);
            AddOrEditFluid window = new AddOrEditFluid(fluid, fluid.Description, mainData, dictionary, ldData.bottomHoleSettings);
            window.Owner = this;
            if (window.ShowWindow(out fluid) && fluid != null)
            {
                // The fluid is replaced by position, so a renamed fluid takes the place of the old
                // one.
                fluidList.Fluids[index] = fluid;
                SaveFluids(fluid.Name);
            }
        }

        private void SaveFluids(string selected)
        {
            // Creates the folder first, so the first save also works.
            Directory.CreateDirectory(Path.GetDirectoryName(MainWindow.fluidListFilepath));
            fluidList.WriteToFile(MainWindow.fluidListFilepath);
            ShowFluids(selected);
        }

        private void btnProppantTable_Click(object sender, RoutedEventArgs e)
        {
            ProppantTable window = new ProppantTable(mainData, dictionary, ldData.bottomHoleSettings);
            window.Owner = this;
            window.ShowWindow();
            // The table window may have changed the proppant file, so the lists are reloaded.
            ReadLists();
        }

        private void btnChooseProppant_Click(object sender, RoutedEventArgs e)
        {
            ProppantTable window = new ProppantTable(mainData, dictionary, ldData.bottomHoleSettings);
            window.Owner = this;
            if (window.ChooseProppant(out ProppantTableType.ProppantType proppant) && proppant != null)
                tbProppantSG.Text = ConvertToString(proppant.SpecificGravity);
            ReadLists();
        }

        private void btnAddProppant_Click(object sender, RoutedEventArgs e)
        {
            AddOrEditProppant window = new AddOrEditProppant(new ProppantTableType.ProppantType(), mainData, dictionary, ldData.bottomHoleSettings);
            window.Owner = this;
            if (window.ShowWindow(out ProppantTableType.ProppantType proppant) && proppant != null)
            {
                // Reloads the file first, so what is written back is the current file plus this
                // proppant.
                ReadLists();
                int index = proppantList.Proppants.FindIndex(x => x.Name == proppant.Name);
                if (index == -1)
                    proppantList.Proppants.Add(proppant);
                else
                    proppantList.Proppants[index] = proppant;
                Directory.CreateDirectory(Path.GetDirectoryName(proppantListFilepath));
                proppantList.WriteToFile(proppantListFilepath);
            }
        }

        private void btnAdditives_Click(object sender, RoutedEventArgs e)
        {
            // The window gets a copy, which replaces the job's additives only when ShowWindow
            // returns true.
            List<PumpingScheduleType.AdditiveType> additives = Serialization.CopyObject(jobData.Additives);
            Additives window = new Additives();
            window.Owner = this;
            if (window.ShowWindow(additives, dictionary))
                jobData.Additives = additives;
        }

        private void btnPipeSizes_Click(object sender, RoutedEventArgs e)
        {
            UnitConverter unitConverter = new UnitConverter(DB.GetConnectionString(mainData), mainData.SQLDatabaseName, "UnitConverter");
            unitConverter.ReadDefaultUnitsAndUpdate(mainData);
            PipeSizeTable window = new PipeSizeTable(mainData, dictionary, unitConverter);
            window.Owner = this;
            if (window.ShowWindow(out PipeSizes.PipeSizeType pipe))
            {
                // a new tubular below the last one, with the chosen pipe's diameters (inch to m) inside the last casing
                var last = GetRows(tbTubulars.Text).LastOrDefault();
                string top = last != null && last.Length > 1 ? last[1].Trim() : "0";
                string casingId = last != null && last.Length > 5 ? last[4].Trim() : "0";
                string casingOd = last != null && last.Length > 5 ? last[5].Trim() : "0";
                string row = string.Join("; ", top, top, ConvertToString(Math.Round(pipe.ID_inch * 0.0254, 5)), ConvertToString(Math.Round(pipe.OD_inch * 0.0254, 5)), casingId, casingOd);
                // A line break is added only when the box already holds text.
                tbTubulars.Text = tbTubulars.Text.TrimEnd() + (tbTubulars.Text.Trim().Length > 0 ? Environment.NewLine : "") + row;
            }
        }

        /// <summary>
        /// A job design saved by SaveJobDesign: its well, constants, additives and stages stand in the window as if edited
        /// </summary>
        private void btnLoadJobDesign_Click(object sender, RoutedEventArgs e)
        {
            LoadSaveWindow2 window = new LoadSaveWindow2(LoadSaveWindow2.LsOption.Load, new DMSSaves(), dictionary, Path.Combine(mainData.mainDirectoryPath, Globals.JobSettingsFolder));
            window.Owner = this;
            JobData design = window.ShowWindow().jobData;
            // Null means nothing was loaded; the window then stays as it was.
            if (design == null)
                return;
            // The loaded parts replace the edited ones without checks; they are validated only
            // when OK or Save reads them back through ReadFields.
            jobData.WellParameters = design.WellParameters ?? new WellParameters();
            jobData.Constants = design.Constants ?? new JobConstantData();
            jobData.Additives = design.Additives ?? new List<PumpingScheduleType.AdditiveType>();
            if (mode != MainWindow.Modes.BHC)
                designStages = design.PumpingSchedule?.Schedule;
            ShowConstants();
            ShowWell();
            ShowSchedule();
        }

        private void btnSaveJobDesign_Click(object sender, RoutedEventArgs e)
        {
            // Validates first. ReadFields also commits the fields to jobData, but the caller still
            // gets jobDataIn back on Cancel.
            List<string> errors = ReadFields();
            if (errors.Count > 0)
            {
                MessageBox.Show(this, string.Join(Environment.NewLine, errors), dictionary.Translate("Error"));
                return;
            }
            // the design as it stands in the window
            JobData design = new JobData() { WellParameters = jobData.WellParameters, Constants = jobData.Constants, Additives = jobData.Additives,
                PumpingSchedule = new PumpingScheduleType(null) };
            // In BHC mode, or before any design exists, the job's current stages are saved.
            if (designStages != null)
                design.PumpingSchedule.Schedule = designStages;
            else
                design.PumpingSchedule.Schedule = jobData.PumpingSchedule.Schedule;
            SaveJobDesign window = new SaveJobDesign(mainData, ldData, design, dictionary);
            window.Owner = this;
            window.ShowDialog();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // a job simulation makes its own job
            if (!JobChosen && mode != MainWindow.Modes.JobSimulation)
            {
                MessageBox.Show(this, dictionary.Translate("NoJobSelected"), dictionary.Translate("Error"));
                return;
            }
            List<string> errors = ReadFields();
            if (errors.Count > 0)
            {
                MessageBox.Show(this, string.Join(Environment.NewLine, errors), dictionary.Translate("Error"));
                return;
            }
            // SetDesign writes into the schedule shared with jobDataIn, which is why this happens
            // only here, after validation. In BHC mode designStages is null and the schedule stays
            // as it was.
            if (designStages != null)
                SetDesign(jobData.PumpingSchedule, designStages);
            done = true;
            Close();
        }
    }
}
