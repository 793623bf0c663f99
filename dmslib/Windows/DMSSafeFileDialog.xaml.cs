/*
 * Asks for the decimal and data separators of a text export (starting from the saved export
 * options) and then for the file to write. ShowWindow is true when a file was chosen; the two
 * separators must differ.
 */
using System;
using System.Windows;
using dct;
using Microsoft.Win32;

namespace dmslib
{
    public partial class DMSSafeFileDialog : Window
    {
        private LngDictionary dictionary;
        /// <summary>
        /// The options start from the saved default export settings, and only the two separators
        /// are changed before they are handed back.
        /// </summary>
        private DataExportOptionsType options;
        /// <summary>
        /// Set by ShowWindow before the dialog opens and used as the start of the suggested file
        /// name.
        /// </summary>
        private string defaultName = "";
        private string filepath = "";
        private bool done = false;

        public DMSSafeFileDialog(LngDictionary dictionary, MainData mainData)
        {
            this.dictionary = dictionary;
            InitializeComponent();
            options = new DataExportOptionsType(mainData, DataExportOptionsType.SettingsType.Default);

            Title = dictionary.Translate("Export");
            tbDecimalSeparator.Text = dictionary.Translate("DecimalSeparator");
            tbDataSeparator.Text = dictionary.Translate("DataSeparator");
            btnSave.Content = dictionary.Translate("Save");
            btnCancel.Content = dictionary.Translate("Cancel");

            FillComboBox(cbDecimalSeparator, DataSenderSettings.DecimalSeparators, options.DecimalSeparator);
            FillComboBox(cbDataSeparator, DataSenderSettings.DataSeparators, options.DataSeparator);
        }

        public bool ShowWindow(string defaultName, out string filepath, out DataExportOptionsType options)
        {
            this.defaultName = defaultName;
            ShowDialog();
            // On cancel the caller gets an empty path and null options.
            filepath = done ? this.filepath : "";
            options = done ? this.options : null;
            return done;
        }

        /// <summary>
        /// Column 0 of each table row is the dictionary key that is shown, and column 1 is the
        /// separator value. Each combo index equals its row index, which btnSave_Click relies on.
        /// If the saved value is in no row, the first row is selected.
        /// </summary>
        private void FillComboBox(System.Windows.Controls.ComboBox comboBox, string[,] table, string selected)
        {
            for (int i = 0; i < table.GetLength(0); i++)
            {
                comboBox.Items.Add(dictionary.Translate(table[i, 0]));
                if (table[i, 1] == selected) comboBox.SelectedIndex = i;
            }
            if (comboBox.SelectedIndex == -1) comboBox.SelectedIndex = 0;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string decimalSeparator = DataSenderSettings.DecimalSeparators[cbDecimalSeparator.SelectedIndex, 1];
            string dataSeparator = DataSenderSettings.DataSeparators[cbDataSeparator.SelectedIndex, 1];
            // Equal separators would make a decimal mark indistinguishable from a column break in
            // the exported text.
            if (decimalSeparator == dataSeparator)
            {
                MessageBox.Show(dictionary.Translate("DecimalAndDataSeparatorMustDiffer!"), dictionary.Translate("Error!"));
                return;
            }

            SaveFileDialog dialog = new SaveFileDialog();
            // The suggested name is defaultName, an underscore and the local time as
            // yyyyMMdd_HHmmss, so repeated exports get different names.
            dialog.FileName = defaultName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";
            dialog.Filter = "CSV (*.csv)|*.csv|Text (*.txt)|*.txt";
            // Cancelling the file dialog keeps this window open, so the separators can still be
            // changed; nothing is stored.
            if (dialog.ShowDialog(this) != true) return;

            options.DecimalSeparator = decimalSeparator;
            options.DataSeparator = dataSeparator;
            filepath = dialog.FileName;
            done = true;
            Close();
        }
    }
}
