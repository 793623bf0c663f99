/*
 * Saves a program's settings (DMSSaves) under a name in a folder, or loads them back. Each save
 * is the file <folder>/<name>.cfg. Load returns what was read; with nothing read it returns a
 * DMSSaves whose parts are null, which the callers take as "nothing loaded". Save and SavePerf
 * write the given DMSSaves, asking before an existing save is overwritten, and return it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using dct;

namespace dmslib
{
    public partial class LoadSaveWindow2 : Window
    {
        /// <summary>
        /// Load hides the name box; Save and SavePerf take the same path in this window, both
        /// writing dmsSaves.
        /// </summary>
        public enum LsOption { Load, Save, SavePerf }

        private const string extension = ".cfg";

        private LsOption option;
        /// <summary>
        /// The settings to write; when a save is cancelled, this same object is returned.
        /// </summary>
        private DMSSaves dmsSaves;
        private LngDictionary dictionary;
        private string directory;
        /// <summary>
        /// Stays null until OK succeeds, which is how ShowWindow tells a cancel apart.
        /// </summary>
        private DMSSaves result = null;

        public LoadSaveWindow2(LsOption option, DMSSaves dmsSaves, LngDictionary dictionary, string directory)
        {
            this.option = option;
            this.dmsSaves = dmsSaves;
            this.dictionary = dictionary;
            this.directory = directory;
            InitializeComponent();

            Title = dictionary.Translate(option == LsOption.Load ? "Load" : "Save");
            tbNameLabel.Text = dictionary.Translate("Name");
            btnOK.Content = dictionary.Translate(option == LsOption.Load ? "Load" : "Save");
            btnCancel.Content = dictionary.Translate("Cancel");
            if (option == LsOption.Load)
            {
                tbName.Visibility = Visibility.Collapsed;
                tbNameLabel.Visibility = Visibility.Collapsed;
            }
            RefreshList();
        }

        public DMSSaves ShowWindow()
        {
            ShowDialog();
            if (result != null) return result;
            if (option == LsOption.Load) return new DMSSaves() { newChannels = null, dsData = null };
            // A save returns this object whether it was written or not.
            return dmsSaves;
        }

        /// <summary>
        /// Names of the saves in the folder, newest first.
        /// </summary>
        private static List<string> GetSaveNames(string directory)
        {
            // A missing folder gives an empty list; the folder is created only when something is
            // saved.
            if (!Directory.Exists(directory)) return new List<string>();
            // Only .cfg files are listed, with the extension removed so that GetPath can rebuild
            // the path from the name.
            return new DirectoryInfo(directory).GetFiles("*" + extension)
                .OrderByDescending(x => x.LastWriteTime)
                .Select(x => Path.GetFileNameWithoutExtension(x.Name))
                .ToList();
        }

        private void RefreshList()
        {
            lbSaves.ItemsSource = GetSaveNames(directory);
        }

        private string GetPath(string name)
        {
            return Path.Combine(directory, name + extension);
        }

        private void lbSaves_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Picking a save copies its name into the box, so saving then targets that file, after
            // the overwrite question.
            if (lbSaves.SelectedItem != null) tbName.Text = (string)lbSaves.SelectedItem;
        }

        private void lbSaves_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click acts as OK: it loads the save or saves under the name that was just
            // copied.
            if (lbSaves.SelectedItem != null) btnOK_Click(sender, e);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (option == LsOption.Load)
            {
                if (lbSaves.SelectedItem == null) return;
                // A null result means the file could not be read; the window stays open for
                // another choice.
                DMSSaves loaded = Serialization.DeserializeObject<DMSSaves>(GetPath((string)lbSaves.SelectedItem));
                if (loaded == null)
                {
                    MessageBox.Show(dictionary.Translate("CannotLoadFile!"), dictionary.Translate("Error!"));
                    return;
                }
                result = loaded;
            }
            else
            {
                string name = tbName.Text.Trim();
                // Empty names and names with characters invalid in file names, such as '/', are
                // refused before any path is built.
                if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                {
                    MessageBox.Show(dictionary.Translate("InvalidName!"), dictionary.Translate("Error!"));
                    return;
                }
                string path = GetPath(name);
                // Declining the overwrite question leaves the window open and the file untouched.
                if (File.Exists(path) && !MyMessageBox.ShowWindow(this, dictionary.Translate("DoYouWantToOverwriteIt?"), dictionary.Translate("Save")))
                    return;
                // The folder is created on the first save; the call does nothing when it already
                // exists.
                Directory.CreateDirectory(directory);
                // If the serializer reports failure, the window stays open and result stays null.
                if (!Serialization.SerializeObject(path, dmsSaves))
                {
                    MessageBox.Show(dictionary.Translate("CannotSaveFile!"), dictionary.Translate("Error!"));
                    return;
                }
                // result is set only after a successful write, just before the window closes.
                result = dmsSaves;
            }
            Close();
        }
    }
}
