using System;
using System.Collections.Generic;
using System.Linq;
using static dmslib.WellParameters;

namespace dmslib
{
    /// <summary>
    /// The well as a row of segments from the wellhead down, filled by what was pumped (plug flow): each pumped record
    /// moves down by the volume pumped after it, through the surface lines first. Per segment it gives the fluid there,
    /// the proppant in the well above it and the pressures at its bottom (surface pressure + hydrostatic - friction).
    /// Volumes m³, flow rate m³/min, depths m, pressures bar (BottomHoleSettings.Units.CALC_*).
    /// </summary>
    public class WellboreData
    {
        public enum PumpingMode { drillString, Wireline }
        public enum InjectionLocations { TopPoint, MiddlePoint, BottomPoint }

        /// <summary>Number of segments the well is cut into</summary>
        public const int NUMBER_OF_SEGMENTS = 200;
        const int NUMBER_OF_PROPPANT_CORRECTIONS = 5;

        public WellParameters WellParameters;
        public PumpingMode pumpingMode;
        public int InjectionZone;
        public int actualStage;
        public double dischargeFlowRate;
        public double surfacePressure;
        public double annulusPressure;
        /// <summary>Volume of the well from the wellhead down to the current zone</summary>
        public double WellboreVolume;
        public SurfaceVolumeBufferType SurfaceVolumeBuffer;
        public List<WellSegment> AllSegments = new List<WellSegment>();
        /// <summary>The segments down to the current zone</summary>
        public List<WellSegment> ActiveSegments = new List<WellSegment>();
        public WellInjectionPoint CurrentInjectionPoint;
        public double CurrentInjectionPointTopMD;
        public double CurrentInjectionPointBottomMD;

        int nrOfConcentrations;

        public WellboreData(WellParameters wellParameters, int injectionZone, double surfaceLineVolume, PumpingMode pumpingMode)
        {
            WellParameters = wellParameters ?? new WellParameters();
            this.pumpingMode = pumpingMode;
            SurfaceVolumeBuffer = new SurfaceVolumeBufferType() { SurfaceVolume = surfaceLineVolume };
            CreateSegments();
            ChangeZone(injectionZone);
        }

        #region segments

        void CreateSegments()
        {
            double totalDepth = 0;
            foreach (var t in WellParameters.WellTubularData) totalDepth = Math.Max(totalDepth, t.bottomMD);
            foreach (var p in WellParameters.InjectionPoints) totalDepth = Math.Max(totalDepth, p.BottomMD);
            foreach (var d in WellParameters.WellDeviationData) totalDepth = Math.Max(totalDepth, d.md);

            AllSegments.Clear();
            int count = totalDepth > 0 ? NUMBER_OF_SEGMENTS : 0;
            for (int i = 0; i <= count; i++)
            {
                double md = count == 0 ? 0 : totalDepth * i / count;
                WellSegment segment = new WellSegment();
                segment.id = i;
                segment.wellDeviationDataPoint = GetDeviationPoint(md);
                segment.totalLength = md;
                segment.totalDepth = segment.wellDeviationDataPoint.tvd;
                segment.isUpdated = true;
                if (i > 0)
                {
                    WellSegment previous = AllSegments[i - 1];
                    segment.previousSegment = previous;
                    segment.length = md - previous.totalLength;
                    double sin = (segment.totalDepth - previous.totalDepth) / segment.length;
                    segment.verticalAngle = Math.Asin(Math.Max(-1, Math.Min(1, sin)));
                    segment.horizontalAngle = segment.wellDeviationDataPoint.azi * Math.PI / 180;
                    segment.wellTubularDataPoint = GetTubular(md - segment.length / 2);
                    segment.totalVolume = previous.totalVolume + WellboreCalc.FlowArea_m2(segment.wellTubularDataPoint, pumpingMode) * segment.length;
                }
                else
                {
                    segment.verticalAngle = Math.PI / 2;
                    segment.wellTubularDataPoint = GetTubular(0);
                }
                var tubular = segment.wellTubularDataPoint;
                segment.viewDiameter = Math.Max(Math.Max(tubular.casingOuterDiameter, tubular.casingInnerDiameter), Math.Max(tubular.outerDiameter, tubular.innerDiameter));
                AllSegments.Add(segment);
            }
        }

