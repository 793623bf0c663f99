/*
 * Lists recent torque-testing jobs with their report files, generates reports in the background,
 * and opens or copies the finished files. ReadJobs scans job folders on disk, keeps those dated
 * within the last month whose TestingData loads, notes existing .docx and .pdf reports, then drops
 * jobs the DB marks as having no data tables and refreshes names from it. GenerateReport starts a
 * report whose completion calls RefreshJobs, and one shared CancellationTokenSource lets the
 * cancel button and window closing stop the most recently started report.
 */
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
using TorqueTesting.models;
using dmslib;

namespace TorqueTesting
{
    /// <summary>
    /// Interaction logic for ReportsWindow.xaml
    /// </summary>
    public partial class ReportsWindow : Window
    {
        MainData mainData;
        readonly Settings settings;
        readonly dct.LngDictionary dictionary;
        public List<TestingAndReportData> Jobs { get; set; }
        public TestingData currentJob;
        GenerateReport report;
        CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Each report lives in a folder named by the job Id under this directory, as Id.docx and
        /// Id.pdf.
        /// </summary>
        private string ReportsDirectory => System.IO.Path.Combine(mainData.mainDirectoryPath, dmslib.Constants.JOBREPORT_MAINFOLDER, dmslib.Constants.JOBREPORT_REPORTSFOLDER);

        public ReportsWindow(MainData mainData, Settings settings, dct.LngDictionary dictionary, TestingData currentJob)
        {
            this.mainData = mainData;
            this.settings = settings;
            this.dictionary = dictionary;
            this.currentJob = currentJob;
            InitializeComponent();

            // Passing a currentJob starts its report immediately while the window opens.
            RefreshJobs();

            if (currentJob != null)
            {
                GenerateReport(currentJob);
            }
        }

        /// <summary>
        /// Clearing ItemsSource before reassigning forces the list view to rebind;
        /// Dispatcher.Invoke lets this be called from a non-UI thread.
        /// </summary>
        private void RefreshJobs()
        {
            Jobs = ReadJobs();
            Dispatcher.Invoke(() =>
            {
                LvJobs.ItemsSource = null;
                LvJobs.ItemsSource = Jobs;
            });
        }

