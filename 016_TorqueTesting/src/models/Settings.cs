namespace TorqueTesting.models
{
    /// <summary>
    /// The program's settings, stored in DB.json with the reference tables.
    /// </summary>
    public class Settings
    {
        public int PressureRounding { get; set; } = 0;
        public int TorqueRounding { get; set; } = 0;
        /// <summary>Below this value the tool counts as released.</summary>
        public float ZeroPressure { get; set; } = 50;
        /// <summary>Share of the torque setpoint that a nut must reach to count as torqued.</summary>
        public float TighteningDetectionFactor { get; set; } = 0.98f;
        /// <summary>Share of the torque setpoint above which a nut is overtightened; the torque bar shows 110 %.</summary>
        public float TorqueOvertightsThreshold { get; set; } = 1.1f;
        public int DBReadingPeriodMs { get; set; } = 500;
        public string FlangeTorqueUnitName { get; set; } = "FLANGE TORQUE";
        public string FlangeTorqueWindowTemplate { get; set; } = "FlangeTorque.cfg";
        public string FlangeTorqueDocxMainTemplate { get; set; } = "FlangeTorqueMain.docx";
        public string FlangeTorqueDocsFlangeTemplate { get; set; } = "FlangeTorqueFlange.docx";
        public bool AutoNutSwitching { get; set; } = true;
        public int FlangeImageSizePxls { get; set; } = 600;
        public double ChartRangeStartOffsetSec { get; set; } = -60;
        public double ChartRangeEndOffsetSec { get; set; } = 30;
        public float ChartSizeFactor { get; set; } = 1;
    }
}
