/*
 * Lets the user add, copy and remove tools on a private copy of the main window's database, and
 * hands that copy back only when closing is confirmed. Changes go into the copy's Tools list,
 * RefreshToolList rebinds the view after each one, and the selection decides which tool is in edit
 * mode. Cancel sets a flag that skips the save question; any other way of closing asks whether to
 * keep the changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TorqueTesting.models;

namespace TorqueTesting
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : System.Windows.Window
    {
        private MainWindow mainWindow;
        /// <summary>
        /// Set only by Cancel, so that Window_Closing skips the save question.
        /// </summary>
        private bool closeWithoutSave = false;
        private TorqueTestingDB TorqueTestingDB;

        public SettingsWindow(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            // Edits go to this JSON round-trip copy, so the main window's database stays untouched
            // until Window_Closing swaps it in.
            TorqueTestingDB = mainWindow.TorqueTestingDB.Copy();
            InitializeComponent();

            // ToolsAlphabetically builds a new sorted list on each call, so later changes to Tools
            // do not appear until RefreshToolList binds again.
            LvTools.ItemsSource = TorqueTestingDB.ToolsAlphabetically;
            
        }

        private void btnAddNew_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Tool newItem = new Tool();
            TorqueTestingDB.Tools.Add(newItem);
            RefreshToolList();
            // Selecting the new tool raises SelectionChanged, which puts this tool, and only this
            // tool, in edit mode.
            LvTools.SelectedItem = newItem;
            newItem.EditMode = true;
        }
        private void btnRemove_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var selectedItem = LvTools.SelectedItem;
            if (selectedItem != null)
            {
                var tool = (Tool)selectedItem;
                TorqueTestingDB.Tools.Remove(tool);
                
            }
            // Runs even when nothing was selected; after a removal the list is rebound with no
            // selection.
            RefreshToolList();
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = LvTools.SelectedItem;
            if (selectedItem != null)
            {
                var tool = (Tool)selectedItem;
                tool.EditMode = true;
            }
        }

        private void LvTools_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            for (int i = 0; i < TorqueTestingDB.Tools.Count; i++)
            {
                // Reference comparison leaves at most one tool, the selected one, in edit mode;
                // with no selection every tool leaves edit mode.
                TorqueTestingDB.Tools[i].EditMode = TorqueTestingDB.Tools[i] == LvTools.SelectedItem;
            }
        }

        private void RefreshToolList()
        {
            LvTools.ItemsSource = null;
            LvTools.ItemsSource = TorqueTestingDB.ToolsAlphabetically;
        }

        private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e) {
            for (int i = 0; i < TorqueTestingDB.Tools.Count; i++) {
                TorqueTestingDB.Tools[i].EditMode = false;
            }
            Close();
        }
        private void btCopy_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var selectedItem = LvTools.SelectedItem;
            Tool newItem = new Tool();
            // Only Type, Manufacturer and KFactor are carried over; with nothing selected the new
            // tool is dropped and the list stays as it was.
            if (selectedItem != null) {
                var tool = (Tool)selectedItem;
                newItem.Type = tool.Type;
                newItem.Manufacturer = tool.Manufacturer;
                newItem.KFactor = tool.KFactor;
                TorqueTestingDB.Tools.Add(newItem);
                RefreshToolList();
                LvTools.SelectedItem = newItem;
                newItem.EditMode = true;
            }
        }


        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            closeWithoutSave = true;
            Close();
        }

        private void btnOK_Click(object sender, System.Windows.RoutedEventArgs e) {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e) {
            if (!closeWithoutSave) 
                if (System.Windows.MessageBox.Show("Do you want to save changes", "Torque Testing", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // Only the in-memory reference is replaced; nothing here writes the database
                    // to disk.
                    mainWindow.TorqueTestingDB = TorqueTestingDB;
                }
        }
    }      
    

}
