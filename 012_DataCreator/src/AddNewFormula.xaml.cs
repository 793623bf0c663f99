/*
 * Runs a dialog where the user builds the formula of a derived channel in a rich text box by
 * alternately picking operands and operators, then names the channel and picks its unit. Operands
 * are channels, constants, saved formulas, typed numbers or the previous-value token. Each
 * insertion goes through InsertText at the caret and then ChangeTextColors, which recolours and
 * re-cases every recognised token. EnableValueFields and EnableOperationFields switch which
 * controls are usable, so operands and operators alternate. Constants and formula history live in
 * the shared DataCreatorSaveType and are written to dc.cfg after changes. On OK the input is
 * validated, the formula is test-parsed and a database name clash is checked, and the result is
 * returned from ShowWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DataCreator
{
	/// <summary>
	/// Interaction logic for AddNewFormula.xaml
	/// </summary>
	public partial class AddNewFormula : Window
	{
		/// <summary>
		/// Channel groups. The index of each group matches its row in lvUnits, which is labelled by
		/// the group's first channel, and every token-matching pass walks all groups.
		/// </summary>
		List<List<ChannelWithCodeType>> allChannels;
		dct.LngDictionary dictionary;
		dmslib.UnitConverter unitConverter;
		dmslib.MainData mainData;
		ucChannelNameAndUnitField channelNameAndUnit;
		/// <summary>
		/// Result of the dialog. It stays null until OK in create mode; in edit mode it is the
		/// passed-in channel, which btnOK_Click overwrites in place.
		/// </summary>
		dmslib.NewChannelType newChannel;
		DataCreatorSaveType dataCreatorSaves;
		List<dmslib.NewChannelType> newChannels;
		/// <summary>
		/// Palette cycled per channel group in ChangeTextColors, so the sixth group reuses red.
		/// </summary>
		System.Windows.Media.Brush[] brushes = new System.Windows.Media.Brush[]{ System.Windows.Media.Brushes.Red, System.Windows.Media.Brushes.Green,
			System.Windows.Media.Brushes.Orange, System.Windows.Media.Brushes.Pink, System.Windows.Media.Brushes.Brown };
		string connectionString = "";
		/// <summary>
		/// Set by the editing overload of ShowWindow; it makes CheckData skip the duplicate-name
		/// check.
		/// </summary>
		bool editmode = false;
		/// <summary>
		/// Holds "INT" from pressing btnINT until the INT token is deleted again, so AddChannel
		/// knows to open the point inputs.
		/// </summary>
		string specialFunction = "";

		public AddNewFormula(List<List<ChannelWithCodeType>> allChannels, dct.LngDictionary dictionary, dmslib.MainData mainData, dmslib.UnitConverter unitConverter,
			DataCreatorSaveType dataCreatorSaves, List<dmslib.NewChannelType> newChannels)
		{
			this.allChannels = allChannels;
			this.dictionary = dictionary;
			connectionString = dmslib.DB.GetConnectionString(mainData);
			this.unitConverter = unitConverter;
			this.mainData = mainData;
			this.dataCreatorSaves = dataCreatorSaves;
			this.newChannels = newChannels;
			InitializeComponent();
			// The shared handler blocks non-numeric keys. It is attached to PreviewKeyDown despite
			// its name, so setting Handled stops the key before the text box receives it.
			tbAddValue.PreviewKeyDown += tbAddValue_PreviewKeyUp;
			tbPointX.PreviewKeyDown += tbAddValue_PreviewKeyUp;
			tbPointY.PreviewKeyDown += tbAddValue_PreviewKeyUp;
		}

		public dmslib.NewChannelType ShowWindow()
		{
			this.ShowDialog();
			return newChannel;
		}

		/// <summary>
		/// The same object is returned whether or not the user confirms, since Cancel only closes
		/// the window.
		/// </summary>
		public dmslib.NewChannelType ShowWindow(dmslib.NewChannelType editChannel)
		{
			editmode = true;
			this.newChannel = editChannel;
			this.ShowDialog();
			return newChannel;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Create mode gets an empty name and unit field. Edit mode fills the field from the
			// channel, locks the name, restores the formula and picks the input mode from the
			// formula's last token.
			if (this.newChannel == null)
				channelNameAndUnit = new ucChannelNameAndUnitField(this, dictionary, unitConverter, connectionString, mainData.SQLDatabaseName, true);
			else
			{
				dmslib.UnitConverter.unitType unitOfChannel = unitConverter.GetUnitParameters(this.newChannel.unit);
				channelNameAndUnit = new ucChannelNameAndUnitField(this, dictionary, unitConverter, connectionString, this.newChannel.name, unitOfChannel, mainData.SQLDatabaseName, true);
				channelNameAndUnit.LockChannelName();
				tbFormula.AppendText(this.newChannel.formula);
				ChangeTextColors();
				// The caret goes to the end so later insertions append after the restored formula.
				tbFormula.CaretPosition = tbFormula.Document.ContentEnd;
				if (CheckIfLastIsOperationOrNull())
				{
					EnableValueFields(true);
					EnableOperationFields(false);
				}
				else
				{
					EnableValueFields(false);
					EnableOperationFields(true);
				}
			}

			spChannelNameAndUnit.Children.Add(channelNameAndUnit);

			foreach (List<ChannelWithCodeType> chs in allChannels)
			{
				lvUnits.Items.Add(chs[0].channel);
			}
			// Selecting row 0 fires lvUnits_SelectionChanged, which fills lvChannels with the
			// first group.
			if (lvUnits.Items.Count > 0) lvUnits.SelectedIndex = 0;

			RefreshLvConstants();
			RefreschLvFormulas();
		}

		private void lvChannels_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		private void lvChannels_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			AddChannel();
		}

		private void btnUseChannel_Click(object sender, RoutedEventArgs e)
		{
			AddChannel();
		}

		private void AddChannel()
		{
			if (lvChannels.SelectedIndex == -1) return;
			ChannelWithCodeType channel = lvChannels.SelectedItem as ChannelWithCodeType;
			// Channels from the generated table cannot be referenced in a formula. Instead the
			// user may load that channel's name and unit into this dialog, plus its formula if
			// newChannels has an entry with that name; the formula replaces the current text.
			if (channel.channel.unitConnection == dmslib.Constants.GENERATED_TABLE_ID)
			{
				if (dmslib.MyMessageBox.ShowWindow(this, dictionary.Translate("CreatedChannelsCannotBeUsed!") + " " + dictionary.Translate("DoYouWantToEditThatChannel?"), dictionary.Translate("Warning!")))
				{
					string channelName = dictionary.ExcludeTranslation(channel.channel.channelNameUser, channel.channel.channelName);
					string unitName = dictionary.ExcludeTranslation(channel.channel.channelUnitNameUser, channel.channel.channelUnitName);
					channelNameAndUnit.SetChannelName(channelName);
					dmslib.UnitConverter.unitType unitt = unitConverter.GetUnitParameters(unitName);
					if (!String.IsNullOrWhiteSpace(unitt.name)) channelNameAndUnit.SetChannelUnit(unitt);
					int ind = newChannels.FindIndex(x => x.name == channelName);
					if (ind != -1)
					{
						TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
						textRange.Text = newChannels[ind].formula;
					}
					ChangeTextColors();
				}
			}
			else
			{
				EnableValueFields(false);
				EnableOperationFields(true);
				AddChannelToFormula(channel);
				// Inside an INT block a channel must be followed by points, so the point inputs
				// open up.
				if (specialFunction == "INT")
					spPoint.IsEnabled = true;
			}
		}

		private void InsertText(RichTextBox rtb, string text)
		{
			// Negative numbers are bracketed, so "-2.5" becomes "(-2.5)", while a lone "-" from
			// the minus button stays an operator.
			if (text.StartsWith("-") && text.Length > 1)
			{
				text = "(" + text + ")";
			}
			rtb.CaretPosition.InsertTextInRun(text);
			rtb.Focus();
			// After inserting, the caret is moved past the new text by counting characters through
			// the text runs, so the next insertion lands after it.
			TextPointer pointer = rtb.CaretPosition;
			pointer = GetTextPositionAtOffset(pointer, text.Length);
			rtb.CaretPosition = pointer;
		}

		private void AddTextToFormula(string text)
		{
			InsertText(tbFormula, text);
			ChangeTextColors();
		}

		private void AddChannelToFormula(ChannelWithCodeType channel)
		{
			InsertText(tbFormula, channel.code);
			ChangeTextColors();
		}

		private void lvUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			lvChannels.Items.Clear();
			// Uses the selected row's index; the channel list shows the group at the same index in
			// allChannels.
			foreach (ChannelWithCodeType ch in allChannels[lvUnits.SelectedIndex])
			{
				lvChannels.Items.Add(ch);
			}
			if (lvChannels.Items.Count > 0) lvChannels.ScrollIntoView(lvChannels.Items[0]);
		}

		private void tbFormula_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Only editing keys, digits and the listed symbol keys reach the box; any other key is
			// swallowed by setting Handled.
			Key[] allowedKeysWhenRestrict = new Key[] { Key.Back, Key.Delete, Key.Left, Key.Right, Key.Space, Key.OemPeriod, Key.OemComma,
				Key.Decimal, Key.U, Key.C, Key.OemPlus, Key.Add, Key.OemMinus, Key.Subtract, Key.Divide, Key.Oem2, Key.Multiply, Key.Oem4, Key.Oem6 };
			RichTextBox tb = sender as RichTextBox;
			foreach (Key key in allowedKeysWhenRestrict)
			{
				if (key == e.Key)
				{
					return;
				}
			}
			if (((int)e.Key >= (int)Key.D0 && (int)e.Key <= (int)Key.D9) || (int)e.Key >= (int)Key.NumPad0 && (int)e.Key <= (int)Key.NumPad9)
			{

			}
			else e.Handled = true;
		}

		private void tbFormula_KeyUp(object sender, KeyEventArgs e)
		{
			TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
			if (textRange != null)
			{
				string text = textRange.Text;
				// Stripping these characters rewrites the whole content, so the caret is put at
				// the end and all text is reset to black before the recolouring pass.
				if (text.Contains("=") || text.Contains("_") || text.Contains("?"))
				{
					textRange.Text = textRange.Text.Replace("=", "");
					textRange.Text = textRange.Text.Replace("_", "");
					textRange.Text = textRange.Text.Replace("?", "");
					TextPointer pointer = tbFormula.CaretPosition;
					pointer = pointer.DocumentEnd;
					tbFormula.CaretPosition = pointer;
				}
				textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
				textRange.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Black);
			}

			ChangeTextColors();
		}

		/// <summary>
		/// Highlights every case-insensitive occurrence of each constant name in blue, each channel
		/// code in its group's brush and each special operation in gray. A match whose case differs
		/// is rewritten to the exact token, and the caret then moves to the end. Offsets come from
		/// a single read of the text and stay valid because a rewrite keeps the same length.
		/// Setting i = ip + 1 also finds overlapping matches: code "AA" in "AAA" matches at 0 and
		/// at 1.
		/// </summary>
		private void ChangeTextColors()
		{
			TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
			string text = textRange.Text;
			foreach (ConstantType con in dataCreatorSaves.constants)
			{
				int i = 0;
				int ip = -1;
				while ((ip = text.IndexOf(con.name, i, StringComparison.InvariantCultureIgnoreCase)) != -1)
				{
					i = ip + 1;
					// Plain-text offsets are turned into document positions by
					// GetTextPositionAtOffset, which skips element boundaries that TextRange.Text
					// does not count.
					TextPointer tp11 = GetTextPositionAtOffset(textRange.Start, ip);
					TextPointer tp12 = GetTextPositionAtOffset(tp11, con.name.Length);
					TextRange searchNameRange = new TextRange(tp11, tp12);
					if (searchNameRange != null)
					{
						if (searchNameRange.Text != con.name)
						{
							searchNameRange.Text = con.name;
							TextPointer pointer = tbFormula.CaretPosition;
							pointer = pointer.DocumentEnd;
							tbFormula.CaretPosition = pointer;
						}
						searchNameRange.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Blue);
					}
				}
			}
			int counter = 0;
			foreach (List<ChannelWithCodeType> chs in allChannels)
			{
				// Groups 0 to 4 take red, green, orange, pink and brown; group 5 wraps back to
				// red.
				Brush brush = brushes[counter % brushes.Length];
				foreach (ChannelWithCodeType ch in chs)
				{
					int i = 0;
					int ip = -1;
					while ((ip = text.IndexOf(ch.code, i, StringComparison.InvariantCultureIgnoreCase)) != -1)
					{
						i = ip + 1;
						TextPointer tp11 = GetTextPositionAtOffset(textRange.Start, ip);
						TextPointer tp12 = GetTextPositionAtOffset(tp11, ch.code.Length);
						TextRange searchNameRange = new TextRange(tp11, tp12);
						if (searchNameRange != null)
						{
							if (searchNameRange.Text != ch.code)
							{
								searchNameRange.Text = ch.code;
								TextPointer pointer = tbFormula.CaretPosition;
								pointer = pointer.DocumentEnd;
								tbFormula.CaretPosition = pointer;
							}
							searchNameRange.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
						}
					}
				}
				
				counter++;
			}

			MathParser mp = new MathParser();
			foreach (string op in mp.SpecialOperations)
			{
				int i = 0;
				int ip = -1;
				while ((ip = text.IndexOf(op, i, StringComparison.InvariantCultureIgnoreCase)) != -1)
				{
					i = ip + 1;
					TextPointer tp11 = GetTextPositionAtOffset(textRange.Start, ip);
					TextPointer tp12 = GetTextPositionAtOffset(tp11, op.Length);
					TextRange searchNameRange = new TextRange(tp11, tp12);
					if (searchNameRange != null)
					{
						if (searchNameRange.Text != op)
						{
							searchNameRange.Text = op;
							TextPointer pointer = tbFormula.CaretPosition;
							pointer = pointer.DocumentEnd;
							tbFormula.CaretPosition = pointer;
						}
						searchNameRange.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Gray);
					}
				}
			}
		}

		/// <summary>
		/// Returns the range of the first case-insensitive match, or null when the text does not
		/// occur.
		/// </summary>
		public TextRange FindTextInRange(TextRange searchRange, string searchText)
		{
			int offset = searchRange.Text.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
			if (offset < 0) return null;  // Not found

			TextPointer start = GetTextPositionAtOffset(searchRange.Start, offset);
			TextRange result = new TextRange(start, GetTextPositionAtOffset(start, searchText.Length));
			return result;
		}

		/// <summary>
		/// Walks context positions forward and counts only characters inside text runs, so
		/// formatting boundaries add nothing. Example: runs "ab" and "cde" with offset 3; the first
		/// run subtracts 2, leaving 1, so the result is one character into "cde". If the document
		/// ends first, the last position reached is returned rather than null.
		/// </summary>
		private TextPointer GetTextPositionAtOffset(TextPointer position, int characterCount)
		{
			for (; position != null; position = position.GetNextContextPosition(LogicalDirection.Forward))
			{
				if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
				{
					int count = position.GetTextRunLength(LogicalDirection.Forward);
					// Strictly greater, so an offset equal to the run length lands at the end of
					// that run instead of spilling into the next.
					if (characterCount > count)
					{
						characterCount -= count;
					}
					else
					{
						return position.GetPositionAtOffset(characterCount);
					}
				}
				TextPointer nextContextPosition = position.GetNextContextPosition(LogicalDirection.Forward);
				if (nextContextPosition == null)
					return position;
			}
			return position;
		}

		private void BtnOperation_Click(object sender, RoutedEventArgs e)
		{
			Button bt = sender as Button;
			// The back button removes the last whole token. TextRange.Text ends with the
			// paragraph's two-character line break, so every comparison drops the last two
			// characters first.
			if (bt.Content.ToString() == '←'.ToString())
			{
				TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
				string text = textRange.Text;
				// Fewer than three characters means only the line break is left, so there is
				// nothing to delete.
				if (text.Length < 3) return;
				foreach (ConstantType con in dataCreatorSaves.constants)
				{
					if (text.Remove(text.Length - 2).EndsWith(con.name))
					{
						// Deletes from the start of the token to the end. Example: for text "A+k1"
						// plus the line break (length 6) and constant k1, the offset is 6-2-2 = 2,
						// leaving "A+".
						TextPointer tpc1 = GetTextPositionAtOffset(textRange.Start, text.Length - 2 - con.name.Length);
						TextRange removeArrowRange = new TextRange(tpc1, tbFormula.Document.ContentEnd);
						removeArrowRange.Text = "";
						EnableValueFields(true);
						EnableOperationFields(false);
						return;
					}
				}
				foreach (List<ChannelWithCodeType> chs in allChannels)
				{
					foreach (ChannelWithCodeType ch in chs)
					{
						if (text.Remove(text.Length - 2).EndsWith(ch.code))
						{
							TextPointer tp21 = GetTextPositionAtOffset(textRange.Start, text.Length - 2 - ch.code.Length);
							TextRange removeArrowRange = new TextRange(tp21, tbFormula.Document.ContentEnd);
							removeArrowRange.Text = "";
							EnableValueFields(true);
							EnableOperationFields(false);
							return;
						}
					}
				}
				MathParser mp = new MathParser();
				foreach (string op in mp.SpecialOperations)
				{
					if (text.Remove(text.Length - 2).EndsWith(op))
					{
						TextPointer tp21 = GetTextPositionAtOffset(textRange.Start, text.Length - 2 - op.Length);
						TextRange removeArrowRange = new TextRange(tp21, tbFormula.Document.ContentEnd);
						removeArrowRange.Text = "";
						// Removing a special operation ends any INT block and re-enables the
						// standard operators.
						specialFunction = "";
						EnableValueFields(true);
						EnableOperationFields(false);
						spStandartOperation.IsEnabled = true;
						return;
					}
				}
				// No token matched, so a single character goes. Offset Length - 3 is the last
				// visible character, just before the line break.
				TextPointer tp20 = GetTextPositionAtOffset(textRange.Start, text.Length - 3);
				TextRange removeRange = new TextRange(tp20, tbFormula.Document.ContentEnd);
				removeRange.Text = "";
				// The input mode is then chosen from whatever token is now last.
				if (CheckIfLastIsOperationOrNull())
				{
					EnableValueFields(true);
					EnableOperationFields(false);
				}
				else
				{
					EnableValueFields(false);
					EnableOperationFields(true);
				}
			}
			else if (bt.Name == "btnAddValue")
			{
				// The typed number becomes an operand, so operators come next.
				InsertText(tbFormula, tbAddValue.Text);
				TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
				if (textRange != null)
				{
					textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
					textRange.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Black);
				}

				ChangeTextColors();
				EnableValueFields(false);
				EnableOperationFields(true);
			}
			else if (bt.Name == "btnINT")
			{
				// Opens an INT block. Until a channel is chosen, only the channel list and its
				// button stay usable. The end button stays off until a point is added, and
				// standard operators are locked.
				InsertText(tbFormula, "INT{");
				TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
				if (textRange != null)
				{
					textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
					textRange.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Black);
				}

				ChangeTextColors();
				specialFunction = "INT";
				EnableValueFields(false);
				EnableOperationFields(false);
				lvChannels.IsEnabled = true;
				btnUseChannel.IsEnabled = true;
				btnEndINT.IsEnabled = false;
				spStandartOperation.IsEnabled = false;
			}
			else if (bt.Name == "btnAddPointINT")
			{
				// Appends one point as ";x,y" from the two point boxes; any added point allows the
				// block to be closed.
				InsertText(tbFormula, ";" + tbPointX.Text + "," + tbPointY.Text);
				TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
				if (textRange != null)
				{
					textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
					textRange.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Black);
				}

				ChangeTextColors();
				btnEndINT.IsEnabled = true;
			}
			else if (bt.Name == "btnEndINT")
			{
				// Closes the INT block and returns to operator mode with the standard operators
				// unlocked.
				InsertText(tbFormula, "}");
				TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
				if (textRange != null)
				{
					textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
					textRange.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Black);
				}

				ChangeTextColors();
				EnableValueFields(false);
				EnableOperationFields(true);
				spPoint.IsEnabled = false;
				btnEndINT.IsEnabled = false;
				spStandartOperation.IsEnabled = true;
			}
			else
			{
				InsertText(tbFormula, bt.Content.ToString());
				TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
				if (textRange != null)
				{
					textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
					textRange.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Black);
				}
				ChangeTextColors();
				if (bt.Content.ToString() == "(") { btnBracketEnd.IsEnabled = false; }
				// A closing bracket completes an operand, so operators come next; any other
				// operator, including "(", asks for an operand.
				if (bt.Content.ToString() == ")")
				{
					EnableValueFields(false);
					EnableOperationFields(true);
					btnBracketStart.IsEnabled = false;
				}
				else
				{
					EnableValueFields(true);
					EnableOperationFields(false);
				}
			}
		}

		/// <summary>
		/// Decides whether the next input must be an operand. It returns false when the text ends
		/// with a constant name, a channel code, a digit or ")", and true otherwise, including for
		/// empty text. Text ending in "+" gives true; text ending in "3" gives false.
		/// </summary>
		private bool CheckIfLastIsOperationOrNull()
		{
			TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
			string text = textRange.Text;
			if (text.Length < 3) return true;
			foreach (ConstantType con in dataCreatorSaves.constants)
			{
				if (text.Remove(text.Length - 2).EndsWith(con.name))
				{
					return false;
				}
			}
			foreach (List<ChannelWithCodeType> chs in allChannels)
			{
				foreach (ChannelWithCodeType ch in chs)
				{
					if (text.Remove(text.Length - 2).EndsWith(ch.code))
					{
						return false;
					}
				}
			}
			// lastTwoChars holds the last visible character plus the line break; stripping the
			// break leaves that one character to test against the digits and ")".
			TextPointer tp = GetTextPositionAtOffset(textRange.Start, text.Length - 3);
			TextRange lastTwoChars = new TextRange(tp, tbFormula.Document.ContentEnd);
			if (lastTwoChars.Text.Length > 2)
			{
				string standChars = "0123456789)";
				if (standChars.Contains(lastTwoChars.Text.Remove(lastTwoChars.Text.Length - 2))) return false;
			}
			return true;
		}

		private void lvConstants_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (lvConstants.SelectedIndex != -1)
			{
				ConstantType con = lvConstants.SelectedItem as ConstantType;
				TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
				string text = textRange.Text;
				// A constant still used in the formula cannot be removed.
				if (text.Contains(con.name)) btnRemoveConstant.IsEnabled = false; else btnRemoveConstant.IsEnabled = true;
			}
			else btnRemoveConstant.IsEnabled = false;
		}

		private void lvConstants_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Opacity 1 is set only by EnableValueFields(true), so it doubles as the flag that an
			// operand is allowed now.
			if (lvConstants.Opacity != 1) return;
			if (lvConstants.SelectedIndex != -1)
			{
				ConstantType con = lvConstants.SelectedItem as ConstantType;
				InsertText(tbFormula, con.name);
				ChangeTextColors();
				EnableValueFields(false);
				EnableOperationFields(true);
				btnRemoveConstant.IsEnabled = false;
			}
		}

		private void btnUseConstant_Click(object sender, RoutedEventArgs e)
		{
			if (lvConstants.SelectedIndex != -1)
			{
				ConstantType con = lvConstants.SelectedItem as ConstantType;
				InsertText(tbFormula, con.name);
				ChangeTextColors();
				EnableValueFields(false);
				EnableOperationFields(true);
				btnRemoveConstant.IsEnabled = false;
			}
		}

		private void btnPrevious_Click(object sender, RoutedEventArgs e)
		{
			// Inserts the literal token [PREVIOUS] as an operand.
			InsertText(tbFormula, "[PREVIOUS]");
			ChangeTextColors();
			EnableValueFields(false);
			EnableOperationFields(true);
			btnRemoveConstant.IsEnabled = false;
		}

		private void lvFormulas_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		private void lvFormulas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (lvFormulas.SelectedIndex != -1)
			{
				EnableValueFields(false);
				EnableOperationFields(true);
				FormulaType fm = lvFormulas.SelectedItem as FormulaType;
				InsertText(tbFormula, fm.formula);
				ChangeTextColors();
			}
		}

		private void btnUseFormula_Click(object sender, RoutedEventArgs e)
		{
			if (lvFormulas.SelectedIndex != -1)
			{
				FormulaType fm = lvFormulas.SelectedItem as FormulaType;
				InsertText(tbFormula, fm.formula);
				ChangeTextColors();
			}
		}

		private void RefreshLvConstants()
		{
			lvConstants.Items.Clear();
			if (dataCreatorSaves.constants != null)
			{
				foreach (ConstantType con in dataCreatorSaves.constants)
					lvConstants.Items.Add(con);
			}
		}

		private void RefreschLvFormulas()
		{
			lvFormulas.Items.Clear();
			if (dataCreatorSaves.formulas != null)
			{
				// Walks backwards so that RemoveAt keeps unvisited indices valid and the newest
				// entries, which btnOK_Click appends, are listed first. Entries with a null
				// formula are dropped from the saved list itself.
				for (int i = dataCreatorSaves.formulas.Count - 1; i >= 0; i--)
				{
					if (dataCreatorSaves.formulas[i].formula == null)
						dataCreatorSaves.formulas.RemoveAt(i);
					else
						lvFormulas.Items.Add(dataCreatorSaves.formulas[i]);
				}
			}
		}

		private void btnAddNewConstant_Click(object sender, RoutedEventArgs e)
		{
			AddNewConstant anc = new AddNewConstant(dictionary);
			anc.Owner = this;
			ConstantType cnst;
			// A confirmed new constant is stored, listed and persisted at once.
			if (anc.ShowWindow(out cnst))
			{
				dataCreatorSaves.constants.Add(cnst);
				RefreshLvConstants();
				SaveSettings();
			}
		}

		private void btnEditConstant_Click(object sender, RoutedEventArgs e)
		{
			if (lvConstants.SelectedIndex != -1)
			{
				ConstantType con = lvConstants.SelectedItem as ConstantType;
				string oldName = con.name;
				AddNewConstant anc = new AddNewConstant(con, dictionary);
				anc.Owner = this;
				TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
				string text = textRange.Text;
				if (anc.ShowWindow(out con, false))
				{
					// Looks the entry up by its name before editing, since the dialog may rename
					// it; the new name and value are then copied into the stored entry.
					int ind = dataCreatorSaves.constants.FindIndex(x => x.name == oldName);
					if (ind != -1)
					{
						dataCreatorSaves.constants[ind].name = con.name;
						dataCreatorSaves.constants[ind].value = con.value;
						RefreshLvConstants();
						SaveSettings();
					}
				}
			}
		}
		private void btnRemoveConstant_Click(object sender, RoutedEventArgs e)
		{
			if (lvConstants.SelectedIndex != -1)
			{
				ConstantType constant = lvConstants.SelectedItem as ConstantType;
				// Only the first constant with that name is removed.
				int ind = dataCreatorSaves.constants.FindIndex(x => x.name == constant.name);
				if (ind != -1)
				{
					dataCreatorSaves.constants.RemoveAt(ind);
					RefreshLvConstants();
					SaveSettings();
				}
			}
		}

		private void btnFormulaRemove_Click(object sender, RoutedEventArgs e)
		{
			if (lvFormulas.SelectedIndex != -1)
			{
				FormulaType formula = lvFormulas.SelectedItem as FormulaType;
				// Removes the first history entry with the same formula text, then rebuilds the
				// list.
				int index = dataCreatorSaves.formulas.FindIndex(x => x.formula == formula.formula);
				if (index != -1)
				{
					dataCreatorSaves.formulas.RemoveAt(index);
					RefreschLvFormulas();
				}
			}
		}

		private void btnTestFormula_Click(object sender, RoutedEventArgs e)
		{
			TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
			string text = textRange.Text;
			if (String.IsNullOrWhiteSpace(text)) return;
			// Passes the formula, without its trailing line break, to the interactive test window.
			Test(this, allChannels, dataCreatorSaves, text.Remove(text.Length - 2), dictionary);
		}

		static bool Test(Window owner, List<List<ChannelWithCodeType>> allChannels, DataCreatorSaveType dataCreatorSaves, string formula, dct.LngDictionary dictionary)
		{
			TestFormula tf = new TestFormula(allChannels, dataCreatorSaves, formula, dictionary);
			tf.Owner = owner;
			return tf.ShowWindow();
		}

		/// <summary>
		/// Same check as Test but returns FastTest's verdict without showing the test window.
		/// </summary>
		static bool TestWithoutWindow(Window owner, List<List<ChannelWithCodeType>> allChannels, DataCreatorSaveType dataCreatorSaves, string formula, dct.LngDictionary dictionary)
		{
			TestFormula tf = new TestFormula(allChannels, dataCreatorSaves, formula, dictionary);
			tf.Owner = owner;
			return tf.FastTest();
		}

		/// <summary>
		/// Collects all problems into one message, except a duplicate name in create mode, which is
		/// reported on its own and returns at once. The parse test runs only when name and unit
		/// have passed. The channel-presence check runs even on an empty formula.
		/// </summary>
		bool CheckData()
		{
			string err = "";
			string chName = channelNameAndUnit.GetChannelName();
			if (String.IsNullOrWhiteSpace(chName)) err += "- '" + lblChannelName.Content + "' " + dictionary.Translate("cannotBeEmpty") + Environment.NewLine;
			else
			{
				if (!editmode)
				{
					if (newChannels.Exists(x => x.name == chName))
					{
						System.Windows.MessageBox.Show(dictionary.Translate("ChannelName") + ": '" + chName + "' " + dictionary.Translate("isAlreadyReserved!") + Environment.NewLine + err, dictionary.Translate("Warning!"));
						return false;
					}
				}
			}
			if (String.IsNullOrWhiteSpace(channelNameAndUnit.GetSelectedUnit())) err += "- '" + lblChannelUnit.Content + "' " + dictionary.Translate("cannotBeEmpty") + Environment.NewLine;
			TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
			string text = textRange.Text;
			if (String.IsNullOrWhiteSpace(text)) err += "- '" + dictionary.Translate("Formula") + "' " + dictionary.Translate("cannotBeEmpty") + Environment.NewLine;
			else { if (err == "") if (!TestWithoutWindow(this, allChannels, dataCreatorSaves, text.Remove(text.Length - 2), dictionary))
						err += "- '" + dictionary.Translate("Formula") + "' " + dictionary.Translate("cannotParse") + Environment.NewLine; }
			if (!CheckFormula(text))
			{
				err += "- " + dictionary.Translate("FormulaMustContainsMinimumOneChannel") + Environment.NewLine;
			}
			if (err != "")
			{
				System.Windows.MessageBox.Show(dictionary.Translate("WrongParameters!") + Environment.NewLine + err, dictionary.Translate("Warning!"));
				return false;
			}
			return true;
		}

		/// <summary>
		/// True when any channel code occurs as a substring, so a formula of only constants and
		/// numbers fails.
		/// </summary>
		bool CheckFormula(string formula)
		{
			foreach (List<ChannelWithCodeType> chs in allChannels)
			{
				foreach (ChannelWithCodeType ch in chs)
				{
					if (formula.Contains(ch.code)) return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Searches the generated data table for the first channel's identifier for a column with
		/// the new name, compared case-insensitively. If the user agrees to overwrite, the
		/// channel-names entry is updated and the unit is copied into the matching in-memory
		/// generated channel. Returns false when the table check fails or the user declines; a
		/// missing table counts as no clash.
		/// </summary>
		bool CheckIfChannelExists()
		{
			string connectionString = dmslib.DB.GetConnectionString(mainData);
			dmslib.DB db = new dmslib.DB(connectionString, mainData);
			string vehicleId = allChannels[0][0].channel.identifier;
			string confId = dmslib.Constants.GENERATED_TABLE_ID;
			string dataTable = dmslib.DB.GetDataTableName(vehicleId, confId);
			bool exists = false;
			if (!db.CheckIfTableExists(dataTable, ref exists)) return false;
			if (exists)
			{
				List<string> channelNames = db.ReadColumnNames(dataTable);
				if (channelNames.Exists(x => x.ToLowerInvariant() == channelNameAndUnit.GetChannelName().ToLowerInvariant()))
				{
					if (!dmslib.MyMessageBox.ShowWindow(this, dictionary.Translate("ChannelName2") + " '" + channelNameAndUnit.GetChannelName()
						+ "' " + dictionary.Translate("alreadyExistsInDatabase!") + " " + dictionary.Translate("DoYouWantToOverwriteThatChannel?"), dictionary.Translate("Warning!")))
					{
						return false;
					}
					else
					{
						dmslib.ChannelListType channel = new dmslib.ChannelListType() { name = channelNameAndUnit.GetChannelName(), unit = channelNameAndUnit.GetSelectedUnit(), nameUser = "" };
						db.UpdateInChannelNamesTable(vehicleId, confId, channelNameAndUnit.GetChannelName(), channel);
						foreach (List<ChannelWithCodeType> chs in allChannels)
						{
							// Only groups whose first channel carries the generated unit name are
							// searched.
							if (chs[0].channel.unitName == dmslib.Constants.GENERATED_UNIT_NAME)
							{
								int ind = chs.FindIndex(x => x.channel.channelName == channel.name);
								if (ind != -1)
								{
									chs[ind].channel.channelUnitName = channel.unit;
									chs[ind].channel.channelUnitNameUser = channel.unit;
								}
							}
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Order matters: validation, then the database clash check, then the result is filled and
		/// history saved. Any failure keeps the window open.
		/// </summary>
		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			if (CheckData())
			{
				if (CheckIfChannelExists())
				{
					if (this.newChannel == null) this.newChannel = new dmslib.NewChannelType();
					TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
					string text = textRange.Text;
					this.newChannel.name = channelNameAndUnit.GetChannelName();
					this.newChannel.unit = channelNameAndUnit.GetSelectedUnit();
					this.newChannel.formula = text.Remove(text.Length - 2);
					if (dataCreatorSaves.formulas == null) dataCreatorSaves.formulas = new List<FormulaType>();
					// History keeps one entry per distinct formula text. Above 50 entries the
					// oldest, at index 0, is dropped, so a single add brings a full list back to
					// 50.
					if (!dataCreatorSaves.formulas.Exists(x => x.formula == this.newChannel.formula)) dataCreatorSaves.formulas.Add(new FormulaType { formula = this.newChannel.formula });
					if (dataCreatorSaves.formulas.Count > 50) dataCreatorSaves.formulas.RemoveAt(0);
					SaveSettings();
					Close();
				}
			}
		}

		void SaveSettings()
		{
			// Writes the whole shared save object, constants and formula history included, to
			// dc.cfg in the configured folder.
			String path = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, "dc.cfg");
			dmslib.Serialization.SerializeObject(path, dataCreatorSaves);
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Turns commas into dots, so "1,5" becomes "1.5". The text turns red when it does not
		/// parse as an en-GB number. The caret is put back at the end because replacing the text
		/// moves it.
		/// </summary>
		private void tbAddValue_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox tb = sender as TextBox;
			if (string.IsNullOrEmpty(tb.Text)) return;
			if (tb.Text.Contains(","))
			{
				tb.Text = tb.Text.Replace(",", ".");
				tb.CaretIndex = tb.Text.Length;
			}
			// Parsing is skipped while btnAddValue is still null, as it is before
			// InitializeComponent has created it.
			if (btnAddValue == null) return;
			System.Globalization.NumberStyles styles = System.Globalization.NumberStyles.AllowLeadingWhite
				| System.Globalization.NumberStyles.AllowTrailingWhite
				| System.Globalization.NumberStyles.AllowLeadingSign
				| System.Globalization.NumberStyles.AllowTrailingSign
				| System.Globalization.NumberStyles.AllowDecimalPoint
				| System.Globalization.NumberStyles.AllowThousands
				| System.Globalization.NumberStyles.AllowExponent;
			System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CreateSpecificCulture("en-GB");
			double val = 0;
			if (double.TryParse(tb.Text, styles, culture, out val)) tb.Foreground = System.Windows.Media.Brushes.Black;
			else tb.Foreground = System.Windows.Media.Brushes.Red;
		}

		private void tbAddValue_PreviewKeyUp(object sender, KeyEventArgs e)
		{
			// Tab is allowed so focus can leave the box; unlike the formula box, no operator or
			// letter keys pass.
			Key[] allowedKeysWhenRestrict = new Key[] { Key.Back, Key.Delete, Key.Left, Key.Right, Key.Space, Key.OemPeriod, Key.OemComma, Key.Decimal, Key.OemMinus, Key.Subtract, Key.Tab };
			foreach (Key key in allowedKeysWhenRestrict)
			{
				if (key == e.Key)
				{
					return;
				}
			}
			if (((int)e.Key >= (int)Key.D0 && (int)e.Key <= (int)Key.D9) || (int)e.Key >= (int)Key.NumPad0 && (int)e.Key <= (int)Key.NumPad9)
			{

			}
			else e.Handled = true;
		}

		/// <summary>
		/// Both EnableValueFields and EnableOperationFields set btnINT and the bracket buttons, and
		/// callers run them in that order, so the second call decides those buttons. Value mode
		/// (true, false) ends with btnINT and btnBracketStart enabled and btnBracketEnd disabled.
		/// Operator mode (false, true) ends with both disabled and btnBracketEnd enabled only while
		/// "(" outnumber ")".
		/// </summary>
		void EnableValueFields(bool enable)
		{
			btnINT.IsEnabled = !enable;
			lvChannels.IsEnabled = enable;
			btnUseChannel.IsEnabled = enable;
			if (enable)
			{
				lvConstants.Background = Brushes.White;
				lvConstants.Opacity = 1;
			}
			else
			{
				lvConstants.Background = new SolidColorBrush(Color.FromRgb(244, 244, 244));
				lvConstants.Opacity = 0.7;
			}
			btnUseConstant.IsEnabled = enable;
			lvFormulas.IsEnabled = enable;
			btnUseFormula.IsEnabled = enable;
			btnAddValue.IsEnabled = enable;
			btnPrevious.IsEnabled = enable;
			TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
			string text = textRange.Text;
			int ind = -1;
			int counter = 0;
			// Counts "(" and ")" in the text; "((a)" gives 2 and 1, so a closing bracket is still
			// allowed.
			while ((ind = text.IndexOf("(", ind + 1)) != -1)
				counter++;
			ind = -1;
			int counter2 = 0;
			while ((ind = text.IndexOf(")", ind + 1)) != -1)
				counter2++;
			if (counter2 < counter) btnBracketEnd.IsEnabled = true;
			else btnBracketEnd.IsEnabled = false;
			btnBracketStart.IsEnabled = !enable;
		}

		/// <summary>
		/// Enables the operator panel and, while brackets are unbalanced, the closing bracket;
		/// btnINT and the opening bracket take the opposite state.
		/// </summary>
		void EnableOperationFields(bool enable)
		{
			btnINT.IsEnabled = !enable;
			spOperations.IsEnabled = enable;
			TextRange textRange = new TextRange(tbFormula.Document.ContentStart, tbFormula.Document.ContentEnd);
			string text = textRange.Text;
			int ind = -1;
			int counter = 0;
			while ((ind = text.IndexOf("(", ind + 1)) != -1)
				counter++;
			ind = -1;
			int counter2 = 0;
			while ((ind = text.IndexOf(")", ind + 1)) != -1)
				counter2++;
			if (counter2 < counter) btnBracketEnd.IsEnabled = enable;
			else btnBracketEnd.IsEnabled = false;
			btnBracketStart.IsEnabled = !enable;
		}
	}

}
