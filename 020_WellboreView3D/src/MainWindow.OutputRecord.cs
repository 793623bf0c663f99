/*
 * Builds one row of output channel values per calculation pass from the wellbore model state. Each
 * value is converted from its calculation unit to the unit of the matching channel in
 * channelLists.toSaveInDatabase. Values go into slots through a running index k, so the order of
 * writes must match the order of that channel list. In BHP and job-simulation modes it fills
 * input, surface, control-point and bottom-hole blocks, derives pressure rates of change against
 * the previous row in previousDataToSql, and updates totals, averages and min/max on the current
 * pumping stage. Every other mode fills a shorter slurry-only set, and the filled slots go through
 * CheckGenDataAndConvert, whose result is returned.
 */
using System;
using System.Linq;
using dmslib;
using static dmslib.WellboreCalc;


namespace WellboreView3D
{
    public partial class MainWindow
    {
        #region ---------- Generate output string ----------
        /// <summary>
        /// Returns the float row for one output record. currentTimestamp is only read when
        /// previousTimestamp is given, and together they give the step in seconds used for every
        /// derivative. The method reads and updates window state shared across calls (wellboreData,
        /// jobData, previousDataToSql, previousStep), so it expects one call per calculation pass,
        /// in time order.
        /// </summary>
        private float[] GenerateOutputRecord(float[] previousData = null, DateTime? previousTimestamp = null,
                                             DateTime? currentTimestamp = null)
        {
            // One DataToSqlType per channel to save. Each slot starts as a freshly constructed
            // object, so any slot that a skipped block does not write keeps whatever the
            // constructor set.
            DataToSqlType[] dataTypes = new DataToSqlType[channelLists.toSaveInDatabase.Count];
            for (int i = 0; i < dataTypes.Length; i++)
                dataTypes[i] = new DataToSqlType();

            // Seconds since the previous pass. It stays 0 when no previous timestamp is given, and
            // then every derivative below is left at 0 rather than divided by zero.
            float timeBetweenCalculations = 0;

            if (previousTimestamp != null)
                timeBetweenCalculations = (float)(currentTimestamp - previousTimestamp).Value.TotalSeconds;

            // values is only ever set by CheckGenDataAndConvert. volumeChange stays 0 unless the
            // full-model path reaches its bottom-hole block.
            float[] values = null;
            float volumeChange = 0;

            // volumeToDraw starts as the total volume pumped in. When the job defines an initial
            // wellbore fluid, the surface buffer plus the wellbore volume is subtracted and the
            // result is clamped at 0. Example: 50 in, 5 surface and 20 wellbore gives 25; with
            // only 20 in it gives 0.
            double volumeToDraw = wellboreData.SurfaceVolumeBuffer.VolumeTotalIn;
            double volumeSurfaceBufferAndWellbore =
                wellboreData.SurfaceVolumeBuffer.SurfaceVolume + wellboreData.WellboreVolume;

            if (jobData.Constants.WellboreInitialFluid != null)
            {
                volumeToDraw -= volumeSurfaceBufferAndWellbore;
                if (volumeToDraw < 0) volumeToDraw = 0;
            }

            // Job proppant total, set only when input records exist; it also feeds the stage
            // totals after the model blocks.
            double proppantTotalActual = 0;

            // Full model path for BHP and job simulation. Any other mode takes the slurry-only
            // branch at the end.
            if (mode == Modes.BHP || mode == Modes.JobSimulation)
            {
                // k is the next slot to fill. Each write uses dataTypes[k++] and then converts
                // dataTypes[k - 1] with the unit of channel k - 1, so the n-th write always lands
                // in the n-th channel.
                int k = 0;
                // Four points along the wellbore: the first active segment, the segment at the
                // control point depth, the segment at the injection location of the current zone,
                // and the one at the packer depth. Each is looked up again on every pass, and its
                // record may be null, which the blocks below check before reading it.
                var topSegment = wellboreData.ActiveSegments[0];
                var controlSegment = wellboreData.ActiveSegments[wellboreData.GetSegmentIndex(jobData.Constants.ControlPointDepth)];
                var bottomHoleSegmentIndex = wellboreData.GetBottomHoleSegmentIndex(wellboreData.InjectionZone, jobData.Constants.InjectionLocation);
                var injectionSegment = wellboreData.ActiveSegments[bottomHoleSegmentIndex];
                var packerSegment = wellboreData.ActiveSegments[wellboreData.GetSegmentIndex(jobData.Constants.PackerMD)];

                // INPUT
                if (wellboreData.SurfaceVolumeBuffer.InputRecords.Count > 0)
                {
                    // Stage and zone numbers are stored without unit conversion.
                    dataTypes[k++].value = wellboreData.actualStage;
                    dataTypes[k++].value = wellboreData.InjectionZone;
                    dataTypes[k++].value = (float)volumeToDraw; // Volume Consumed
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_VOLUME_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    // Discharge flow rate converted from the calculation rate unit.
                    dataTypes[k++].value = (float)wellboreData.dischargeFlowRate; // Flow Rate
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_VOLUME_FLOW_RATE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    // This is read before the tubing pressure slot is written, so
                    // previousDataToSql[k] is that same slot in the previous row. It is converted
                    // back to the calculation unit so it compares with the current value, and it
                    // is 0 when there is no previous row.
                    float previousTubingPressure = (previousDataToSql != null)
                                                        ? ConvertValue(
                                                                                     previousDataToSql[k],
                                                                                     channelLists.toSaveInDatabase[k].unit,
                                                                                     BottomHoleSettings.Units.CALC_PRESSURE_UNIT)
                                                        : 0f;
                    // Tubing pressure is converted to the channel unit as it is written.
                    dataTypes[k++].value = ConvertValue((float)wellboreData.surfacePressure,
                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT,
                        channelLists.toSaveInDatabase[k - 1].unit); // Tubing Pressure
                    // Flags this slot with pressureToOffset; the same flag is set on each
                    // bottom-hole and control-point pressure below.
                    dataTypes[k - 1].pressureToOffset = true;

                    // The just-written value is round-tripped back to the calculation unit, so
                    // both sides of the derivative have passed through the channel unit.
                    float currentTubingPressure = ConvertValue(dataTypes[k - 1].value,
                        channelLists.toSaveInDatabase[k - 1].unit, BottomHoleSettings.Units.CALC_PRESSURE_UNIT);

                    dataTypes[k++].value = (float)wellboreData.annulusPressure; // Casing Pressure
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    // Density and concentration come from the newest input record. The Count > 0
                    // check above guarantees that Last() has an element.
                    dataTypes[k++].value = (float)wellboreData.SurfaceVolumeBuffer.InputRecords.Last().slurryDensity; // Density
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_DENSITY_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    dataTypes[k++].value = (float)wellboreData.SurfaceVolumeBuffer.InputRecords.Last().proppantConcentration; // Proppant concentration
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    // Also kept outside the row for the stage bookkeeping after the model blocks.
                    proppantTotalActual = wellboreData.SurfaceVolumeBuffer.ProppantTotal;

                    dataTypes[k++].value = (float)proppantTotalActual; // Total proppant injected
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_WEIGHT, channelLists.toSaveInDatabase[k - 1].unit);

                    // Tubing pressure change per minute: the per-second difference times 60.
                    // Example: 290 then 300 over 10 s gives 10 / 10 * 60 = 60.
                    float derPressureInj = 0f;

                    if (timeBetweenCalculations > 0)
                        derPressureInj = (currentTubingPressure - previousTubingPressure) / timeBetweenCalculations * 60;

                    dataTypes[k++].value = derPressureInj;
                    // The derivative is converted to the channel unit and then passed to
                    // FilterValue with the previous row, its own slot index and the derivative
                    // smoothing level.
                    dataTypes[k - 1].value = FilterValue(previousDataToSql, k - 1, ConvertValue(dataTypes[k - 1].value,
                                                                                                                        BottomHoleSettings.Units.CALC_PRESSURE_DERIVATIVE_UNIT,
                                                                                                                        channelLists.toSaveInDatabase[k - 1].unit),
                                                                                                                        (float)ldData.bottomHoleSettings.DerivativesSmothingLevel);
                    
                    // These are for MultiZone jobs
                    if (wellboreData.SurfaceVolumeBuffer.InputRecords.Last().concentrations.Length > 1)
                    {
                        // Concentration index 0 is skipped. Each further zone concentration takes
                        // one extra slot without conversion, and a record with a single
                        // concentration adds nothing.
                        for (int i = 1; i < wellboreData.SurfaceVolumeBuffer.InputRecords.Last().concentrations.Length; i++)
                            dataTypes[k++].value = (float)wellboreData.SurfaceVolumeBuffer.InputRecords.Last().concentrations[i];
                    }
                    
                }

                // DISCHARGE or SURFACE ANNULUS VALUES
                // if there is no volume above the point at which we want to see the data, set it to zero
                if (volumeToDraw - wellboreData.SurfaceVolumeBuffer.SurfaceVolume < 0)
                    dataTypes[k++].value = 0f;
                else
                    dataTypes[k++].value = (float)(volumeToDraw - wellboreData.SurfaceVolumeBuffer.SurfaceVolume);

                // Volume past the surface buffer: volumeToDraw minus surface volume, never below
                // 0. With volumeToDraw 25 and surface volume 5 this is 20. It is written even when
                // the input block above was skipped.
                dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                    BottomHoleSettings.Units.CALC_VOLUME_UNIT,
                    channelLists.toSaveInDatabase[k - 1].unit); // Volume Pumped

