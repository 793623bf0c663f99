/*
 * Edits the shared LDData settings object through four tabs, each with its own Apply button that
 * writes the controls back into LDData and then asks the main window to redraw. Window_Loaded
 * fills every tab from LDData, while the Units and Custom tabs build one ucChannelUnitsField per
 * channel, each holding a reference to its channel. Default buttons only reset controls, so
 * nothing is stored until Apply, and OK or Cancel just close the window.
 */
using dct;
using dmslib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace PumpingSchedule
{
  public partial class Settings : Window
  {
    LDData allSettings = null;
    LngDictionary dictionary = null;
    UnitConverter unitConverter = null;
    /// <summary>
    /// When true, the Custom tab also lists channels in the job-simulation group.
    /// </summary>
    bool isJobSimulation = false;

    public Settings(LDData allSettings, LngDictionary dictionary, UnitConverter unitConverter, string startTabItemTag, bool isJobSimulation)
    {
      this.allSettings = allSettings;
      this.dictionary = dictionary;
      this.unitConverter = unitConverter;
      this.isJobSimulation = isJobSimulation;

      InitializeComponent();
      // Selects the first tab whose Tag text equals startTabItemTag; with a blank tag or no match
      // the tab control keeps its initial selection.
      if (!String.IsNullOrWhiteSpace(startTabItemTag))
      {
        for (int i = 0; i < tcItems.Items.Count; i++)
        {
          TabItem item = tcItems.Items[i] as TabItem;
          if (item.Tag!=null)
          {
            if (item.Tag.ToString() == startTabItemTag)
            {
              tcItems.SelectedIndex = i;
              break;
            }
          }
        }
      }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // tab 'Application'
      tbWindowTitle.Text = allSettings.WindowTitle;
      cbShowTitle.IsChecked = allSettings.showTitle;
      cbWindowFrameStyle.SelectedIndex = allSettings.WindowFrameStyle;
      cbColorTheme.SelectedIndex = allSettings.colorTheme;

      // tab 'Units'
      LoadTabUnits();

      // tab 'Custom'
      LoadTabCustomChannelList();
    }

    // als je sluit via X
    private void Window_Closing(object sender, CancelEventArgs e)
    {
      // optioneel...
    }

    private void tbWindowTitle_TextChanged(object sender, TextChangedEventArgs e)
    {
      string value = tbWindowTitle.Text;
      // Caps the title at 40 characters, so pasting 45 keeps the first 40. Setting Text raises
      // this handler again, but the text is then 40 long and nothing changes. The caret is moved
      // to the end because replacing Text resets it.
      if (tbWindowTitle.Text.Length > 40)
      {
        tbWindowTitle.Text = tbWindowTitle.Text.Remove(40, value.Length - 40);
        tbWindowTitle.CaretIndex = tbWindowTitle.Text.Length;
      }
    }


    // accepteer tab "Title":
    private void TabTitleAply()
    {
      // Values are stored before UpdateTitle so the main window reads the new title and
      // visibility.
      allSettings.WindowTitle = tbWindowTitle.Text;
      allSettings.showTitle = cbShowTitle.IsChecked.Value;
      MainWindow.Instance.UpdateTitle();
    }

    // [Apply]
    private void btnTabTitleApply_Click(object sender, RoutedEventArgs e)
    {
      TabTitleAply();
    }
    private void btnTabTitleDefault_Click(object sender, RoutedEventArgs e)
    {
      // Restores only the controls; the stored title changes when Apply is pressed.
      tbWindowTitle.Text = dictionary.Translate("DMSButtonPumpingSchedule");
      cbShowTitle.IsChecked = MyGlobals.defaultShowTitle;
    }


    // accepteer tab "Windows":
    private void TabWindowApply()
    {
      // The selected list positions are stored as the style and theme numbers, so the combo box
      // item order must match those numbers.
      allSettings.WindowFrameStyle = cbWindowFrameStyle.SelectedIndex;
      allSettings.colorTheme = cbColorTheme.SelectedIndex;

      MainWindow.Instance.SetBackgroundStyle();
      MainWindow.Instance.ChangeWindowStyle();
    }

    // [Apply]
    private void btnTabWindowApply_Click(object sender, RoutedEventArgs e)
    {
      TabWindowApply();
    }

    private void btnTabWindowDefault_Click(object sender, RoutedEventArgs e)
    {
      cbWindowFrameStyle.SelectedIndex = MyGlobals.defaultWindowFrameStyle;
      cbColorTheme.SelectedIndex = MyGlobals.DefaultColorTheme;

    }

    // tab "Units"
    private void LoadTabUnits()
    {
      // Verzamel alle channels die getoond kunnen worden in de LDData 
      // Annotatie: de juiste taalvertaling wordt via een custom usercontrol gelozen die gebruikt wordt in deze listview. (ucChannelUnitsField).

      lvChannels1.Items.Clear();

      foreach (var channel in allSettings.pumpingScheduleSettings.ChannelListSettings)
      {
        // Channels whose unit is blank or "-" have nothing to convert, so they get no row.
        if (channel.unit != "-" && !String.IsNullOrWhiteSpace(channel.unit))
        {
          var channelField = new ucChannelUnitsField(channel, dictionary, unitConverter, ucChannelUnitsField.Mode.ComboBox_Units);
          lvChannels1.Items.Add(channelField);
        }
      }
    }

    // [Apply] Units
    private void btnUnitsApply_Click(object sender, RoutedEventArgs e)
    {
      foreach (var item in lvChannels1.Items)
      {
        ucChannelUnitsField ucChannelField = item as ucChannelUnitsField;
        // Each row holds the same channel object that sits in ChannelListSettings, so == finds its
        // position; a row whose channel is no longer in the list is skipped.
        int idx = allSettings.pumpingScheduleSettings.ChannelListSettings.FindIndex(x => x == ucChannelField.channel);
        if (idx != -1 && !String.IsNullOrWhiteSpace(ucChannelField.SelectedUnit))
        {
          allSettings.pumpingScheduleSettings.ChannelListSettings[idx].selectedUnit = ucChannelField.SelectedUnit;
        }
      } 
      // One refresh after all rows are written, rather than one per channel.
      MainWindow.instance.RefreshPumpingSchedule(forceReload: true);
    }

    // [Default] Unit
    private void btnUnitsDefault_Click(object sender, RoutedEventArgs e)
    {
      foreach (var item in lvChannels1.Items)
      {
        ucChannelUnitsField ucChannelField = item as ucChannelUnitsField;
        // Only changes each row's combo box; Apply must still be pressed to store the units.
        ucChannelField.SetDefaultUnit();
      }
    }

    private void LoadTabCustomChannelList()
    {
      // laadt list van channels welke geselecteerd kunnen worden om te worden getoond.
      lvChannels2.Items.Clear();

      foreach (var channel in allSettings.pumpingScheduleSettings.ChannelListSettings)
      {
        // Channels in the All group are always offered; job-simulation channels are offered only
        // when the dialog was opened for a job simulation.
        if (channel.IsInGroupAll || (isJobSimulation && channel.IsInGroupJobSimulation))
        {
          var channelField = new ucChannelUnitsField(channel, dictionary, unitConverter, ucChannelUnitsField.Mode.CheckBox_Selected);
          lvChannels2.Items.Add(channelField);
        }
      }
    }

    // [Apply] Tab Custom
    private void btnCustomApply_Click(object sender, RoutedEventArgs e)
    {
      foreach (var item in lvChannels2.Items)
      {
        ucChannelUnitsField ucChannelField = item as ucChannelUnitsField;
        int idx = allSettings.pumpingScheduleSettings.ChannelListSettings.FindIndex(x => x == ucChannelField.channel);
        if (idx != -1)
        {
          // The checked state is copied into IsCustom, and the refresh below redraws the schedule
          // with it.
          allSettings.pumpingScheduleSettings.ChannelListSettings[idx].IsCustom =ucChannelField.IsSelected;
        }
      }
      MainWindow.instance.RefreshPumpingSchedule(forceReload: true);
    }

    // [OK]
    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
      // OK and Cancel both only close: settings already applied per tab stay applied and unapplied
      // edits are dropped.
      Close();
    }

    // [CANCEL]
    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

  }

}
