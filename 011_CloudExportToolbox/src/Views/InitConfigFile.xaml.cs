/*
 * Asks the Configurator's user whether to start a new AppConfig or to open an existing file.
 * ShowWindow returns false when the dialog is cancelled; for a new config the file name is empty,
 * so the first save asks where to write it.
 */
using System.Windows;

namespace CloudExport.Toolbox.Views
{
    public partial class InitConfigFile : Window
    {
        private bool result = false;
        private bool newFile = false;
        private string filename = "";

        public InitConfigFile()
        {
            InitializeComponent();
        }

        public bool ShowWindow(out string filename, out bool newFile)
        {
            ShowDialog();
            filename = this.filename;
            newFile = this.newFile;
            return result;
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            newFile = true;
            result = true;
            Close();
        }

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog() { Filter = "JSON files (.json)|*.json|All files|*.*" };
            if (dialog.ShowDialog() == true)
            {
                filename = dialog.FileName;
                result = true;
                Close();
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
