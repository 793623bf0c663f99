/*
 * Dialog for the well parameters of the bottom-hole view: surface and wellbore volume, each with a
 * volume unit of the unit converter. OK writes them into the given object.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using dct;
using dmslib;
using OldWellParameters = dmslib.WellParameters.OldWellParameters;

namespace BottomHole
{
    public partial class EnterWellParameters : Window
    {
        /// <summary>
        /// Unit category passed to the unit converter for both combo boxes.
        /// </summary>
        const string VOLUME = "volume";
        /// <summary>
        /// Edited in place: the object passed in changes only when OK passes its checks. When null
        /// is passed, a new object is edited instead.
        /// </summary>
        OldWellParameters wellParameters;
        bool done = false;

        public EnterWellParameters(UnitConverter unitConverter, LngDictionary dictionary, OldWellParameters wellParameters)
        {
            InitializeComponent();
            this.wellParameters = wellParameters ?? new OldWellParameters();
            Title = dictionary.Translate("WellParameters");
            tbSurfaceVolumeText.Text = dictionary.Translate("SurfaceVolume");
            tbWellboreVolumeText.Text = dictionary.Translate("WellboreVolume");

            // The first element of each entry is the unit name shown. Both boxes get the same
            // list.
            List<string[]> units = unitConverter.GetUnitNames(VOLUME);
            foreach (string[] unit in units)
            {
                cbSurfaceVolumeUnit.Items.Add(unit[0]);
                cbWellboreVolumeUnit.Items.Add(unit[0]);
            }
            tbSurfaceVolume.Text = this.wellParameters.SurfaceVolume.ToString();
            tbWellboreVolume.Text = this.wellParameters.WellboreVolume.ToString();
            // A stored unit missing from the list leaves SelectedIndex at -1, and the converter's
            // default unit is used instead.
            cbSurfaceVolumeUnit.SelectedItem = this.wellParameters.SurfaceVolumeUnit;
            cbWellboreVolumeUnit.SelectedItem = this.wellParameters.WellboreVolumeUnit;
            if (cbSurfaceVolumeUnit.SelectedIndex == -1) cbSurfaceVolumeUnit.SelectedItem = unitConverter.GetDefaultUnit(VOLUME);
            if (cbWellboreVolumeUnit.SelectedIndex == -1) cbWellboreVolumeUnit.SelectedItem = unitConverter.GetDefaultUnit(VOLUME);
        }

        public bool ShowWindow()
        {
            ShowDialog();
            // True only after OK has written the values.
            return done;
        }

        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            // Red text marks a value that does not parse; OK checks again before accepting it.
            tb.Foreground = ConvertDouble.TryConvertToDouble(tb.Text, out double _) ? Brushes.Black : Brushes.Red;
        }

        /// <summary>
        /// Closes only with two numbers and two units.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (!ConvertDouble.TryConvertToDouble(tbSurfaceVolume.Text, out double surfaceVolume)) return;
            if (!ConvertDouble.TryConvertToDouble(tbWellboreVolume.Text, out double wellboreVolume)) return;
            // Both volumes must parse and both units must be chosen.
            if (cbSurfaceVolumeUnit.SelectedIndex == -1 || cbWellboreVolumeUnit.SelectedIndex == -1) return;
            // Values are assigned only after every check, so a refused OK leaves the object
            // untouched.
            wellParameters.SurfaceVolume = surfaceVolume;
            wellParameters.WellboreVolume = wellboreVolume;
            wellParameters.SurfaceVolumeUnit = (string)cbSurfaceVolumeUnit.SelectedItem;
            wellParameters.WellboreVolumeUnit = (string)cbWellboreVolumeUnit.SelectedItem;
            done = true;
            Close();
        }
    }
}
