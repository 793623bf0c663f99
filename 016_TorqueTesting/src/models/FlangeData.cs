/*
 * Holds the torquing of one flange. Built from a FlangeSetup, it turns the flange's tightening
 * sequence into one NutData per bolt, keeping the tightening order.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace TorqueTesting.models
{
    /// <summary>
    /// The torquing of one flange: its set-up, its nuts in tightening order, the torque limits and the times.
    /// </summary>
    public class FlangeData : INotifyPropertyChangedBase
    {
        /// <summary>
        /// Starts empty rather than null, so TotalNuts and AllNutsTorqued work on a flange built
        /// without a sequence.
        /// </summary>
        private NutData[] nuts = Array.Empty<NutData>();

        public FlangeData() { }

        public FlangeData(FlangeSetup flangeSetup)
        {
            FlangeSetup = flangeSetup;
            // Bolt numbers count from 1 but nut positions from 0, hence bolt - 1: the sequence
            // {1,3,2,4} gives positions 0,2,1,3. With no flange or no sequence, the flange has no
            // nuts.
            Nuts = flangeSetup.Flange?.TighteningSequence?.Select(bolt => new NutData(bolt - 1)).ToArray() ?? Array.Empty<NutData>();
        }

        public FlangeSetup FlangeSetup { get; set; }
        public NutData[] Nuts { get => nuts; set { nuts = value; OnPropertyChanged(nameof(Nuts)); } }
        public float TorqueSetpoint { get; set; }
        public float TorqueOvertight { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        [JsonIgnore]
        public int TotalNuts => Nuts.Length;

        /// <summary>
        /// An empty nut list counts as not done. An overtightened nut counts as finished along with
        /// a torqued one.
        /// </summary>
        [JsonIgnore]
        public bool AllNutsTorqued => Nuts.Length > 0 && Nuts.All(nut => nut.State == NutData.NutStates.Torqued || nut.State == NutData.NutStates.Overtightened);
    }
}
