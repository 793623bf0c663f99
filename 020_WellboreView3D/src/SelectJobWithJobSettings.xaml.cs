/*
 * Defines a job selection window whose layout, two list views side by side with OK and Cancel
 * buttons, comes entirely from its XAML. The constructor only builds that layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace WellboreView3D
{
    /// <summary>
    /// Keikan valintaikkuna.
    /// </summary>
    public partial class SelectJobWithJobSettings : Window
    {
        #region Local Variables
        #endregion

        #region Constructor
        /// <summary>
        /// Konstruktori.
        /// </summary>
        public SelectJobWithJobSettings()
        {
            InitializeComponent();
        }
        #endregion

        #region Public Methods
        #endregion

        #region Events
        
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
        }
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
        }
        #endregion
    }
}
