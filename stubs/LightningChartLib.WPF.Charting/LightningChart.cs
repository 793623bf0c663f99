// Stand-in for the charting product LightningChartLib.WPF.Charting (a renderer, not served by any registry).
// Plain stand-in, not a rebuild: it draws nothing. It declares only the members 020_WellboreView3D calls and keeps
// the values 020 reads back (axis ranges, series, surface data, annotations), so the program's code runs.
// SetDeploymentKey accepts any key; the stand-in has no licence of its own to check.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using LightningChartLib.WPF.Charting.Views.View3D;
using LightningChartLib.WPF.Charting.Views.ViewXY;

namespace LightningChartLib.WPF.Charting
{
    public class LightningChart : System.Windows.Controls.Control, IDisposable
    {
        public static void SetDeploymentKey(string key) { }
        public void Dispose() { }
        public void BeginUpdate() { }
        public void EndUpdate() { }
        public ActiveView ActiveView { get; set; }
        public ChartTitle Title { get; } = new ChartTitle();
        public View3D View3D { get; } = new View3D();
        public ViewXY ViewXY { get; } = new ViewXY();
        public Fill ChartBackground { get; } = new Fill();
        public ChartRenderOptions ChartRenderOptions { get; } = new ChartRenderOptions();
        public ColorTheme ColorTheme { get; set; }
    }

    public class ChartRenderOptions { public RendererDeviceType DeviceType { get; set; } }
    public enum RendererDeviceType { Auto }
    public enum ActiveView { ViewXY, View3D }
    public enum ColorTheme { Light }
    public enum GradientFill { Solid }
    public enum AxisValueType { Number }
    public enum TextShadowStyle { None }
    public enum UserInteractiveDeviceButtonAction { Zoom, Pan }
    public enum UserInteractiveDeviceButtonAction3D { Pan }
    public enum WheelZooming { Both }
    public enum LegendBoxPositionXY { TopCenter }
    public enum LegendBoxLayout { Grid }
    public enum XAxisScrollMode { None }
    public enum ScaleType { Logarithmic }
    public enum LinePattern { Dot }
    public enum Alignment { Edge }
    public enum XAxisTitleAlignmentVertical { On_ScaleOutwards }
    public enum XAxisTitleAlignmentHorizontal { Center }
    public enum YAxisTitleAlignmentVertical { On_ScaleOutwards }
    public enum YAxisTitleAlignmentHorizontal { Center }
    public enum Axis3DBinding { Primary }
    public enum SurfaceFillStyle { FromSurfacePoints, Bitmap }
    public enum SurfaceWireframeType3D { None }
    public enum ContourLineType3D { None }
    public enum LightedSurfaceSide { Bottom }
    public enum CoordinateSystem { AxisValues, RelativeCoordinatesToTarget }
    public enum AnnotationStyle { Ellipse, RectangleArrow }
    public enum Annotation3DSizing { Automatic, ScreenCoordinates }

