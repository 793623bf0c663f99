/*
 * Settings of the bottom-hole view's window: title, its visibility, frame style and colour theme.
 * Apply and OK write them into LDData and let the main window redraw.
 */
using System.Windows;
using dct;
using dmslib;

namespace BottomHole
{
    public partial class Settings : Window
    {
        /// <summary>
        /// Set once by the constructor; Apply writes the edited values into it.
        /// </summary>
        LDData ldData;

        /// <summary>
        /// Fills the controls from ldData. Frame style and colour theme are stored as the selected
        /// index of their combo boxes.
        /// </summary>
        public Settings(LDData ldData, LngDictionary dictionary)
        {
            InitializeComponent();
            this.ldData = ldData;
            Title = dictionary.Translate("Settings");
            tbWindowTitle.Text = ldData.WindowTitle;
            cbShowTitle.IsChecked = ldData.showTitle;
            cbWindowFrameStyle.SelectedIndex = ldData.WindowFrameStyle;
            cbColorTheme.SelectedIndex = ldData.colorTheme;
        }

        private void Apply()
        {
            ldData.WindowTitle = tbWindowTitle.Text;
            // IsChecked is a nullable bool, and the comparison turns null into false.
            ldData.showTitle = cbShowTitle.IsChecked == true;
            // SelectedIndex -1 means no selection, and in that case the stored value is kept.
            if (cbWindowFrameStyle.SelectedIndex != -1) ldData.WindowFrameStyle = cbWindowFrameStyle.SelectedIndex;
            if (cbColorTheme.SelectedIndex != -1) ldData.colorTheme = cbColorTheme.SelectedIndex;
            // The three MainWindow updates run after every field has been written.
            MainWindow.Instance.UpdateTitle();
            MainWindow.Instance.UpdateWindow();
            MainWindow.Instance.ChangeWindowStyle();
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            Apply();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Same as Apply, then the window closes; ldData is written only by Apply.
            Apply();
            Close();
        }
    }
}