                // Top-of-well values need the top segment's fluid record; without one, none of
                // these slots are written.
                if (topSegment.record != null)
                {
                    // Velocity at the top from the discharge rate, the segment's tubular geometry
                    // and the pumping mode.
                    dataTypes[k++].value = (float)WellboreCalc.Velocity_m_s(wellboreData.dischargeFlowRate,
                        topSegment.wellTubularDataPoint, wellboreData.pumpingMode);
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_VELOCITY_UNIT, channelLists.toSaveInDatabase[k - 1].unit); // Velocity

                    // Slurry density and proppant concentration of the fluid currently in the top
                    // segment.
                    dataTypes[k++].value = (float)topSegment.record.slurryDensity;
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_DENSITY_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    dataTypes[k++].value = (float)topSegment.record.proppantConcentration;
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    // Proppant that has left the surface buffer: total injected minus what is
                    // still on surface.
                    dataTypes[k++].value = (float)(wellboreData.SurfaceVolumeBuffer.ProppantTotal - wellboreData.SurfaceVolumeBuffer.ProppantTotalOnSurface); // Wall proppant
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_WEIGHT, channelLists.toSaveInDatabase[k - 1].unit);

                    // These are for MultiZone jobs
                    if (topSegment.record.concentrations.Length > 1)
                    {
                        // Extra zone concentrations at the top, from index 1 on, one slot each.
                        for (int i = 1; i < topSegment.record.concentrations.Length; i++)
                            dataTypes[k++].value = (float)topSegment.record.concentrations[i];
                    }
                }

                // The control point block is written only when it is enabled in the job constants
                // and its segment has a record.
                if (jobData.Constants.ControlPointEnabled)
                {
                    if (controlSegment.record != null)
                    {
                        // Rheology is taken for the age of the fluid at this point, in minutes
                        // from the record's time to the buffer's current time. Its Np and Kvp
                        // drive the shear rate and apparent viscosity below.
                        FluidTableType.RheologyDataType rheologyDataContrPoint = controlSegment.record.stage.Fluid.GetRheologyData((wellboreData.SurfaceVolumeBuffer.ActualDateTime - controlSegment.record.DateTime).TotalMinutes);

                        dataTypes[k++].value = (float)WellboreCalc.Velocity_m_s(wellboreData.dischargeFlowRate,
                            controlSegment.wellTubularDataPoint, wellboreData.pumpingMode);
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_VELOCITY_UNIT, channelLists.toSaveInDatabase[k - 1].unit); // Velocity

                        dataTypes[k++].value = (float)controlSegment.record.slurryDensity;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_DENSITY_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                        dataTypes[k++].value = (float)controlSegment.record.proppantConcentration;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                        // Proppant past the control point: proppant that left the surface, less
                        // what is still in the wellbore at this segment.
                        dataTypes[k++].value = (float)(wellboreData.SurfaceVolumeBuffer.ProppantTotal - wellboreData.SurfaceVolumeBuffer.ProppantTotalOnSurface - controlSegment.proppantInWellboreTotal); // Wall proppant
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_WEIGHT, channelLists.toSaveInDatabase[k - 1].unit);

                        // Without rheology data, both the shear rate and the viscosity slots get
                        // 0, so the number of writes stays the same and later channels keep their
                        // positions.
                        if (controlSegment.record.stage.Fluid.RheologyData != null)
                        {
                            // Shear rate uses the same flow rate and geometry as the velocity,
                            // plus the flow index Np of the fluid at its current age.
                            var shearRate = (float)WellboreCalc.ShearRate_1_s(wellboreData.dischargeFlowRate, rheologyDataContrPoint.Np, controlSegment.wellTubularDataPoint, wellboreData.pumpingMode);

                            dataTypes[k++].value = shearRate;
                            dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                                BottomHoleSettings.Units.CALC_SHEAR_RATE,
                                channelLists.toSaveInDatabase[k - 1].unit);

                            // The shear rate passed here is the calculation-unit value, taken
                            // before the conversion applied to the slot.
                            dataTypes[k++].value = (float)ApparrentViscosity_cP(shearRate, rheologyDataContrPoint.Kvp, rheologyDataContrPoint.Np);
                            dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                                BottomHoleSettings.Units.CALC_VISCOSITY,
                                channelLists.toSaveInDatabase[k - 1].unit);
                        }
                        else
                        {
                            dataTypes[k++].value = 0f;
                            dataTypes[k++].value = 0f;
                        }
                        // Hydrostatic pressure and fluid friction loss at the control point,
                        // followed by the five proppant-corrected friction variants, each in its
                        // own slot.
                        dataTypes[k++].value = (float)controlSegment.hydrostaticPressureTotal;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                        dataTypes[k++].value = (float)controlSegment.fluidFrictionPressureLossTotal;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                        dataTypes[k++].value = (float)controlSegment.fluidAndProppantFrictionPressureLossTotal1;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                        dataTypes[k++].value = (float)controlSegment.fluidAndProppantFrictionPressureLossTotal2;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                        dataTypes[k++].value = (float)controlSegment.fluidAndProppantFrictionPressureLossTotal3;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                        dataTypes[k++].value = (float)controlSegment.fluidAndProppantFrictionPressureLossTotal4;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                        dataTypes[k++].value = (float)controlSegment.fluidAndProppantFrictionPressureLossTotal5;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                        // Pressure totals at the control point without correction and with each of
                        // the five proppant corrections; all six are flagged pressureToOffset.
                        dataTypes[k++].value = (float)controlSegment.pressureNoProppCorrTotal;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);
                        dataTypes[k - 1].pressureToOffset = true;

                        dataTypes[k++].value = (float)controlSegment.pressureProppCorrTotal1;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);
                        dataTypes[k - 1].pressureToOffset = true;

                        dataTypes[k++].value = (float)controlSegment.pressureProppCorrTotal2;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);
                        dataTypes[k - 1].pressureToOffset = true;

                        dataTypes[k++].value = (float)controlSegment.pressureProppCorrTotal3;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);
                        dataTypes[k - 1].pressureToOffset = true;

                        dataTypes[k++].value = (float)controlSegment.pressureProppCorrTotal4;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);
                        dataTypes[k - 1].pressureToOffset = true;

                        dataTypes[k++].value = (float)controlSegment.pressureProppCorrTotal5; // Slurry PP (perf)
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);
                        dataTypes[k - 1].pressureToOffset = true;

                        // These are for MultiZone jobs
                        if (controlSegment.record.concentrations.Length > 1)
                        {
                            // Extra zone concentrations at the control point, one slot each.
                            for (int i = 1; i < controlSegment.record.concentrations.Length; i++)
                                dataTypes[k++].value = (float)controlSegment.record.concentrations[i];
                        }
                    }
                }
            
                // BOTTOM HOLE or WELLBORE ANNULUS VALUES
                // if there is no volume above the point at which we want to see the data, set it to zero
                if (volumeToDraw - wellboreData.SurfaceVolumeBuffer.SurfaceVolume - wellboreData.WellboreVolume < 0)
                    dataTypes[k++].value = 0f;
                else
                    dataTypes[k++].value = (float)(volumeToDraw - wellboreData.SurfaceVolumeBuffer.SurfaceVolume - wellboreData.WellboreVolume);

                // Volume past both the surface buffer and the wellbore, clamped at 0. With
                // volumeToDraw 25, surface 5 and wellbore 20 this is 0; with 50 it is 25.
                dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                    BottomHoleSettings.Units.CALC_VOLUME_UNIT,
                    channelLists.toSaveInDatabase[k - 1].unit); // Volume Pumped

                // bhpValue, proppantOnInjection and concentration stay 0 when the injection
                // segment has no record, yet they are still used by the stage bookkeeping below.
                float bhpValue = 0f;

                double proppantOnInjection = 0;
                double concentration = 0;

                if (injectionSegment.record != null)
                {
                    // Rheology at the injection point, taken for the fluid's age in minutes as at
                    // the control point.
                    FluidTableType.RheologyDataType rheologyDataBottomHole = injectionSegment.record.stage.Fluid.GetRheologyData((wellboreData.SurfaceVolumeBuffer.ActualDateTime - injectionSegment.record.DateTime).TotalMinutes);

                    dataTypes[k++].value = (float)WellboreCalc.Velocity_m_s(wellboreData.dischargeFlowRate,
                        injectionSegment.wellTubularDataPoint, wellboreData.pumpingMode);
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_VELOCITY_UNIT, channelLists.toSaveInDatabase[k - 1].unit); // Velocity

                    dataTypes[k++].value = (float)injectionSegment.record.slurryDensity;
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_DENSITY_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    // Kept in a local because the stage's bottom-hole concentration average uses
                    // it later.
                    concentration = injectionSegment.record.proppantConcentration;

                    dataTypes[k++].value = (float)concentration;
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    // Proppant that reached the injection point: proppant that left the surface,
                    // minus what is still in the wellbore at this segment. Example: total 10000,
                    // on surface 1500 and in the wellbore 3000 gives 5500.
                    proppantOnInjection =
                        wellboreData.SurfaceVolumeBuffer.ProppantTotal -
                        wellboreData.SurfaceVolumeBuffer.ProppantTotalOnSurface -
                        injectionSegment.proppantInWellboreTotal;

                    dataTypes[k++].value = (float)proppantOnInjection; // Bottom hole proppant
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_WEIGHT, channelLists.toSaveInDatabase[k - 1].unit);

                    dataTypes[k++].value = (float)injectionSegment.proppantInWellboreTotal; // Wall Proppant
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_WEIGHT, channelLists.toSaveInDatabase[k - 1].unit);
                
                    // Both rheology slots get 0 when there is no rheology data, which keeps the
                    // slot count fixed.
                    if (injectionSegment.record.stage.Fluid.RheologyData != null)
                    {
                        var shearRate = (float)WellboreCalc.ShearRate_1_s(wellboreData.dischargeFlowRate, rheologyDataBottomHole.Np, injectionSegment.wellTubularDataPoint, wellboreData.pumpingMode);

                        dataTypes[k++].value = shearRate;
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_SHEAR_RATE,
                            channelLists.toSaveInDatabase[k - 1].unit);

                        dataTypes[k++].value = (float)ApparrentViscosity_cP(shearRate, rheologyDataBottomHole.Kvp, rheologyDataBottomHole.Np);
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_VISCOSITY,
                            channelLists.toSaveInDatabase[k - 1].unit);
                    }
                    else
                    {
                        dataTypes[k++].value = 0f;
                        dataTypes[k++].value = 0f;
                    }
                    // Hydrostatic pressure and uncorrected fluid friction at the injection point.
                    dataTypes[k++].value = (float) injectionSegment.hydrostaticPressureTotal; // Slurry HP (perf)
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    dataTypes[k++].value = (float) injectionSegment.fluidFrictionPressureLossTotal; // Slurry FP (perf)
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    // ProppantCorrection picks one of five correction models. Values 1 to 4 select
                    // their own total, and any other value falls through to model 5. The same
                    // choice is repeated for the corrected pressure and the corrected no-closure
                    // pressure below.
                    float corrected = 0;
                    if (jobData.Constants.ProppantCorrection == 1) corrected = (float)injectionSegment.fluidAndProppantFrictionPressureLossTotal1;
                    else if (jobData.Constants.ProppantCorrection == 2) corrected = (float)injectionSegment.fluidAndProppantFrictionPressureLossTotal2;
                    else if (jobData.Constants.ProppantCorrection == 3) corrected = (float)injectionSegment.fluidAndProppantFrictionPressureLossTotal3;
                    else if (jobData.Constants.ProppantCorrection == 4) corrected = (float)injectionSegment.fluidAndProppantFrictionPressureLossTotal4;
                    else corrected = (float)injectionSegment.fluidAndProppantFrictionPressureLossTotal5;

                    dataTypes[k++].value = corrected; // Slurry FP (perf) prop. corr.
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    // Previous uncorrected bottom-hole pressure, read from the slot about to be
                    // written and converted to calculation units.
                    float previousPressureNoProppCorr = (previousDataToSql != null)
                                                        ? ConvertValue(
                                                                                     previousDataToSql[k],
                                                                                     channelLists.toSaveInDatabase[k].unit,
                                                                                     BottomHoleSettings.Units.CALC_PRESSURE_UNIT)
                                                        : 0f;

                    // Uncorrected bottom-hole pressure, converted to the channel unit and smoothed
                    // with the BHP smoothing level. k++ on the left is evaluated before the right
                    // side, so k - 1 inside is the slot being written.
                    dataTypes[k++].value = FilterValue(previousDataToSql, k - 1, 
                                                        ConvertValue((float)injectionSegment.pressureNoProppCorrTotal,
                                                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT,
                                                        channelLists.toSaveInDatabase[k - 1].unit),
                                                        (float)ldData.bottomHoleSettings.BHPSmothingLevel); // BHP (perf)
                    dataTypes[k - 1].pressureToOffset = true;

                    // The smoothed value in calculation units, used later for its derivative.
                    float bhpSlurryNoProppCorr = ConvertValue(dataTypes[k - 1].value,
                        channelLists.toSaveInDatabase[k - 1].unit,
                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT);

                    float correctedPressureBottomHole = 0;
                    if (jobData.Constants.ProppantCorrection == 1) correctedPressureBottomHole = (float)injectionSegment.pressureProppCorrTotal1;
                    else if (jobData.Constants.ProppantCorrection == 2) correctedPressureBottomHole = (float)injectionSegment.pressureProppCorrTotal2;
                    else if (jobData.Constants.ProppantCorrection == 3) correctedPressureBottomHole = (float)injectionSegment.pressureProppCorrTotal3;
                    else if (jobData.Constants.ProppantCorrection == 4) correctedPressureBottomHole = (float)injectionSegment.pressureProppCorrTotal4;
                    else correctedPressureBottomHole = (float)injectionSegment.pressureProppCorrTotal5;

                    // CheckIfValidValue is applied to the chosen corrected pressure before
                    // conversion and smoothing.
                    correctedPressureBottomHole = WellboreCalc.CheckIfValidValue(correctedPressureBottomHole);

                    // Filtered against slot k before k moves, because that is the channel this
                    // value goes into. bhpValue is also the pressure tracked in the stage min, max
                    // and average.
                    bhpValue = FilterValue(previousDataToSql, k,
                                           ConvertValue(correctedPressureBottomHole,
                                                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT,
                                                        channelLists.toSaveInDatabase[k].unit),
                                           (float)ldData.bottomHoleSettings.BHPSmothingLevel);

                    // Previous corrected bottom-hole pressure from the same slot, in calculation
                    // units.
                    float previousPressureProppCorr = (previousDataToSql != null)
                                                        ? ConvertValue(
                                                                                     previousDataToSql[k],
                                                                                     channelLists.toSaveInDatabase[k].unit,
                                                                                     BottomHoleSettings.Units.CALC_PRESSURE_UNIT)
                                                        : 0f;

                    dataTypes[k++].value = bhpValue; // BHP (perf) prop. corr.
                    dataTypes[k - 1].pressureToOffset = true;

                    // Smoothed corrected pressure back in calculation units; it is used for
                    // volumeChange, the packer values and the derivative.
                    float bhpSlurry = ConvertValue(dataTypes[k - 1].value,
                        channelLists.toSaveInDatabase[k - 1].unit,
                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT);
                    
                    // volumeChange is the design bottom-hole pressure from the pumping schedule
                    // minus the corrected bottom-hole pressure. It is converted to the pressure
                    // unit of the bottom-hole settings, not to a channel unit. Example: design 450
                    // and current 400 gives 50 before conversion.
                    double bhpDesign = jobData.PumpingSchedule.GetBHPDesign();

                    volumeChange = (float)bhpDesign - bhpSlurry;
                    volumeChange = ConvertValue(volumeChange,
                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT,
                        ldData.bottomHoleSettings.units.PressureUnit);

                    // Perforation friction from the injection segment's slurry density, the
                    // discharge rate and the current injection point, then passed through
                    // CheckIfValidValue.
                    float currentValueDensityCorr = (float)WellboreCalc.PerforationFriction_bar(injectionSegment.record.slurryDensity, wellboreData.dischargeFlowRate, wellboreData.CurrentInjectionPoint);
                    currentValueDensityCorr = WellboreCalc.CheckIfValidValue(currentValueDensityCorr);
                    
                    dataTypes[k++].value = (float)currentValueDensityCorr; // PP (perf) prop. corr.
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    // Uncorrected pressure less closure pressure and perforation friction, all in
                    // calculation units. Example: 400 - 300 - 20 = 80. It is filtered against slot
                    // k before that slot is written, as with bhpValue.
                    float bhpSlurryNoProppCorrNoCO = (float)injectionSegment.pressureNoProppCorrTotal - (float)jobData.Constants.ClossurePressure - currentValueDensityCorr;

                    bhpSlurryNoProppCorrNoCO = FilterValue(previousDataToSql, k,
                                                           ConvertValue(bhpSlurryNoProppCorrNoCO,
                                                                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT,
                                                                        channelLists.toSaveInDatabase[k].unit),
                                                           (float)ldData.bottomHoleSettings.BHPSmothingLevel);

                    // Previous value of the no-closure slot, in calculation units.
                    float previousBHPnoCO = (previousDataToSql != null)
                                                        ? ConvertValue(
                                                                                     previousDataToSql[k],
                                                                                     channelLists.toSaveInDatabase[k].unit,
                                                                                     BottomHoleSettings.Units.CALC_PRESSURE_UNIT)
                                                        : 0f;

                    dataTypes[k++].value = bhpSlurryNoProppCorrNoCO; // Slurry PP (perf)
                    dataTypes[k - 1].pressureToOffset = true;

