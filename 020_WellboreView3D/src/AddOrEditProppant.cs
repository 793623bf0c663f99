/*
 * A modal dialog edits a proppant's name and its specific gravity, which is stored in kg/l but
 * shown and typed in a density unit the user picks. The constructor builds a unit converter from
 * the database connection and reads the density unit list. Window_Loaded fills the unit box,
 * preselects the unit saved in the settings, and shows the stored value converted into it. OK
 * validates the input, converts the value back to kg/l, writes it into the proppant object, saves
 * the chosen unit and sets done. ShowWindow blocks until the dialog closes and returns that flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using dmslib;
using dct;

namespace WellboreView3D
{
	public partial class AddOrEditProppant : Window
	{

		private MainData mainData = null;
		private LngDictionary dictionary = null;
		private UnitConverter unitConverter = null;
		/// <summary>
		/// Each entry has the unit key at [0], used for conversion and saved in the settings, and
		/// the display text at [1]; entries are in the same order as the items in cbSGUnit.
		/// </summary>
		private List<String[]> densityUnits = null;
		private BottomHoleSettings settings;
		private ProppantTableType.ProppantType proppant = null;
		private bool done = false;
		/// <summary>
		/// Holds the unit that the text in tbSGValue is currently expressed in, so a later
		/// conversion always starts from it.
		/// </summary>
		private String sgUnit = "";

		#region - INIT

		public AddOrEditProppant(ProppantTableType.ProppantType proppant, MainData mainData, LngDictionary dictionary, BottomHoleSettings settings)
		{
			this.proppant = proppant;
			this.mainData = mainData;
			this.dictionary = dictionary;
			this.settings = settings;
			String cnString = DB.GetConnectionString(mainData);
			this.unitConverter = new UnitConverter(cnString, mainData.SQLDatabaseName, "UnitConverter");
			InitializeComponent();
			densityUnits = unitConverter.GetUnitNames("density");
		}



		/// <summary>
		/// Returns false when the dialog is closed without a successful OK.
		/// </summary>
		public bool ShowWindow(out ProppantTableType.ProppantType proppant)
		{
			this.ShowDialog();
			proppant = this.proppant;
			return done;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			tbProppantName.Text = proppant.Name;
			foreach (String[] unit in densityUnits)
			{
				cbSGUnit.Items.Add(dictionary.ExcludeTranslation(unit[1], unit[0]));
				if (unit[0] == settings.units.SpecificGravity)
				{
					// The item was just appended, so it is the last one, at Count - 1.
					cbSGUnit.SelectedIndex = (cbSGUnit.Items.Count) - 1;
				}
			}
			// With no density units there is nothing to select or convert, so the dialog closes at
			// once.
			if(cbSGUnit.Items.Count==0) { this.Close(); return; }
			if (cbSGUnit.SelectedIndex == -1) cbSGUnit.SelectedIndex = 0;
			// "1" stays in the box if the stored value cannot be converted.
			tbSGValue.Text = "1";
			sgUnit = densityUnits[cbSGUnit.SelectedIndex][0];
			Double value = -1;
			if (unitConverter.TryCalculateValue(proppant.SpecificGravity, "kg/l", sgUnit, out value))
			{
				// The value is rounded to 5 decimals and commas become dots, so the text uses a
				// dot as decimal separator under any culture.
				tbSGValue.Text = ConvertDouble.ToDouble(value, 5).ToString().Replace(",", ".");
			}
			// The handler is attached only now, so the SelectedIndex changes above do not run a
			// conversion on the initial text.
			cbSGUnit.SelectionChanged += new SelectionChangedEventHandler(cbSGUnit_SelectionChanged);
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
		}

		private bool CheckData(out String errorMessage)
		{
			errorMessage = "";
			if (String.IsNullOrWhiteSpace(tbProppantName.Text))
			{
				errorMessage = "'" + dictionary.Translate("ProppantName") + "' " + dictionary.Translate("cannotBeEmpty");
				tbProppantName.Foreground = Brushes.Red;
				return false;
			}
			else tbProppantName.Foreground = Brushes.Black;

			Double val = -1;
			if (!ConvertDouble.TryConvertToDouble(tbSGValue.Text, out val))
			{
				errorMessage = dictionary.Translate("WrongParameters!");
				tbSGValue.Foreground = Brushes.Red;
				return false;
			}
			else tbSGValue.Foreground = Brushes.Black;
			return true;
		}

		#endregion

		#region - EVENT HANDLERS

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			String errorMessage;
			if (!CheckData(out errorMessage)) MessageBox.Show(errorMessage, this.dictionary.Translate("Error"));
			else
			{
				proppant.Name = tbProppantName.Text;
				Double value;
				if (ConvertDouble.TryConvertToDouble(tbSGValue.Text, out value))
				{
					Double newValue;
					// If this conversion fails, the name is still saved and done is still set, but
					// the specific gravity and the saved unit stay unchanged.
					if(unitConverter.TryCalculateValue(value, sgUnit, "kg/l", out newValue))
					{
						proppant.SpecificGravity = ConvertDouble.ToDouble(newValue,5);
						settings.units.SpecificGravity = sgUnit;
					}
				}
				done = true;
				Close();
			}
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void tbSGValue_TextChanged(object sender, TextChangedEventArgs e)
		{
		}

		private void cbSGUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			Double oldSGValue;
			if (ConvertDouble.TryConvertToDouble(tbSGValue.Text, out oldSGValue))
			{
				tbSGValue.Foreground = Brushes.Black;
				Double newSGValue;
				// sgUnit moves to the new unit only when the conversion succeeds, so after a
				// failure the text and sgUnit still agree.
				if (unitConverter.TryCalculateValue(oldSGValue, sgUnit, densityUnits[cbSGUnit.SelectedIndex][0], out newSGValue))
				{
					sgUnit = densityUnits[cbSGUnit.SelectedIndex][0];
					tbSGValue.Text = ConvertDouble.ToDouble(newSGValue, 5).ToString().Replace(",", ".");
				}

			}
			else tbSGValue.Foreground = Brushes.Red;
		}

		private void CalculateASG()
		{

		}



		private void tbProppantName_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (tbProppantName.Text.Length > 30)
			{
				int excess = tbProppantName.Text.Length - 30;
				// The characters just typed before the caret are removed: at 32 characters with
				// the caret at 12, excess is 2, so characters 10 and 11 go and the caret goes to
				// 10. If the caret is before the excess, the tail beyond 30 is cut.
				int start = tbProppantName.CaretIndex >= excess ? tbProppantName.CaretIndex - excess : 30;
				tbProppantName.Text = tbProppantName.Text.Remove(start, excess);
				tbProppantName.CaretIndex = start;
			}
		}

		#endregion
	}

}
