/*
 * Builds a job's torque report as a Word document and a PDF from templates. The constructor reads
 * the job record and job properties, then prepares folders: a per-job temp folder emptied and
 * recreated, and a settings folder refilled from a source folder. Start runs on a background task.
 * It fills the main template's bookmarks, then for each flange fills a fresh copy of the flange
 * template and appends it: a flange image comes from a dialog, an event table from an external
 * event logger, and one chart per torqued nut from an external data viewer. It then saves, exports
 * the PDF, copies both into the report folder, deletes the temp folders and raises ReportCompleted
 * with a success flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TorqueTesting.models;
using Word;

namespace TorqueTesting
{
    /// <summary>
    /// Its bindable progress properties (ReportInProgress, ProgressPercent, ProgressText) change
    /// during Start, so their change notifications are raised from a thread-pool thread, not the UI
    /// thread.
    /// </summary>
    public class GenerateReport : models.INotifyPropertyChangedBase
    {
        #region Private
        /// <summary>
        /// Supplies the main directory, config folder and file name, and the machine IP, which are
        /// used in every path and in the external process arguments.
        /// </summary>
        private dmslib.MainData mainData;
        private dct.LngDictionary dictionary;
        /// <summary>
        /// Read from the database in the constructor. It may be null, in which case the Job_Start
        /// and Job_End bookmarks become "N.A.".
        /// </summary>
        private dmslib.JobType job;
        /// <summary>
        /// Total progress steps, computed in Start as 2 + TotalNuts per flange. The 2 covers the
        /// image and event bookmarks, and the nuts are covered by the chart loop. For example, two
        /// flanges of 8 nuts give 20 steps.
        /// </summary>
        private int TasksCount { get; set; } = 0;
        /// <summary>
        /// Changing the step also raises ProgressPercent, because that value is derived from this
        /// one and has no setter of its own.
        /// </summary>
        private int CurrentTask
        {
            get
            {
                return currentTask;
            }
            set
            {
                if (value != currentTask)
                {
                    currentTask = value;
                    OnPropertyChanged(nameof(CurrentTask));
                    OnPropertyChanged(nameof(ProgressPercent));
                }
            }
        }

        private string progressText;

        private bool reportInProgress;
        /// <summary>
        /// Checked before work starts, before each bookmark and each nut, and passed to the process
        /// waits; cancellation surfaces as OperationCanceledException.
        /// </summary>
        private System.Threading.CancellationToken cancellationToken;

        #endregion


        #region Public

        /// <summary>
        /// completed is true only when both the docx and the pdf were saved and copied into the
        /// report folder; every other ending reports false.
        /// </summary>
        public delegate void ReportCompletedEvent(object sender, bool completed);
        public event ReportCompletedEvent ReportCompleted;

        public bool ReportInProgress
        {
            get
            {
                return reportInProgress;
            }
            set
            {
                if (value != reportInProgress)
                {
                    reportInProgress = value;
                    OnPropertyChanged(nameof(ReportInProgress));
                }
            }
        }
        private Settings Settings { get; set; }
        private TestingData TestingData { get; set; }

        /// <summary>
        /// Whole-number percentage of steps done, for example 7 of 20 gives 35. The zero guard
        /// covers reads before Start has counted the steps.
        /// </summary>
        public double ProgressPercent
        {
            get
            {
                if (TasksCount == 0)
                    return 0;
                return Math.Round(((double)CurrentTask / TasksCount) * 100, 0);
            }
        }
        public string ProgressText
        {
            get
            {
                return progressText;
            }
            set
            {
                if (value != progressText)
                {
                    progressText = value;
                    OnPropertyChanged(nameof(ProgressText));
                }
            }
        }
        /// <summary>
        /// Root under which the reports, temp, templates and settings folders are combined.
        /// </summary>
        private string JobReportsDirectory
        {
            get
            {
                return Path.Combine(mainData.mainDirectoryPath, dmslib.Constants.JOBREPORT_MAINFOLDER);
            }
        }
        private string ReportsDirectory
        {
            get
            {
                return Path.Combine(JobReportsDirectory, dmslib.Constants.JOBREPORT_REPORTSFOLDER);
            }
        }
        private string JrtDirectory
        {
            get
            {
                return Path.Combine(JobReportsDirectory, dmslib.Constants.JOBREPORT_REPORTSFOLDER_TEMP);
            }
        }

        private string TemplatesDirectory
        {
            get
            {
                return Path.Combine(JobReportsDirectory, dmslib.Constants.JOBREPORT_TEMPLATESFOLDER);
            }
        }

        /// <summary>
        /// Per-job work folder named by job id. The constructor wipes and recreates it, and it is
        /// deleted again after each run, so every file in it is transient.
        /// </summary>
        private string JobReportDirectoryTemp
        {
            get
            {
                return Path.Combine(JrtDirectory, TestingData.JobInfo.Id);
            }
        }
        /// <summary>
        /// Source folder of data viewer and event logger settings, copied into LsDirectory by the
        /// constructor.
        /// </summary>
        private string LsSrcDirectory
        {
            get
            {
                return Path.Combine(mainData.mainDirectoryPath, mainData.LSFolder, Settings.FlangeTorqueWindowTemplate);
            }
        }
        private string LsDirectory
        {
            get
            {
                return Path.Combine(JobReportsDirectory, dmslib.Constants.JOBREPORT_SETTINGSFOLDER, Settings.FlangeTorqueWindowTemplate);
            }
        }

        /// <summary>
        /// Passed to the event logger as its current settings; it is read from the copy in
        /// LsDirectory, not from the source folder.
        /// </summary>
        private string EventLoggerSettingsFile
        {
            get { return Path.Combine(LsDirectory, "elv000.cfg"); }
        }

        private string ChartViewSettingsFile
        {
            get { return Path.Combine(LsDirectory, "chv001.cfg"); }
        }
        private string ReportTemplate_Main_Src
        {
            get
            {
                return Path.Combine(TemplatesDirectory, Settings.FlangeTorqueDocxMainTemplate);
            }
        }

        /// <summary>
        /// The clean flange template. Its temp copy below is overwritten for every flange so each
        /// flange starts unfilled.
        /// </summary>
        private string ReportTemplate_Flange_Src
        {
            get
            {
                return Path.Combine(TemplatesDirectory, Settings.FlangeTorqueDocsFlangeTemplate);
            }
        }

        private string ReportTemplate_Main
        {
            get
            {
                return Path.Combine(JobReportDirectoryTemp, Settings.FlangeTorqueDocxMainTemplate);
            }
        }

        private string ReportTemplate_Flange
        {
            get
            {
                return Path.Combine(JobReportDirectoryTemp, Settings.FlangeTorqueDocsFlangeTemplate);
            }
        }
        /// <summary>
        /// The main template is copied here and then edited and saved in place before the PDF
        /// export.
        /// </summary>
        private string TempReportFileDocx
        {
            get
            {
                return Path.Combine(JobReportDirectoryTemp, TestingData.JobInfo.Id + ".docx");
            }
        }
        private string TempReportFilePdf
        {
            get
            {
                return Path.Combine(JobReportDirectoryTemp, TestingData.JobInfo.Id + ".pdf");
            }
        }
        /// <summary>
        /// Written by the event logger process. It is then deserialized to build the event table
        /// for the flange.
        /// </summary>
        private string EventLoggerFileCfg
        {
            get
            {
                return Path.Combine(JobReportDirectoryTemp, "Event Logger.cfg");
            }
        }
        private string EventLoggerFilePng
        {
            get
            {
                return Path.Combine(JobReportDirectoryTemp, "Event Logger.png");
            }
        }
        private string ChartViewFileCfg
        {
            get
            {
                return Path.Combine(JobReportDirectoryTemp, "Chart View.cfg");
            }
        }
        private string ChartViewFilePng
        {
            get
            {
                return Path.Combine(JobReportDirectoryTemp, "Chart View.png");
            }
        }
        private string FlangeImageFilePng
        {
            get
            {
                return Path.Combine(JobReportDirectoryTemp, "FlangeImage.png");
            }
        }

        /// <summary>
        /// Final destination folder, named by job id, which receives only the docx and pdf copies.
        /// </summary>
        private string ReportDirectory
        {
            get
            {
                return Path.Combine(ReportsDirectory, TestingData.JobInfo.Id);
            }
        }
        private string ReportFileDocx
        {
            get
            {
                return Path.Combine(ReportDirectory, TestingData.JobInfo.Id + ".docx");
            }
        }
        private string ReportFilePdf
        {
            get
            {
                return Path.Combine(ReportDirectory, TestingData.JobInfo.Id + ".pdf");
            }
        }
        /// <summary>
        /// Filled by TryReadJobProperties in the constructor. On failure it stays empty, and every
        /// non-FTT bookmark other than Job_Start and Job_End becomes "N.A.".
        /// </summary>
        private List<dmslib.JobProperties.PropertyType> jobProperties = new List<dmslib.JobProperties.PropertyType>();
        private int currentTask = 0;
        #endregion

        /// <summary>
        /// Assignment order matters: mainData, TestingData and Settings must be set before
        /// CreateFilesAndDirectiories, because the path properties it uses read all three.
        /// </summary>
        public GenerateReport(dmslib.MainData mainData, TestingData Data, Settings settings, dct.LngDictionary lngDictionary, System.Threading.CancellationToken cancellationToken )
        { 
            this.mainData = mainData;
            this.TestingData = Data;
            Settings = settings;

            dictionary = lngDictionary;
            this.cancellationToken = cancellationToken;

            dmslib.DB db = new dmslib.DB(mainData);
            job = db.ReadJobInfo(Data.JobInfo.Id);

            var jps = new dmslib.JobProperties(TestingData.JobInfo.Id, mainData, mainData.myIp);
            // A failed read is only logged; report generation continues with an empty property
            // list.
            if (!jps.TryReadJobProperties(ref jobProperties))
                dmslib.MyLog.Write(mainData, "Reports, cannot read job properties");

            CreateFilesAndDirectiories();
        }
        /// <summary>
        /// Copy all files needed and create directories if needed
        /// </summary>
        private void CreateFilesAndDirectiories()
        {
            // Errors are shown and logged but not rethrown, so construction succeeds even when
            // folders could not be prepared; the template copy in Start then fails instead.
            try
            {
                if (!Directory.Exists(ReportsDirectory))
                    Directory.CreateDirectory(ReportsDirectory);

                if (!Directory.Exists(ReportDirectory))
                    Directory.CreateDirectory(ReportDirectory);

                if (!Directory.Exists(JrtDirectory))
                    Directory.CreateDirectory(JrtDirectory);

                // Deleting and recreating gives an empty temp folder, so files left from an
                // earlier run for the same job id cannot be picked up.
                if (Directory.Exists(JobReportDirectoryTemp))
                    Directory.Delete(JobReportDirectoryTemp, true);
                Directory.CreateDirectory(JobReportDirectoryTemp);

                if (Directory.Exists(LsDirectory))
                    Directory.Delete(LsDirectory, true);
                Directory.CreateDirectory(LsDirectory);

                // db holds a source file path. Each settings file is copied into LsDirectory,
                // overwriting any existing file.
                foreach (var db in Directory.GetFiles(LsSrcDirectory))
                    File.Copy(db, Path.Combine(LsDirectory, Path.GetFileName(db)), true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                dmslib.MyLog.Write(mainData, "CreateFilesAndDirectiories error " + ex.Message);
            }
        }

        /// <summary>
        /// Returns at once; the outcome is delivered only through ReportCompleted.
        /// </summary>
        public void Start()
        {
            Task.Run(async () =>
            {
                // An early cancellation still removes the prepared folders and reports false,
                // without setting ReportInProgress.
                if (cancellationToken.IsCancellationRequested)
                {
                    DeleteTempFiles();
                    ReportCompleted?.Invoke(this, false);
                    return;
                }
                TasksCount = 0;

                foreach (var flange in TestingData.Flanges)
                {
                    TasksCount += 1 + 1 + flange.TotalNuts;
                }

                ReportInProgress = true;
                bool reportGenerated = false;
                Exception exception = null;

                Word.WordDok wd = new WordDok();
                try
                {
                    File.Copy(ReportTemplate_Main_Src, TempReportFileDocx, true);
                    // A return inside try still runs the finally block, so cleanup happens and
                    // ReportCompleted fires with false.
                    if (!wd.OpenFile(TempReportFileDocx, false, out string error))
                    {
                        dmslib.MyLog.Write(mainData, "Cannot open template! " + Environment.NewLine);
                        MessageBox.Show(error, dictionary.Translate("Error"));
                        return;
                    }
                    else
                    {
                        // Index -1 marks the main document. Bookmarks that index a flange would
                        // fail with -1, so the main template is expected to hold only job-level
                        // and tool bookmarks.
                        await ReplaceBookmarks(wd, -1);

                        for (int flangeId = 0; flangeId < TestingData.Flanges.Count; flangeId++)
                        {
                            var task = AddFlangeReport(wd, flangeId, TestingData.Flanges[flangeId]);
                            await task;
                            // AddFlangeReport returns false when the template cannot be opened, on
                            // cancellation, or on any other error. Stopping here skips the save,
                            // so the run reports false.
                            if (!task.Result)
                                return;
                        }
                    }

                    wd.SaveFile();
                    wd.ExportAsPDF(TempReportFilePdf, false);
                    SaveFiles();

                    // Set only after SaveFiles has copied both files; any throw before this point
                    // leaves the flag false.
                    reportGenerated = true;
                }
                catch (OperationCanceledException)
                {

                }
                catch (Exception ex)
                {
                    exception = ex;
                    Debug.WriteLine(exception.Message);
                    dmslib.MyLog.Write(mainData, $"GenerateReport error {exception.Message}");
                }
                finally
                {

                    // Runs on every exit from try, including the early returns. The Word document
                    // is closed before its temp folder is deleted, with a 100 ms delay in between.
                    ReportInProgress = false;
                    wd.Close();
                    await wd.CloseAsync();
                    await Task.Delay(100);
                    wd = null;

                    // Removes both the temp folder and the settings copy, so only the report
                    // folder keeps output.
                    DeleteTempFiles();
                    ReportCompleted?.Invoke(this, reportGenerated);


                }
            });
        }
        /// <summary>
        /// Overwrites an existing report for the same job id.
        /// </summary>
        private void SaveFiles()
        {
            File.Copy(TempReportFileDocx, ReportFileDocx, true);
            File.Copy(TempReportFilePdf, ReportFilePdf, true);
        }
        /// <summary>
        /// Failures are shown and logged, never thrown, so the finally block in Start still reaches
        /// ReportCompleted.
        /// </summary>
        private void DeleteTempFiles()
        {
            try
            {
                if (Directory.Exists(JobReportDirectoryTemp))
                    Directory.Delete(JobReportDirectoryTemp, true);

                if (Directory.Exists(LsDirectory))
                    Directory.Delete(LsDirectory, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                dmslib.MyLog.Write(mainData, "DeleteTempFiles error " + ex.Message);
            }

        }
        /// <summary>
        /// Walks the document's bookmark names once and dispatches by name. The three FTT_Flange_*
        /// names get generated content, other FTT-prefixed names get tool or flange values, and the
        /// rest get job data. The special names are tested before the StartsWith("FTT") branch;
        /// otherwise they would be replaced with the text "N.A.".
        /// </summary>
        private async Task ReplaceBookmarks(Word.WordDok wd, int flangeIndex)
        {
            var bookMarks = wd.GetBookmarkNamesList();
            for (int i = 0; i < bookMarks.Count; i++)
            {
                // Throws OperationCanceledException, which AddFlangeReport or Start catches, so a
                // cancelled run ends with no report.
                cancellationToken.ThrowIfCancellationRequested();

                if (bookMarks[i] == "FTT_Flange_Image")
                {
                    ProgressText = $"Flange {flangeIndex + 1}. Generating image";

                    // must be run on STA thread/dispatcher
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Must run on the UI dispatcher. Invoke blocks this background thread
                        // until the modal dialog closes, so the image at the given output path is
                        // in place before it is inserted below.
                        FlangeImage flangeImage = new FlangeImage(TestingData.Flanges[flangeIndex].FlangeSetup, FlangeImageFilePng, Settings.FlangeImageSizePxls);
                        flangeImage.ShowDialog();
                    });

                    wd.ReplaceBookmarkWithImage(bookMarks[i], FlangeImageFilePng);
                    CurrentTask++;
                }
                else if (bookMarks[i] == "FTT_Flange_Events")
                {
                    ProgressText = $"Flange {flangeIndex + 1}. Generating event list";
                    // Waits for the event logger to exit, so the cfg file read next belongs to
                    // this flange's start-to-end range.
                    await RunEventLoggerAsync(TestingData.Flanges[flangeIndex].StartTime, TestingData.Flanges[flangeIndex].EndTime, true);

                    var elcfg = dmslib.Serialization.DeserializeObject<dmslib.LDData>(EventLoggerFileCfg);
                    // If the cfg cannot be read or holds no grid, the bookmark is left in place
                    // without a table, but the progress step is still counted.
                    if (elcfg != null && elcfg.dataGridProperties != null)
                    {
                        var t = ConvertToWordDokTable(elcfg.dataGridProperties);
                        wd.ReplaceBookmarkWithTable(bookMarks[i], t);
                    }

                    CurrentTask++;
                }
                else if (bookMarks[i] == "FTT_Flange_Charts")
                {
                    // This bookmark is removed rather than replaced; the charts are then added
                    // inline, one per nut.
                    wd.RemoveBookmark(bookMarks[i]);
                    // insert charts, one per nut
                    for (int nutId = 0; nutId < TestingData.Flanges[flangeIndex].Nuts.Length; nutId++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        NutData nut = TestingData.Flanges[flangeIndex].Nuts[nutId];
                        // A default TorqueMaxAt means the nut was never torqued. It gets no chart,
                        // only a log line, but still counts as a progress step.
                        if (nut.TorqueMaxAt != default)
                        {
                            ProgressText = $"Flange {flangeIndex + 1}. Generating chart (nut {nutId + 1})";

                            // The chart window is centred on the peak torque time by configured
                            // second offsets. For example, offsets of -10 and 5 around 12:00:00
                            // give 11:59:50 to 12:00:05.
                            DateTime startDateTime = nut.TorqueMaxAt.AddSeconds(Settings.ChartRangeStartOffsetSec);
                            DateTime endDateTime = nut.TorqueMaxAt.AddSeconds(Settings.ChartRangeEndOffsetSec);
                            // Every nut's chart goes to the same ChartViewFilePng. Inserting it
                            // right after the viewer exits keeps each overwrite from affecting
                            // earlier charts.
                            await RunDataViewerAsync(dmslib.Constants.CHARTVIEW, ChartViewSettingsFile, ChartViewFilePng, startDateTime, endDateTime, $"Flange {flangeIndex + 1} Nut {nutId + 1}");

                            wd.AddPictureInline(ChartViewFilePng, false, Settings.ChartSizeFactor);
                            wd.AddSpaceInline();
                        }
                        else
                        {
                            dmslib.MyLog.Write(mainData, $"Flange {flangeIndex + 1}, nut: {nutId + 1}, not torqued. TorquedOn value: {nut.TorqueMaxAt}");
                        }

                        CurrentTask++;

                    }

                }
                else if (bookMarks[i].StartsWith("FTT"))
                {
                    // Tool and flange values; for the main document flangeIndex is -1.
                    wd.ReplaceBookmarkWithText(bookMarks[i], GetFTTBookmarkValue(bookMarks[i], flangeIndex));
                }
                else
                {
                    // Non-FTT names are looked up as job start or end times or as job property
                    // names.
                    wd.ReplaceBookmarkWithText(bookMarks[i], GetBookmarkValueFromProperties(bookMarks[i]));

                }
            }


        }
        /// <summary>
        /// Uses a second Word document for one flange. It copies the clean flange template, fills
        /// it with this flange's index and appends it to the main document. The page break is
        /// inserted before the template is opened, even if opening then fails. Returns true only
        /// when the flange was appended.
        /// </summary>
        private async Task<bool> AddFlangeReport(Word.WordDok wordDok, int flangeIndex, FlangeData flange)
        {
            bool reportGenerated = false;
            Exception exception = null;

            WordDok wd = new WordDok();

            try
            {
                // paste flange report template at end of wordDok
                wordDok.InsertPageBreak();
                File.Copy(ReportTemplate_Flange_Src, ReportTemplate_Flange, true);
                if (!wd.OpenFile(ReportTemplate_Flange, false, out string error))
                {
                    dmslib.MyLog.Write(mainData, "Cannot open template! " + Environment.NewLine);
                    // An open failure is shown to the user but not thrown; the false return makes
                    // Start stop.
                    MessageBox.Show(error, dictionary.Translate("Error"));
                }
                else
                {
                    await ReplaceBookmarks(wd, flangeIndex);

                    // append this flange report at end of main doc
                    wordDok.AddDocument(wd);

                    reportGenerated = true;
                }
            }
            catch (OperationCanceledException)
            {

            }
            catch (Exception ex)
            {
                // Any other error is shown and logged, and the method returns false instead of
                // throwing.
                exception = ex;
                MessageBox.Show(exception.Message);
                dmslib.MyLog.Write(mainData, $"AddFlangeReport error {exception.Message}");
            }
            finally
            {

                // The flange document is closed whether or not it was appended, before the next
                // flange's template copy overwrites its file.
                wd.Close();
                await wd.CloseAsync();
                wd = null;

            }

            return reportGenerated;
        }
        /// <summary>
        /// Builds the data viewer command line (config, quick mode, view mode, settings, output
        /// picture and settings files, job, time range, title), starts the viewer hidden from the
        /// assembly's folder, and waits for it to exit. The picture is written to ChartViewFilePng
        /// and its settings to ChartViewFileCfg.
        /// </summary>
        private async Task RunDataViewerAsync(string mode, string settingsFile, string outputFileName, DateTime jobStart, DateTime jobEnd, string title = "", bool quick = true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using Process dataViewer = new Process();
            string arguments = dmslib.Constants.DMSCONFIG + Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, mainData.dmsConfigFileName);
            if (quick)
                arguments += " " + dmslib.Constants.AP_QUICK_JOBREPORT;

            arguments += " " + dmslib.Constants.DATAVIEWEROPTION + mode;

            if (!String.IsNullOrEmpty(settingsFile))
                arguments += " " + dmslib.Constants.CURRENTSETTINGS + "\"" + settingsFile + "\"";

            string dstPictureFile = ChartViewFilePng;
            arguments += " " + dmslib.Constants.DESTINATION_PICTUREFILE + "\"" + dstPictureFile + "\"";

            string dstSettingsFileFile = ChartViewFileCfg;
            arguments += " " + dmslib.Constants.DESTINATION_SETTINGSFILE + "\"" + dstSettingsFileFile + "\"";

            // The job is identified to the external tools as machine IP and job id joined by a
            // semicolon.
            string selectedJob = mainData.myIp + ";" + TestingData.JobInfo.Id;
            if (!String.IsNullOrEmpty(selectedJob))
                arguments += " " + dmslib.Constants.SELECTEDJOB + "\"" + selectedJob + "\"";

            // The range is passed only when both ends are set; the event logger instead adds each
            // end on its own.
            if (jobStart != default && jobEnd != default)
                arguments += " " + dmslib.Constants.JOB_START + dmslib.DateTimeFunction.ConvertToSqlFormat(jobStart) + " " + dmslib.Constants.JOB_END + dmslib.DateTimeFunction.ConvertToSqlFormat(jobEnd);

            if (!String.IsNullOrEmpty(title))
                arguments += " " + dmslib.Constants.TITLE + "\"" + title + "\"";

            // The executable is expected in the same folder as this assembly.
            var appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dvFilepath = Path.Combine(appDirectory, dmslib.Constants.DATAVIEWER_PROGRAMNAME);

            dataViewer.StartInfo.FileName = dvFilepath;
            dataViewer.StartInfo.Arguments = arguments;
            dataViewer.StartInfo.RedirectStandardOutput = true;
            dataViewer.StartInfo.RedirectStandardError = true;
            dataViewer.StartInfo.UseShellExecute = false;
            dataViewer.StartInfo.CreateNoWindow = true;

            dataViewer.Start();

            // Cancelling the token ends this wait with OperationCanceledException.
            await dataViewer.WaitForExitAsync(cancellationToken);
        }
        /// <summary>
        /// Same launch pattern as RunDataViewerAsync, for the event logger. It uses the copied
        /// event logger settings, writes its picture and cfg into the temp folder, and passes each
        /// time bound only when it is set.
        /// </summary>
        private async Task RunEventLoggerAsync(DateTime jobStart, DateTime jobEnd, bool quick)
        {
            using Process ev = new Process();
            string arguments = dmslib.Constants.DMSCONFIG + Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, mainData.dmsConfigFileName);
            if (quick)
                arguments += " " + dmslib.Constants.AP_QUICK_JOBREPORT;

            string settingsFile = EventLoggerSettingsFile;

            if (!String.IsNullOrEmpty(settingsFile))
                arguments += " " + dmslib.Constants.CURRENTSETTINGS + "\"" + settingsFile + "\"";

            string dstFile = EventLoggerFilePng;
            arguments += " " + dmslib.Constants.DESTINATION_PICTUREFILE + "\"" + dstFile + "\"";

            string dstSettingsFileFile = EventLoggerFileCfg;
            arguments += " " + dmslib.Constants.DESTINATION_SETTINGSFILE + "\"" + dstSettingsFileFile + "\"";

            string selectedJob = mainData.myIp + ";" + TestingData.JobInfo.Id;
            if (!String.IsNullOrEmpty(selectedJob))
                arguments += " " + dmslib.Constants.SELECTEDJOB + "\"" + selectedJob + "\"";

            // Start and end are added independently, so a flange with only one time set still
            // narrows one side of the range.
            if (jobStart != default)
                arguments += " " + dmslib.Constants.JOB_START + dmslib.DateTimeFunction.ConvertToSqlFormat(jobStart);

            if (jobEnd != default)
                arguments += " " + dmslib.Constants.JOB_END + dmslib.DateTimeFunction.ConvertToSqlFormat(jobEnd);

            var appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string evFilepath = Path.Combine(appDirectory, dmslib.Globals.EventLoggerName);

            ev.StartInfo.FileName = evFilepath;
            ev.StartInfo.Arguments = arguments;
            ev.StartInfo.RedirectStandardOutput = true;
            ev.StartInfo.RedirectStandardError = true;
            ev.StartInfo.UseShellExecute = false;
            ev.StartInfo.CreateNoWindow = true;

            ev.Start();

            await ev.WaitForExitAsync(cancellationToken);
        }
        /// <summary>
        /// Job_Start and Job_End come from the database record. Any other name is matched against
        /// property names, taking the first match, and unmatched names give "N.A.".
        /// </summary>
        private string GetBookmarkValueFromProperties(string bookmark)
        {
            string value;
            if (bookmark == "Job_Start")
            {
                value = job != null ? job.startJob.ToString() : "N.A.";
            }
            else if (bookmark == "Job_End")
            {
                value = job != null ? job.stopJob.ToString() : "N.A.";
            }
            else
            {
                var ind = jobProperties.FindIndex(x => x.PropertyName == bookmark);
                if (ind != -1)
                    value = jobProperties[ind].PropertyValue;
                else
                    value = "N.A.";
            }

            return value;
        }

        /// <summary>
        /// Tool values ignore flangeId. Flange values index Flanges[flangeId], so they need a valid
        /// index. Unknown FTT names give "N.A.".
        /// </summary>
        private string GetFTTBookmarkValue(string fttBookmark, int flangeId)
        {
            switch (fttBookmark)
            {
                case "FTT_Tool_SN":
                    return TestingData.Tool.SerialNumber;
                case "FTT_Tool_Type":
                    return TestingData.Tool.Type;
                case "FTT_Tool_Mfg":
                    return TestingData.Tool.Manufacturer;
                case "FTT_Tool_Cal_Date":
                    // Formatted with the current culture's short date; a missing date gives
                    // "N.A.".
                    return TestingData.Tool.CalibrationDate.HasValue ? TestingData.Tool.CalibrationDate.Value.ToShortDateString() : "N.A.";
                case "FTT_Tool_Cal_Due_Date":
                    return TestingData.Tool.CalibrationDueDate.HasValue ? TestingData.Tool.CalibrationDueDate.Value.ToShortDateString() : "N.A.";
                case "FTT_Number_Of_Flanges":
                    return TestingData.Flanges.Count + "";
                case "FTT_Flange_Number":
                    // Shown one-based: flangeId 0 prints "1".
                    return (flangeId + 1) + "";
                case "FTT_Flange_Size":
                    return TestingData.Flanges[flangeId].FlangeSetup.Flange.Size;
                case "FTT_Flange_Pressure_Rating":
                    return TestingData.Flanges[flangeId].FlangeSetup.FlangePressureRating;
                case "FTT_Flange_Type":
                    return TestingData.Flanges[flangeId].FlangeSetup.FlangeType;
                case "FTT_Lube_Type":
                    return TestingData.Flanges[flangeId].FlangeSetup.Lubricant.Name;
                case "FTT_Number_Of_Bolts":
                    return TestingData.Flanges[flangeId].FlangeSetup.Flange.NumberOfBolts + "";
                case "FTT_Stud_Bolt_Size":
                    return TestingData.Flanges[flangeId].FlangeSetup.Bolt.Size;
                case "FTT_Hex_Nut_Size":
                    return TestingData.Flanges[flangeId].FlangeSetup.Bolt.NutSize;
                case "FTT_Bolt_Length":
                    return TestingData.Flanges[flangeId].FlangeSetup.BoltLength;
                case "FTT_Torque_Set_Point":
                    return TestingData.Flanges[flangeId].TorqueSetpoint + "";
                case "FTT_Torque_Overtight":
                    return TestingData.Flanges[flangeId].TorqueOvertight + "";
                case "FTT_Start_Time":
                    // An unset time prints "N.A." instead of the default DateTime.
                    return TestingData.Flanges[flangeId].StartTime != default ? TestingData.Flanges[flangeId].StartTime.ToString() : "N.A.";
                case "FTT_End_Time":
                    return TestingData.Flanges[flangeId].EndTime != default ? TestingData.Flanges[flangeId].EndTime.ToString() : "N.A.";
                default:
                    return "N.A.";
            }
        }

        /// <summary>
        /// Converts a logged grid into a Word table with one extra header row, so 3 data rows and 4
        /// columns give a 4×4 table. With removeIdColumn, the width shrinks by one and columns
        /// tagged "id" are skipped. Errors are logged and return null.
        /// </summary>
        private Word.WordDok.Table ConvertToWordDokTable(dmslib.ConvertDataGrid.DataGridProperties dataGridProperties, bool removeIdColumn = false)
        {
            try
            {
                Word.WordDok.Table t = removeIdColumn ? new Word.WordDok.Table(dataGridProperties.nrOfRows + 1, dataGridProperties.nrOfColumns - 1) :
                                                        new Word.WordDok.Table(dataGridProperties.nrOfRows + 1, dataGridProperties.nrOfColumns);

                // j is the destination column and advances only for copied columns, so a skipped
                // id column leaves no gap.
                int j = 0;
                for (int i = 0; i < dataGridProperties.nrOfColumns; i++)
                {
                    if (removeIdColumn && dataGridProperties.Columns[i].Tag == "id")
                        continue;

                    t.tags[j] = dataGridProperties.Columns[i].Tag;
                    t.columnWidths[j] = (float)dataGridProperties.Columns[i].Width;
                    t.dataHorizontalAlignments[j] = dataGridProperties.Columns[i].CellsHorizontalAlignment;
                    // Row 0 takes the column header; row k then takes source row k - 1.
                    for (int k = 0; k < dataGridProperties.nrOfRows + 1; k++)
                    {
                        if (k == 0)
                            t.cells[k, j] = dataGridProperties.Columns[i].Header;
                        else
                            t.cells[k, j] = dataGridProperties.Cells[k - 1, i];
                    }

                    j++;
                }

                return t;
            }
            catch (Exception ex)
            {
                dmslib.MyLog.Write(mainData, "ConvertToWordDokTable error " + ex.Message);
            }

            return null;

        }
    }
}