// Smoothed no-closure value back in calculation units for its derivative.
float bhpSlurryNoCO = ConvertValue(dataTypes[k - 1].value,
                        channelLists.toSaveInDatabase[k - 1].unit,
                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT);

                    // Same model selection as the corrected pressure above, then closure pressure
                    // and perforation friction are subtracted.
                    float bhpSlurryCorrNoCO = 0;
                    if (jobData.Constants.ProppantCorrection == 1)
                        bhpSlurryCorrNoCO = (float)injectionSegment.pressureProppCorrTotal1 - (float)jobData.Constants.ClossurePressure - currentValueDensityCorr;
                    else if (jobData.Constants.ProppantCorrection == 2)
                        bhpSlurryCorrNoCO = (float)injectionSegment.pressureProppCorrTotal2 - (float)jobData.Constants.ClossurePressure - currentValueDensityCorr;
                    else if (jobData.Constants.ProppantCorrection == 3)
                        bhpSlurryCorrNoCO = (float)injectionSegment.pressureProppCorrTotal3 - (float)jobData.Constants.ClossurePressure - currentValueDensityCorr;
                    else if (jobData.Constants.ProppantCorrection == 4)
                        bhpSlurryCorrNoCO = (float)injectionSegment.pressureProppCorrTotal4 - (float)jobData.Constants.ClossurePressure - currentValueDensityCorr;
                    else
                        bhpSlurryCorrNoCO = (float)injectionSegment.pressureProppCorrTotal5 - (float)jobData.Constants.ClossurePressure - currentValueDensityCorr;

                    // Previous value of the corrected no-closure slot, read before that slot is
                    // written.
                    float previousBHPCorrNoCO = (previousDataToSql != null)
                                                        ? ConvertValue(
                                                                                     previousDataToSql[k],
                                                                                     channelLists.toSaveInDatabase[k].unit,
                                                                                     BottomHoleSettings.Units.CALC_PRESSURE_UNIT)
                                                        : 0f;

                    bhpSlurryCorrNoCO = FilterValue(previousDataToSql, k,
                                                    ConvertValue(bhpSlurryCorrNoCO,
                                                                                          BottomHoleSettings.Units.CALC_PRESSURE_UNIT,
                                                                                          channelLists.toSaveInDatabase[k].unit),
                                                    (float)ldData.bottomHoleSettings.BHPSmothingLevel);

                    dataTypes[k++].value = bhpSlurryCorrNoCO; // Slurry PP (perf) prop. corr.
                    dataTypes[k - 1].pressureToOffset = true;

 // Smoothed corrected no-closure value in calculation units, used for the last derivative.
 float bhpSlurryCorrNoCOfiltered = ConvertValue(dataTypes[k - 1].value,
                        channelLists.toSaveInDatabase[k - 1].unit,
                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT);

                     // Packer values need a packer segment record and any pumping mode other than
                     // Wireline. Otherwise three zeros keep the slot count unchanged.
                     if (wellboreData.pumpingMode != WellboreData.PumpingMode.Wireline && packerSegment.record != null)
                    {
                        // Casing side at the packer is the packer hydrostatic pressure plus the
                        // annulus surface pressure. BHP at the packer takes the corrected
                        // bottom-hole pressure less the hydrostatic difference between the
                        // injection and packer depths. Example: BHP 400, injection HP 300, packer
                        // HP 250 and annulus 20 give backside 270, packer BHP 350 and a difference
                        // of -80.
                        float backside = (float)(packerSegment.hydrostaticPressureTotal + wellboreData.annulusPressure);

                        dataTypes[k++].value = backside; // Packer casing pressure
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                        float bhpAnn = (float)(bhpSlurry - (injectionSegment.hydrostaticPressureTotal - packerSegment.hydrostaticPressureTotal));
                        dataTypes[k++].value = bhpAnn; // BHP packer
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);
                        dataTypes[k - 1].pressureToOffset = true;

                        dataTypes[k++].value = backside - bhpAnn; // Packer DP
                        dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                            BottomHoleSettings.Units.CALC_PRESSURE_UNIT, channelLists.toSaveInDatabase[k - 1].unit);
                    }
                    else
                    {
                        dataTypes[k++].value = 0f;
                        dataTypes[k++].value = 0f;
                        dataTypes[k++].value = 0f;
                    }

                    // Four derivatives, each taking a smoothed value in calculation units against
                    // the same slot in the previous row, per-second difference times 60. All four
                    // stay 0 when no time has passed.
                    float derivativePressureNoProppCorrBHP = 0f, derivativePressureProppCorrBHP = 0f,
                          derivativeBHPnoCO = 0f, derivativeBHPCorrNoCO = 0f;

                    if (timeBetweenCalculations > 0)
                    {
                        derivativePressureNoProppCorrBHP = (bhpSlurryNoProppCorr - previousPressureNoProppCorr) / timeBetweenCalculations * 60;
                        derivativePressureProppCorrBHP = (bhpSlurry - previousPressureProppCorr) / timeBetweenCalculations * 60;
                        derivativeBHPnoCO = (bhpSlurryNoCO - previousBHPnoCO) / timeBetweenCalculations * 60;
                        derivativeBHPCorrNoCO = (bhpSlurryCorrNoCOfiltered - previousBHPCorrNoCO) / timeBetweenCalculations * 60;
                    }
                    
                    // Each derivative is converted and smoothed with the derivative smoothing
                    // level in its own slot, in the same order as the pressures above.
                    dataTypes[k++].value = derivativePressureNoProppCorrBHP; // BHP (perf) deriv.
                    dataTypes[k - 1].value = FilterValue(previousDataToSql, k - 1, ConvertValue(dataTypes[k - 1].value,
                                                                                                                        BottomHoleSettings.Units.CALC_PRESSURE_DERIVATIVE_UNIT,
                                                                                                                        channelLists.toSaveInDatabase[k - 1].unit),
                                                                                                                        (float)ldData.bottomHoleSettings.DerivativesSmothingLevel);

                    dataTypes[k++].value = derivativePressureProppCorrBHP; // BHP (perf) prop. corr. deriv.
                    dataTypes[k - 1].value = FilterValue(previousDataToSql, k - 1, ConvertValue(dataTypes[k - 1].value,
                                                                                                                        BottomHoleSettings.Units.CALC_PRESSURE_DERIVATIVE_UNIT,
                                                                                                                        channelLists.toSaveInDatabase[k - 1].unit),
                                                                                                                        (float)ldData.bottomHoleSettings.DerivativesSmothingLevel);

                    dataTypes[k++].value = derivativeBHPnoCO; // Slurry PP (perf) deriv.
                    dataTypes[k - 1].value = FilterValue(previousDataToSql, k - 1, ConvertValue(dataTypes[k - 1].value,
                                                                                                                        BottomHoleSettings.Units.CALC_PRESSURE_DERIVATIVE_UNIT,
                                                                                                                        channelLists.toSaveInDatabase[k - 1].unit),
                                                                                                                        (float)ldData.bottomHoleSettings.DerivativesSmothingLevel);

                    dataTypes[k++].value = derivativeBHPCorrNoCO; // Slurry PP (perf) prop. corr. deriv.
                    dataTypes[k - 1].value = FilterValue(previousDataToSql, k - 1, ConvertValue(dataTypes[k - 1].value,
                                                                                                                        BottomHoleSettings.Units.CALC_PRESSURE_DERIVATIVE_UNIT,
                                                                                                                        channelLists.toSaveInDatabase[k - 1].unit),
                                                                                                                        (float)ldData.bottomHoleSettings.DerivativesSmothingLevel);

                    // Initial fluid at the injection point records step 0; otherwise the stage
                    // step number is stored.
                    if (injectionSegment.record.IsInitialFluid) dataTypes[k++].value = 0;
                    else dataTypes[k++].value = injectionSegment.record.stage.StepNumber; // Step Number

                    // These are for MultiZone jobs
                    if (injectionSegment.record.concentrations.Length > 1)
                    {
                        // Extra zone concentrations at the injection point, one slot each.
                        for (int i = 1; i < injectionSegment.record.concentrations.Length; i++)
                            dataTypes[k++].value = (float)injectionSegment.record.concentrations[i];
                    }
                }

                // Stage bookkeeping runs on every full-model pass, whether or not the injection
                // segment had a record.
                var step = jobData.PumpingSchedule.GetStage();

                if (step != null)
                {

                    // When the current stage differs from the one seen on the previous pass, its
                    // start totals are set from the current job and bottom-hole proppant totals.
                    // On the first pass previousStep is null and the start totals are left as they
                    // are.
                    if (previousStep != null)
                    {
                        if (step != previousStep)
                        {
                            step.stepProppantTotalStart = proppantTotalActual;
                            step.bhStepProppantTotalStart = proppantOnInjection;
                        }
                    }
                    
                    // Step proppant is end minus start. Example: a start of 4000 and 6000 now
                    // gives 2000.
                    step.stepProppantTotalEnd = proppantTotalActual;
                    step.StepProppantTotal = step.stepProppantTotalEnd - step.stepProppantTotalStart;
                    step.JobProppantTotal = proppantTotalActual;
                    double timeProppant = 0;
                    // timeProppant divides the step proppant by specific gravity times 1000, and
                    // stays 0 when the specific gravity is 0. Example: 2000 / (2.65 * 1000) is
                    // about 0.755. Fluid total is the slurry total minus that amount.
                    if (step.Proppant.SpecificGravity != 0) timeProppant = step.StepProppantTotal / (step.Proppant.SpecificGravity * 1000);
                    step.StepFluidTotal = step.StepSlurryTotal - timeProppant;

                    // Job fluid total accumulates as the previous stage's job total plus this
                    // stage's fluid, and stage 1 or lower starts from its own fluid total. If no
                    // previous stage is found, JobFluidTotal is left unchanged.
                    if (step.StepNumber > 1)
                    {
                        PumpingScheduleType.PumpingStageType s = jobData.PumpingSchedule.GetPreviousStage(step.StepNumber);
                        if (s != null)
                        {
                            step.JobFluidTotal = s.JobFluidTotal + step.StepFluidTotal;
                        }
                    }
                    else
                    {
                        step.JobFluidTotal = step.StepFluidTotal;
                    }

                    // Average proppant rate is the proppant share of the slurry times the average
                    // slurry rate, scaled back by specific gravity times 1000; any zero factor
                    // gives 0. Example: 0.755 / 10 * 2 = 0.151, times 2650 is about 400.
                    double proppantRateAverage = 0;
                    if (timeProppant != 0 && step.StepSlurryTotal != 0 && step.SlurryFlowRateAverage != 0) proppantRateAverage = timeProppant / step.StepSlurryTotal * step.SlurryFlowRateAverage;
                    step.ProppantRateAverage = proppantRateAverage * (step.Proppant.SpecificGravity * 1000);

                    // Fluid rate is the fluid share of the slurry times the average slurry rate,
                    // or 0 if any factor is 0.
                    if (step.StepFluidTotal != 0 && step.StepSlurryTotal != 0 && step.SlurryFlowRateAverage != 0) step.FluidRateAverage = step.StepFluidTotal / step.StepSlurryTotal * step.SlurryFlowRateAverage;
                    else step.FluidRateAverage = 0;

                    // Bottom-hole proppant for the stage follows the same start and end scheme,
                    // using proppantOnInjection.
                    step.bhStepProppantTotalEnd = proppantOnInjection;
                    step.StepProppantTotalInPerforation = step.bhStepProppantTotalEnd - step.bhStepProppantTotalStart;
                    step.JobProppantTotalInPerforation = proppantOnInjection;

                    #region Pressures calculation

                    // A null average marks a stage seen for the first time. Its minimum is set to
                    // -1 so the first sample always replaces it, while the maximum is raised by
                    // any larger value.
                    if (step.tubingPressureAverage == null)
                    {
                        step.tubingPressureAverage = new LiveAverage();
                        step.TubingPressureMin = -1;
                    }

                    if (wellboreData.surfacePressure > step.TubingPressureMax)
                        step.TubingPressureMax = wellboreData.surfacePressure;

                    if (wellboreData.surfacePressure < step.TubingPressureMin || step.TubingPressureMin == -1)
                        step.TubingPressureMin = wellboreData.surfacePressure;

                    // Same first-use setup and min/max tracking for annulus pressure.
                    if (step.annulusPressureAverage == null)
                    {
                        step.annulusPressureAverage = new LiveAverage();
                        step.AnnulusPressureMin = -1;
                    }

                    if (wellboreData.annulusPressure > step.AnnulusPressureMax)
                        step.AnnulusPressureMax = wellboreData.annulusPressure;

                    if (wellboreData.annulusPressure < step.AnnulusPressureMin || step.AnnulusPressureMin == -1)
                        step.AnnulusPressureMin = wellboreData.annulusPressure;

                    // Same scheme for bottom-hole pressure.
                    if (step.bHPAverage == null)
                    {
                        step.bHPAverage = new LiveAverage();
                        step.BHPMin = -1;
                    }

                    // bhpValue is the smoothed value in the channel unit, while tubing and annulus
                    // pressures are taken straight from wellboreData.
                    if (bhpValue > step.BHPMax)
                        step.BHPMax = bhpValue;

                    if (bhpValue < step.BHPMin || step.BHPMin == -1)
                        step.BHPMin = bhpValue;

                    if (step.bhProppantConcentrationAverage == null)
                        step.bhProppantConcentrationAverage = new LiveAverage();

                    #endregion

                    // The averages gain a point only when an input record exists, stamped with
                    // that record's time.
                    if (wellboreData.SurfaceVolumeBuffer.InputRecords.Count > 0)
                    {
                        DateTime date = wellboreData.SurfaceVolumeBuffer.InputRecords.Last().DateTime;
                        step.bHPAverage.AddPoint(date, bhpValue);
                        step.tubingPressureAverage.AddPoint(date, wellboreData.surfacePressure);
                        step.annulusPressureAverage.AddPoint(date, wellboreData.annulusPressure);
                        step.bhProppantConcentrationAverage.AddPoint(date, concentration);
                    }

                    // Remembered for the next pass so that a change of stage can be detected.
                    previousStep = step;

                }
                
            }
            
            // NON-MODEL values (SLURRY)
            else
            {
                // Slurry-only path covering input, top and injection blocks without pressures. An
                // empty input buffer, or a top segment without a record, stops early and returns
                // what has been filled so far.
                int k = 0;
                var topSegment = wellboreData.ActiveSegments[0];
                var bottomHoleSegmentIndex = wellboreData.GetBottomHoleSegmentIndex(wellboreData.InjectionZone, jobData.Constants.InjectionLocation);
                var injectionSegment = wellboreData.ActiveSegments[bottomHoleSegmentIndex];

                // INPUT
                if (wellboreData.SurfaceVolumeBuffer.InputRecords.Count > 0)
                {
                    // Volume consumed comes first here, since this path has no stage or zone
                    // slots.
                    dataTypes[k++].value = (float)volumeToDraw; // Volume Consumed
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_VOLUME_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    dataTypes[k++].value = (float)wellboreData.SurfaceVolumeBuffer.InputRecords.Last().proppantConcentration; // Proppant concentration
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    dataTypes[k++].value = (float)wellboreData.SurfaceVolumeBuffer.ProppantTotal; // Total proppant injected
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_WEIGHT, channelLists.toSaveInDatabase[k - 1].unit);

                    // These are for MultiZone jobs
                    if (wellboreData.SurfaceVolumeBuffer.InputRecords.Last().concentrations.Length > 1)
                    {
                        // Extra zone concentrations from the newest input record, one slot each.
                        for (int i = 1; i < wellboreData.SurfaceVolumeBuffer.InputRecords.Last().concentrations.Length; i++)
                            dataTypes[k++].value = (float)wellboreData.SurfaceVolumeBuffer.InputRecords.Last().concentrations[i];
                    }
                }
                // there is no data to show if input is empty
                else
                {
                    // Early return with every slot still as constructed and volumeChange 0.
                    CheckGenDataAndConvert(ref dataTypes, out values, volumeChange);
                    return values;
                }
            
                // SURFACE ANNULUS VALUES
                if (topSegment.record != null)
                {
                    // if there is no volume above the point at which we want to see the data, set it to zero
                    if (volumeToDraw - wellboreData.SurfaceVolumeBuffer.SurfaceVolume < 0)
                        dataTypes[k++].value = 0f;
                    else
                        dataTypes[k++].value = (float)(volumeToDraw - wellboreData.SurfaceVolumeBuffer.SurfaceVolume);

                    // Volume past the surface buffer, clamped at 0 above, in the channel unit.
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_VOLUME_UNIT,
                        channelLists.toSaveInDatabase[k - 1].unit); // Volume Pumped

                    dataTypes[k++].value = (float)topSegment.record.proppantConcentration;
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    // Proppant that has left the surface buffer.
                    dataTypes[k++].value = (float)(wellboreData.SurfaceVolumeBuffer.ProppantTotal - wellboreData.SurfaceVolumeBuffer.ProppantTotalOnSurface); // Wall proppant
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_WEIGHT, channelLists.toSaveInDatabase[k - 1].unit);

                    // These are for MultiZone jobs
                    if (topSegment.record.concentrations.Length > 1)
                    {
                        for (int i = 1; i < topSegment.record.concentrations.Length; i++)
                            dataTypes[k++].value = (float)topSegment.record.concentrations[i];
                    }

                }
                // there is no data to show if topSegment is empty
                else
                {
                    // Returns with only the input slots filled.
                    CheckGenDataAndConvert(ref dataTypes, out values, volumeChange);
                    return values;
                }
                // ANNULUS BOTTOM HOLE or BH VALUES
                if (injectionSegment.record != null)
                {
                    // if there is no volume above the point at which we want to see the data, set it to zero
                    if (volumeToDraw - wellboreData.SurfaceVolumeBuffer.SurfaceVolume - wellboreData.WellboreVolume < 0)
                        dataTypes[k++].value = 0f;
                    else
                        dataTypes[k++].value = (float)(volumeToDraw - wellboreData.SurfaceVolumeBuffer.SurfaceVolume - wellboreData.WellboreVolume);

                    // Volume past both the surface buffer and the wellbore, clamped at 0.
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_VOLUME_UNIT,
                        channelLists.toSaveInDatabase[k - 1].unit); // Volume Pumped

                    dataTypes[k++].value = (float)injectionSegment.record.proppantConcentration;
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT, channelLists.toSaveInDatabase[k - 1].unit);

                    // Proppant that reached the injection point, worked out as in the full model
                    // path.
                    dataTypes[k++].value =
                        (float)(wellboreData.SurfaceVolumeBuffer.ProppantTotal -
                            wellboreData.SurfaceVolumeBuffer.ProppantTotalOnSurface -
                            injectionSegment.proppantInWellboreTotal); // Bottom hole proppant
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_WEIGHT, channelLists.toSaveInDatabase[k - 1].unit);

                    dataTypes[k++].value = (float)injectionSegment.proppantInWellboreTotal; // Wall Proppant
                    dataTypes[k - 1].value = ConvertValue(dataTypes[k - 1].value,
                        BottomHoleSettings.Units.CALC_WEIGHT, channelLists.toSaveInDatabase[k - 1].unit);

                    // These are for MultiZone jobs
                    if (injectionSegment.record.concentrations.Length > 1)
                    {
                        // Extra zone concentrations at the injection point, one slot each.
                        for (int i = 1; i < injectionSegment.record.concentrations.Length; i++)
                            dataTypes[k++].value = (float)injectionSegment.record.concentrations[i];
                    }
                }
            }

            // Common exit: CheckGenDataAndConvert receives the slots by reference along with
            // volumeChange and sets values, which is then returned.
            CheckGenDataAndConvert(ref dataTypes, out values, volumeChange);
            return values;
        }

        #endregion
    }
}
