/*
 * Adds or edits a unit of measurement in the UnitConverter table of the DMS database and in the
 * given converter. ADD makes a new unit of the given physical size; UPDATE changes the user name,
 * factor and offset of an existing unit (a read-only unit cannot be changed); UPDATE_PS makes a
 * new physical size with its first unit. A value converts to the physical size's base unit as
 * value * factor + offset. A user name that differs from the shown translation is stored as the
 * entry's temp part. ShowWindow is true when the unit was written, and hands it back by ref.
 */
using System;
using System.Windows;
using dct;
using Microsoft.Data.SqlClient;

namespace dmslib
{
    public partial class AddUnit : Window
    {
        public enum AddUnitMode { ADD, UPDATE, UPDATE_PS }

        public const string TableName = "UnitConverter";

        private UnitConverter unitConverter;
        private LngDictionary dictionary;
        private AddUnitMode mode;
        private UnitConverter.unitType unit;
        private string connectionString;
        private string databaseName;
        private bool done = false;

        public AddUnit(UnitConverter unitConverter, LngDictionary dictionary, AddUnitMode mode, UnitConverter.unitType unit, string connectionString, string databaseName)
        {
            this.unitConverter = unitConverter;
            this.dictionary = dictionary;
            this.mode = mode;
            // A null unit is replaced by an empty unitType, so the field reads below need no null
            // checks; in ADD mode an empty physical size is what unlocks the physical-size box at
            // the next step.
            this.unit = unit ?? new UnitConverter.unitType();
            this.connectionString = connectionString;
            this.databaseName = databaseName;
            InitializeComponent();

            Title = dictionary.Translate(mode == AddUnitMode.UPDATE ? "EditUnit" : "AddUnit");
            lblPhysicalSize.Text = dictionary.Translate("PhysicalSize");
            lblPhysicalSizeUser.Text = dictionary.Translate("PhysicalSizeUserName");
            lblName.Text = dictionary.Translate("Unit");
            lblNameUser.Text = dictionary.Translate("UnitUserName");
            lblFactor.Text = dictionary.Translate("Factor");
            lblOffset.Text = dictionary.Translate("Offset");
            btnCancel.Content = dictionary.Translate("Cancel");

            tbPhysicalSize.Text = this.unit.physicalSize;
            // The user-name boxes show the stored entry with its translation excluded; UserName
            // later compares the typed text against this same ExcludeTranslation result to tell
            // whether the user changed it.
            tbPhysicalSizeUser.Text = dictionary.ExcludeTranslation(this.unit.physicalSizeUser, this.unit.physicalSize);
            tbName.Text = this.unit.name;
            tbNameUser.Text = dictionary.ExcludeTranslation(this.unit.nameUser, this.unit.name);
            // Factor and offset are shown with the invariant culture, so the decimal point is '.'
            // whatever the system settings are.
            tbFactor.Text = this.unit.factor.ToString(System.Globalization.CultureInfo.InvariantCulture);
            tbOffset.Text = this.unit.offset.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The physical size can be typed only for a new size (UPDATE_PS) or for ADD without a
            // preset size; with a preset size, ADD puts the new unit under that size.
            tbPhysicalSize.IsEnabled = mode == AddUnitMode.UPDATE_PS || (mode == AddUnitMode.ADD && string.IsNullOrEmpty(this.unit.physicalSize));
            tbPhysicalSizeUser.IsEnabled = mode == AddUnitMode.UPDATE_PS;
            // The name cannot change in UPDATE because WriteUnit's UPDATE statement finds the row
            // by Name and PhysicalSize.
            tbName.IsEnabled = mode != AddUnitMode.UPDATE;
            // For a read-only unit in UPDATE, every editable box and OK are disabled, so the
            // window can only be cancelled.
            if (mode == AddUnitMode.UPDATE && this.unit.readOnly)
            {
                tbNameUser.IsEnabled = false;
                tbFactor.IsEnabled = false;
                tbOffset.IsEnabled = false;
                btnOK.IsEnabled = false;
            }
        }