    public class Shadow { public bool Visible { get; set; } public TextShadowStyle Style { get; set; } }
    public class ChartTitle
    {
        public bool Visible { get; set; }
        public string Text { get; set; }
        public Color Color { get; set; }
        public bool AllowUserInteraction { get; set; }
        public bool AllowDragging { get; set; }
        public Shadow Shadow { get; } = new Shadow();
        public double Angle { get; set; }
    }
    public class Fill { public Color Color { get; set; } public Color GradientColor { get; set; } public GradientFill GradientFill { get; set; } }
    public class LineStyle
    {
        public Color Color { get; set; }
        public double Width { get; set; }
        public bool Visible { get; set; }
        public LinePattern Pattern { get; set; }
        public Alignment Alignment { get; set; }
    }
    public class VisibleItem { public bool Visible { get; set; } }
    public class WpfFont
    {
        public WpfFont(System.Drawing.FontFamily family, float size, System.Drawing.FontStyle style) { Size = size; Bold = style.HasFlag(System.Drawing.FontStyle.Bold); }
        public float Size { get; set; }
        public bool Bold { get; set; }
    }
    public class TextStyle { public WpfFont Font { get; set; } public Color Color { get; set; } }
    public struct PointDouble3D
    {
        public PointDouble3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X;
        public double Y;
        public double Z;
    }
    public struct PointDoubleXYZ
    {
        public PointDoubleXYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X;
        public double Y;
        public double Z;
    }
    public struct PointInt { public int X; public int Y; }
    public class PointXYZFloat { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
    public class PointXY { public double X { get; set; } public double Y { get; set; } }
    public class SizeXY { public double Width { get; set; } public double Height { get; set; } }
    public struct SurfacePoint
    {
        public SurfacePoint(double x, double y, double z, Color color) { X = x; Y = y; Z = z; Color = color; }
        public double X;
        public double Y;
        public double Z;
        public Color Color;
    }
    public struct SeriesPoint
    {
        public SeriesPoint(double x, double y) { X = x; Y = y; }
        public double X;
        public double Y;
    }
}

namespace LightningChartLib.WPF.Charting.Series3D
{
    using LightningChartLib.WPF.Charting;

    public class Material { public double SpecularPower { get; set; } }
    public class BitmapFill { public ImageSource Image { get; set; } }
    public class SurfaceMeshSeries3D
    {
        public SurfaceMeshSeries3D(View3D owner, Axis3DBinding xAxisBinding, Axis3DBinding yAxisBinding, Axis3DBinding zAxisBinding) { }
        public double FadeAway { get; set; }
        public SurfaceFillStyle Fill { get; set; }
        public SurfaceWireframeType3D WireframeType { get; set; }
        public ContourLineType3D ContourLineType { get; set; }
        public int ColorSaturation { get; set; }
        public LightedSurfaceSide LightedSurface { get; set; }
        public Material Material { get; } = new Material();
        public BitmapFill BitmapFill { get; } = new BitmapFill();
        public SurfacePoint[,] Data { get; set; } = new SurfacePoint[0, 0];
        public int SizeX => Data.GetLength(0);
        public int SizeZ => Data.GetLength(1);
        public bool Visible { get; set; } = true;
        public void SetSize(int sizeX, int sizeZ) { Data = new SurfacePoint[sizeX, sizeZ]; }
        public void InvalidateData() { }
    }
}

namespace LightningChartLib.WPF.Charting.Views { }

namespace LightningChartLib.WPF.Charting.Views.View3D
{
    using LightningChartLib.WPF.Charting;
    using LightningChartLib.WPF.Charting.Annotations;
    using LightningChartLib.WPF.Charting.Series3D;

    public class Axis3D
    {
        public ChartTitle Title { get; } = new ChartTitle();
        public AxisValueType ValueType { get; set; }
        public bool Visible { get; set; }
        public bool Reversed { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 100;
        public void SetRange(double minimum, double maximum) { Minimum = minimum; Maximum = maximum; }
    }
    public class Camera3D
    {
        public double RotationXMinimum { get; set; }
        public double RotationXMaximum { get; set; }
        public double RotationZMinimum { get; set; }
        public double RotationZMaximum { get; set; }
        public double MinimumViewDistance { get; set; }
        public double RotationY { get; set; }
        public double ViewDistance { get; set; }
        public PointXYZFloat Target { get; } = new PointXYZFloat();
    }
    public class Dimensions3D { public float Width { get; set; } public float Height { get; set; } public float Depth { get; set; } }
    public class Light3D
    {
        public PointXYZFloat Location { get; } = new PointXYZFloat();
        public double AttenuationLinear { get; set; }
        public double AttenuationQuadratic { get; set; }
    }
    public class ZoomPanOptions3D { public UserInteractiveDeviceButtonAction3D DeviceSecondaryButtonAction { get; set; } }
    public delegate void CameraViewChangedHandler(Camera3D newCameraViewPoint, View3D view, LightningChart chart);

