// Stand-in for the charting product Arction.WPF.LightningChartUltimate (a renderer, not served by any registry).
// Plain stand-in, not a rebuild: it draws nothing. It declares only the members 006_BottomHole calls and keeps
// the values that 006 reads back (series points, axis ranges, custom ticks), so the program's code runs.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace Arction.WPF.LightningChartUltimate
{
    public struct SeriesPoint
    {
        public double X;
        public double Y;
        public object Tag;
    }

    public enum Shape { Rectangle }
    public enum GradientFillPoint { None }
    public enum MouseOverHighlight { None }

    public class LineStyle
    {
        public double Width { get; set; }
        public Color Color { get; set; }
    }

    public class PointShapeStyle
    {
        public Shape Shape { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Color Color1 { get; set; }
        public Color Color2 { get; set; }
        public Color Color3 { get; set; }
        public GradientFillPoint GradientFill { get; set; }
    }

    public class ViewXY
    {
        public List<SeriesXY.PointLineSeries> PointLineSeries { get; } = new List<SeriesXY.PointLineSeries>();
        public List<Axes.AxisX> XAxes { get; } = new List<Axes.AxisX> { new Axes.AxisX() };
        public List<Axes.AxisY> YAxes { get; } = new List<Axes.AxisY> { new Axes.AxisY() };
    }

    public class LightningChartUltimate : Control, IDisposable
    {
        public ViewXY ViewXY { get; private set; } = new ViewXY();
        /// <summary>
        /// In this stub BeginUpdate and EndUpdate do nothing, unlike LightningChart, where
        /// BeginUpdate holds back redrawing until the matching EndUpdate.
        /// </summary>
        public void BeginUpdate() { }
        public void EndUpdate() { }
        public void Dispose() { }
    }
}

namespace Arction.WPF.LightningChartUltimate.SeriesXY
{
    public class PointLineSeries
    {
        public PointLineSeries() { }
        /// <summary>
        /// This stub ignores the owner and axes, so the series is bound to none of them, unlike
        /// LightningChart, where this constructor ties the series to that view and those axes.
        /// </summary>
        public PointLineSeries(ViewXY owner, Axes.AxisX axisX, Axes.AxisY axisY) { }

        public SeriesPoint[] Points { get; set; } = new SeriesPoint[0];
        public int PointCount => Points.Length;
        public LineStyle LineStyle { get; } = new LineStyle();
        public PointShapeStyle PointStyle { get; } = new PointShapeStyle();
        public bool PointsVisible { get; set; }
        public MouseOverHighlight MouseHighlight { get; set; }

        /// <summary>
        /// In this stub invalidateChart is ignored, since nothing is drawn; in LightningChart, true
        /// asks for a redraw once the points are appended.
        /// </summary>
        public void AddPoints(SeriesPoint[] points, bool invalidateChart)
        {
            SeriesPoint[] all = new SeriesPoint[Points.Length + points.Length];
            Points.CopyTo(all, 0);
            points.CopyTo(all, Points.Length);
            Points = all;
        }
    }
}

namespace Arction.WPF.LightningChartUltimate.Axes
{
    public class AxisBase
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 10;

        public void SetRange(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }
    }

    public class AxisX : AxisBase { }

    public class GridOptions { public Color Color { get; set; } }

    public class AxisY : AxisBase
    {
        public Color LabelsColor { get; set; }
        public GridOptions MajorGrid { get; } = new GridOptions();
        public List<CustomAxisTick> CustomTicks { get; } = new List<CustomAxisTick>();
        public void InvalidateCustomTicks() { }
    }

    public class CustomAxisTick
    {
        public CustomAxisTick(AxisY axis, double axisValue, string labelText)
        {
            AxisValue = axisValue;
            LabelText = labelText;
        }
        public double AxisValue { get; set; }
        public string LabelText { get; set; }
    }
}
