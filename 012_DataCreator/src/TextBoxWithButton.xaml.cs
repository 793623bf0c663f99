/*
 * Shows a value's text next to a "..." settings label; the code-behind only loads the layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace DataCreator
{
    /// <summary>
    /// Interaction logic for TextBoxWithButton.xaml
    /// </summary>
    public partial class TextBoxWithButton : UserControl
    {
        public TextBoxWithButton()
        {
            InitializeComponent();
        }


    }
}
