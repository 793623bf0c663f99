using System.Collections.Generic;

namespace dmslib
{
    /// <summary>
    /// Geometry of a well: tubulars, deviation survey and injection points (perforated zones).
    /// Depths in BottomHoleSettings.Units.CALC_DEPTH_LEGTH_UNIT, diameters in CALC_INNER_DIAMETER_UNIT.
    /// </summary>
    public class WellParameters
    {
        public List<WellTubularDataPoint> WellTubularData = new List<WellTubularDataPoint>();
        public List<WellDeviationDataPoint> WellDeviationData = new List<WellDeviationDataPoint>();
        public List<WellInjectionPoint> InjectionPoints = new List<WellInjectionPoint>();

        /// <summary>
        /// A tubular section from topMD to bottomMD, inside a casing
        /// </summary>
        public class WellTubularDataPoint
        {
            /// <summary>Number of the section in the well's tubular list</summary>
            public double id;
            public double topMD;
            public double bottomMD;
            public double innerDiameter;
            public double outerDiameter;
            public double casingInnerDiameter;
            public double casingOuterDiameter;
        }

        /// <summary>
        /// A survey station: measured depth, true vertical depth and azimuth (degrees)
        /// </summary>
        public class WellDeviationDataPoint
        {
            public double md;
            public double tvd;
            public double azi;
        }

        /// <summary>
        /// A perforated zone
        /// </summary>
        public class WellInjectionPoint
        {
            public int Zone;
            public double TopMD;
            public double BottomMD;
            public int NrOfPerforation;
            public double PerfDiameter;
        }

        /// <summary>
        /// Well description of the older BottomHole program: the two volumes only
        /// </summary>
        public class OldWellParameters
        {
            public double SurfaceVolume;
            public string SurfaceVolumeUnit = "m³";
            public double WellboreVolume;
            public string WellboreVolumeUnit = "m³";
        }
    }
}
