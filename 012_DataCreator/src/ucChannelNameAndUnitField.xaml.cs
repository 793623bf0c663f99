/*
 * A row editor for one channel: a name box that strips punctuation, two linked combo boxes for
 * physical size and unit filled from the unit converter, an Edit button, a visibility check box
 * and an optional colour. Picking a physical size rebuilds the unit list for that size. The last
 * entry in each combo opens the AddUnit window, and so does the Edit button for the selected unit;
 * afterwards both lists are refilled and reselected by key. Combo item i mirrors entry i of
 * physicalSizeNames or unitNames, so indices pass directly between them. Visibility and colour
 * start from the parameters string on Loaded and are then kept in the public isVisible and color
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using dct;
using System.Windows.Input;
using System.Windows.Documents;
using dmslib;

namespace DataCreator
{
    /// <summary>
    /// Interaction logic for ucChannelNameAndUnitField.xaml
    /// </summary>
    public partial class ucChannelNameAndUnitField : UserControl
    {
        /// <summary>
        /// Raised, with this control as sender, whenever the name box or the translations tab gets
        /// focus.
        /// </summary>
        public event RoutedEventHandler selectedItem;
        /// <summary>
        /// Raised at the end of cbUnit_Loaded, after any preset unit has been selected.
        /// </summary>
        public event RoutedEventHandler allLoaded;

        UnitConverter unitConverter;
        LngDictionary dictionary;
        /// <summary>
        /// Last accepted selections, with -1 meaning none. They are used to roll back when a
        /// dropdown closes with nothing picked or the AddUnit window is cancelled.
        /// </summary>
        int lastPhysicalSizeSelectedIndex = -1;
        int lastUnitSelectedIndex = -1;
        /// <summary>
        /// Rows from GetPhysicalSizes. Element 0 is the key matched against unitType.physicalSize.
        /// </summary>
        public List<string[]> physicalSizeNames;
        /// <summary>
        /// One [name, nameUser] pair per unit of the current physical size. It stays null until
        /// FillComboBoxUnit first runs with a physical size selected.
        /// </summary>
        public List<string[]> unitNames;
        bool smallView = false;
        string parameters = "";
        public bool isVisible = true;
        /// <summary>
        /// Read by the owner; null means no colour is chosen.
        /// </summary>
        public Brush color = null;

        /// <summary>
        /// Set at the end of UserControl_Loaded. Until then cbEnableColor_Changed ignores changes,
        /// so checking the box from the parameters opens no dialog.
        /// </summary>
        bool isLoaded = false;
        Window parent;
        string connectionString;
        /// <summary>
        /// The preset unit. The two constructors without a unit leave it at its default, and the
        /// Loaded handlers preselect only when it is non-null with both physicalSize and name set.
        /// </summary>
        UnitConverter.unitType unit;
        string defaultDatabaseName;

        /// <summary>
        /// Full view with visibility and colour read from parameters, and no preset unit.
        /// </summary>
        public ucChannelNameAndUnitField(Window parent, LngDictionary dictionary, UnitConverter unitConverter, string connectionString, string defaultDatabaseName, string parameters)
        {
            InitializeComponent();

            this.dictionary = dictionary;
            this.unitConverter = unitConverter;
            this.parent = parent;
            this.connectionString = connectionString;
            this.defaultDatabaseName = defaultDatabaseName;
            this.parameters = parameters;
        }

        /// <summary>
        /// Like the first constructor, with a preset unit that the combo Loaded handlers select.
        /// </summary>
        public ucChannelNameAndUnitField(Window parent, LngDictionary dictionary, UnitConverter unitConverter, string connectionString, UnitConverter.unitType unit, string defaultDatabaseName, string parameters)
        {
            InitializeComponent();

            this.dictionary = dictionary;
            this.unitConverter = unitConverter;
            this.parent = parent;
            this.connectionString = connectionString;
            this.unit = unit;
            this.defaultDatabaseName = defaultDatabaseName;
            this.parameters = parameters;
        }

        /// <summary>
        /// Takes no parameters string, so parameters stays empty; when smallView is true the layout
        /// is compacted at once.
        /// </summary>
        public ucChannelNameAndUnitField(Window parent, LngDictionary dictionary, UnitConverter unitConverter, string connectionString, string defaultDatabaseName, bool smallView)
        {
            InitializeComponent();

            this.dictionary = dictionary;
            this.unitConverter = unitConverter;
            this.parent = parent;
            this.connectionString = connectionString;
            this.defaultDatabaseName = defaultDatabaseName;
            this.smallView = smallView;

            if (smallView)
                LoadSmallView();
        }

        /// <summary>
        /// Small-view variant that also presets the channel name and unit.
        /// </summary>
        public ucChannelNameAndUnitField(Window parent, LngDictionary dictionary, UnitConverter unitConverter, string connectionString, string channelName, UnitConverter.unitType unit, string defaultDatabaseName, bool smallView)
        {
            InitializeComponent();

            this.dictionary = dictionary;
            this.unitConverter = unitConverter;
            this.parent = parent;
            this.connectionString = connectionString;
            this.unit = unit;
            this.defaultDatabaseName = defaultDatabaseName;
            this.smallView = smallView;

            tbName.Text = channelName;

            if (smallView)
                LoadSmallView();
        }

        /// <summary>
        /// Hides the id label, Edit button and translations tab and shrinks their Auto columns to
        /// zero. The visibility and colour columns are zeroed as well, which hides those check
        /// boxes without collapsing them.
        /// </summary>
        void LoadSmallView()
        {
            cd0.Width = new GridLength(0, GridUnitType.Pixel);
            lblId.Visibility = Visibility.Collapsed;

            cd5.Width = new GridLength(0, GridUnitType.Pixel);
            tcTranslations.Visibility = Visibility.Collapsed;

            cd4.Width = new GridLength(0, GridUnitType.Pixel);
            btnEdit.Visibility = Visibility.Collapsed;

            cd6.Width = new GridLength(0, GridUnitType.Pixel);
            cd7.Width = new GridLength(0, GridUnitType.Pixel);

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked here raises the check-box handlers while isLoaded is still false,
            // so no colour dialog opens.
            isVisible = UnitList.GetVisibilityFromParameters(parameters);
            cbIsVisible.IsChecked = isVisible;
            
            color = UnitList.GetColorFromParameters(parameters);
            // A null colour leaves the enable box unchecked and the swatch transparent.
            if (color != null)
            {
                cbEnableColor.IsChecked = true;
                rctColor.Fill = color;
            }

            // Must stay last, because cbEnableColor_Changed only acts after this.
            isLoaded = true;
        }

        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
            if (selectedItem != null)
                selectedItem(this, new RoutedEventArgs());
        }

        private void cbUnitPhysicalSize_Loaded(object sender, RoutedEventArgs e)
        {
            // The list is filled here only when a full preset unit exists; otherwise it stays
            // empty until the dropdown first opens.
            if (unit != null)
            {
                if (!string.IsNullOrEmpty(unit.physicalSize) && !string.IsNullOrEmpty(unit.name))
                {
                    FillComboBoxPhysicalSize();

                    int index = physicalSizeNames.FindIndex(x => x[0] == unit.physicalSize);
                    if (index != -1)
                        cbUnitPhysicalSize.SelectedIndex = index;
                }
            }

            // The SelectionChanged handler is attached only after the preset selection is made, so
            // preselecting never opens AddUnit or rebuilds the unit list.
            lastPhysicalSizeSelectedIndex = cbUnitPhysicalSize.SelectedIndex;
            cbUnitPhysicalSize.SelectionChanged += cbUnitPhysicalSize_SelectionChanged;
        }

        private void cbUnitPhysicalSize_DropDownOpened(object sender, EventArgs e)
        {
            // Refilled on every open. Items.Clear drops the current selection, and DropDownClosed
            // restores it if the user picks nothing.
            FillComboBoxPhysicalSize();
            TurnOnOffButtonEdit();
        }

        private void cbUnitPhysicalSize_DropDownClosed(object sender, EventArgs e)
        {
            // Closing without a pick leaves -1 after the refill. Restoring the physical size
            // raises SelectionChanged, which rebuilds the unit list and clears its selection, so
            // the unit index must be restored after it.
            if (cbUnitPhysicalSize.SelectedIndex == -1)
            {
                cbUnitPhysicalSize.SelectedIndex = lastPhysicalSizeSelectedIndex;
                cbUnit.SelectedIndex = lastUnitSelectedIndex;
            }
        }

        private void cbUnitPhysicalSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbUnit == null)
                return;

            // Items.Clear in the fill methods raises SelectionChanged while the list is empty.
            // This guard makes that a no-op and keeps lastPhysicalSizeSelectedIndex intact.
            if (cbUnitPhysicalSize.Items.Count == 0)
                return;
            
            // The last item is the translated AddNew entry, one past the end of physicalSizeNames.
            // For example, with 5 physical sizes, index 5 opens AddUnit to create a physical size.
            if (cbUnitPhysicalSize.SelectedIndex == cbUnitPhysicalSize.Items.Count - 1)
            {
                UnitConverter.unitType unit = new UnitConverter.unitType();
                AddUnit addUnit = new AddUnit(unitConverter, dictionary, AddUnit.AddUnitMode.UPDATE_PS, unit, connectionString, defaultDatabaseName);
                addUnit.Owner = parent;
                // ShowWindow fills the unit passed by ref, and its physicalSize and name are then
                // used to reselect both combos.
                bool result = addUnit.ShowWindow(addUnit, ref unit);
                if (result == true)
                {
                    FillComboBoxPhysicalSize();
                    int index2 = physicalSizeNames.FindIndex(x => x[0] == unit.physicalSize);
                    
                    // Setting the index re-enters this handler through the ordinary branch, which
                    // rebuilds the unit list before it is filled again below.
                    cbUnitPhysicalSize.SelectedIndex = index2;
                    
                    FillComboBoxUnit();
                    int index = unitNames.FindIndex(x => x[0] == unit.name);
                    cbUnit.SelectedIndex = index;
                }
                else
                {
                    cbUnitPhysicalSize.SelectedIndex = lastPhysicalSizeSelectedIndex;
                    cbUnit.SelectedIndex = lastUnitSelectedIndex;
                }
            }
            else
            {
                FillComboBoxUnit();

                // A physical size shown as "-" gets its first unit selected automatically.
                if ((string)cbUnitPhysicalSize.SelectedItem == "-")
                    cbUnit.SelectedIndex = 0;
            }

            // Recorded after any reselection, so a later cancel or empty close returns here.
            lastPhysicalSizeSelectedIndex = cbUnitPhysicalSize.SelectedIndex;
            TurnOnOffButtonEdit();
        }

        private void cbUnit_Loaded(object sender, RoutedEventArgs e)
        {
            if (unit != null)
            {
                if (!string.IsNullOrEmpty(unit.physicalSize) && !string.IsNullOrEmpty(unit.name))
                {
                    FillComboBoxUnit();

                    int index = unitNames == null ? -1 : unitNames.FindIndex(x => x[0] == unit.name);
                    if (index != -1)
                        cbUnit.SelectedIndex = index;
                }
            }

            // As with the physical size combo, the handler is attached only after preselection.
            lastUnitSelectedIndex = cbUnit.SelectedIndex;
            cbUnit.SelectionChanged += cbUnit_SelectionChanged;

            if (allLoaded != null)
                allLoaded(this, new RoutedEventArgs());
        }

        private void cbUnit_DropDownOpened(object sender, EventArgs e)
        {
            // Rebuilt for the current physical size on each open. With no physical size selected,
            // FillComboBoxUnit leaves this list as it is.
            FillComboBoxUnit();
            TurnOnOffButtonEdit();
        }

        private void cbUnit_DropDownClosed(object sender, EventArgs e)
        {
            // Restores the previous unit after an open whose refill cleared the selection.
            if (cbUnit.SelectedIndex == -1)
            {
                cbUnit.SelectedIndex = lastUnitSelectedIndex;
            }
        }

        private void cbUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the empty-list event raised by Items.Clear.
            if (cbUnit.Items.Count == 0)
                return;

            if (cbUnit.SelectedIndex != -1)
            {
                // The final AddNew entry creates a unit. Its physical size fields are copied from
                // what TryGetFirstUnitParameters returns for the selected physical size key, when
                // that call succeeds.
                if (cbUnit.SelectedIndex == cbUnit.Items.Count - 1)
                {
                    UnitConverter.unitType unit = new UnitConverter.unitType();
                    UnitConverter.unitType unitParams = new UnitConverter.unitType();
                    // Needs a selected physical size, because its index addresses
                    // physicalSizeNames directly.
                    if (unitConverter.TryGetFirstUnitParameters(physicalSizeNames[cbUnitPhysicalSize.SelectedIndex][0], ref unitParams))
                    {
                        unit.physicalSize = unitParams.physicalSize;
                        unit.physicalSizeUser = unitParams.physicalSizeUser;
                    }

                    AddUnit addUnit = new AddUnit(unitConverter, dictionary, AddUnit.AddUnitMode.ADD, unit, connectionString, defaultDatabaseName);
                    addUnit.Owner = parent;
                    bool result = addUnit.ShowWindow(addUnit, ref unit);
                    if (result == true)
                    {
                        FillComboBoxUnit();
                        int index = unitNames.FindIndex(x => x[0] == unit.name);
                        cbUnit.SelectedIndex = index;
                    }
                    else
                        cbUnit.SelectedIndex = lastUnitSelectedIndex;
                }
            }

            // Records -1 when nothing is selected.
            lastUnitSelectedIndex = cbUnit.SelectedIndex;
            TurnOnOffButtonEdit();
        }

        /// <summary>
        /// The button is enabled only when both combos have a selection, so cbUnit.SelectedIndex
        /// indexes unitNames. After a confirmed update, both lists are refilled and reselected by
        /// the names the window returned.
        /// </summary>
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            UnitConverter.unitType unit;
            if (unitConverter.TryGetUnitParameters(unitNames[cbUnit.SelectedIndex][0], out unit))
            {
                AddUnit addUnit = new AddUnit(unitConverter, dictionary, AddUnit.AddUnitMode.UPDATE, unit, connectionString, defaultDatabaseName);
                addUnit.Owner = parent;

                bool result = addUnit.ShowWindow(addUnit, ref unit);
                if (result == true)
                {

                    FillComboBoxPhysicalSize();
                    int index = physicalSizeNames.FindIndex(x => x[0] == unit.physicalSize);
                    cbUnitPhysicalSize.SelectedIndex = index;


                    FillComboBoxUnit();
                    int index2 = unitNames.FindIndex(x => x[0] == unit.name);
                    cbUnit.SelectedIndex = index2;
                }
            }
        }

        /// <summary>
        /// Enabled only when both combos have a selection whose displayed text is non-empty.
        /// </summary>
        void TurnOnOffButtonEdit()
        {
            //Turn on / off Edit button (Units)
            if (cbUnitPhysicalSize.SelectedIndex == -1 || cbUnit.SelectedIndex == -1)
                btnEdit.IsEnabled = false;
            else
            {
                if ((string)cbUnitPhysicalSize.SelectedItem == "" || (string)cbUnit.SelectedItem == "")
                    btnEdit.IsEnabled = false;
                else
                    btnEdit.IsEnabled = true;
            }
        }

        /// <summary>
        /// Replaces physicalSizeNames with a fresh GetPhysicalSizes result and rebuilds the combo
        /// one-to-one with it, plus a trailing AddNew item. The combo selection is lost in the
        /// process.
        /// </summary>
        public void FillComboBoxPhysicalSize()
        {
            if (physicalSizeNames == null)
                physicalSizeNames = new List<string[]>();
            
            physicalSizeNames.Clear();


            physicalSizeNames = unitConverter.GetPhysicalSizes();

            cbUnitPhysicalSize.Items.Clear();

            foreach (string[] physicalSize in physicalSizeNames)
            {
                // The display text comes from the dictionary, given both columns of the row.
                cbUnitPhysicalSize.Items.Add(dictionary.ExcludeTranslation(physicalSize[1], physicalSize[0]));
            }

            cbUnitPhysicalSize.Items.Add(dictionary.Translate("AddNew"));

        }

        /// <summary>
        /// Reloads physicalSizeNames so the combo index maps onto the same rows, then lists the
        /// units that match the selected physical size key. With no physical size selected it
        /// returns after the reload, leaving unitNames and cbUnit untouched.
        /// </summary>
        public void FillComboBoxUnit()
        {
            if (physicalSizeNames == null)
                physicalSizeNames = new List<string[]>();
            
            physicalSizeNames.Clear();

            physicalSizeNames = unitConverter.GetPhysicalSizes();
            int index = cbUnitPhysicalSize.SelectedIndex;
            if (index != -1)
            {
                if (unitNames != null)
                    unitNames = null; 
                
                unitNames = new List<string[]>();

                // For example, selecting index 2 lists the units whose physical size matches
                // physicalSizeNames[2][0], each stored as [name, nameUser].
                foreach (UnitConverter.unitType ut in unitConverter.GetFilteredUnitList(UnitConverter.FilterType.PHYSICAL_SIZE, physicalSizeNames[index][0]))
                {
                    string[] name = new string[2];
                    name[0] = ut.name;
                    name[1] = ut.nameUser;
                    unitNames.Add(name);
                }

                cbUnit.Items.Clear();

                foreach (string[] unitName in unitNames)
                {
                    cbUnit.Items.Add(dictionary.ExcludeTranslation(unitName[1], unitName[0]));
                }

                // Trailing AddNew item; its index equals unitNames.Count.
                cbUnit.Items.Add(dictionary.Translate("AddNew"));

            }
        }

        public void LockChannelName()
        {            
            tbName.IsEnabled = false;
        }

        public string GetChannelName()
        {
            return tbName.Text;
        }

        public void SetChannelName(string name)
        {
            tbName.Text = name;
        }

        /// <summary>
        /// Selects a unit by its physical size key and unit name. An unknown physical size leaves
        /// both combos unselected.
        /// </summary>
        public void SetChannelUnit(UnitConverter.unitType unit)
        {
            FillComboBoxPhysicalSize();
            int index = physicalSizeNames.FindIndex(x => x[0] == unit.physicalSize);
            if (index != -1)
            {
                // Selecting the physical size first lets FillComboBoxUnit build the unit list for
                // it, also before cbUnitPhysicalSize_Loaded has attached the SelectionChanged
                // handler.
                cbUnitPhysicalSize.SelectedIndex = index;
                FillComboBoxUnit();

                int index2 = unitNames.FindIndex(x => x[0] == unit.name);
                if(index2!=-1)
                    cbUnit.SelectedIndex = index2;
            }
            else
                cbUnit.SelectedIndex = -1;
        }

        /// <summary>
        /// Returns the key (element 0) of the selected unit, or an empty string when none is
        /// selected.
        /// </summary>
        public string GetSelectedUnit()
        {
            if (cbUnit.SelectedIndex != -1)
            {
                return unitNames[cbUnit.SelectedIndex][0];
            }
            return "";
        }

        /// <summary>
        /// Removes every character in the list below, plus the double quote appended to it, and
        /// puts the caret at the end. For example, "a-b.c" becomes "abc".
        /// </summary>
        private void tbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            string forbiddenCharacters = "!()*+-={}[]:'/?,.`\\'<>|~@#$%^&";
            forbiddenCharacters += "\"";
            var replacedText = "";
            for (int i = 0; i < tbName.Text.Length; i++)
            {
                if (!forbiddenCharacters.Contains(tbName.Text[i]))
                    replacedText += tbName.Text[i];
            }

            tbName.Text = replacedText;
            tbName.CaretIndex = tbName.Text.Length;
        }

        private void tcTranslations_Loaded(object sender, RoutedEventArgs e)
        {
            // The value from GetLanguage is used directly as the tab index.
            tcTranslations.SelectedIndex = dictionary.GetLanguage();
        }

        /// <summary>
        /// With colour off, a click checks the box, and its Changed handler opens the dialog; with
        /// colour on, the click opens the dialog directly.
        /// </summary>
        private void rctColor_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (cbEnableColor.IsChecked == true)
                ChangeColor();
            else
                cbEnableColor.IsChecked = true;
        }

        /// <summary>
        /// Converts the Windows Forms colour channel by channel into a WPF brush. Cancelling while
        /// the swatch is still transparent unchecks the enable box, whose handler clears color;
        /// cancelling with a colour already set keeps that colour.
        /// </summary>
        void ChangeColor()
        {
            System.Windows.Forms.ColorDialog dlg = new System.Windows.Forms.ColorDialog();

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {

                Color myColor = Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B);

                SolidColorBrush scb = new SolidColorBrush(myColor);
                rctColor.Fill = scb;
                color = scb;
            }
            else if (rctColor.Fill == Brushes.Transparent)
                cbEnableColor.IsChecked = false;
        }

        /// <summary>
        /// A null IsChecked counts as hidden.
        /// </summary>
        void cbIsVisible_Changed(object sender, RoutedEventArgs e)
        {
            if (cbIsVisible.IsChecked == true)
                isVisible = true;
            else
                isVisible = false;
        }

        /// <summary>
        /// Unchecking clears both the swatch and color, so the owner sees null as no colour.
        /// </summary>
        void cbEnableColor_Changed(object sender, RoutedEventArgs e)
        {
            if (isLoaded)
            {
                if (cbEnableColor.IsChecked == true)
                    ChangeColor();
                else
                {
                    rctColor.Fill = Brushes.Transparent;
                    color = null;
                }
            }
        }
    }
}
