/*
 * Checks the text DataSenderPort builds for one row in each output mode: separated text, panel
 * displays, and coded lines between block marks. Each test fills a DataSenderSettings and gets a
 * port from Port(), which skips the constructor. It then compares the exact strings. Tests that
 * depend on number formatting set the thread culture and restore it in finally, so later tests on
 * the same thread keep the old one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using DataSender;
using dmslib;
using Xunit;

namespace Dms.Tests
{
    /// <summary>
    /// 022 DataSender's output of one row of values, built as DataSenderPort.Process builds it for
    /// each mode. The port's constructor takes the owner Window (a WPF type, which does not load
    /// here) and only stores its arguments, so the port is made without it and given the digits
    /// that ucDataSender and SenderInit set.
    /// </summary>
    public class DataSenderPortTests
    {
        static readonly DateTime rowTime = new DateTime(2024, 3, 7, 14, 5, 9);

        /// <summary>
        /// GetUninitializedObject runs neither the constructor nor any field initializer, so only
        /// the two digit counts set here hold values; every other field is zero or null.
        /// </summary>
        static DataSenderPort Port()
        {
            DataSenderPort port = (DataSenderPort)RuntimeHelpers.GetUninitializedObject(typeof(DataSenderPort));
            port.nrOfImportantDigits = 6;        // MainWindow.nrOfImportantDigits
            port.nrOfImportantDigitsMode2 = 5;   // DataExportOptionsType.DigitsPrograms by default
            return port;
        }

        [Fact]
        public void TextModeWritesDateTimeAndValuesWithTheChosenSeparators()
        {
            // [sep] in the date format is replaced by DataSeparator, and another separator follows
            // the time, giving 07.03.2024;14:05:09;.
            DataSenderSettings settings = new DataSenderSettings()
            {
                DateAndTimeFormat = "dd.MM.yyyy[sep]HH:mm:ss",
                DataSeparator = ";",
                DecimalSeparator = ","
            };

            DataSenderPort port = Port();

            // Process sends the date and time, then the values, then CR LF
            Assert.Equal("07.03.2024;14:05:09;", port.ConvertDateTimeFormat(settings, rowTime));
            // Values use the comma from DecimalSeparator and six important digits: 1.234567
            // becomes 1,23457, while 2.5 and 10 get no trailing zeros.
            Assert.Equal("2,5;10;1,23457;-0,125", port.CreateStringFromData(settings, new List<float> { 2.5f, 10f, 1.234567f, -0.125f }));
        }

        [Fact]
        public void TextModeDecimalSeparatorDoesNotDependOnTheMachineCulture()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Under de-DE a culture-based format would print 3,75, so the expected 3.75 shows
                // that the separator comes from the settings.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                DataSenderSettings settings = new DataSenderSettings() { SendDateAndTime = false, DataSeparator = "\t", DecimalSeparator = "." };

                Assert.Equal("3.75\t-12.5", Port().CreateStringFromData(settings, new List<float> { 3.75f, -12.5f }));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }

        [Fact]
        public void PanelModeWritesFourDisplaysOfNamesAndValues()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                // Five names for five values; one display holds four channels, so the fifth spills
                // onto the next display.
                DataSenderSettings settings = new DataSenderSettings()
                {
                    OutputStreamMode = 1,
                    channelNames = new List<string> { "Pressure", "FlowRateTotal", "T", "Depth", "Hookload" }
                };
                List<float> row = new List<float> { 12.5f, 1e10f, -2f, 0.25f, 7f };
                DataSenderPort port = Port();

                // Character 27 is the ASCII escape that opens each display line.
                string esc = ((char)27).ToString(), nl = Environment.NewLine;

                // names cut or padded to 10 characters, values too ("10000000000" is cut to 8 and "..")
                Assert.Equal(esc + "H100" + "Pressure  " + "FlowRateTo" + "T         " + "Depth     " + nl
                           + esc + "H200" + "12.5      " + "10000000.." + "-2        " + "0.25      " + nl,
                             port.CreateStringFromDataMode1(0, settings, row));
                // display 1 holds the fifth channel; the missing ones show "-" and 0
                Assert.Equal(esc + "H300" + "Hookload  " + "-         " + "-         " + "-         " + nl
                           + esc + "H400" + "7         " + "0         " + "0         " + "0         " + nl,
                             port.CreateStringFromDataMode1(1, settings, row));
                // Display n writes lines numbered 2n+1 and 2n+2, so display 3 begins with H700,
                // just as display 0 begins with H100.
                Assert.StartsWith(esc + "H700", port.CreateStringFromDataMode1(3, settings, row));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }

        [Fact]
        public void PanelModeSendsOnlyTheClearCodeWhenNamesDoNotMatchTheValues()
        {
            DataSenderSettings settings = new DataSenderSettings() { channelNames = new List<string> { "A", "B" } };

            // Two names but only one value: the output is just ESC and T.
            Assert.Equal(((char)27) + "T", Port().CreateStringFromDataMode1(0, settings, new List<float> { 1f }));
        }

        [Fact]
        public void WitsModeWritesOneCodedLinePerValueBetweenTheBlockMarks()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // The blank code and the missing fourth code leave the second and fourth values
                // out of the block.
                DataSenderSettings settings = new DataSenderSettings() { OutputStreamMode = 2, witsCodes = new List<string> { "0108", " ", "0121" } };

                string block = Port().CreateStringFromDataMode2(settings, rowTime, new List<float> { 1520.5f, 3f, 87.25f, 9f });

                string nl = Environment.NewLine;
                // The block opens with && and closes with !!. The two lines after && hold the row
                // date as yyMMdd and the time as HHmmss, each after a fixed prefix. Each code is
                // then followed directly by its value, written with a dot even under de-DE.
                Assert.Equal("&&" + nl + "1705240307" + nl + "1706140509" + nl + "01081520.5" + nl + "012187.25" + nl + "!!" + nl, block);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }
    }
}