    public class View3D
    {
        public VisibleItem LegendBox { get; } = new VisibleItem();
        public Axis3D XAxisPrimary3D { get; } = new Axis3D();
        public Axis3D YAxisPrimary3D { get; } = new Axis3D();
        public Axis3D ZAxisPrimary3D { get; } = new Axis3D();
        public VisibleItem WallOnLeft { get; } = new VisibleItem();
        public VisibleItem WallOnRight { get; } = new VisibleItem();
        public VisibleItem WallOnBottom { get; } = new VisibleItem();
        public VisibleItem WallOnBack { get; } = new VisibleItem();
        public VisibleItem WallOnTop { get; } = new VisibleItem();
        public VisibleItem WallOnFront { get; } = new VisibleItem();
        public Camera3D Camera { get; } = new Camera3D();
        // never raised: the stand-in has no camera that a user could move
        public event CameraViewChangedHandler CameraViewChanged;
        public List<SurfaceMeshSeries3D> SurfaceMeshSeries3D { get; } = new List<SurfaceMeshSeries3D>();
        public Dimensions3D Dimensions { get; } = new Dimensions3D();
        // the default scene has two lights
        public List<Light3D> Lights { get; } = new List<Light3D> { new Light3D(), new Light3D() };
        public ZoomPanOptions3D ZoomPanOptions { get; } = new ZoomPanOptions3D();
        public IList<Annotation3D> Annotations { get; } = new List<Annotation3D>();
        // nothing is drawn, so there is no screen position
        public PointInt ConvertSeriesValueToScreenCoord(SurfaceMeshSeries3D series, double x, double y, double z) => default;
    }
}

namespace LightningChartLib.WPF.Charting.Annotations
{
    using LightningChartLib.WPF.Charting;
    using LightningChartLib.WPF.Charting.Views.View3D;

    public class Annotation3D
    {
        public Annotation3D(View3D owner, Axis3DBinding xAxisBinding, Axis3DBinding yAxisBinding, Axis3DBinding zAxisBinding) { }
        public TextStyle TextStyle { get; } = new TextStyle();
        public object Tag { get; set; }
        public AnnotationStyle Style { get; set; }
        public Shadow Shadow { get; } = new Shadow();
        public Fill Fill { get; } = new Fill();
        public LineStyle BorderLineStyle { get; } = new LineStyle();
        public LineStyle ArrowLineStyle { get; } = new LineStyle();
        public LineStyle TargetCrosshairLineStyle { get; } = new LineStyle();
        public bool AllowTargetMove { get; set; }
        public bool AllowResize { get; set; }
        public bool AllowAnchorAdjust { get; set; }
        public bool AllowRotate { get; set; }
        public bool AllowUserInteraction { get; set; }
        public bool AllowDragging { get; set; }
        public Annotation3DSizing Sizing { get; set; }
        public SizeXY SizeScreenCoords { get; } = new SizeXY();
        public CoordinateSystem LocationCoordinateSystem { get; set; }
        public PointXY Anchor { get; } = new PointXY();
        public PointXY LocationRelativeOffset { get; } = new PointXY();
        public PointDoubleXYZ LocationAxisValues { get; set; }
        public PointDoubleXYZ TargetAxisValues { get; set; }
        public bool Visible { get; set; } = true;
        public string Text { get; set; }
    }
}

namespace LightningChartLib.WPF.Charting.Axes
{
    using LightningChartLib.WPF.Charting;

