/*
 * A four-column grid header that shows a bold title, then a concentration unit, a rate unit and a
 * total unit, each centred in its own equal-width column.
 */
using System.Windows.Controls;
using dct;

namespace WellboreView3D
{
    /// <summary>
    /// Interaction logic for ucGridHeader.xaml
    /// </summary>
    public partial class ucGridHeader : UserControl
    {
        public ucGridHeader()
        {
            InitializeComponent();
        }

        public string Header
        {
            get
            {
                // The cast expects Content to be a string or null, which holds as long as Content
                // is only set through these properties.
                return (string)lblHeader.Content;
            }
            set
            {
                lblHeader.Content = value;
            }
        }
        public string ConcentrationUnit
        {
            get
            {
                return (string)lblConcUnit.Content;
            }
            set
            {
                lblConcUnit.Content = value;
            }
        }
        public string RateUnit
        {
            get
            {
                return (string)lblRateUnit.Content;
            }
            set
            {
                lblRateUnit.Content = value;
            }
        }
        /// <summary>
        /// TotalUnit reads and writes lblVolumeUnit, the fourth column.
        /// </summary>
        public string TotalUnit
        {
            get
            {
                return (string)lblVolumeUnit.Content;
            }
            set
            {
                lblVolumeUnit.Content = value;
            }
        }
    }
}
