/*
 * Lies over the whole window and switches its frame. Standard keeps the Windows frame. Frame
 * takes the title bar away and keeps the thin resize border that Windows draws. None takes the
 * whole frame away; then the thumbs along the edges of this control resize the window. In both
 * frameless styles a press on a free part of the window drags it. The window's place and size are
 * saved and loaded through LoadWindowParameters and GetWindowParameters.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace WindowResizeBar
{
    public partial class ResizeBar : UserControl
    {
        /// <summary>
        /// The programs spell the three styles in three ways; the spellings of one style share its
        /// value, which the programs store as an int.
        /// </summary>
        public enum WindowFrameStyle
        {
            Standard = 0,
            STANDARD = 0,
            Frame = 1,
            FRAME = 1,
            FramelessWithSimpleResizeFrame = 1,
            None = 2,
            NONE = 2,
            FramelessWithCustomResizeFrame = 2
        }

        private Window window;

        public ResizeBar()
        {
            InitializeComponent();
        }

        public void ChangeWindowsFrameStyle(Window window, WindowFrameStyle style)
        {
            this.window = window;
            window.MouseLeftButtonDown -= Window_MouseLeftButtonDown;

            if (style == WindowFrameStyle.Frame)
            {
                window.WindowStyle = WindowStyle.None;
                window.ResizeMode = ResizeMode.CanResize;
                gdFrame.Visibility = Visibility.Collapsed;
                window.MouseLeftButtonDown += Window_MouseLeftButtonDown;
            }
            else if (style == WindowFrameStyle.None)
            {
                window.WindowStyle = WindowStyle.None;
                window.ResizeMode = ResizeMode.NoResize;
                gdFrame.Visibility = Visibility.Visible;
                window.MouseLeftButtonDown += Window_MouseLeftButtonDown;
            }
            else
            {
                window.WindowStyle = WindowStyle.SingleBorderWindow;
                window.ResizeMode = ResizeMode.CanResize;
                gdFrame.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Places the window as saved. A size of zero or less, or a place that is off every screen,
        /// leaves the window as it is.
        /// </summary>
        public void LoadWindowParameters(Window window, double x, double y, double width, double height)
        {
            this.window = window;
            if (double.IsNaN(x) || double.IsNaN(y) || !(width > 0) || !(height > 0)) return;

            Rect screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (!screen.IntersectsWith(new Rect(x, y, width, height))) return;

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = x;
            window.Top = y;
            window.Width = width;
            window.Height = height;
        }

        public void GetWindowParameters(Window window, out double x, out double y, out double width, out double height)
        {
            Rect rect = ResizeWindow.GetWindowCoordinates(window);
            x = rect.Left;
            y = rect.Top;
            width = rect.Width;
            height = rect.Height;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (window != null && e.ButtonState == MouseButtonState.Pressed && window.WindowState == WindowState.Normal)
            {
                try { window.DragMove(); }
                catch (InvalidOperationException) { }
            }
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            Window w = window ?? Window.GetWindow(this);
            if (w == null) return;
            Thumb thumb = (Thumb)sender;

            if (thumb == thLeft || thumb == thTopLeft || thumb == thBottomLeft)
            {
                double width = Math.Max(w.MinWidth, w.ActualWidth - e.HorizontalChange);
                w.Left += w.ActualWidth - width;
                w.Width = width;
            }
            if (thumb == thRight || thumb == thTopRight || thumb == thBottomRight)
                w.Width = Math.Max(w.MinWidth, w.ActualWidth + e.HorizontalChange);

            if (thumb == thTop || thumb == thTopLeft || thumb == thTopRight)
            {
                double height = Math.Max(w.MinHeight, w.ActualHeight - e.VerticalChange);
                w.Top += w.ActualHeight - height;
                w.Height = height;
            }
            if (thumb == thBottom || thumb == thBottomLeft || thumb == thBottomRight)
                w.Height = Math.Max(w.MinHeight, w.ActualHeight + e.VerticalChange);
        }
    }
}
