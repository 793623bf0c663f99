/*
 * Provides a modal dialog for typing an IP address. ShowWindow blocks in ShowDialog until a button
 * closes the window. Only Search sets the flag, so Cancel, Escape or closing the window returns
 * false with an empty string.
 */
using System.Windows;

namespace CloudExport.Toolbox.Views
{
    public partial class AddIpManually : Window
    {
        private bool result = false;
        public AddIpManually()
        {
            InitializeComponent();
            
        }
        public bool ShowWindow(out string ip)
        {
            ShowDialog();
            ip = "";
            if (result)
            {
                ip = TbIP.Text;
                return true;
            }
            else
                return false;
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            result = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