        /// <summary>
        /// The tubular at a depth: the section that holds it, else the last section above it, else the first one
        /// </summary>
        WellTubularDataPoint GetTubular(double md)
        {
            WellTubularDataPoint found = null;
            foreach (var t in WellParameters.WellTubularData.OrderBy(x => x.topMD))
            {
                if (found == null || t.topMD <= md) found = t;
                if (md >= t.topMD && md <= t.bottomMD) return t;
            }
            return found ?? new WellTubularDataPoint();
        }

        /// <summary>
        /// Survey point at a measured depth: TVD and azimuth linear between the stations, the well vertical above the first
        /// station and at the last station's inclination below the last one; vertical with no survey
        /// </summary>
        WellDeviationDataPoint GetDeviationPoint(double md)
        {
            var stations = WellParameters.WellDeviationData.OrderBy(x => x.md).ToList();
            if (stations.Count == 0) return new WellDeviationDataPoint() { md = md, tvd = md, azi = 0 };
            WellDeviationDataPoint previous = new WellDeviationDataPoint() { md = 0, tvd = 0, azi = stations[0].azi };
            foreach (var s in stations)
            {
                if (md <= s.md)
                {
                    double f = s.md > previous.md ? (md - previous.md) / (s.md - previous.md) : 1;
                    return new WellDeviationDataPoint() { md = md, tvd = previous.tvd + f * (s.tvd - previous.tvd), azi = previous.azi + f * (s.azi - previous.azi) };
                }
                if (s.md > previous.md || s == stations[0]) previous = s;
            }
            double ratio = 1;
            if (stations.Count > 1)
            {
                var beforeLast = stations[stations.Count - 2];
                if (previous.md > beforeLast.md) ratio = (previous.tvd - beforeLast.tvd) / (previous.md - beforeLast.md);
            }
            else if (previous.md > 0) ratio = previous.tvd / previous.md;
            return new WellDeviationDataPoint() { md = md, tvd = previous.tvd + (md - previous.md) * ratio, azi = previous.azi };
        }

        /// <summary>
        /// Pumps into another zone: the well is active down to the bottom of that zone's injection point
        /// (down to the bottom of the well if the zone has none). Takes no lock: the caller that pumps holds the well's
        /// lock and has the UI thread change the zone while it waits
        /// </summary>
        public void ChangeZone(int zone)
        {
            InjectionZone = zone;
            CurrentInjectionPoint = GetInjectionPoint(zone);
            CurrentInjectionPointTopMD = CurrentInjectionPoint.TopMD;
            CurrentInjectionPointBottomMD = CurrentInjectionPoint.BottomMD;
            int last = GetIndex(AllSegments, CurrentInjectionPoint.BottomMD);
            ActiveSegments = AllSegments.Take(last + 1).ToList();
            WellboreVolume = ActiveSegments.Last().totalVolume;
            foreach (var s in AllSegments) s.isUpdated = true;
        }

        WellInjectionPoint GetInjectionPoint(int zone)
        {
            var point = WellParameters.InjectionPoints.FirstOrDefault(x => x.Zone == zone);
            if (point != null) return point;
            double bottom = AllSegments.Last().totalLength;
            return new WellInjectionPoint() { Zone = zone, TopMD = bottom, BottomMD = bottom };
        }

        static int GetIndex(List<WellSegment> segments, double md)
        {
            for (int i = 0; i < segments.Count; i++)
                if (segments[i].totalLength >= md) return i;
            return segments.Count - 1;
        }

        /// <summary>
        /// Index (in ActiveSegments) of the segment that holds a measured depth
        /// </summary>
        public int GetSegmentIndex(double md)
        {
            return GetIndex(ActiveSegments, md);
        }

        /// <summary>
        /// Index (in ActiveSegments) of the segment at the top, middle or bottom of a zone's injection point
        /// </summary>
        public int GetBottomHoleSegmentIndex(int zone, InjectionLocations injectionLocation)
        {
            WellInjectionPoint point = GetInjectionPoint(zone);
            double md = point.BottomMD;
            if (injectionLocation == InjectionLocations.TopPoint) md = point.TopMD;
            else if (injectionLocation == InjectionLocations.MiddlePoint) md = (point.TopMD + point.BottomMD) / 2;
            return GetSegmentIndex(md);
        }

        #endregion

        #region records

