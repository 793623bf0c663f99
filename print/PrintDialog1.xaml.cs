/*
 * Shows a picture of a program window and prints it on one page, fitted to the printable area in
 * the orientation the user picks.
 */
using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using dct;

namespace print
{
    public partial class PrintDialog1 : Window
    {
        /// <summary>
        /// The picture shown in the preview and printed by btnPrint_Click; taken once from the
        /// Image passed in.
        /// </summary>
        private ImageSource source;

        public PrintDialog1(Image image, LngDictionary dictionary)
        {
            InitializeComponent();
            source = image.Source;
            imgPreview.Source = source;

            Title = dictionary.Translate("Print");
            rbPortrait.Content = dictionary.Translate("Portrait");
            rbLandscape.Content = dictionary.Translate("Landscape");
            btnPrint.Content = dictionary.Translate("Print");
            btnCancel.Content = dictionary.Translate("Cancel");
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            PrintDialog printDialog = new PrintDialog();
            // The chosen orientation is set on the ticket before the dialog opens, so the dialog
            // starts with it and the user can still change it there.
            printDialog.PrintTicket.PageOrientation = rbPortrait.IsChecked == true ? PageOrientation.Portrait : PageOrientation.Landscape;
            // A cancelled or closed dialog prints nothing and leaves this window open.
            if (printDialog.ShowDialog() != true) return;

            Size page = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
            // The picture is laid out anew on its own Image, outside any window, so it must be
            // measured and arranged before printing or it would have no size; Uniform fits it to
            // the printable area and keeps its proportions.
            Image image = new Image { Source = source, Stretch = Stretch.Uniform };
            image.Measure(page);
            image.Arrange(new Rect(page));
            // The translated window title names the print job.
            printDialog.PrintVisual(image, Title);
            Close();
        }
    }
}
