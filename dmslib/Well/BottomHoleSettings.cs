using System.Collections.Generic;
using System.Windows.Media;

namespace dmslib
{
    /// <summary>
    /// Settings of the bottom-hole programs: how the inputs are read and smoothed, units shown, value boxes and colour bars.
    /// BottomHole (006) uses the flat members of the older layout (VolumeUnit, barBolors, Minimum, Maximum, lockCreatingData).
    /// </summary>
    public class BottomHoleSettings
    {
        // inputs: from the pumping schedule or calculated instead of read from a channel
        public bool StageFromPumpingSchedule = true;
        public bool CalculateProppantTotal = true;
        public bool ProppantConcFromPumpingSchedule;
        public bool ProppantConcFromSlurryDensity;
        public bool UseConstantAnnullusPressure;
        public bool FlowRateFromSlurryTotal;
        public bool CalculateSlurryDensity;
        /// <summary>0 none, 1 ignore a reset above 90% of the designed slurry total, 2 above 10%, 3 every reset</summary>
        public int IgnoreSlurryTotalResetLevel;

        // smoothing: new = (old·filter + value) / (filter + 1)
        public int ProppantConcentrationFilter;
        public int SurfacePressureFilter;
        public int AnnulusPressureFilter;
        public int FlowrateFilter;
        public int SlurryDensityFilter;
        public int BHPSmothingLevel;
        public int DerivativesSmothingLevel;

        /// <summary>Every how many rows the well is recalculated</summary>
        public int RecalculationResolution = 1;
        /// <summary>Seconds between the rows of a job simulation</summary>
        public int JobSimulationSampling;

        // wellbore view
        public bool DoNotGenerateEvents;
        public bool ShowAnnotation = true;
        public bool ColorsBasedOnStageNumber;

        public Units units = new Units();
        public List<ChannelPropertiesType> visibleChannelsProperties;
        public List<BarColorsSettings> barsColorSettings;

        // older layout (BottomHole)
        public string VolumeUnit = "m³";
        public SerializedColor[] barBolors;
        public double Minimum;
        public double Maximum = 1500;
        public bool lockCreatingData;

        /// <summary>
        /// Makes sure there are colour bar settings for a number of concentration channels
        /// </summary>
        public void InitColorBars(int count)
        {
            if (barsColorSettings == null) barsColorSettings = new List<BarColorsSettings>();
            while (barsColorSettings.Count < count) barsColorSettings.Add(new BarColorsSettings());
        }

        /// <summary>
        /// Units the values are shown in; the CALC_* units are those of the calculation (WellboreCalc)
        /// </summary>
        public class Units
        {
            public const string CALC_VOLUME_UNIT = "m³";
            public const string CALC_VOLUME_FLOW_RATE_UNIT = "m³/min";
            public const string CALC_PROPPANT_CONC_UNIT = "kg/m³";
            public const string CALC_WEIGHT = "kg";
            public const string CALC_PRESSURE_UNIT = "bar";
            public const string CALC_DENSITY_UNIT = "kg/m³";
            public const string CALC_PRESSURE_DERIVATIVE_UNIT = "bar/min";
            public const string CALC_VELOCITY_UNIT = "m/s";
            public const string CALC_SHEAR_RATE = "1/s";
            public const string CALC_VISCOSITY = "cP";
            public const string CALC_DEPTH_LEGTH_UNIT = "m";
            public const string CALC_INNER_DIAMETER_UNIT = "m";
            public const string CALC_POLYMER_CONCENTRATION_UNIT = "kg/m³";
            public const string CALC_VISCOSITY_CONS_INDEX_UNIT = "Pa·sⁿ";
            public const string CALC_PRESSURE_LOSS_UNIT = "bar/m";
            public const string CALC_SPECIFIC_GRAVITY = "kg/l";

