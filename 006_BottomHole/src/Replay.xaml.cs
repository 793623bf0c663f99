/*
 * Replay control of the bottom-hole view: Read restarts reading the job from its beginning, Play and
 * Pause run and hold the replay, the slider sets the speed (records read per step × 10).
 */
using System.ComponentModel;
using System.Windows;

namespace BottomHole
{
    public partial class Replay : Window
    {
        /// <summary>
        /// Sent through buttonPressed so the owner drives reading and playback.
        /// </summary>
        public enum Buttons { Read, Pause, Play }

        public delegate void ButtonPressed(Buttons button);
        public delegate void SpeedChanged(int speed);
        public delegate void WindowClosing();

        /// <summary>
        /// Each event is raised only when it has subscribers.
        /// </summary>
        public event ButtonPressed buttonPressed;
        public event SpeedChanged speedChanged;
        public event WindowClosing windowClosing;

        /// <summary>
        /// Opens at the given screen position.
        /// </summary>
        public Replay(double top, double left)
        {
            InitializeComponent();
            Top = top;
            Left = left;
        }

        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            if (buttonPressed != null) buttonPressed(Buttons.Read);
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            if (buttonPressed != null) buttonPressed(Buttons.Play);
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            if (buttonPressed != null) buttonPressed(Buttons.Pause);
        }

        private void srSpeed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise ValueChanged while the XAML is still loading, before tbSpeed
            // exists; this guard skips that call.
            if (tbSpeed == null) return;
            // The speed is truncated to a whole number before it is shown and reported.
            int speed = (int)srSpeed.Value;
            tbSpeed.Text = speed.ToString();
            if (speedChanged != null) speedChanged(speed);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Only notifies subscribers; the close is not cancelled.
            if (windowClosing != null) windowClosing();
        }
    }
}
