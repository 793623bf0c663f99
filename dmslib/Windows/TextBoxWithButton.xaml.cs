/*
 * A read-only text with a "..." button; the owner opens its chooser on MouseDown and shows the
 * choice through Text.
 */
using System.Windows.Controls;

namespace dmslib
{
    public partial class TextBoxWithButton : UserControl
    {
        public TextBoxWithButton()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return tbBox.Text; }
            set { tbBox.Text = value; }
        }
    }
}
