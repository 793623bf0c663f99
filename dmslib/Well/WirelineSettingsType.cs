using System.Collections.Generic;
using System.Windows.Media;

namespace dmslib
{
    /// <summary>
    /// Settings of the wireline program: tension and speed gauges and the wellbore diagram with its zones
    /// </summary>
    public class WirelineSettingsType
    {
        public bool CalculateDiffTention;
        public bool CalculateIncTention;
        public bool IncrementalMode;
        public bool InnerGaugeVisible = true;
        public bool WellboreVisible = true;
        public bool Pressure1NotAvailable;
        public bool Pressure2NotAvailable;
        /// <summary>Time base of the differential tension</summary>
        public double DiffModeTimeBaseSec = 60;
        public double WellTopMD;
        public double WellBottomMD = 1000;
        public GaugeSettingsType GaugeTensionSettings = new GaugeSettingsType();
        public GaugeSettingsType GaugeDiffTensionSettings = new GaugeSettingsType() { RangePlusMinus = true };
        public GaugeSettingsType GaugeIncTensionSettings = new GaugeSettingsType() { RangePlusMinus = true };
        public GaugeSettingsType GaugeSpeedSettings = new GaugeSettingsType();
        public List<ZoneType> Zones = new List<ZoneType>();

        /// <summary>
        /// Scale (0..RangeMax, or ±RangeMax) and alarm/warning limits of a gauge
        /// </summary>
        public class GaugeSettingsType
        {
            public string Name = "";
            public bool RangePlusMinus;
            public double RangeMax = 100;
            public bool MinAlarmEnabled;
            public double MinAlarmValue;
            public bool MinWarningEnabled;
            public double MinWarningValue;
            public bool MaxWarningEnabled;
            public double MaxWarningValue;
            public bool MaxAlarmEnabled;
            public double MaxAlarmValue;
        }

        /// <summary>
        /// A coloured depth interval of the wellbore diagram
        /// </summary>
        public class ZoneType
        {
            public double Top;
            public double Bottom;
            public Color Color;

            public ZoneType() { }

            public ZoneType(double top, double bottom, Color color)
            {
                Top = top;
                Bottom = bottom;
                Color = color;
            }
        }
    }
}
