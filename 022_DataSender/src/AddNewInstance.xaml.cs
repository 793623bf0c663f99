/*
 * Asks for one new output of the DataSender: a serial port with its settings, or a TCP port on
 * which the DataSender waits for a client. ShowWindow returns the output, or null on cancel.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using dct;
using dmslib;

namespace DataSender
{
    /// <summary>
    /// Interaction logic for AddNewInstance.xaml
    /// </summary>
    public partial class AddNewInstance : Window
    {
        /// <summary>
        /// The value is read back from the box's text and is accepted whenever it parses as a
        /// positive integer.
        /// </summary>
        static readonly int[] baudrates = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
        static readonly int[] dataBits = { 5, 6, 7, 8 };

        MainData mainData;
        LngDictionary dictionary;
        /// <summary>
        /// Stays null unless OK passes validation, so closing the window any other way makes
        /// ShowWindow return null.
        /// </summary>
        DataSenderType dataSender = null;

        public AddNewInstance(MainData mainData, LngDictionary dictionary)
        {
            this.mainData = mainData;
            this.dictionary = dictionary;
            InitializeComponent();
        }

        /// <summary>
        /// Blocks in ShowDialog until the window closes and then returns what btnOK_Click stored.
        /// </summary>
        public DataSenderType ShowWindow()
        {
            ShowDialog();
            return dataSender;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A fresh DataSenderType supplies the starting value of every field.
            DataSenderType defaults = new DataSenderType();

            lblName.Content = dictionary.Translate("Name");
            btnCancel.Content = dictionary.Translate("Cancel");
            cbConnection.Items.Add(dictionary.Translate("COM"));
            cbConnection.Items.Add(dictionary.Translate("ETH"));

            foreach (string port in SerialPort.GetPortNames()) cbComPort.Items.Add(port);
            // The first serial port found is preselected, and when no ports exist the default port
            // name is shown instead.
            cbComPort.Text = cbComPort.Items.Count > 0 ? (string)cbComPort.Items[0] : defaults.comPort;
            foreach (int baudrate in baudrates) cbBaudrate.Items.Add(baudrate);
            cbBaudrate.Text = defaults.comBaudrate.ToString();
            foreach (int bits in dataBits) cbDataBits.Items.Add(bits);
            cbDataBits.SelectedItem = defaults.dataBits;
            foreach (Parity parity in Enum.GetValues(typeof(Parity))) cbParity.Items.Add(parity);
            cbParity.SelectedItem = defaults.parity;
            // StopBits.None is not offered because SerialPort does not accept it.
            foreach (StopBits stopBits in Enum.GetValues(typeof(StopBits)))
                if (stopBits != StopBits.None) cbStopBits.Items.Add(stopBits);
            cbStopBits.SelectedItem = defaults.stopBits;
            tbEthPort.Text = defaults.ethPort.ToString();

            // Set last, after both groups are filled, so SelectionChanged shows the matching
            // group; the index works only because COM and ETH were added in the enum's order.
            cbConnection.SelectedIndex = (int)defaults.connection;
        }

        private void cbConnection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any selection other than COM, including no selection (-1), shows the Ethernet group.
            bool com = cbConnection.SelectedIndex == (int)DataSenderType.Connections.COM;
            gdCom.Visibility = com ? Visibility.Visible : Visibility.Collapsed;
            gdEthernet.Visibility = com ? Visibility.Collapsed : Visibility.Visible;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DataSenderType dst = new DataSenderType();
            dst.connection = (DataSenderType.Connections)cbConnection.SelectedIndex;
            string err = "";
            // Only the fields of the chosen connection are read and checked, and the rest keep
            // DataSenderType's defaults.
            if (dst.connection == DataSenderType.Connections.COM)
            {
                dst.comPort = cbComPort.Text.Trim();
                if (string.IsNullOrEmpty(dst.comPort)) err += "- '" + lblComPort.Content + "' " + dictionary.Translate("cannotBeEmpty") + Environment.NewLine;
                if (!int.TryParse(cbBaudrate.Text, out dst.comBaudrate) || dst.comBaudrate <= 0) err += "- '" + lblBaudrate.Content + "' " + dictionary.Translate("cannotParse") + Environment.NewLine;
                // These casts depend on Window_Loaded having selected an item in each list.
                dst.dataBits = (int)cbDataBits.SelectedItem;
                dst.parity = (Parity)cbParity.SelectedItem;
                dst.stopBits = (StopBits)cbStopBits.SelectedItem;
            }
            else if (!int.TryParse(tbEthPort.Text, out dst.ethPort) || dst.ethPort < 1 || dst.ethPort > 65535)
                err += "- '" + lblEthPort.Content + "' " + dictionary.Translate("cannotParse") + Environment.NewLine;

            // All problems are shown together in one message, and the window stays open so they
            // can be corrected.
            if (err != "")
            {
                MessageBox.Show(dictionary.Translate("WrongParameters!") + Environment.NewLine + err, dictionary.Translate("Warning!"));
                return;
            }

            // An empty name becomes the port, e.g. "COM3", or the translated ETH label with the
            // TCP port, e.g. ETH:5000.
            dst.name = string.IsNullOrWhiteSpace(tbName.Text)
                ? (dst.connection == DataSenderType.Connections.COM ? dst.comPort : $"{dictionary.Translate("ETH")}:{dst.ethPort}")
                : tbName.Text.Trim();
            dataSender = dst;
            Close();
        }
    }
}
