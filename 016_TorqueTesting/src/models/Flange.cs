/*
 * Describes the parts chosen for one flange. These are the flange size with its bolt tightening
 * sequence, a bolt, a lubricant, and type, pressure rating and bolt length as text. Only
 * FlangeSetup raises PropertyChanged, on each setter, so bound views follow a changed choice.
 * Flange, Bolt and Lubricant are plain records, and their ToString gives the text shown in lists.
 */
using System.Text.Json.Serialization;

namespace TorqueTesting.models
{
    /// <summary>
    /// A flange size with its bolts' tightening sequence (bolt numbers from 1, in tightening order).
    /// </summary>
    public class Flange
    {
        public string Size { get; set; }
        public int[] TighteningSequence { get; set; }

        /// <summary>
        /// This is derived from the sequence and kept out of JSON. A null sequence counts as 0
        /// bolts; for example, the sequence {1,5,3,7,2,6,4,8} gives 8.
        /// </summary>
        [JsonIgnore]
        public int NumberOfBolts => TighteningSequence?.Length ?? 0;

        /// <summary>
        /// Shows the size followed by the bolt count in brackets, for example "(8 bolts)" after the
        /// size.
        /// </summary>
        public override string ToString() => $"{Size} ({NumberOfBolts} bolts)";
    }

    public class Bolt
    {
        public string Size { get; set; }
        public string NutSize { get; set; }
        public double SizeInch { get; set; }
        public double LoadLbs { get; set; }

        public override string ToString() => Size;
    }

    public class Lubricant
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public double KFactor { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// What is chosen for one flange: its size, bolts, lubricant, type, pressure rating and bolt length.
    /// </summary>
    public class FlangeSetup : INotifyPropertyChangedBase
    {
        /// <summary>
        /// These backing fields are written only through the notifying setters below.
        /// </summary>
        private Flange flange;
        private Bolt bolt;
        private Lubricant lubricant;
        private string flangeType, flangePressureRating, boltLength;

        public Flange Flange { get => flange; set { flange = value; OnPropertyChanged(nameof(Flange)); } }
        public Bolt Bolt { get => bolt; set { bolt = value; OnPropertyChanged(nameof(Bolt)); } }
        public Lubricant Lubricant { get => lubricant; set { lubricant = value; OnPropertyChanged(nameof(Lubricant)); } }
        public string FlangeType { get => flangeType; set { flangeType = value; OnPropertyChanged(nameof(FlangeType)); } }
        public string FlangePressureRating { get => flangePressureRating; set { flangePressureRating = value; OnPropertyChanged(nameof(FlangePressureRating)); } }
        public string BoltLength { get => boltLength; set { boltLength = value; OnPropertyChanged(nameof(BoltLength)); } }
    }
}
