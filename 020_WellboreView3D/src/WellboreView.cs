/*
 * Builds and updates a 3D picture of a wellbore on a LightningChart. CreateChart turns the segment
 * list into a centerline, sweeps a ring of points around each segment to form a tube mesh with two
 * end caps, and boxes the scene with five image-textured walls. The order of series in
 * SurfaceMeshSeries3D is fixed and every method relies on it: 0 is the tube, 1 and 2 are the start
 * and end caps, and 3 to 7 are the walls. Later updates only recolor rings through SetColor and
 * manage text annotations, which are found again by their Tag prefixes "Annotation", "Stage" and
 * "Zone". Refresh requests only raise flags, and a DispatcherTimer consumes them a few times a
 * second. The static Settings and AnnotationStyles classes are shared state that every instance
 * reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using LightningChartLib.WPF.Charting;
using LightningChartLib.WPF.Charting.Series3D;
using LightningChartLib.WPF.Charting.Views.View3D;
using LightningChartLib.WPF.Charting.Axes;
using System.Windows.Threading;
using System.Reflection;
using dmslib;
using LightningChartLib.WPF.Charting.Annotations;
using static dmslib.BottomHoleSettings;
using LightningChartLib.WPF.Charting.SeriesXY;
using static dmslib.WellParameters;
using System.IO;
using LightningChartLib.WPF.Charting.Views;
using dct;

namespace WellboreView3D
{
    public class WellboreView
    {
        /// <summary>
        /// Tuning values for the whole process. Because they are static, CreateChart recomputing
        /// diameterFactor for one view also changes it for every other WellboreView.
        /// </summary>
        public static class Settings
        {
            /// <summary>
            /// Scale applied to each segment's viewDiameter to get the drawn diameter. CreateChart
            /// replaces this starting value whenever there are segments.
            /// </summary>
            public static double diameterFactor = 1000;
            /// <summary>
            /// Number of entries in each ring, including a closing entry equal to the first. With
            /// the default 15, each ring has 14 distinct points, and index 7 lies opposite index 0,
            /// which the annotation placement depends on.
            /// </summary>
            public static int pointsOnCircle = 15;
            /// <summary>
            /// Index into each record's concentrations and into ucColorRectangles. It selects which
            /// concentration drives segment colors and annotation text.
            /// </summary>
            public static int activeConcentration = 0;
            /// <summary>
            /// Color given to segments before any record data recolors them.
            /// </summary>
            public static System.Windows.Media.Color defaultWellColor = System.Windows.Media.Colors.Silver;
            /// <summary>
            /// Read once in the constructor to set the timer period (3 gives about 333 ms).
            /// Changing it later does not affect an existing view.
            /// </summary>
            public static double maxRefreshingPerSecond = 3;
            /// <summary>
            /// Number of depth annotations placed along the active segments: the first segment, the
            /// last, and the rest spread between them. Their spacing is the total length divided by
            /// numberOfAnnotations - 1.
            /// </summary>
            public static int numberOfAnnotations = 3;
            /// <summary>
            /// Multiplier on the ring radius for segments that fall within an injection interval,
            /// so perforated stretches are drawn as a bulge in the tube.
            /// </summary>
            public static double perforationDiameterFactor = 1.5;
            public static double surfaceDiameterFactor = 5;
        }
        private LightningChartLib.WPF.Charting.LightningChart chart;
        /// <summary>
        /// Color legends, one per concentration index. When null, segments are colored silver and
        /// no legend is refreshed.
        /// </summary>
        private ucColorsRectangle[] ucColorRectangles;
        private WellboreData wellboreData;
        /// <summary>
        /// Switches between BHP behavior and the other mode. It controls stage markers, stage-based
        /// coloring and the layout of the annotation text.
        /// </summary>
        private MainWindow.Modes mode = MainWindow.Modes.BHC;
        private LngDictionary dictionary;
        /// <summary>
        /// Camera Y rotation and view distance captured at the end of CreateChart and restored on
        /// double-click.
        /// </summary>
        private double defaultCameraAngle = 0;
        private double defaultViewDistance = 0;
        /// <summary>
        /// Pending request to re-evaluate wall visibility on the next timer tick.
        /// </summary>
        private bool refreshWalls = false;
        LDData ldData = null;
        /// <summary>
        /// When not null, the next camera change marks this event handled and then clears it.
        /// </summary>
        MouseButtonEventArgs mouseEvent = null;
        public enum ViewModes { Work, Preview };
        /// <summary>
        /// Preview hides every wall and forces annotation style 4. Work keeps the walls and takes
        /// the style from ldData's color theme.
        /// </summary>
        ViewModes viewMode = ViewModes.Work;
        UnitConverter unitConverter = null;
        /// <summary>
        /// Stores its collaborators, builds the chart and starts the refresh timer. After this, the
        /// view only changes through the public refresh, color and annotation methods or through
        /// user camera input.
        /// </summary>
        public WellboreView(MainWindow.Modes mode, LightningChartLib.WPF.Charting.LightningChart chart, ucColorsRectangle[] ucColorRectangles, WellboreData wellboreData, LDData ldData, LngDictionary dictionary, UnitConverter unitConverter, ViewModes viewMode = ViewModes.Work)
        {
            LightningChart.SetDeploymentKey("YOUR_LIGHTNINGCHART_DEPLOYMENT_KEY");
            this.mode = mode;
            this.viewMode = viewMode;
            // The empty handler keeps viewRefreshed non-null, which the unconditional Invoke at
            // the end of RefreshViewIntern depends on.
            this.viewRefreshed += WellboreView_viewRefreshed;
            this.chart = chart;
            this.ucColorRectangles = ucColorRectangles;
            this.wellboreData = wellboreData;
            this.ldData = ldData;
            this.dictionary = dictionary;
            this.unitConverter = unitConverter;
            // Seeds the shared annotation theme before any annotation is built.
            AnnotationStyles.Style = ldData.colorTheme;
            CreateChart();
            timer1.Tick += new EventHandler(timer1_Tick);
            timer1.Interval = TimeSpan.FromSeconds(1.0 / Settings.maxRefreshingPerSecond);
            timer1.Start();
        }

        /// <summary>
        /// Its ticks run on the dispatcher thread it was created on, so they run one at a time with
        /// other UI-thread work on the chart.
        /// </summary>
        DispatcherTimer timer1 = new DispatcherTimer();
        /// <summary>
        /// Pending redraw request raised by RefreshView. Several requests made between two ticks
        /// collapse into one redraw.
        /// </summary>
        bool refreshViewFlag = false;
        /// <summary>
        /// Raised after every internal refresh, passing the data that was just drawn.
        /// </summary>
        public delegate void ViewRefreshed(WellboreData wellboreData);
        public event ViewRefreshed viewRefreshed;
        /// <summary>
        /// Intentionally empty. It exists only so the event always has at least one subscriber.
        /// </summary>
        private void WellboreView_viewRefreshed(WellboreData wellboreData)
        {            
        }

        /// <summary>
        /// Consumes the two pending flags. Each flag is cleared before its work runs, so a request
        /// raised during that work stays set for the next tick. When both are pending, colors and
        /// annotations are refreshed first and walls second.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (refreshViewFlag)
            {
                refreshViewFlag = false;
                RefreshViewIntern();
            }
            if (refreshWalls)
            {
                refreshWalls = false;
                RefreshWalls();
            }                
        }


        /// <summary>
        /// Returns a scale that would bring the length-weighted mean inner diameter of the tubulars
        /// to 0.1, clamped to the range 0.1 to 10. It returns 1 when there are no tubulars.
        /// Example: 1000 of depth at 0.1 plus 2000 at 0.05 gives a weighted sum of 200 over 3000, a
        /// mean of 0.0667 and a factor of 1.5.
        /// </summary>
        private double GetDiameterFactor()
        {
            if (wellboreData.WellParameters.WellTubularData.Count == 0) return 1;
            double length = 0;
            double volume = 0;
            foreach (var item in wellboreData.WellParameters.WellTubularData)
            {
                // Each tubular contributes its measured-depth span, from topMD to bottomMD.
                double itemLength = item.bottomMD - item.topMD;
                length += itemLength;
                // Sum of span times diameter. It is not a physical volume; dividing it by the
                // total span gives the length-weighted mean diameter.
                volume += itemLength * item.innerDiameter;
            }
            double avgDiameter = volume / length;
            double factor = 0.1 / avgDiameter;
            if (factor < 0.1) return 0.1;
            if (factor > 10) return 10;
            return factor;
        }

        /// <summary>
        /// Builds the whole scene from AllSegments, which needs at least two segments; with fewer,
        /// only the general chart settings are applied. The order of steps matters: centers must
        /// exist before the axis box is fitted, the axis ranges must exist before the walls, light
        /// and rings use them, and the rings must exist before colors are set.
        /// </summary>
        public void CreateChart()
        {
            

            // Drawn diameters are scaled to the well's full measured length. Example: a total
            // length of 3000 and a GetDiameterFactor of 1.5 give diameterFactor 1500, so a
            // viewDiameter of 0.1 is drawn 150 units wide.
            if (this.wellboreData.AllSegments.Count > 0) Settings.diameterFactor = (this.wellboreData.AllSegments.Last().totalLength / 3) * GetDiameterFactor();
                

            // Batches all chart changes until EndUpdate at the end of the multi-segment branch.
            chart.BeginUpdate();
            chart.ActiveView = ActiveView.View3D;
            chart.Title.Visible = false;
			chart.View3D.LegendBox.Visible = false;

            
            // Double-click restores the camera saved at the end of this method.
            chart.MouseDoubleClick += chart_MouseDoubleClick;


          
            chart.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(1, 1, 2, 3));
            chart.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));


            chart.ChartBackground.Color = System.Windows.Media.Color.FromArgb(1, 1, 2, 3);
            chart.ChartBackground.Color = System.Windows.Media.Color.FromArgb(0, 0, 0, 0);
            chart.ChartBackground.GradientFill = GradientFill.Solid;
            

            chart.View3D.XAxisPrimary3D.Title.Text = "X";
            chart.View3D.XAxisPrimary3D.ValueType = AxisValueType.Number;

            chart.View3D.ZAxisPrimary3D.Title.Text = "Z";
            chart.View3D.ZAxisPrimary3D.ValueType = AxisValueType.Number;

            chart.View3D.YAxisPrimary3D.Title.Text = "Y";
            chart.View3D.YAxisPrimary3D.ValueType = AxisValueType.Number;

            // The library's own box walls and axes are hidden; the image walls added further down
            // take their place.
            chart.View3D.WallOnLeft.Visible = false;
            chart.View3D.WallOnRight.Visible = false;
            chart.View3D.WallOnBottom.Visible = false;
            chart.View3D.WallOnBack.Visible = false;
            chart.View3D.WallOnTop.Visible = false;
            chart.View3D.WallOnFront.Visible = false;

            chart.View3D.XAxisPrimary3D.Visible = false;
            chart.View3D.ZAxisPrimary3D.Visible = false;
            chart.View3D.YAxisPrimary3D.Visible = false;

            // Pinning X and Z rotation to zero leaves turning about the vertical Y axis as the
            // only rotation the user can make.
            chart.View3D.Camera.RotationZMinimum = 0;
            chart.View3D.Camera.RotationZMaximum = 0;
            chart.View3D.Camera.RotationXMinimum = 0;
            chart.View3D.Camera.RotationXMaximum = 0;
            // Every camera change clamps the view distance and re-evaluates wall visibility.
            chart.View3D.CameraViewChanged += View3D_CameraViewChanged;

            // The library minimum is 100, but the camera callback below clamps the distance
            // further, to the range 130 to 300.
            chart.View3D.Camera.MinimumViewDistance = 100;

            // Reversing Y draws larger Y values lower on screen. Those are the values the
            // centerline accumulates as segments add their vertical rise.
            chart.View3D.YAxisPrimary3D.Reversed = true;



            // A mesh needs at least two rows of rings, so a list with one segment or none builds
            // no geometry.
            if (this.wellboreData.AllSegments.Count > 1)
            {
                List<PointDouble3D> coordinates = new List<PointDouble3D>();
                PointDouble3D referencePoint = new PointDouble3D(0, 0, 0);
                // Seeds every bound of the bounding box with the first segment's radius; the loop
                // then widens the box.
                double diameter = this.wellboreData.AllSegments[0].viewDiameter * Settings.diameterFactor;
                double radius = diameter / 2;

                double minimumX = radius, maximumX = radius, minimumY = radius, maximumY = radius, minimumZ = radius, maximumZ = radius;
                
                // Clears existing meshes so that a repeated call does not stack series. The fixed
                // series indices 0 to 7 depend on starting from an empty list.
                chart.View3D.SurfaceMeshSeries3D.Clear();

                // First pass: computes every segment's center and the bounding box the tube
                // occupies, including its radius.
                for (int i = 0; i < this.wellboreData.AllSegments.Count; i++)
                {
                    diameter = this.wellboreData.AllSegments[i].viewDiameter * Settings.diameterFactor;
                    radius = diameter / 2;
                    // Widens perforated segments in two cases: the segment's end lies inside an
                    // injection interval, or the whole interval lies between the previous
                    // segment's end and this one's. Example: previous end 1995, this end 2015 and
                    // interval 2000 to 2010 matches the second case. The mesh pass repeats the
                    // same rule, and the two must stay identical for the box to fit the drawn
                    // tube.
                    if (i > 0 && i < this.wellboreData.AllSegments.Count)
                    {
                        foreach (WellInjectionPoint ip in this.wellboreData.WellParameters.InjectionPoints)
                        {
                            if (this.wellboreData.AllSegments[i].totalLength >= ip.TopMD && this.wellboreData.AllSegments[i].totalLength <= ip.BottomMD)
                                radius = diameter / 2 * Settings.perforationDiameterFactor;
                            if (this.wellboreData.AllSegments[i - 1].totalLength <= ip.TopMD && this.wellboreData.AllSegments[i - 1].totalLength <= ip.BottomMD
                                && this.wellboreData.AllSegments[i].totalLength >= ip.TopMD && this.wellboreData.AllSegments[i].totalLength >= ip.BottomMD)
                                radius = diameter / 2 * Settings.perforationDiameterFactor;
                        }
                    }
                    // Each center is the previous center plus the segment length along the
                    // direction given by the vertical angle v and horizontal angle h, in radians.
                    // X gains L·cos v·cos h, Z gains L·cos v·sin h, and Y gains L·sin v. Example:
                    // L 100, v 30 degrees, h 0 moves X by 86.6 and Y by 50.
                    PointDouble3D currentCenter = new PointDouble3D();
                    if (i != 0)
                    {
                        currentCenter.X = coordinates[i - 1].X + (this.wellboreData.AllSegments[i].length * Math.Cos(this.wellboreData.AllSegments[i].verticalAngle) * Math.Cos(this.wellboreData.AllSegments[i].horizontalAngle));
                        currentCenter.Z = coordinates[i - 1].Z + (this.wellboreData.AllSegments[i].length * Math.Cos(this.wellboreData.AllSegments[i].verticalAngle) * Math.Sin(this.wellboreData.AllSegments[i].horizontalAngle));
                        currentCenter.Y = coordinates[i - 1].Y + (this.wellboreData.AllSegments[i].length * Math.Sin(this.wellboreData.AllSegments[i].verticalAngle));
                    }
                    else
                    {
                        // The first segment's center is the origin, which is also the Y level the
                        // box always reaches up to.
                        currentCenter.X = 0;
                        currentCenter.Z = 0;
                        currentCenter.Y = 0;
                    }

                    

                    // coordinates[i] pairs with AllSegments[i]; the mesh pass and the caps index
                    // it the same way.
                    coordinates.Add(currentCenter);

                    double tempValue;

                    tempValue = currentCenter.X - radius;
                    if (tempValue < minimumX) minimumX = tempValue;
                    
                    tempValue = currentCenter.X + radius;
                    if (tempValue > maximumX)maximumX = tempValue;                    

                    tempValue = currentCenter.Z - radius;
                    if (tempValue < minimumZ)minimumZ = tempValue;
                    
                    tempValue = currentCenter.Z + radius;
                    if (tempValue > maximumZ)maximumZ = tempValue;


                    tempValue = currentCenter.Y - radius;
                    // The minimum Y is held at 0, so the box always extends up to the first
                    // center's level whatever the radius is.
                    minimumY = 0;
                    

                    tempValue = currentCenter.Y + radius;
                    if (tempValue > maximumY)maximumY = tempValue;
                }
                // Fits the axis box so that all axes share one scale. The largest extent gets 100
                // model units and keeps its data range. Each other dimension gets a size
                // proportional to its extent, unless it is too thin, in which case it is padded.
                var dX = maximumX - minimumX;
                var dZ = maximumZ - minimumZ;
                var dY = maximumY - minimumY;
                var dH = dY;
                var value = 100F;
                var coef = 0.5;
                // X is the longest extent.
                if (dX > dZ && dX > dY)
                {
                    chart.View3D.Dimensions.Width = value;
                    chart.View3D.XAxisPrimary3D.SetRange(minimumX, maximumX);

                    var factor = dZ / dX;
                    // A side thinner than half the longest is drawn at 50 units, and its axis
                    // range is widened equally on both sides to half the longest extent, which
                    // keeps the scale of the longest axis. Example: dX 2000 and dZ 200 give factor
                    // 0.1, newDZ 1000 and delt 400, so the Z range grows by 400 at each end.
                    if (factor > coef)
                    {
                        chart.View3D.Dimensions.Depth = (float)(factor*value); 
                        chart.View3D.ZAxisPrimary3D.SetRange(minimumZ, maximumZ);
                    }
                    else
                    {
                        var newDZ = coef / factor * dZ;
                        var delt = (newDZ - dZ) / 2;
                        chart.View3D.Dimensions.Depth = (float)(0.5 * value);
                        chart.View3D.ZAxisPrimary3D.SetRange(minimumZ - delt, maximumZ + delt);
                    }

                    // Height is not padded when X or Z is the longest extent, so a nearly flat
                    // well gets a thin box.
                    factor = dY / dX;
                    chart.View3D.Dimensions.Height = (float)(factor * value);
                    chart.View3D.YAxisPrimary3D.SetRange(minimumY, maximumY);

                    
                }
                else if (dZ > dX && dZ > dY)
                {
                    chart.View3D.Dimensions.Depth = value;
                    chart.View3D.ZAxisPrimary3D.SetRange(minimumZ, maximumZ);

                    var factor = dX / dZ;
                    if (factor > coef)
                    {
                        chart.View3D.Dimensions.Width = (float)(factor * value);
                        chart.View3D.XAxisPrimary3D.SetRange(minimumX, maximumX);
                    }
                    else
                    {
                        var newDX = coef / factor * dX;
                        var delt = (newDX - dX) / 2;
                        chart.View3D.Dimensions.Width = (float)(0.5 * value);
                        chart.View3D.XAxisPrimary3D.SetRange(minimumX - delt, maximumX + delt);
                    }

                    factor = dY / dZ;
                    chart.View3D.Dimensions.Height = (float)(factor * value);
                    chart.View3D.YAxisPrimary3D.SetRange(minimumY, maximumY);

                }
                else
                {
                    // The remaining cases, including ties between the two largest extents, make Y
                    // the 100-unit axis and may pad both X and Z.
                    chart.View3D.Dimensions.Height = value;
                    chart.View3D.YAxisPrimary3D.SetRange(minimumY, maximumY);

                    {
                        var factor = dX / dY;
                        if (factor > coef)
                        {
                            chart.View3D.Dimensions.Width = (float)(factor * value);
                            chart.View3D.XAxisPrimary3D.SetRange(minimumX, maximumX);
                        }
                        else
                        {
                            var newDX = coef / factor * dX;
                            var delt = (newDX - dX) / 2;
                            chart.View3D.Dimensions.Width = (float)(0.5 * value);
                            chart.View3D.XAxisPrimary3D.SetRange(minimumX - delt, maximumX + delt);
                        }

                        factor = dZ / dY;
                        if (factor > coef )
                        {
                            chart.View3D.Dimensions.Depth = (float)(factor * value);
                            chart.View3D.ZAxisPrimary3D.SetRange(minimumZ, maximumZ);
                        }
                        else
                        {
                            var newDZ = coef / factor * dZ;
                            var delt = (newDZ - dZ) / 2;
                            chart.View3D.Dimensions.Depth = (float)(0.5 * value);
                            chart.View3D.ZAxisPrimary3D.SetRange(minimumZ - delt, maximumZ + delt);
                        }
                    }
                }

                // The reference point is the corner of the axis box, at Y 0, that lies toward the
                // well's end point in both X and Z. Each ring's seam is later aligned to the point
                // farthest from this corner.
                if (coordinates.Count > 0)
                {
                    if (coordinates.Last().X >= 0)
                        referencePoint.X = chart.View3D.XAxisPrimary3D.Maximum;
                    else referencePoint.X = chart.View3D.XAxisPrimary3D.Minimum;
                    if (coordinates.Last().Z >= 0)
                        referencePoint.Z = chart.View3D.ZAxisPrimary3D.Maximum;
                    else referencePoint.Z = chart.View3D.ZAxisPrimary3D.Minimum;
                        referencePoint.Y = 0;
                }
                else
                {
                    referencePoint.X = minimumX + dX / 2;
                    referencePoint.Z = minimumZ + dZ / 2;
                    referencePoint.Y = 0;
                }

                // Light 1 is placed at the reference corner reflected through the vertical axis,
                // at Y 0. Its attenuation is set from the distance to that axis. Example: a light
                // at (-1000, -500) is about 1118 away, giving linear attenuation of about 8.9e-5
                // and quadratic attenuation of one fifth of that.
                chart.View3D.Lights[1].Location.X = (float)-referencePoint.X;
                chart.View3D.Lights[1].Location.Z = (float)-referencePoint.Z;
                chart.View3D.Lights[1].Location.Y = 0;

                var distToCenter = Math.Sqrt(Math.Pow(chart.View3D.Lights[1].Location.X, 2) + Math.Pow(chart.View3D.Lights[1].Location.Z, 2));
                chart.View3D.Lights[1].AttenuationLinear = 0.1 / distToCenter;
                chart.View3D.Lights[1].AttenuationQuadratic = chart.View3D.Lights[1].AttenuationLinear / 5;

                // Series 0, 1 and 2 are the tube, the start cap and the end cap. All three are
                // sized pointsOnCircle by the segment count, though the caps only fill columns 0
                // and 1. The fill comes from each point's own color, which is what SetColor
                // changes.
                for (int i = 0; i < 3; i++)
                {
                    SurfaceMeshSeries3D series = new SurfaceMeshSeries3D(chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);
                    series.FadeAway = 0;
                    series.SetSize(Settings.pointsOnCircle, this.wellboreData.AllSegments.Count);
                    series.Fill = SurfaceFillStyle.FromSurfacePoints;
                    series.WireframeType = SurfaceWireframeType3D.None;
                    series.ContourLineType = ContourLineType3D.None;
                    series.ColorSaturation = 80;
                    
                    chart.View3D.SurfaceMeshSeries3D.Add(series);
                }

                // Wall textures are read from an images folder next to the executing assembly.
                // BitmapFrame.Create throws if a file cannot be read.
                var path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                
                BitmapFrame Image1 = BitmapFrame.Create(new Uri(System.IO.Path.Combine(path,"images", "rocksL.png")));
                BitmapFrame Image2 = BitmapFrame.Create(new Uri(System.IO.Path.Combine(path, "images", "rocksR.png")));
                BitmapFrame Image3 = BitmapFrame.Create(new Uri(System.IO.Path.Combine(path, "images", "rocksB.png")));

                // Series 3 to 7 are flat 2x2 quads on the faces of the axis box: 3 at minimum Z, 4
                // at minimum X, 5 at maximum Z, 6 at maximum X, and 7 at maximum Y, the deep end
                // of the reversed axis. RefreshWalls depends on this order and on corners [0,0]
                // and [1,1] of each quad being diagonal.
                for (int i = 0; i < 5; i++)
                {
                    SurfaceMeshSeries3D series = new SurfaceMeshSeries3D(chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);
                    series.Fill = SurfaceFillStyle.Bitmap;
                    series.WireframeType = SurfaceWireframeType3D.None;
                    series.ContourLineType = ContourLineType3D.None;
                    series.LightedSurface = LightedSurfaceSide.Bottom;
                    series.Material.SpecularPower = 5;
                    series.ColorSaturation = 90;

                    if (i == 0)
                    {
                        series.BitmapFill.Image = Image1;
                        SurfacePoint point1 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Maximum, chart.View3D.YAxisPrimary3D.Maximum, chart.View3D.ZAxisPrimary3D.Minimum, System.Windows.Media.Colors.Red);
                        SurfacePoint point2 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Minimum, chart.View3D.YAxisPrimary3D.Maximum, chart.View3D.ZAxisPrimary3D.Minimum, System.Windows.Media.Colors.Red);
                        SurfacePoint point3 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Maximum, chart.View3D.YAxisPrimary3D.Minimum, chart.View3D.ZAxisPrimary3D.Minimum, System.Windows.Media.Colors.Red);
                        SurfacePoint point4 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Minimum, chart.View3D.YAxisPrimary3D.Minimum, chart.View3D.ZAxisPrimary3D.Minimum, System.Windows.Media.Colors.Red);

                        series.SetSize(2, 2);
                        series.Data[0, 0] = point1;
                        series.Data[0, 1] = point2;
                        series.Data[1, 0] = point3;
                        series.Data[1, 1] = point4;
                    }
                    else if (i == 1)
                    {
                        series.BitmapFill.Image = Image2;
                        SurfacePoint point1 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Minimum, chart.View3D.YAxisPrimary3D.Maximum, chart.View3D.ZAxisPrimary3D.Minimum, System.Windows.Media.Colors.Red);
                        SurfacePoint point2 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Minimum, chart.View3D.YAxisPrimary3D.Maximum, chart.View3D.ZAxisPrimary3D.Maximum, System.Windows.Media.Colors.Red);
                        SurfacePoint point3 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Minimum, chart.View3D.YAxisPrimary3D.Minimum, chart.View3D.ZAxisPrimary3D.Minimum, System.Windows.Media.Colors.Red);
                        SurfacePoint point4 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Minimum, chart.View3D.YAxisPrimary3D.Minimum, chart.View3D.ZAxisPrimary3D.Maximum, System.Windows.Media.Colors.Red);

                        series.SetSize(2, 2);
                        series.Data[0, 0] = point1;
                        series.Data[0, 1] = point2;
                        series.Data[1, 0] = point3;
                        series.Data[1, 1] = point4;
                    }
                    else if (i == 2)
                    {
                        series.BitmapFill.Image = Image1;
                        SurfacePoint point1 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Minimum, chart.View3D.YAxisPrimary3D.Maximum, chart.View3D.ZAxisPrimary3D.Maximum, System.Windows.Media.Colors.Red);
                        SurfacePoint point2 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Maximum, chart.View3D.YAxisPrimary3D.Maximum, chart.View3D.ZAxisPrimary3D.Maximum, System.Windows.Media.Colors.Red);
                        SurfacePoint point3 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Minimum, chart.View3D.YAxisPrimary3D.Minimum, chart.View3D.ZAxisPrimary3D.Maximum, System.Windows.Media.Colors.Red);
                        SurfacePoint point4 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Maximum, chart.View3D.YAxisPrimary3D.Minimum, chart.View3D.ZAxisPrimary3D.Maximum, System.Windows.Media.Colors.Red);

                        series.SetSize(2, 2);
                        series.Data[0, 0] = point1;
                        series.Data[0, 1] = point2;
                        series.Data[1, 0] = point3;
                        series.Data[1, 1] = point4;
                    }
                    else if (i == 3)
                    {
                        series.BitmapFill.Image = Image2;
                        SurfacePoint point1 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Maximum, chart.View3D.YAxisPrimary3D.Maximum, chart.View3D.ZAxisPrimary3D.Maximum, System.Windows.Media.Colors.Red);
                        SurfacePoint point2 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Maximum, chart.View3D.YAxisPrimary3D.Maximum, chart.View3D.ZAxisPrimary3D.Minimum, System.Windows.Media.Colors.Red);
                        SurfacePoint point3 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Maximum, chart.View3D.YAxisPrimary3D.Minimum, chart.View3D.ZAxisPrimary3D.Maximum, System.Windows.Media.Colors.Red);
                        SurfacePoint point4 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Maximum, chart.View3D.YAxisPrimary3D.Minimum, chart.View3D.ZAxisPrimary3D.Minimum, System.Windows.Media.Colors.Red);

                        series.SetSize(2, 2);
                        series.Data[0, 0] = point1;
                        series.Data[0, 1] = point2;
                        series.Data[1, 0] = point3;
                        series.Data[1, 1] = point4;
                    }
                    else if (i == 4)
                    {
                        series.BitmapFill.Image = Image3;
                        SurfacePoint point1 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Minimum, chart.View3D.YAxisPrimary3D.Maximum, chart.View3D.ZAxisPrimary3D.Minimum, System.Windows.Media.Colors.Red);
                        SurfacePoint point2 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Maximum, chart.View3D.YAxisPrimary3D.Maximum, chart.View3D.ZAxisPrimary3D.Minimum, System.Windows.Media.Colors.Red);
                        SurfacePoint point3 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Minimum, chart.View3D.YAxisPrimary3D.Maximum, chart.View3D.ZAxisPrimary3D.Maximum, System.Windows.Media.Colors.Red);
                        SurfacePoint point4 = new SurfacePoint(chart.View3D.XAxisPrimary3D.Maximum, chart.View3D.YAxisPrimary3D.Maximum, chart.View3D.ZAxisPrimary3D.Maximum, System.Windows.Media.Colors.Red);

                        series.SetSize(2, 2);
                        series.Data[0, 0] = point1;
                        series.Data[0, 1] = point2;
                        series.Data[1, 0] = point3;
                        series.Data[1, 1] = point4;
                    }

                    chart.View3D.SurfaceMeshSeries3D.Add(series);
                }

                // Second pass: builds each ring around its center and writes it into the tube
                // column with the same index.
                SurfaceMeshSeries3D volumeSeries = chart.View3D.SurfaceMeshSeries3D[0];
                SurfaceMeshSeries3D startSeries = chart.View3D.SurfaceMeshSeries3D[1];
                SurfaceMeshSeries3D endSeries = chart.View3D.SurfaceMeshSeries3D[2];
                SurfacePoint[] lastPoints = null;

                for (int i = 0; i < this.wellboreData.AllSegments.Count; i++)
                {
                    diameter = this.wellboreData.AllSegments[i].viewDiameter * Settings.diameterFactor;
                    radius = diameter / 2;
                    if (i > 0 && i < this.wellboreData.AllSegments.Count)
                    {
                        foreach (WellInjectionPoint ip in this.wellboreData.WellParameters.InjectionPoints)
                        {
                            if (this.wellboreData.AllSegments[i].totalLength >= ip.TopMD && this.wellboreData.AllSegments[i].totalLength <= ip.BottomMD)
                                radius = diameter / 2 * Settings.perforationDiameterFactor;
                            if (this.wellboreData.AllSegments[i - 1].totalLength <= ip.TopMD && this.wellboreData.AllSegments[i - 1].totalLength <= ip.BottomMD
                                && this.wellboreData.AllSegments[i].totalLength >= ip.TopMD && this.wellboreData.AllSegments[i].totalLength >= ip.BottomMD)
                                radius = diameter / 2 * Settings.perforationDiameterFactor;
                        }
                    }

                    // The previous ring is passed in so the new ring is rotated and oriented to
                    // match it, which keeps the mesh from twisting between rows. The first segment
                    // uses the origin as its previous center.
                    SurfacePoint[] point = null;
                    if (i == 0)
                        point = CalculateCirclePoints(wellboreData.AllSegments[i], coordinates[i], new PointDouble3D(0,0,0), lastPoints, radius, referencePoint);
                    else
                        point = CalculateCirclePoints(wellboreData.AllSegments[i], coordinates[i], coordinates[i - 1], lastPoints, radius, referencePoint);
                    for (int j = 0; j < point.Length; j++)
                    {
                        // The start cap pairs the first ring (column 0) with its center repeated
                        // in every entry of column 1, which closes the tube opening as a disk. The
                        // end cap does the same with the last ring.
                        if (i == 0)
                        {
                            SurfacePoint tempPoint = new SurfacePoint(point[j].X, point[j].Y, point[j].Z, point[j].Color);
                            startSeries.Data[j, 0] = tempPoint;
                            SurfacePoint tempPoint1 = new SurfacePoint(coordinates[i].X, coordinates[i].Y, coordinates[i].Z, point[j].Color);
                            startSeries.Data[j, 1] = tempPoint1;
                        }

                        volumeSeries.Data[j, i] = point[j];

                        if (i == this.wellboreData.AllSegments.Count - 1)
                        {
                            SurfacePoint tempPoint2 = new SurfacePoint(point[j].X, point[j].Y, point[j].Z, point[j].Color);
                            endSeries.Data[j, 0] = tempPoint2;
                            SurfacePoint tempPoint3 = new SurfacePoint(coordinates[i].X, coordinates[i].Y, coordinates[i].Z, point[j].Color);
                            endSeries.Data[j, 1] = tempPoint3;
                        }
                    }

                    lastPoints = point;
                    // Segments with an index greater than ActiveSegments.Count come out brown
                    // here, because SetColor replaces the passed color for them.
                    SetColor(i, Settings.defaultWellColor);
                }

                if (this.wellboreData.AllSegments.Count>0)
                {
                    // Turns the camera to the last segment's azimuth minus 90 degrees and moves it
                    // 30 units closer than the library placed it. Both values are saved for the
                    // double-click reset.
                    defaultCameraAngle = this.wellboreData.AllSegments.Last().wellDeviationDataPoint.azi-90;
                    chart.View3D.Camera.RotationY = defaultCameraAngle;
                    defaultViewDistance = chart.View3D.Camera.ViewDistance - 30;
                    chart.View3D.Camera.ViewDistance = defaultViewDistance;
                    
                }
                RefreshWalls();

                // The secondary mouse button pans the view.
                chart.View3D.ZoomPanOptions.DeviceSecondaryButtonAction = UserInteractiveDeviceButtonAction3D.Pan;

                //Clear target axis for camera control events...
                chart.View3D.Camera.Target.X = 0;
                chart.View3D.Camera.Target.Z = 0;
                chart.View3D.Camera.Target.Y = -5;

                chart.EndUpdate();


                // Asks the timer to run RefreshWalls again on its next tick, so wall visibility is
                // checked once more after this batched update has been applied.
                refreshWalls = true;
            }
        }

        /// <summary>
        /// Restores the saved camera and target, then redraws immediately instead of waiting for
        /// the timer.
        /// </summary>
        private void chart_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            chart.View3D.Camera.RotationY = defaultCameraAngle;
            chart.View3D.Camera.ViewDistance = defaultViewDistance;

            //Clear target axis for camera control events...
            chart.View3D.Camera.Target.X = 0;
            chart.View3D.Camera.Target.Z = 0;
            chart.View3D.Camera.Target.Y = -5;

            RefreshViewNow();
        }

        /// <summary>
        /// Clamps the view distance to the range 130 to 300 through the view passed in. Walls are
        /// then re-evaluated for the new angle.
        /// </summary>
        private void View3D_CameraViewChanged(Camera3D newCameraViewPoint, View3D view, LightningChartLib.WPF.Charting.LightningChart chart)
        {            
            if (newCameraViewPoint.ViewDistance < 130) view.Camera.ViewDistance = 130;
            if (newCameraViewPoint.ViewDistance > 300) view.Camera.ViewDistance = 300;
            RefreshWalls();

            if (this.mouseEvent != null)
            {
                this.mouseEvent.Handled = true;
                this.mouseEvent = null;
            }

        }

        /// <summary>
        /// Shows a wall only when its diagonal corners keep a left-to-right order on screen. That
        /// order flips when rotation about Y carries the camera to the other side of the wall's
        /// plane. In Work mode only indices 3 to Count-2 are tested, so the floor (the last series)
        /// is left as it is. Preview hides every series from index 3 on.
        /// </summary>
        private void RefreshWalls()
        {
            if (chart.View3D.SurfaceMeshSeries3D.Count > 3)
            {
                if (viewMode == ViewModes.Work)
                {

                for (int i = 3; i < chart.View3D.SurfaceMeshSeries3D.Count - 1; i++)
                {
                    PointInt point = chart.View3D.ConvertSeriesValueToScreenCoord(chart.View3D.SurfaceMeshSeries3D[i], chart.View3D.SurfaceMeshSeries3D[i].Data[0, 0].X, chart.View3D.SurfaceMeshSeries3D[i].Data[0, 0].Y, chart.View3D.SurfaceMeshSeries3D[i].Data[0, 0].Z);
                    if (chart.View3D.ConvertSeriesValueToScreenCoord(chart.View3D.SurfaceMeshSeries3D[i], chart.View3D.SurfaceMeshSeries3D[i].Data[1, 1].X, chart.View3D.SurfaceMeshSeries3D[i].Data[1, 1].Y, chart.View3D.SurfaceMeshSeries3D[i].Data[1, 1].Z).X > point.X)
                        chart.View3D.SurfaceMeshSeries3D[i].Visible = true;
                    else chart.View3D.SurfaceMeshSeries3D[i].Visible = false;
                }
                }
                else
                {
                    for (int i = 3; i < chart.View3D.SurfaceMeshSeries3D.Count ; i++)
                    {
                        chart.View3D.SurfaceMeshSeries3D[i].Visible = false;
                    }
                }
            }
        }

        /// <summary>
        /// Rotates a closed ring, whose last entry repeats its first, left by pos places. Each step
        /// drops the first entry and closes the ring again with the new first entry. Example:
        /// [a,b,c,a] shifted once becomes [b,c,a,b].
        /// </summary>
        private SurfacePoint[] ShiftPointsLeft(SurfacePoint[] array, int pos)
        {
            for (int i = 0; i < pos; i++)
            {
                SurfacePoint[] newPoints = new SurfacePoint[array.Length];

                Array.Copy(array, 1, newPoints, 0, array.Length - 1);

                newPoints[array.Length - 1] = newPoints[0];
                array = newPoints;
            }
            return array;
        }

        /// <summary>
        /// Length of an (x, z) vector in the horizontal plane.
        /// </summary>
        private double Lenght(double x, double z)
        {
            return Math.Sqrt(Math.Pow(x, 2) + Math.Pow(z, 2));
        }

        private double Lenght(SurfacePoint point, PointDouble3D referencePoint)
        {
            return Math.Sqrt(Math.Pow(point.X - referencePoint.X, 2) + Math.Pow(point.Z - referencePoint.Z, 2) + Math.Pow(point.Y - referencePoint.Y, 2));
        }

        private double Lenght(SurfacePoint point, SurfacePoint referencePoint)
        {
            return Math.Sqrt(Math.Pow(point.X - referencePoint.X, 2) + Math.Pow(point.Z - referencePoint.Z, 2) + Math.Pow(point.Y - referencePoint.Y, 2));
        }

        /// <summary>
        /// Builds a ring-sized array from the axis box corners at the given center's height. The
        /// first five entries walk the four corners and return to the starting corner.
        /// </summary>
        private SurfacePoint[] CalculateRectanglePoints(PointDouble3D currentCenter)
        {
            SurfacePoint[] surfacePoints = new SurfacePoint[Settings.pointsOnCircle];
            surfacePoints[0] = new SurfacePoint() { X = chart.View3D.XAxisPrimary3D.Minimum, Z = chart.View3D.ZAxisPrimary3D.Minimum, Y = currentCenter.Y };

            surfacePoints[1] = new SurfacePoint() { X = chart.View3D.XAxisPrimary3D.Maximum, Z = chart.View3D.ZAxisPrimary3D.Minimum, Y = currentCenter.Y };

            surfacePoints[2] = new SurfacePoint() { X = chart.View3D.XAxisPrimary3D.Maximum, Z = chart.View3D.ZAxisPrimary3D.Maximum, Y = currentCenter.Y };

            surfacePoints[3] = new SurfacePoint() { X = chart.View3D.XAxisPrimary3D.Minimum, Z = chart.View3D.ZAxisPrimary3D.Maximum, Y = currentCenter.Y };

            surfacePoints[4] = new SurfacePoint() { X = chart.View3D.XAxisPrimary3D.Minimum, Z = chart.View3D.ZAxisPrimary3D.Minimum, Y = currentCenter.Y };

            for (int i = 5; i < Settings.pointsOnCircle; i++)
            {
                surfacePoints[3] = new SurfacePoint() { X = surfacePoints[3].X, Z = surfacePoints[3].Z, Y = 0 };
            }
            return surfacePoints;

        }

        /// <summary>
        /// Returns a closed ring of pointsOnCircle entries (last equals first) with radius
        /// viewRadius around currentCenter. Nearly vertical segments and segments centered at Y 0
        /// get a plain circle in the X-Z plane; other segments get a ring in the plane across the
        /// segment, solved height by height. The ring is then rotated to start at the point
        /// farthest from referencePoint and, when a previous ring is given, reversed if needed so
        /// both rings run in the same direction.
        /// </summary>
        private SurfacePoint[] CalculateCirclePoints(WellboreData.WellSegment currentSegment, PointDouble3D currentCenter, PointDouble3D previousCenter, SurfacePoint[] previousCirclePoints, double viewRadius, PointDouble3D referencePoint)
        {
            SurfacePoint[] surfacePoints = new SurfacePoint[Settings.pointsOnCircle];

            // isFlat stays 0, giving the plain X-Z circle, when the center is at Y 0 or the
            // vertical angle lies within 0.01π (about 1.8 degrees) of π/2, or of 3π/2 when the
            // angle is π or more. Any other angle sets it to 1.
            int isFlat = 0;
            if(currentCenter.Y != 0)
            {
                double rMin = 0;
                double rMax = 0;
                double percent = 0.01;
                if(currentSegment.verticalAngle < Math.PI)
                {
                    rMin = Math.PI * (0.5 - percent);
                    rMax = Math.PI * (0.5 + percent);
                }
                else
                {
                    rMin = Math.PI * (1.5 - percent);
                    rMax = Math.PI * (1.5 + percent);
                }
                if (currentSegment.verticalAngle < rMin || currentSegment.verticalAngle > rMax) { isFlat = 1; }
            }

            if (isFlat == 0)
            {
                // Evenly spaced angles over pointsOnCircle - 1 distinct points: with 15 entries,
                // that is 14 points 25.7 degrees apart. The Cos(0) and Sin(0) factors leave a flat
                // circle at the center's height.
                var intervalAngle = (2 * Math.PI) / (Settings.pointsOnCircle - 1);
                for (int i = 0; i < Settings.pointsOnCircle - 1; i++)
                {

                    surfacePoints[i] = new SurfacePoint();
                    double currentAngle = (i) * intervalAngle;
                    surfacePoints[i].X = currentCenter.X + viewRadius * Math.Cos(0) * Math.Cos(currentAngle);
                    surfacePoints[i].Z = currentCenter.Z + viewRadius * Math.Cos(0) * Math.Sin(currentAngle);
                    surfacePoints[i].Y = currentCenter.Y + viewRadius * Math.Sin(0);
                }

                // Closes the ring by repeating the first point.
                surfacePoints[Settings.pointsOnCircle - 1] = surfacePoints[0];
            }
            else
            {
                // ex is the divisor for lineA and lineB, so a zero X difference is nudged by
                // 0.001; a zero Z difference gets the same nudge.
                if(currentCenter.X==previousCenter.X) currentCenter.X+=0.001;
                if (currentCenter.Z == previousCenter.Z) currentCenter.Z += 0.001;
                // hip and epsilon give the ring's vertical extent relative to its center.
                // hip·sin(v∓ε) minus the rise L·sin v reduces to ∓r·cos v. Example: r 75 and v 30
                // degrees give Min about -65 and Max about +65.
                double hip = Math.Sqrt(Math.Pow(currentSegment.length, 2) + Math.Pow(viewRadius, 2));
                double epsilon = Math.Atan(viewRadius / currentSegment.length);

                double Min = hip * Math.Sin(currentSegment.verticalAngle - epsilon) - (currentCenter.Y - previousCenter.Y);
                double Max = hip * Math.Sin(currentSegment.verticalAngle + epsilon) - (currentCenter.Y - previousCenter.Y);
                double length = Max - Min;

                // (ex, ey, ez) is the segment direction, in X, Z, Y order. Ring points satisfy
                // ex·x + ey·z + ez·y = 0, so x = lineA·y + lineB·z, where y is the height offset
                // and z the Z offset.
                double ex = (currentCenter.X - previousCenter.X);
                double ey = (currentCenter.Z - previousCenter.Z);
                double ez = (currentCenter.Y - previousCenter.Y);
                double lineA = -ez / ex;
                double lineB = -ey / ex;
 
                // Half the ring plus the middle point: 8 heights for 15 entries, stepped evenly
                // from Min to Max.
                int pointCount = (Settings.pointsOnCircle + 1)/2;

                double interval = length / (pointCount - 1);
                double currentY = Min;
                for (int i = 0; i < pointCount; i++)
                {
                    // Substituting x into x² + y² + z² = r² gives (lineB²+1)z² + 2·lineA·lineB·y·z
                    // + (lineA²+1)y² − r² = 0; insideSqrt is its discriminant. At the first and
                    // last heights, and whenever it is negative, it is set to 0 so both roots meet
                    // at one tangent point.
                    double insideSqrt = Math.Pow(2 * lineA * lineB * currentY, 2) - 4 * (Math.Pow(lineB, 2) + 1) * (Math.Pow(currentY, 2) * (Math.Pow(lineA, 2) + 1) - Math.Pow(viewRadius, 2));
                    if( (i == 0 || i == pointCount - 1) || insideSqrt < 0) insideSqrt = 0;

                    // y1 and y2 are the two Z offsets at this height. y1 fills indices upward from
                    // 0 and y2 fills indices downward from the end, so the array walks one side of
                    // the ring and back along the other. The middle index is written twice, and
                    // the y2 value wins. Index 0 and the last index coincide because the
                    // discriminant is 0 there.
                    double y1 = (-2 * lineA * lineB * currentY - Math.Sqrt(insideSqrt)) / (2 * (Math.Pow(lineB, 2) + 1));
                    double y2 = (-2 * lineA * lineB * currentY + Math.Sqrt(insideSqrt)) / (2 * (Math.Pow(lineB, 2) + 1));

                    {
                        SurfacePoint tempPoint = new SurfacePoint();
                        tempPoint.Z = y1 + currentCenter.Z;
                        tempPoint.X = lineA * currentY + lineB * y1 + currentCenter.X;
                        tempPoint.Y = currentY + currentCenter.Y;
                        surfacePoints[i] = tempPoint;
                    }

                    {
                        SurfacePoint tempPoint = new SurfacePoint();
                        tempPoint.Z = y2 + currentCenter.Z;
                        tempPoint.X = lineA * currentY + lineB * y2 + currentCenter.X;
                        tempPoint.Y = currentY + currentCenter.Y;
                        surfacePoints[Settings.pointsOnCircle - i - 1] = tempPoint;
                    }

                    currentY += interval;
                }
            }
            // Finds the point farthest from referencePoint. Because of >=, later indices win ties:
            // when point 0 is farthest, its closing duplicate at the end is chosen, and shifting a
            // 15-entry ring by 14 places brings it back to its starting order.
            int referencePointIndex = 0;
            for (int i = 1; i < surfacePoints.Length; i++)
            {
                if (Lenght(surfacePoints[i], referencePoint) >= Lenght(surfacePoints[referencePointIndex], referencePoint)) referencePointIndex = i;
            }
            SurfacePoint[] shifted = null;
            if (referencePointIndex == 0) shifted = surfacePoints;
            else shifted = ShiftPointsLeft(surfacePoints, referencePointIndex);

            // Matches orientation to the previous ring by comparing the points at the quarter and
            // three-quarter positions (indices 3 and 11 for 15 entries), paired directly and
            // crossed. If the crossed pairing is shorter, the rings run in opposite directions and
            // this ring is reversed. Reversal keeps the ring closed and keeps the farthest point
            // at both ends.
            if (previousCirclePoints != null)
            {
                SurfacePoint current1 = shifted[(int)(shifted.Length * 0.25)];
                SurfacePoint current2 = shifted[(int)(shifted.Length * 0.75)];
                SurfacePoint previous1 = previousCirclePoints[(int)(previousCirclePoints.Length * 0.25)];
                SurfacePoint previous2 = previousCirclePoints[(int)(previousCirclePoints.Length * 0.75)];

                double lenghtCurrentToPrevious1 = Lenght(current1, previous1);
                double lenghtCurrentToPrevious2 = Lenght(current2, previous2);
                double lenghtCurrentToPrevious1B = Lenght(current1, previous2);
                double lenghtCurrentToPrevious2B = Lenght(current2, previous1);


                if (lenghtCurrentToPrevious1 + lenghtCurrentToPrevious2 > lenghtCurrentToPrevious1B + lenghtCurrentToPrevious2B)
                    Array.Reverse(shifted);
            }



            return shifted;
        }

        /// <summary>
        /// Recolors one segment's ring in the tube, plus the start or end cap when the segment is
        /// first or last, and reports per series whether anything changed. Callers must call
        /// InvalidateData on the flagged series for the change to show. Only point [0, segmentNr]
        /// is compared, so a ring is assumed to be one color throughout.
        /// </summary>
        public bool[] SetColor(int segmentNr, System.Windows.Media.Color color)
        {
            bool[] changedSeries = new bool[chart.View3D.SurfaceMeshSeries3D.Count];
            // Any index greater than ActiveSegments.Count is drawn brown, whatever color is
            // passed.
            if (segmentNr > wellboreData.ActiveSegments.Count) color = System.Windows.Media.Colors.Brown;
            // Does nothing until the tube and both caps exist.
            if (chart.View3D.SurfaceMeshSeries3D.Count >= 3)
            {
                if (segmentNr < chart.View3D.SurfaceMeshSeries3D[0].SizeZ)
                {
                    if (chart.View3D.SurfaceMeshSeries3D[0].Data[0, segmentNr].Color != color)
                    {
                        changedSeries[0] = true;
                        for (int i = 0; i < chart.View3D.SurfaceMeshSeries3D[0].SizeX; i++)
                        {
                            chart.View3D.SurfaceMeshSeries3D[0].Data[i, segmentNr].Color = color;
                        }
                    }
                }
                // For the first segment, both the ring column and the center column of the start
                // cap take the color.
                if (segmentNr == 0 && chart.View3D.SurfaceMeshSeries3D[1].SizeZ >= 2)
                {
                    if (chart.View3D.SurfaceMeshSeries3D[1].Data[0, 0].Color != color)
                    {
                        changedSeries[1] = true;
                        for (int i = 0; i < chart.View3D.SurfaceMeshSeries3D[1].SizeX; i++)
                        {
                            chart.View3D.SurfaceMeshSeries3D[1].Data[i, 0].Color = color;
                            chart.View3D.SurfaceMeshSeries3D[1].Data[i, 1].Color = color;
                        }
                    }
                }
                // The last tube column also colors the end cap.
                if (segmentNr == chart.View3D.SurfaceMeshSeries3D[0].SizeZ - 1 && chart.View3D.SurfaceMeshSeries3D[2].SizeZ >= 2)
                {

                    if (chart.View3D.SurfaceMeshSeries3D[2].Data[0, 0].Color != color)
                    {
                        changedSeries[2] = true;
                        for (int i = 0; i < chart.View3D.SurfaceMeshSeries3D[2].SizeX; i++)
                        {
                            chart.View3D.SurfaceMeshSeries3D[2].Data[i, 0].Color = color;
                            chart.View3D.SurfaceMeshSeries3D[2].Data[i, 1].Color = color;
                        }
                    }

                }
            }

            return changedSeries;
        }
        
        /// <summary>
        /// Redraws at once, bypassing the timer.
        /// </summary>
        public void RefreshViewNow()
        {
            RefreshViewIntern();
        }
        /// <summary>
        /// Requests a redraw on the next timer tick; repeated calls before then collapse into one.
        /// </summary>
        public void RefreshView()
        {
            refreshViewFlag = true;
        }

        /// <summary>
        /// Sets or cancels the pending redraw request.
        /// </summary>
        public void RefreshView(bool refresh)
        {
            refreshViewFlag = refresh;
        }

        public void RefreshViewStop()
        {
            refreshViewFlag = false;
        }

        /// <summary>
        /// Recolors updated segments, rebuilds depth and stage annotations, refreshes the legends,
        /// invalidates only the series SetColor changed, and then raises viewRefreshed.
        /// ActiveSegments must not be empty, because Last() throws on an empty sequence.
        /// </summary>
        private void RefreshViewIntern()
        {

        
            if (chart == null) return;
            if (chart.View3D.SurfaceMeshSeries3D.Count < 1) return;
            bool[] hasSeriesChanged = new bool[chart.View3D.SurfaceMeshSeries3D.Count];
            bool[] changedSeries = null;

            double totalLength = wellboreData.ActiveSegments.Last().totalLength;
            // Spacing of annotations along measured depth. Example: a total of 3000 with 3
            // annotations gives 1500.
            double interval = totalLength / (Settings.numberOfAnnotations - 1);

            int annotationCounter = 0;
            double currentPosition = 0;
            // In BHP mode, stage markers are removed first and added again after the loop, so they
            // follow the current stage positions.
            if (mode == MainWindow.Modes.BHP) ClearStageAnnotations();
            for (int i = 0; i < wellboreData.ActiveSegments.Count; i++)
            {
                

                if (wellboreData.ActiveSegments[i].record != null && wellboreData.ActiveSegments[i].record.concentrations != null)
                {
                    // Only segments flagged as updated are recolored. The flag is cleared so later
                    // refreshes skip the segment until it is set again.
                    if(wellboreData.ActiveSegments[i].isUpdated)
                    {
                        wellboreData.ActiveSegments[i].isUpdated = false;
                        // Skips records whose concentrations array is too short for the active
                        // index.
                        if (wellboreData.ActiveSegments[i].record.concentrations.Length > Settings.activeConcentration)
                        {
                            // Silver remains when there are no legends, and for initial fluid when
                            // coloring by stage.
                            System.Windows.Media.Color color = System.Windows.Media.Colors.Silver;
                            if (ucColorRectangles != null)
                            {
                                // Stage coloring picks legend entry StepNumber - 1; otherwise the
                                // legend maps the active concentration value to a color.
                                if (mode == MainWindow.Modes.BHP && ldData.bottomHoleSettings.ColorsBasedOnStageNumber)
                                {
                                    if (!wellboreData.ActiveSegments[i].record.IsInitialFluid)
                                        color = ucColorRectangles[Settings.activeConcentration].GetColor(wellboreData.ActiveSegments[i].record.stage.StepNumber - 1);
                                }
                                else
                                    color = ucColorRectangles[Settings.activeConcentration].GetColor(wellboreData.ActiveSegments[i].record.concentrations[Settings.activeConcentration]);                                
                            }
                            changedSeries = SetColor(i, color);
                            for (int j = 0; j < changedSeries.Length; j++)
                            {
                                if (changedSeries[j]) hasSeriesChanged[j] = true;
                            }
                        }
                    }
                }
                // The first and last segments always get an annotation. Between them, the first
                // segment reaching each next multiple of the spacing gets one, but only while the
                // counter is not numberOfAnnotations - 1, which keeps the last slot for the final
                // segment. Example with total 3000 and 3 annotations: segment 0, the first segment
                // at or past 1500, and the last segment.
                if (ldData.bottomHoleSettings.ShowAnnotation )
                {
                    if (i == 0 || i == wellboreData.ActiveSegments.Count - 1)
                    {
                        // An existing annotation for the segment only gets new text, so
                        // annotations placed on earlier refreshes stay until the annotations are
                        // cleared.
                        AddOrUpdateAnnotation(wellboreData.ActiveSegments[i]);
                        annotationCounter++;
                        currentPosition += interval;
                    }
                    else if (wellboreData.ActiveSegments[i].totalLength >= currentPosition)
                    {
                        if(annotationCounter != Settings.numberOfAnnotations-1)
                        {
                            AddOrUpdateAnnotation(wellboreData.ActiveSegments[i]);
                            annotationCounter++;
                            currentPosition += interval;
                        }
                    }
                }
            }

            if (mode == MainWindow.Modes.BHP)
            {                
              AddStagesAnnotations();
            }            

            // Turning annotations off removes all of them, including stage, well info and zone
            // labels.
            if (!ldData.bottomHoleSettings.ShowAnnotation)
                ClearAnnotation();

            if (ucColorRectangles != null)
                for (int i = 0; i < ucColorRectangles.Length; i++)
                {
                    ucColorRectangles[i].Refresh(wellboreData, i);                    
                }

            if (hasSeriesChanged != null)
            {
                for (int i = 0; i < chart.View3D.SurfaceMeshSeries3D.Count; i++)
                {
                    if (hasSeriesChanged[i]) chart.View3D.SurfaceMeshSeries3D[i].InvalidateData();
                }
            }

            // Relies on the constructor's subscription to keep the event non-null.
            viewRefreshed.Invoke(wellboreData);
        }


        /// <summary>
        /// Walks from the last active segment back to the first and marks the first segment met in
        /// each run of the same stage step. A step that reappears after another step gets a new
        /// marker: steps 3,3,2,2,3 read in that order give markers on the first 3, the first 2 and
        /// the later 3. Skips segments with no previous segment or no stage, initial fluid, and
        /// steps of 0 or less.
        /// </summary>
        private void AddStagesAnnotations()
        {
            if (mode == MainWindow.Modes.BHP)
            {
                int  counter = -1;

                for (int i = wellboreData.ActiveSegments.Count-1; i >= 0; i--)
                {
                    bool pass = false;
                    if (wellboreData.ActiveSegments[i].record != null)
                    {
                        if (wellboreData.ActiveSegments[i].previousSegment!=null)
                        {
                            if (wellboreData.ActiveSegments[i].record.stage != null)
                            {
                                if (!wellboreData.ActiveSegments[i].record.IsInitialFluid)
                                {
                                    if (wellboreData.ActiveSegments[i].record.stage.StepNumber != counter && wellboreData.ActiveSegments[i].record.stage.StepNumber > 0)
                                    {
                                        pass = true;
                                        counter = wellboreData.ActiveSegments[i].record.stage.StepNumber;
                                    }
                                }
                            }
                        }
                    }

                    if (pass)
                    {
                        if (wellboreData.ActiveSegments[i].record != null)
                        {
                            AddStageAnnotation(wellboreData.ActiveSegments[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a round badge, 26 by 26 screen pixels, showing the stage step number at the
        /// segment's ring center. ClearStageAnnotations removes these badges by their "Stage" tag
        /// prefix.
        /// </summary>
        private void AddStageAnnotation(WellboreData.WellSegment segment)
        {
            if (segment.record == null) return;
            if (segment.record.concentrations == null) return;

            Annotation3D annotation = new LightningChartLib.WPF.Charting.Annotations.Annotation3D(chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);           
            annotation.TextStyle.Font = new LightningChartLib.WPF.Charting.WpfFont(System.Drawing.FontFamily.GenericMonospace, 9, System.Drawing.FontStyle.Regular);
            annotation.Tag = "Stage" + segment.id.ToString();
            annotation.Style = AnnotationStyle.Ellipse;
            annotation.Shadow.Visible = false;
            annotation.TextStyle.Font.Size = 14;

            
            // Type and style must both be set before any color is read, because AnnotationStyles
            // derives a single shared index from them.
            AnnotationStyles.AnnotationType = AnnotationStyles.AnnotationTypes.Stage;
            AnnotationStyles.Style = ldData.colorTheme;
            annotation.Fill.Color = AnnotationStyles.FillColor;
            annotation.Fill.GradientColor = AnnotationStyles.FillGradientColor;
            annotation.TextStyle.Color = AnnotationStyles.TextStyleColor;
            annotation.BorderLineStyle.Color = AnnotationStyles.BorderLineStyleColor;
            annotation.TextStyle.Font.Bold = AnnotationStyles.TextStyleFontBold;
            
           
            annotation.BorderLineStyle.Width = 1;
            annotation.AllowTargetMove = false;
            annotation.AllowResize = false;
            annotation.AllowAnchorAdjust = false;
            annotation.AllowRotate = false;

            annotation.TargetCrosshairLineStyle.Color = Colors.Transparent;
            annotation.AllowUserInteraction = false;
            annotation.AllowDragging = false;
            annotation.Sizing = Annotation3DSizing.ScreenCoordinates;
            annotation.SizeScreenCoords.Width = 26;
            annotation.SizeScreenCoords.Height = 26;

            annotation.LocationCoordinateSystem = CoordinateSystem.RelativeCoordinatesToTarget;
            annotation.Anchor.X = 0.5;
            annotation.Anchor.Y = 0.5;
            PointDoubleXYZ point = new PointDoubleXYZ();
            

            if (chart.View3D.SurfaceMeshSeries3D.Count >= 1)
            {
                if (segment.id < chart.View3D.SurfaceMeshSeries3D[0].SizeZ)
                {
                    // Indices 0 and (SizeX-1)/2 are opposite points of the ring (0 and 7 for 15
                    // entries), so their midpoint is the ring's center. Columns are indexed by
                    // segment.id, which therefore has to match the segment's position in
                    // AllSegments.
                    int half = (chart.View3D.SurfaceMeshSeries3D[0].SizeX - 1) / 2;

                    point.X = ((chart.View3D.SurfaceMeshSeries3D[0].Data[half, segment.id].X - chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].X)/2) + chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].X;
                    point.Z = ((chart.View3D.SurfaceMeshSeries3D[0].Data[half, segment.id].Z - chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Z) / 2) + chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Z;
                    point.Y = ((chart.View3D.SurfaceMeshSeries3D[0].Data[half, segment.id].Y - chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Y) / 2) + chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Y;
                }
            }

            annotation.LocationAxisValues = point;            
            annotation.Visible = true;
            annotation.Text = segment.record.stage.StepNumber.ToString();
            ((System.Collections.Generic.List<LightningChartLib.WPF.Charting.Annotations.Annotation3D>)chart.View3D.Annotations).Add(annotation);
        }


        /// <summary>
        /// Rebuilds annotations only when some are currently present.
        /// </summary>
        public void UpdateAnnotations()
        {
            if (((System.Collections.Generic.List<LightningChartLib.WPF.Charting.Annotations.Annotation3D>)chart.View3D.Annotations).Count > 0) UpdateAllAnnotations();
        }

        /// <summary>
        /// Clears every annotation, then adds depth annotations again and, in BHP mode, the stage
        /// markers. Returns with nothing shown when annotations are turned off.
        /// </summary>
        private void UpdateAllAnnotations()
        {
            if ( wellboreData.ActiveSegments.Count == 0) return;
            ClearAnnotation();


            
            if (!ldData.bottomHoleSettings.ShowAnnotation) return;
            double totalLength = wellboreData.ActiveSegments.Last().totalLength;
            double interval = totalLength / (Settings.numberOfAnnotations - 1);

            int annotationCounter = 0;
            double currentPosition = 0;
            // Same placement rule as in RefreshViewIntern. Keep the two loops identical so both
            // refresh paths label the same segments.
            for (int i = 0; i < wellboreData.ActiveSegments.Count; i++)
            {
                if (i == 0 || i == wellboreData.ActiveSegments.Count - 1)
                {
                    AddOrUpdateAnnotation(wellboreData.ActiveSegments[i]);
                    annotationCounter++;
                    currentPosition += interval;
                }
                else if (wellboreData.ActiveSegments[i].totalLength >= currentPosition)
                {
                    if (annotationCounter != Settings.numberOfAnnotations - 1)
                    {
                        AddOrUpdateAnnotation(wellboreData.ActiveSegments[i]);                        
                        annotationCounter++;
                        currentPosition += interval;
                    }
                }
            }

            AddStagesAnnotations();
        }

        /// <summary>
        /// If an annotation tagged for this segment exists, updates its text and keeps its
        /// position; otherwise creates an arrow label pointing at the segment's ring center.
        /// Segments without a record or concentrations get nothing.
        /// </summary>
        private void AddOrUpdateAnnotation(WellboreData.WellSegment segment)
        {           
            if (segment.record == null) return;
            if (segment.record.concentrations == null) return;

            // A tag match only rewrites the text; the target and offsets keep the values they were
            // created with.
            foreach (Annotation3D anno in chart.View3D.Annotations) {
                if (anno.Tag.ToString() == "Annotation" + segment.id.ToString()) {
                    anno.Text = GetAnnotationText(segment);
                    return;
                }
            }


            Annotation3D annotation = new LightningChartLib.WPF.Charting.Annotations.Annotation3D(chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);            
            annotation.TextStyle.Font = new LightningChartLib.WPF.Charting.WpfFont(System.Drawing.FontFamily.GenericMonospace, 14, System.Drawing.FontStyle.Regular);
            annotation.Tag = "Annotation" + segment.id.ToString();
            annotation.Style = AnnotationStyle.RectangleArrow;
            annotation.Shadow.Visible = false;
            annotation.TextStyle.Font.Size = 14;

            AnnotationStyles.AnnotationType = AnnotationStyles.AnnotationTypes.Annotation;
            AnnotationStyles.Style = ldData.colorTheme;

            annotation.Fill.Color = AnnotationStyles.FillColor;
            annotation.Fill.GradientColor = AnnotationStyles.FillGradientColor;
            annotation.TextStyle.Color = AnnotationStyles.TextStyleColor;
            annotation.BorderLineStyle.Color = AnnotationStyles.BorderLineStyleColor;
            annotation.TextStyle.Font.Bold = AnnotationStyles.TextStyleFontBold;
            annotation.ArrowLineStyle.Color = AnnotationStyles.ArrowLineStyleColor;

            annotation.BorderLineStyle.Width = 1;
            annotation.AllowTargetMove = false;
            annotation.AllowResize = false;
            annotation.AllowAnchorAdjust = false;
            annotation.AllowRotate = false;
            annotation.Shadow.Visible = false;

            annotation.TargetCrosshairLineStyle.Color = Colors.Transparent;
            annotation.Sizing = Annotation3DSizing.Automatic;

            annotation.LocationCoordinateSystem = CoordinateSystem.AxisValues;
            annotation.LocationRelativeOffset.X = 50;
            // The first annotation added to an empty collection is offset by 50 in Y as well as in
            // X; later ones are offset only in X.
            if (((System.Collections.Generic.List<LightningChartLib.WPF.Charting.Annotations.Annotation3D>)chart.View3D.Annotations).Count == 0)
                annotation.LocationRelativeOffset.Y = 50; 
            else
                annotation.LocationRelativeOffset.Y = 00;
            annotation.Anchor.X = 0;

            PointDoubleXYZ point = new PointDoubleXYZ();

            if (chart.View3D.SurfaceMeshSeries3D.Count >= 1)
            {
                if (segment.id < chart.View3D.SurfaceMeshSeries3D[0].SizeZ)
                {
                    int half = (chart.View3D.SurfaceMeshSeries3D[0].SizeX - 1) / 2;

                    point.X = ((chart.View3D.SurfaceMeshSeries3D[0].Data[half, segment.id].X - chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].X) / 2) + chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].X;
                    point.Z = ((chart.View3D.SurfaceMeshSeries3D[0].Data[half, segment.id].Z - chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Z) / 2) + chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Z;
                    point.Y = ((chart.View3D.SurfaceMeshSeries3D[0].Data[half, segment.id].Y - chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Y) / 2) + chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Y;
                }
            }

            annotation.TargetAxisValues = point;

            annotation.Visible = true;

            annotation.Text = GetAnnotationText(segment);

                ((System.Collections.Generic.List<LightningChartLib.WPF.Charting.Annotations.Annotation3D>)chart.View3D.Annotations).Add(annotation);
        }

        /// <summary>
        /// Adds a tubular info label wherever the tubular values change along the active segments,
        /// then labels the perforation at the bottom-hole segment. The trackers start at -1, so the
        /// first segment is labeled unless all four of its values equal -1.
        /// </summary>
        public void AddOrUpdateWellInfoAnnotations()
        {
            double innerDiameter = -1;
            double outerDiameter = -1;
            double casingInnerDiameter = -1;
            double casingOuterDiameter = -1;

            for (int i = 0; i < wellboreData.ActiveSegments.Count; i++)
            {
                var segment = wellboreData.ActiveSegments[i];
                // Compares the tubular data point's id and its three diameter values with the last
                // labeled segment; a change in any one of them triggers a new label.
                if (segment.wellTubularDataPoint.id != innerDiameter || segment.wellTubularDataPoint.outerDiameter != outerDiameter
                    || segment.wellTubularDataPoint.casingInnerDiameter != casingInnerDiameter || segment.wellTubularDataPoint.casingOuterDiameter != casingOuterDiameter)
                {
                    AddWellInfoAnnotation(segment);
                    innerDiameter = segment.wellTubularDataPoint.id;
                    outerDiameter = segment.wellTubularDataPoint.outerDiameter;
                    casingInnerDiameter = segment.wellTubularDataPoint.casingInnerDiameter;
                    casingOuterDiameter = segment.wellTubularDataPoint.casingOuterDiameter;
                }
            }


            // The returned index must lie inside ActiveSegments, because the indexer below throws
            // otherwise.
            int bottomHoleSegmentIndex = wellboreData.GetBottomHoleSegmentIndex(wellboreData.InjectionZone, WellboreData.InjectionLocations.BottomPoint);
            var bottomHoleSegment = wellboreData.ActiveSegments[bottomHoleSegmentIndex];
            AddPerforationAnnotation(bottomHoleSegment);

        }

        /// <summary>
        /// Uses the same "Annotation" tag prefix as AddOrUpdateAnnotation, so for a given segment
        /// either method finds and rewrites the other's label. Preview views use style 4 instead of
        /// the theme.
        /// </summary>
        private void AddWellInfoAnnotation(WellboreData.WellSegment segment)
        {
            if (viewMode == ViewModes.Work)
                AnnotationStyles.Style = ldData.colorTheme;
            else
                AnnotationStyles.Style = 4;
            AnnotationStyles.AnnotationType = AnnotationStyles.AnnotationTypes.Annotation;
            // Created before the search and discarded if a label for this segment already exists.
            Annotation3D annotation = new LightningChartLib.WPF.Charting.Annotations.Annotation3D(chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);

            foreach (Annotation3D anno in chart.View3D.Annotations)
            {
                if (anno.Tag.ToString() == "Annotation" + segment.id.ToString())
                {
                    annotation = anno;
                    annotation.Text = GetWellInfoAnnotationText(segment);                    
                    return;
                }
            }
            annotation.TextStyle.Font = new LightningChartLib.WPF.Charting.WpfFont(System.Drawing.FontFamily.GenericMonospace, 14, System.Drawing.FontStyle.Regular);
            annotation.Tag = "Annotation" + segment.id.ToString();
            annotation.Style = AnnotationStyle.RectangleArrow;
            annotation.Shadow.Visible = false;
            annotation.TextStyle.Font.Size = 14;
                        
            annotation.Fill.Color = AnnotationStyles.FillColor;
            annotation.Fill.GradientColor = AnnotationStyles.FillGradientColor;
            annotation.TextStyle.Color = AnnotationStyles.TextStyleColor;
            annotation.BorderLineStyle.Color = AnnotationStyles.BorderLineStyleColor;
            annotation.TextStyle.Font.Bold = AnnotationStyles.TextStyleFontBold;
            annotation.ArrowLineStyle.Color = AnnotationStyles.ArrowLineStyleColor;

            annotation.BorderLineStyle.Width = 1;
            annotation.AllowTargetMove = false;
            annotation.AllowResize = false;
            annotation.AllowAnchorAdjust = false;
            annotation.AllowRotate = false;
            annotation.Shadow.Visible = false;

            annotation.TargetCrosshairLineStyle.Color = Colors.Transparent;
            annotation.Sizing = Annotation3DSizing.Automatic;

            annotation.LocationCoordinateSystem = CoordinateSystem.AxisValues;
            annotation.LocationRelativeOffset.X = 50;
            if (((System.Collections.Generic.List<LightningChartLib.WPF.Charting.Annotations.Annotation3D>)chart.View3D.Annotations).Count == 0)
                annotation.LocationRelativeOffset.Y = 50;
            else
                annotation.LocationRelativeOffset.Y = 00;
            annotation.Anchor.X = 0;

            PointDoubleXYZ point = new PointDoubleXYZ();

            if (chart.View3D.SurfaceMeshSeries3D.Count >= 1)
            {
                if (segment.id < chart.View3D.SurfaceMeshSeries3D[0].SizeZ)
                {
                    int half = (chart.View3D.SurfaceMeshSeries3D[0].SizeX - 1) / 2;

                    point.X = ((chart.View3D.SurfaceMeshSeries3D[0].Data[half, segment.id].X - chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].X) / 2) + chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].X;
                    point.Z = ((chart.View3D.SurfaceMeshSeries3D[0].Data[half, segment.id].Z - chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Z) / 2) + chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Z;
                    point.Y = ((chart.View3D.SurfaceMeshSeries3D[0].Data[half, segment.id].Y - chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Y) / 2) + chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Y;
                }
            }

            annotation.TargetAxisValues = point;

            annotation.Visible = true;

            annotation.Text = GetWellInfoAnnotationText(segment);

                ((System.Collections.Generic.List<LightningChartLib.WPF.Charting.Annotations.Annotation3D>)chart.View3D.Annotations).Add(annotation);

        }

        /// <summary>
        /// Keeps a single zone label. The first annotation with a "Zone" tag is reused and retagged
        /// with the current zone; otherwise a new one is built. It is added to the collection only
        /// when not already there.
        /// </summary>
        private void AddPerforationAnnotation(WellboreData.WellSegment segment)
        {            
            if (viewMode == ViewModes.Work)
                AnnotationStyles.Style = ldData.colorTheme;
            else
                AnnotationStyles.Style = 4;
            AnnotationStyles.AnnotationType = AnnotationStyles.AnnotationTypes.Annotation;
            Annotation3D annotation = new LightningChartLib.WPF.Charting.Annotations.Annotation3D(chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);
            foreach (Annotation3D anno in chart.View3D.Annotations)
            {
                if (anno.Tag.ToString().StartsWith("Zone"))
                {
                    annotation = anno;                   
                    break;
                }
            }

            annotation.TextStyle.Font = new LightningChartLib.WPF.Charting.WpfFont(System.Drawing.FontFamily.GenericMonospace, 14, System.Drawing.FontStyle.Regular);
            // Retagging with the current zone number keeps the "Zone" prefix that the lookup above
            // searches for.
            annotation.Tag = "Zone" + wellboreData.CurrentInjectionPoint.Zone.ToString();
            annotation.Style = AnnotationStyle.RectangleArrow;
            annotation.Shadow.Visible = false;
            annotation.TextStyle.Font.Size = 14;

            annotation.Fill.Color = AnnotationStyles.FillColor;
            annotation.Fill.GradientColor = AnnotationStyles.FillGradientColor;
            annotation.TextStyle.Color = AnnotationStyles.TextStyleColor;
            annotation.BorderLineStyle.Color = AnnotationStyles.BorderLineStyleColor;
            annotation.TextStyle.Font.Bold = AnnotationStyles.TextStyleFontBold;
            annotation.ArrowLineStyle.Color = AnnotationStyles.ArrowLineStyleColor;

            annotation.BorderLineStyle.Width = 1;
            annotation.AllowTargetMove = false;
            annotation.AllowResize = false;
            annotation.AllowAnchorAdjust = false;
            annotation.AllowRotate = false;
            annotation.Shadow.Visible = false;

            annotation.TargetCrosshairLineStyle.Color = Colors.Transparent;
            annotation.Sizing = Annotation3DSizing.Automatic;

            annotation.LocationCoordinateSystem = CoordinateSystem.AxisValues;
            annotation.LocationRelativeOffset.X = 50;
            if (((System.Collections.Generic.List<LightningChartLib.WPF.Charting.Annotations.Annotation3D>)chart.View3D.Annotations).Count == 0)
                annotation.LocationRelativeOffset.Y = 50;
            else
                annotation.LocationRelativeOffset.Y = 00;
            annotation.Anchor.X = 0;

            PointDoubleXYZ point = new PointDoubleXYZ();

            if (chart.View3D.SurfaceMeshSeries3D.Count >= 1)
            {
                if (segment.id < chart.View3D.SurfaceMeshSeries3D[0].SizeZ)
                {
                    int half = (chart.View3D.SurfaceMeshSeries3D[0].SizeX - 1) / 2;

                    point.X = ((chart.View3D.SurfaceMeshSeries3D[0].Data[half, segment.id].X - chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].X) / 2) + chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].X;
                    point.Z = ((chart.View3D.SurfaceMeshSeries3D[0].Data[half, segment.id].Z - chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Z) / 2) + chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Z;
                    point.Y = ((chart.View3D.SurfaceMeshSeries3D[0].Data[half, segment.id].Y - chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Y) / 2) + chart.View3D.SurfaceMeshSeries3D[0].Data[0, segment.id].Y;
                }
            }

            annotation.TargetAxisValues = point;

            annotation.Visible = true;

            annotation.Text = GetPerforarationAnnotationText();

            if (!chart.View3D.Annotations.Contains(annotation))
                ((System.Collections.Generic.List<LightningChartLib.WPF.Charting.Annotations.Annotation3D>)chart.View3D.Annotations).Add(annotation);

        }



        /// <summary>
        /// Removes every annotation, including stage markers, well info and zone labels.
        /// </summary>
        public void ClearAnnotation()
        {            
            ((System.Collections.Generic.List<LightningChartLib.WPF.Charting.Annotations.Annotation3D>)chart.View3D.Annotations).Clear();
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries that are still to be checked.
        /// </summary>
        public void ClearStageAnnotations()
        {
            if (chart.View3D.Annotations.Count > 0)
            {
                for (int i = chart.View3D.Annotations.Count - 1; i >= 0; i--)
                {
                    if (((System.Collections.Generic.List<LightningChartLib.WPF.Charting.Annotations.Annotation3D>)chart.View3D.Annotations)[i].Tag.ToString().StartsWith("Stage"))
                        ((System.Collections.Generic.List<LightningChartLib.WPF.Charting.Annotations.Annotation3D>)chart.View3D.Annotations).RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Shared style table indexed by AnnotationType × 5 + Style: Stage uses rows 0 to 4 and
        /// Annotation uses rows 5 to 9. Example: Annotation (1) with Style 4 reads row 9. Because
        /// Style and AnnotationType are static, each annotation builder overwrites them before
        /// reading colors.
        /// </summary>
        static class AnnotationStyles
        {
            static System.Windows.Media.Color[] fillColor = {
                System.Windows.Media.Color.FromArgb(100, 0, 0, 0),//0 - pad/slug
                System.Windows.Media.Color.FromArgb(100, 0, 0, 0),//1 - pad/slug
                System.Windows.Media.Color.FromArgb(150, 255, 255, 255),//2 
                System.Windows.Media.Color.FromArgb(150,255, 255, 255), //3
                System.Windows.Media.Color.FromArgb(150, 255, 255, 255), //4 
                System.Windows.Media.Color.FromArgb(150, 0, 0, 0), // 5
                System.Windows.Media.Color.FromArgb(100, 0, 0, 0), // 6
                System.Windows.Media.Color.FromArgb(150,255, 255, 255), //7
                System.Windows.Media.Color.FromArgb(150, 255, 255, 255), //8
                System.Windows.Media.Color.FromArgb(150,255, 255, 255) //9
            };
            static System.Windows.Media.Color[] fillGradientColor = {
                System.Windows.Media.Color.FromArgb(100, 0, 0, 0),//0 - pad/slug
                System.Windows.Media.Color.FromArgb(100, 0, 0, 0),//1 - pad/slug
                System.Windows.Media.Color.FromArgb(150, 255, 255, 255),//2 
                System.Windows.Media.Color.FromArgb(150,255, 255, 255), //3
                System.Windows.Media.Color.FromArgb(150, 255, 255, 255), //4 
                System.Windows.Media.Color.FromArgb(150, 0, 0, 0), // 5
                System.Windows.Media.Color.FromArgb(100, 0, 0, 0), // 6
                System.Windows.Media.Color.FromArgb(150,255, 255, 255), //7
                System.Windows.Media.Color.FromArgb(150, 255, 255, 255), //8
                System.Windows.Media.Color.FromArgb(150,255, 255, 255) //9
            };
            static System.Windows.Media.Color[] arrowLineStyleColor =
            {
                System.Windows.Media.Color.FromArgb(100, 0, 0, 0),//0 - pad/slug
                System.Windows.Media.Color.FromArgb(100, 0, 0, 0),//1 - pad/slug
                System.Windows.Media.Color.FromArgb(150, 255, 255, 255),//2 
                System.Windows.Media.Color.FromArgb(150,255, 255, 255), //3
              
                System.Windows.Media.Color.FromArgb(150, 0, 0, 0), // 4
                System.Windows.Media.Color.FromArgb(100, 0, 0, 0), // 5
                System.Windows.Media.Color.FromArgb(100, 0, 0, 0),
                System.Windows.Media.Color.FromArgb(150,255, 255, 255),
                System.Windows.Media.Color.FromArgb(150, 255, 255, 255),
                System.Windows.Media.Color.FromArgb(150,0, 0, 0)
            };
            static System.Windows.Media.Color[] borderLineStyleColor = {
                System.Windows.Media.Colors.White,
                System.Windows.Media.Colors.Black,
                System.Windows.Media.Colors.Black,
                System.Windows.Media.Colors.Black,
                System.Windows.Media.Colors.Black,
                System.Windows.Media.Colors.White,
                System.Windows.Media.Colors.Black,
                System.Windows.Media.Colors.Black,
                System.Windows.Media.Colors.Black,
                System.Windows.Media.Colors.Black
            };
            static System.Windows.Media.Color[] textStyleColor = {
                System.Windows.Media.Colors.White,
                System.Windows.Media.Colors.White,
                System.Windows.Media.Colors.Black,
                System.Windows.Media.Colors.Black,
                System.Windows.Media.Colors.Black,
                System.Windows.Media.Colors.White,
                System.Windows.Media.Colors.White,
                System.Windows.Media.Colors.Black,
                System.Windows.Media.Colors.Black,
                System.Windows.Media.Colors.Black
            };
            static bool[] textStyleFontBold = {
                true,
                true,
                true,
                true,
                true,
                false,
                false,
                false,
                false,
                false
            };


            /// <summary>
            /// Style must stay within 0 to 4; any other value reads outside the ten-entry arrays
            /// and throws IndexOutOfRangeException.
            /// </summary>
            static private int Index => ((int)AnnotationType) * 5 + Style;
            public static System.Windows.Media.Color FillColor => fillColor[Index];
            public static System.Windows.Media.Color FillGradientColor => fillGradientColor[Index];
            public static System.Windows.Media.Color ArrowLineStyleColor => arrowLineStyleColor[Index];
            public static System.Windows.Media.Color BorderLineStyleColor => borderLineStyleColor[Index];
            public static System.Windows.Media.Color TextStyleColor => textStyleColor[Index];
            public static bool TextStyleFontBold => textStyleFontBold[Index];

            public enum AnnotationTypes { Stage, Annotation };

            
            public static AnnotationTypes AnnotationType = AnnotationTypes.Annotation;
          
            public static int Style = 0;
        }


        /// <summary>
        /// Builds the multi-line text for a depth annotation, padded to line up in the monospace
        /// font. Delay is (segment volume + surface buffer volume) divided by the discharge rate,
        /// rounded to 0.1. It shows as "inf" when the rate is not positive or the delay is 1000 or
        /// more. Example: 12 + 3 at rate 2.5 gives 6 min. BHP text adds the fluid and proppant
        /// names and needs record.stage; the other mode shows the active concentration.
        /// </summary>
        private string GetAnnotationText(WellboreData.WellSegment segment) {
            var annotation = "";
            if (mode == MainWindow.Modes.BHP)
            {
                annotation += "MD/TVD (m):   " + ConvertDouble.ToString(segment.totalLength, 3) + " / " + ConvertDouble.ToString(segment.totalDepth, 3) + Environment.NewLine;
                double delay = -1;
                if (wellboreData.dischargeFlowRate > 0) delay = Math.Round((segment.totalVolume + wellboreData.SurfaceVolumeBuffer.SurfaceVolume) / wellboreData.dischargeFlowRate, 1);
                if (delay >= 0 && delay < 1000) annotation += "Delay @ rate: " + delay.ToString() + " min" + Environment.NewLine;
                else annotation += "Delay @ rate: inf" + Environment.NewLine;

                annotation += "Fluid:        " + segment.record.stage.Fluid.Name + Environment.NewLine;
                annotation += "Proppant:     " + segment.record.stage.Proppant.Name + Environment.NewLine;
            }
            else
            {
                annotation += "MD/TVD (m):    " + ConvertDouble.ToString(segment.totalLength, 3) + " / " + ConvertDouble.ToString(segment.totalDepth, 3) + Environment.NewLine;
                double delay = -1;
                if (wellboreData.dischargeFlowRate > 0) delay = Math.Round((segment.totalVolume + wellboreData.SurfaceVolumeBuffer.SurfaceVolume) / wellboreData.dischargeFlowRate, 1);
                if (delay >= 0 && delay < 1000) annotation += "Delay @ rate:  " + (Math.Round((segment.totalVolume + wellboreData.SurfaceVolumeBuffer.SurfaceVolume) / wellboreData.dischargeFlowRate, 1)).ToString() + " min" + Environment.NewLine;
                else annotation += "Delay @ rate:  inf" + Environment.NewLine;
                annotation += "Proppant conc: " + ConvertDouble.ToString(segment.record.concentrations[Settings.activeConcentration], 3);
            }

            return annotation;
        }


        /// <summary>
        /// Each block appears only when both the calculation unit and the user's display unit are
        /// found. Values are converted from calculation units to display units and rounded to 3
        /// places.
        /// </summary>
        private string GetWellInfoAnnotationText(WellboreData.WellSegment segment)
        {
            var annotation = "";
            UnitConverter.unitType calcDepthUnit;
            UnitConverter.unitType uiDepthUnit;
            if (unitConverter.TryGetUnitParameters(dmslib.BottomHoleSettings.Units.CALC_DEPTH_LEGTH_UNIT, out calcDepthUnit) && unitConverter.TryGetUnitParameters(ldData.bottomHoleSettings.units.DepthLengthUnit, out uiDepthUnit))
            {
                annotation += dictionary.Translate("MeasuredDepth_short") + "/" + dictionary.Translate("TotalVerticalDepth_short") + ": " 
                    + ConvertDouble.ToDouble(UnitConverter.CalculateValue(segment.wellDeviationDataPoint.md, calcDepthUnit.factor, calcDepthUnit.offset, uiDepthUnit.factor, uiDepthUnit.offset),3).ToString() + "/"
                    + ConvertDouble.ToDouble(UnitConverter.CalculateValue(segment.wellDeviationDataPoint.tvd, calcDepthUnit.factor, calcDepthUnit.offset, uiDepthUnit.factor, uiDepthUnit.offset),3).ToString() + " "
                    + dictionary.ExcludeTranslation(uiDepthUnit.nameUser, uiDepthUnit.name) + Environment.NewLine;
            }

            UnitConverter.unitType calcInnerDiameterUnit;
            UnitConverter.unitType uiInnerDiameterUnit;
            if (unitConverter.TryGetUnitParameters(dmslib.BottomHoleSettings.Units.CALC_INNER_DIAMETER_UNIT, out calcInnerDiameterUnit) && unitConverter.TryGetUnitParameters(ldData.bottomHoleSettings.units.InnerDiameterUnit, out uiInnerDiameterUnit))
            {
                annotation += dictionary.Translate("Tubing") + " " + dictionary.Translate("InnerDiameter_short") + "/" + dictionary.Translate("OuterDiameter_short") + ": "
                    + ConvertDouble.ToDouble(UnitConverter.CalculateValue(segment.wellTubularDataPoint.innerDiameter, calcInnerDiameterUnit.factor, calcInnerDiameterUnit.offset, uiInnerDiameterUnit.factor, uiInnerDiameterUnit.offset), 3).ToString() + "/"
                    + ConvertDouble.ToDouble(UnitConverter.CalculateValue(segment.wellTubularDataPoint.outerDiameter, calcInnerDiameterUnit.factor, calcInnerDiameterUnit.offset, uiInnerDiameterUnit.factor, uiInnerDiameterUnit.offset), 3).ToString() + " "
                    + dictionary.ExcludeTranslation(uiInnerDiameterUnit.nameUser, uiInnerDiameterUnit.name) + Environment.NewLine;
                annotation += dictionary.Translate("Casing") + " " + dictionary.Translate("InnerDiameter_short") + "/" + dictionary.Translate("OuterDiameter_short") + ": "
                    + ConvertDouble.ToDouble(UnitConverter.CalculateValue(segment.wellTubularDataPoint.casingInnerDiameter, calcInnerDiameterUnit.factor, calcInnerDiameterUnit.offset, uiInnerDiameterUnit.factor, uiInnerDiameterUnit.offset), 3).ToString() + "/"
                    + ConvertDouble.ToDouble(UnitConverter.CalculateValue(segment.wellTubularDataPoint.casingOuterDiameter, calcInnerDiameterUnit.factor, calcInnerDiameterUnit.offset, uiInnerDiameterUnit.factor, uiInnerDiameterUnit.offset), 3).ToString() + " "
                    + dictionary.ExcludeTranslation(uiInnerDiameterUnit.nameUser, uiInnerDiameterUnit.name) + Environment.NewLine;
            }

            return annotation;   
        }

        /// <summary>
        /// Resets every ring to the default color, invalidates every series, and by default removes
        /// all annotations. Indices above ActiveSegments.Count still turn brown inside SetColor.
        /// </summary>
        public void SetInitColors(bool clearAnnotations = true)
        {
            if (chart.View3D.SurfaceMeshSeries3D.Count >= 3)
            {
                for (int i = 0; i < wellboreData.AllSegments.Count; i++)
                {
                    SetColor(i, Settings.defaultWellColor);
                }
                for (int i = 0; i < chart.View3D.SurfaceMeshSeries3D.Count; i++)
                {
                    chart.View3D.SurfaceMeshSeries3D[i].InvalidateData();
                }
            }
            if (clearAnnotations) ((System.Collections.Generic.List<LightningChartLib.WPF.Charting.Annotations.Annotation3D>)chart.View3D.Annotations).Clear();
        }

        /// <summary>
        /// Builds the perforation label for the current injection point. As in the tubular label,
        /// the depth and diameter lines appear only when both unit lookups succeed.
        /// </summary>
        private string GetPerforarationAnnotationText()
        {
            var annotation = "";
            UnitConverter.unitType calcDepthUnit;
            UnitConverter.unitType uiDepthUnit;
            UnitConverter.unitType calcDiameterUnit;
            UnitConverter.unitType uiDiameterUnit;

            // The top and bottom MD come from wellboreData's current-injection-point values, not
            // from fields of the injection point object.
            WellInjectionPoint wellInjectionPoint = wellboreData.CurrentInjectionPoint;
            double topMD = wellboreData.CurrentInjectionPointTopMD;
            double bottomMD = wellboreData.CurrentInjectionPointBottomMD;

            annotation += dictionary.Translate("Perforation") + Environment.NewLine;
            annotation += dictionary.Translate("Zone") + ": " + wellInjectionPoint.Zone.ToString() + Environment.NewLine;

            if (unitConverter.TryGetUnitParameters(dmslib.BottomHoleSettings.Units.CALC_DEPTH_LEGTH_UNIT, out calcDepthUnit) && unitConverter.TryGetUnitParameters(ldData.bottomHoleSettings.units.DepthLengthUnit, out uiDepthUnit))
            {
                annotation += dictionary.Translate("Top_MD") + "/" + dictionary.Translate("Bottom_MD") + " (" + dictionary.Translate("MeasuredDepth_short") + "): "
                    + ConvertDouble.ToDouble(UnitConverter.CalculateValue(topMD, calcDepthUnit.factor, calcDepthUnit.offset, uiDepthUnit.factor, uiDepthUnit.offset), 3).ToString() + "/"
                    + ConvertDouble.ToDouble(UnitConverter.CalculateValue(bottomMD, calcDepthUnit.factor, calcDepthUnit.offset, uiDepthUnit.factor, uiDepthUnit.offset), 3).ToString() + " "
                    + dictionary.ExcludeTranslation(uiDepthUnit.nameUser, uiDepthUnit.name) + Environment.NewLine;
            }

            annotation += dictionary.Translate("NrOfPerforation") + ": " + wellInjectionPoint.NrOfPerforation.ToString() + Environment.NewLine;

            if (unitConverter.TryGetUnitParameters(dmslib.BottomHoleSettings.Units.CALC_INNER_DIAMETER_UNIT, out calcDiameterUnit) && unitConverter.TryGetUnitParameters(ldData.bottomHoleSettings.units.PerforationDiameterUnit, out uiDiameterUnit))
            {
                annotation += dictionary.Translate("PerforationDiameter") + ": "
                    + ConvertDouble.ToDouble(UnitConverter.CalculateValue(wellInjectionPoint.PerfDiameter, calcDiameterUnit.factor, calcDiameterUnit.offset, uiDiameterUnit.factor, uiDiameterUnit.offset), 3).ToString() + " "
                    + dictionary.ExcludeTranslation(uiDiameterUnit.nameUser, uiDiameterUnit.name) + Environment.NewLine;
            }
            return annotation;
        }
        /// <summary>
        /// When the active part is shorter than the full well, recolors the inactive segments and
        /// clears all annotations. Because SetColor turns indices above ActiveSegments.Count brown,
        /// only the first inactive segment takes the default color.
        /// </summary>
        public void ChangeZone()
        {            
            if (wellboreData.AllSegments.Count > wellboreData.ActiveSegments.Count)
            {
                for (int i = wellboreData.ActiveSegments.Count; i < wellboreData.AllSegments.Count; i++)
                {
                    SetColor(i, Settings.defaultWellColor);
                }
                ClearAnnotation();
            }
        }
    }
    
}
