/*
 * Picks one of the saves of the DMS host: each save is a folder under
 * <mainDirectoryPath>/<LSFolder> holding the settings files of the views that were open. ShowWindow
 * returns the paths of the files of the chosen save, or an empty list when none is chosen.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using dct;

namespace dmslib
{
    public partial class LoadSaveWindow : Window
    {
        private string lsDirectory;
        private List<string> result = new List<string>();

        public LoadSaveWindow(MainData mainData, LngDictionary dictionary)
        {
            InitializeComponent();
            lsDirectory = Path.Combine(mainData.mainDirectoryPath, mainData.LSFolder);

            Title = dictionary.Translate("Load");
            btnOK.Content = dictionary.Translate("Load");
            btnCancel.Content = dictionary.Translate("Cancel");

            if (Directory.Exists(lsDirectory))
            {
                lbSaves.ItemsSource = new DirectoryInfo(lsDirectory).GetDirectories()
                    .OrderByDescending(x => x.LastWriteTime)
                    .Select(x => x.Name)
                    .ToList();
            }
        }

        public List<string> ShowWindow()
        {
            ShowDialog();
            return result;
        }

        private void lbSaves_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lbSaves.SelectedItem != null) btnOK_Click(sender, e);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (lbSaves.SelectedItem == null) return;
            result = Directory.GetFiles(Path.Combine(lsDirectory, (string)lbSaves.SelectedItem)).ToList();
            Close();
        }
    }
}