        /// <summary>
        /// The unit is read from the window argument, not from this instance; the ref unit is left
        /// untouched when nothing was written.
        /// </summary>
        public bool ShowWindow(AddUnit window, ref UnitConverter.unitType unit)
        {
            window.ShowDialog();
            if (window.done) unit = window.unit;
            return window.done;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            string physicalSize = tbPhysicalSize.Text.Trim();
            string name = tbName.Text.Trim();
            double factor, offset;
            UnitConverter.unitType existing;

            if (physicalSize.Length == 0 || name.Length == 0)
            {
                MessageBox.Show(dictionary.Translate("cannotBeEmpty"), dictionary.Translate("Error!"));
                return;
            }
            // A zero factor is refused because value * factor + offset would then send every value
            // to the offset.
            if (!ConvertDouble.TryConvertToDouble(tbFactor.Text, out factor) || factor == 0
                || !ConvertDouble.TryConvertToDouble(tbOffset.Text, out offset))
            {
                MessageBox.Show(dictionary.Translate("InvalidData"), dictionary.Translate("Error!"));
                return;
            }
            // Unit names must be unique across the converter for a new unit; in UPDATE the name
            // found is the edited unit itself.
            if (mode != AddUnitMode.UPDATE && unitConverter.TryGetUnitParameters(name, out existing))
            {
                MessageBox.Show(name + " " + dictionary.Translate("alreadyExistsInDatabase!"), dictionary.Translate("Error!"));
                return;
            }
            // The new physical size is compared with the first element of each entry that
            // GetPhysicalSizes returns.
            if (mode == AddUnitMode.UPDATE_PS && unitConverter.GetPhysicalSizes().Exists(x => x[0] == physicalSize))
            {
                MessageBox.Show(physicalSize + " " + dictionary.Translate("alreadyExistsInDatabase!"), dictionary.Translate("Error!"));
                return;
            }

            // readOnly and isDefault cannot be edited here and are carried over from the original
            // unit.
            UnitConverter.unitType result = new UnitConverter.unitType()
            {
                physicalSize = physicalSize,
                physicalSizeUser = UserName(unit.physicalSizeUser, unit.physicalSize, tbPhysicalSizeUser.Text.Trim()),
                name = name,
                nameUser = UserName(unit.nameUser, unit.name, tbNameUser.Text.Trim()),
                factor = factor,
                offset = offset,
                readOnly = unit.readOnly,
                isDefault = unit.isDefault
            };

            // If the write throws, the message is shown and the window stays open; the converter
            // is not touched and done stays false.
            try
            {
                WriteUnit(result);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, dictionary.Translate("Error!"));
                return;
            }

            // In UPDATE the converter's own entry is changed in place, so code holding that object
            // sees the new values, and that entry becomes the result; otherwise the result is
            // added to the list that GetUnitList returns.
            if (mode == AddUnitMode.UPDATE && unitConverter.TryGetUnitParameters(name, out existing))
            {
                existing.nameUser = result.nameUser;
                existing.factor = result.factor;
                existing.offset = result.offset;
                result = existing;
            }
            else unitConverter.GetUnitList().Add(result);

            unit = result;
            done = true;
            Close();
        }

        /// <summary>
        /// The stored user name: unchanged when the text is the shown translation (or empty),
        /// else the entry with the text as its temp part.
        /// </summary>
        private string UserName(string translations, string key, string text)
        {
            // Empty text or text equal to the shown translation keeps the stored entry as it is,
            // with null becoming ""; any other text goes through AddOrUpdateTemporaryTranslation.
            if (text.Length == 0 || text == dictionary.ExcludeTranslation(translations, key)) return translations ?? "";
            return dictionary.AddOrUpdateTemporaryTranslation(translations, text);
        }

        private void WriteUnit(UnitConverter.unitType u)
        {
            string table = UnitConverter.TableName(databaseName, TableName);
            // UPDATE writes only NameUser, Factor and Offset; ADD and UPDATE_PS insert a full row
            // with UnitConverter.InsertSql.
            string sql = mode == AddUnitMode.UPDATE
                ? "UPDATE " + table + " SET [NameUser]=@NameUser,[Factor]=@Factor,[Offset]=@Offset WHERE [Name]=@Name AND [PhysicalSize]=@PhysicalSize"
                : UnitConverter.InsertSql(table);

            // A connection is opened for each write and disposed by the using block; exceptions
            // propagate to btnOK_Click, which reports them.
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand command = UnitConverter.UnitCommand(sql, connection, null, u))
                    command.ExecuteNonQuery();
            }
        }
    }
}
