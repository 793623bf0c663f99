/*
 * Renders one list row for a totalizing channel: its name, its live value and a button that clears
 * the channel's running total on the unit. The live value is picked from incoming data arrays by
 * the 1-based channel number and rounded by ConvertToDouble. The row uses the window's shared
 * DataPort rather than its own, so reset commands go over whichever connection the window opened
 * for this unit.
 */
using dct;
using System;
using System.Windows;
using System.Windows.Controls;
using static PLCComm.DataPort;

namespace PLCComm
{
    /// <summary>
    /// Interaction logic for ucResetTotalField.xaml
    /// </summary>
    public partial class ucResetTotalField : UserControl
    {
        PLCUnitType unit = null;
        /// <summary>
        /// 1-based channel number on the unit, used both for commands and as data index + 1.
        /// </summary>
        int channelNumber = -1;
        DataPort dataPort = null;
        LngDictionary dictionary = null;

        public ucResetTotalField(PLCUnitType unit, string name, int channelNumber, DataPort dataPort, LngDictionary dictionary)
        {
            this.unit = unit;
            this.channelNumber = channelNumber;
            this.dataPort = dataPort;
            this.dictionary = dictionary;

            InitializeComponent();

            lblUnitName.Content = name;
        }

        /// <summary>
        /// Skips packets from other units. The length check keeps the index in range; for example,
        /// channel 3 reads data[2] and needs at least 3 values.
        /// </summary>
        public void RefreshValue(string unitID, float[] data)
        {
            if (unit.ID == unitID)
            {
                if (channelNumber <= data.Length)
                {
                    lblActualValue.Content = ConvertToDouble(data[channelNumber - 1], 4);
                }
            }
        }

        private void btnResetTotal_Click(object sender, RoutedEventArgs e)
        {
            ResetTotal();
        }

        /// <summary>
        /// Reads the channel's current config, sets TotalizerReset and sends the whole config back,
        /// so the other settings are written back as they were read. Both calls get a 1000 ms
        /// timeout and run on the caller's thread.
        /// </summary>
        public void ResetTotal()
        {
            if (dataPort == null)
                return;

            ChannelConfig channelConfig = new ChannelConfig();
            bool communicationError = false;

            if (dataPort.Read_ChannelConfig_WithoutNameAndUnit(channelNumber, 1000, out channelConfig) == true)
            {
                channelConfig.TotalizerReset = true;

                if (dataPort.Send_ChannelConfig(channelConfig, 1000) == false)
                    communicationError = true;

                // The label shows 0 whenever the read succeeded; the next data packet overwrites
                // it with the unit's value.
                lblActualValue.Content = "0";
            }
            else
                communicationError = true;

            if (communicationError == true)
                ShowMessageSendingError(dictionary);
        }

        public static void ShowMessageSendingError(LngDictionary dictionary)
        {
            MessageBox.Show(dictionary.Translate("Error!"), dictionary.Translate("SendingData"));
        }

        /// <summary>
        /// Rounds to roughly nrOfImportantDigits significant digits by turning them into a
        /// decimal-place count for Math.Round. For example, with 123.456 and 4 digits, the first
        /// loop runs three times, at 1, 10 and 100, leaving 1 decimal, so the result is 123.5.
        /// </summary>
        public static double ConvertToDouble(double value, int nrOfImportantDigits)
        {
            if (value == double.NaN)
                return double.NaN;

            if (value == double.NegativeInfinity)
                return double.NegativeInfinity;

            if (value == double.PositiveInfinity)
                return double.PositiveInfinity;

            if (value == 0.0)
                return 0.0;

            // Clamps the requested digit count to 0..10 before it is adjusted.
            if (nrOfImportantDigits > 10)
                nrOfImportantDigits = 10;

            if (nrOfImportantDigits < 0)
                nrOfImportantDigits = 0;

            double tmp;

            if (value > 0)
            {
                // Small values with at least 3 digits are rounded straight to that many decimals.
                // For example, 0.0004567 with 4 digits gives 0.0005.
                if (value < 0.001 && nrOfImportantDigits >= 3)
                    return Math.Round(value, nrOfImportantDigits);

                tmp = 1;
                // Each integer digit uses up one significant digit, but the count never drops
                // below 0. A large value such as 98765 with 4 digits is therefore rounded to 0
                // decimals.
                while (value >= tmp)
                {
                    if (nrOfImportantDigits > 0)
                        nrOfImportantDigits--;
                    tmp *= 10;
                }

                tmp = 0.1;
                // Each leading zero after the decimal point adds one decimal. For example,
                // 0.012347 with 4 digits goes from 4 to 5 decimals and gives 0.01235.
                while (value < tmp)
                {
                    nrOfImportantDigits++;
                    tmp /= 10;
                }
            }
            else
            {
                if (value > -0.001 && nrOfImportantDigits >= 3)
                    return Math.Round(value, nrOfImportantDigits);

                // Mirror of the positive branch, counting digits of the magnitude with negative
                // thresholds.
                tmp = -1;
                while (value <= tmp)
                {
                    if (nrOfImportantDigits > 0)
                        nrOfImportantDigits--;
                    tmp *= 10;
                }

                tmp = -0.1;
                while (value > tmp)
                {
                    nrOfImportantDigits++;
                    tmp /= 10;
                }
            }

            // Clamps again because the leading-zero loop can raise the count past 10, which keeps
            // it within the range Math.Round accepts.
            if (nrOfImportantDigits > 10)
                nrOfImportantDigits = 10;

            return Math.Round(value, nrOfImportantDigits);
        }
    }
}
