/*
 * One settings row per channel, with a visibility check box, the channel's read-only name and a
 * combo of every unit of the same physical size as the channel's unit. The combo is filled on the
 * first Loaded, and SaveSettings later writes the check state and the chosen unit's internal name
 * back into the shared property object.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using dct;
using dmslib;

namespace WellboreView3D
{
    /// <summary>
    /// Interaction logic for ucChannelSettingsField.xaml
    /// </summary>
    public partial class ucChannelSettingsField : UserControl
    {
        BottomHoleSettings.ChannelPropertiesType property = null;
        ChannelViewType channel;
        List<string[]> units;
        UnitConverter unitConverter;
        LngDictionary dictionary;
        
        public ucChannelSettingsField(ChannelViewType channel, UnitConverter unitConverter, LngDictionary dictionary, BottomHoleSettings.ChannelPropertiesType property)
        {
            this.property = property;
            this.unitConverter = unitConverter;
            this.channel = channel;
            this.dictionary = dictionary;

            InitializeComponent();
            tbName.Text = channel.channelNameUser;
            cbVisibly.IsChecked = property.Visibility;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree, and the item count
            // guards against adding the units twice.
            if (cbUnit.Items.Count == 0)
            {
                // In each entry, [0] is the internal unit name that is matched and saved, and [1]
                // is the display text passed to ExcludeTranslation.
                units = unitConverter.GetUnitNames(unitConverter.GetUnitParameters(channel.channelUnitName).physicalSize);
                for (int i = 0; i < units.Count; i++)
                {
                    cbUnit.Items.Add(dictionary.ExcludeTranslation(units[i][1], units[i][0]));
                    if (units[i][0] == channel.channelUnitName)
                    {
                        cbUnit.SelectedIndex = i;
                        // A channel whose own unit shows "-" cannot be switched to another unit.
                        if (units[i][1] == "-") cbUnit.IsEnabled = false;
                    }
                }
            }
        }

        private void cbVisibly_Click(object sender, RoutedEventArgs e)
        {

        }
        public void SaveSettings()
        {
            // The unit list exists only after Loaded, so a row that was never shown leaves the
            // property untouched.
            if (this.IsLoaded)
            {
                property.Visibility = (bool)cbVisibly.IsChecked;
                property.Unit = units[cbUnit.SelectedIndex][0];
            }
        }

        private void cbUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
