/*
 * Modal editor for an AppConfig that is loaded from or saved to a JSON file, with two ordered data
 * port lists (DataPorts and DataPorts2) edited through add, remove and move buttons. Window_Loaded
 * obtains the config, either from the given file or through InitConfigFile, and closes the window
 * if none results, so the handlers below can assume appConfig is set. Every save first derives the
 * DMH remote access endpoint from the port lists, then validates with ConfigValidation, then
 * writes through Configs. ShowWindow reports whether any save succeeded during the session; in
 * upload mode Save and Save As are hidden and Upload saves and then closes.
 */
using CloudExport.Common;
using CloudExport.Common.Enums;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace CloudExport.Toolbox.Views
{
    public partial class Configurator : Window
    {
        /// <summary>
        /// Target file; an empty value makes Window_Loaded ask InitConfigFile for one, and Save
        /// replaces it with the path chosen in the save dialog.
        /// </summary>
        private string filename = "";
        private AppConfig? appConfig;

        /// <summary>
        /// Becomes true after the first successful write and stays true even if a later save fails;
        /// ShowWindow returns it.
        /// </summary>
        private bool configUpdated = false;
        private bool uploadMode = false;

        /// <summary>
        /// Nothing is read here; loading waits for Window_Loaded.
        /// </summary>
        public Configurator(string filename = "")
        {
            this.filename = filename;
            InitializeComponent();
        }

        /// <summary>
        /// uploadMode must be set before ShowDialog, because Window_Loaded reads it to swap the
        /// buttons.
        /// </summary>
        public bool ShowWindow(bool uploadMode = false)
        {
            this.uploadMode = uploadMode;
            this.ShowDialog();
            return configUpdated;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (uploadMode)
            {
                BtnSave.Visibility = Visibility.Collapsed;
                BtnSaveAs.Visibility = Visibility.Collapsed;
                BtnUpload.Visibility = Visibility.Visible;
            }

            // With no filename the user chooses between a new and an existing file; a new file
            // starts as a fresh AppConfig and is only written on save.
            if (string.IsNullOrWhiteSpace(filename))
            {
                var win = new InitConfigFile();
                win.Owner = this;

                if (win.ShowWindow(out string filenameinit, out bool newFile))
                {
                    filename = filenameinit;
                    if (newFile) appConfig = new AppConfig();
                    else appConfig = ReadFromFile(filenameinit);
                }
            }
            else
            {
                appConfig = ReadFromFile(filename);
            }

            // Clearing DataContext first makes the bindings re-evaluate even if the same object is
            // assigned again. A null config (dialog cancelled or file unreadable) closes the
            // window, so ShowWindow returns false.
            if (appConfig != null)
            {
                DataContext = null;
                DataContext = appConfig;
            }
            else this.Close();
        }

        /// <summary>
        /// Returns null and shows a warning both when the conversion yields null and when reading
        /// or parsing throws; Window_Loaded then closes the window.
        /// </summary>
        private AppConfig? ReadFromFile(string filename)
        {
            AppConfig? appConfig = null;
            try
            {
                appConfig = Configs.ConvertStringToAppConfig(File.ReadAllText(filename));
                if (appConfig == null)
                    MessageBox.Show("Error reading file.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error reading file. {Environment.NewLine} {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return appConfig;
        }


        #region Data port add remove button click events

        private void BtnDataPortAdd_Click(object sender, RoutedEventArgs e)
        {
            var win = new AddNewDataPort(appConfig!);
            win.Owner = this;
            if (win.ShowWindow(out var newPortType))
            {
                appConfig!.DataPorts.Add(appConfig.GetDataPort(newPortType));
                // DataPorts is passed around as a List<PortConfig_Base>, which raises no
                // collection change notifications, so ItemsSource is detached and reattached to
                // force the list view to redraw.
                LvDataPorts.ItemsSource = null;
                LvDataPorts.ItemsSource = appConfig.DataPorts;
                // Selecting the last row highlights the port just appended.
                LvDataPorts.SelectedIndex = LvDataPorts.Items.Count - 1;
            }
        }

        private void BnDataPortRemove_Click(object sender, RoutedEventArgs e)
        {
            var selectedPort = LvDataPorts.SelectedItem;
            if (selectedPort != null && appConfig != null)
            {
                MessageBoxResult result = MessageBox.Show("Are you sure you want to proceed?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // Remove drops the first entry equal to the selected object.
                    appConfig.DataPorts.Remove((PortConfig_Base)selectedPort);
                    LvDataPorts.ItemsSource = null;
                    LvDataPorts.ItemsSource = appConfig.DataPorts;
                }
            }
        }

        private void BtnDataPortMoveUp_Click(object sender, RoutedEventArgs e)
        {
            var selectedPort = LvDataPorts.SelectedItem;
            if (selectedPort != null)
            {
                int index = LvDataPorts.SelectedIndex;
                // Example: with ports [A, B, C] and B selected (index 1), B is removed and
                // reinserted at 0, giving [B, A, C] with selection 0; at index 0 nothing happens.
                if (index > 0)
                {
                    var tempPort = (PortConfig_Base)selectedPort;
                    appConfig!.DataPorts.RemoveAt(index);
                    appConfig.DataPorts.Insert(index - 1, tempPort);
                    LvDataPorts.ItemsSource = null;
                    LvDataPorts.ItemsSource = appConfig.DataPorts;
                    LvDataPorts.SelectedIndex = index - 1;
                }
            }
        }

        private void BtnDataPortMoveDown_Click(object sender, RoutedEventArgs e)
        {
            var selectedPort = LvDataPorts.SelectedItem;
            if (selectedPort != null)
            {
                int index = LvDataPorts.SelectedIndex;
                // The last row cannot move down: with three ports, index 2 fails 2 < 2, while
                // index 1 moves to 2.
                if (index < LvDataPorts.Items.Count - 1)
                {
                    var tempPort = (PortConfig_Base)selectedPort;
                    appConfig!.DataPorts.RemoveAt(index);
                    appConfig.DataPorts.Insert(index + 1, tempPort);
                    LvDataPorts.ItemsSource = null;
                    LvDataPorts.ItemsSource = appConfig.DataPorts;
                    LvDataPorts.SelectedIndex = index + 1;
                }
            }
        }

        /// <summary>
        /// The four handlers below mirror the ones above but act on DataPorts2 and LvDataPorts2.
        /// </summary>
        private void BtnDataPortAdd2_Click(object sender, RoutedEventArgs e)
        {
            var win = new AddNewDataPort(appConfig!);
            win.Owner = this;
            if (win.ShowWindow(out var newPortType))
            {
                appConfig!.DataPorts2.Add(appConfig.GetDataPort(newPortType));
                LvDataPorts2.ItemsSource = null;
                LvDataPorts2.ItemsSource = appConfig.DataPorts2;
                LvDataPorts2.SelectedIndex = LvDataPorts2.Items.Count - 1;
            }
        }

        private void BnDataPortRemove2_Click(object sender, RoutedEventArgs e)
        {
            var selectedPort = LvDataPorts2.SelectedItem;
            if (selectedPort != null && appConfig != null)
            {
                MessageBoxResult result = MessageBox.Show("Are you sure you want to proceed?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    appConfig.DataPorts2.Remove((PortConfig_Base)selectedPort);
                    LvDataPorts2.ItemsSource = null;
                    LvDataPorts2.ItemsSource = appConfig.DataPorts2;
                }
            }
        }

        private void BtnDataPortMoveUp2_Click(object sender, RoutedEventArgs e)
        {
            var selectedPort = LvDataPorts2.SelectedItem;
            if (selectedPort != null)
            {
                int index = LvDataPorts2.SelectedIndex;
                if (index > 0)
                {
                    var tempPort = (PortConfig_Base)selectedPort;
                    appConfig!.DataPorts2.RemoveAt(index);
                    appConfig.DataPorts2.Insert(index - 1, tempPort);
                    LvDataPorts2.ItemsSource = null;
                    LvDataPorts2.ItemsSource = appConfig.DataPorts2;
                    LvDataPorts2.SelectedIndex = index - 1;
                }
            }
        }

        private void BtnDataPortMoveDown2_Click(object sender, RoutedEventArgs e)
        {
            var selectedPort = LvDataPorts2.SelectedItem;
            if (selectedPort != null)
            {
                int index = LvDataPorts2.SelectedIndex;
                if (index < LvDataPorts2.Items.Count - 1)
                {
                    var tempPort = (PortConfig_Base)selectedPort;
                    appConfig!.DataPorts2.RemoveAt(index);
                    appConfig.DataPorts2.Insert(index + 1, tempPort);
                    LvDataPorts2.ItemsSource = null;
                    LvDataPorts2.ItemsSource = appConfig.DataPorts2;
                    LvDataPorts2.SelectedIndex = index + 1;
                }
            }
        }

        #endregion

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Save(false);
        }

        private void BtnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            Save(true);
        }

        private bool Save(bool newFile)
        {
            // Runs before validation so CheckAppConfig sees the DMH endpoint derived from the
            // current port lists.
            EnableAndSetDmhIpForRemoteAccess();

            if (!ConfigValidation.CheckAppConfig(appConfig!, out string isValidMsg))
            {
                MessageBox.Show(isValidMsg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            bool saved = false;
            // A plain save falls back to the dialog when the file does not exist yet, as for a new
            // config from InitConfigFile, so Upload can also prompt for a path.
            if (!newFile && File.Exists(filename))
            {
                saved = SaveToFile(filename);
            }
            else
            {

                Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                saveFileDialog.DefaultExt = ".json";
                saveFileDialog.Filter = "JSON files (.json)|*.json";
                saveFileDialog.FileName = "AppConfig.json";
                // ShowDialog returns null or false on cancel; saved stays false and filename is
                // unchanged.
                if (saveFileDialog.ShowDialog() == true)
                {
                    filename = saveFileDialog.FileName;
                    saved = SaveToFile(saveFileDialog.FileName);
                }
            }

            if (saved) configUpdated = true;
            return saved;
        }

        private void BtnUpload_Click(object sender, RoutedEventArgs e)
        {
            // Closes only after a successful save, leaving the window open on validation errors,
            // write errors or a cancelled dialog.
            if (Save(false)) this.Close();
        }

        private bool SaveToFile(string filepath)
        {
            try
            {
                if (this.appConfig != null)
                {
                    // The timestamp is set on the in-memory config before serializing, so it stays
                    // changed even if the write throws.
                    this.appConfig.ModificationDateTimeUTC = DateTime.UtcNow;
                    File.WriteAllText(filepath, Configs.ConvertAppConfigToString(appConfig!));
                    return true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Save to file error. {Environment.NewLine} {ex.Message}", "Save to file", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return false;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnRemoteAccessRefresh_Click(object sender, RoutedEventArgs e)
        {
            EnableAndSetDmhIpForRemoteAccess();
        }

        private void EnableAndSetDmhIpForRemoteAccess()
        {
            if (appConfig == null) return;

            // The first list with a DMH port wins: a DMH port in DataPorts overrides any in
            // DataPorts2.
            if (appConfig?.DataPorts != null && GetDmhIP(appConfig.DataPorts, out string ip, out int port))
            {
                appConfig.RemoteAccessSettings.DMHEndpoint.IsEnabled = true;
                appConfig.RemoteAccessSettings.DMHEndpoint.IP = ip;
                appConfig.RemoteAccessSettings.DMHEndpoint.Port = port;
            }
            else if (appConfig?.DataPorts2 != null && GetDmhIP(appConfig.DataPorts2, out string ip2, out int port2))
            {
                appConfig.RemoteAccessSettings.DMHEndpoint.IsEnabled = true;
                appConfig.RemoteAccessSettings.DMHEndpoint.IP = ip2;
                appConfig.RemoteAccessSettings.DMHEndpoint.Port = port2;
            }
            else
            {
                // With no DMH port anywhere the endpoint is disabled and its IP cleared, while
                // Port keeps its last value.
                appConfig!.RemoteAccessSettings.DMHEndpoint.IsEnabled = false;
                appConfig.RemoteAccessSettings.DMHEndpoint.IP = "";
            }
        }

        /// <summary>
        /// Returns the first port whose PortType is DMH, cast to PortConfig_Dmh for its IP and
        /// ConfigPort; with none, ip is empty, port is -1 and the result is false.
        /// </summary>
        private bool GetDmhIP(List<PortConfig_Base> dataPorts, out string ip, out int port)
        {
            foreach (var item in dataPorts)
            {
                if (item.PortType == DataPortTypes.DMH)
                {
                    ip = ((PortConfig_Dmh)item).IP;
                    port = ((PortConfig_Dmh)item).ConfigPort;
                    return true;
                }
            }

            ip = "";
            port = -1;
            return false;
        }

    }
}
