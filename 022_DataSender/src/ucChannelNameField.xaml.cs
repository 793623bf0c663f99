/*
 * Shows a read-only channel label next to an editable name box that holds at most 10 characters.
 * The limit is applied while the user types and again when the text is read through DisplayedName.
 * Settings creates one row per channel and reads DisplayedName when OK is pressed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using dmslib;

namespace DataSender
{
    /// <summary>
    /// Interakční logika ucChannelNameField.xaml
    /// </summary>
    public partial class ucChannelNameField : UserControl
    {
        public ucChannelNameField(string channel, string displayedName)
        {
            InitializeComponent();
            tbChannel.Text = channel;
            DisplayedName = displayedName;
        }
        public string DisplayedName
        {
            get { 
                if (tbDisplayedName.Text.Length > 10) tbDisplayedName.Text = tbDisplayedName.Text.Remove(10);
                return tbDisplayedName.Text; 
            }
            set { tbDisplayedName.Text = value; }
        }

        private void tbDisplayedName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Setting Text here raises TextChanged again, but on that pass the length is 10, so it
            // stops. For example, "ABCDEFGHIJK" becomes "ABCDEFGHIJ".
            if (tbDisplayedName.Text.Length > 10) tbDisplayedName.Text = tbDisplayedName.Text.Remove(10);
        }
    }
}
