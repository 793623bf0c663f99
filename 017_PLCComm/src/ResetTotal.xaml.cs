/*
 * Window logic that probes each configured unit, lets the user pick a reachable one, builds one
 * row per totalizing channel and keeps those rows' values live. On load, a background task tries
 * every unit and fills availableUnits and the combo box in the same order, so a combo index
 * doubles as a list index. Choosing a unit closes the previous connection and opens one DataPort
 * on a background task. The task reads channel configs and subscribes to data packets, which are
 * marshalled to the UI thread and passed to every row. The same port is handed to each row for its
 * reset command.
 */
using dct;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static PLCComm.DataPort;

namespace PLCComm
{
    /// <summary>
    /// Interaction logic for ResetTotal.xaml
    /// </summary>
    public partial class ResetTotal : Window
    {
        /// <summary>
        /// Passed in milliseconds as the last DataPort constructor argument while probing units.
        /// </summary>
        const int CONNECTION_TIMEOUT = 2000;
        const int DATA_TIMEOUT = 2000;

        LngDictionary dictionary = null;
        List<string> channelList = new List<string>();
        List<PLCUnitType> PLCUnitList = null;
        /// <summary>
        /// Reachable units, in the same order as cbUnits.Items; ReloadList and the data handler
        /// index it with cbUnits.SelectedIndex.
        /// </summary>
        List<PLCUnitType> availableUnits = new List<PLCUnitType>();
        /// <summary>
        /// Connection to the selected unit, shared with every row. It is replaced on each selection
        /// and closed on selection change and on window close.
        /// </summary>
        DataPort dataPort = null;

        public ResetTotal(List<PLCUnitType> PLCUnitList, LngDictionary dictionary)
        {
            this.PLCUnitList = PLCUnitList;
            this.dictionary = dictionary;

            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshPLCUnitList();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (dataPort != null)
                dataPort.Close();
        }