            public string PressureUnit = CALC_PRESSURE_UNIT;
            public string DepthLengthUnit = CALC_DEPTH_LEGTH_UNIT;
            public string VolumeUnit = CALC_VOLUME_UNIT;
            public string VolumeFlowRateUnit = CALC_VOLUME_FLOW_RATE_UNIT;
            public string DensityUnit = CALC_DENSITY_UNIT;
            public string ProppantConcentrationUnit = CALC_PROPPANT_CONC_UNIT;
            public string Weight = CALC_WEIGHT;
            public string PressureDerivativeUnit = CALC_PRESSURE_DERIVATIVE_UNIT;
            public string VelocityUnit = CALC_VELOCITY_UNIT;
            public string ShearRate = CALC_SHEAR_RATE;
            public string Viscosity = CALC_VISCOSITY;
            public string InnerDiameterUnit = CALC_INNER_DIAMETER_UNIT;
            public string PerforationDiameterUnit = CALC_INNER_DIAMETER_UNIT;
            public string PolymerConcentrationUnit = CALC_POLYMER_CONCENTRATION_UNIT;
            public string ViscosityConsistencyIndexUnit = CALC_VISCOSITY_CONS_INDEX_UNIT;
            public string PressureLossUnit = CALC_PRESSURE_LOSS_UNIT;
            public string SpecificGravity = CALC_SPECIFIC_GRAVITY;
            public string BulkDensity = CALC_DENSITY_UNIT;
            public string Density = CALC_DENSITY_UNIT;

            public Units() { }

            /// <summary>
            /// The user's default unit of each quantity
            /// </summary>
            public Units(UnitConverter unitConverter)
            {
                PressureUnit = DefaultUnit(unitConverter, CALC_PRESSURE_UNIT);
                DepthLengthUnit = DefaultUnit(unitConverter, CALC_DEPTH_LEGTH_UNIT);
                VolumeUnit = DefaultUnit(unitConverter, CALC_VOLUME_UNIT);
                VolumeFlowRateUnit = DefaultUnit(unitConverter, CALC_VOLUME_FLOW_RATE_UNIT);
                DensityUnit = DefaultUnit(unitConverter, CALC_DENSITY_UNIT);
                ProppantConcentrationUnit = DefaultUnit(unitConverter, CALC_PROPPANT_CONC_UNIT);
                Weight = DefaultUnit(unitConverter, CALC_WEIGHT);
                PressureDerivativeUnit = DefaultUnit(unitConverter, CALC_PRESSURE_DERIVATIVE_UNIT);
                VelocityUnit = DefaultUnit(unitConverter, CALC_VELOCITY_UNIT);
                ShearRate = DefaultUnit(unitConverter, CALC_SHEAR_RATE);
                Viscosity = DefaultUnit(unitConverter, CALC_VISCOSITY);
                InnerDiameterUnit = DefaultUnit(unitConverter, "inch");
                PerforationDiameterUnit = DefaultUnit(unitConverter, "inch");
                PolymerConcentrationUnit = DefaultUnit(unitConverter, CALC_POLYMER_CONCENTRATION_UNIT);
                ViscosityConsistencyIndexUnit = DefaultUnit(unitConverter, CALC_VISCOSITY_CONS_INDEX_UNIT);
                PressureLossUnit = DefaultUnit(unitConverter, CALC_PRESSURE_LOSS_UNIT);
                SpecificGravity = DefaultUnit(unitConverter, CALC_SPECIFIC_GRAVITY);
                Density = DensityUnit;
                BulkDensity = DensityUnit;
            }

            /// <summary>
            /// The default unit of the quantity a unit measures; the unit itself if the converter does not know it
            /// </summary>
            static string DefaultUnit(UnitConverter unitConverter, string unit)
            {
                if (unitConverter != null && unitConverter.TryGetUnitParameters(unit, out UnitConverter.unitType unitType))
                {
                    string defaultUnit = unitConverter.GetDefaultUnit(unitType.physicalSize);
                    if (!string.IsNullOrEmpty(defaultUnit)) return defaultUnit;
                }
                return unit;
            }
        }

        /// <summary>
        /// Visibility and unit of a value box
        /// </summary>
        public class ChannelPropertiesType
        {
            public string Name;
            public string Unit;
            public bool Visibility;
        }

        /// <summary>
        /// Range and five gradient colours of a concentration's colour bar
        /// </summary>
        public class BarColorsSettings
        {
            public double Minimum;
            public double Maximum = 1500;
            public Color[] BarBolors = new Color[] { Color.FromArgb(255, 0, 0, 75), Colors.Blue, Colors.Lime, Colors.Yellow, Colors.Red };
        }
    }
}
