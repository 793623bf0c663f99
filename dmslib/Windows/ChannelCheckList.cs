using System;
using System.Windows;
using System.Windows.Controls;

namespace dmslib
{
    /// <summary>
    /// The channel list of the channel windows (SelectingChannels, ReadChannels): one check box a channel of a
    /// unit, tied to the channel's isSelected; with single choice, checking one unchecks all others of the job.
    /// </summary>
    public static class ChannelCheckList
    {
        /// <summary>
        /// Fills the list with the unit's channels: those that fail the filter are left out, or shown disabled
        /// when showFailing is set
        /// </summary>
        public static void Fill(ListBox lbChannels, UnitType unit, Func<ChannelType, bool> passesFilter, bool showFailing,
            JobType job, bool multipleChannels)
        {
            lbChannels.Items.Clear();
            if (unit == null) return;

            foreach (ChannelType channel in unit.channelList)
            {
                bool passes = passesFilter(channel);
                if (!passes && !showFailing) continue;
                string unitName = string.IsNullOrEmpty(channel.unitUser) ? channel.unit : channel.unitUser;
                CheckBox checkBox = new CheckBox() { Content = channel + " [" + unitName + "]", IsChecked = channel.isSelected, Tag = channel, IsEnabled = passes };
                checkBox.Checked += (sender, e) => Channel_Checked(lbChannels, (CheckBox)sender, job, multipleChannels);
                checkBox.Unchecked += (sender, e) => ((ChannelType)((CheckBox)sender).Tag).isSelected = false;
                lbChannels.Items.Add(checkBox);
            }
        }

        /// <summary>
        /// A channel passes a unit filter when there is none, when it has the filter's unit, or a unit of the filter's physical size
        /// </summary>
        public static bool PassesUnitFilter(ChannelType channel, string unitFilter, UnitConverter unitConverter)
        {
            if (unitFilter.Length == 0 || channel.unit == unitFilter) return true;
            UnitConverter.unitType unit;
            return unitConverter != null && unitConverter.TryGetUnitParameters(channel.unit, out unit) && unit.physicalSize == unitFilter;
        }

        private static void Channel_Checked(ListBox lbChannels, CheckBox sender, JobType job, bool multipleChannels)
        {
            ChannelType channel = (ChannelType)sender.Tag;
            if (!multipleChannels)
            {
                foreach (UnitType unit in job.unitList)
                    foreach (ChannelType other in unit.channelList) other.isSelected = false;
                foreach (CheckBox checkBox in lbChannels.Items)
                    if (checkBox != sender) checkBox.IsChecked = false;
            }
            channel.isSelected = true;
        }
    }
}
