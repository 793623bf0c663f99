/*
 * A colour legend made of a vertical gradient rectangle and five labels beside it. The constructor
 * creates 101 evenly spaced silver stops, and Refresh recolours each stop from the concentration
 * at one index in the wellbore segment that maps to that stop's position. GetColor maps a value
 * onto five colours spread over four equal bands between Minimum and Maximum. Before
 * interpolating, CalculateColor snaps the value to one of NrOfSteps levels, so the legend shows
 * discrete colour steps. The labels show either the scale (RefreshLabels, run on load and on
 * Minimum/Maximum changes) or sampled concentrations (Refresh).
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using dmslib;

namespace WellboreView3D
{
    /// <summary>
    /// Interaktionslogik für ucColorsRectangle.xaml
    /// </summary>
    public partial class ucColorsRectangle : UserControl
    {
        double  min = 1200;
        double  max = 2400;

        /// <summary>
        /// The colours sit at min, at each quarter of the range and at max, in that order.
        /// </summary>
        Color[] gradientColors = new Color[] { Colors.Black, Colors.Blue, Colors.Lime, Colors.Yellow, Colors.Red };
        /// <summary>
        /// Changing this does not recolour the stops; it takes effect on the next Refresh.
        /// </summary>
        int     nrOfSteps = 20;
        
        bool labelsAreVisible = true;

        /// <summary>
        /// 100 segments give 101 stops at offsets 0, 0.01 and so on up to 1, with offset 0 at the
        /// top because the brush runs from (0,0) to (0,1).
        /// </summary>
        int nrOfSegments = 100;

        public ucColorsRectangle()
        {
            InitializeComponent();
            for (int i = 0; i <= nrOfSegments; i++)
            {
                GradientStop grdStop = new GradientStop(Colors.Silver, (double)i / nrOfSegments);
                lgbWellbore.GradientStops.Add(grdStop);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshLabels();
        }
        public bool LabelsAreVisible
        {
            get
            {
                return labelsAreVisible;
            }
            set
            {
                labelsAreVisible = value;
                if (labelsAreVisible) gdLabels.Visibility = Visibility.Visible;
                else gdLabels.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Hides only the name and unit text boxes, while LabelsAreVisible hides the grid of value
        /// labels.
        /// </summary>
        public bool HideLabels
        {
            set
            {
                if (value) spLabels.Visibility = Visibility.Hidden;
                else spLabels.Visibility = Visibility.Visible;
            }
        }
        public string ChannelName
        {
            set
            {
                tbName.Text = value;
            }
        }
        public string ChannelUnit
        {
            set
            {
                tbUnit.Text = value;
            }
        }
        public int NrOfSteps
        {
            get
            {
                return nrOfSteps;
            }
            set
            {
                nrOfSteps = value;
            }
        }
        public double Minimum
        {
            get
            {
                return min;
            }
            set
            {
                min = value;
                RefreshLabels();
            }
        }
        public double Maximum
        {
            get
            {
                return max;
            }
            set
            {
                max = value;
                RefreshLabels();
            }
        }
        public Color Gradient_1
        {
            get
            {
                return gradientColors[0];
            }
            set
            {
                gradientColors[0] = value;
            }
        }
        public Color Gradient_2
        {
            get
            {
                return gradientColors[1];
            }
            set
            {
                gradientColors[1] = value;
            }
        }
        public Color Gradient_3
        {
            get
            {
                return gradientColors[2];
            }
            set
            {
                gradientColors[2] = value;
            }
        }
        public Color Gradient_4
        {
            get
            {
                return gradientColors[3];
            }
            set
            {
                gradientColors[3] = value;
            }
        }
        public Color Gradient_5
        {
            get
            {
                return gradientColors[4];
            }
            set
            {
                gradientColors[4] = value;
            }
        }

        /// <summary>
        /// With the defaults 1200 and 2400, the labels read 1200, 1500, 1800, 2100 and 2400, from
        /// lblColorBar1 at the bottom to lblColorBar5 at the top.
        /// </summary>
        void RefreshLabels()
        {
            double range = max - min;
            lblColorBar1.Content = min;
            lblColorBar2.Content = ConvertDouble.ToDouble(min + range * 1 / 4, 4).ToString();
            lblColorBar3.Content = ConvertDouble.ToDouble(min + range * 2 / 4, 4).ToString();
            lblColorBar4.Content = ConvertDouble.ToDouble(min + range * 3 / 4, 4).ToString();
            lblColorBar5.Content = max;
        }
        public void SetLabelsColor(Brush color)
        {
            // Only Label children are recoloured.
            foreach (var item in gdLabels.Children)
            {
                if (item is Label)
                {
                    Label lbl = item as Label;
                    lbl.Foreground = color;
                }
            }
        }
        public void Refresh(WellboreData wellboreData, int index)
        {
            // With no active segments there is nothing to sample, so the current colours and
            // labels are kept.
            if (wellboreData.ActiveSegments.Count == 0) return;
            int segmentIndex = 0;
            try
            {
                for (int i = 0; i <= nrOfSegments; i++)
                {
                    double perc = (double)i / nrOfSegments;
                    // Maps a stop's position to a segment by truncation. For example, with 41
                    // segments, stop 50 gives 0.5 * 40 = 20, and stop 100 gives segment 40.
                    segmentIndex = (int)(perc * (wellboreData.ActiveSegments.Count - 1));
                    // A stop whose segment lacks a record, lacks concentrations or has fewer than
                    // index+1 values keeps its previous colour.
                    if (wellboreData.ActiveSegments[segmentIndex].record != null)
                    {
                        if (wellboreData.ActiveSegments[segmentIndex].record.concentrations != null)
                        {
                            if (index < wellboreData.ActiveSegments[segmentIndex].record.concentrations.Length)
                            {
                                lgbWellbore.GradientStops[i].Color = GetColor(wellboreData.ActiveSegments[segmentIndex].record.concentrations[index]);
                            }
                        }
                    }
                }

                int nrOfLabels = 5;
                // Samples positions 0, 0.25, 0.5, 0.75 and 1. With 41 segments, these are segments
                // 0, 10, 20, 30 and 40.
                for (int i = 0; i < 5; i++)
                {
                    double perc = (double)i/(nrOfLabels-1);
                    segmentIndex = (int)(perc * (wellboreData.ActiveSegments.Count - 1));
                    if (wellboreData.ActiveSegments[segmentIndex].record != null)
                    {
                        if (wellboreData.ActiveSegments[segmentIndex].record.concentrations != null)
                        {
                            if (index < wellboreData.ActiveSegments[segmentIndex].record.concentrations.Length)
                            {
                                // Children come in XAML order, lblColorBar5 first at the top,
                                // which matches stop offset 0 at the top. This overwrites the
                                // scale values that RefreshLabels wrote.
                                Label lbl = gdLabels.Children[i] as Label;
                                lbl.Content = ConvertDouble.ToString(wellboreData.ActiveSegments[segmentIndex].record.concentrations[index], 3);
                            }
                        }
                    }
                }
            }
            catch { }
        }
        public Color GetColor(int stageNumber)
        {
            return Constants.DefaultColor(stageNumber);
        }
        /// <summary>
        /// Example with min 1200 and max 2400: 1650 falls in band 1 (1500 to 1800). Snapping with
        /// 20 steps of 60 gives 1680, because the tie between 1620 and 1680 goes up. So proc is 0.6
        /// between Blue and Lime, giving (0,153,102).
        /// </summary>
        public Color GetColor(double value)
        {
            double range = max - min;
            if (value <= min) return gradientColors[0];
            else if (value >= max) return gradientColors[4];
            else
            {
                for (int i = 0; i <= 3; i++)
                {
                    double step1 = min + range * i / 4;
                    double step2 = min + range * (i + 1) / 4;
                    if (value < step2)
                    {
                        return CalculateColor(value, gradientColors[i], step1, gradientColors[i + 1], step2);
                    }
                }
                // Reached only when no comparison holds, for example when the value is NaN.
                return Colors.Black;
            }
        }
        /// <summary>
        /// Interpolates each channel linearly between the two colours, always with full alpha. The
        /// casts to byte drop the fractional part.
        /// </summary>
        public Color CalculateColor(double valueIn, Color color1, double value1, Color color2, double value2)
        {
            valueIn = RecalculateValue(valueIn, nrOfSteps);

            double proc = System.Math.Min(1, System.Math.Max(0, (valueIn - value1) / (value2 - value1)));
            double R = color1.R + proc * (color2.R - color1.R);
            double G = color1.G + proc * (color2.G - color1.G);
            double B = color1.B + proc * (color2.B - color1.B);
            return Color.FromArgb(255, (byte)R, (byte)G, (byte)B);
        }
        /// <summary>
        /// Values outside min..max are clamped. A value inside the range snaps to the nearer
        /// boundary of its 1/nrOfSteps slice, and an exact midpoint goes to the upper one. With
        /// nrOfSteps 0 the loop never runs, so min is returned.
        /// </summary>
        public double RecalculateValue(double value, int nrOfSteps)
        {
            double diff = max - min;
            if (value < min) return min;
            else if (value > max) return max;
            else
            {
                for (int i = 0; i < nrOfSteps; i++)
                {
                    double step1 = min + (double)i / nrOfSteps * diff;
                    double step2 = min + (double)(i + 1) / nrOfSteps * diff;
                    if (value < step2)
                    {
                        if ((value - step1) < (step2 - value)) return step1;
                        else return step2;
                    }
                }
                return min;
            }
        }
    }
}
