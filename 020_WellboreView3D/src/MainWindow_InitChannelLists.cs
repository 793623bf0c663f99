/*
 * Rebuilds the channel catalogue that the window shows and saves. The catalogue has five lists:
 * toSaveInDatabase gets every channel in creation order, and surface, wellhead, controlPoint and
 * bottomHole each get one converted entry per channel of their group. Which channels exist depends
 * on the run mode, several bottom-hole settings flags, whether the control point is enabled, the
 * selected proppant correction number, and how many entries channelLists.concentrations holds.
 * Each group keeps its own running index, which starts at 0 and is passed to the create helpers.
 * Because of this, the order of the Add calls sets the index every channel gets.
 */
using dmslib;
using System.Collections.Generic;
using System.Linq;
using WellboreView3D.BasicComponents;

namespace WellboreView3D
{
    public partial class MainWindow
    {
        /// <summary>
        /// Always clears and refills toSaveInDatabase and the four group lists, so calling it again
        /// gives a fresh catalogue rather than duplicates. It never clears
        /// channelLists.concentrations; that list is only read here, apart from a possible naming
        /// fix on its first entry. Every channel follows the same two-step pattern: a Create* call
        /// appends to toSaveInDatabase, then ConvertChannel takes that list's Last() and the same
        /// unit and appends the result to one group list. As a result, toSaveInDatabase.Count
        /// always equals the sum of the four group counts when the method returns.
        /// </summary>
        private void PrepareChannelLists()
        {
            // A null list is replaced with an empty one so the many Count checks below can run.
            // With zero or one concentration entry, no extra concentration channels are created in
            // any group.
            if (channelLists.concentrations == null)
                channelLists.concentrations = new List<ChannelViewType>();
            // surface channels
            channelLists.toSaveInDatabase.Clear();
            // The group lists are cleared together with toSaveInDatabase so the pairing between
            // them starts from nothing. Clearing only one side would leave stale display entries
            // with no matching saved channel.
            channelLists.surface.Clear();
            channelLists.wellhead.Clear();
            channelLists.controlPoint.Clear();
            channelLists.bottomHole.Clear();
            // Each label prefix is the text returned by dictionary.Translate followed by ". ". It
            // is built once here and reused for every channel of its group, in both branches.
            string suPrefix = dictionary.Translate("Prefix_Surface") + ". ";
            string bhPrefix = dictionary.Translate("Prefix_BottomHole") + ". ";
            string cpPostfix = "MD=" + ConvertDouble.ToDouble(ConvertValue(
                    jobData.Constants.ControlPointDepth,
                    BottomHoleSettings.Units.CALC_DEPTH_LEGTH_UNIT,
                    ldData.bottomHoleSettings.units.DepthLengthUnit), 3) + ldData.bottomHoleSettings.units.DepthLengthUnit + ". ";
            // Wellhead prefix, built the same way as the surface and bottom-hole prefixes.
            string whPrefix = dictionary.Translate("Prefix_Wellhead") + ". ";

            // Only these two modes get the full computed channel set, including the control-point
            // block. Every other Modes value falls to the else branch, which creates volume,
            // proppant and concentration channels only.
            if (mode == Modes.BHP || mode == Modes.JobSimulation) //если включен расчёт
            {
                // Running index for the surface group. Each fixed channel uses i++, so the value
                // passed is the count of surface channels created before it.
                int i = 0;

                // surface 
                if (!ldData.bottomHoleSettings.StageFromPumpingSchedule)
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, suPrefix, "PumpingStage", "-"));
                else
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("SU", i++, suPrefix, "PumpingStage", "*", "-"));
                // ConvertChannel must come directly after the matching Add, because it reads
                // toSaveInDatabase.Last(). Any new Add placed between the two would pair the
                // display entry with the wrong channel.
                channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), "-"));

                // The Zone channel has no settings-dependent variant and always takes surface
                // index 1.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, suPrefix, "Zone", "-"));
                channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), "-"));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, suPrefix, "SlurryTotal", ldData.bottomHoleSettings.units.VolumeUnit));
                channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.VolumeUnit));

                // When FlowRateFromSlurryTotal is set, the "*" suffix variant is created instead.
                // The index and unit stay the same, so FlowRate is surface index 3 either way.
                if (!ldData.bottomHoleSettings.FlowRateFromSlurryTotal)
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, suPrefix, "FlowRate", ldData.bottomHoleSettings.units.VolumeFlowRateUnit));
                else
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("SU", i++, suPrefix, "FlowRate", "*", ldData.bottomHoleSettings.units.VolumeFlowRateUnit));
                // Both variants of FlowRate convert with VolumeFlowRateUnit, so the unit does not
                // depend on the flag.
                channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.VolumeFlowRateUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, suPrefix, "TubingPressure", ldData.bottomHoleSettings.units.PressureUnit));
                channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, suPrefix, "AnnulusPressure", ldData.bottomHoleSettings.units.PressureUnit));
                channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                // The "*" variant is created when CalculateSlurryDensity is true. This is the same
                // pattern as PumpingStage and FlowRate, except that here the flag being true, not
                // false, picks the suffix.
                if (!ldData.bottomHoleSettings.CalculateSlurryDensity)
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, suPrefix, "SlurryDensity", ldData.bottomHoleSettings.units.DensityUnit));
                else
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("SU", i++, suPrefix, "SlurryDensity", "*", ldData.bottomHoleSettings.units.DensityUnit));
                channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.DensityUnit));

                // The condition is arranged the other way round from the blocks above: the "*"
                // suffix comes first and is used when either proppant-concentration source flag is
                // set. Plain naming is used only when both flags are false.
                if (ldData.bottomHoleSettings.ProppantConcFromPumpingSchedule || ldData.bottomHoleSettings.ProppantConcFromSlurryDensity)
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("SU", i++, suPrefix, "ProppantConcentration", "*", ldData.bottomHoleSettings.units.ProppantConcentrationUnit));
                else
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, suPrefix, "ProppantConcentration", ldData.bottomHoleSettings.units.ProppantConcentrationUnit));
                channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.ProppantConcentrationUnit));

                // ProppantTotal uses the Weight unit here and in every other group.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, suPrefix, "ProppantTotal", ldData.bottomHoleSettings.units.Weight));
                channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.Weight));

                // This is the last fixed surface channel, at index 9. With the ten fixed entries
                // from index 0, surface concentration channels always start at 10 in this branch.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, suPrefix, "TubingPressureDerivative", ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureDerivativeUnit));

                // Entry 0 of concentrations is never passed to the concentration loops. Only
                // entries 1 and up get channels. Example: with Count = 3, c = 1 gets surface index
                // 10 and c = 2 gets index 11, leaving i at 12.
                if (channelLists.concentrations.Count > 1)
                {
                    for (int c = 1; c < channelLists.concentrations.Count; c++)
                    {
                            // The returned ChannelType is used on the next line without a null
                            // check, so this loop relies on every concentration entry past the
                            // first being found.
                            ChannelType dbChannel = FindChannelOriginInDbList(channelLists.concentrations[c]);
                            // channelUnitName is written onto the looked-up object before the
                            // create call, so the helper receives it through dbChannel. The same
                            // object is looked up and written again in each group's loop with the
                            // same value.
                            dbChannel.unitUser = channelLists.concentrations[c].channelUnitName;
                            // The current i is passed and then raised on its own line after the
                            // Add. This gives the same numbering as the i++ used by the fixed
                            // channels.
                            channelLists.toSaveInDatabase.Add(CreateConcentrationChannelWithPrefix("SU", i, c, suPrefix, dbChannel));
                            // Unlike the fixed channels, the display unit comes from the created
                            // channel's unit field rather than from the bottom-hole settings.
                            channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), channelLists.toSaveInDatabase.Last().unit));
                            i++;
                    }
                }

                // wellhead
                i = 0;
                // The index starts again at 0 for the wellhead. Indexes repeat across groups, and
                // each channel is told apart by its group code ("WH" here) together with the
                // index.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("WH", i++, whPrefix, "SlurryTotal", ldData.bottomHoleSettings.units.VolumeUnit));
                channelLists.wellhead.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.VolumeUnit));

                // Velocity takes wellhead index 1. It has no suffix variant in any group.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("WH", i++, whPrefix, "Velocity", ldData.bottomHoleSettings.units.VelocityUnit));
                channelLists.wellhead.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.VelocityUnit));

                // Wellhead slurry density never gets the "*" suffix; only the surface density
                // depends on CalculateSlurryDensity.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("WH", i++, whPrefix, "SlurryDensity", ldData.bottomHoleSettings.units.DensityUnit));
                channelLists.wellhead.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.DensityUnit));

                // The first concentration entry, which no loop uses, gets display names filled in
                // here. Only null fields are written, so a name already set is kept. This fill
                // happens only in the calculation branch and only when the list is not empty.
                if (channelLists.concentrations.Count > 0)
                {
                    // channelNameUser defaults to the dictionary translation of channelName.
                    if (channelLists.concentrations[0].channelNameUser == null)
                        channelLists.concentrations[0].channelNameUser = dictionary.Translate(channelLists.concentrations[0].channelName);
                    if (channelLists.concentrations[0].channelUnitNameUser == null)
                    {
                        // The unit display name comes from unitConverter.GetUnitParameters for
                        // channelUnitName. Its nameUser and name are then passed through
                        // dictionary.ExcludeTranslation.
                        UnitConverter.unitType unitType = unitConverter.GetUnitParameters(channelLists.concentrations[0].channelUnitName);
                        channelLists.concentrations[0].channelUnitNameUser = dictionary.ExcludeTranslation(unitType.nameUser, unitType.name);
                    }
                }

                // Wellhead index 3. Adding the naming block above did not change the counter,
                // since it creates no channel.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("WH", i++, whPrefix, "ProppantConcentration", ldData.bottomHoleSettings.units.ProppantConcentrationUnit));
                channelLists.wellhead.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.ProppantConcentrationUnit));

                // Index 4 is the last fixed wellhead channel, so wellhead concentrations start at
                // 5.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("WH", i++, whPrefix, "ProppantTotal", ldData.bottomHoleSettings.units.Weight));
                channelLists.wellhead.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.Weight));

                // Same concentration loop as the surface block, with group code "WH" and the
                // wellhead prefix. With Count = 3 the indices are 5 and 6.
                if (channelLists.concentrations.Count > 1)
                {
                    for (int c = 1; c < channelLists.concentrations.Count; c++)
                    {
                            ChannelType dbChannel = FindChannelOriginInDbList(channelLists.concentrations[c]);
                            dbChannel.unitUser = channelLists.concentrations[c].channelUnitName;
                            channelLists.toSaveInDatabase.Add(CreateConcentrationChannelWithPrefix("WH", i, c, whPrefix, dbChannel));
                            channelLists.wellhead.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), channelLists.toSaveInDatabase.Last().unit));
                            i++;
                    }
                }

                // controlPoint
                i = 0;
                // The whole control-point group is skipped when ControlPointEnabled is false. In
                // that case controlPoint stays empty and toSaveInDatabase goes straight from
                // wellhead to bottom-hole channels.
                if (jobData.Constants.ControlPointEnabled)
                {
                    // The depth label cpPostfix is passed in the prefix position, so each
                    // control-point label starts with its "MD=..." text.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("CP", i++, cpPostfix, "Velocity", ldData.bottomHoleSettings.units.VelocityUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.VelocityUnit));

                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("CP", i++, cpPostfix, "SlurryDensity", ldData.bottomHoleSettings.units.DensityUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.DensityUnit));

                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("CP", i++, cpPostfix, "ProppantConcentration", ldData.bottomHoleSettings.units.ProppantConcentrationUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.ProppantConcentrationUnit));

                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("CP", i++, cpPostfix, "ProppantTotal", ldData.bottomHoleSettings.units.Weight));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.Weight));

                    // ShearRate and ApparentViscosity (index 5) use their own settings units.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("CP", i++, cpPostfix, "ShearRate", ldData.bottomHoleSettings.units.ShearRate));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.ShearRate));

                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("CP", i++, cpPostfix, "ApparentViscosity", ldData.bottomHoleSettings.units.Viscosity));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.Viscosity));

                    // The two pressure components, HydrostaticPressure and
                    // FluidFrictionPressureLoss, take indices 6 and 7 and use PressureUnit.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("CP", i++, cpPostfix, "HydrostaticPressure", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("CP", i++, cpPostfix, "FluidFrictionPressureLoss", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                    // Unlike the bottom hole, the control point gets all five corrected
                    // friction-loss channels whatever ProppantCorrection holds. Correction numbers
                    // 1 to 5 take indices 8 to 12. Each suffix here ends with a space after the
                    // closing parenthesis.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("CP", i++, cpPostfix, "FrictionPressureLossTotal", "(" + dictionary.Translate("proppantCorrection_short") + " 1) ", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                    // Correction 2 of the friction-loss total, index 9. It differs from its
                    // neighbours only by the number in the suffix.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("CP", i++, cpPostfix, "FrictionPressureLossTotal", "(" + dictionary.Translate("proppantCorrection_short") + " 2) ", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                    // Correction 3, index 10.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("CP", i++, cpPostfix, "FrictionPressureLossTotal", "(" + dictionary.Translate("proppantCorrection_short") + " 3) ", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                    // Correction 4, index 11.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("CP", i++, cpPostfix, "FrictionPressureLossTotal", "(" + dictionary.Translate("proppantCorrection_short") + " 4) ", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                    // Correction 5, index 12, the last friction-loss variant.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("CP", i++, cpPostfix, "FrictionPressureLossTotal", "(" + dictionary.Translate("proppantCorrection_short") + " 5) ", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                    // The uncorrected Pressure channel (index 13) comes first, and the five
                    // corrected ones follow at indices 14 to 18.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("CP", i++, cpPostfix, "Pressure", "(" + dictionary.Translate("noProppantCorrection_short") + ") ", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                    // Correction 1 of Pressure, index 14.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("CP", i++, cpPostfix, "Pressure", "(" + dictionary.Translate("proppantCorrection_short") + " 1) ", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("CP", i++, cpPostfix, "Pressure", "(" + dictionary.Translate("proppantCorrection_short") + " 2) ", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("CP", i++, cpPostfix, "Pressure", "(" + dictionary.Translate("proppantCorrection_short") + " 3) ", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("CP", i++, cpPostfix, "Pressure", "(" + dictionary.Translate("proppantCorrection_short") + " 4) ", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                    // Correction 5, index 18. This is the last fixed control-point channel.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("CP", i++, cpPostfix, "Pressure", "(" + dictionary.Translate("proppantCorrection_short") + " 5) ", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                    // With 19 fixed channels, control-point concentrations start at index 19. With
                    // Count = 3 they take 19 and 20.
                    if (channelLists.concentrations.Count > 1)
                    {
                        for (int c = 1; c < channelLists.concentrations.Count; c++)
                        {
                            ChannelType dbChannel = FindChannelOriginInDbList(channelLists.concentrations[c]);
                            dbChannel.unitUser = channelLists.concentrations[c].channelUnitName;
                            channelLists.toSaveInDatabase.Add(CreateConcentrationChannelWithPrefix("CP", i, c, cpPostfix, dbChannel));
                            channelLists.controlPoint.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), channelLists.toSaveInDatabase.Last().unit));
                            i++;
                        }
                    }
                }

                // bottom hole
                i = 0;

                // The bottom-hole counter starts again at 0. The first ten channels, from
                // SlurryTotal through FluidFrictionPressureLoss, always take indices 0 to 9.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "SlurryTotal", ldData.bottomHoleSettings.units.VolumeUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.VolumeUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "Velocity", ldData.bottomHoleSettings.units.VelocityUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.VelocityUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "SlurryDensity", ldData.bottomHoleSettings.units.DensityUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.DensityUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "ProppantConcentration", ldData.bottomHoleSettings.units.ProppantConcentrationUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.ProppantConcentrationUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "ProppantTotal", ldData.bottomHoleSettings.units.Weight));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.Weight));

                // ProppantInWellbore exists only in the bottom-hole group, in both branches.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "ProppantInWellbore", ldData.bottomHoleSettings.units.Weight));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.Weight));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "ShearRate", ldData.bottomHoleSettings.units.ShearRate));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.ShearRate));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "ApparentViscosity", ldData.bottomHoleSettings.units.Viscosity));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.Viscosity));

                // Index 8. Together with FluidFrictionPressureLoss at 9, this is the uncorrected
                // pressure pair before the correction-dependent channels.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "HydrostaticPressure", ldData.bottomHoleSettings.units.PressureUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "FluidFrictionPressureLoss", ldData.bottomHoleSettings.units.PressureUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                // FPL ПВЖ with proppant correction
                if (jobData.Constants.ProppantCorrection == 1)
                {
                    // Only one corrected friction-loss channel is made for the bottom hole, always
                    // at index 10, chosen by ProppantCorrection. Values 1 to 4 select their own
                    // label. Any other value, including 0, negatives or 5, goes to the final else
                    // and gets the "5" label. Here the suffixes have no trailing space.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "FrictionPressureLossTotal", "(" + dictionary.Translate("proppantCorrection_short") + " 1)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 2)
                {
                    // Correction 2 label. The index is still 10, because only one branch of the
                    // chain runs.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "FrictionPressureLossTotal", "(" + dictionary.Translate("proppantCorrection_short") + " 2)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 3)
                {
                    // Correction 3 label, index 10.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "FrictionPressureLossTotal", "(" + dictionary.Translate("proppantCorrection_short") + " 3)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 4)
                {
                    // Correction 4 label, index 10.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "FrictionPressureLossTotal", "(" + dictionary.Translate("proppantCorrection_short") + " 4)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }
                else
                {
                    // Reached for every ProppantCorrection value outside 1 to 4.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "FrictionPressureLossTotal", "(" + dictionary.Translate("proppantCorrection_short") + " 5)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }

                // The uncorrected Pressure channel is always made, at index 11, before the one
                // corrected variant.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "Pressure", "(" + dictionary.Translate("noProppantCorrection_short") + ")", ldData.bottomHoleSettings.units.PressureUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                if (jobData.Constants.ProppantCorrection == 1)
                {
                    // The same five-way choice as the friction-loss block puts one corrected
                    // Pressure channel at index 12. Example: with ProppantCorrection = 2, this is
                    // the "… 2)" variant.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "Pressure", "(" + dictionary.Translate("proppantCorrection_short") + " 1)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 2)
                {
                    // Correction 2 variant, index 12.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "Pressure", "(" + dictionary.Translate("proppantCorrection_short") + " 2)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 3)
                {
                    // Correction 3 variant, index 12.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "Pressure", "(" + dictionary.Translate("proppantCorrection_short") + " 3)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 4)
                {
                    // Correction 4 variant, index 12.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "Pressure", "(" + dictionary.Translate("proppantCorrection_short") + " 4)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }
                else
                {
                    // Fallback variant labelled 5 for any value other than 1 to 4.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "Pressure", "(" + dictionary.Translate("proppantCorrection_short") + " 5)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }

                // PerforationFriction has no correction variants and always takes index 13.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "PerforationFriction", ldData.bottomHoleSettings.units.PressureUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                // NetPressure follows the same pattern: the uncorrected channel at 14, then one
                // corrected channel at 15 picked by ProppantCorrection.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "NetPressure", "(" + dictionary.Translate("noProppantCorrection_short") + ")", ldData.bottomHoleSettings.units.PressureUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                if (jobData.Constants.ProppantCorrection == 1)
                {
                    // Correction 1 variant of NetPressure, index 15.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "NetPressure", "(" + dictionary.Translate("proppantCorrection_short") + " 1)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 2)
                {
                    // Correction 2 variant, index 15.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "NetPressure", "(" + dictionary.Translate("proppantCorrection_short") + " 2)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 3)
                {
                    // Correction 3 variant, index 15.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "NetPressure", "(" + dictionary.Translate("proppantCorrection_short") + " 3)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 4)
                {
                    // Correction 4 variant, index 15.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "NetPressure", "(" + dictionary.Translate("proppantCorrection_short") + " 4)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }
                else
                {
                    // Fallback variant labelled 5, index 15.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "NetPressure", "(" + dictionary.Translate("proppantCorrection_short") + " 5)", ldData.bottomHoleSettings.units.PressureUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));
                }

                // The three packer channels take indices 16, 17 and 18. They have no suffix.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "PackerPressureTop", ldData.bottomHoleSettings.units.PressureUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "PackerPressureBottom", ldData.bottomHoleSettings.units.PressureUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                // PackerPressureDifference is the last pressure-unit channel before the derivative
                // channels.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "PackerPressureDifference", ldData.bottomHoleSettings.units.PressureUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureUnit));

                // The derivative channels use PressureDerivativeUnit. The uncorrected
                // PressureDerivative takes index 19 and its selected corrected variant index 20.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "PressureDerivative", "(" + dictionary.Translate("noProppantCorrection_short") + ")", ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureDerivativeUnit));

                if (jobData.Constants.ProppantCorrection == 1)
                {
                    // Correction 1 variant of PressureDerivative, index 20.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "PressureDerivative", "(" + dictionary.Translate("proppantCorrection_short") + " 1)", ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 2)
                {
                    // Correction 2 variant, index 20.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "PressureDerivative", "(" + dictionary.Translate("proppantCorrection_short") + " 2)", ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 3)
                {
                    // Correction 3 variant, index 20.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "PressureDerivative", "(" + dictionary.Translate("proppantCorrection_short") + " 3)", ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 4)
                {
                    // Correction 4 variant, index 20.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "PressureDerivative", "(" + dictionary.Translate("proppantCorrection_short") + " 4)", ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                }
                else
                {
                    // Fallback variant labelled 5, index 20.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "PressureDerivative", "(" + dictionary.Translate("proppantCorrection_short") + " 5)", ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                }

                // NetPressureDerivative, uncorrected at index 21, then one corrected variant at
                // 22.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "NetPressureDerivative", "(" + dictionary.Translate("noProppantCorrection_short") + ")", ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureDerivativeUnit));

                if (jobData.Constants.ProppantCorrection == 1)
                {
                    // Correction 1 variant of NetPressureDerivative, index 22.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "NetPressureDerivative", "(" + dictionary.Translate("proppantCorrection_short") + " 1)", ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 2)
                {
                    // Correction 2 variant, index 22.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "NetPressureDerivative", "(" + dictionary.Translate("proppantCorrection_short") + " 2)", ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 3)
                {
                    // Correction 3 variant, index 22.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "NetPressureDerivative", "(" + dictionary.Translate("proppantCorrection_short") + " 3)", ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                }
                else if (jobData.Constants.ProppantCorrection == 4)
                {
                    // Correction 4 variant, index 22.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "NetPressureDerivative", "(" + dictionary.Translate("proppantCorrection_short") + " 4)", ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                }
                else
                {
                    // Fallback variant labelled 5, index 22.
                    channelLists.toSaveInDatabase.Add(CreateChannelWithPrefixAndSuffix("BH", i++, bhPrefix, "NetPressureDerivative", "(" + dictionary.Translate("proppantCorrection_short") + " 5)", ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                    channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.PressureDerivativeUnit));
                }

                // actual
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, bhPrefix, "PumpingStage", "-"));
                // The PumpingStage channel above is created with group code "SU" but with the
                // bottom-hole prefix and the bottom-hole counter, so it gets index 23. Its display
                // entry goes into the bottomHole list, not the surface list.
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), "-"));

                // Bottom-hole concentrations start at index 24 because the PumpingStage channel
                // used 23. Example: with Count = 3 they get 24 and 25, and bottomHole ends with 26
                // entries.
                if (channelLists.concentrations.Count > 1)
                {
                    for (int c = 1; c < channelLists.concentrations.Count; c++)
                    {
                            ChannelType dbChannel = FindChannelOriginInDbList(channelLists.concentrations[c]);
                            dbChannel.unitUser = channelLists.concentrations[c].channelUnitName;
                            channelLists.toSaveInDatabase.Add(CreateConcentrationChannelWithPrefix("BH", i, c, bhPrefix, dbChannel));
                            channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), channelLists.toSaveInDatabase.Last().unit));
                            i++;
                    }
                }

            }
            else //если расчёт отключён, то каналы содержат только концентрации
            {
                // In this branch the control-point group is never built, whatever
                // ControlPointEnabled holds, and the first concentration entry's names are not
                // filled in.
                int i = 0;

                // surface
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, suPrefix, "SlurryTotal", ldData.bottomHoleSettings.units.VolumeUnit));
                // Surface here has only SlurryTotal, ProppantConcentration and ProppantTotal, at
                // indices 0 to 2. None has the "*" suffix, whatever the settings flags say.
                channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.VolumeUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, suPrefix, "ProppantConcentration", ldData.bottomHoleSettings.units.ProppantConcentrationUnit));
                channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.ProppantConcentrationUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("SU", i++, suPrefix, "ProppantTotal", ldData.bottomHoleSettings.units.Weight));
                channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.Weight));

                // Surface concentrations start at index 3 in this branch. With Count = 3 they take
                // 3 and 4.
                if (channelLists.concentrations.Count > 1)
                {
                    for (int c = 1; c < channelLists.concentrations.Count; c++)
                    {
                            // The same lookup and unitUser write as in the calculation branch, so
                            // the same non-null result is needed here too.
                            ChannelType dbChannel = FindChannelOriginInDbList(channelLists.concentrations[c]);
                            dbChannel.unitUser = channelLists.concentrations[c].channelUnitName;
                            channelLists.toSaveInDatabase.Add(CreateConcentrationChannelWithPrefix("SU", i, c, suPrefix, dbChannel));
                            channelLists.surface.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), channelLists.toSaveInDatabase.Last().unit));
                            i++;
                    }
                }

                // wellhead
                i = 0;

                // The wellhead group has the same three fixed channels as surface, at indices 0 to
                // 2.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("WH", i++, whPrefix, "SlurryTotal", ldData.bottomHoleSettings.units.VolumeUnit));
                channelLists.wellhead.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.VolumeUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("WH", i++, whPrefix, "ProppantConcentration", ldData.bottomHoleSettings.units.ProppantConcentrationUnit));
                channelLists.wellhead.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.ProppantConcentrationUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("WH", i++, whPrefix, "ProppantTotal", ldData.bottomHoleSettings.units.Weight));
                channelLists.wellhead.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.Weight));

                // Wellhead concentrations also start at 3 here.
                if (channelLists.concentrations.Count > 1)
                {
                    for (int c = 1; c < channelLists.concentrations.Count; c++)
                    {
                            ChannelType dbChannel = FindChannelOriginInDbList(channelLists.concentrations[c]);
                            dbChannel.unitUser = channelLists.concentrations[c].channelUnitName;
                            channelLists.toSaveInDatabase.Add(CreateConcentrationChannelWithPrefix("WH", i, c, whPrefix, dbChannel));
                            channelLists.wellhead.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), channelLists.toSaveInDatabase.Last().unit));
                            i++;
                    }
                }

                // bottomhole
                i = 0;

                // Bottom hole adds ProppantInWellbore to the three shared channels, giving four
                // fixed channels at indices 0 to 3.
                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "SlurryTotal", ldData.bottomHoleSettings.units.VolumeUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.VolumeUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "ProppantConcentration", ldData.bottomHoleSettings.units.ProppantConcentrationUnit));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.ProppantConcentrationUnit));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "ProppantTotal", ldData.bottomHoleSettings.units.Weight));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.Weight));

                channelLists.toSaveInDatabase.Add(CreateChannelWithPrefix("BH", i++, bhPrefix, "ProppantInWellbore", ldData.bottomHoleSettings.units.Weight));
                channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), ldData.bottomHoleSettings.units.Weight));

                // Bottom-hole concentrations start at index 4. With Count = 3 they take 4 and 5,
                // leaving toSaveInDatabase with 3 + 2 + 3 + 2 + 4 + 2 = 16 entries.
                if (channelLists.concentrations.Count > 1)
                {
                    for (int c = 1; c < channelLists.concentrations.Count; c++)
                    {
                            ChannelType dbChannel = FindChannelOriginInDbList(channelLists.concentrations[c]);
                            dbChannel.unitUser = channelLists.concentrations[c].channelUnitName;
                            channelLists.toSaveInDatabase.Add(CreateConcentrationChannelWithPrefix("BH", i, c, bhPrefix, dbChannel));
                            // The display unit comes from the created channel here too, as in
                            // every concentration loop.
                            channelLists.bottomHole.Add(ConvertChannel(channelLists.toSaveInDatabase.Last(), channelLists.toSaveInDatabase.Last().unit));
                            i++;
                    }
                }
            }
        }
    }
}
