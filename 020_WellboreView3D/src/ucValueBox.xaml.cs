using System.Windows.Controls;
using dmslib;

namespace WellboreView3D
{
    /// <summary>
    /// One calculated channel in the value-box panel: its name, last value and unit (the unit the user chose)
    /// </summary>
    public partial class ucValueBox : UserControl
    {
        public ChannelViewType channel;

        public ucValueBox(ChannelViewType channel)
        {
            InitializeComponent();
            this.channel = channel;
            Refresh();
        }

        /// <summary>Shows the channel's name and unit again (after a change of unit or language)</summary>
        public void Refresh()
        {
            tbName.Text = string.IsNullOrEmpty(channel.channelNameUser) ? channel.channelName : channel.channelNameUser;
            tbUnit.Text = string.IsNullOrEmpty(channel.channelUnitNameUser) ? channel.channelUnitName : channel.channelUnitNameUser;
        }

        /// <summary>Shows a value, already converted into the channel's unit</summary>
        public void Refresh(double value)
        {
            tbValue.Text = value.ToString();
        }
    }
}
