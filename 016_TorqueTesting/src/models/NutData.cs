using System;

namespace TorqueTesting.models
{
    /// <summary>
    /// One nut of a flange: its bolt position (from 0, around the flange), its state and the highest torque it got.
    /// </summary>
    public class NutData : INotifyPropertyChangedBase
    {
        public enum NutStates { NotStarted, InProgress, Torqued, Overtightened }

        private NutStates state;
        private float torqueMax;

        public NutData() { }

        public NutData(int boltPosition)
        {
            BoltPosition = boltPosition;
        }

        public int BoltPosition { get; set; }
        public NutStates State { get => state; set { state = value; OnPropertyChanged(nameof(State)); } }
        public float TorqueMax { get => torqueMax; set { torqueMax = value; OnPropertyChanged(nameof(TorqueMax)); } }
        public DateTime TorqueMaxAt { get; set; }
    }
}
