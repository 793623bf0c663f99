/*
 * Turns one database sample row, with the row before it, into a WellboreData.InputRecord,
 * converting each channel into the calculation units in BottomHoleSettings.Units and falling back
 * to the raw number when a conversion fails. GenerateInputRecord chooses the path by mode. The BHC
 * path is short. The BHP path, also used for job simulation, filters the channels, tracks the
 * pumping-schedule stage, switches the injection zone and updates per-stage totals and averages.
 * Both paths walk sqlData.data with one running index that must follow the order of
 * channelLists.toReadFromDatabase, and an optional channel is present only when its setting says
 * it comes from the database. Filtered flow rate and pressures carry over between samples through
 * the ref arguments and previousRecord, so the caller must pass back the same variables and the
 * last returned record for each consecutive sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using dmslib;

namespace WellboreView3D
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reads a fixed channel order: slurry total, proppant concentration, a proppant total
        /// channel only when it is not calculated, then any further channels, which are logged raw.
        /// Of the ref arguments only flowRate is written, as a smoothed rate derived from the
        /// change in slurry total between this row and the previous one.
        /// </summary>
        WellboreData.InputRecord GenerateInputRecordBHC(dataFromSqlType sqlData, dataFromSqlType previousSqlData, UnitConverter unitConverter, WellboreData.InputRecord previousRecord,
            ref double flowRate, ref double surfacePressure, ref double annulusPressure)
        {
            double slurryTotal = 0;
            double dblValue = 0;

            double proppantConc = 0;
            double proppantTotal = 0;

            // Indexes both sqlData.data and channelLists.toReadFromDatabase, the latter for the
            // channel's unit name, so each increment below must match the channel order of the
            // database read.
            int indxChannel = 0;




            // slurry total 

            if (unitConverter.TryCalculateValue((double)sqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName, BottomHoleSettings.Units.CALC_VOLUME_UNIT, out dblValue))
                slurryTotal = dblValue;
            else
                slurryTotal = (double)sqlData.data[indxChannel];

            // A rate can only be derived from two rows, so on the first sample flowRate keeps the
            // value the caller passed in.
            if (previousSqlData != null)
            {
                double previousSlurryTotal;
                if (unitConverter.TryCalculateValue((double)previousSqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName, BottomHoleSettings.Units.CALC_VOLUME_UNIT, out dblValue))
                    previousSlurryTotal = dblValue;
                else
                    previousSlurryTotal = previousSqlData.data[indxChannel];

                double pumpedVolume = 0;
                // Holds the volume pumped between the two samples, in the calculation volume unit.
                double totalPumpedTIme = slurryTotal - previousSlurryTotal;
                double sampleTimeMins = (sqlData.dateTime - previousSqlData.dateTime).TotalMinutes;
                // A zero or negative volume change, such as a counter reset, or timestamps that do
                // not advance leave pumpedVolume at 0. This avoids dividing by zero, and the
                // smoothed rate then decays toward zero.
                if (totalPumpedTIme > 0 && sampleTimeMins > 0)
                {
                    pumpedVolume = totalPumpedTIme / sampleTimeMins;

                    // The source unit name is built as the volume unit per minute to match the
                    // division above; if the converter does not know that pair, the sample counts
                    // as zero flow.
                    if (unitConverter.TryCalculateValue(pumpedVolume, BottomHoleSettings.Units.CALC_VOLUME_UNIT + "/min", BottomHoleSettings.Units.CALC_VOLUME_FLOW_RATE_UNIT, out dblValue))
                        pumpedVolume = dblValue;
                    else
                        pumpedVolume = 0;
                }

                // Exponential smoothing with weight 5 on the old value. For example, old 6 and new
                // 12 give (6*5 + 12) / 6 = 7.
                double filter = 5;
                flowRate = ((flowRate * filter) + pumpedVolume) / (filter + 1);
            }
            ++indxChannel;


            // create an array of channels to log. Always add proppant concentration
            List<double> logDataChannels = new List<double>();


            // proppant concentration
            if (sqlData.data[indxChannel] < 0)
                sqlData.data[indxChannel] = 0;

            // A negative reading was clamped to 0 in sqlData itself just above, so the raw value
            // logged below is never negative, and neither is anything else that reads this row
            // later.
            if (unitConverter.TryCalculateValue((double)sqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName, BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT, out dblValue))
                proppantConc = dblValue;
            else
                proppantConc = (double)sqlData.data[indxChannel];

            // The concentration is always the first logged value, and it is kept in its database
            // unit.
            logDataChannels.Add((double)sqlData.data[indxChannel]); // log the value, not converted


            ++indxChannel;

            // Smooths against the previous record's already-filtered concentration. This is
            // skipped when that value is 0, so the first reading after a zero period is taken
            // unfiltered. For example, with filter 3, previous 2 and new 4 give (3*2 + 4) / 4 =
            // 2.5.
            if (previousRecord != null)
            {
                if (previousRecord.proppantConcentration != 0)
                {
                    double filter = ldData.bottomHoleSettings.ProppantConcentrationFilter;
                    proppantConc = ((filter * previousRecord.proppantConcentration) + proppantConc) / (filter + 1);
                }
            }

            // proppant total
            if (ldData.bottomHoleSettings.CalculateProppantTotal == false)
            {
                // Reads proppant total from the channel at indxChannel, so only this branch
                // consumes a channel.
                proppantTotal = GetProppantConcInSlurry(sqlData, previousSqlData, 0, indxChannel, unitConverter);

                ++indxChannel;
            }
            else
            {
                // Derives the value from the smoothed concentration and the job's proppant
                // specific gravity, without using a database channel.
                proppantTotal = GetProppantConcInSlurry(sqlData, previousSqlData, 0, unitConverter, proppantConc, jobData.Constants.ProppantSG);
            }

            // remainder of data points
            while (indxChannel < sqlData.data.Length)
            {
                logDataChannels.Add((double)sqlData.data[indxChannel]);

                ++indxChannel;
            }

            // Unlike the BHP path, the slurry total here is the converted cumulative volume with
            // no wellbore or surface volume added.
            return new WellboreData.InputRecord(sqlData.dateTime, slurryTotal, proppantConc, proppantTotal, logDataChannels.ToArray());
        }



        /// <summary>
        /// Works in two phases. First it loads every channel into InputChannels as current and
        /// previous converted values, then it derives the stage, filtered values and per-stage
        /// statistics. Besides returning the record, it mutates sqlData.data, stages in
        /// jobData.PumpingSchedule and wellboreData.actualStage, may change the injection zone, and
        /// writes all three ref values.
        /// </summary>
        WellboreData.InputRecord GenerateInputRecordBHP(dataFromSqlType sqlData, dataFromSqlType previousSqlData, UnitConverter unitConverter, WellboreData.InputRecord previousRecord,
            ref double flowRate, ref double surfacePressure, ref double annulusPressure)
        {
            // create an array of channels to log
            List<double> logDataChannels = new List<double>();

            PumpingScheduleType.PumpingStageType currentStage;
            // Fetched before SetStage or GetStage(slurryTotal) runs below, so it is the stage the
            // schedule held after the previous sample. The step-number comparison near the end
            // uses it to detect a stage change.
            PumpingScheduleType.PumpingStageType previousStage = jobData.PumpingSchedule.GetStage(); // the previous stage, not the current stage

            WellboreData.InputChannels inputChannels = new WellboreData.InputChannels();

            // Channel order: slurry total, stage (if not from schedule), proppant concentration
            // (if read), proppant total (if not calculated), surface pressure, annulus pressure
            // (if not constant), flow rate (if not derived), slurry density (if not calculated),
            // then extra log channels.
            int indxChannel = 0;


            double dblValue = 0;

            // slurry total 
            if (unitConverter.TryCalculateValue((double)sqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                BottomHoleSettings.Units.CALC_VOLUME_UNIT, out dblValue))
                inputChannels.slurryTotal.currentSQLValue = dblValue;
            else
                inputChannels.slurryTotal.currentSQLValue = (double)sqlData.data[indxChannel];

            // With no previous row, each channel's previous value is set equal to its current one,
            // so differences such as pumped volume come out as 0 on the first sample.
            if (previousSqlData != null)
            {
                if (unitConverter.TryCalculateValue((double)previousSqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                    BottomHoleSettings.Units.CALC_VOLUME_UNIT, out dblValue))
                    inputChannels.slurryTotal.previousSQLValue = dblValue;
                else
                    inputChannels.slurryTotal.previousSQLValue = previousSqlData.data[indxChannel];


                // A drop below half of the previous total is treated as a counter reset. For
                // example, previous 100 and current 40 lands here, whether the reset is held back
                // depends on IgnoreSlurryTotalResetLevel, and any other level value accepts the
                // drop.
                if (inputChannels.slurryTotal.currentSQLValue < 0.5 * inputChannels.slurryTotal.previousSQLValue)
                {
                    // Level 1 holds a reset only near the end of the job. With a final design
                    // total of 1000, a previous value of 950 and a current value of 10, the total
                    // is held at 950; with a previous value of 500 the drop is accepted.
                    if (ldData.bottomHoleSettings.IgnoreSlurryTotalResetLevel == 1) // only high, +90%
                    {
                        if (inputChannels.slurryTotal.previousSQLValue > 0.9 * jobData.PumpingSchedule.Schedule.Last().JobSlurryTotalDesign)
                        {
                            // The raw row value is overwritten too, so a caller that passes this
                            // row as the next previousSqlData compares against the held total
                            // rather than the reset reading.
                            sqlData.data[indxChannel] = previousSqlData.data[indxChannel];
                            inputChannels.slurryTotal.currentSQLValue = inputChannels.slurryTotal.previousSQLValue; // force the new value to prevent it going to 0
                        }
                    }
                    else if (ldData.bottomHoleSettings.IgnoreSlurryTotalResetLevel == 2) // high or low, > 10%
                    {
                        // Level 2 holds any reset once more than 10% of the final design total has
                        // been pumped, for example above 100 of 1000.
                        if (inputChannels.slurryTotal.previousSQLValue > 0.1 * jobData.PumpingSchedule.Schedule.Last().JobSlurryTotalDesign)
                        {
                            sqlData.data[indxChannel] = previousSqlData.data[indxChannel];
                            inputChannels.slurryTotal.currentSQLValue = inputChannels.slurryTotal.previousSQLValue; // force the new value to prevent it going to 0
                        }
                    }
                    else if (ldData.bottomHoleSettings.IgnoreSlurryTotalResetLevel == 3) // even 0 is suppressed
                    {
                        // Level 3 holds every drop below half, including a fall to zero, so the
                        // total can never restart.
                        sqlData.data[indxChannel] = previousSqlData.data[indxChannel];
                        inputChannels.slurryTotal.currentSQLValue = inputChannels.slurryTotal.previousSQLValue; // force the new value to prevent it going to 0
                    }
                }
                else if (inputChannels.slurryTotal.currentSQLValue < 0.9 * inputChannels.slurryTotal.previousSQLValue) // sometimes there are odd readings, but not so low as to indicate the start of a new stage
                {
                    // A drop to between 50% and 90% of the previous value is taken as a bad
                    // reading and held. For example, previous 100 and current 70 is held at 100,
                    // while 95 is accepted.
                    inputChannels.slurryTotal.currentSQLValue = inputChannels.slurryTotal.previousSQLValue;
                    sqlData.data[indxChannel] = previousSqlData.data[indxChannel];
                }
            }
            else
                inputChannels.slurryTotal.previousSQLValue = inputChannels.slurryTotal.currentSQLValue;
            ++indxChannel;




            // CURRENT STAGE
            if (ldData.bottomHoleSettings.StageFromPumpingSchedule == false)
            {
                // have to put it in this stage, simulator uses it first
                inputChannels.currentStage.currentSQLValue = (int)sqlData.data[indxChannel];

                // Stage numbers are truncated to int; the previous row's stage is kept for
                // symmetry with the other channels.
                if (previousSqlData != null)
                    inputChannels.currentStage.previousSQLValue = (int)previousSqlData.data[indxChannel];
                else
                    inputChannels.currentStage.previousSQLValue = inputChannels.currentStage.currentSQLValue;


                ++indxChannel;
            }

            // proppant concentration
            if ((ldData.bottomHoleSettings.ProppantConcFromPumpingSchedule == false) && (ldData.bottomHoleSettings.ProppantConcFromSlurryDensity == false))
            {
                // A negative concentration is clamped to 0 in the row itself before conversion and
                // logging.
                if (sqlData.data[indxChannel] < 0)
                    sqlData.data[indxChannel] = 0;

                if (unitConverter.TryCalculateValue((double)sqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                    BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT, out dblValue))
                    inputChannels.proppantConcentration.currentSQLValue = dblValue;
                else
                    inputChannels.proppantConcentration.currentSQLValue = (double)sqlData.data[indxChannel];


                if (previousSqlData != null)
                {
                    if (unitConverter.TryCalculateValue((double)previousSqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                        BottomHoleSettings.Units.CALC_PROPPANT_CONC_UNIT, out dblValue))
                        inputChannels.proppantConcentration.previousSQLValue = dblValue;
                    else
                        inputChannels.proppantConcentration.previousSQLValue = previousSqlData.data[indxChannel];
                }
                else
                    inputChannels.proppantConcentration.previousSQLValue = inputChannels.proppantConcentration.currentSQLValue;

                // When concentration is read from the database its raw value is logged here. The
                // other two sources log their computed value later, and before the extra channels,
                // so concentration is always the first logged entry.
                logDataChannels.Add((double)sqlData.data[indxChannel]); // log the value, not the converted value
                ++indxChannel;
            }

            // Filter state for concentration comes from the previous record's final value, not
            // from the previous row.
            if (previousRecord != null)
                inputChannels.proppantConcentration.previousValue = previousRecord.proppantConcentration;
            inputChannels.proppantConcentration.filter = ldData.bottomHoleSettings.ProppantConcentrationFilter;


            // proppant total
            if (ldData.bottomHoleSettings.CalculateProppantTotal == false)
            {
                // Proppant total is converted to the calculation weight unit.
                if (unitConverter.TryCalculateValue((double)sqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                    BottomHoleSettings.Units.CALC_WEIGHT, out dblValue))
                    inputChannels.proppantTotal.currentSQLValue = dblValue;
                else
                    inputChannels.proppantTotal.currentSQLValue = (double)sqlData.data[indxChannel];


                if (previousSqlData != null)
                {
                    if (unitConverter.TryCalculateValue((double)previousSqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                        BottomHoleSettings.Units.CALC_WEIGHT, out dblValue))
                        inputChannels.proppantTotal.previousSQLValue = dblValue;
                    else
                        inputChannels.proppantTotal.previousSQLValue = previousSqlData.data[indxChannel];
                }
                else
                    inputChannels.proppantTotal.previousSQLValue = inputChannels.proppantTotal.currentSQLValue;

                ++indxChannel;
            }

            // SURFACE PRESSURE
            if (unitConverter.TryCalculateValue((double)sqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                BottomHoleSettings.Units.CALC_PRESSURE_UNIT, out dblValue))
                inputChannels.surfacePressure.currentSQLValue = dblValue;
            else
                inputChannels.surfacePressure.currentSQLValue = (double)sqlData.data[indxChannel];

            if (previousSqlData != null)
            {
                if (unitConverter.TryCalculateValue((double)previousSqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                    BottomHoleSettings.Units.CALC_PRESSURE_UNIT, out dblValue))
                    inputChannels.surfacePressure.previousSQLValue = dblValue;
                else
                    inputChannels.surfacePressure.previousSQLValue = previousSqlData.data[indxChannel];
            }
            else
                inputChannels.surfacePressure.previousSQLValue = inputChannels.surfacePressure.currentSQLValue;

            ++indxChannel;


            // Surface pressure filter state comes from the caller's ref value, not from
            // previousRecord.
            inputChannels.surfacePressure.previousValue = surfacePressure;
            inputChannels.surfacePressure.filter = ldData.bottomHoleSettings.SurfacePressureFilter;


            //  ANNULUS PRESSURE
            if (ldData.bottomHoleSettings.UseConstantAnnullusPressure == false)
            {
                // Read only when a live annulus channel exists; otherwise no channel is consumed
                // and a constant is used later.
                if (unitConverter.TryCalculateValue((double)sqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                    BottomHoleSettings.Units.CALC_PRESSURE_UNIT, out dblValue))
                    inputChannels.annulusPressure.currentSQLValue = dblValue;
                else
                    inputChannels.annulusPressure.currentSQLValue = (double)sqlData.data[indxChannel];

                if (previousSqlData != null)
                {
                    if (unitConverter.TryCalculateValue((double)previousSqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                        BottomHoleSettings.Units.CALC_PRESSURE_UNIT, out dblValue))
                        inputChannels.annulusPressure.previousSQLValue = dblValue;
                    else
                        inputChannels.annulusPressure.previousSQLValue = previousSqlData.data[indxChannel];
                }
                else
                    inputChannels.annulusPressure.previousSQLValue = inputChannels.annulusPressure.currentSQLValue;

                ++indxChannel;
            }




            // Set even when a constant pressure is used, although that path skips filtering.
            inputChannels.annulusPressure.previousValue = annulusPressure;
            inputChannels.annulusPressure.filter = ldData.bottomHoleSettings.AnnulusPressureFilter;

            //  FLOWRATE

            if (ldData.bottomHoleSettings.FlowRateFromSlurryTotal == false)
            {
                if (unitConverter.TryCalculateValue((double)sqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                    BottomHoleSettings.Units.CALC_VOLUME_FLOW_RATE_UNIT, out dblValue))
                    inputChannels.flowRate.currentSQLValue = dblValue;
                else
                    inputChannels.flowRate.currentSQLValue = (double)sqlData.data[indxChannel];

                // Readings under 0.001, including any negative value, count as no flow.
                if (inputChannels.flowRate.currentSQLValue < 0.001)
                    inputChannels.flowRate.currentSQLValue = 0;

                if (previousSqlData != null)
                {
                    if (unitConverter.TryCalculateValue((double)previousSqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                        BottomHoleSettings.Units.CALC_VOLUME_FLOW_RATE_UNIT, out dblValue))
                        inputChannels.flowRate.previousSQLValue = dblValue;
                    else
                        inputChannels.flowRate.previousSQLValue = previousSqlData.data[indxChannel];
                }
                else
                    inputChannels.flowRate.previousSQLValue = inputChannels.flowRate.currentSQLValue;

                ++indxChannel;
            }

            // Flow rate filter state comes from the caller's ref value.
            inputChannels.flowRate.previousValue = flowRate;
            inputChannels.flowRate.filter = ldData.bottomHoleSettings.FlowrateFilter;


            // SLURRY DENSITY
            if (ldData.bottomHoleSettings.CalculateSlurryDensity == false)
            {
                if (unitConverter.TryCalculateValue((double)sqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                    BottomHoleSettings.Units.CALC_DENSITY_UNIT, out dblValue))
                    inputChannels.slurryDensity.currentSQLValue = dblValue;
                else
                    inputChannels.slurryDensity.currentSQLValue = (double)sqlData.data[indxChannel];


                if (previousSqlData != null)
                {
                    if (unitConverter.TryCalculateValue((double)previousSqlData.data[indxChannel], channelLists.toReadFromDatabase[indxChannel].channelUnitName,
                        BottomHoleSettings.Units.CALC_DENSITY_UNIT, out dblValue))
                        inputChannels.slurryDensity.previousSQLValue = dblValue;
                    else
                        inputChannels.slurryDensity.previousSQLValue = previousSqlData.data[indxChannel];
                }
                else
                    inputChannels.slurryDensity.previousSQLValue = inputChannels.slurryDensity.currentSQLValue;

                ++indxChannel;
            }

            // The previous record's density is the default filter state; the
            // slurry-density-derived concentration path replaces it with the previous row's
            // density.
            if (previousRecord != null)
                inputChannels.slurryDensity.previousValue = previousRecord.slurryDensity;
            inputChannels.slurryDensity.filter = ldData.bottomHoleSettings.SlurryDensityFilter;






            // Slurry total and stage are not filtered; their current values are the database
            // values after the reset handling above.
            inputChannels.slurryTotal.currentValue = inputChannels.slurryTotal.currentSQLValue;
            inputChannels.slurryTotal.previousValue = inputChannels.slurryTotal.previousSQLValue;

            inputChannels.currentStage.currentValue = inputChannels.currentStage.currentSQLValue;
            inputChannels.currentStage.previousValue = inputChannels.currentStage.previousSQLValue;




            // input data Ready to calculate

            // CURRENT STAGE - these must be done before certain config values are done (e.g. proppant conc)
            if (ldData.bottomHoleSettings.StageFromPumpingSchedule == false)
            {
                // The selected job's identifier is passed to SetStage as its logging prefix.
                string logPrefix = dbList[selectedDbIndex].jobList[selectedJobIndex].identifier;
                // The schedule moves to the stage number read from the data, using the slurry
                // total, and currentStage is then taken from the schedule's CurrentStageIndex.
                jobData.PumpingSchedule.SetStage((int)inputChannels.currentStage.currentValue, inputChannels.slurryTotal.currentValue, logPrefix);
                currentStage = jobData.PumpingSchedule.Schedule[jobData.PumpingSchedule.CurrentStageIndex];

                wellboreData.actualStage = (int)inputChannels.currentStage.currentValue;
            }
            else
            {
                // Without a stage channel, the stage is chosen by the schedule from the cumulative
                // slurry total.
                currentStage = jobData.PumpingSchedule.Schedule[jobData.PumpingSchedule.GetStage(inputChannels.slurryTotal.currentValue)];

                wellboreData.actualStage = currentStage.StepNumber;
            }

            // The zone switch happens before any values are derived, because those use the current
            // stage's fluid and proppant.
            if (wellboreData.InjectionZone != currentStage.Zone)
                ChangeZone(currentStage.Zone);





            //  FLOWRATE
            if (ldData.bottomHoleSettings.FlowRateFromSlurryTotal == false)
            {
                // flowrate
                inputChannels.flowRate.currentValue = inputChannels.flowRate.currentSQLValue;
            }
            else
            {
                // With no previous row, the derived rate is not assigned here and the threshold
                // and filter below act on the channel's existing current value.
                if (previousSqlData != null)
                {
                    // Reset first, so a non-positive volume change, a non-advancing timestamp or a
                    // failed unit conversion all give zero flow.
                    inputChannels.flowRate.currentValue = 0;
                    double pumpedVolume = inputChannels.slurryTotal.currentValue - inputChannels.slurryTotal.previousValue;
                    double sampleTimeMins = (sqlData.dateTime - previousSqlData.dateTime).TotalMinutes;
                    if (pumpedVolume > 0 && sampleTimeMins > 0)
                    {
                        double flowrateVolPerMin = pumpedVolume / sampleTimeMins;
                        if (unitConverter.TryCalculateValue(flowrateVolPerMin, BottomHoleSettings.Units.CALC_VOLUME_UNIT + "/min",
                            BottomHoleSettings.Units.CALC_VOLUME_FLOW_RATE_UNIT, out dblValue))
                            inputChannels.flowRate.currentValue = dblValue;
                    }

                    // ..and fall through to FilterData below
                }

            }

            // no flowrate set below threshold
            if (inputChannels.flowRate.currentValue < 0.001)
                inputChannels.flowRate.currentValue = 0;
            // The threshold is applied before and after filtering. For example, a filtered tail of
            // 0.0004 after pumping stops is forced to 0 instead of lingering.
            inputChannels.flowRate.FilterData();

            // no flowrate set below threshold (clean up with the filterData result above)
            if (inputChannels.flowRate.currentValue < 0.001)
                inputChannels.flowRate.currentValue = 0;
            // Written back so the next call filters against this value.
            flowRate = inputChannels.flowRate.currentValue;

            // The stage keeps its latest rate and a running maximum.
            currentStage.CurrentFlowRate = inputChannels.flowRate.currentValue;
            if (currentStage.CurrentFlowRate > currentStage.SlurryFlowRateMax)
                currentStage.SlurryFlowRateMax = currentStage.CurrentFlowRate;



            //  SURFACE PRESSURE
            inputChannels.surfacePressure.currentValue = inputChannels.surfacePressure.currentSQLValue;
            // Filtering blends the new reading with the caller's last filtered surface pressure;
            // the result replaces the ref value.
            inputChannels.surfacePressure.previousValue = surfacePressure;
            inputChannels.surfacePressure.FilterData();
            surfacePressure = inputChannels.surfacePressure.currentValue;




            //  ANNULUS PRESSURE
            inputChannels.annulusPressure.previousValue = annulusPressure;
            if (ldData.bottomHoleSettings.UseConstantAnnullusPressure == false)
            {
                inputChannels.annulusPressure.currentValue = inputChannels.annulusPressure.currentSQLValue;
                inputChannels.annulusPressure.FilterData();
            }
            else
            {
                // A constant annulus pressure bypasses the filter, and the ref value becomes that
                // constant.
                inputChannels.annulusPressure.currentValue = jobData.Constants.AnnulusPressure;
            }
            annulusPressure = inputChannels.annulusPressure.currentValue;




            // PROPPANT CONC AND SLURRY DENSITY
            // these must be afte the stage change detection as they use values from the stage
            if (ldData.bottomHoleSettings.ProppantConcFromSlurryDensity == true)
            {
                // In this mode density filtering uses the previous row's density as its previous
                // value, overriding the value taken from previousRecord earlier.
                inputChannels.slurryDensity.currentValue = inputChannels.slurryDensity.currentSQLValue;
                inputChannels.slurryDensity.previousValue = inputChannels.slurryDensity.previousSQLValue;
                inputChannels.slurryDensity.FilterData();

                // Concentration is derived from the filtered slurry density and the current
                // stage's fluid density and proppant specific gravity, then scaled by a
                // calibration factor and filtered.
                double normalized = WellboreCalc.ProppantConcFromDensity(inputChannels.slurryDensity.currentValue, currentStage.Fluid.FluidDensity, currentStage.Proppant.SpecificGravity, jobData.Constants.PropFromDensityCalcThreshold);
                inputChannels.proppantConcentration.currentValue = normalized * jobData.Constants.PropFromDensityCalcFactor; // calibration value for the calc
                inputChannels.proppantConcentration.FilterData();

                // log the value, comes after stage changes due to use of stage info
                logDataChannels.Add(inputChannels.proppantConcentration.currentValue);
            }
            else
            {
                // proppant conc
                if (ldData.bottomHoleSettings.ProppantConcFromPumpingSchedule == false)
                {
                    inputChannels.proppantConcentration.currentValue = inputChannels.proppantConcentration.currentSQLValue;
                    inputChannels.proppantConcentration.FilterData();
                }
                else
                {
                    // 100% accurate but not always that helpful for the BHC
                    inputChannels.proppantConcentration.currentValue = currentStage.CalculateProppantConcentration();
                    // The stage's computed concentration is also passed through the concentration
                    // filter before it is stored or logged.
                    inputChannels.proppantConcentration.FilterData();

                    // log calculated value, comes after stage changes due to use of stage info
                    logDataChannels.Add(inputChannels.proppantConcentration.currentValue);
                }



                // slurry density calced from prop conc
                if (ldData.bottomHoleSettings.CalculateSlurryDensity == false)
                    inputChannels.slurryDensity.currentValue = inputChannels.slurryDensity.currentSQLValue;
                else
                    inputChannels.slurryDensity.currentValue = WellboreCalc.SlurryDensity_kg_m3(inputChannels.proppantConcentration.currentValue, currentStage.Proppant.SpecificGravity, currentStage.Fluid.FluidDensity);
                // Density is filtered whether it was read or calculated from concentration.
                inputChannels.slurryDensity.FilterData();
            }



            // The stage keeps its latest concentration and a running maximum.
            currentStage.CurrentProppantConcentration = inputChannels.proppantConcentration.currentValue;
            if (currentStage.CurrentProppantConcentration > currentStage.ProppantConcentrationMax)
                currentStage.ProppantConcentrationMax = currentStage.CurrentProppantConcentration;

            // PROPPANT TOTAL
            double proppantTotal = 0;

            // Volume pumped since the previous sample in calculation units; it is negative after
            // an accepted counter reset.
            double pumpedVolume2 = inputChannels.slurryTotal.currentValue - inputChannels.slurryTotal.previousValue;

            if (ldData.bottomHoleSettings.CalculateProppantTotal == false) // NOTE: rarely used as it may be generally inaccurate
            {
                inputChannels.proppantTotal.currentValue = inputChannels.proppantTotal.currentSQLValue;
                inputChannels.proppantTotal.previousValue = inputChannels.proppantTotal.previousSQLValue;

                // proppant total
                if (previousSqlData != null)
                {
                    // The database path divides the change in proppant by the change in slurry
                    // volume, and only when both are positive, otherwise the result stays 0. For
                    // example, proppant 5000 to 5300 over slurry 10 to 12 gives 300 / 2 = 150.
                    double cumulativeProppant = (inputChannels.proppantTotal.currentValue - inputChannels.proppantTotal.previousValue);
                    if (pumpedVolume2 > 0 && cumulativeProppant > 0)
                        proppantTotal = cumulativeProppant / pumpedVolume2;
                }
            }
            else
            {
                // Otherwise the value is derived from the interval's pumped volume, the filtered
                // concentration and the stage's proppant specific gravity.
                proppantTotal = WellboreCalc.ProppantConcInSlurry(pumpedVolume2, inputChannels.proppantConcentration.currentValue, currentStage.Proppant.SpecificGravity);
            }


            // remainder of data points
            if (sqlData.data.Length > indxChannel)
            {
                for (int indx = indxChannel; indx < sqlData.data.Length; ++indx)
                {
                    // Extra channels are appended raw after the concentration.
                    logDataChannels.Add((double)sqlData.data[indx]);
                }
            }


            WellboreData.InputRecord inputRecord = null;
            // With an initial wellbore fluid set, the record's slurry total is offset by the
            // wellbore and surface buffer volumes. For example, 10 pumped plus 50 and 2 gives 62.
            if (jobData.Constants.WellboreInitialFluid != null)
                inputRecord = new WellboreData.InputRecord(sqlData.dateTime, inputChannels.slurryTotal.currentValue + wellboreData.WellboreVolume + wellboreData.SurfaceVolumeBuffer.SurfaceVolume,
                    inputChannels.proppantConcentration.currentValue, proppantTotal, logDataChannels.ToArray(), inputChannels.slurryDensity.currentValue, currentStage);
            else
                inputRecord = new WellboreData.InputRecord(sqlData.dateTime, inputChannels.slurryTotal.currentValue,
                    inputChannels.proppantConcentration.currentValue, proppantTotal, logDataChannels.ToArray(), inputChannels.slurryDensity.currentValue, currentStage);


            // STAGE DATA CALCS - do for current stage and the total for the job (stage 1)
            for (int indx = 0; indx < 2; ++indx)
            {
                // The first pass updates previousStage. The second pass updates currentStage only
                // when its step number differs, so a stage change closes out the old stage and
                // starts the new one in the same call.
                PumpingScheduleType.PumpingStageType doSchedule = null;

                if (indx == 0)
                    doSchedule = previousStage;
                else
                {
                    // only do total twice if it was the same stage as already done
                    if (currentStage.StepNumber != previousStage.StepNumber)
                        doSchedule = currentStage;
                    else
                        break;
                }


                // Recalculates the stage's slurry total from the schedule before the timing and
                // job totals use it.
                doSchedule.StepSlurryTotal = doSchedule.CalculateCurrentStageSlurryTotal();

                // A stage seen for the first time, or one not matching the previous record's
                // stage, starts now. AddEvents is passed the default DateTime value,
                // DateTime.MinValue.
                if (previousRecord == null || previousRecord.stage.StepNumber != doSchedule.StepNumber)
                {
                    doSchedule.StartDateTime = sqlData.dateTime;

                    // add a stage change to the main synch marker array for use on the axis
                    AddEvents(new DateTime());
                }
                // When pumping first starts, with the slurry total moving from 0 or less to above
                // 0, the previous stage's start is moved back to the previous row's time.
                if (previousRecord != null && ldData.bottomHoleSettings.StageFromPumpingSchedule == true)
                {
                    // there are anomolies with the initial proppant data
                    if (inputChannels.slurryTotal.previousValue <= 0 && inputChannels.slurryTotal.currentValue > 0)
                    {
                        if (doSchedule == previousStage)
                        {
                            doSchedule.StartDateTime = previousSqlData.dateTime;

                            // add a stage change to the main synch marker array for use on the axis
                            AddEvents(new DateTime());
                        }
                    }
                }
                // Step time is measured from the stage's start to this sample.
                doSchedule.EndDateTime = sqlData.dateTime;

                doSchedule.StepTimeMinutes = (doSchedule.EndDateTime - doSchedule.StartDateTime).TotalMinutes;

                // the total for the job
                if (doSchedule.StepNumber <= 1)
                {
                    // The first step's job totals equal its own step totals.
                    doSchedule.JobSlurryTotal = doSchedule.StepSlurryTotal;
                    doSchedule.JobTimeMinutes = doSchedule.StepTimeMinutes;
                }
                else
                {
                    // Later steps add their step totals to the previous stage's job totals, which
                    // depends on that stage having been updated in earlier calls. If there is no
                    // previous stage, the job totals are left unchanged.
                    PumpingScheduleType.PumpingStageType lastStep = jobData.PumpingSchedule.GetPreviousStage(doSchedule.StepNumber);
                    if (lastStep != null)
                    {
                        doSchedule.JobSlurryTotal = lastStep.JobSlurryTotal + doSchedule.StepSlurryTotal;
                        doSchedule.JobTimeMinutes = lastStep.JobTimeMinutes + doSchedule.StepTimeMinutes;
                    }
                }


                // The averages are created lazily, the first time a stage is processed.
                if (doSchedule.slurryFlowRateAverage == null)
                    doSchedule.slurryFlowRateAverage = new LiveAverage();
                if (doSchedule.slurryDensityAverage == null)
                    doSchedule.slurryDensityAverage = new LiveAverage();
                if (doSchedule.proppantConcentrationAverage == null)
                    doSchedule.proppantConcentrationAverage = new LiveAverage();

                // Statistics are collected only after the stage has some pumped volume.
                if (doSchedule.CalculateCurrentStageSlurryTotal() > 0) // ignore data until some pumping has actually occured, most jobs start at stage 2 (base fluid preload)
                {
                    // check if stage running - averages - use current stage
                    if (doSchedule.CurrentFlowRate > 0)
                    {
                        // Both passes add this sample's values. A previous stage that is no longer
                        // current is judged by the CurrentFlowRate it last stored.
                        doSchedule.slurryFlowRateAverage.AddPoint(sqlData.dateTime, inputChannels.flowRate.currentValue);
                        doSchedule.slurryDensityAverage.AddPoint(sqlData.dateTime, inputChannels.slurryDensity.currentValue);
                        doSchedule.proppantConcentrationAverage.AddPoint(sqlData.dateTime, inputChannels.proppantConcentration.currentValue);
                    }
                    else
                    {
                        // When the stage is not flowing, only the averages' previous timestamp is
                        // moved to this sample, and no point is added.
                        doSchedule.slurryFlowRateAverage.ShiftPreviousTimeStamp(sqlData.dateTime);
                        doSchedule.slurryDensityAverage.ShiftPreviousTimeStamp(sqlData.dateTime);
                        doSchedule.proppantConcentrationAverage.ShiftPreviousTimeStamp(sqlData.dateTime);
                    }
                }
                else
                {
                    // empty the average (takes less space)
                    doSchedule.slurryFlowRateAverage.Clear();
                    // With no pumped volume yet, all three averages are emptied.
                    doSchedule.slurryDensityAverage.Clear();
                    doSchedule.proppantConcentrationAverage.Clear();
                }
            }


            // The record may be null only if the InputRecord constructors return null, since one
            // is always assigned above.
            return inputRecord;
        }

        /// <summary>
        /// Dispatches on mode. BHC uses the concentration path, while BHP and JobSimulation share
        /// the pressure path.
        /// </summary>
        WellboreData.InputRecord GenerateInputRecord(dataFromSqlType sqlData, dataFromSqlType previousSqlData, UnitConverter unitConverter, WellboreData.InputRecord previousRecord,
            ref double flowRate, ref double surfacePressure, ref double annulusPressure)
        {
            if (mode == Modes.BHC)
                return GenerateInputRecordBHC(sqlData, previousSqlData, unitConverter, previousRecord, ref flowRate, ref surfacePressure, ref annulusPressure);
            else if (mode == Modes.BHP || mode == Modes.JobSimulation)
                return GenerateInputRecordBHP(sqlData, previousSqlData, unitConverter, previousRecord, ref flowRate, ref surfacePressure, ref annulusPressure);
            // Any other mode produces no record.
            return null;
        }
    }
}
