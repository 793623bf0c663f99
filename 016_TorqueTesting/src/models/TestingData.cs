/*
 * Tracks the torquing of one job as a list of FlangeData, plus a current flange index and nut
 * index that pick the nut incoming torque readings apply to. SetCurrentTorque raises that nut's
 * maximum and moves it to in progress, torqued or overtightened, firing NutTorqued or NutOvertigh
 * when its state changes. The navigation methods move the indexes, and OnCurrentChanged then
 * notifies the derived Current properties so bound views refresh. Only the main constructor sets
 * the database reference, so an instance read back from JSON has none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorqueTesting.models
{
    /// <summary>
    /// The torquing of one job: the tool, the flanges with their nuts in tightening sequence, and which
    /// flange and nut is being torqued. Torque values move the current nut to torqued or overtightened.
    /// Saved to and loaded from the job's TestingData.json.
    /// </summary>
    public class TestingData : INotifyPropertyChangedBase
    {
        /// <summary>
        /// Both events pass only this instance. When they fire, the nut concerned is still
        /// CurrentNut.
        /// </summary>
        public delegate void NutEvent(object sender);
        public event NutEvent NutTorqued;
        public event NutEvent NutOvertigh;

        public class JobInfoType
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public DateTime StartDate { get; set; }
        }

        /// <summary>
        /// This is null after Load, because deserialising uses the parameterless constructor.
        /// NewFlangeData and SetCurrentTorque check for that.
        /// </summary>
        private TorqueTestingDB torqueTestingDB;
        private Tool tool;
        private int currentFlangeIndex, currentNutIndex;
        private bool waitingForPressureDrop;

        /// <summary>For JSON.</summary>
        public TestingData() { }

        public TestingData(TorqueTestingDB torqueTestingDB)
        {
            this.torqueTestingDB = torqueTestingDB;
            // Each choice starts at the first entry of its table. The optional text lists use ?.,
            // but Flanges, Bolts and Lubricants must be non-null here.
            Tool = torqueTestingDB.ToolsAlphabetically.FirstOrDefault();
            var flangeSetup = new FlangeSetup
            {
                Flange = torqueTestingDB.Flanges.FirstOrDefault(),
                Bolt = torqueTestingDB.Bolts.FirstOrDefault(),
                Lubricant = torqueTestingDB.Lubricants.FirstOrDefault(),
                FlangeType = torqueTestingDB.FlangeTypes?.FirstOrDefault(),
                FlangePressureRating = torqueTestingDB.FlangePressureRatings?.FirstOrDefault(),
                BoltLength = torqueTestingDB.BoltLengths?.FirstOrDefault(),
            };
            // A new job starts with one flange, so index 0 is valid for CurrentFlangeData.
            Flanges.Add(NewFlangeData(flangeSetup));
        }

        public JobInfoType JobInfo { get; set; } = new JobInfoType();

        public Tool Tool { get => tool; set { tool = value; OnPropertyChanged(nameof(Tool)); } }

        public List<FlangeData> Flanges { get; set; } = new List<FlangeData>();

        public int CurrentFlangeIndex
        {
            get => currentFlangeIndex;
            // Changing flange also puts the nut index back to 0 through the field, and one
            // OnCurrentChanged call covers both changes.
            set { currentFlangeIndex = value; currentNutIndex = 0; OnCurrentChanged(); }
        }

        public int CurrentNutIndex
        {
            get => currentNutIndex;
            set { currentNutIndex = value; OnCurrentChanged(); }
        }

        [JsonIgnore] public int CurrentFlangeNumber => CurrentFlangeIndex + 1;
        [JsonIgnore] public int CurrentNutNumber => CurrentNutIndex + 1;
        /// <summary>
        /// These throw when an index is out of range. For instance, CurrentNut throws on a flange
        /// with no nuts.
        /// </summary>
        [JsonIgnore] public FlangeData CurrentFlangeData => Flanges[CurrentFlangeIndex];
        [JsonIgnore] public FlangeSetup CurrentFlangeSetup => CurrentFlangeData.FlangeSetup;
        [JsonIgnore] public NutData CurrentNut => CurrentFlangeData.Nuts[CurrentNutIndex];
        [JsonIgnore] public NutData.NutStates CurrentNutStatus => CurrentNut.State;
        [JsonIgnore] public float CurrentTorqueSetpoint => CurrentFlangeData.TorqueSetpoint;
        [JsonIgnore] public float CurrentTorqueOvertight => CurrentFlangeData.TorqueOvertight;
        /// <summary>
        /// This is also true for a flange with no nuts, since 0 &gt;= -1.
        /// </summary>
        [JsonIgnore] public bool LastNut => CurrentNutIndex >= CurrentFlangeData.Nuts.Length - 1;
        /// <summary>
        /// This is true when every nut after the current one is untouched. It is also true on the
        /// last nut, because All over an empty sequence is true.
        /// </summary>
        [JsonIgnore] public bool NextNutsNotStarted => CurrentFlangeData.Nuts.Skip(CurrentNutIndex + 1).All(nut => nut.State == NutData.NutStates.NotStarted);

        /// <summary>
        /// Kept out of JSON, so a loaded job starts with it false.
        /// </summary>
        [JsonIgnore]
        public bool WaitingForPressureDrop
        {
            get => waitingForPressureDrop;
            set { waitingForPressureDrop = value; OnPropertyChanged(nameof(WaitingForPressureDrop)); }
        }

        /// <summary>
        /// Sets the current flange up anew: its nuts in the flange's tightening sequence, not started, and
        /// the torque setpoint and overtight limit for its bolt and lubricant.
        /// </summary>
        public void ChangeFlangeType(FlangeSetup flangeSetup)
        {
            // Replaces the whole FlangeData, so the flange's earlier nut states, torques and start
            // time are lost.
            Flanges[CurrentFlangeIndex] = NewFlangeData(flangeSetup);
            CurrentNutIndex = 0;
        }

        private FlangeData NewFlangeData(FlangeSetup flangeSetup)
        {
            var flangeData = new FlangeData(flangeSetup);
            // Without a database, bolt or lubricant the setpoint stays 0, and SetCurrentTorque
            // then ignores every reading for this flange.
            if (torqueTestingDB != null && flangeSetup.Bolt != null && flangeSetup.Lubricant != null)
            {
                flangeData.TorqueSetpoint = torqueTestingDB.GetTorqueSetpoint(flangeSetup);
                // For example, a setpoint of 200 with threshold 1.1 gives an overtight limit of
                // 220.
                flangeData.TorqueOvertight = flangeData.TorqueSetpoint * torqueTestingDB.Settings.TorqueOvertightsThreshold;
            }
            return flangeData;
        }

        /// <summary>
        /// Goes to the next flange; past the last one a new flange is added with the current set-up.
        /// </summary>
        public void NextFlange()
        {
            if (CurrentFlangeIndex == Flanges.Count - 1)
            {
                // Copies the set-up field by field into a new FlangeSetup, so a later change to
                // one flange's set-up does not reach the other.
                var setup = CurrentFlangeSetup;
                Flanges.Add(NewFlangeData(new FlangeSetup
                {
                    Flange = setup.Flange, Bolt = setup.Bolt, Lubricant = setup.Lubricant,
                    FlangeType = setup.FlangeType, FlangePressureRating = setup.FlangePressureRating, BoltLength = setup.BoltLength
                }));
            }
            // The setter also resets the nut index to 0 and notifies.
            CurrentFlangeIndex++;
        }

        public void PreviousFlange()
        {
            if (CurrentFlangeIndex > 0)
                CurrentFlangeIndex--;
        }

        public void NextNut()
        {
            // On the last nut, this stays put instead of going past the end.
            if (!LastNut)
                CurrentNutIndex++;
        }

        public void PreviousNut()
        {
            if (CurrentNutIndex > 0)
                CurrentNutIndex--;
        }

        public void ResetNut()
        {
            // Clears the current nut so it can be torqued again. The flange's StartTime is kept.
            CurrentNut.State = NutData.NutStates.NotStarted;
            CurrentNut.TorqueMax = 0;
            CurrentNut.TorqueMaxAt = default;
            OnCurrentChanged();
        }

        /// <summary>
        /// Takes a torque value of the current nut: keeps its highest torque, and marks it torqued once the
        /// torque reaches the setpoint (by the detection factor), overtightened above the overtight limit.
        /// </summary>
        public void SetCurrentTorque(float torque, DateTime timestamp)
        {
            var flange = CurrentFlangeData;
            var nut = CurrentNut;
            // Only a reading above the nut's previous maximum counts, so falling torque never
            // lowers its state. With no setpoint, nothing is recorded.
            if (torque <= nut.TorqueMax || flange.TorqueSetpoint <= 0)
                return;
            nut.TorqueMax = torque;
            nut.TorqueMaxAt = timestamp;
            // The first counted reading of any nut on the flange sets the flange's StartTime.
            if (flange.StartTime == default)
                flange.StartTime = timestamp;

            // Without a database, as after a JSON load, the full setpoint must be reached.
            var tighteningDetectionFactor = torqueTestingDB?.Settings.TighteningDetectionFactor ?? 1;
            // With setpoint 200, factor 0.98 and overtight limit 220, a reading of 150 gives
            // InProgress, 196 gives Torqued and 221 gives Overtightened. Exactly 220 is still
            // Torqued.
            var state = torque > flange.TorqueOvertight ? NutData.NutStates.Overtightened
                : torque >= flange.TorqueSetpoint * tighteningDetectionFactor ? NutData.NutStates.Torqued
                : NutData.NutStates.InProgress;
            // Events fire only on a change of state. A nut going from torqued to overtightened
            // raises NutOvertigh once, and higher readings in the same state raise nothing.
            if (state == nut.State)
                return;
            nut.State = state;
            // Bound properties are refreshed before either event fires.
            OnCurrentChanged();
            if (state == NutData.NutStates.Torqued)
                NutTorqued?.Invoke(this);
            else if (state == NutData.NutStates.Overtightened)
                NutOvertigh?.Invoke(this);
        }

        private void OnCurrentChanged()
        {
            // Raises PropertyChanged for the two indexes and the nine properties derived from
            // them, eleven names in all.
            foreach (var name in new[] { nameof(CurrentFlangeIndex), nameof(CurrentFlangeNumber), nameof(CurrentFlangeData), nameof(CurrentFlangeSetup),
                nameof(CurrentNutIndex), nameof(CurrentNutNumber), nameof(CurrentNut), nameof(CurrentNutStatus),
                nameof(CurrentTorqueSetpoint), nameof(CurrentTorqueOvertight), nameof(LastNut) })
                OnPropertyChanged(name);
        }

        /// <summary>Reads a saved job; null where the file is absent or unreadable.</summary>
        public static TestingData Load(string filepath)
        {
            try
            {
                // A missing file and a read or parse error both give null, so callers cannot tell
                // the two cases apart.
                return File.Exists(filepath) ? JsonSerializer.Deserialize<TestingData>(File.ReadAllText(filepath)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void Save(string filepath, TestingData testingData)
        {
            // Saves public properties not marked JsonIgnore. The database reference and event
            // handlers are not saved, and any existing file is overwritten.
            File.WriteAllText(filepath, JsonSerializer.Serialize(testingData));
        }
    }
}
