/*
 * A row that shows a channel's unit, name and code in labels, with a text box beside them for its
 * value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataCreator
{
    /// <summary>
    /// Interaction logic for ucChannelValueField.xaml
    /// </summary>
    public partial class ucChannelValueField : UserControl
    {
        public ucChannelValueField()
        {
            InitializeComponent();
        }

        private void tbValue_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }
    }
}
