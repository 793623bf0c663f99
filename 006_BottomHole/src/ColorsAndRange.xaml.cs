/*
 * Dialog for the colour bar of the bottom-hole view: minimum, maximum and its five colours
 * (each as #AARRGGBB, with a preview).
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using dmslib;

namespace BottomHole
{
    public partial class ColorsAndRange : Window
    {
        /// <summary>
        /// Same index as rctColors and the colours passed in; tbColor_TextChanged finds a row by
        /// the sender's index here.
        /// </summary>
        TextBox[] tbColors = new TextBox[5];
        Rectangle[] rctColors = new Rectangle[5];
        /// <summary>
        /// Set only by btnOK_Click after every check, so closing the window any other way counts as
        /// cancel.
        /// </summary>
        bool done = false;

        /// <summary>
        /// colors needs at least five entries. The five rows are built in code into spColors. The
        /// handler is attached after Text is set, so filling a box does not trigger it.
        /// </summary>
        public ColorsAndRange(double minimum, double maximum, Color[] colors)
        {
            InitializeComponent();
            tbMinimum.Text = minimum.ToString();
            tbMaximum.Text = maximum.ToString();
            for (int i = 0; i < 5; i++)
            {
                StackPanel row = new StackPanel() { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock() { Text = (i + 1).ToString(), Width = 20, Margin = new Thickness(3), VerticalAlignment = VerticalAlignment.Center });
                rctColors[i] = new Rectangle() { Width = 20, Height = 20, Margin = new Thickness(3), Stroke = Brushes.Black, Fill = new SolidColorBrush(colors[i]) };
                tbColors[i] = new TextBox() { Width = 120, Margin = new Thickness(3), Text = colors[i].ToString() };
                tbColors[i].TextChanged += tbColor_TextChanged;
                row.Children.Add(rctColors[i]);
                row.Children.Add(tbColors[i]);
                spColors.Children.Add(row);
            }
        }

        /// <summary>
        /// Blocks until the dialog closes. On cancel it returns false with zeros and five default
        /// colours. Otherwise it parses the text again; OK already checked that text.
        /// </summary>
        public bool ShowWindow(out double minimum, out double maximum, out Color[] colors)
        {
            ShowDialog();
            colors = new Color[5];
            minimum = maximum = 0;
            if (!done) return false;
            ConvertDouble.TryConvertToDouble(tbMinimum.Text, out minimum);
            ConvertDouble.TryConvertToDouble(tbMaximum.Text, out maximum);
            for (int i = 0; i < 5; i++) SerializedColor.TryParse(tbColors[i].Text, out colors[i]);
            return true;
        }

        private void tbColor_TextChanged(object sender, TextChangedEventArgs e)
        {
            int i = System.Array.IndexOf(tbColors, sender);
            // Invalid text turns red while the preview keeps the last valid colour.
            if (SerializedColor.TryParse(tbColors[i].Text, out Color color))
            {
                rctColors[i].Fill = new SolidColorBrush(color);
                tbColors[i].Foreground = Brushes.Black;
            }
            else tbColors[i].Foreground = Brushes.Red;
        }

        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            // Turns the text red when it does not parse as a number.
            tb.Foreground = ConvertDouble.TryConvertToDouble(tb.Text, out double _) ? Brushes.Black : Brushes.Red;
        }

        /// <summary>
        /// Closes only with valid numbers, minimum below maximum, and five valid colours.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (!ConvertDouble.TryConvertToDouble(tbMinimum.Text, out double minimum)) return;
            if (!ConvertDouble.TryConvertToDouble(tbMaximum.Text, out double maximum)) return;
            // An equal minimum and maximum is also refused.
            if (minimum >= maximum) return;
            // A single invalid colour keeps the dialog open.
            foreach (TextBox tb in tbColors) if (!SerializedColor.TryParse(tb.Text, out Color _)) return;
            done = true;
            Close();
        }
    }
}
