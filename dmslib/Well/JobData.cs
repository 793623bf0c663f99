namespace dmslib
{
    /// <summary>
    /// The design of a job: well, pumping schedule and constants
    /// </summary>
    public class JobData
    {
        public PumpingScheduleType PumpingSchedule;
        public WellParameters WellParameters = new WellParameters();
        public JobConstantData Constants = new JobConstantData();
        /// <summary>Additives of the job (edited in 020's Additives window)</summary>
        public System.Collections.Generic.List<PumpingScheduleType.AdditiveType> Additives = new System.Collections.Generic.List<PumpingScheduleType.AdditiveType>();
    }

    /// <summary>
    /// Job constants of the bottom-hole calculation (values in the CALC_* units of BottomHoleSettings.Units)
    /// </summary>
    public class JobConstantData
    {
        public double SurfaceLineVolume;
        public double ClossurePressure;
        public bool ControlPointEnabled;
        public double ControlPointDepth;
        public double PackerMD;
        public double AnnulusPressure;
        /// <summary>BHC mode: zone pumped into and proppant specific gravity (kg/l)</summary>
        public int BHCInjectionZone = 1;
        public double ProppantSG = 2.65;
        /// <summary>Friction correction for proppant, 1..5 (see WellboreCalc.ProppantFrictionCorrection)</summary>
        public int ProppantCorrection = 5;
        /// <summary>Proppant concentration from slurry density: density step below which the concentration is 0, and a calibration factor</summary>
        public double PropFromDensityCalcThreshold;
        public double PropFromDensityCalcFactor = 1;
        public FluidTableType.FluidType WellboreInitialFluid;
        public WellboreData.InjectionLocations InjectionLocation = WellboreData.InjectionLocations.BottomPoint;
        public WellboreData.PumpingMode PumpingMode = WellboreData.PumpingMode.drillString;
    }

    /// <summary>
    /// Names of the job properties the bottom-hole programs write (also bookmarks of the job report)
    /// </summary>
    public static class SpecialBookmarks
    {
        public const string SURFACE_VOLUME = "SurfaceLineVolume";
        public const string INJECTION_ZONE_BHC = "InjectionZoneBHC";
        public const string PROPPANT_SG_BHC = "ProppantSGBHC";
        public const string PACKER_MD = "PackerMD";
        public const string ANNULUS_PRESSURE_SIM = "AnnulusPressureSimulation";
        public const string PROPPANT_CORRECTION = "ProppantCorrection";
        public const string PROPP_CONC_DENS_TRESHOLD = "ProppantConcFromDensityThreshold";
        public const string PROPP_CONC_DENS_FACTOR = "ProppantConcFromDensityFactor";
        public const string WELLBORE_INITIAL_FLUID = "WellboreInitialFluid";
        public const string CLOSURE_PRESSURE = "ClosurePressure";
        public const string CONTROL_POINT_MD = "ControlPointMD";
    }
}
