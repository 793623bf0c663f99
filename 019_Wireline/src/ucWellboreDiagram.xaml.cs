/*
 * Wellbore diagram of the wireline view: the well from TopMD to BottomMD, its coloured zones, and
 * the line run in down to the current measured depth, with the direction arrow at its end.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static dmslib.WirelineSettingsType;

namespace Wireline
{
    public partial class ucWellboreDiagram : UserControl
    {
        /// <summary>
        /// Until a caller sets them, the diagram spans depths 0 to 1000.
        /// </summary>
        double topMD = 0;
        double bottomMD = 1000;
        double currentMD = 0;
        List<ZoneType> zones = new List<ZoneType>();

        public ucWellboreDiagram()
        {
            InitializeComponent();
        }

        public double TopMD
        {
            get { return topMD; }
            // Each setter redraws at once, so setting TopMD and then BottomMD draws twice, the
            // first time with the new top and the old bottom.
            set { topMD = value; Redraw(); }
        }

        public double BottomMD
        {
            get { return bottomMD; }
            set { bottomMD = value; Redraw(); }
        }

        public double CurrentMD
        {
            get { return currentMD; }
            set { currentMD = value; Redraw(); }
        }

        public void RefreshZones(List<ZoneType> zones)
        {
            // A null list is treated as no zones. The list is kept by reference, so later changes
            // to it appear at the next redraw.
            this.zones = zones ?? new List<ZoneType>();
            Redraw();
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The canvas sizes change with the control, so every depth-to-height mapping is
            // redone.
            Redraw();
        }

        /// <summary>
        /// Canvas height of a depth; depths outside TopMD..BottomMD stay at the ends.
        /// </summary>
        private double ToY(double md, double height)
        {
            // An empty or inverted depth range maps every depth to the top of the canvas.
            if (bottomMD <= topMD) return 0;
            // Linear mapping of depth to height: top 0, bottom 1000 and height 500 put md 250 at
            // 125. Md 1200 gives 600, which the clamp below cuts to 500.
            double y = (md - topMD) / (bottomMD - topMD) * height;
            if (y < 0) return 0;
            if (y > height) return height;
            return y;
        }

        private void Redraw()
        {
            double width = cvWell.ActualWidth;
            double height = cvWell.ActualHeight;
            lblTop.Content = topMD.ToString();
            lblBottom.Content = bottomMD.ToString();
            // The current depth is shown with at most two decimals, while the top and bottom
            // labels use the default format.
            lblCurrent.Content = currentMD.ToString("0.##");

            rctWell.Width = width;
            rctWell.Height = height;

            // Zone rectangles are rebuilt on every redraw, not moved.
            cvZones.Children.Clear();
            foreach (ZoneType zone in zones)
            {
                double y1 = ToY(zone.Top, height);
                double y2 = ToY(zone.Bottom, height);
                // Abs and Min let a zone whose Top is deeper than its Bottom still draw over the
                // right span.
                Rectangle rect = new Rectangle() { Width = width, Height = System.Math.Abs(y2 - y1), Fill = new SolidColorBrush(zone.Color) };
                Canvas.SetTop(rect, System.Math.Min(y1, y2));
                cvZones.Children.Add(rect);
            }

            // The line runs from the canvas top down to the current depth. The arrow's bottom edge
            // sits at the line's end, but the arrow never goes above the top while the line is
            // shorter than the arrow.
            rctLine.Height = ToY(currentMD, height);
            Canvas.SetLeft(rctLine, (width - rctLine.Width) / 2);
            Canvas.SetLeft(ptArrow, (width - ptArrow.Width) / 2);
            Canvas.SetTop(ptArrow, System.Math.Max(0, rctLine.Height - ptArrow.Height));
        }
    }
}