        /// <summary>
        /// Empties the well and the surface lines; the records will carry a number of concentrations
        /// </summary>
        public void ClearRecords(int nrOfConcentrations)
        {
            lock (this)
            {
                this.nrOfConcentrations = nrOfConcentrations;
                SurfaceVolumeBuffer.InputRecords.Clear();
                SurfaceVolumeBuffer.VolumeTotalIn = 0;
                SurfaceVolumeBuffer.ProppantTotal = 0;
                SurfaceVolumeBuffer.ProppantTotalOnSurface = 0;
                SurfaceVolumeBuffer.ActualDateTime = new DateTime();
                dischargeFlowRate = 0;
                surfacePressure = 0;
                annulusPressure = 0;
                foreach (var s in AllSegments)
                {
                    s.record = null;
                    s.isUpdated = true;
                }
                UpdateWellboreData();
            }
        }

        /// <summary>
        /// Fills the surface lines and the well with a fluid before pumping starts: what is pumped next
        /// comes after a volume of surface lines + well (the callers add that volume to the slurry totals)
        /// </summary>
        public void InitialFluid(FluidTableType.FluidType fluid)
        {
            var stage = new PumpingScheduleType.PumpingStageType() { Fluid = fluid, Proppant = new ProppantTableType.ProppantType() { Name = "-" } };
            var record = new InputRecord(new DateTime(), SurfaceVolumeBuffer.SurfaceVolume + WellboreVolume, 0, 0, new double[nrOfConcentrations], fluid.FluidDensity, stage);
            record.IsInitialFluid = true;
            AddRecord(record, dischargeFlowRate, surfacePressure, annulusPressure, true);
        }

        /// <summary>
        /// Adds what was pumped since the previous record, with the current rate and surface pressures
        /// </summary>
        public void AddRecord(InputRecord record, double dischargeFlowRate, double surfacePressure, double annulusPressure, bool update)
        {
            lock (this)
            {
                var records = SurfaceVolumeBuffer.InputRecords;
                if (records.Count == 0)
                {
                    record.volumePosition = record.slurryTotal;
                    record.proppantMass = 0;
                }
                else
                {
                    InputRecord previous = records.Last();
                    // a slurry total that falls (counter reset) pumps nothing
                    double pumped = Math.Max(0, record.slurryTotal - previous.slurryTotal);
                    record.volumePosition = previous.volumePosition + pumped;
                    record.proppantMass = previous.proppantMass + pumped * Math.Max(0, record.proppantTotal);
                }
                records.Add(record);
                SurfaceVolumeBuffer.VolumeTotalIn = record.volumePosition;
                SurfaceVolumeBuffer.ProppantTotal = record.proppantMass;
                if (!record.IsInitialFluid) SurfaceVolumeBuffer.ActualDateTime = record.DateTime;
                this.dischargeFlowRate = dischargeFlowRate;
                this.surfacePressure = surfacePressure;
                this.annulusPressure = annulusPressure;
                if (update) UpdateWellboreData();
            }
        }

        /// <summary>
        /// The record that was pumped when the total pumped reached a volume (null before the first record)
        /// </summary>
        InputRecord GetRecordAt(double volume)
        {
            var records = SurfaceVolumeBuffer.InputRecords;
            if (records.Count == 0) return null;
            int lo = 0, hi = records.Count - 1;
            if (volume > records[hi].volumePosition) return null;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (records[mid].volumePosition >= volume) hi = mid;
                else lo = mid + 1;
            }
            if (lo == 0 && volume < records[0].volumePosition && !records[0].IsInitialFluid) return null;
            return records[lo];
        }

        /// <summary>
        /// Proppant mass pumped until the total pumped reached a volume
        /// </summary>
        double GetProppantMassAt(double volume)
        {
            var records = SurfaceVolumeBuffer.InputRecords;
            if (records.Count == 0 || volume <= records[0].volumePosition) return 0;
            InputRecord last = records.Last();
            if (volume >= last.volumePosition) return last.proppantMass;
            InputRecord record = GetRecordAt(volume);
            return record.proppantMass - (record.volumePosition - volume) * Math.Max(0, record.proppantTotal);
        }

