/*
 * A user control that edits one pumping-schedule additive: its unit, unit number, type, additive
 * number and name. On Loaded it fills the combo boxes from the dmslib enums and from fixed number
 * ranges, and preselects the additive's current values. Only after that does it hook up the change
 * handlers. From then on, each edit is written straight into the additive object, and CheckData
 * marks the row red while an id is -1.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using dmslib;
using dct;
using static dmslib.PumpingScheduleType;

namespace WellboreView3D
{
    public partial class ucAdditiveField : UserControl
    {
        /// <summary>
        /// Untranslated enum names, kept at the same indexes as the translated combo items so that
        /// a selection can be mapped back to an enum value.
        /// </summary>
        List<string> additiveTypes = new List<string>();
        List<string> additiveUnits = new List<string>();

        LngDictionary dictionary = null;
        /// <summary>
        /// The additive being edited. The selection and text handlers write each change into it
        /// immediately.
        /// </summary>
        dmslib.PumpingScheduleType.AdditiveType additive = null;
        //-----------------------------------------------------------------------------------------
        public ucAdditiveField(dmslib.PumpingScheduleType.AdditiveType additive, LngDictionary dictionary)
        {
            this.additive = additive;
            this.dictionary = dictionary;

            InitializeComponent();
        }
        //-----------------------------------------------------------------------------------------
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Filling AdditiveUnits combobox ///////////
            foreach (dmslib.PumpingScheduleType.AdditiveUnits unit in Enum.GetValues(typeof(dmslib.PumpingScheduleType.AdditiveUnits))) {
                additiveUnits.Add(unit.ToString());
                // The shown text is translated, while the list above keeps the raw name. The item
                // matching the additive's unit is selected, or the first item if none matches.
                cbUnit.Items.Add(dictionary.Translate(unit.ToString()));
                if (additive.Unit == unit) cbUnit.SelectedIndex = cbUnit.Items.Count - 1;
            }
            if (cbUnit.Items.Count > 0 && cbUnit.SelectedIndex == -1) cbUnit.SelectedIndex = 0;

            // Filling AdditiveUnitsID combobox ///////////
            for (int i = 1; i <= 10; i++) {
                // The items are the numbers 1 to 10 in order, so index + 1 equals the item. A
                // UnitId outside that range leaves nothing selected.
                cbUnitID.Items.Add(i);
                if (additive.UnitId == i) cbUnitID.SelectedItem = i;
            }

            // Filling AddtiveTypes combobox //////////////
            foreach (dmslib.PumpingScheduleType.AdditiveTypes adType in Enum.GetValues(typeof(dmslib.PumpingScheduleType.AdditiveTypes))) {
                additiveTypes.Add(adType.ToString());
                cbAdditiveType.Items.Add(dictionary.Translate(adType.ToString()));
                if (additive.Type == adType) cbAdditiveType.SelectedIndex = cbAdditiveType.Items.Count - 1;
            }
            if (cbAdditiveType.Items.Count > 0 && cbAdditiveType.SelectedIndex == -1) cbAdditiveType.SelectedIndex = 0;

            // Filling Additive Number (ID) combobox ////////////////
            for (int i = 1; i <= 50; i++) {
                // This uses the same scheme as the unit number, over 1 to 50.
                cbAdditiveID.Items.Add(i);
                if (additive.Id == i) cbAdditiveID.SelectedItem = i;
            }

            // Fill Additive Name field /////////////
            tbAdditiveName.Text = additive.Name;

            // Set selection changed or text changed methods ////////
            cbUnit.SelectionChanged += cbUnit_SelectionChanged;
            // The handlers are attached only after the controls are filled and preselected, so the
            // initial selection does not write back into the additive.
            cbUnitID.SelectionChanged += cbUnitID_SelectionChanged;
            cbAdditiveType.SelectionChanged += cbAdditiveType_SelectionChanged;
            cbAdditiveID.SelectionChanged += cbAdditiveID_SelectionChanged;
            tbAdditiveName.TextChanged += tbAdditiveName_TextChanged;
        }
        //-----------------------------------------------------------------------------------------
        private void cbUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            additive.Unit = Unit;
        }
        //-----------------------------------------------------------------------------------------
        public dmslib.PumpingScheduleType.AdditiveType Additive {
            get { return additive; }
        }
        //-----------------------------------------------------------------------------------------
        public dmslib.PumpingScheduleType.AdditiveUnits Unit {
            get {
                // Finds the enum value whose name equals the raw name at the selected index. With
                // no selection, it returns the enum's default value.
                if (cbUnit.SelectedIndex != -1)
                    foreach (dmslib.PumpingScheduleType.AdditiveUnits unit in Enum.GetValues(typeof(dmslib.PumpingScheduleType.AdditiveUnits)))
                        if (additiveUnits[cbUnit.SelectedIndex] == unit.ToString()) return unit;
                return default(dmslib.PumpingScheduleType.AdditiveUnits);
            }
            set {
                // Selects by raw name. A value with no matching name leaves the selection
                // unchanged.
                int index = additiveUnits.FindIndex(x => x == value.ToString());
                if (index != -1) cbUnit.SelectedIndex = index;
            }
        }
        //-----------------------------------------------------------------------------------------
        public int UnitID {
            // This relies on the items being 1 to 10 in order: index 3 gives 4, and no selection
            // gives 0.
            get { return cbUnitID.SelectedIndex + 1; }
            // Matches the boxed int item by value, so a number outside 1 to 10 selects nothing.
            set { cbUnitID.SelectedItem = value; }
        }
        //-----------------------------------------------------------------------------------------
        public string AdditiveName {
            get { return tbAdditiveName.Text; }
            set { tbAdditiveName.Text = value; }
        }
        //-----------------------------------------------------------------------------------------
        public int AdditiveID {
            // Works the same way as UnitID, over 1 to 50.
            get { return cbAdditiveID.SelectedIndex + 1; }
            set { cbAdditiveID.SelectedItem = value; }
        }
        //-----------------------------------------------------------------------------------------
        public dmslib.PumpingScheduleType.AdditiveTypes AdditiveType {
            get {
                if (cbAdditiveType.SelectedIndex != -1)
                    foreach (dmslib.PumpingScheduleType.AdditiveTypes adType in Enum.GetValues(typeof(dmslib.PumpingScheduleType.AdditiveTypes)))
                        if (additiveTypes[cbAdditiveType.SelectedIndex] == adType.ToString()) return adType;
                return default(dmslib.PumpingScheduleType.AdditiveTypes);
            }
            set {
                int index = additiveTypes.FindIndex(x => x == value.ToString());
                if (index != -1) cbAdditiveType.SelectedIndex = index;
            }
        }
        //-----------------------------------------------------------------------------------------
        private void tbAdditiveName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the name at 30 characters by cutting the excess just before the caret, which
            // removes the most recently typed or pasted text. Example: with 33 characters and the
            // caret at 15, the excess is 3 and start is 12, so characters 12 to 14 are removed and
            // the caret goes to 12. If the caret is nearer the start than the excess, the tail
            // after position 30 is cut instead.
            if (tbAdditiveName.Text.Length > 30) {
                int excess = tbAdditiveName.Text.Length - 30;
                int start = tbAdditiveName.CaretIndex >= excess ? tbAdditiveName.CaretIndex - excess : 30;
                // Setting Text raises TextChanged again. That nested call sees 30 characters and
                // only stores the name.
                tbAdditiveName.Text = tbAdditiveName.Text.Remove(start, excess);
                tbAdditiveName.CaretIndex = start;
                e.Handled = true;
            }
            additive.Name = tbAdditiveName.Text;
        }
        //-----------------------------------------------------------------------------------------
        private void cbAdditiveID_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            additive.Id = AdditiveID;
        }
        //-----------------------------------------------------------------------------------------
        private void cbAdditiveType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            additive.Type = AdditiveType;
        }
        //-----------------------------------------------------------------------------------------
        private void cbUnitID_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            additive.UnitId = UnitID;
        }
        //-----------------------------------------------------------------------------------------
        public bool CheckData()
        {
            // Checks the values held in the additive rather than the combos, and only -1 counts as
            // unset. The row turns red when either id is unset, and the method returns true only
            // when both are set.
            bool flag = false;
            if (additive.UnitId == -1) flag = true;
            if (additive.Id == -1) flag = true;

            if (flag) gdAll.Background = System.Windows.Media.Brushes.Red;
            else gdAll.Background = System.Windows.Media.Brushes.Transparent;

            return !flag;
        }
    }
}
