using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace dmslib
{
    /// <summary>
    /// DataSender settings saved for the DMS host: channels, senders and output format
    /// </summary>
    public class DSData
    {
        public List<ChannelViewType> channelList = new List<ChannelViewType>();
        public List<DataSenderType> dataSenders = new List<DataSenderType>();
        public DataSenderSettings dataSenderSettings = new DataSenderSettings();
    }

    /// <summary>
    /// One output of the DataSender: a serial port or a TCP port
    /// </summary>
    public class DataSenderType
    {
        public enum Connections { COM, Ethernet }

        public string name = "";
        public Connections connection = Connections.COM;
        public string comPort = "COM1";
        public int comBaudrate = 9600;
        public int dataBits = 8;
        public Parity parity = Parity.None;
        public StopBits stopBits = StopBits.One;
        public int ethPort = 5000;
    }

    /// <summary>
    /// Output format of the DataSender
    /// </summary>
    public class DataSenderSettings
    {
        /// <summary>Date and time formats; [sep] stands for the data separator</summary>
        public static string[] DateAndTimeFormats = new string[]
        {
            "yyyy-MM-dd[sep]HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss",
            "dd.MM.yyyy[sep]HH:mm:ss",
            "dd.MM.yyyy HH:mm:ss",
            "MM/dd/yyyy[sep]HH:mm:ss",
            "MM/dd/yyyy HH:mm:ss",
            "HH:mm:ss"
        };

        /// <summary>Rows {translation key, separator}</summary>
        public static string[,] DecimalSeparators = new string[,]
        {
            { "Dot", "." },
            { "Comma", "," }
        };

        /// <summary>Rows {translation key, separator}</summary>
        public static string[,] DataSeparators = new string[,]
        {
            { "Semicolon", ";" },
            { "Comma", "," },
            { "Tab", "\t" },
            { "Space", " " }
        };

        /// <summary>0 text, 1 display panels, 2 WITS</summary>
        public int OutputStreamMode = 0;
        public bool SendOnlyNewData = true;
        public bool SendDateAndTime = true;
        public string DateAndTimeFormat = DateAndTimeFormats[0];
        public string DataSeparator = DataSeparators[0, 1];
        public string DecimalSeparator = DecimalSeparators[0, 1];
        public List<string> channelNames = new List<string>();
        public List<string> witsCodes = new List<string>();
    }

    /// <summary>
    /// Network adapters of this computer
    /// </summary>
    public static class NetworkAdapters
    {
        public class Parameters
        {
            public string Name = "";
            public string Ip = "";
            public OperationalStatus isUp;
        }

        /// <summary>
        /// Every IPv4 address of every adapter, with the adapter's name and state
        /// </summary>
        public static List<Parameters> GetList()
        {
            List<Parameters> list = new List<Parameters>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation address in ni.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        list.Add(new Parameters() { Name = ni.Name, Ip = address.Address.ToString(), isUp = ni.OperationalStatus });
                }
            }
            return list;
        }

        /// <summary>
        /// True if the adapter holding the address is up; description gets the adapter's name
        /// </summary>
        public static bool CheckAdapterState(string ip, ref string description)
        {
            Parameters adapter = GetList().FirstOrDefault(x => x.Ip == ip);
            if (adapter == null) return false;
            description = adapter.Name;
            return adapter.isUp == OperationalStatus.Up;
        }
    }
}
