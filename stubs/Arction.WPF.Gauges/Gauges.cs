// Stand-in for the gauge controls of the charting product Arction (assembly Arction.WPF.Gauges; a renderer, not served by any registry).
// Plain stand-in, not a rebuild: the gauge draws nothing. It declares only what 019_Wireline's XAML and code use.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Arction.Gauges.Dials
{
    public enum DialShape { Ellipse, Segment270 }
}

namespace Arction.Gauges
{
    public class Gauge : Control
    {
        public Scale PrimaryScale { get; set; }
        public List<Scale> SecondaryScales { get; } = new List<Scale>();
    }

    public class Scale : FrameworkElement
    {
        public double AngleBegin { get; set; }
        public double AngleEnd { get; set; }
        public double RangeBegin { get; set; }
        public double RangeEnd { get; set; }
        public double Value { get; set; }
        public double LabelDistance { get; set; }
        public Dials.DialShape DialShape { get; set; }
        public object Label { get; set; }
    }
}
