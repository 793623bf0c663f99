/*
 * Static utilities for the data reader. They resolve a device MAC address from its IP through a
 * ping and the system arp table, provide a delay that tolerates cancellation, and format floats
 * with a chosen decimal separator and rounding. Two dump formatters render text or bytes as
 * readable hex for logging. The methods are independent, except that DataArrayToString builds on
 * FloatToString.
 */
using NLog;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using system = System;

namespace CloudExport.DataReader
{
    public static class Helper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns "" for an empty IP, a failed ping, no MAC in the arp output, or any exception,
        /// so callers get an empty string instead of an error. The ping comes first so the host has
        /// an entry in the arp table before it is queried.
        /// </summary>
        public static string GetMacAddress(string ip)
        {
            if (string.IsNullOrEmpty(ip))
                return "";
            try
            {
                var ping = network.Network.PingAsync(ip).Result;
                if (!ping)
                    return "";
                // ArgumentList passes the IP as a separate argument with no shell involved. On
                // non-Windows systems the absolute path of arp is used.
                using var pInfo = new system.Diagnostics.Process
                {
                    StartInfo =
            {
                FileName = system.Runtime.InteropServices.
                    RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? "arp" : "/sbin/arp",

                ArgumentList = { "-a", ip },

                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            }
                };
                pInfo.Start();
                // Output is read to the end before WaitForExit, so the child process cannot block
                // on a full stdout pipe.
                var output = pInfo.StandardOutput.ReadToEnd();
                pInfo.WaitForExit();

                // Matches six hex pairs separated by ':' or '-', for example "00-1a-2b-3c-4d-5e"
                // or "00:1A:2B:3C:4D:5E".
                var x = @"(?<mac>([a-f0-9]{2}[:-]){5}[a-f0-9]{2})";

                var matches = Regex.Matches(output, x,
                    RegexOptions.Multiline | RegexOptions.IgnoreCase);

                // The loop returns on its first pass, so only the first MAC in the output is used.
                foreach (Match match in matches)
                {
                    return match.Groups["mac"].Value;
                }

                return "";
            }
            catch (Exception ex)
            {
                logger?.Error(ex, "GetMacAddress error");
                return "";
            }
        }
        /// <summary>
        /// Delay, catch the exception when the cancellationToken is cancelled 
        /// </summary>
        /// <param name="delay"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static async Task Delay(TimeSpan delay, CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation ends the wait early without throwing, so callers must test the
                // token themselves to leave their loops.
                await Task.Delay(delay, cancellationToken);
            }
            catch (OperationCanceledException) { }
        }
        /// <summary>
        /// Convert float[] to string with specified separator and precision
        /// </summary>
        /// <param name="dataArray">Array of floats</param>
        /// <param name="dataSeparator">Data Separator in Output string</param>
        /// <param name="decimalSeparator">Decimal Separator in Output string</param>
        /// <param name="rounding">Data rounding</param>
        /// <returns>Output string</returns>
        public static string DataArrayToString(float[] dataArray, string dataSeparator, string decimalSeparator, int rounding)
        {
            StringBuilder result = new();

            // An empty array gives "". For example, [1.234f, 5f] with ";", "," and 2 gives
            // "1,23;5".
            if (dataArray.Length == 0)
                return "";

            for (int i = 0; i < dataArray.Length - 1; i++)
            {
                result.Append(FloatToString(dataArray[i], decimalSeparator, rounding));
                result.Append(dataSeparator);
            }

            result.Append(FloatToString(dataArray[dataArray.Length - 1], decimalSeparator, rounding));

            return result.ToString();
        }

        /// <summary>
        /// Convert float to string with specified separator and precision
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="decimalSeparator">Decimal Separator in Output string</param>
        /// <param name="rounding">Data rounding</param>
        /// <returns>Output string</returns>
        public static string FloatToString(float value, string decimalSeparator, int rounding)
        {
            // A fresh NumberFormatInfo carries invariant defaults, so the output does not depend
            // on the machine culture except for the chosen decimal separator.
            var numberFormatInfo = new System.Globalization.NumberFormatInfo();
            numberFormatInfo.NumberDecimalSeparator = decimalSeparator;
            numberFormatInfo.NumberGroupSeparator = "";

            // A rounding of 0 or less skips Math.Round and keeps the float's default string form.
            if (rounding <= 0)
            {
                return value.ToString(numberFormatInfo);
            }
            else
            {
                return system.Math.Round((double)value, rounding).ToString(numberFormatInfo);
            }
        }

        public static string ConvertToAsciiAndHexString(this string str)
        {
            StringBuilder result = new();
            byte prevByte = 0;
            bool newLineAdded = false;
            foreach (char c in str)
            {
                // Check if the character is a visible ASCII character
                if ((byte)c >= 32 && (byte)c <= 126)
                {
                    result.Append(c);
                }
                else
                {
                    // Convert non-visible characters to hex

                    result.AppendFormat("{0:X2} ", (byte)c);
                }

                // A line break follows each CR LF or LF CR pair, so a multi-line dump shows one
                // device line per row. For example, "OK\r\n" becomes "OK0D 0A " followed by a
                // newline.
                if ((prevByte == 10 && (byte)c == 13) || (prevByte == 13 && (byte)c == 10))
                {
                    result.Append(Environment.NewLine);
                    newLineAdded = true;
                }
                prevByte = (byte)c;
            }

            // When no such pair occurred, one newline is still appended, so each call's output
            // ends a line.
            if (!newLineAdded)
                result.Append(Environment.NewLine);

            return result.ToString();
        }

        /// <summary>
        /// Each byte becomes " XX", and a line break follows each CR LF or LF CR pair. Unlike
        /// ConvertToAsciiAndHexString, no closing newline is forced, so {0x41,0x0D,0x0A} gives " 41
        /// 0D 0A" plus one newline.
        /// </summary>
        public static string ConvertToHexString(Span<byte> data)
        {
            StringBuilder result = new();
            byte prevByte = 0;
            foreach (byte b in data)
            {
                // Convert non-visible characters to hex
                result.AppendFormat(" {0:X2}", b);

                if ((prevByte == 10 && b == 13) || (prevByte == 13 && b == 10))
                    result.Append(Environment.NewLine);

                prevByte = b;
            }

            return result.ToString();
        }
    }
}