    public class AxisTitle : ChartTitle
    {
        public XAxisTitleAlignmentVertical VerticalAlign { get; set; }
        public XAxisTitleAlignmentHorizontal HorizontalAlign { get; set; }
    }
    public class AxisYTitle : ChartTitle
    {
        public YAxisTitleAlignmentVertical VerticalAlign { get; set; }
        public YAxisTitleAlignmentHorizontal HorizontalAlign { get; set; }
    }
    public class AxisBase
    {
        public bool Visible { get; set; } = true;
        public Color AxisColor { get; set; }
        public Color LabelsColor { get; set; }
        public AxisValueType ValueType { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 10;
        public bool AutoFormatLabels { get; set; }
        public ScaleType ScaleType { get; set; }
        public string LabelsNumberFormat { get; set; }
        public bool PanningEnabled { get; set; }
        public bool AllowUserInteraction { get; set; }
        public bool AllowScrolling { get; set; }
        public int MinorDivCount { get; set; }
        public LineStyle MajorGrid { get; } = new LineStyle();
        public LineStyle MinorGrid { get; } = new LineStyle();
        public void SetRange(double minimum, double maximum) { Minimum = minimum; Maximum = maximum; }
    }
    public class AxisX : AxisBase
    {
        public AxisTitle Title { get; } = new AxisTitle();
        public XAxisScrollMode ScrollMode { get; set; }
    }
    public class AxisY : AxisBase
    {
        public AxisYTitle Title { get; } = new AxisYTitle();
        public bool LabelsVisible { get; set; } = true;
        public bool ZoomingEnabled { get; set; }
        public bool AllowScaling { get; set; }
        public LineStyle ScaleNibs { get; } = new LineStyle();
        public LineStyle MajorDivTickStyle { get; } = new LineStyle();
        public LineStyle MinorDivTickStyle { get; } = new LineStyle();
    }
}

namespace LightningChartLib.WPF.Charting.SeriesXY
{
    using LightningChartLib.WPF.Charting;

    public class PointLineSeries
    {
        public ChartTitle Title { get; } = new ChartTitle();
        public LineStyle LineStyle { get; } = new LineStyle();
        public SeriesPoint[] Points { get; set; } = new SeriesPoint[0];
        public int PointCount => Points.Length;
        public void AddPoints(SeriesPoint[] points, bool invalidateChart)
        {
            SeriesPoint[] all = new SeriesPoint[Points.Length + points.Length];
            Points.CopyTo(all, 0);
            points.CopyTo(all, Points.Length);
            Points = all;
        }
    }
}

namespace LightningChartLib.WPF.Charting.Views.ViewXY
{
    using LightningChartLib.WPF.Charting;
    using LightningChartLib.WPF.Charting.Axes;
    using LightningChartLib.WPF.Charting.SeriesXY;

    public class LegendBoxXY
    {
        public PointXY Offset { get; } = new PointXY();
        public Shadow Shadow { get; } = new Shadow();
        public bool Visible { get; set; }
        public LegendBoxPositionXY Position { get; set; }
        public LegendBoxLayout Layout { get; set; }
        public bool ShowCheckboxes { get; set; }
    }
    public class ZoomPanOptionsXY
    {
        public UserInteractiveDeviceButtonAction DevicePrimaryButtonAction { get; set; }
        public UserInteractiveDeviceButtonAction DeviceSecondaryButtonAction { get; set; }
        public WheelZooming WheelZooming { get; set; }
        public bool MultiTouchZoomEnabled { get; set; }
    }
    // a new chart's XY view has one legend box, one X axis and one Y axis
    public class ViewXY
    {
        public List<LegendBoxXY> LegendBoxes { get; } = new List<LegendBoxXY> { new LegendBoxXY() };
        public List<AxisX> XAxes { get; } = new List<AxisX> { new AxisX() };
        public List<AxisY> YAxes { get; } = new List<AxisY> { new AxisY() };
        public List<PointLineSeries> PointLineSeries { get; } = new List<PointLineSeries>();
        public LineStyle Border { get; } = new LineStyle();
        public Fill GraphBackground { get; } = new Fill();
        public ZoomPanOptionsXY ZoomPanOptions { get; } = new ZoomPanOptionsXY();
    }
}
