/*
 * Tracks a job's pumping stages and mirrors them in an SQL Server table with one row per stage and
 * one column per channel. GetStage(slurryTotal) picks the current stage from the live slurry
 * total, and SetStage picks it from a step number; both go through ChangeStage, which ends each
 * stage passed and starts the new one by recording slurry totals. Holds and manual moves shift the
 * later stages by SlurryTotalOffset, so design totals are compared with the volume pumped since
 * the shift. The static Channels table gives each column name its unit, SQL type, page groups,
 * getter and setter, and reading, creating, updating and building channel lists all go through it.
 * UpdateStages can rebuild the table only after SaveOrOverwritePumpingSchedule has recorded the
 * channel list and stage count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace dmslib
{
    /// <summary>
    /// A job's pumping schedule: its stages (design and what was pumped), the current stage, and the table
    /// {jobId}_PumpingSchedule (one row a stage, one column a channel of GetChannelList) the PumpingSchedule program shows.
    /// The stage follows the designed slurry totals; it can be held, released or moved on by hand.
    /// </summary>
    public class PumpingScheduleType
    {
        /// <summary>
        /// Excluded from JSON. A null db turns every database method into a no-op, and reads then
        /// return false.
        /// </summary>
        [JsonIgnore]
        DB db;

        public List<PumpingStageType> Schedule = new List<PumpingStageType>();
        /// <summary>
        /// Index into Schedule; GetStage() returns null when it falls outside the list.
        /// </summary>
        public int CurrentStageIndex;
        public bool HoldStage;
        /// <summary>Slurry volume the stages lag behind their design after holds and manual stage changes</summary>
        public double SlurryTotalOffset;
        /// <summary>
        /// The last slurry total passed to GetStage or SetStage. HoldOrReleaseStage and NextStage
        /// get no total of their own, so they use this value as "now".
        /// </summary>
        double lastSlurryTotal;
        /// <summary>
        /// Slurry total when the hold began, or when NextStage last moved on; releasing a hold adds
        /// the volume pumped since then to SlurryTotalOffset.
        /// </summary>
        double holdStartSlurryTotal;
        /// <summary>The channels and the number of stages the table was last written with</summary>
        List<ChannelIntType> savedChannels;
        int savedStageCount;

        /// <summary>
        /// db may be null, in which case the schedule works in memory only.
        /// </summary>
        public PumpingScheduleType(DB db)
        {
            this.db = db;
        }

        #region stages

        /// <summary>
        /// The current stage (null for an empty schedule)
        /// </summary>
        public PumpingStageType GetStage()
        {
            // Any index outside the list, for example after Schedule is replaced by a shorter
            // list, yields null rather than throwing.
            if (CurrentStageIndex < 0 || CurrentStageIndex >= Schedule.Count) return null;
            return Schedule[CurrentStageIndex];
        }

        /// <summary>
        /// Index of the stage at a slurry total: the first stage whose designed job slurry total is not reached yet
        /// (shifted by the holds and manual changes), never going back while stages run; held stages stay
        /// </summary>
        public int GetStage(double slurryTotal)
        {
            // Stored before the early return, so hold and manual stage changes see the latest
            // total even on an empty schedule.
            lastSlurryTotal = slurryTotal;
            if (Schedule.Count == 0) return 0;
            // Runs first, so a schedule with no started stage begins at stage 0 with no offset
            // before the design lookup.
            ResetIfNotStarted();
            int index = CurrentStageIndex;
            if (!HoldStage)
            {
                // Example: design totals 10, 25 and 40 m³, offset 5, slurry total 22: 22 - 5 = 17
                // is below 25, so the index is 1.
                int design = Schedule.FindIndex(x => slurryTotal - SlurryTotalOffset < x.JobSlurryTotalDesign);
                // Past the last design total, the last stage stays current instead of getting -1.
                if (design == -1) design = Schedule.Count - 1;
                // Taking the larger of the current and design index means a falling slurry total
                // or an earlier design match never moves the stage back.
                index = Math.Max(CurrentStageIndex, design);
            }
            // Called even when the index is unchanged, to refresh the current stage's slurry
            // total; byDesign true puts the boundaries of the stages passed at their design
            // totals.
            ChangeStage(index, slurryTotal, true);
            return CurrentStageIndex;
        }

        /// <summary>
        /// Sets the stage read from a channel (its step number)
        /// </summary>
        public void SetStage(int stage, double slurryTotal, string logPrefix)
        {
            lastSlurryTotal = slurryTotal;
            ResetIfNotStarted();
            // Looked up by step number, not by position; an unknown step number keeps the current
            // stage.
            int index = Schedule.FindIndex(x => x.StepNumber == stage);
            if (index == -1) index = CurrentStageIndex;
            // Logs only on an actual change, so repeated readings of the same step add no log
            // lines.
            if (index != CurrentStageIndex && db != null) db.WriteLog(logPrefix + ": pumping stage " + stage);
            // byDesign false: the stages passed end and start at the current slurry total, because
            // the channel decided the change, not the volume.
            ChangeStage(index, slurryTotal, false);
        }

        /// <summary>
        /// A schedule none of whose stages has started (a new pass over the job) starts again at its first stage, unheld
        /// </summary>
        void ResetIfNotStarted()
        {
            // Once any stage has started, the job is under way, so the current stage, the offset
            // and the hold are kept.
            if (Schedule.Exists(x => x.stageStarted)) return;
            CurrentStageIndex = 0;
            SlurryTotalOffset = 0;
            HoldStage = false;
        }

        /// <summary>
        /// Makes a stage current; the stages passed end and start at their designed slurry totals (byDesign) or now
        /// </summary>
        void ChangeStage(int index, double slurryTotal, bool byDesign)
        {
            // An out-of-range index, which includes every index on an empty schedule, leaves
            // everything unchanged.
            if (index < 0 || index >= Schedule.Count) return;
            // Walks from the stage after the current one up to the new one; a move back, or to the
            // same index, skips the loop.
            for (int i = CurrentStageIndex + 1; i <= index; i++)
            {
                // By design, the boundary is the previous stage's design total plus the offset,
                // capped at the actual total. Example: design 10 and offset 2 give 12 at total 15,
                // and 11 at total 11.
                double boundary = byDesign ? Math.Min(slurryTotal, Schedule[i - 1].JobSlurryTotalDesign + SlurryTotalOffset) : slurryTotal;
                // Only a stage that had started gets its end total; one passed without starting
                // keeps its zero totals.
                if (Schedule[i - 1].stageStarted) Schedule[i - 1].stageSlurryTotalCurrent = boundary;
                // A new stage that lies ahead is marked started in this loop, so the block below
                // runs only for a stage that has not started, such as stage 0 right after a reset.
                Schedule[i].stageSlurryTotalStart = boundary;
                Schedule[i].stageStarted = true;
            }
            CurrentStageIndex = index;
            PumpingStageType stage = Schedule[index];
            if (!stage.stageStarted)
            {
                // Stage 0 counts from zero, so its volume includes everything pumped before the
                // first call; later stages count from now.
                stage.stageSlurryTotalStart = index == 0 ? 0 : slurryTotal;
                stage.stageStarted = true;
            }
            // Updated on every call, so CalculateCurrentStageSlurryTotal follows the pumped
            // volume.
            stage.stageSlurryTotalCurrent = slurryTotal;
        }

        /// <summary>
        /// The stage before the one with a step number (null for the first)
        /// </summary>
        public PumpingStageType GetPreviousStage(int stepNumber)
        {
            int index = Schedule.FindIndex(x => x.StepNumber == stepNumber);
            // Both the first stage (index 0) and an unknown step number (-1) give null.
            if (index <= 0) return null;
            return Schedule[index - 1];
        }

        /// <summary>
        /// Holds the current stage (the slurry total no longer moves it on) or releases it: the stages then lag
        /// behind their design by the volume pumped while held
        /// </summary>
        public void HoldOrReleaseStage(string jobId)
        {
            if (!HoldStage)
            {
                HoldStage = true;
                // The hold starts at the last total seen by GetStage or SetStage, not at a fresh
                // reading.
                holdStartSlurryTotal = lastSlurryTotal;
            }
            else
            {
                HoldStage = false;
                // Example: held from 30 to 36 m³ with offset 2, the offset becomes 8, so design
                // totals are then matched against the total minus 8.
                SlurryTotalOffset += lastSlurryTotal - holdStartSlurryTotal;
            }
            // Only the current stage's row is written.
            WriteStages(jobId, GetStage());
        }

        /// <summary>
        /// Moves on to the next stage now; the following stages keep their designed volumes from here
        /// </summary>
        public void NextStage(string jobId)
        {
            // On the last stage, or on an empty schedule (Count - 1 is -1), nothing happens.
            if (CurrentStageIndex >= Schedule.Count - 1) return;
            // This replaces the offset rather than adding to it, treating the current stage's
            // design total as reached now. Example: total 18 and design 25 give offset -7, so the
            // next stage, with design total 40, lasts until a slurry total of 33.
            SlurryTotalOffset = lastSlurryTotal - Schedule[CurrentStageIndex].JobSlurryTotalDesign;
            // Reset so that a hold released later counts only the volume pumped after this move.
            holdStartSlurryTotal = lastSlurryTotal;
            // Taken before the move, so both the old and the new stage rows are written.
            PumpingStageType previous = GetStage();
            ChangeStage(CurrentStageIndex + 1, lastSlurryTotal, false);
            WriteStages(jobId, previous, GetStage());
        }

        /// <summary>
        /// After the schedule was edited: keeps the stage being pumped and writes the stages (the whole table when stages were added or removed)
        /// </summary>
        public void UpdateStages(int actualStage, string jobId)
        {
            // An unknown step number leaves the current index as it is.
            int index = Schedule.FindIndex(x => x.StepNumber == actualStage);
            if (index != -1) CurrentStageIndex = index;
            // A changed stage count needs new rows, so the table is rebuilt with the channels it
            // was last saved with; before any save, or with the same count, only the existing rows
            // are updated.
            if (savedChannels != null && Schedule.Count != savedStageCount)
                SaveOrOverwritePumpingSchedule(jobId, savedChannels);
            else
                WriteStages(jobId, Schedule.ToArray());
        }

        /// <summary>
        /// Designed bottom-hole pressure of the current stage
        /// </summary>
        public double GetBHPDesign()
        {
            PumpingStageType stage = GetStage();
            // 0 when there is no current stage.
            return stage == null ? 0 : stage.BHPDesign;
        }

        #endregion

        #region channels and SQL

        /// <summary>
        /// The channels (columns) of a pumping schedule, with the values of a stage; no stage: the list with empty values
        /// </summary>
        public static List<ChannelIntType> GetChannelList(PumpingStageType stage = null)
        {
            List<ChannelIntType> list = new List<ChannelIntType>();
            // Channels keep the order of Channels, which is also the column order of a table
            // created by SaveOrOverwritePumpingSchedule.
            foreach (ChannelDefinition d in Channels)
            {
                // The selected unit starts as the base unit, and the group flags come from the
                // letters in Groups (see ChannelDefinition).
                ChannelIntType channel = new ChannelIntType()
                {
                    name = d.Name,
                    unit = d.Unit,
                    selectedUnit = d.Unit,
                    dataType = d.DataType,
                    IsCurrent = d.Groups.Contains('C'),
                    IsDesign = d.Groups.Contains('D'),
                    IsInGroupAll = d.Groups.Contains('A'),
                    IsInGroupBase = d.Groups.Contains('B'),
                    IsInGroupFluid = d.Groups.Contains('F'),
                    IsInGroupProppant = d.Groups.Contains('P'),
                    IsInGroupAdditives = d.Groups.Contains('X'),
                    IsInGroupJobSimulation = d.Groups.Contains('J'),
                    value = ""
                };
                // Without a stage, every value stays empty.
                if (stage != null) channel.value = FormatValue(d.DataType, d.Get(stage));
                list.Add(channel);
            }
            return list;
        }

        static string FormatValue(ChannelIntType.DataTypes dataType, object value)
        {
            switch (dataType)
            {
                // boolType channels carry DateTime values, so the value is written in the SQL date
                // format.
                case ChannelIntType.DataTypes.boolType: return DateTimeFunction.ConvertToSqlFormat((DateTime)value);
                // The invariant culture keeps a dot as the decimal separator, whatever the
                // machine's locale.
                case ChannelIntType.DataTypes.floatType: return ((double)value).ToString(CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        static string TableName(string jobId)
        {
            // The table name is the job id plus _PumpingSchedule, passed whole through DB.Q.
            return DB.Q(jobId + "_PumpingSchedule");
        }

        static string SqlType(ChannelIntType.DataTypes dataType)
        {
            switch (dataType)
            {
                // Date channels are nullable datetime2 columns; SqlValue turns an unset DateTime
                // into NULL.
                case ChannelIntType.DataTypes.boolType: return "datetime2 NULL";
                case ChannelIntType.DataTypes.floatType: return "float NULL";
                case ChannelIntType.DataTypes.intType: return "int NULL";
                // Strings are limited to 100 characters by the column type.
                default: return "nvarchar(100) NULL";
            }
        }

        static object SqlValue(ChannelDefinition d, PumpingStageType stage)
        {
            object value = d.Get(stage);
            // default(DateTime) marks an unset date, such as the EndDateTime left by
            // ClearCurrentData, and is stored as NULL.
            if (value is DateTime dt && dt == new DateTime()) return DBNull.Value;
            // The Fluid and Proppant getters give empty strings rather than null; this check
            // covers any getter that returns null.
            return value ?? DBNull.Value;
        }

        /// <summary>
        /// The UPDATE statement of a stage's row (for DB.ExecuteQueries)
        /// </summary>
        public string PrepareSQLUpdateQuery(string jobId, PumpingStageType stage)
        {
            List<string> sets = new List<string>();
            // The step number is the WHERE key, so it is left out of SET.
            foreach (ChannelDefinition d in Channels.Where(x => x.Name != STEP_NUMBER))
            {
                object value = SqlValue(d, stage);
                string literal;
                // Values become literals: NULL, a quoted date in SQL format, an N-prefixed string
                // with each quote doubled (it's gel becomes N'it''s gel'), or an invariant-culture
                // number.
                if (value == DBNull.Value) literal = "NULL";
                else if (value is DateTime dt) literal = "'" + DateTimeFunction.ConvertToSqlFormat(dt) + "'";
                else if (value is string s) literal = "N'" + s.Replace("'", "''") + "'";
                else literal = Convert.ToString(value, CultureInfo.InvariantCulture);
                sets.Add(DB.Q(d.Name) + " = " + literal);
            }
            // Every channel is set whatever columns the table has, whereas WriteStages limits
            // itself to the columns that exist.
            return "UPDATE " + TableName(jobId) + " SET " + string.Join(", ", sets) + " WHERE " + DB.Q(STEP_NUMBER) + " = " + stage.StepNumber.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Creates the job's table anew, with the columns of a channel list, and writes the stages into it
        /// </summary>
        public void SaveOrOverwritePumpingSchedule(string jobId, List<ChannelIntType> channels)
        {
            // Without a database nothing is saved, and the channel list and stage count are not
            // recorded.
            if (db == null) return;
            // Recorded before the write, even if the write below fails, so UpdateStages can
            // rebuild with the same channels when the stage count changes.
            savedChannels = channels;
            savedStageCount = Schedule.Count;
            // StepNumber is always a column because it keys every UPDATE. The other columns are
            // matched by name from the given list and kept in Channels order; names that are not
            // in Channels are dropped.
            List<ChannelDefinition> columns = Channels.Where(d => d.Name == STEP_NUMBER || channels.Exists(c => c.name == d.Name)).ToList();
            string table = TableName(jobId);
            try
            {
                using (SqlConnection connection = db.Open())
                {
                    // Any existing table is dropped first, so each call starts from an empty
                    // table; OBJECT_ID is given the same name string as a parameter.
                    string create = "IF OBJECT_ID(@table, N'U') IS NOT NULL DROP TABLE " + table + "; CREATE TABLE " + table + " ("
                        + string.Join(", ", columns.Select(d => DB.Q(d.Name) + " " + SqlType(d.DataType))) + ")";
                    using (SqlCommand command = DB.Command(connection, create, "@table", table))
                        command.ExecuteNonQuery();
                    // One parameter per column, @p0 up to @p(n-1) in column order, matching the
                    // names that Parameters builds.
                    string insert = "INSERT INTO " + table + " (" + string.Join(", ", columns.Select(d => DB.Q(d.Name))) + ") VALUES ("
                        + string.Join(", ", columns.Select((d, i) => "@p" + i)) + ")";
                    // One INSERT per stage on the same connection. A failure stops the loop at
                    // that stage, keeps the rows inserted so far, and is logged below.
                    foreach (PumpingStageType stage in Schedule)
                    {
                        using (SqlCommand command = DB.Command(connection, insert, Parameters(columns, stage)))
                            command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, and the caller gets no result to check.
                db.Log("SaveOrOverwritePumpingSchedule", ex);
            }
        }

        static object[] Parameters(List<ChannelDefinition> columns, PumpingStageType stage)
        {
            // Builds a flat list that alternates name and value: @p0 with the value of column 0,
            // @p1 with the value of column 1, and so on.
            List<object> parameters = new List<object>();
            for (int i = 0; i < columns.Count; i++)
            {
                parameters.Add("@p" + i);
                parameters.Add(SqlValue(columns[i], stage));
            }
            return parameters.ToArray();
        }

        /// <summary>
        /// Writes stages to their rows (the columns the table has)
        /// </summary>
        void WriteStages(string jobId, params PumpingStageType[] stages)
        {
            if (db == null) return;
            try
            {
                using (SqlConnection connection = db.Open())
                {
                    // The table's actual columns are read, so a table saved with fewer channels is
                    // updated only in the columns it has.
                    List<string> columns = ReadColumns(connection, jobId);
                    List<ChannelDefinition> update = Channels.Where(d => d.Name != STEP_NUMBER && columns.Contains(d.Name)).ToList();
                    // A missing table has no columns, so nothing is written; returning inside
                    // using still closes the connection.
                    if (update.Count == 0) return;
                    // Parameter numbers follow the filtered list, so they match Parameters(update,
                    // stage).
                    string sql = "UPDATE " + TableName(jobId) + " SET " + string.Join(", ", update.Select((d, i) => DB.Q(d.Name) + " = @p" + i))
                        + " WHERE " + DB.Q(STEP_NUMBER) + " = @step";
                    foreach (PumpingStageType stage in stages)
                    {
                        // Null stages, for example GetStage() on an empty schedule, are skipped.
                        if (stage == null) continue;
                        using (SqlCommand command = DB.Command(connection, sql, Parameters(update, stage)))
                        {
                            // Added on its own because @step is not among the numbered parameters.
                            command.Parameters.AddWithValue("@step", stage.StepNumber);
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                db.Log("PumpingSchedule update", ex);
            }
        }

        static List<string> ReadColumns(SqlConnection connection, string jobId)
        {
            List<string> columns = new List<string>();
            // Compares against the plain job id plus _PumpingSchedule, without DB.Q. There is no
            // schema filter, so tables of the same name in any schema add their columns together.
            using (SqlCommand command = DB.Command(connection, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @table", "@table", jobId + "_PumpingSchedule"))
            {
                using (SqlDataReader reader = command.ExecuteReader())
                    while (reader.Read()) columns.Add(reader.GetString(0));
            }
            // An empty list means the table does not exist.
            return columns;
        }

        /// <summary>
        /// Reads the stages of a job from its table (an empty schedule if there is none)
        /// </summary>
        public bool ReadPumpingSchedule(string jobId)
        {
            // Cleared first, so a failed or missing read leaves an empty schedule, not the
            // previous one.
            Schedule = new List<PumpingStageType>();
            if (db == null) return false;
            try
            {
                using (SqlConnection connection = db.Open())
                {
                    // No columns means no table, so the method returns false without querying.
                    if (ReadColumns(connection, jobId).Count == 0) return false;
                    // Rows come in step-number order, and Schedule's index order then follows it.
                    using (SqlCommand command = DB.Command(connection, "SELECT * FROM " + TableName(jobId) + " ORDER BY " + DB.Q(STEP_NUMBER)))
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            PumpingStageType stage = new PumpingStageType();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // Columns are matched to channels by name; a column with no
                                // channel, or a NULL value, leaves the stage field at its default.
                                ChannelDefinition d = Channels.FirstOrDefault(x => x.Name == reader.GetName(i));
                                if (d == null || reader.IsDBNull(i)) continue;
                                object value = reader.GetValue(i);
                                switch (d.DataType)
                                {
                                    // boolType carries dates, as when they were written.
                                    case ChannelIntType.DataTypes.boolType: d.Set(stage, Convert.ToDateTime(value)); break;
                                    case ChannelIntType.DataTypes.floatType: d.Set(stage, Convert.ToDouble(value)); break;
                                    case ChannelIntType.DataTypes.intType: d.Set(stage, Convert.ToInt32(value)); break;
                                    // The Fluid and Proppant setters create new objects holding
                                    // only the name; their density and specific-gravity columns
                                    // come after them in Channels order and fill those objects in.
                                    default: d.Set(stage, Convert.ToString(value)); break;
                                }
                            }
                            Schedule.Add(stage);
                        }
                    }
                }
                // True even when the table has no rows.
                return true;
            }
            catch (Exception ex)
            {
                db.Log("ReadPumpingSchedule", ex);
                return false;
            }
        }

        /// <summary>
        /// Key column of every table: the WHERE of each UPDATE and the ORDER BY of reads.
        /// </summary>
        const string STEP_NUMBER = "StepNumber";

        /// <summary>
        /// A channel of the pumping schedule; Groups (023's pages): A all (a recorded job's channels), B base, F fluid, P proppant, X additives, J job simulation, C current, D design
        /// </summary>
        class ChannelDefinition
        {
            public string Name;
            public string Unit;
            public ChannelIntType.DataTypes DataType;
            public string Groups;
            /// <summary>
            /// Get and Set pass boxed values, and each Set casts to its field's type, so the value
            /// must match DataType, for example an int for intType.
            /// </summary>
            public Func<PumpingStageType, object> Get;
            public Action<PumpingStageType, object> Set;
        }

        static ChannelDefinition Float(string name, string unit, string groups, Func<PumpingStageType, double> get, Action<PumpingStageType, double> set)
        {
            // Wraps typed lambdas into the boxed Get and Set and fixes the type to floatType.
            return new ChannelDefinition() { Name = name, Unit = unit, DataType = ChannelIntType.DataTypes.floatType, Groups = groups, Get = s => get(s), Set = (s, v) => set(s, (double)v) };
        }

        /// <summary>
        /// Units come from BottomHoleSettings' calculation units; MIN is a plain text unit.
        /// </summary>
        static readonly string M3 = BottomHoleSettings.Units.CALC_VOLUME_UNIT, RATE = BottomHoleSettings.Units.CALC_VOLUME_FLOW_RATE_UNIT,
            CONC = BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT, KG = BottomHoleSettings.Units.CALC_WEIGHT, BAR = BottomHoleSettings.Units.CALC_PRESSURE_UNIT,
            DENSITY = BottomHoleSettings.Units.CALC_DENSITY_UNIT, MIN = "min";

        /// <summary>
        /// Order here sets the column order of new tables and the channel order of GetChannelList,
        /// with StepNumber first.
        /// </summary>
        static readonly List<ChannelDefinition> Channels = new List<ChannelDefinition>()
        {
            new ChannelDefinition() { Name = STEP_NUMBER, Unit = "-", DataType = ChannelIntType.DataTypes.intType, Groups = "AXBFPJCD", Get = s => s.StepNumber, Set = (s, v) => s.StepNumber = (int)v },
            new ChannelDefinition() { Name = "Name", Unit = "-", DataType = ChannelIntType.DataTypes.stringType, Groups = "AXBJCD", Get = s => s.Name ?? "", Set = (s, v) => s.Name = (string)v },
            new ChannelDefinition() { Name = "Zone", Unit = "-", DataType = ChannelIntType.DataTypes.intType, Groups = "ABJCD", Get = s => s.Zone, Set = (s, v) => s.Zone = (int)v },
            new ChannelDefinition() { Name = "StartDateTime", Unit = "-", DataType = ChannelIntType.DataTypes.boolType, Groups = "AXBFPJCD", Get = s => s.StartDateTime, Set = (s, v) => s.StartDateTime = (DateTime)v },
            new ChannelDefinition() { Name = "EndDateTime", Unit = "-", DataType = ChannelIntType.DataTypes.boolType, Groups = "ABJC", Get = s => s.EndDateTime, Set = (s, v) => s.EndDateTime = (DateTime)v },
            new ChannelDefinition() { Name = "Fluid", Unit = "-", DataType = ChannelIntType.DataTypes.stringType, Groups = "AXFJCD", Get = s => s.Fluid?.Name ?? "", Set = (s, v) => s.Fluid = new FluidTableType.FluidType() { Name = (string)v } },
            Float("FluidDensity", DENSITY, "AFD", s => s.Fluid?.FluidDensity ?? 0, (s, v) => { if (s.Fluid == null) s.Fluid = new FluidTableType.FluidType(); s.Fluid.FluidDensity = v; }),
            new ChannelDefinition() { Name = "Proppant", Unit = "-", DataType = ChannelIntType.DataTypes.stringType, Groups = "APJCD", Get = s => s.Proppant?.Name ?? "", Set = (s, v) => s.Proppant = new ProppantTableType.ProppantType() { Name = (string)v } },
            Float("ProppantSpecificGravity", BottomHoleSettings.Units.CALC_SPECIFIC_GRAVITY, "APD", s => s.Proppant?.SpecificGravity ?? 0, (s, v) => { if (s.Proppant == null) s.Proppant = new ProppantTableType.ProppantType(); s.Proppant.SpecificGravity = v; }),
            Float("StepSlurryTotalDesign", M3, "ABJD", s => s.StepSlurryTotalDesign, (s, v) => s.StepSlurryTotalDesign = v),
            Float("StepSlurryTotal", M3, "ABJC", s => s.StepSlurryTotal, (s, v) => s.StepSlurryTotal = v),
            Float("JobSlurryTotalDesign", M3, "ABJD", s => s.JobSlurryTotalDesign, (s, v) => s.JobSlurryTotalDesign = v),
            Float("JobSlurryTotal", M3, "ABJC", s => s.JobSlurryTotal, (s, v) => s.JobSlurryTotal = v),
            Float("StepTimeMinutesDesign", MIN, "ABJD", s => s.StepTimeMinutesDesign, (s, v) => s.StepTimeMinutesDesign = v),
            Float("StepTimeMinutes", MIN, "ABJC", s => s.StepTimeMinutes, (s, v) => s.StepTimeMinutes = v),
            Float("JobTimeMinutesDesign", MIN, "ABJD", s => s.JobTimeMinutesDesign, (s, v) => s.JobTimeMinutesDesign = v),
            Float("JobTimeMinutes", MIN, "ABJC", s => s.JobTimeMinutes, (s, v) => s.JobTimeMinutes = v),
            Float("SlurryFlowRateAverageDesign", RATE, "ABJD", s => s.SlurryFlowRateAverageDesign, (s, v) => s.SlurryFlowRateAverageDesign = v),
            Float("SlurryFlowRateAverage", RATE, "ABJC", s => s.SlurryFlowRateAverage, (s, v) => s.SlurryFlowRateAverage = v),
            Float("SlurryFlowRateMax", RATE, "ABC", s => s.SlurryFlowRateMax, (s, v) => s.SlurryFlowRateMax = v),
            Float("SlurryDensityAverage", DENSITY, "ABJC", s => s.SlurryDensityAverage, (s, v) => s.SlurryDensityAverage = v),
            Float("ProppantConcentrationStartDesign", CONC, "APJD", s => s.ProppantConcentrationStartDesign, (s, v) => s.ProppantConcentrationStartDesign = v),
            Float("ProppantConcentrationEndDesign", CONC, "APJD", s => s.ProppantConcentrationEndDesign, (s, v) => s.ProppantConcentrationEndDesign = v),
            Float("ProppantConcentrationAverage", CONC, "APJC", s => s.ProppantConcentrationAverage, (s, v) => s.ProppantConcentrationAverage = v),
            Float("ProppantConcentrationMax", CONC, "APC", s => s.ProppantConcentrationMax, (s, v) => s.ProppantConcentrationMax = v),
            Float("BHProppantConcentrationAverage", CONC, "APJC", s => s.BHProppantConcentrationAverage, (s, v) => s.BHProppantConcentrationAverage = v),
            Float("StepProppantTotal", KG, "APJC", s => s.StepProppantTotal, (s, v) => s.StepProppantTotal = v),
            Float("JobProppantTotal", KG, "APJC", s => s.JobProppantTotal, (s, v) => s.JobProppantTotal = v),
            Float("StepProppantTotalInPerforation", KG, "APJC", s => s.StepProppantTotalInPerforation, (s, v) => s.StepProppantTotalInPerforation = v),
            Float("JobProppantTotalInPerforation", KG, "APJC", s => s.JobProppantTotalInPerforation, (s, v) => s.JobProppantTotalInPerforation = v),
            Float("ProppantRateAverage", KG + "/" + MIN, "APC", s => s.ProppantRateAverage, (s, v) => s.ProppantRateAverage = v),
            Float("StepFluidTotal", M3, "AXFJC", s => s.StepFluidTotal, (s, v) => s.StepFluidTotal = v),
            Float("JobFluidTotal", M3, "AXFJC", s => s.JobFluidTotal, (s, v) => s.JobFluidTotal = v),
            Float("FluidRateAverage", RATE, "AXFC", s => s.FluidRateAverage, (s, v) => s.FluidRateAverage = v),
            Float("TubingPressureAverage", BAR, "ABJC", s => s.TubingPressureAverage, (s, v) => s.TubingPressureAverage = v),
            Float("TubingPressureMin", BAR, "ABC", s => s.TubingPressureMin, (s, v) => s.TubingPressureMin = v),
            Float("TubingPressureMax", BAR, "ABC", s => s.TubingPressureMax, (s, v) => s.TubingPressureMax = v),
            Float("AnnulusPressureAverage", BAR, "ABC", s => s.AnnulusPressureAverage, (s, v) => s.AnnulusPressureAverage = v),
            Float("AnnulusPressureMin", BAR, "ABC", s => s.AnnulusPressureMin, (s, v) => s.AnnulusPressureMin = v),
            Float("AnnulusPressureMax", BAR, "ABC", s => s.AnnulusPressureMax, (s, v) => s.AnnulusPressureMax = v),
            Float("BHPDesign", BAR, "ABJD", s => s.BHPDesign, (s, v) => s.BHPDesign = v),
            Float("BHPAverage", BAR, "ABJC", s => s.BHPAverage, (s, v) => s.BHPAverage = v),
            Float("BHPMin", BAR, "ABC", s => s.BHPMin, (s, v) => s.BHPMin = v),
            Float("BHPMax", BAR, "ABC", s => s.BHPMax, (s, v) => s.BHPMax = v),
        };

        #endregion

        #region types

        /// <summary>
        /// A stage: its design (volumes, times, rate, proppant ramp, BHP) and what was pumped in it
        /// </summary>
        public class PumpingStageType
        {
            // design
            public int StepNumber;
            public string Name = "";
            public int Zone = 1;
            /// <summary>
            /// Null until set; the channel getters turn a null fluid or proppant into an empty name
            /// and a zero density or specific gravity.
            /// </summary>
            public FluidTableType.FluidType Fluid;
            public ProppantTableType.ProppantType Proppant;
            public double StepSlurryTotalDesign;
            public double JobSlurryTotalDesign;
            public double StepTimeMinutesDesign;
            public double JobTimeMinutesDesign;
            public double SlurryFlowRateAverageDesign;
            /// <summary>Added proppant concentration at the start and at the end of the stage (a ramp)</summary>
            public double ProppantConcentrationStartDesign;
            public double ProppantConcentrationEndDesign;
            public double BHPDesign;

            // pumped
            public DateTime StartDateTime;
            public DateTime EndDateTime;
            public double StepSlurryTotal;
            public double JobSlurryTotal;
            public double StepTimeMinutes;
            public double JobTimeMinutes;
            /// <summary>
            /// CurrentFlowRate and CurrentProppantConcentration, like the proppant start and end
            /// fields and the LiveAverage fields below, have no channel, so they are never written
            /// to or read from the table.
            /// </summary>
            public double CurrentFlowRate;
            public double SlurryFlowRateMax;
            public double CurrentProppantConcentration;
            public double ProppantConcentrationMax;
            public double stepProppantTotalStart;
            public double stepProppantTotalEnd;
            public double bhStepProppantTotalStart;
            public double bhStepProppantTotalEnd;
            public double StepProppantTotal;
            public double JobProppantTotal;
            public double StepProppantTotalInPerforation;
            public double JobProppantTotalInPerforation;
            public double StepFluidTotal;
            public double JobFluidTotal;
            public double ProppantRateAverage;
            public double FluidRateAverage;
            public double TubingPressureMin;
            public double TubingPressureMax;
            public double AnnulusPressureMin;
            public double AnnulusPressureMax;
            public double BHPMin;
            public double BHPMax;
            /// <summary>
            /// Running averages: while one holds samples, its property below returns it; otherwise
            /// the stored value is returned.
            /// </summary>
            public LiveAverage slurryFlowRateAverage;
            public LiveAverage slurryDensityAverage;
            public LiveAverage proppantConcentrationAverage;
            public LiveAverage tubingPressureAverage;
            public LiveAverage annulusPressureAverage;
            public LiveAverage bHPAverage;
            public LiveAverage bhProppantConcentrationAverage;
            /// <summary>Slurry totals when the stage became current and now</summary>
            public double stageSlurryTotalStart;
            public double stageSlurryTotalCurrent;
            /// <summary>
            /// Set by ChangeStage. When no stage has it set, ResetIfNotStarted restarts the
            /// schedule.
            /// </summary>
            public bool stageStarted;

            // averages: from the running averages, or as read from the table
            double slurryFlowRateAverageValue, slurryDensityAverageValue, proppantConcentrationAverageValue, tubingPressureAverageValue,
                annulusPressureAverageValue, bHPAverageValue, bhProppantConcentrationAverageValue;
            /// <summary>
            /// Example: a running average with 3 samples averaging 4.2 returns 4.2 even if 5 was
            /// read from the table; a null or empty one returns the 5.
            /// </summary>
            static double Average(LiveAverage average, double value) { return (average != null && average.Count > 0) ? average.Average : value; }
            /// <summary>
            /// The setters store only the fallback value and leave any running average untouched.
            /// </summary>
            public double SlurryFlowRateAverage { get { return Average(slurryFlowRateAverage, slurryFlowRateAverageValue); } set { slurryFlowRateAverageValue = value; } }
            public double SlurryDensityAverage { get { return Average(slurryDensityAverage, slurryDensityAverageValue); } set { slurryDensityAverageValue = value; } }
            public double ProppantConcentrationAverage { get { return Average(proppantConcentrationAverage, proppantConcentrationAverageValue); } set { proppantConcentrationAverageValue = value; } }
            public double TubingPressureAverage { get { return Average(tubingPressureAverage, tubingPressureAverageValue); } set { tubingPressureAverageValue = value; } }
            public double AnnulusPressureAverage { get { return Average(annulusPressureAverage, annulusPressureAverageValue); } set { annulusPressureAverageValue = value; } }
            public double BHPAverage { get { return Average(bHPAverage, bHPAverageValue); } set { bHPAverageValue = value; } }
            public double BHProppantConcentrationAverage { get { return Average(bhProppantConcentrationAverage, bhProppantConcentrationAverageValue); } set { bhProppantConcentrationAverageValue = value; } }

            /// <summary>
            /// Slurry pumped in this stage so far
            /// </summary>
            public double CalculateCurrentStageSlurryTotal()
            {
                // A stage that has never been current has pumped nothing.
                if (!stageStarted) return 0;
                // Clamped at 0 in case the total reads below the stage's start.
                return Math.Max(0, stageSlurryTotalCurrent - stageSlurryTotalStart);
            }

            /// <summary>
            /// Designed proppant concentration at the stage's progress: the ramp from start to end over the designed stage volume
            /// </summary>
            public double CalculateProppantConcentration()
            {
                // A zero or negative design volume gives progress 0, and so the start
                // concentration, without dividing by zero.
                double progress = StepSlurryTotalDesign > 0 ? CalculateCurrentStageSlurryTotal() / StepSlurryTotalDesign : 0;
                progress = Math.Max(0, Math.Min(1, progress));
                // Example: start 100, end 300, design 20 m³ and 5 m³ pumped give progress 0.25 and
                // concentration 150; beyond 20 m³ it stays at 300.
                return ProppantConcentrationStartDesign + (ProppantConcentrationEndDesign - ProppantConcentrationStartDesign) * progress;
            }

            /// <summary>
            /// Forgets what was pumped, keeps the design
            /// </summary>
            public void ClearCurrentData()
            {
                // default(DateTime) is the unset date that SqlValue writes as NULL.
                StartDateTime = EndDateTime = new DateTime();
                StepSlurryTotal = JobSlurryTotal = StepTimeMinutes = JobTimeMinutes = 0;
                CurrentFlowRate = SlurryFlowRateMax = CurrentProppantConcentration = ProppantConcentrationMax = 0;
                stepProppantTotalStart = stepProppantTotalEnd = bhStepProppantTotalStart = bhStepProppantTotalEnd = 0;
                StepProppantTotal = JobProppantTotal = StepProppantTotalInPerforation = JobProppantTotalInPerforation = 0;
                StepFluidTotal = JobFluidTotal = ProppantRateAverage = FluidRateAverage = 0;
                TubingPressureMin = TubingPressureMax = AnnulusPressureMin = AnnulusPressureMax = BHPMin = BHPMax = 0;
                // The running averages are dropped first, so the average properties fall back to
                // the zeros set next.
                slurryFlowRateAverage = slurryDensityAverage = proppantConcentrationAverage = null;
                tubingPressureAverage = annulusPressureAverage = bHPAverage = bhProppantConcentrationAverage = null;
                SlurryFlowRateAverage = SlurryDensityAverage = ProppantConcentrationAverage = 0;
                TubingPressureAverage = AnnulusPressureAverage = BHPAverage = BHProppantConcentrationAverage = 0;
                stageSlurryTotalStart = stageSlurryTotalCurrent = 0;
                // Unstarted again: once every stage is cleared, the next GetStage or SetStage
                // resets the schedule to stage 0.
                stageStarted = false;
            }
        }

        public enum AdditiveUnits { l_m3, kg_m3 }
        public enum AdditiveTypes { Liquid, Dry }

        /// <summary>
        /// An additive: its name and number, the additive unit (pump) and unit number it is dosed by
        /// </summary>
        public class AdditiveType
        {
            public int Id = 1;
            public string Name = "";
            public AdditiveTypes Type;
            public AdditiveUnits Unit;
            public int UnitId = 1;
        }

        /// <summary>
        /// A channel (column) of the pumping schedule with a stage's value; dates are boolType
        /// </summary>
        public class ChannelIntType
        {
            /// <summary>
            /// boolType is used for date channels in FormatValue, SqlType and ReadPumpingSchedule.
            /// </summary>
            public enum DataTypes { boolType, floatType, intType, stringType }

            public string name = "";
            public string unit = "";
            /// <summary>
            /// GetChannelList starts selectedUnit equal to unit; value holds the text that
            /// FormatValue produced.
            /// </summary>
            public string selectedUnit = "";
            public string value = "";
            public DataTypes dataType;
            public bool IsCurrent;
            public bool IsDesign;
            public bool IsCustom;
            public bool IsInGroupAll;
            public bool IsInGroupBase;
            public bool IsInGroupFluid;
            public bool IsInGroupProppant;
            public bool IsInGroupAdditives;
            public bool IsInGroupJobSimulation;
            public bool IsInGroupNameWithID;
        }

        #endregion
    }
}