        /// <summary>
        /// Moves the pumped records down the well and works out per segment the fluid, the proppant above it and the
        /// hydrostatic, friction and bottom pressures
        /// </summary>
        public void UpdateWellboreData()
        {
            lock (this)
            {
                double volumeIn = SurfaceVolumeBuffer.VolumeTotalIn;
                double surfaceVolume = SurfaceVolumeBuffer.SurfaceVolume;
                double proppantAtWellhead = GetProppantMassAt(volumeIn - surfaceVolume);
                SurfaceVolumeBuffer.ProppantTotal = GetProppantMassAt(volumeIn);
                SurfaceVolumeBuffer.ProppantTotalOnSurface = SurfaceVolumeBuffer.ProppantTotal - proppantAtWellhead;

                double hydrostatic = 0, fluidFriction = 0;
                double[] friction = new double[NUMBER_OF_PROPPANT_CORRECTIONS];
                InputRecord above = null;
                foreach (WellSegment segment in ActiveSegments)
                {
                    double volumeAtBottom = volumeIn - surfaceVolume - segment.totalVolume;
                    InputRecord record = GetRecordAt(volumeAtBottom);
                    if (record != segment.record)
                    {
                        segment.record = record;
                        segment.isUpdated = true;
                    }
                    segment.proppantInWellboreTotal = proppantAtWellhead - GetProppantMassAt(volumeAtBottom);

                    // below the front of what was pumped, the well is taken as full of the first fluid
                    InputRecord content = record ?? above;
                    if (record != null) above = record;
                    if (content != null && segment.length > 0)
                    {
                        double density = GetDensity(content);
                        hydrostatic += WellboreCalc.HydrostaticPressure_bar(density, segment.totalDepth - segment.previousSegment.totalDepth);
                        double loss = GetFluidFriction_bar_m(content, segment.wellTubularDataPoint) * segment.length;
                        fluidFriction += loss;
                        FluidTableType.FluidType fluid = content.stage?.Fluid;
                        double fluidDensity = (fluid != null && fluid.FluidDensity > 0) ? fluid.FluidDensity : density;
                        double proppantSG = content.stage?.Proppant?.SpecificGravity ?? 0;
                        for (int i = 0; i < NUMBER_OF_PROPPANT_CORRECTIONS; i++)
                            friction[i] += loss * WellboreCalc.ProppantFrictionCorrection(i + 1, content.proppantConcentration, proppantSG, fluidDensity);
                    }
                    segment.hydrostaticPressureTotal = hydrostatic;
                    segment.fluidFrictionPressureLossTotal = fluidFriction;
                    segment.fluidAndProppantFrictionPressureLossTotal1 = friction[0];
                    segment.fluidAndProppantFrictionPressureLossTotal2 = friction[1];
                    segment.fluidAndProppantFrictionPressureLossTotal3 = friction[2];
                    segment.fluidAndProppantFrictionPressureLossTotal4 = friction[3];
                    segment.fluidAndProppantFrictionPressureLossTotal5 = friction[4];
                    segment.pressureNoProppCorrTotal = surfacePressure + hydrostatic - fluidFriction;
                    segment.pressureProppCorrTotal1 = surfacePressure + hydrostatic - friction[0];
                    segment.pressureProppCorrTotal2 = surfacePressure + hydrostatic - friction[1];
                    segment.pressureProppCorrTotal3 = surfacePressure + hydrostatic - friction[2];
                    segment.pressureProppCorrTotal4 = surfacePressure + hydrostatic - friction[3];
                    segment.pressureProppCorrTotal5 = surfacePressure + hydrostatic - friction[4];
                }
            }
        }

        static double GetDensity(InputRecord record)
        {
            if (record.slurryDensity > 0) return record.slurryDensity;
            FluidTableType.FluidType fluid = record.stage?.Fluid;
            if (fluid == null) return 0;
            return WellboreCalc.SlurryDensity_kg_m3(record.proppantConcentration, record.stage.Proppant?.SpecificGravity ?? 0, fluid.FluidDensity);
        }

        /// <summary>
        /// Friction pressure loss per length of the clean fluid of a record at the current rate, aged since it was pumped
        /// </summary>
        double GetFluidFriction_bar_m(InputRecord record, WellTubularDataPoint tubular)
        {
            FluidTableType.FluidType fluid = record.stage?.Fluid;
            if (fluid == null || dischargeFlowRate <= 0) return 0;
            double diameter = WellboreCalc.HydraulicDiameter_m(tubular, pumpingMode);
            if (fluid.Description == FluidTableType.FluidDescriptions.Friction)
                return WellboreCalc.GetPressureDropFromFrictionData_bar_m(fluid, dischargeFlowRate, diameter);
            var rheology = fluid.GetRheologyData((SurfaceVolumeBuffer.ActualDateTime - record.DateTime).TotalMinutes);
            double density = fluid.FluidDensity > 0 ? fluid.FluidDensity : GetDensity(record);
            double velocity = WellboreCalc.Velocity_m_s(dischargeFlowRate, tubular, pumpingMode);
            double re = WellboreCalc.GetReynoldsNumber(rheology, diameter, velocity, density);
            return WellboreCalc.GetPressureDropFromRheologyData_bar_m(rheology, diameter, velocity, density, re, 1, fluid.DefaultFactorXA, fluid.DefaultFactorXB);
        }

