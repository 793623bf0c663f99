/*
 * Colour bar of the bottom-hole view: five colours spread evenly from Minimum (bottom) to Maximum
 * (top), with an arrow at the current bottom-hole value. GetColor gives the colour of a value,
 * snapped to one of 20 steps so that the chart's colour column changes in steps.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BottomHole
{
    public partial class ColorsRectangle : UserControl
    {
        const int nrOfSteps = 20;
        double minimum = 0;
        double maximum = 1500;
        double arrowPosition = double.NaN;
        Color[] gradient = new Color[] { Colors.Black, Colors.Blue, Colors.Lime, Colors.Yellow, Colors.Red };

        public ColorsRectangle()
        {
            InitializeComponent();
            Refresh();
        }

        public double Minimum { get { return minimum; } set { minimum = value; Refresh(); } }
        public double Maximum { get { return maximum; } set { maximum = value; Refresh(); } }
        public double ArrowPosition { get { return arrowPosition; } set { arrowPosition = value; RefreshArrow(); } }
        public Color Gradient_1 { get { return gradient[0]; } set { gradient[0] = value; Refresh(); } }
        public Color Gradient_2 { get { return gradient[1]; } set { gradient[1] = value; Refresh(); } }
        public Color Gradient_3 { get { return gradient[2]; } set { gradient[2] = value; Refresh(); } }
        public Color Gradient_4 { get { return gradient[3]; } set { gradient[3] = value; Refresh(); } }
        public Color Gradient_5 { get { return gradient[4]; } set { gradient[4] = value; Refresh(); } }

        /// <summary>
        /// Colour of a value: below Minimum the first colour, above Maximum the last, between
        /// them linear between the two neighbouring colours (each a quarter of the range apart).
        /// </summary>
        public Color GetColor(double value)
        {
            double range = maximum - minimum;
            if (value <= minimum || range <= 0) return gradient[0];
            if (value >= maximum) return gradient[4];
            double step = range / nrOfSteps;
            value = minimum + System.Math.Round((value - minimum) / step, System.MidpointRounding.AwayFromZero) * step;
            double position = (value - minimum) / range * 4;
            int i = System.Math.Min((int)position, 3);
            double part = position - i;
            Color c1 = gradient[i], c2 = gradient[i + 1];
            return Color.FromArgb(255, (byte)(c1.R + part * (c2.R - c1.R)), (byte)(c1.G + part * (c2.G - c1.G)), (byte)(c1.B + part * (c2.B - c1.B)));
        }

        private void Refresh()
        {
            lgbBar.GradientStops.Clear();
            for (int i = 0; i < gradient.Length; i++) lgbBar.GradientStops.Add(new GradientStop(gradient[i], i / 4.0));
            lblMinimum.Content = minimum.ToString();
            lblMaximum.Content = maximum.ToString();
            RefreshArrow();
        }

        private void RefreshArrow()
        {
            double range = maximum - minimum;
            if (double.IsNaN(arrowPosition) || range <= 0)
            {
                ptArrow.Visibility = Visibility.Hidden;
                return;
            }
            double part = System.Math.Max(0, System.Math.Min(1, (arrowPosition - minimum) / range));
            Canvas.SetTop(ptArrow, (1 - part) * cvArrow.ActualHeight);
            ptArrow.Visibility = Visibility.Visible;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RefreshArrow();
        }
    }
}
