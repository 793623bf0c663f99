/*
 * Shows a picture of a program window and saves it to an image file (PNG, JPEG or BMP, after the
 * file's extension) or copies it to the clipboard. The file name offered is the caller's prefix
 * with the date and time.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using dct;
using Microsoft.Win32;

namespace print
{
    public partial class ExportDialog : Window
    {
        private BitmapSource bitmap;
        private string defaultFileName;
        private LngDictionary dictionary;

        public ExportDialog(BitmapSource bitmap, LngDictionary dictionary, string defaultFileName)
        {
            InitializeComponent();
            this.bitmap = bitmap;
            this.dictionary = dictionary;
            this.defaultFileName = defaultFileName;
            imgPreview.Source = bitmap;

            Title = dictionary.Translate("Export");
            btnSave.Content = dictionary.Translate("Save");
            btnCopy.Content = dictionary.Translate("CopyToClipboard");
            btnClose.Content = dictionary.Translate("Close");
        }

        /// <summary>
        /// Writes the bitmap to path; the extension picks the format (.jpg/.jpeg, .bmp, else PNG).
        /// </summary>
        public static void ExportBitmapToFile(BitmapSource bitmap, string path)
        {
            BitmapEncoder encoder;
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    encoder = new JpegBitmapEncoder();
                    break;
                case ".bmp":
                    encoder = new BmpBitmapEncoder();
                    break;
                default:
                    encoder = new PngBitmapEncoder();
                    break;
            }
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = new FileStream(path, FileMode.Create))
            {
                encoder.Save(stream);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.FileName = defaultFileName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png";
            dialog.Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg|BMP (*.bmp)|*.bmp";
            if (dialog.ShowDialog(this) != true) return;

            try
            {
                ExportBitmapToFile(bitmap, dialog.FileName);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, dictionary.Translate("Error!"));
            }
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetImage(bitmap);
            Close();
        }
    }
}
