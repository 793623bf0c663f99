/*
 * Where a window stands on the screen. A maximised or minimised window answers with its restore
 * bounds, so the size saved in the settings is the one the window goes back to.
 */
using System.Windows;

namespace WindowResizeBar
{
    public static class ResizeWindow
    {
        public static Rect GetWindowCoordinates(Window window)
        {
            if (window.WindowState != WindowState.Normal && !window.RestoreBounds.IsEmpty)
                return window.RestoreBounds;

            double width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            double height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
            return new Rect(window.Left, window.Top, width, height);
        }
    }
}