        private List<TestingAndReportData> ReadJobs()
        {
            List<TestingAndReportData> list = new List<TestingAndReportData>();
            dmslib.DB db = new dmslib.DB(mainData);
            string path = Path.Combine(mainData.mainDirectoryPath, dmslib.Constants.TORQUE_TESTING_FOLDER, "Jobs");
            try
            {
                string[] jobs = Directory.GetDirectories(path);
                Array.Reverse(jobs);

                for (int i = 0; i < jobs.Length; i++)
                {
                    int year = 0;
                    int month = 0;
                    int day = 0;
                    string jobFoldername = Path.GetFileName(jobs[i]);
                    // Folder names must start with eight digits read as year, month and day; a
                    // name shorter than eight characters makes Substring throw, and an impossible
                    // date makes the DateTime constructor throw, either of which ends the whole
                    // scan in the catch below.
                    if (int.TryParse(jobFoldername.Substring(0, 4), out year) && int.TryParse(jobFoldername.Substring(4, 2), out month) && int.TryParse(jobFoldername.Substring(6, 2), out day))
                    {
                        DateTime date = new DateTime(year, month, day);
                        // Keeps folders dated less than one calendar month before now; a folder
                        // whose date plus one month has already passed is skipped.
                        if (date.AddMonths(1) > DateTime.Now)
                        {
                            string filepath = Path.Combine(path, jobs[i], "TestingData.json");
                            TestingData testingData = TestingData.Load(filepath);
                            // A job is listed only when its TestingData.json loads; the Doc and
                            // Pdf flags stay false when the matching file is absent.
                            if (testingData != null)
                            {
                                var data = new TestingAndReportData();
                                data.TestingData = testingData;

                                string filepathDoc = Path.Combine(ReportsDirectory, testingData.JobInfo.Id, testingData.JobInfo.Id + ".docx");
                                if (System.IO.File.Exists(filepathDoc))
                                {
                                    data.DocExists = true;
                                    data.DocFilepath = filepathDoc;
                                }
                                string filepatPdf = Path.Combine(ReportsDirectory, testingData.JobInfo.Id, testingData.JobInfo.Id + ".pdf");
                                if (System.IO.File.Exists(filepatPdf))
                                {
                                    data.PdfExists = true;
                                    data.PdfFilepath = filepatPdf;
                                }

                                list.Add(data);
                            }

                        }
                    }

                }
                if (list.Count > 0)
                {
                    // Walks backwards so RemoveAt does not shift entries still to be visited. A
                    // job whose DB record has no data tables is dropped; one with no DB record
                    // stays with its saved name.
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var jobInfo = db.ReadJobInfo(list[i].TestingData.JobInfo.Id);
                        if (jobInfo != null && !jobInfo.dataTablesExist)
                        {
                            list.RemoveAt(i);
                        }
                        else if (jobInfo != null)
                        {
                            list[i].TestingData.JobInfo.Name = jobInfo.name;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any exception the list gathered so far is returned; an exception during the
                // folder scan also skips the DB filtering step.
                dmslib.MyLog.Write(mainData, "ReadJobs error: " + ex.Message);
            }
            return list;
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            var item = (TestingAndReportData)LvJobs.SelectedItem;
            if (item == null) return;
            // An existing .docx brings up an overwrite prompt; without one, generation starts
            // directly.
            if (item.DocExists)
            {
                if (MessageBox.Show("Do you want to overwrite report", "Torque Testing", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    return;
                }
            }
            GenerateReport(item.TestingData);
        }

        private void GenerateReport(TestingData testingData)
        {
            // A fresh token source replaces the field on each call, so the cancel controls reach
            // only the latest report.
            cancellationTokenSource = new CancellationTokenSource();
            report = new GenerateReport(mainData, testingData, settings, dictionary, cancellationTokenSource.Token);
            report.ReportCompleted += Report_ReportCompleted;
            report.Start();
            GdReportProgress.DataContext = report;
        }

        private void Report_ReportCompleted(object sender, bool completed)
        {
            RefreshJobs();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            CancelReport();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void CancelReport()
        {
            if (MessageBox.Show("Do you want to cancel?", "Torque Testing", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                cancellationTokenSource?.Cancel();
            }
        }

        private void LblPdf_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var item = (TestingAndReportData)LvJobs.SelectedItem;
            if (item == null) return;
            if (item.PdfExists)
            {
                Process.Start(new ProcessStartInfo(item.PdfFilepath) { UseShellExecute = true });
            }
        }

        private void LblDoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var item = (TestingAndReportData)LvJobs.SelectedItem;
            if (item == null) return;
            if (item.DocExists)
            {
                Process.Start(new ProcessStartInfo(item.DocFilepath) { UseShellExecute = true });
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only a report still in progress prompts; No keeps the window open, Yes cancels the
            // token and lets it close.
            if (report?.ReportInProgress ?? false)
            {
                if (MessageBox.Show("Do you want cancel generating report and exit?", "Torque Testing", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                }
                else
                {
                    cancellationTokenSource?.Cancel();
                }
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            var item = (TestingAndReportData)LvJobs.SelectedItem;
            if (item == null) return;
            // File.Exists returns false for a null path, so a job with neither report file shows
            // the warning.
            if (!System.IO.File.Exists(item.DocFilepath) && !System.IO.File.Exists(item.PdfFilepath))
                MessageBox.Show("There are no files to export!", "Warning");
            else
            {
                System.Windows.Forms.FolderBrowserDialog fbdialog = new System.Windows.Forms.FolderBrowserDialog();
                fbdialog.ShowNewFolderButton = true;

                // The dialog starts at the first ready removable drive, if any; otherwise its own
                // default is used.
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                foreach (DriveInfo d in allDrives)
                {
                    if (d.IsReady == true && d.DriveType == DriveType.Removable)
                    {
                        fbdialog.SelectedPath = d.RootDirectory.FullName;
                        break;
                    }
                }

                if (fbdialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Files go into a subfolder named from the job name through ConvertJobName,
                    // created if needed, and existing copies there are overwritten.
                    var jobname = dmslib.JobReportSettings.ConvertJobName(item.TestingData.JobInfo.Name);
                    string directory = Path.Combine(fbdialog.SelectedPath, jobname);

                    if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

                    if (System.IO.File.Exists(item.DocFilepath)) System.IO.File.Copy(item.DocFilepath, Path.Combine(directory, Path.GetFileName(item.DocFilepath)), true);
                    if (System.IO.File.Exists(item.PdfFilepath)) System.IO.File.Copy(item.PdfFilepath, Path.Combine(directory, Path.GetFileName(item.PdfFilepath)), true);
                }
            }
        }
    }
}
