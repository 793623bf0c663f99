/*
 * Runs the wellbore replay and processing side of the main window. Start launches a background
 * thread that runs one session per pass. Each session snapshots the channel lists, resets the
 * wellbore model, recreates this unit's SQL tables and then polls the database for new rows. Each
 * sample is fed into the model, which is recalculated at a set interval, and the outputs are
 * queued as insert queries and flushed in batches. The settings dialogs (JobSettings,
 * ChooseChannels) talk to the loop through shared flags: inSettings pauses it, and overwriteData
 * or channelLists.listsChanged make it end the session and start a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.IO;
using System.Threading;
using System.Windows.Media.Media3D;
using System.Windows.Forms;

using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;
using dmslib;
using dct;

namespace WellboreView3D
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        #region Smooth
        /// <summary>
        /// Weighted running average: the old value carries weight filter and the new value weight
        /// one. For example, old 10, new 20 and filter 3 give (30 + 20) / 4 = 12.5. A filter of 0
        /// returns the new value unchanged.
        /// </summary>
        public float FilterValue(float oldValue, float newValue, float filter)
        {
            return (oldValue * filter + newValue) / (filter + 1);
        }

        /// <summary>
        /// With no previous array, the new value passes through unfiltered. Otherwise index must be
        /// a valid position in previousData.
        /// </summary>
        public float FilterValue(float[] previousData, int index, float newValue, float filter)
        {
            if (previousData == null)
                return newValue;
            return FilterValue(previousData[index], newValue, filter);
        }
        #endregion

        /// <summary>
        /// In JobSimulation mode, entries flagged pressureToOffset are first shifted by
        /// pressureOffset. Every value is then passed through WellboreCalc.CheckIfValidValue. The
        /// result is written back into the caller's array through ref and also into a new output
        /// array of the same length. The output array is kept in the previousDataToSql field.
        /// </summary>
        private void CheckGenDataAndConvert(ref DataToSqlType[] dataToSqlIn, out float[] dataToSqlOut, float pressureOffset)
        {
            dataToSqlOut = new float[dataToSqlIn.Length];
            for (int i = 0; i < dataToSqlIn.Length; i++)
            {
                if (mode == Modes.JobSimulation)
                {
                    if (dataToSqlIn[i].pressureToOffset)
                        dataToSqlIn[i].value += pressureOffset;
                }
                dataToSqlIn[i].value = WellboreCalc.CheckIfValidValue(dataToSqlIn[i].value);
                dataToSqlOut[i] = dataToSqlIn[i].value;
            }
            previousDataToSql = dataToSqlOut;
        }

        /// <summary>
        /// A failed conversion yields 0, so callers cannot tell it apart from a real zero.
        /// </summary>
        private float ConvertValue(double valueIn, string unitIn, string unitOut)
        {
            if (unitConverter.TryCalculateValue(valueIn, unitIn, unitOut, out double ret))
                return (float)ret;
            return 0;
        }

        private string PrepareSQLQuery(DB db, string dataTableName, DateTime dateTime, float[] dataToSql, string[] channelNames)
        {
            // Builds the insert text through the DB instance; nothing is executed here.
            string query = db.PrepareSQLInsertQuery(dataTableName, dateTime, dataToSql, channelNames);
            return query;
        }

        /// <summary>
        /// Gives the selected job and unit fresh tables: an existing channel table and data table
        /// are dropped and recreated, so any earlier data for this job and unit is lost. The
        /// channel table gets one row per entry of channelLists.toSaveInDatabase. The unit is
        /// registered in the job's unit list if it is not already there. The method returns false
        /// at the first database step that fails, and the remaining steps are skipped.
        /// selectedDbIndex and selectedJobIndex must point at a valid job.
        /// </summary>
        private bool PrepareDatabase(out string dataTableName)
        {
            string connectionString = DB.GetConnectionString(mainData);
            DB db = new DB(connectionString, mainData);
            string jobIdentifier = dbList[selectedDbIndex].jobList[selectedJobIndex].identifier;
            string unitIdentifier = GetUnitId();
            string unitName = GetUnitName();
            bool dataTableExist = false;
            bool channelTableExist = false;
            // check if tables exists -> if exist remove

            string dataTableNameTemp = DB.GetDataTableName(jobIdentifier, unitIdentifier);
            // The out parameter is set before any database call, so it holds the table name even
            // on the failure returns.
            dataTableName = dataTableNameTemp;
            string channelTableNameTemp = DB.GetChannelTableName(jobIdentifier, unitIdentifier);
            if (!db.CheckIfTableExists(channelTableNameTemp, ref channelTableExist)) return false;
            if (channelTableExist)
            {
                if (!db.RemoveTable(channelTableNameTemp)) return false;
                channelTableExist = false;
            }
            // The flag is cleared after a successful drop, so this create branch runs on every
            // path that reaches it.
            if (!channelTableExist)
            {
                if (!db.CreateChannelTable(jobIdentifier, unitIdentifier)) return false;
                foreach (var i in channelLists.toSaveInDatabase)
                {
                    if (!db.InsertIntoChannelNamesTable(jobIdentifier, unitIdentifier, i)) return false;
                }
            }

            // Same drop-and-recreate sequence as for the channel table, now for the data table.
            // Its columns come from the same save list used for the channel names.
            if (!db.CheckIfTableExists(dataTableNameTemp, ref dataTableExist)) return false;
            if (dataTableExist)
            {
                if (!db.RemoveTable(dataTableNameTemp)) return false;
                dataTableExist = false;
            }
            if (!dataTableExist)
            {
                if (!db.CreateDataTable(jobIdentifier, unitIdentifier, channelLists.toSaveInDatabase))
                    return false;
            }

            List<UnitType> unitList = db.ReadUnitList(jobIdentifier, dictionary);
            // Units are matched on their connection value against this unit's identifier. A new
            // entry is added with an empty channel-list file name.
            if (!unitList.Exists(x => x.connection == unitIdentifier))
            {
                UnitListType ut = new UnitListType() { id = unitIdentifier, name = unitName, channelListFilename = "" };
                if (!db.InsertIntoUnitListTable(jobIdentifier, ut)) return false;
            }
            return true;
        }

        // returns max value of the ids, if list is empty, returns -1
        private int GetTheHighestValue(List<int> ids)
        {
            // The start value -1 is also returned when every id is negative. For example, [3, 7,
            // 5] gives 7.
            int idMax = -1;
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] > idMax)
                    idMax = ids[i];
            }
            return idMax;
        }

        // returns min value of the ids
        private int GetTheLowestValue(List<int> ids)
        {
            // The first element is read directly, so an empty list throws. Start checks for a null
            // or empty list before calling this.
            int idMin = ids[0];
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] < idMin)
                    idMin = ids[i];
            }
            return idMin;
        }

        /// <summary>
        /// The worker runs as a background thread, so it does not keep the process alive on exit.
        /// The outer loop is one session per pass and ends only when programClosed is set. The
        /// inner loop polls SQL and breaks back to the outer loop when channel lists change, when
        /// an overwrite is requested, or when the source rows disappear after data had been seen.
        /// </summary>
        private void Start()
        {
            Thread mThread = new Thread(new ThreadStart(() =>
            {
                channelLists.listsChanged = true;
                while (!programClosed)
                {
                    // Set once any channel reports a row id. After that, a max id of -1 means the
                    // source data was cleared and the session restarts.
                    bool initFluidWasSet = false;
                    MyLog.Write(mainData, "Start");
                    DB db = new DB(mainData);
                    string dataTableName = "";
                    // The read and concentration lists are rebuilt from the current settings at
                    // the start of each session. The wellbore records are then cleared for the new
                    // concentration count.
                    channelLists.toReadFromDatabase = Serialization.CopyObject<List<ChannelViewType>>(ldData.channelList);
                    channelLists.concentrations = Serialization.CopyObject<List<ChannelViewType>>(concentrationsTemp);
                    PrepareChannelLists();
                    wellboreData.ClearRecords(channelLists.concentrations.Count);
                    // Controls can only be touched on the UI thread. Invoke blocks the worker
                    // until the combo box, the view and the initial colors are set up.
                    Dispatcher.Invoke(() =>
                    {
                        LoadPumpingSchedule();
                        cbConcentrationChannel.Items.Clear();
                        foreach (var i in channelLists.concentrations)
                        {
                            cbConcentrationChannel.Items.Add(i.channelNameUser);
                        }
                        cbConcentrationChannel.SelectedIndex = 0;
                        PrepareView();
                        wellboreView.ClearAnnotation();
                        wellboreView.SetInitColors(true);

                    });
                    Thread.Sleep(10);
                    Dispatcher.Invoke(() => { RefreshColorBars(); });
                    // These locals are null at the start of each session. A null previousDataToSql
                    // forces a recalculation on the first processed sample. A null maxDataToSql
                    // makes the first output be written as a single row with no interpolation.
                    float[] previousDataToSql = null;
                    float[] maxDataToSql = null;
                    // Column names follow the order of toSaveInDatabase, which must match the
                    // order of values in each output record.
                    string[] channelNames = new string[channelLists.toSaveInDatabase.Count];
                    for (int i = 0; i < channelLists.toSaveInDatabase.Count; i++)
                        channelNames[i] = channelLists.toSaveInDatabase[i].name;


                    // The initial fluid is loaded into the model only when one is configured.
                    if (jobData.Constants.WellboreInitialFluid != null)
                    {
                        wellboreData.InitialFluid(jobData.Constants.WellboreInitialFluid);
                    }

                    // The list is always empty here, so it is filled with one start id of 0 per
                    // read channel. ids[0] is later compared with minId to decide whether reading
                    // has caught up.
                    List<int> ids = new List<int>();
                    if (ids.Count == 0)
                    {
                        for (int i = 0; i < channelLists.toReadFromDatabase.Count; i++)
                            ids.Add(0);
                    }

                    // id is the index in dataFromSqlExt of the next buffered sample to process.
                    int maxId = 0;
                    int id = 0;
                    dataFromSqlExt.Clear();
                    dataToWriteToSQL.Clear();
                    // Job parameters and the pumping schedule are written before the output tables
                    // are prepared.
                    WriteJobDataToSQL();
                    // On failure, the flags are cleared and an error box is shown from this worker
                    // thread. The worker then waits until the program closes, the lists change or
                    // an overwrite is requested, and continue starts a new session.
                    if (!PrepareDatabase(out dataTableName))
                    {
                        MyLog.Write(mainData, "Prepare database error");
                        channelLists.listsChanged = false;
                        overwriteData = false;
                        MessageBox.Show("Prepare database error", "Error");
                        while (!programClosed && !channelLists.listsChanged && !overwriteData)
                            Thread.Sleep(500);
                        continue;
                    }
                    channelLists.listsChanged = false;
                    overwriteData = false;
                    pumpingScheduleStarted = false;
                    // firstTime holds the value of data[0] from the last sample before pumping
                    // started. Later samples have it subtracted so their data[0] is relative.
                    float firstTime = 0;
                    while (!programClosed)
                    {
                        // While a settings dialog is open, the loop idles in 10 ms steps and does
                        // no reading or writing.
                        if (!inSettings)
                        {
                            if (channelLists.listsChanged || overwriteData)
                            {
                                break;
                            }
                            // If id points past the end of the buffer, processing restarts from
                            // the first sample.
                            if (id > dataFromSqlExt.Count)
                                id = 0;
                            // read data from sql
                            // read max id from channels
                            if (db.TryReadTopIdsAllChannels(channelLists.toReadFromDatabase, out List<int> tempIds))
                            {
                                maxId = GetTheHighestValue(tempIds);
                                if (maxId == -1)
                                {
                                    if (initFluidWasSet)
                                    {
                                        MyLog.Write(mainData, "Clear data");
                                        break;
                                    }
                                }
                                else
                                    initFluidWasSet = true;
                            }


                            // With no ids the pass is skipped after 10 ms. This also keeps
                            // GetTheLowestValue from seeing an empty list.
                            if (tempIds == null || tempIds.Count == 0)
                            {
                                Thread.Sleep(10);
                                continue;
                            }
                            // minId is the lowest of the channels' top ids, the row up to which
                            // all channels have data.
                            int minId = GetTheLowestValue(tempIds);
                            if (maxId > 0)
                            {
                                int tempRowNumbers = minId;
                                // Each read stops at most 10000 rows past ids[0]. For example,
                                // ids[0] = 0 and minId = 25000 give a limit of 10000, and the rest
                                // is read on later passes.
                                if (tempRowNumbers - ids[0] > 10000)
                                {
                                    tempRowNumbers = ids[0] + 10000;
                                }
                                bool dataWasRead = false;
                                if (db.ReadDataAllChannelsIndependent(ids, channelLists.toReadFromDatabase, useModifiedData, tempRowNumbers, out dataWasRead, out List<List<DB.DataPoint>> dataPointsOut))
                                {
                                    if (dataWasRead)
                                    {
                                        // Turns the per-channel lists into one row per sample. The
                                        // row count and timestamp come from channel 0, and every
                                        // channel is indexed with the same j.
                                        for (int j = 0; j < dataPointsOut[0].Count; j++)
                                        {
                                            float[] tempData = new float[channelLists.toReadFromDatabase.Count];
                                            for (int k = 0; k < dataPointsOut.Count; k++)
                                            {
                                                tempData[k] = dataPointsOut[k][j].value;
                                            }
                                            dataFromSqlExt.Add(new dataFromSqlType()
                                            {
                                                dateTime = dataPointsOut[0][j].dateTime,
                                                data = tempData
                                            });
                                        }
                                    }
                                }
                            }

                            // Processes every buffered sample from id onward. id is advanced
                            // before the break check, so a sample interrupted by a change is still
                            // counted as consumed.
                            if (id < dataFromSqlExt.Count)
                            {
                                // Counts the samples since the last output row. This count sets
                                // how many interpolated rows are written at the next
                                // recalculation.
                                int numberOfZeros = 0;
                                for (int i = id; i < dataFromSqlExt.Count; i++)
                                {
                                    id++;
                                    if (channelLists.listsChanged || overwriteData)
                                    {
                                        break;
                                    }
                                    // The model is locked while the sample is turned into an input
                                    // record and added. The three state values are copied out,
                                    // updated through ref by GenerateInputRecord, and passed to
                                    // AddRecord.
                                    lock (wellboreData)
                                    {
                                        double dischargeFlowRate = wellboreData.dischargeFlowRate;
                                        double surfacePressure = wellboreData.surfacePressure;
                                        double annulusPressure = wellboreData.annulusPressure;

                                        // Without schedule-driven stages, pumping counts as
                                        // started at the first sample whose data[1] is above 0.
                                        // For example, data[0] of 100, 101, 102 with data[1] of 0,
                                        // 0, 5 leaves firstTime at 101, and the third sample's
                                        // data[0] becomes 1. The shift is made in the buffer
                                        // itself, so the next sample's previous record already
                                        // holds the shifted time.
                                        if (!ldData.bottomHoleSettings.StageFromPumpingSchedule)
                                        {
                                            if (dataFromSqlExt[i].data[1] > 0)
                                                pumpingScheduleStarted = true;
                                            if (!pumpingScheduleStarted) firstTime = dataFromSqlExt[i].data[0];
                                            if (pumpingScheduleStarted)
                                                dataFromSqlExt[i].data[0] -= firstTime;

                                        }
                                        else
                                            pumpingScheduleStarted = true;

                                        if (pumpingScheduleStarted)
                                        {
                                            // The first buffered sample has no predecessor, so no
                                            // previous sample and no current record are passed.
                                            if (i == 0)
                                            {
                                                WellboreData.InputRecord record = GenerateInputRecord(dataFromSqlExt[i], null, unitConverter, null, ref dischargeFlowRate, ref surfacePressure, ref annulusPressure);
                                                wellboreData.AddRecord(record, dischargeFlowRate, surfacePressure, annulusPressure, false);
                                            }
                                            else
                                            {
                                                // Later samples pass the previous buffered sample,
                                                // plus the last record in the surface volume buffer
                                                // when one exists.
                                                if (wellboreData.SurfaceVolumeBuffer.InputRecords.Count > 0)
                                                {
                                                    var current = wellboreData.SurfaceVolumeBuffer.InputRecords.Last();
                                                    WellboreData.InputRecord record = GenerateInputRecord(dataFromSqlExt[i], dataFromSqlExt[i - 1], unitConverter, current, ref dischargeFlowRate, ref surfacePressure, ref annulusPressure);
                                                    wellboreData.AddRecord(record, dischargeFlowRate, surfacePressure, annulusPressure, false);
                                                }
                                                else
                                                {
                                                    WellboreData.InputRecord record = GenerateInputRecord(dataFromSqlExt[i], dataFromSqlExt[i - 1], unitConverter, null, ref dischargeFlowRate, ref surfacePressure, ref annulusPressure);
                                                    wellboreData.AddRecord(record, dischargeFlowRate, surfacePressure, annulusPressure, false);
                                                }
                                            }
                                        }
                                    }
                                    numberOfZeros++;
                                    // A recalculation happens on the first output, on each of the
                                    // last two buffered samples (i + 3 > Count), and whenever i is
                                    // a multiple of RecalculationResolution. For example,
                                    // resolution 10 and 25 samples give recalculations at i = 0,
                                    // 10, 20, 23 and 24.
                                    if (previousDataToSql == null || (i + 3 > dataFromSqlExt.Count) || (i % ldData.bottomHoleSettings.RecalculationResolution) == 0)
                                    {
                                        wellboreData.UpdateWellboreData();

                                        // lastSQLRecord holds the latest output and its time.
                                        // GenerateOutputRecord receives the previous output and
                                        // the time span since then. Updates after the first are
                                        // made under a lock on the record.
                                        if (lastSQLRecord == null)
                                        {
                                            previousDataToSql = GenerateOutputRecord(null, null, null);
                                            lastSQLRecord = new RecordType() { dateTime = dataFromSqlExt[i].dateTime, data = previousDataToSql };
                                        }
                                        else
                                        {
                                            previousDataToSql = GenerateOutputRecord(lastSQLRecord.data, lastSQLRecord.dateTime, dataFromSqlExt[i].dateTime);
                                            lock (lastSQLRecord)
                                            {
                                                lastSQLRecord.dateTime = dataFromSqlExt[i].dateTime;
                                                lastSQLRecord.data = previousDataToSql;
                                            }
                                        }

                                        // The samples skipped since the last output are filled by
                                        // interpolating from maxDataToSql to the new output. Their
                                        // timestamps are the last modifiedData.Count samples
                                        // ending at i. For example, with a count of 3, rows are
                                        // stamped with samples i-2, i-1 and i.
                                        if (maxDataToSql != null)
                                        {
                                            List<float[]> modifiedData = ModifyDataForSql(numberOfZeros, maxDataToSql, previousDataToSql);
                                            numberOfZeros = 0;

                                            for (int j = 0; j < modifiedData.Count; j++)
                                            {
                                                string query = PrepareSQLQuery(db, dataTableName, dataFromSqlExt[i - (modifiedData.Count - 1) + j].dateTime, modifiedData[j], channelNames);
                                                dataToWriteToSQL.Add(query);
                                            }
                                        }
                                        else
                                        {
                                            // The first output of a session has nothing to
                                            // interpolate from, so it is written once at sample i.
                                            string query = PrepareSQLQuery(db, dataTableName, dataFromSqlExt[i].dateTime, previousDataToSql, channelNames);
                                            dataToWriteToSQL.Add(query);
                                            numberOfZeros = 0;
                                        }
                                        // The new output is copied element by element into its own
                                        // array, which becomes the start point for the next
                                        // interpolation.
                                        if (maxDataToSql == null)
                                            maxDataToSql = new float[previousDataToSql.Length];
                                        for (int j = 0; j < maxDataToSql.Length; j++)
                                            maxDataToSql[j] = previousDataToSql[j];
                                        wellboreView.RefreshView();
                                    }
                                    // replayDelay adds a pause after each sample to slow the
                                    // replay.
                                    if (replayDelay > 0)
                                        Thread.Sleep(replayDelay);
                                }
                            }
                            // Queued queries are flushed only once reading has caught up with
                            // minId. Until then the loop keeps reading after a 10 ms pause.
                            if (ids[0] >= minId)
                            {
                                if ((dataToWriteToSQL.Count > 0) && !channelLists.listsChanged && !overwriteData)
                                {
                                    // The saving progress bar appears only when more than 10
                                    // queries are pending. Its value is the buffer size minus the
                                    // pending count.
                                    if (dataToWriteToSQL.Count > 10)
                                    {
                                        Dispatcher.Invoke(() =>
                                        {
                                            pbSaving.Maximum = dataFromSqlExt.Count;
                                            pbSaving.Value = dataFromSqlExt.Count - dataToWriteToSQL.Count;
                                            gdSaving.Visibility = System.Windows.Visibility.Visible;
                                        });
                                    }
                                    string jobIdentifier = dbList[selectedDbIndex].jobList[selectedJobIndex].identifier;
                                    // Every flush also appends an update query for each pumping
                                    // schedule stage.
                                    for (int i = 0; i < jobData.PumpingSchedule.Schedule.Count; i++)
                                    {
                                        dataToWriteToSQL.Add(jobData.PumpingSchedule.PrepareSQLUpdateQuery(jobIdentifier, jobData.PumpingSchedule.Schedule[i]));
                                    }

                                    // ExecuteQueries reports how many queries ran. Those are
                                    // removed from the front, and the rest are retried on the next
                                    // pass. The saving overlay is hidden once the queue is empty.
                                    int n = db.ExecuteQueries(dataToWriteToSQL, 0, 500);
                                    if (n > 0)
                                        dataToWriteToSQL.RemoveRange(0, n);
                                    if (!(dataToWriteToSQL.Count > 0))
                                    {
                                        Dispatcher.Invoke(() =>
                                        {
                                            gdSaving.Visibility = System.Windows.Visibility.Collapsed;
                                        });
                                    }
                                    Thread.Sleep(1);
                                }


                                else
                                {
                                    // With nothing left to write, the job record is checked. A
                                    // stop time other than the default DateTime logs the events
                                    // and then blocks the worker until an overwrite is requested.
                                    JobType jobType = db.ReadJobInfo(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier);
                                    if (jobType.stopJob != new DateTime())
                                    {
                                        AddEvents(jobType.stopJob);                                        
                                        while (!overwriteData)
                                            Thread.Sleep(500);
                                    }
                                    Thread.Sleep(500);
                                    // Without a valid license, the worker also blocks here until
                                    // an overwrite is requested.
                                    if (!licStatus.valid)
                                    {
                                        // wait until the lic file is correct
                                        while (!overwriteData)
                                            Thread.Sleep(500);
                                    }
                                }


                            }
                            else
                                Thread.Sleep(10);
                        }
                        else
                            Thread.Sleep(10);
                    } // while (!programClosed)
                    // Logged at the end of each session, before the outer loop starts the next one
                    // or exits.
                    MyLog.Write(mainData, "End");
                }
            }));
            mThread.IsBackground = true;
            mThread.Start();
        }

        /// <summary>
        /// Produces numberOfRecords rows on a straight line from previousRecord to currentRecord,
        /// ending exactly at currentRecord. Element 0 is copied from the current record and is not
        /// interpolated. For example, a value going from 10 to 20 over 4 records gives 12.5, 15,
        /// 17.5 and 20. A count of 1 returns the current array itself, and 0 returns an empty list.
        /// </summary>
        private List<float[]> ModifyDataForSql(int numberOfRecords, float[] previousRecord, float[] currentRecord)
        {
            List<float[]> ret = new List<float[]>();
            if (numberOfRecords == 1)
            {
                ret.Add(currentRecord);
                return ret;
            }
            for (int i = 0; i < numberOfRecords; i++)
            {
                float[] temp = new float[previousRecord.Length];
                temp[0] = currentRecord[0];
                for (int j = 1; j < previousRecord.Length; j++)
                {
                    // The row length comes from previousRecord, so currentRecord must be at least
                    // as long.
                    temp[j] = previousRecord[j] + ((float)(i + 1) / (float)numberOfRecords) * (currentRecord[j] - previousRecord[j]);
                }
                ret.Add(temp);
            }
            return ret;
        }

        private void ChangeZone(int newZone)
        {
            // The zone change runs on the UI thread with view refresh stopped. This keeps the view
            // from redrawing while the model and view switch zones.
            Dispatcher.Invoke(() =>
            {
                wellboreView.RefreshViewStop();
                wellboreData.ChangeZone(newZone);
                wellboreView.ChangeZone();
                wellboreView.RefreshView();
            });
        }

        // calculate proppant concentration during this sampling time
        private double GetProppantConcInSlurry(
            MainWindow.dataFromSqlType sqlData,
            MainWindow.dataFromSqlType previousSqlData,
            int dischargeChannelIndex,
            dmslib.UnitConverter unitConverter,
            double propConc,
            double SG)
        {
            // Returns 0 when there is no previous sample, when either discharge reading cannot be
            // converted to CALC_VOLUME_UNIT, or when the discharge volume has not grown. Otherwise
            // the volume added in this interval goes to WellboreCalc.ProppantConcInSlurry together
            // with propConc and SG.
            if (previousSqlData == null)
                return 0;
            if (!unitConverter.TryCalculateValue(sqlData.data[dischargeChannelIndex], channelLists.toReadFromDatabase[dischargeChannelIndex].channelUnitName, dmslib.BottomHoleSettings.Units.CALC_VOLUME_UNIT, out double volumeMaster))
                return 0;
            if (!unitConverter.TryCalculateValue(previousSqlData.data[dischargeChannelIndex], channelLists.toReadFromDatabase[dischargeChannelIndex].channelUnitName, dmslib.BottomHoleSettings.Units.CALC_VOLUME_UNIT, out double volumePrevious))
                return 0;
            if (volumeMaster <= volumePrevious)
                return 0;

            return dmslib.WellboreCalc.ProppantConcInSlurry(volumeMaster - volumePrevious, propConc, SG);
        }

        /// <summary>
        /// Concentration is the proppant weight added divided by the discharge volume added, in
        /// CALC_WEIGHT per CALC_VOLUME_UNIT. For example, weight going from 1000 to 1600 while
        /// volume goes from 20 to 23 gives 600 / 3 = 200. The result is 0 if either total failed to
        /// convert or did not increase. Source units are taken from the channel at the same index
        /// in toReadFromDatabase.
        /// </summary>
        private double GetProppantConcInSlurry(
            MainWindow.dataFromSqlType sqlData,
            MainWindow.dataFromSqlType previousSqlData,
            int dischargeChannelIndex,
            int proppantTotalChannelIndex,
            dmslib.UnitConverter unitConverter)
        {
            if (previousSqlData == null)
                return 0;
            if (!unitConverter.TryCalculateValue(sqlData.data[dischargeChannelIndex], channelLists.toReadFromDatabase[dischargeChannelIndex].channelUnitName, dmslib.BottomHoleSettings.Units.CALC_VOLUME_UNIT, out double volumeMaster))
                return 0;
            if (!unitConverter.TryCalculateValue(previousSqlData.data[dischargeChannelIndex], channelLists.toReadFromDatabase[dischargeChannelIndex].channelUnitName, dmslib.BottomHoleSettings.Units.CALC_VOLUME_UNIT, out double volumePrevious))
                return 0;
            if (volumeMaster <= volumePrevious)
                return 0;

            if (!unitConverter.TryCalculateValue(sqlData.data[proppantTotalChannelIndex], channelLists.toReadFromDatabase[proppantTotalChannelIndex].channelUnitName, dmslib.BottomHoleSettings.Units.CALC_WEIGHT, out double weightMaster))
                return 0;
            if (!unitConverter.TryCalculateValue(previousSqlData.data[proppantTotalChannelIndex], channelLists.toReadFromDatabase[proppantTotalChannelIndex].channelUnitName, dmslib.BottomHoleSettings.Units.CALC_WEIGHT, out double weightPrevious))
                return 0;
            if (weightMaster <= weightPrevious)
                return 0;

            return (weightMaster - weightPrevious) / (volumeMaster - volumePrevious);
        }

        private ChannelType FindChannelOriginInDbList(ChannelViewType channel)
        {
            // The selected job's unit list and the unit's channel list are loaded from the server
            // on first use and stored in dbList. An empty result is fetched again on the next
            // call. The lookup matches the unit by connection and the channel by name, and returns
            // null if either is missing.
            int unitIndex;
            if (dbList[selectedDbIndex].jobList[selectedJobIndex].unitList.Count == 0)
            {
                //read unit list
                string connectionString = DB.CreateConnectionString(dbList[selectedDbIndex].ip, mainData.SQLServerName, mainData.SQLAdminName, mainData.SQLAdminPassword);
                DB db = new DB(connectionString, mainData);
                dbList[selectedDbIndex].jobList[selectedJobIndex].unitList = db.ReadUnitList(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, dictionary);
            }
            // find unit index
            unitIndex = dbList[selectedDbIndex].jobList[selectedJobIndex].unitList.FindIndex(x => x.connection == channel.unitConnection);
            if (unitIndex == -1)
                return null;

            if (dbList[selectedDbIndex].jobList[selectedJobIndex].unitList[unitIndex].channelList.Count == 0)
            {
                // read channel list
                string connectionString = DB.CreateConnectionString(dbList[selectedDbIndex].ip, mainData.SQLServerName, mainData.SQLAdminName, mainData.SQLAdminPassword);
                DB db = new DB(connectionString, mainData);
                dbList[selectedDbIndex].jobList[selectedJobIndex].unitList[unitIndex].channelList = db.ReadChannelList(dbList[selectedDbIndex].jobList[selectedJobIndex].identifier, dbList[selectedDbIndex].jobList[selectedJobIndex].unitList[unitIndex].connection, dictionary, false);
            }
            int channelIndex = dbList[selectedDbIndex].jobList[selectedJobIndex].unitList[unitIndex].channelList.FindIndex(x => x.name == channel.channelName);
            if (channelIndex == -1)
                return null;

            return dbList[selectedDbIndex].jobList[selectedJobIndex].unitList[unitIndex].channelList[channelIndex];
        }

        /// <summary>
        /// Opens the job settings dialog. inSettings pauses the processing loop while it is open.
        /// The dialog returns the new jobData and the selected server and job indices. If it
        /// reports jobSettingsChanged, the stages are updated from the model's current stage and
        /// the schedule is reloaded. Otherwise overwriteData restarts the session and the model is
        /// rebuilt: BHC uses the injection zone, other modes use the zone of the first schedule
        /// stage. A cancelled dialog returns false.
        /// </summary>
        private bool JobSettings(bool firstStart = false)
        {
            var selectedConfiguration = 0;
            if (jobData == null)
                jobData = new JobData();

            if (jobData.PumpingSchedule == null)
            {
                DB db = new DB(mainData);
                jobData.PumpingSchedule = new PumpingScheduleType(db);
            }
            serverList = DB.GetServerList(Environment.MachineName, primaryServer, secondaryServer, serverIpList, mainData.SQLServerName);
            JobSettings modal = new JobSettings(mainData, ldData, jobData, dictionary, mode, ref dbList, serverList, selectedDbIndex, selectedJobIndex, !licStatus.valid, selectedConfiguration);
            // The owner is set only once this window is loaded, since the dialog can be shown
            // during first start.
            if (IsLoaded)
                modal.Owner = this;
            inSettings = true;
            int wellboreStage = 0;
            if (wellboreData != null)
                wellboreStage = wellboreData.actualStage;
            if (modal.ShowWindow(firstStart, wellboreStage, out jobData, out selectedDbIndex, out selectedJobIndex, out bool jobSettingsChanged))
            {
                if (jobSettingsChanged)
                {
                    string jobIdentifier = dbList[selectedDbIndex].jobList[selectedJobIndex].identifier;
                    jobData.PumpingSchedule.UpdateStages(wellboreStage, jobIdentifier);
                    LoadPumpingSchedule();
                }
                else
                {
                    overwriteData = true;
                    // temporary
                    if (mode == Modes.BHC)
                        wellboreData = new WellboreData(jobData.WellParameters, jobData.Constants.BHCInjectionZone, jobData.Constants.SurfaceLineVolume, jobData.Constants.PumpingMode);
                    else
                        wellboreData = new WellboreData(jobData.WellParameters, jobData.PumpingSchedule.Schedule[0].Zone, jobData.Constants.SurfaceLineVolume, jobData.Constants.PumpingMode);
                }
                inSettings = false;
                return true;
            }
            else
            {
                inSettings = false;
                return false;
            }
        }

        /// <summary>
        /// Opens the channel selection dialog, with inSettings pausing the loop while it is open.
        /// On OK, a settings change (or the first run, when concentrationsTemp is still null)
        /// stores the concentration list, saves the settings and sets overwriteData. listsChanged
        /// is set only for a real settings change. Either flag ends the current session in Start.
        /// </summary>
        private bool ChooseChannels(out bool settingsChanged)
        {
            // With no known servers, the local machine is added with the job list read from the
            // default database connection.
            if (dbList.Count == 0)
            {
                DB db = new DB(mainData);
                dbList.Add(new DatabaseType() { ip = Environment.MachineName, port = mainData.SQLServerName, jobList = db.ReadJobList() });
            }
            // If nothing is selected yet, a default is chosen. With a valid license, the first job
            // is used unless it is a simulation job, in which case nothing is selected. Without a
            // license, the last job is taken when its id is 1, and otherwise the first job.
            if (selectedDbIndex == -1 || selectedJobIndex == -1)
            {
                if (dbList.Count > 0)
                {
                    if (dbList[0].jobList.Count > 0)
                    {
                        if (licStatus.valid)
                        {
                            if (!dbList[0].jobList[0].isJobSimulation)
                            {
                                selectedDbIndex = 0;
                                selectedJobIndex = 0;
                            }
                        }
                        else
                        {
                            if (dbList[0].jobList.Last().id == 1)
                            {
                                selectedDbIndex = 0;
                                selectedJobIndex = dbList[0].jobList.Count - 1;
                            }
                            else
                            {
                                selectedDbIndex = 0;
                                selectedJobIndex = 0;
                            }
                        }
                    }
                }
            }
            serverList = DB.GetServerList(Environment.MachineName, primaryServer, secondaryServer, serverIpList, mainData.SQLServerName);
            SelectChannels modal = new SelectChannels(dbList, ldData, mainData, serverList, selectedDbIndex, selectedJobIndex, useModifiedData, dictionary, mode, !licStatus.valid, unitConverter);
            modal.Owner = this;
            inSettings = true;

            if (modal.ShowWindow(out selectedDbIndex, out selectedJobIndex, out useModifiedData, out settingsChanged, out List<ChannelViewType> concentrationsOut))
            {
                if (settingsChanged || concentrationsTemp == null)
                {
                    concentrationsTemp = concentrationsOut;
                    channelLists.listsChanged = settingsChanged;
                    SaveSettings();
                    overwriteData = true;
                }
                inSettings = false;
                return true;
            }
            else
            {
                inSettings = false;
                return false;
            }
        }

        /// <summary>
        /// Does nothing until a server and job are selected. It writes the well parameters, then in
        /// BHP and JobSimulation modes clears each stage's current data and saves the pumping
        /// schedule with a display unit per channel. Finally it writes the job properties built by
        /// CreateProperties.
        /// </summary>
        private void WriteJobDataToSQL()
        {
            if (selectedDbIndex == -1)
                return;
            if (selectedJobIndex == -1)
                return;
            string jobIdentifier = dbList[selectedDbIndex].jobList[selectedJobIndex].identifier;
            DB db = new DB(mainData);

            db.WriteWellParameters(jobIdentifier, jobData.WellParameters);
            if (mode == Modes.BHP || mode == Modes.JobSimulation)
            {
                if (jobData.PumpingSchedule != null)
                {
                    // Change ChannellistSettings to new configuration in project
                    for (int i = 0; i < jobData.PumpingSchedule.Schedule.Count; i++)
                        jobData.PumpingSchedule.Schedule[i].ClearCurrentData();
                    List<PumpingScheduleType.ChannelIntType> channelListSettings = null;
                    string pscConfig = System.IO.Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, "psc.cfg");
                    // This local ldData is the one read from psc.cfg, not the window's ldData
                    // field.
                    LDData ldData = null;
                    if (File.Exists(pscConfig))
                        ldData = Serialization.DeserializeObject<LDData>(pscConfig);
                    if (ldData != null)
                    {
                        if (ldData.pumpingScheduleSettings != null)
                        {
                            if (ldData.pumpingScheduleSettings.ChannelListSettings != null)
                            {
                                if (ldData.pumpingScheduleSettings.ChannelListSettings.Count > 0)
                                {
                                    // Channels are matched by name with the file's settings.
                                    // Matched channels take the file's selected unit, and the
                                    // others keep what GetChannelList returned.
                                    channelListSettings = PumpingScheduleType.GetChannelList(jobData.PumpingSchedule.Schedule[0]);
                                    // find used channels name in wv
                                    for (int i = 0; i < channelListSettings.Count; i++)
                                    {
                                        int index = ldData.pumpingScheduleSettings.ChannelListSettings.FindIndex(x => x.name == channelListSettings[i].name);
                                        if (index == -1)
                                            continue;
                                        channelListSettings[i].selectedUnit = ldData.pumpingScheduleSettings.ChannelListSettings[index].selectedUnit;
                                    }
                                }
                            }
                        }
                    }
                    // When the file is absent or has no channel settings, each channel gets its
                    // converter's default unit for its physical size. A channel whose unit the
                    // converter does not know keeps that unit.
                    if (channelListSettings == null)
                    {
                        channelListSettings = PumpingScheduleType.GetChannelList(jobData.PumpingSchedule.Schedule[0]);
                        for (int i = 0; i < channelListSettings.Count; i++)
                        {
                            if (unitConverter.TryGetUnitParameters(channelListSettings[i].unit, out UnitConverter.unitType unitType))
                                channelListSettings[i].selectedUnit = unitConverter.GetDefaultUnit(unitType.physicalSize);
                            else
                                channelListSettings[i].selectedUnit = channelListSettings[i].unit;
                        }
                    }
                    jobData.PumpingSchedule.SaveOrOverwritePumpingSchedule(jobIdentifier, channelListSettings);
                }


            }
            // Properties are written only when constants exist. CreateProperties can still return
            // null, in which case nothing is written.
            if (jobData.Constants != null)
            {
                JobProperties jobProperties = new JobProperties(jobIdentifier, mainData, mainData.myIp);
                List<JobProperties.PropertyType> properties = CreateProperties(jobIdentifier);
                if (properties != null)
                    jobProperties.WriteJobProperties(properties);
            }
        }

        private List<JobProperties.PropertyType> CreateProperties(string identifier)
        {
            // Builds the job properties from jobData.Constants, or returns null when jobData or
            // its constants are missing. Numbers are turned into text with commas replaced by
            // dots, so the stored decimal separator is a dot. The surface line volume is always
            // included. BHC adds the injection zone and proppant SG. BHP and JobSimulation add
            // packer, pressure, proppant and closure values, the initial fluid name when one is
            // set, and the control point depth, or "-1" when the control point is disabled.
            List<JobProperties.PropertyType> properties = new List<JobProperties.PropertyType>();
            if (jobData == null)
                return null;
            if (jobData.Constants == null)
                return null;
            properties.Add(new JobProperties.PropertyType()
            {
                PropertyName = dmslib.SpecialBookmarks.SURFACE_VOLUME,
                PropertyKey = dmslib.SpecialBookmarks.SURFACE_VOLUME,
                Internal = true,
                PropertyValue = jobData.Constants.SurfaceLineVolume.ToString().Replace(",", ".")
            });
            if (mode == Modes.BHC)
            {
                properties.Add(new JobProperties.PropertyType()
                {
                    PropertyName = dmslib.SpecialBookmarks.INJECTION_ZONE_BHC,
                    PropertyKey = dmslib.SpecialBookmarks.INJECTION_ZONE_BHC,
                    Internal = true,
                    PropertyValue = jobData.Constants.BHCInjectionZone.ToString().Replace(",", ".")
                });
                properties.Add(new JobProperties.PropertyType()
                {
                    PropertyName = dmslib.SpecialBookmarks.PROPPANT_SG_BHC,
                    PropertyKey = dmslib.SpecialBookmarks.PROPPANT_SG_BHC,
                    Internal = true,
                    PropertyValue = jobData.Constants.ProppantSG.ToString().Replace(",", ".")
                });

            }
            if (mode == Modes.BHP || mode == Modes.JobSimulation)
            {
                properties.Add(new JobProperties.PropertyType()
                {
                    PropertyName = dmslib.SpecialBookmarks.PACKER_MD,
                    PropertyKey = dmslib.SpecialBookmarks.PACKER_MD,
                    Internal = true,
                    PropertyValue = jobData.Constants.PackerMD.ToString().Replace(",", ".")
                });
                properties.Add(new JobProperties.PropertyType()
                {
                    PropertyName = dmslib.SpecialBookmarks.ANNULUS_PRESSURE_SIM,
                    PropertyKey = dmslib.SpecialBookmarks.ANNULUS_PRESSURE_SIM,
                    Internal = true,
                    PropertyValue = jobData.Constants.AnnulusPressure.ToString().Replace(",", ".")
                });
                properties.Add(new JobProperties.PropertyType()
                {
                    PropertyName = dmslib.SpecialBookmarks.PROPPANT_CORRECTION,
                    PropertyKey = dmslib.SpecialBookmarks.PROPPANT_CORRECTION,
                    Internal = true,
                    PropertyValue = jobData.Constants.ProppantCorrection.ToString().Replace(",", ".")
                });
                properties.Add(new JobProperties.PropertyType()
                {
                    PropertyName = dmslib.SpecialBookmarks.PROPP_CONC_DENS_TRESHOLD,
                    PropertyKey = dmslib.SpecialBookmarks.PROPP_CONC_DENS_TRESHOLD,
                    Internal = true,
                    PropertyValue = jobData.Constants.PropFromDensityCalcThreshold.ToString().Replace(",", ".")
                });
                properties.Add(new JobProperties.PropertyType()
                {
                    PropertyName = dmslib.SpecialBookmarks.PROPP_CONC_DENS_FACTOR,
                    PropertyKey = dmslib.SpecialBookmarks.PROPP_CONC_DENS_FACTOR,
                    Internal = true,
                    PropertyValue = jobData.Constants.PropFromDensityCalcFactor.ToString().Replace(",", ".")
                });
                if (jobData.Constants.WellboreInitialFluid != null)
                    properties.Add(new JobProperties.PropertyType()
                    {
                        PropertyName = dmslib.SpecialBookmarks.WELLBORE_INITIAL_FLUID,
                        PropertyKey = dmslib.SpecialBookmarks.WELLBORE_INITIAL_FLUID,
                        Internal = true,
                        PropertyValue = jobData.Constants.WellboreInitialFluid.Name
                    });
                properties.Add(new JobProperties.PropertyType()
                {
                    PropertyName = dmslib.SpecialBookmarks.CLOSURE_PRESSURE,
                    PropertyKey = dmslib.SpecialBookmarks.CLOSURE_PRESSURE,
                    Internal = true,
                    PropertyValue = jobData.Constants.ClossurePressure.ToString().Replace(",", ".")
                });
                if (jobData.Constants.ControlPointEnabled)
                    properties.Add(new JobProperties.PropertyType()
                    {
                        PropertyName = dmslib.SpecialBookmarks.CONTROL_POINT_MD,
                        PropertyKey = dmslib.SpecialBookmarks.CONTROL_POINT_MD,
                        Internal = true,
                        PropertyValue = jobData.Constants.ControlPointDepth.ToString().Replace(",", ".")
                    });
                else
                    properties.Add(new JobProperties.PropertyType()
                    {
                        PropertyName = dmslib.SpecialBookmarks.CONTROL_POINT_MD,
                        PropertyKey = dmslib.SpecialBookmarks.CONTROL_POINT_MD,
                        Internal = true,
                        PropertyValue = "-1"
                    });
            }

            // Surface volume is added unconditionally above, so the list is not empty at this
            // point.
            if (properties.Count > 0)
                return properties;
            else
                return null;
        }

    }
}
