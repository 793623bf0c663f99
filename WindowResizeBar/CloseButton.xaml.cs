/*
 * The close button of a window that has no title bar. ShowCloseButton shows it; HideCloseButton
 * hides it, and with showOnMouseOver true it comes back while the mouse is over its corner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WindowResizeBar
{
    public partial class CloseButton : UserControl
    {
        private bool showOnMouseOver = false;

        public CloseButton()
        {
            InitializeComponent();
        }

        public void ShowCloseButton()
        {
            btnClose.Visibility = Visibility.Visible;
        }

        public void HideCloseButton(bool showOnMouseOver)
        {
            this.showOnMouseOver = showOnMouseOver;
            btnClose.Visibility = showOnMouseOver && IsMouseOver ? Visibility.Visible : Visibility.Hidden;
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            if (showOnMouseOver) btnClose.Visibility = Visibility.Visible;
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            if (showOnMouseOver) btnClose.Visibility = Visibility.Hidden;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            if (window != null) window.Close();
        }
    }
}