        private void RefreshPLCUnitList()
        {
            if (cbUnits == null)
                return;

            // An empty list returns before the progress bar appears, so no error message is shown.
            if (PLCUnitList.Count < 1)
                return;

            pbProgress.Minimum = 0;
            pbProgress.Maximum = PLCUnitList.Count;
            pbProgress.Value = 0;
            pbProgress.Visibility = Visibility.Visible;
            // Disables the controls while probing so no selection can start a load before the scan
            // finishes.
            bdAll.IsEnabled = false;
            cbUnits.Items.Clear();

            Task task = new Task(() =>
            {
                try
                {
                    DataPort tmpPort = null;
                    foreach (var unit in PLCUnitList)
                    {
                        // Each unit gets a temporary port that is closed right after a successful
                        // connect. Only the port opened by ReloadList stays open.
                        tmpPort = new DataPort(unit.IP, unit.Port, 1000, CONNECTION_TIMEOUT);
                        if (tmpPort.Connect() == true)
                        {
                            // Adds to availableUnits and cbUnits together, in the same loop order,
                            // to keep the index correspondence.
                            availableUnits.Add(unit);
                            tmpPort.Close();
                            // Combo box and progress bar belong to the UI thread, so the
                            // background task updates them through the Dispatcher.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                cbUnits.Items.Add(unit);
                            }));
                        }

                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            pbProgress.Value += 1;
                        }));
                    }

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        System.Threading.Thread.Sleep(30);
                        pbProgress.Visibility = Visibility.Hidden;
                        bdAll.IsEnabled = true;
                        if (cbUnits.Items.Count > 0)
                        {
                            // Selecting the first unit raises SelectionChanged, which starts the
                            // channel load for it.
                            cbUnits.SelectedIndex = 0;
                        }
                        else
                        {
                            MessageBox.Show(dictionary.Translate("CannotConnect") + "!", dictionary.Translate("Error"));
                        }
                    }));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        pbProgress.Visibility = Visibility.Hidden;
                        bdAll.IsEnabled = true;
                        if (cbUnits.Items.Count > 0)
                            cbUnits.SelectedIndex = 0;
                    }));
                }
            });
            task.Start();
        }

        private void cbUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Closes the previous unit's connection before ReloadList replaces the shared field
            // with a new port.
            if (dataPort != null)
                dataPort.Close();

            ReloadList();
        }

        void ReloadList()
        {
            if (cbUnits == null)
                return;

            if (cbUnits.SelectedIndex == -1)
                return;

            if (availableUnits == null)
                return;

            if (availableUnits.Count == 0)
                return;

            // Relies on availableUnits having the same order as the combo items.
            PLCUnitType unit = availableUnits[cbUnits.SelectedIndex];

            lvChannels.Items.Clear();
            bdAll.IsEnabled = false;
            pbProgress.Minimum = 0;
            pbProgress.Maximum = 100;
            pbProgress.Value = 0;
            pbProgress.Visibility = Visibility.Visible;

            Task task = new Task(() =>
            {
                try
                {
                    dataPort = new DataPort(unit.IP, unit.Port, DATA_TIMEOUT, DATA_TIMEOUT);
                    // Subscribes before Connect so packets arriving after the connection reach
                    // RefreshValues.
                    dataPort.ReceivedData_CommandSendData += DataPort_ReceivedData_CommandSendData;

                    if (dataPort.Connect() == true)
                    {
                        int numberOfChannels = -1;
                        bool communicationError = false;

                        if (dataPort.Read_DeviceConfig_NrOfChannels(DATA_TIMEOUT, out numberOfChannels) == true)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                pbProgress.Maximum = numberOfChannels;
                            }));

                            // Channels are numbered from 1 on the unit, so loop index i is sent as
                            // i + 1.
                            for (int i = 0; i < numberOfChannels; i++)
                            {
                                // Dispatcher.Invoke is synchronous, so the lambdas read i and
                                // channelConfig before the loop moves on.
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    pbProgress.Value += 1;
                                }));

                                ChannelConfig channelConfig = new ChannelConfig();

                                if (dataPort.Read_ChannelConfig_WithNameAndUnit(i + 1, DATA_TIMEOUT, out channelConfig) == true)
                                {
                                    // Only channels with InputType 5 and TotalizerEnable set get a
                                    // row. All other channels are skipped silently.
                                    if (channelConfig.InputType == 5)
                                    {
                                        // Totalizer enabled
                                        if (channelConfig.TotalizerEnable == true)
                                        {
                                            this.Dispatcher.Invoke(new Action(() =>
                                            {
                                                string channelNmae = channelConfig.ChannelName.Replace(System.Environment.NewLine, " ") + " [" + channelConfig.ChannelUnit + "]";
                                                ucResetTotalField resetTotalField = new ucResetTotalField(unit, channelNmae, i + 1, dataPort, dictionary);
                                                lvChannels.Items.Add(resetTotalField);
                                            }));
                                        }
                                    }
                                }
                                else
                                    communicationError = true;
                            }
                        }
                        else
                            communicationError = true;

                        if (communicationError == true)
                        {
                            ShowMessageReadingError(dictionary);
                        }
                    }
                    else
                    {
                        MessageBox.Show(dictionary.Translate("CannotConnect") + "!", dictionary.Translate("Error"));
                    }

                    // Runs on both success and failure paths, so the controls are re-enabled after
                    // any outcome short of an exception.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        pbProgress.Visibility = Visibility.Hidden;
                        bdAll.IsEnabled = true;
                    }));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        pbProgress.Visibility = Visibility.Hidden;
                        bdAll.IsEnabled = true;
                    }));
                }
            });
            task.Start();
        }

        /// <summary>
        /// Handles data packets from the unit. The packet is marshalled to the UI thread with
        /// BeginInvoke so the sender is not blocked. Protocols 1 and 2 both carry a float array
        /// indexed by channel; any other protocol number is ignored.
        /// </summary>
        private void DataPort_ReceivedData_CommandSendData(SendData incomingData)
        {
            if (incomingData.protocolNumber == 1)
            {
                SendData.DataProtocol_1 receivedPacket = incomingData.packet as SendData.DataProtocol_1;
                this.Dispatcher.BeginInvoke(new Action(() =>
               {
                   // Uses the unit selected at the moment the packet is handled, so rows only
                   // accept the packet when their unit ID matches.
                   RefreshValues(availableUnits[cbUnits.SelectedIndex].ID, receivedPacket.data);
               }));
            }
            else if (incomingData.protocolNumber == 2)
            {
                SendData.DataProtocol_2 receivedPacket = incomingData.packet as SendData.DataProtocol_2;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    RefreshValues(availableUnits[cbUnits.SelectedIndex].ID, receivedPacket.data);
                }));
            }
        }

        /// <summary>
        /// Passes the whole array to every row; each row picks its own value by unit ID and channel
        /// number.
        /// </summary>
        public void RefreshValues(string unitId, float[] data)
        {
            if (lvChannels == null)
                return;

            foreach (ucResetTotalField item in lvChannels.Items)
            {
                item.RefreshValue(unitId, data);
            }
        }

        public static void ShowMessageReadingError(LngDictionary dictionary)
        {
            // The translated "Error!" text is the message body, and the translated "ReadingData"
            // text is the caption.
            MessageBox.Show(dictionary.Translate("Error!"), dictionary.Translate("ReadingData"));
        }

        public static void ShowMessageSendingError(LngDictionary dictionary)
        {
            MessageBox.Show(dictionary.Translate("Error!"), dictionary.Translate("SendingData"));
        }

        private void btnResetAllTotals_Click(object sender, RoutedEventArgs e)
        {
            if (lvChannels == null)
                return;

            // Resets rows one after another on the UI thread. Each row shows its own error message
            // on failure, so several failures give several messages.
            foreach (ucResetTotalField item in lvChannels.Items)
            {
                item.ResetTotal();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {

            Close();
        }
    }
}
