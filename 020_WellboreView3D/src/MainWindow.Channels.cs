/*
 * Builds channel descriptors and prepares the value boxes that display them. The CreateChannel and
 * CreateConcentrationChannel overloads first compose a translation string, optionally adding a
 * prefix or suffix, and then pass it to a single final overload that assembles a ChannelListType.
 * ConvertChannel turns such an entry into a ChannelViewType that holds the factor and offset of
 * both its source unit and its display unit. SetValueBoxProperty matches a value box against the
 * per-channel settings kept in ldData. It applies the stored visibility, and it either adopts the
 * stored unit or writes the box's own unit back into the settings. GetUnitId and GetUnitName
 * choose a table name based on mode and testMode.
 */
using System.Windows;

namespace WellboreView3D
{
    public partial class MainWindow : Window
    {
        private void SetValueBoxProperty(ucValueBox vb)
        {
            vb.Margin = new Thickness(3, 0, 3, 0);

            // FindIndex returns the first entry whose Name matches, so if two settings share a
            // channel name, only the first is read or updated.
            int i = ldData.bottomHoleSettings.visibleChannelsProperties.FindIndex(x => x.Name == vb.channel.channelName);

            if (i == -1)
            {
                // An unknown channel gets a new settings entry with its current unit and
                // Visibility false, so a newly seen channel starts out collapsed.
                ldData.bottomHoleSettings.visibleChannelsProperties.Add(new dmslib.BottomHoleSettings.ChannelPropertiesType()
                {
                    Name = vb.channel.channelName,
                    Unit = vb.channel.channelUnitName,
                    Visibility = false
                });
                // The new entry is appended to the end of the list, so its index is Count - 1.
                i = ldData.bottomHoleSettings.visibleChannelsProperties.Count - 1;
            }

            // Collapsed, unlike Hidden, removes the box from layout, so the remaining boxes close
            // the gap.
            if (ldData.bottomHoleSettings.visibleChannelsProperties[i].Visibility)
            {
                vb.Visibility = Visibility.Visible;
            }
            else vb.Visibility = Visibility.Collapsed;

            dmslib.UnitConverter.unitType u1, u2;

            // Both unit names must resolve. If either lookup fails, neither the channel nor the
            // stored entry is changed.
            if (unitConverter.TryGetUnitParameters(vb.channel.channelUnitName, out u1) && unitConverter.TryGetUnitParameters(ldData.bottomHoleSettings.visibleChannelsProperties[i].Unit, out u2))
            {
                // The stored unit is adopted only when it measures the same physical quantity as
                // the channel's current unit. An example is one pressure unit replacing another.
                if (u1.physicalSize == u2.physicalSize)
                {
                    vb.channel.channelUnitName = u2.name;
                    vb.channel.channelUnitNameUser = dictionary.ExcludeTranslation(u2.nameUser, u2.name);
                    // Only the output pair A1/B1 is replaced here, while the A0/B0 pair set by
                    // ConvertChannel is kept.
                    vb.channel.A1 = u2.factor;
                    vb.channel.B1 = u2.offset;
                }
                else
                {
                    // When the quantities differ, the stored unit cannot apply to this channel, so
                    // the settings entry is overwritten with the channel's own unit.
                    ldData.bottomHoleSettings.visibleChannelsProperties[i].Unit = vb.channel.channelUnitName;
                }
            }
            // Refresh runs last, after visibility and unit fields have been updated, and it runs
            // whether or not any unit change happened.
            vb.Refresh();
        }
        /// <summary>
        /// Any mode other than BHP or JobSimulation falls through to the BHC table name. In test
        /// mode " Test" is appended, so BHP in test mode yields WV_BHP_TABLE_NAME + " Test".
        /// </summary>
        private string GetUnitId()
        {
            if (!testMode)
            {
                if (mode == Modes.BHP)
                    return dmslib.Constants.WV_BHP_TABLE_NAME;
                else if (mode == Modes.JobSimulation)
                    return dmslib.Constants.WV_JS_TABLE_NAME;
                else return dmslib.Constants.WV_BHC_TABLE_NAME;
            }
            else
            {
                if (mode == Modes.BHP)
                    return dmslib.Constants.WV_BHP_TABLE_NAME + " Test";
                else if (mode == Modes.JobSimulation)
                    return dmslib.Constants.WV_JS_TABLE_NAME + " Test";
                else return dmslib.Constants.WV_BHC_TABLE_NAME + " Test";
            }

        }
        /// <summary>
        /// For every combination of mode and testMode, this returns the same string as GetUnitId.
        /// </summary>
        private string GetUnitName()
        {
            if (!testMode)
            {
                if (mode == Modes.BHP)
                    return dmslib.Constants.WV_BHP_TABLE_NAME;
                else if (mode == Modes.JobSimulation)
                    return dmslib.Constants.WV_JS_TABLE_NAME;
                else return dmslib.Constants.WV_BHC_TABLE_NAME;
            }
            else
            {
                if (mode == Modes.BHP)
                    return dmslib.Constants.WV_BHP_TABLE_NAME + " Test";
                else if (mode == Modes.JobSimulation)
                    return dmslib.Constants.WV_JS_TABLE_NAME + " Test";
                else return dmslib.Constants.WV_BHC_TABLE_NAME + " Test";
            }
        }
        /// <summary>
        /// These wrappers build the translation string from the plain name, optionally decorate it,
        /// and then delegate to the five-argument CreateChannel.
        /// </summary>
        private dmslib.ChannelListType CreateChannel(string channelType, int channelNumber, string name, string unit)
        {
            string translations = dictionary.CreateNameUserForAvaialableTranslations(name);
            return CreateChannel(channelType, channelNumber, name, unit, translations);
        }
        private dmslib.ChannelListType CreateChannelWithPrefix(string channelType, int channelNumber, string prefix, string name, string unit)
        {
            string translations = dictionary.CreateNameUserForAvaialableTranslations(name);
            translations = dictionary.AddPrefixToTranslations(translations, prefix);
            return CreateChannel(channelType, channelNumber, name, unit, translations);
        }
        private dmslib.ChannelListType CreateChannelWithSuffix(string channelType, int channelNumber, string name, string suffix, string unit)
        {
            string translations = dictionary.CreateNameUserForAvaialableTranslations(name);
            // A space is inserted before the suffix here, whereas the concentration overloads pass
            // their suffix unchanged.
            translations = dictionary.AddSuffixToTranslations(translations, " " + suffix);
            return CreateChannel(channelType, channelNumber, name, unit, translations);
        }
        private dmslib.ChannelListType CreateChannelWithPrefixAndSuffix(string channelType, int channelNumber, string prefix, string name, string suffix, string unit)
        {
            string translations = dictionary.CreateNameUserForAvaialableTranslations(name);
            translations = dictionary.AddPrefixToTranslations(translations, prefix);
            translations = dictionary.AddSuffixToTranslations(translations, " " + suffix);
            return CreateChannel(channelType, channelNumber, name, unit, translations);
        }
        /// <summary>
        /// The internal name joins type, number and name. For example, type "X", number 2 and name
        /// "Depth" give "X2_Depth". The plain name is also passed to ExcludeTranslation when
        /// deriving nameTranslated.
        /// </summary>
        private dmslib.ChannelListType CreateChannel(string channelType, int channelNumber, string name, string unit, string translations)
        {
            dmslib.ChannelListType cl;
            cl = new dmslib.ChannelListType()
            {
                name = channelType + channelNumber.ToString() + "_" + name,
                unit = unit,
                nameUser = translations,
                nameTranslated = dictionary.ExcludeTranslation(translations, name),
            };
            return cl;
        }
        private dmslib.ChannelListType CreateConcentrationChannelWithPrefix(string channelType, int channelNumber, int cnt, string prefix, dmslib.ChannelType channelSource)
        {
            // The source's own translations are used. If they are blank, a single entry is built
            // from the current five-character language code and the source name, ending with a
            // comma.
            string translations = channelSource.channelTranslations;
            if (string.IsNullOrWhiteSpace(translations))
                translations = dictionary.inFiveCHarLanguage + ":" + channelSource.name + ",";
            translations = dictionary.AddPrefixToTranslations(translations, prefix);
            return CreateConcentrationChannel(channelType, channelNumber, cnt, channelSource.unitUser, translations);
        }
        private dmslib.ChannelListType CreateConcentrationChannelWithSuffix(string channelType, int channelNumber, int cnt, dmslib.ChannelType channelSource, string sufix)
        {
            string translations = channelSource.channelTranslations;
            if (string.IsNullOrWhiteSpace(translations))
                translations = dictionary.inFiveCHarLanguage + ":" + channelSource.name + ",";
            translations = dictionary.AddSuffixToTranslations(translations, sufix);
            return CreateConcentrationChannel(channelType, channelNumber, cnt, channelSource.unitUser, translations);
        }
        private dmslib.ChannelListType CreateConcentrationChannelWithPrefixAndSuffix(string channelType, int channelNumber, int cnt, string prefix, dmslib.ChannelType channelSource, string sufix)
        {
            string translations = channelSource.channelTranslations;
            if (string.IsNullOrWhiteSpace(translations))
                translations = dictionary.inFiveCHarLanguage + ":" + channelSource.name + ",";
            translations = dictionary.AddPrefixToTranslations(translations, prefix);
            translations = dictionary.AddSuffixToTranslations(translations, sufix);
            return CreateConcentrationChannel(channelType, channelNumber, cnt, channelSource.unitUser, translations);
        }
        private dmslib.ChannelListType CreateConcentrationChannel(string channelType, int channelNumber, int cnt, dmslib.ChannelType channelSource)
        {
            string translations = channelSource.channelTranslations;
            if (string.IsNullOrWhiteSpace(translations))
                translations = dictionary.inFiveCHarLanguage + ":" + channelSource.name + ",";
            return CreateConcentrationChannel(channelType, channelNumber, cnt, channelSource.unitUser, translations);
        }
        /// <summary>
        /// The name carries a counter instead of a channel name. For example, "X", 2 and 3 give
        /// "X2_Concentration 3", and ExcludeTranslation receives an empty second argument.
        /// </summary>
        private dmslib.ChannelListType CreateConcentrationChannel(string channelType, int channelNumber, int cnt, string unit, string translations)
        {
            dmslib.ChannelListType cl;
            cl = new dmslib.ChannelListType()
            {
                name = channelType + channelNumber.ToString() + "_Concentration " + cnt.ToString(),
                unit = unit,
                nameUser = translations,
                nameTranslated = dictionary.ExcludeTranslation(translations, ""),
            };
            return cl;
        }
        /// <summary>
        /// Both unit lookups use GetUnitParameters rather than the Try variant used in
        /// SetValueBoxProperty.
        /// </summary>
        private dmslib.ChannelViewType ConvertChannel(dmslib.ChannelListType cl, string outputUnit)
        {
            dmslib.UnitConverter.unitType u1 = unitConverter.GetUnitParameters(cl.unit);
            // A blank output unit falls back to the channel's own unit, so A0/B0 and A1/B1 then
            // describe the same unit.
            if (string.IsNullOrWhiteSpace(outputUnit)) outputUnit = cl.unit;
            dmslib.UnitConverter.unitType u2 = unitConverter.GetUnitParameters(outputUnit);

            // A0/B0 hold the source unit's factor and offset, and A1/B1 hold those of the display
            // unit.
            dmslib.ChannelViewType cn = new dmslib.ChannelViewType()
            {
                channelName = cl.name,
                channelNameUser = cl.nameTranslated,
                channelUnitName = u2.name,
                channelUnitNameUser = dictionary.ExcludeTranslation(u2.nameUser, u2.name),
                A0 = u1.factor,
                B0 = u1.offset,
                A1 = u2.factor,
                B1 = u2.offset
            };
            return cn;

        }
    }
}
