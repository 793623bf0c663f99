/*
 * A fixed-size control that shows a text block next to a "..." label and has no behaviour of its
 * own.
 */
using System.Windows;
using System.Windows.Controls;

namespace DataSender
{
    /// <summary>
    /// Interakční logika TextBoxWithButton.xaml
    /// </summary>
    public partial class TextBoxWithButton : UserControl
    {
        public TextBoxWithButton()
        {
            InitializeComponent();
        }
    }
}
