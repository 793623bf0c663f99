/*
 * A modal dialog edits, for each concentration channel, the value range and five bar colors of the
 * color scale. The constructor deep-copies the settings list, so every edit goes to the copy and
 * the caller gets it back through ShowWindow. The channel box index is used directly as the index
 * into that copy, so the copy must be in the same order as concentrations. Typing in the min or
 * max box runs CheckSettings, which writes a valid range into the copy. Clicking a color rectangle
 * opens a color picker and stores the chosen color.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using dmslib;
using dct;
using Color = System.Windows.Media.Color;
using SC = System.Windows.Media.Color;

namespace WellboreView3D
{
	public partial class ColorsAndRange : Window
	{

		/// <summary>
		/// A working copy indexed by cbChannel.SelectedIndex, one entry per channel in
		/// concentrations.
		/// </summary>
		private List<BottomHoleSettings.BarColorsSettings> barColorSettingsTemp = null;
		/// <summary>
		/// Set by a color pick or by any key release that leaves a parseable value; it is never
		/// reset to false.
		/// </summary>
		private Boolean changed = false;
		private List<ChannelViewType> concentrations = null;

		#region - INIT

		public ColorsAndRange(List<BottomHoleSettings.BarColorsSettings> barColorSettings, List<ChannelViewType> concentrations)
		{
			// The deep copy keeps the caller's list unchanged while the user edits.
			barColorSettingsTemp = Serialization.CopyObject<List<BottomHoleSettings.BarColorsSettings>>(barColorSettings);
			this.concentrations = concentrations;
			InitializeComponent();
			foreach (ChannelViewType channel in concentrations)
			{
				cbChannel.Items.Add(channel.channelNameUser + " [" + channel.channelUnitNameUser + "]");
			}
			cbChannel.SelectedIndex = 0;
			// With a single channel there is nothing to switch to, so the box is disabled.
			if (cbChannel.Items.Count == 1) cbChannel.IsEnabled = false;
		}

		#endregion

		#region - EVENT HANDLERS

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			LoadSettings();
			CheckSettings();
		}

		private void LoadSettings()
		{	
			RefreshView();
		}

		private void RefreshView()
		{
			Double shown;
			// The text is rewritten only when it does not already parse to the stored number, so a
			// value the user is typing is left alone. After a rewrite the caret moves to the end.
			if (!ConvertDouble.TryConvertToDouble(tbMin.Text, out shown) || shown != barColorSettingsTemp[cbChannel.SelectedIndex].Minimum)
			{
				tbMin.Text = barColorSettingsTemp[cbChannel.SelectedIndex].Minimum.ToString();
				tbMin.CaretIndex = tbMin.Text.Length;
			}
			if (!ConvertDouble.TryConvertToDouble(tbMax.Text, out shown) || shown != barColorSettingsTemp[cbChannel.SelectedIndex].Maximum)
			{
				tbMax.Text = barColorSettingsTemp[cbChannel.SelectedIndex].Maximum.ToString();
				tbMax.CaretIndex = tbMax.Text.Length;
			}
			// rct1 to rct5 show BarBolors[0] to [4], so each entry needs at least five colors.
			rct1.Fill = new SolidColorBrush(barColorSettingsTemp[cbChannel.SelectedIndex].BarBolors[0]);
			rct2.Fill = new SolidColorBrush(barColorSettingsTemp[cbChannel.SelectedIndex].BarBolors[1]);
			rct3.Fill = new SolidColorBrush(barColorSettingsTemp[cbChannel.SelectedIndex].BarBolors[2]);
			rct4.Fill = new SolidColorBrush(barColorSettingsTemp[cbChannel.SelectedIndex].BarBolors[3]);
			rct5.Fill = new SolidColorBrush(barColorSettingsTemp[cbChannel.SelectedIndex].BarBolors[4]);
		}

		/// <summary>
		/// The working copy is returned even when changed is false, so the caller decides by the
		/// return value.
		/// </summary>
		public Boolean ShowWindow(out List<BottomHoleSettings.BarColorsSettings> barColorSettings)
		{
			this.ShowDialog();
			barColorSettings = this.barColorSettingsTemp;
			return changed;
		}

		private void rct_MouseUp(object sender, MouseButtonEventArgs e)
		{
			Rectangle rct = sender as Rectangle;
			System.Windows.Forms.ColorDialog cd = new System.Windows.Forms.ColorDialog();
			if (cd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				// The alpha component is carried over as well, so the WinForms color maps fully
				// onto the WPF color.
				SC color = SC.FromArgb(cd.Color.A, cd.Color.R, cd.Color.G, cd.Color.B);
				SolidColorBrush scb = new SolidColorBrush(color);
				rct.Fill = scb;
				// The rectangle's Tag holds its 1-based position, so a Tag of "3" writes
				// BarBolors[2].
				barColorSettingsTemp[cbChannel.SelectedIndex].BarBolors[Convert.ToInt32(rct.Tag) - 1] = color;
				RefreshView();
				changed = true;
			}


		}

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			SaveSettings();
			Close();
		}

		private void tbMax_KeyUp(object sender, KeyEventArgs e)
		{
			TextBox tb = sender as TextBox;
			Double value = -1;
			if (ConvertDouble.TryConvertToDouble(tb.Text, out value))
			{
				tb.Foreground = Brushes.Black;
				changed = true;
				CheckSettings();
			}
			else tb.Foreground = Brushes.Red;
		}

		private void tbMin_KeyUp(object sender, KeyEventArgs e)
		{
			TextBox tb = sender as TextBox;
			Double value = -1;
			if (ConvertDouble.TryConvertToDouble(tb.Text, out value))
			{
				tb.Foreground = Brushes.Black;
				changed = true;
				CheckSettings();
			}
			else tb.Foreground = Brushes.Red;
		}

		/// <summary>
		/// CheckSettings returns true only when both boxes parse and max is greater than min. For
		/// example, min 10 and max 5 turns both boxes red, disables OK and leaves the copy
		/// unchanged. btnApply is enabled only on the success path; the failure path disables btnOK
		/// alone.
		/// </summary>
		private Boolean CheckSettings()
		{
			Double nmax;
			Double nmin;
			if(ConvertDouble.TryConvertToDouble(tbMin.Text, out nmin) && ConvertDouble.TryConvertToDouble(tbMax.Text, out nmax))
			{
				if(nmax > nmin)
				{
					btnApply.IsEnabled = true;
					btnOK.IsEnabled = true;
					tbMin.Foreground = Brushes.Black;
					tbMax.Foreground = Brushes.Black;
					barColorSettingsTemp[cbChannel.SelectedIndex].Minimum = nmin;
					barColorSettingsTemp[cbChannel.SelectedIndex].Maximum = nmax;
					RefreshView();
					return true;
				}
				else
				{
					tbMin.Foreground = Brushes.Red;
					tbMax.Foreground = Brushes.Red;
				}
			}
			btnOK.IsEnabled = false;
			return false;


		}

		/// <summary>
		/// Switching channel reloads both boxes and the colors from that channel's entry, so
		/// unparseable text left in a box is replaced.
		/// </summary>
		private void cbChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			LoadSettings();
			RefreshView();
		}

		private void btnApply_Click(object sender, RoutedEventArgs e)
		{
			SaveSettings();
		}

		private void SaveSettings()
		{
		}

		#endregion
	}

}
