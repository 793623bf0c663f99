/*
 * A yes/no question over a window; true when the user answers yes.
 */
using System.Windows;

namespace dmslib
{
    public static class MyMessageBox
    {
        public static bool ShowWindow(Window owner, string message, string title)
        {
            MessageBoxResult result = owner != null
                ? MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question)
                : MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            return result == MessageBoxResult.Yes;
        }
    }
}
