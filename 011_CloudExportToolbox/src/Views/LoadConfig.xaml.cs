/*
 * Lets the DataPortTester's user pick an AppConfig file and one of its data ports, from DataPorts
 * (job 1) or DataPorts2 (job 2).
 */
using CloudExport.Common;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using System.Windows;

namespace CloudExport.Toolbox.Views
{
    public partial class LoadConfig : Window
    {
        /// <summary>
        /// Set only by OK; closing in any other way leaves it false.
        /// </summary>
        private bool result = false;

        /// <summary>The file as read here; the selected port is one of its ports</summary>
        public AppConfig? AppConfig { get; private set; }

        public LoadConfig()
        {
            InitializeComponent();
        }

        public bool ShowWindow(out string selectedFile, out PortConfig_Base selectedPort)
        {
            // The outputs are read after the dialog closes.
            ShowDialog();
            selectedFile = TbFile.Text;
            selectedPort = (LvPorts.SelectedItem as PortItem)?.Port;
            // True only when OK was pressed and a port is selected. selectedFile is the text box
            // content, which is empty if no file was loaded.
            return result && selectedPort != null;
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog() { Filter = "JSON files (.json)|*.json|All files|*.*" };
            if (dialog.ShowDialog() != true)
                return;
            // The file is parsed before anything changes, so an unreadable file leaves the
            // previous file, config and port list in place.
            var appConfig = Configs.ConvertStringToAppConfig(File.ReadAllText(dialog.FileName));
            if (appConfig is null)
            {
                MessageBox.Show("Error reading file.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            TbFile.Text = dialog.FileName;
            AppConfig = appConfig;
            // DataPorts come first, tagged job 1, then DataPorts2 tagged job 2, so each port is
            // shown with the job it belongs to.
            LvPorts.ItemsSource = appConfig.DataPorts.Select(x => new PortItem(1, x))
                .Concat(appConfig.DataPorts2.Select(x => new PortItem(2, x))).ToList();
            // The first port is preselected, so pressing OK right after loading returns it.
            LvPorts.SelectedIndex = 0;
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            result = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public record PortItem(int Job, PortConfig_Base Port);
    }
}
