/*
 * Shows one channel as a row: a translated name plus either a unit combo box or a custom-selection
 * check box, chosen by Mode. Settings creates it with a channel, reads SelectedUnit or IsSelected
 * on Apply and calls SetDefaultUnit on Default. The unit list is built in the Loaded handler, so
 * SelectedUnit returns an empty string before the row has loaded.
 */
using dct;
using dmslib;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PumpingSchedule
{
  public partial class ucChannelUnitsField : UserControl
  {
    public PumpingScheduleType.ChannelIntType channel = null;
    LngDictionary dictionary = null;
    UnitConverter unitConverter = null;
    /// <summary>
    /// Entry [0] is the unit name compared with channel.selectedUnit, and [1] is passed with it to
    /// ExcludeTranslation for the combo box text; entries keep cbUnits item order, so a combo box
    /// index is also an index here.
    /// </summary>
    List<string[]> units = null;

    public Mode mode = Mode.ComboBox_Units;

    /// <summary>
    /// Leaves channel null, so the Loaded handler returns at once.
    /// </summary>
    public ucChannelUnitsField()
    {
      InitializeComponent();
    }

    public ucChannelUnitsField(PumpingScheduleType.ChannelIntType channel, LngDictionary dictionary, UnitConverter unitConverter, Mode mode)
    {
      this.channel = channel;
      this.dictionary = dictionary;
      this.unitConverter = unitConverter;
      this.mode = mode;

      InitializeComponent();

      // Hidden rather than Collapsed keeps both controls' space, since they share grid column 1.
      if (mode == Mode.ComboBox_Units)
      {
        cbUnits.Visibility = Visibility.Visible;
        cbSelected.Visibility = Visibility.Hidden;
      }
      else
      {
        cbUnits.Visibility = Visibility.Hidden;
        cbSelected.Visibility = Visibility.Visible;
      }

      cbSelected.IsChecked = channel.IsCustom;

    }

    public enum Mode
    {
      ComboBox_Units = 0,
      CheckBox_Selected = 1
    }
    
    public string SelectedUnit
    {
      get
      {
        if (units == null)
          return "";
        // Maps the combo box position back to the unit name through the parallel units list.
        return units[cbUnits.SelectedIndex][0];
      }
    }
    public bool IsSelected
    { 
      get
      {
        // An indeterminate (null) check state counts as not selected.
        if (cbSelected.IsChecked.GetValueOrDefault())
          return true;
        return false;
      } 
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      // laad info in UserControl voor een enkel channel: physical unit, name, currripentUnit

      if (channel == null)
        return;
 
      // Loaded can fire again when the row re-enters the visual tree; a filled combo box means the
      // row is already set up, so it is not filled twice.
      if (cbUnits.Items.Count > 0)
        return;

      lblName.Content = dictionary.Translate(channel.name);

      if (unitConverter.TryGetUnitParameters(channel.unit, out UnitConverter.unitType unitType))
      {
        units = unitConverter.GetUnitNames(unitType.physicalSize);
        for (int i = 0; i < units.Count; i++)
        {
          cbUnits.Items.Add(dictionary.ExcludeTranslation(units[i][1], units[i][0]));
          if (units[i][0] == channel.selectedUnit)
            cbUnits.SelectedIndex = i;
        }
      }
      // If the stored unit is not among the offered names, nothing is selected yet and the default
      // is tried.
      if (cbUnits.SelectedIndex == -1)
      {
        SetDefaultUnit();
      }
    }

    public void SetDefaultUnit()
    {
      if (units == null)
        return;
      if (cbUnits.Items.Count == 0)
        return;
      if (unitConverter.TryGetUnitParameters(channel.unit, out UnitConverter.unitType unitType))
      {
        if (cbUnits.Items.Count > 0)
        {
          for (int i = 0; i < units.Count; i++)
          {
            // Selects the converter's default unit for this physical size; if none matches, the
            // first entry is used below.
            if (units[i][0] == unitConverter.GetDefaultUnit(unitType.physicalSize))
            {
              cbUnits.SelectedIndex = i;
              break;
            }
          }
        }
      }
      if (cbUnits.SelectedIndex == -1 && cbUnits.Items.Count > 0)
      {
        cbUnits.SelectedIndex = 0;
      }
    }

  }

}
