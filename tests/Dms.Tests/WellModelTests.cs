/*
 * Tests the well model from single formulas up to a simulated job. The first tests pin the
 * WellboreCalc formulas with hand-worked numbers: slurry density, velocity, shear rate, viscosity,
 * friction, and the perforation and proppant corrections. Later tests build a vertical well with
 * VerticalWell and feed it one record per second through Pump. They then check where the sand
 * front is and what the bottom-hole pressures become, and how zone changes and deviation alter the
 * segments. The last tests drive PumpingScheduleType stage switching, its channel list and SQL
 * update text, and check that every channel has a group and a dictionary key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using dmslib;
using Xunit;
using static dmslib.WellParameters;

namespace Dms.Tests
{
    public class WellModelTests
    {
        /// <summary>
        /// Newtonian water: in RheologyDataType the second argument is n' = 1 and the third K' =
        /// 0.001 Pa·sⁿ, so the viscosity is 1 cP at every shear rate; the last FluidType argument
        /// is the density, 1000 kg/m³.
        /// </summary>
        static readonly FluidTableType.FluidType water = new FluidTableType.FluidType("Water", FluidTableType.FluidDescriptions.Rheology,
            new List<FluidTableType.RheologyDataType>() { new FluidTableType.RheologyDataType(0, 1, 0.001, 0) }, null, 1, 1, 1000);
        static readonly ProppantTableType.ProppantType sand = new ProppantTableType.ProppantType() { Name = "Sand", SpecificGravity = 2.65 };
        /// <summary>
        /// A 0.1 m bore over 0–1000 m MD gives a flow area of π/4·0.01 = 0.007854 m² and a volume
        /// of 7.854 m³.
        /// </summary>
        static readonly WellTubularDataPoint pipe = new WellTubularDataPoint() { topMD = 0, bottomMD = 1000, innerDiameter = 0.1, outerDiameter = 0.114 };

        [Fact]
        public void SlurryDensityAndProppantConcentrationAreInverse()
        {
            // 240 kg sand (2650 kg/m³) added to 1 m³ water: 1240 kg in 1.0906 m³
            double density = WellboreCalc.SlurryDensity_kg_m3(240, 2.65, 1000);
            // 1240 / 1.0906 = 1137.02 kg/m³.
            Assert.Equal(1137.02, density, 2);
            // With a last argument of 0, converting the density back must return the 240 kg/m³ put
            // in, to six decimals.
            Assert.Equal(240, WellboreCalc.ProppantConcFromDensity(density, 1000, 2.65, 0), 6);
            // 1010 kg/m³ works out to about 16 kg/m³ of sand, below the 20 passed as the last
            // argument, and 0 is expected.
            Assert.Equal(0, WellboreCalc.ProppantConcFromDensity(1010, 1000, 2.65, 20));
            // A slurry denser than the sand itself (2700 against 2650 kg/m³) has no valid
            // concentration and gives 0.
            Assert.Equal(0, WellboreCalc.ProppantConcFromDensity(2700, 1000, 2.65, 0));
            // 240 kg per m³ of clean fluid is 240 / 1.0906 = 220.07 kg per m³ of slurry, so 1 m³
            // of slurry holds that mass and 0 m³ holds none.
            Assert.Equal(220.07, WellboreCalc.ProppantConcInSlurry(1, 240, 2.65), 2);
            Assert.Equal(0, WellboreCalc.ProppantConcInSlurry(0, 240, 2.65));
        }

        [Fact]
        public void VelocityShearRateAndViscosityOfTheFlowPath()
        {
            // 2 m³/min through a 0.1 m pipe
            double v = 2.0 / 60 / (Math.PI / 4 * 0.01);
            // 2/60 m³/s over 0.007854 m² gives 4.2441 m/s.
            Assert.Equal(4.2441, v, 4);
            Assert.Equal(v, WellboreCalc.Velocity_m_s(2, pipe, WellboreData.PumpingMode.drillString), 9);
            // down a 0.15 m casing past a 0.05 m string: annulus area π/4·(0.15² - 0.05²)
            var casing = new WellTubularDataPoint() { innerDiameter = 0.04, outerDiameter = 0.05, casingInnerDiameter = 0.15 };
            // Wireline mode flows in the annulus between casingInnerDiameter and outerDiameter and
            // ignores innerDiameter: π/4·(0.0225 − 0.0025) = π/4·0.02.
            Assert.Equal(2.0 / 60 / (Math.PI / 4 * 0.02), WellboreCalc.Velocity_m_s(2, casing, WellboreData.PumpingMode.Wireline), 9);
            // Newtonian fluid: 8v/D and a viscosity independent of the shear rate
            Assert.Equal(8 * v / 0.1, WellboreCalc.ShearRate_1_s(2, 1, pipe, WellboreData.PumpingMode.drillString), 9);
            // At n' = 1 the viscosity is K'·1000, so 0.001 Pa·s gives 1 cP whatever the shear
            // rate.
            Assert.Equal(1, WellboreCalc.ApparrentViscosity_cP(339.5, 0.001, 1), 9);
            // power law n' = 0.5: γw = 1.25·8v/D, μa = τw/γw with τw = K'(8v/D)^n'
            double nominal = 8 * v / 0.1;
            double shear = WellboreCalc.ShearRate_1_s(2, 0.5, pipe, WellboreData.PumpingMode.drillString);
            // 1.25 equals (3n'+1)/(4n') at n' = 0.5; the same expression is 1 at n' = 1, which
            // matches the Newtonian check above.
            Assert.Equal(1.25 * nominal, shear, 6);
            // The factor 1000 turns Pa·s into cP.
            Assert.Equal(0.4 * Math.Pow(nominal, 0.5) / shear * 1000, WellboreCalc.ApparrentViscosity_cP(shear, 0.4, 0.5), 6);
        }

        [Fact]
        public void FrictionFactorAndPressureDrop()
        {
            var glycerol = new FluidTableType.RheologyDataType(0, 1, 1, 0); // 1 Pa·s
            // Re = ρvD/μ = 1000·1·0.1/1 = 100.
            double re = WellboreCalc.GetReynoldsNumber(glycerol, 0.1, 1, 1000);
            Assert.Equal(100, re, 9);
            // 0.16 is 16/Re, the laminar Fanning factor.
            Assert.Equal(0.16, WellboreCalc.FrictionFactor(re, 1), 9);
            // laminar: Hagen-Poiseuille ΔP/L = 32 μ v / D² = 3200 Pa/m
            Assert.Equal(0.032, WellboreCalc.GetPressureDropFromRheologyData_bar_m(glycerol, 0.1, 1, 1000, re, 1, 1, 1), 9);
            // The Fanning form 2fρv²/D = 2·0.16·1000·1²/0.1 also gives 3200 Pa/m, so both laminar
            // forms agree; doubling the sixth argument doubles the gradient.
            Assert.Equal(0.064, WellboreCalc.GetPressureDropFromRheologyData_bar_m(glycerol, 0.1, 1, 1000, re, 2, 1, 1), 9);
            // turbulent water, smooth pipe (Nikuradse): Re 424 000 gives a Fanning factor of 0.00337
            re = WellboreCalc.GetReynoldsNumber(water.RheologyData[0], 0.1, 4.2441, 1000);
            // 1000·4.2441·0.1/0.001 = 424 410, at the velocity of the pipe test above.
            Assert.Equal(424410, re, 0);
            Assert.Equal(0.00337, WellboreCalc.FrictionFactor(re, 1), 4);
            // A Reynolds number of 0 gives a factor of 0.
            Assert.Equal(0, WellboreCalc.FrictionFactor(0, 1));
        }

        [Fact]
        public void FrictionCurvesAndRheologyOverTime()
        {
            var fluid = new FluidTableType.FluidType("FR", FluidTableType.FluidDescriptions.Friction, null,
                new List<FluidTableType.FrictionDataType>() { new FluidTableType.FrictionDataType(0.1, 1, 0.001, 2, 0.004, 4, 0.01) }, 1, 1, 1000);
            // The 0.1 comes first in FrictionDataType and is followed by (rate, gradient) pairs
            // (1, 0.001), (2, 0.004), (4, 0.01); at rate 2 and diameter 0.1 the tabulated 0.004
            // bar/m comes back.
            Assert.Equal(0.004, WellboreCalc.GetPressureDropFromFrictionData_bar_m(fluid, 2, 0.1), 9);
            // Between (1, 0.001) and (2, 0.004) the log-log slope is 2, so a rate of √2 gives
            // 0.001·(√2)² = 0.002.
            Assert.Equal(0.002, WellboreCalc.GetPressureDropFromFrictionData_bar_m(fluid, Math.Sqrt(2), 0.1), 9); // straight on log-log
            // Halving the diameter from 0.1 to 0.05 scales the gradient by (0.1/0.05)^4.8 = 2^4.8.
            Assert.Equal(0.004 * Math.Pow(2, 4.8), WellboreCalc.GetPressureDropFromFrictionData_bar_m(fluid, 2, 0.05), 9);

            var gel = new FluidTableType.FluidType("X", FluidTableType.FluidDescriptions.Rheology, new List<FluidTableType.RheologyDataType>()
                { new FluidTableType.RheologyDataType(3.6, 0.4, 6, 0), new FluidTableType.RheologyDataType(3.6, 0.6, 2, 60) }, null, 1, 1, 1008);
            // The two rheology points lie at times 0 and 60; at 30, K' (6→2) and n' (0.4→0.6) are
            // interpolated linearly to 4 and 0.5.
            Assert.Equal(4, gel.GetRheologyData(30).Kvp, 9);
            Assert.Equal(0.5, gel.GetRheologyData(30).Np, 9);
            // Past the last point the last values hold, with no extrapolation.
            Assert.Equal(2, gel.GetRheologyData(500).Kvp);
            // A fluid with no rheology data returns null.
            Assert.Null(new FluidTableType.FluidType().GetRheologyData(10));
        }

        [Fact]
        public void PerforationFrictionAndProppantCorrections()
        {
            // 2 m³/min water through 20 holes of 10 mm, Cd 0.6: ρ/2·(q/(Cd·A))²
            var perforations = new WellInjectionPoint() { NrOfPerforation = 20, PerfDiameter = 0.01 };
            // A = 20·π/4·0.01² = 0.0015708 m² and q/(0.6·A) = 0.03333/0.00094248 = 35.37 m/s, so
            // 500·35.37² ≈ 625 450 Pa ≈ 6.254 bar.
            Assert.Equal(6.2544, WellboreCalc.PerforationFriction_bar(1000, 2, perforations), 3);
            // An injection point with no perforations gives 0.
            Assert.Equal(0, WellboreCalc.PerforationFriction_bar(1000, 2, new WellInjectionPoint()));

            // Method 1 returns the slurry-to-fluid density ratio, 1137.02/1000.
            Assert.Equal(1.13702, WellboreCalc.ProppantFrictionCorrection(1, 240, 2.65, 1000), 4);
            double phi = WellboreCalc.ProppantVolumeFraction(240, 2.65);
            // φ = (240/2650)/(1 + 240/2650) = 0.0906/1.0906 = 0.0830.
            Assert.Equal(0.0830, phi, 4);
            Assert.Equal(Math.Pow(1.13702, 0.8) * Math.Pow(1 + 2.5 * phi, 0.2), WellboreCalc.ProppantFrictionCorrection(2, 240, 2.65, 1000), 4);
            // Each method from 1 to 5 leaves friction unchanged without sand and raises it with
            // 240 kg/m³.
            for (int method = 1; method <= 5; method++)
            {
                Assert.Equal(1, WellboreCalc.ProppantFrictionCorrection(method, 0, 2.65, 1000));
                Assert.True(WellboreCalc.ProppantFrictionCorrection(method, 240, 2.65, 1000) > 1);
            }
            // NaN and infinity are mapped to 0.
            Assert.Equal(0f, WellboreCalc.CheckIfValidValue(float.NaN));
            Assert.Equal(0f, WellboreCalc.CheckIfValidValue(float.PositiveInfinity));
        }

        /// <summary>
        /// Vertical test well: the shared pipe to 1000 m MD, with zone 1 perforated at 990–1000 m
        /// and zone 2 at 490–500 m, 20 holes of 10 mm each; with no deviation data the hydrostatic
        /// checks below take TVD equal to MD.
        /// </summary>
        static WellParameters VerticalWell()
        {
            var well = new WellParameters();
            well.WellTubularData.Add(pipe);
            well.InjectionPoints.Add(new WellInjectionPoint() { Zone = 1, TopMD = 990, BottomMD = 1000, NrOfPerforation = 20, PerfDiameter = 0.01 });
            well.InjectionPoints.Add(new WellInjectionPoint() { Zone = 2, TopMD = 490, BottomMD = 500, NrOfPerforation = 20, PerfDiameter = 0.01 });
            return well;
        }

        /// <summary>
        /// Pumps 2 m³/min for a number of seconds: clean water for the first 10 m³, then 240 kg/m³ sand
        /// </summary>
        static void Pump(WellboreData well, PumpingScheduleType.PumpingStageType stage, DateTime start, int fromSecond, int toSecond)
        {
            // At 2 m³/min each second adds 1/30 m³, so t seconds give a slurry total of t/30 m³
            // (300 s = 10 m³).
            for (int t = fromSecond; t <= toSecond; t++)
            {
                double slurryTotal = t / 30.0;
                // Sand starts once 10 m³ are pumped, from t = 301.
                double conc = slurryTotal > 10 ? 240 : 0;
                // Each second adds the sand in 1/30 m³ of slurry, 220.07/30 ≈ 7.34 kg; the record
                // at t = 0 has no preceding second and adds none.
                double perSlurry = t == 0 ? 0 : WellboreCalc.ProppantConcInSlurry(1 / 30.0, conc, 2.65);
                var record = new WellboreData.InputRecord(start.AddSeconds(t), slurryTotal, conc, perSlurry, new[] { conc },
                    WellboreCalc.SlurryDensity_kg_m3(conc, 2.65, 1000), stage);
                // The tests below read the 100 passed here back as the base of the bottom-hole
                // pressure: 100 + hydrostatic − friction.
                well.AddRecord(record, 2, 100, 0, false);
            }
            // The tests read segment values only after this call.
            well.UpdateWellboreData();
        }

        [Fact]
        public void ProppantReachesTheBottomOnceTheWellIsPumped()
        {
            var stage = new PumpingScheduleType.PumpingStageType() { StepNumber = 1, Fluid = water, Proppant = sand };
            // The assertions below treat 0.5 as the surface-line volume: the last 0.5 m³ pumped is
            // still on surface.
            var well = new WellboreData(VerticalWell(), 1, 0.5, WellboreData.PumpingMode.drillString);
            well.ClearRecords(1);
            Assert.Equal(Math.PI / 4 * 0.01 * 1000, well.WellboreVolume, 9);
            int bottom = well.GetBottomHoleSegmentIndex(1, WellboreData.InjectionLocations.BottomPoint);
            // With BottomPoint the bottom-hole segment of zone 1 is the last active segment.
            Assert.Equal(well.ActiveSegments.Count - 1, bottom);
            DateTime start = new DateTime(2026, 1, 1);

            // 10 m³ of water: the well holds water only
            Pump(well, stage, start, 0, 300);
            var bh = well.ActiveSegments[bottom];
            // A 1000 m water column: 1000·9.80665·1000 / 1e5 = 98.0665 bar.
            Assert.Equal(98.0665, bh.hydrostaticPressureTotal, 3);
            double f = WellboreCalc.FrictionFactor(424410, 1);
            // 2fρv²L/D over 1000 m at 4.2441 m/s, turned from Pa into bar; checked to one decimal.
            Assert.Equal(2 * f * 1000 * 4.2441 * 4.2441 / 0.1 * 1000 / 1e5, bh.fluidFrictionPressureLossTotal, 1);
            Assert.Equal(100 + bh.hydrostaticPressureTotal - bh.fluidFrictionPressureLossTotal, bh.pressureNoProppCorrTotal, 9);

            // 18 m³: the sand is in the well (10.5 m³ in) but not yet at the bottom (10 + 0.5 + 7.85 m³)
            Pump(well, stage, start, 301, 540);
            // The top segment already holds sand while the bottom one still holds water.
            Assert.Equal(240, well.ActiveSegments[0].record.proppantConcentration);
            Assert.Equal(0, well.ActiveSegments[bottom].record.proppantConcentration);
            // 8 m³ of sand-laden slurry (10 → 18 m³) at 220.0715 kg per m³ of slurry.
            double pumpedSand = 220.0715 * 8;
            Assert.Equal(pumpedSand, well.SurfaceVolumeBuffer.ProppantTotal, 1);
            Assert.Equal(220.0715 * 0.5, well.SurfaceVolumeBuffer.ProppantTotalOnSurface, 1);
            // All pumped sand not still on surface is counted in the wellbore at the bottom
            // segment, since none has passed it yet.
            Assert.Equal(pumpedSand - 220.0715 * 0.5, well.ActiveSegments[bottom].proppantInWellboreTotal, 1);

            // 19 m³: sand at the bottom, the well full of slurry
            Pump(well, stage, start, 541, 570);
            bh = well.ActiveSegments[bottom];
            Assert.Equal(240, bh.record.proppantConcentration);
            // The whole column is now slurry: 1137.02·9.80665·1000/1e5 ≈ 111.50 bar.
            Assert.Equal(1137.02 * 9.80665 * 1000 / 1e5, bh.hydrostaticPressureTotal, 2);
            double atBottom = well.SurfaceVolumeBuffer.ProppantTotal - well.SurfaceVolumeBuffer.ProppantTotalOnSurface - bh.proppantInWellboreTotal;
            // The front reached the bottom at 10 + 0.5 + 7.854 = 18.354 m³, so 0.646 m³ of slurry,
            // about 142 kg of sand, has passed it.
            Assert.Equal(220.0715 * (19 - 0.5 - well.WellboreVolume - 10), atBottom, 1);
            // Correction method 1 scales fluid friction by the density ratio 1.13702 from the
            // proppant test.
            Assert.Equal(bh.fluidFrictionPressureLossTotal * 1.13702, bh.fluidAndProppantFrictionPressureLossTotal1, 3);
            Assert.Equal(100 + bh.hydrostaticPressureTotal - bh.fluidAndProppantFrictionPressureLossTotal5, bh.pressureProppCorrTotal5, 9);
            Assert.True(bh.fluidAndProppantFrictionPressureLossTotal5 > bh.fluidFrictionPressureLossTotal);
        }

        [Fact]
        public void InitialFluidFillsTheWellBeforePumping()
        {
            var brine = new FluidTableType.FluidType("Brine", FluidTableType.FluidDescriptions.Rheology, water.RheologyData, null, 1, 1, 1200);
            var well = new WellboreData(VerticalWell(), 1, 0.5, WellboreData.PumpingMode.drillString);
            well.ClearRecords(1);
            well.InitialFluid(brine);
            int bottom = well.GetBottomHoleSegmentIndex(1, WellboreData.InjectionLocations.BottomPoint);
            Assert.True(well.ActiveSegments[bottom].record.IsInitialFluid);
            // The whole 1000 m column is brine: 1200·9.80665·1000/1e5 = 117.68 bar.
            Assert.Equal(1200 * 9.80665 * 1000 / 1e5, well.ActiveSegments[bottom].hydrostaticPressureTotal, 3);

            // the programs add the volume of surface lines and well to the slurry totals
            var stage = new PumpingScheduleType.PumpingStageType() { StepNumber = 1, Fluid = water, Proppant = sand };
            double offset = well.WellboreVolume + well.SurfaceVolumeBuffer.SurfaceVolume;
            // A total of offset + 4 stands for 4 m³ pumped; the first 0.5 m³ fill the surface
            // lines, so 3.5 m³ of water enters the well.
            well.AddRecord(new WellboreData.InputRecord(new DateTime(2026, 1, 1), offset + 4, 0, 0, new double[1], 1000, stage), 2, 0, 0, true);
            Assert.Equal("Water", well.ActiveSegments[0].record.stage.Fluid.Name);
            Assert.True(well.ActiveSegments[bottom].record.IsInitialFluid);
            // 3.5 m³ over 0.007854 m² is a 445.6 m water column above 554.4 m of brine.
            double waterColumn = (4 - 0.5) / (Math.PI / 4 * 0.01);
            // Checked to whole bars.
            Assert.Equal((1000 * waterColumn + 1200 * (1000 - waterColumn)) * 9.80665 / 1e5, well.ActiveSegments[bottom].hydrostaticPressureTotal, 0);
        }

        [Fact]
        public void ZoneChangeAndDeviatedWell()
        {
            var parameters = VerticalWell();
            parameters.WellDeviationData.Add(new WellDeviationDataPoint() { md = 500, tvd = 500, azi = 90 });
            parameters.WellDeviationData.Add(new WellDeviationDataPoint() { md = 1000, tvd = 800, azi = 90 });
            var well = new WellboreData(parameters, 1, 0, WellboreData.PumpingMode.drillString);
            // The 1000 m MD end lies at the second survey point's 800 m TVD.
            Assert.Equal(800, well.ActiveSegments[well.GetSegmentIndex(1000)].totalDepth, 6);
            // TVD is interpolated linearly in MD: 750 m lies halfway between (500, 500) and (1000,
            // 800), giving 650 m.
            Assert.Equal(650, well.ActiveSegments[well.GetSegmentIndex(750)].totalDepth, 6);
            // Below 500 m the hole gains 300 m of TVD over 500 m of MD, so the sine of
            // verticalAngle is 0.6.
            Assert.Equal(Math.Asin(0.6), well.ActiveSegments[well.ActiveSegments.Count - 1].verticalAngle, 6);
            // An azimuth of 90 degrees becomes π/2 radians.
            Assert.Equal(Math.PI / 2, well.ActiveSegments[well.ActiveSegments.Count - 1].horizontalAngle, 6);

            // the pumping thread holds the well's lock while the UI thread changes the zone
            lock (well)
            {
                var ui = new System.Threading.Thread(() => well.ChangeZone(2));
                ui.Start();
                // The test thread holds the well's monitor, so Join returning within 5 s shows
                // that ChangeZone completes without acquiring it.
                Assert.True(ui.Join(5000));
            }
            Assert.Equal(2, well.CurrentInjectionPoint.Zone);
            // Zone 2 ends at 500 m, so the active segments stop there while AllSegments keeps the
            // full well, and the volume halves to 3.927 m³.
            Assert.Equal(500, well.ActiveSegments[well.ActiveSegments.Count - 1].totalLength, 6);
            Assert.Equal(Math.PI / 4 * 0.01 * 500, well.WellboreVolume, 6);
            Assert.True(well.AllSegments.Count > well.ActiveSegments.Count);
            // TopPoint picks the segment at the top of zone 2's perforations, 490 m.
            Assert.Equal(well.GetSegmentIndex(490), well.GetBottomHoleSegmentIndex(2, WellboreData.InjectionLocations.TopPoint));
        }

        /// <summary>
        /// Three 10 m³ stages ending at cumulative 10, 20 and 30 m³, with design sand ramps 0→100,
        /// 100→200 and 200→300.
        /// </summary>
        static PumpingScheduleType Schedule()
        {
            var schedule = new PumpingScheduleType(null);
            double total = 0;
            for (int i = 1; i <= 3; i++)
            {
                total += 10;
                schedule.Schedule.Add(new PumpingScheduleType.PumpingStageType()
                {
                    StepNumber = i, Name = "Stage " + i, StepSlurryTotalDesign = 10, JobSlurryTotalDesign = total,
                    ProppantConcentrationStartDesign = 100 * (i - 1), ProppantConcentrationEndDesign = 100 * i
                });
            }
            return schedule;
        }

        [Fact]
        public void StagesFollowTheSlurryTotalAndCanBeMovedOnOrHeld()
        {
            var schedule = Schedule();
            // GetStage(total) returns the index of the current stage: 0 at 5 m³.
            Assert.Equal(0, schedule.GetStage(5));
            // Halfway through stage 1's 10 m³, the 0→100 ramp gives 50.
            Assert.Equal(50, schedule.GetStage().CalculateProppantConcentration(), 9);
            Assert.Equal(1, schedule.GetStage(12));
            // 12 m³ is 2 m³ into stage 2, which started at 10.
            Assert.Equal(2, schedule.GetStage().CalculateCurrentStageSlurryTotal(), 9);
            Assert.Equal(1, schedule.GetPreviousStage(2).StepNumber);
            Assert.Null(schedule.GetPreviousStage(1));

            // next stage by hand at 14 m³: stage 3 starts now and lasts its 10 m³
            Assert.Equal(1, schedule.GetStage(14));
            // NextStage moves on at once to index 2 (step 3), starting it at 14 m³ instead of its
            // design 20.
            schedule.NextStage("J");
            Assert.Equal(2, schedule.CurrentStageIndex);
            Assert.Equal(2, schedule.GetStage(20));
            // 20 − 14 = 6 m³ into the moved stage, which now runs to 24.
            Assert.Equal(6, schedule.GetStage().CalculateCurrentStageSlurryTotal(), 9);

            // hold stage 1 from 8 to 15 m³: after the release it still lasts 2 m³
            schedule = Schedule();
            schedule.GetStage(8);
            schedule.HoldOrReleaseStage("J");
            Assert.True(schedule.HoldStage);
            // While held, the stage stays at index 0 beyond its design end of 10 m³.
            Assert.Equal(0, schedule.GetStage(15));
            schedule.HoldOrReleaseStage("J");
            Assert.False(schedule.HoldStage);
            // At the hold, stage 1 had 2 m³ left (8 → 10), so after the release at 15 m³ it ends
            // at 17.
            Assert.Equal(0, schedule.GetStage(16.9));
            Assert.Equal(1, schedule.GetStage(17.1));

            // a second pass over the job (the stages cleared, as at a restart): stage 1 again, unheld, on its design
            schedule.HoldOrReleaseStage("J");
            // After ClearCurrentData on every stage, 5 m³ is expected to give stage 1 unheld and
            // 10.5 m³ stage 2, as in the design.
            schedule.Schedule.ForEach(x => x.ClearCurrentData());
            Assert.Equal(0, schedule.GetStage(5));
            Assert.False(schedule.HoldStage);
            Assert.Equal(1, schedule.GetStage(10.5));

            // the stage from a channel
            schedule = Schedule();
            schedule.SetStage(3, 4, "J");
            Assert.Equal(3, schedule.GetStage().StepNumber);
            schedule.SetStage(7, 5, "J");
            // SetStage with 3 makes step 3 current; a later call with 7, which no stage has,
            // leaves it at step 3.
            Assert.Equal(3, schedule.GetStage().StepNumber);
        }

        [Fact]
        public void ChannelListAndUpdateQueryOfAStage()
        {
            var stage = new PumpingScheduleType.PumpingStageType() { StepNumber = 2, Name = "Pad's", Fluid = water, Proppant = sand, SlurryFlowRateAverageDesign = 2.5, StartDateTime = new DateTime(2026, 5, 1, 10, 0, 0) };
            stage.slurryFlowRateAverage = new LiveAverage();
            stage.slurryFlowRateAverage.AddPoint(new DateTime(2026, 5, 1, 10, 0, 0), 1);
            stage.slurryFlowRateAverage.AddPoint(new DateTime(2026, 5, 1, 10, 1, 0), 2);
            // The average weights each value by the seconds since the previous time stamp: 2 over
            // 60 s and 5 over 180 s, while the four-minute gap skipped by ShiftPreviousTimeStamp
            // counts for nothing, so (120 + 900)/240 = 4.25.
            stage.slurryFlowRateAverage.ShiftPreviousTimeStamp(new DateTime(2026, 5, 1, 10, 5, 0));
            stage.slurryFlowRateAverage.AddPoint(new DateTime(2026, 5, 1, 10, 8, 0), 5);

            var channels = PumpingScheduleType.GetChannelList(stage);
            // With a stage the list holds the same channels as without one, now filled with
            // values.
            Assert.Equal(PumpingScheduleType.GetChannelList().Count, channels.Count);
            Assert.Equal("2", channels.Find(x => x.name == "StepNumber").value);
            Assert.Equal("Water", channels.Find(x => x.name == "Fluid").value);
            Assert.Equal("2.5", channels.Find(x => x.name == "SlurryFlowRateAverageDesign").value);
            Assert.Equal("4.25", channels.Find(x => x.name == "SlurryFlowRateAverage").value); // (2·60 + 5·180) / 240 s
            var start = channels.Find(x => x.name == "StartDateTime");
            Assert.Equal(PumpingScheduleType.ChannelIntType.DataTypes.boolType, start.dataType);
            // StartDateTime is written in SQL date format and parses back to the same value.
            Assert.True(DateTimeFunction.ParseFromSQLFormat(start.value, out DateTime parsed));
            Assert.Equal(stage.StartDateTime, parsed);

            // The first argument is the table-name prefix, giving [prefix_PumpingSchedule].
            string sql = Schedule().PrepareSQLUpdateQuery("20260501", stage);
            Assert.StartsWith("UPDATE [20260501_PumpingSchedule] SET ", sql);
            // Text is written as an N'…' literal with each single quote doubled.
            Assert.Contains("[Name] = N'Pad''s'", sql);
            // An unset end time is written as NULL.
            Assert.Contains("[EndDateTime] = NULL", sql);
            Assert.Contains("[SlurryFlowRateAverageDesign] = 2.5", sql);
            // The row is selected by its step number.
            Assert.EndsWith(" WHERE [StepNumber] = 2", sql);
        }

        [Fact]
        public void EveryPumpingScheduleChannelHasA023PageAndAName()
        {
            var channels = PumpingScheduleType.GetChannelList();
            // 023 keeps a recorded job's channels of the "All" group, then those of the page's group
            Assert.All(channels, x => Assert.True(x.IsInGroupAll, x.name));
            // At least one channel is both in the Additives group and marked current.
            Assert.Contains(channels, x => x.IsInGroupAdditives && x.IsCurrent);
            // The en-US dictionary must be copied next to the test assembly, under dictionary.
            string dictionary = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dictionary", "en-US.xaml"));
            // Each channel name must appear as an x:Key in it.
            Assert.All(channels, x => Assert.Contains("x:Key=\"" + x.name + "\"", dictionary));
        }
    }
}
