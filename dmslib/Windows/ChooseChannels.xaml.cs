/*
 * Asks where a program's channels come from at its start: chosen from a job, taken from a save of
 * the DMS host, or loaded from the program's own saved settings. Closing the window gives Cancel.
 */
using System.Windows;
using dct;

namespace dmslib
{
    public partial class ChooseChannels : Window
    {
        public enum Option { LoadChannels, LoadSave, LSTempFile, Cancel }

        private Option result = Option.Cancel;

        public ChooseChannels(LngDictionary dictionary)
        {
            InitializeComponent();
            Title = dictionary.Translate("Channels");
            btnLoadChannels.Content = dictionary.Translate("LoadChannels");
            btnLoadSave.Content = dictionary.Translate("LoadSave");
            btnLSTempFile.Content = dictionary.Translate("LoadSettings");
            btnCancel.Content = dictionary.Translate("Cancel");
        }

        /// <summary>
        /// The two routes through saved files are shown when asked for, and enabled only when such
        /// files exist.
        /// </summary>
        public Option ShowWindow(bool showLoadSave, bool loadSaveEnabled, bool showLSTempFile, bool lsTempFileEnabled)
        {
            btnLoadSave.Visibility = showLoadSave ? Visibility.Visible : Visibility.Collapsed;
            btnLoadSave.IsEnabled = loadSaveEnabled;
            btnLSTempFile.Visibility = showLSTempFile ? Visibility.Visible : Visibility.Collapsed;
            btnLSTempFile.IsEnabled = lsTempFileEnabled;
            ShowDialog();
            return result;
        }

        private void btnLoadChannels_Click(object sender, RoutedEventArgs e)
        {
            result = Option.LoadChannels;
            Close();
        }

        private void btnLoadSave_Click(object sender, RoutedEventArgs e)
        {
            result = Option.LoadSave;
            Close();
        }

        private void btnLSTempFile_Click(object sender, RoutedEventArgs e)
        {
            result = Option.LSTempFile;
            Close();
        }
    }
}
