/*
 * Holds one torque tool's serial number, type, manufacturer, K factor and optional calibration
 * dates as JSON-serialized properties. TypeAndMfg and EditMode are left out of JSON: the first is
 * only a display label built from Type and Manufacturer, and the second is a UI flag.
 */
using System;
using System.Text.Json.Serialization;

namespace TorqueTesting.models
{
    /// <summary>
    /// A torque tool; KFactor turns the tool's pressure into torque.
    /// </summary>
    public class Tool : INotifyPropertyChangedBase
    {
        private bool editMode;

        public string SerialNumber { get; set; }
        public string Type { get; set; }
        public string Manufacturer { get; set; }
        public double KFactor { get; set; }
        public DateTime? CalibrationDate { get; set; }
        public DateTime? CalibrationDueDate { get; set; }

        [JsonIgnore]
        public string TypeAndMfg => $"{Type} ({Manufacturer})";

        [JsonIgnore]
        public bool EditMode
        {
            get => editMode;
            // Only EditMode calls OnPropertyChanged, so a binding sees its changes but not changes
            // to the plain auto-properties above.
            set { editMode = value; OnPropertyChanged(nameof(EditMode)); }
        }

        public override string ToString() => $"{SerialNumber} {TypeAndMfg}";
    }
}
