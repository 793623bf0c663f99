/*
 * Renders a flange diagram in a window sized to the requested square and saves it as an image:
 * Window_Loaded fills the flange control with nut data and schedules Close, and Window_Closing
 * captures the grid into a 96 DPI bitmap written to filepath.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorqueTesting.models;

namespace TorqueTesting
{
    /// <summary>
    /// Interaction logic for FlangeImage.xaml
    /// </summary>
    public partial class FlangeImage : Window
    {
        TorqueTesting.models.FlangeSetup flangeSetup;
        string filepath;
        private int size = 200;
        public FlangeImage(TorqueTesting.models.FlangeSetup flangeSetup, string filepath, int size)
        {
            this.flangeSetup = flangeSetup;
            this.filepath = filepath;
            this.size = size;
            InitializeComponent();
            GdMain.Height = size;
            GdMain.Width = size;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            NutData[] nutsData = new NutData[flangeSetup.Flange.NumberOfBolts];
            for (int i = 0; i < nutsData.Length; i++)
                nutsData[i] = new NutData(flangeSetup.Flange.TighteningSequence[i] - 1);
            UCFlange.NutsData = nutsData;

            Task.Run(() =>
            {
                // The close is posted back to the UI thread so it runs after Loaded returns; the
                // 100 ms sleep happens on the UI thread before Close triggers the export.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    System.Threading.Thread.Sleep(100);
                    this.Close();
                });
            });
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            double dpiX = 96;
            double dpiY = 96;

            RenderTargetBitmap rtb = new RenderTargetBitmap((int)UCFlange.ActualWidth, (int)UCFlange.ActualHeight, dpiX, dpiY, PixelFormats.Pbgra32);
            rtb.Render(GdMain);
            print.ExportDialog.ExportBitmapToFile(rtb, filepath);
        }
    }
}