        #endregion

        #region types

        /// <summary>
        /// What went into the surface lines: all records, totals and the time of the last record
        /// </summary>
        public class SurfaceVolumeBufferType
        {
            public double SurfaceVolume;
            public double VolumeTotalIn;
            public double ProppantTotal;
            public double ProppantTotalOnSurface;
            public DateTime ActualDateTime;
            public List<InputRecord> InputRecords = new List<InputRecord>();
        }

        /// <summary>
        /// One sample of what is pumped: slurry total, added proppant concentration, proppant mass per volume of slurry
        /// pumped since the previous sample (proppantTotal, kg/m³), slurry density and the logged concentrations
        /// </summary>
        public class InputRecord
        {
            public DateTime DateTime;
            public double slurryTotal;
            public double proppantConcentration;
            public double proppantTotal;
            public double slurryDensity;
            public double[] concentrations;
            public PumpingScheduleType.PumpingStageType stage;
            public bool IsInitialFluid;
            internal double volumePosition;
            internal double proppantMass;

            public InputRecord(DateTime dateTime, double slurryTotal, double proppantConcentration, double proppantTotal, double[] logData)
            {
                DateTime = dateTime;
                this.slurryTotal = slurryTotal;
                this.proppantConcentration = proppantConcentration;
                this.proppantTotal = proppantTotal;
                concentrations = logData;
            }

            public InputRecord(DateTime dateTime, double slurryTotal, double proppantConcentration, double proppantTotal, double[] logData,
                double slurryDensity, PumpingScheduleType.PumpingStageType stage)
                : this(dateTime, slurryTotal, proppantConcentration, proppantTotal, logData)
            {
                this.slurryDensity = slurryDensity;
                this.stage = stage;
            }
        }

        /// <summary>
        /// A raw input channel: its SQL values, the values used and a smoothing filter
        /// </summary>
        public class InputChannel
        {
            public double currentSQLValue;
            public double previousSQLValue;
            public double currentValue;
            public double previousValue;
            public double filter;

            /// <summary>
            /// currentValue = (previousValue·filter + currentValue) / (filter + 1)
            /// </summary>
            public void FilterData()
            {
                currentValue = (previousValue * filter + currentValue) / (filter + 1);
            }
        }

        public class InputChannels
        {
            public InputChannel slurryTotal = new InputChannel();
            public InputChannel currentStage = new InputChannel();
            public InputChannel proppantConcentration = new InputChannel();
            public InputChannel proppantTotal = new InputChannel();
            public InputChannel surfacePressure = new InputChannel();
            public InputChannel annulusPressure = new InputChannel();
            public InputChannel flowRate = new InputChannel();
            public InputChannel slurryDensity = new InputChannel();
        }

        /// <summary>
        /// A piece of the well from the bottom of the previous segment to totalLength (MD); the first segment is the wellhead
        /// </summary>
        public class WellSegment
        {
            public int id;
            public WellSegment previousSegment;
            public InputRecord record;
            public WellTubularDataPoint wellTubularDataPoint;
            public WellDeviationDataPoint wellDeviationDataPoint;
            /// <summary>Set when the segment's content changed, cleared by the view</summary>
            public bool isUpdated;
            public double length;
            public double totalLength;
            public double totalDepth;
            public double totalVolume;
            /// <summary>Angle below the horizontal and azimuth, radians</summary>
            public double verticalAngle;
            public double horizontalAngle;
            public double viewDiameter;
            /// <summary>Proppant in the well from the wellhead down to the bottom of this segment</summary>
            public double proppantInWellboreTotal;
            public double hydrostaticPressureTotal;
            public double fluidFrictionPressureLossTotal;
            public double fluidAndProppantFrictionPressureLossTotal1;
            public double fluidAndProppantFrictionPressureLossTotal2;
            public double fluidAndProppantFrictionPressureLossTotal3;
            public double fluidAndProppantFrictionPressureLossTotal4;
            public double fluidAndProppantFrictionPressureLossTotal5;
            public double pressureNoProppCorrTotal;
            public double pressureProppCorrTotal1;
            public double pressureProppCorrTotal2;
            public double pressureProppCorrTotal3;
            public double pressureProppCorrTotal4;
            public double pressureProppCorrTotal5;
        }

        #endregion
    }
}
