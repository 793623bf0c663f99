/*
 * Draws a flange onto the control's own canvas and redraws it from scratch on every resize, on
 * every new NutsData array, and on any property change of a nut in that array. Draw clears the
 * canvas and draws the flange disc and its bore. It then places each nut on the bolt circle at the
 * angle of its BoltPosition, fills the nut by its state, and labels it with its array index plus
 * one. Nut changes reach Draw through the dispatcher, so the drawing is done on the control's
 * thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TorqueTesting.models;

namespace TorqueTesting.usercontrols
{
    /// <summary>
    /// Draws a flange with its nuts around it, each at its bolt position, numbered in tightening order and
    /// coloured by its state.
    /// </summary>
    public class UCFlangeControl : UserControl
    {
        /// <summary>
        /// Defaults to null; OnNutsDataChanged hooks the nuts of each new array and redraws.
        /// </summary>
        public static readonly DependencyProperty NutsDataProperty = DependencyProperty.Register(
            nameof(NutsData), typeof(NutData[]), typeof(UCFlangeControl), new PropertyMetadata(null, OnNutsDataChanged));

        private readonly Canvas canvas = new Canvas();

        public UCFlangeControl()
        {
            Content = canvas;
            // MinWidth also serves Draw as the least drawing size, so before layout (ActualWidth
            // 0) the flange is still drawn at 200.
            MinWidth = MinHeight = 200;
            SizeChanged += (s, e) => Draw();
        }

        public NutData[] NutsData
        {
            get => (NutData[])GetValue(NutsDataProperty);
            set => SetValue(NutsDataProperty, value);
        }

        private static void OnNutsDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (UCFlangeControl)d;
            // Each nut's PropertyChanged queues Draw with BeginInvoke rather than calling it, so a
            // nut changed on another thread is still drawn on the UI thread. Only the new array's
            // nuts are hooked here.
            if (e.NewValue is NutData[] nuts)
                foreach (var nut in nuts)
                    nut.PropertyChanged += (s, a) => control.Dispatcher.BeginInvoke(control.Draw);
            control.Draw();
        }

        /// <summary>
        /// InProgress is orange, Torqued green, Overtightened red; any other state is light grey.
        /// </summary>
        private static Brush StateBrush(NutData.NutStates state) => state switch
        {
            NutData.NutStates.InProgress => Brushes.Orange,
            NutData.NutStates.Torqued => Brushes.Green,
            NutData.NutStates.Overtightened => Brushes.Red,
            _ => Brushes.LightGray,
        };

        private void Draw()
        {
            canvas.Children.Clear();
            // Uses the shorter side, but never less than MinWidth: 300×500 gives 300, and 150×400
            // gives 200. Math.Max passes NaN through, which the next line catches.
            double size = Math.Max(Math.Min(ActualWidth, ActualHeight), MinWidth);
            if (double.IsNaN(size) || size <= 0) return;
            canvas.Width = canvas.Height = size;
            // All radii scale with size. For size 300: center 150, flange 135, bolt circle 108,
            // bore 66.
            double center = size / 2, flangeRadius = size * 0.45, boltRadius = size * 0.36, innerRadius = size * 0.22;

            // The bore is drawn over the flange disc to leave a white hole, and the nuts are added
            // afterwards so they lie on top.
            AddCircle(center, center, flangeRadius, Brushes.Silver, Brushes.Black);
            AddCircle(center, center, innerRadius, Brushes.White, Brushes.Black);

            var nuts = NutsData;
            if (nuts == null || nuts.Length == 0) return;
            // The radius is the smaller of 5% of size and 80% of half the arc between neighbouring
            // nuts (π·r/n), so many nuts shrink instead of overlapping. Size 300 with 8 nuts gives
            // min(15, 33.9) = 15; with 40 nuts it gives min(15, 6.79) = 6.79.
            double nutRadius = Math.Min(size * 0.05, Math.PI * boltRadius / nuts.Length * 0.8);
            for (int i = 0; i < nuts.Length; i++)
            {
                // Each nut sits BoltPosition/n of a full turn around the circle. Subtracting π/2
                // puts position 0 at the top, and because canvas y grows downward the positions
                // run clockwise. With 4 nuts, position 0 is at the top and position 1 at the
                // right.
                double angle = 2 * Math.PI * nuts[i].BoltPosition / nuts.Length - Math.PI / 2;
                double x = center + boltRadius * Math.Cos(angle), y = center + boltRadius * Math.Sin(angle);
                AddCircle(x, y, nutRadius, StateBrush(nuts[i].State), Brushes.Black);
                // The number is the index in the array, not BoltPosition, so array order is the
                // tightening order shown. The font size equals the nut radius so the number fits
                // inside the nut.
                var label = new TextBlock { Text = (i + 1).ToString(), FontSize = nutRadius, FontWeight = FontWeights.Bold };
                // Measuring the label gives it a DesiredSize before layout, which the next two
                // lines use to centre it on the nut.
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(label, x - label.DesiredSize.Width / 2);
                Canvas.SetTop(label, y - label.DesiredSize.Height / 2);
                canvas.Children.Add(label);
            }
        }

        /// <summary>
        /// Canvas positions are top-left corners, so the centre point is shifted by one radius in
        /// each direction.
        /// </summary>
        private void AddCircle(double x, double y, double radius, Brush fill, Brush stroke)
        {
            var circle = new Ellipse { Width = 2 * radius, Height = 2 * radius, Fill = fill, Stroke = stroke, StrokeThickness = 1 };
            Canvas.SetLeft(circle, x - radius);
            Canvas.SetTop(circle, y - radius);
            canvas.Children.Add(circle);
        }
    }
}
