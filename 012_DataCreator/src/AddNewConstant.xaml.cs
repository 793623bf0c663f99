/*
 * Asks for the name and the value of a formula constant, new or edited.
 */
using System;
using System.Windows;
using dct;
using dmslib;

namespace DataCreator
{
    /// <summary>
    /// Interaction logic for AddNewConstant.xaml
    /// </summary>
    public partial class AddNewConstant : Window
    {
        LngDictionary dictionary;
        ConstantType constant = null;

        public AddNewConstant(LngDictionary dictionary)
        {
            this.dictionary = dictionary;
            InitializeComponent();
            lblName.Content = dictionary.Translate("Name");
            lblValue.Content = dictionary.Translate("Value");
            btnCancel.Content = dictionary.Translate("Cancel");
        }

        /// <summary>
        /// Opens the window on an existing constant, to edit it.
        /// </summary>
        public AddNewConstant(ConstantType constant, LngDictionary dictionary) : this(dictionary)
        {
            tbName.Text = constant.name;
            tbValue.Text = constant.value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True with the constant entered when the user confirms; false on cancel.
        /// </summary>
        public bool ShowWindow(out ConstantType constant, bool addMode = true)
        {
            Title = dictionary.Translate(addMode ? "AddNew" : "Edit");
            ShowDialog();
            constant = this.constant;
            return constant != null;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            string err = "";
            if (String.IsNullOrWhiteSpace(tbName.Text)) err += "- '" + lblName.Content + "' " + dictionary.Translate("cannotBeEmpty") + Environment.NewLine;
            if (!ConvertDouble.TryConvertToDouble(tbValue.Text, out double value)) err += "- '" + lblValue.Content + "' " + dictionary.Translate("cannotParse") + Environment.NewLine;
            if (err != "")
            {
                MessageBox.Show(dictionary.Translate("WrongParameters!") + Environment.NewLine + err, dictionary.Translate("Warning!"));
                return;
            }

            constant = new ConstantType() { name = tbName.Text.Trim(), value = value };
            Close();
        }
    }
}
