/*
 * Modal picker for a data port type: the combo box lists each distinct DataPortTypes value, and
 * ShowWindow blocks on ShowDialog, then reports the selected type only when OK closed the window
 * with an item chosen.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Models;
using System.Windows;

namespace CloudExport.Toolbox.Views
{

    public partial class AddNewDataPort : Window
    {
        /// <summary>
        /// Set only by the OK button; closing by Cancel or the title bar leaves it false, so
        /// ShowWindow returns false with portType at its default.
        /// </summary>
        private bool okPressed = false;
        private AppConfig appConfig;

        public AddNewDataPort(AppConfig appConfig)
        {
            this.appConfig = appConfig;
            InitializeComponent();
            // Enum.GetValues gives a value once per name, and DataPortTypes gives some values second names (TcpClient, COM, ...)
            CbPortType.ItemsSource = Enum.GetValues<DataPortTypes>().Distinct();
            DataContext = appConfig;
        }

        public bool ShowWindow(out DataPortTypes portType)
        {
            this.ShowDialog();
            if (okPressed && CbPortType.SelectedItem != null)
            {
                portType = (DataPortTypes)CbPortType.SelectedItem;
                return true;
            }
            portType = default;
            return false;
        }

        #region Buttons
        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            okPressed = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion
    }
}
