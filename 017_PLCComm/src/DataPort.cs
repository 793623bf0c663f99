/*
 * Talks to a device over TCP or a serial port using framed binary packets: six identifier bytes, a
 * command byte, a data-type byte, a big-endian 16-bit payload length, the payload, and a
 * big-endian 16-bit byte-sum checksum. Bytes from the socket receive callback or the serial
 * DataReceived event are appended to the connection object's FIFO. DataReceived then repeatedly
 * calls CheckData to find a complete frame and ParseDataPacket to turn it into a typed object,
 * which either goes to a waiting request or is raised as an event. Outgoing requests are built by
 * PreparePacket with AddHeader and AddCheckSum and written by SendPacket, while
 * ReadData_WaitForAnswer records the expected reply in shared fields and blocks on a
 * ManualResetEvent that the receive path sets. A DispatcherTimer checks every 100 ms whether data
 * has stopped arriving for longer than the receive timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using System.IO.Ports;
using System.Windows.Input;


using dct;
using System.IO;

namespace PLCComm
{
    /// <summary>
    /// Owns one DataPortObject at a time plus all protocol and request state. Construct it on a
    /// thread that runs a WPF dispatcher, because the constructors start a DispatcherTimer and its
    /// Tick is delivered through that thread's dispatcher. Parsed-data events are raised on the
    /// socket or serial-port worker thread, not on the UI thread.
    /// </summary>
    public class DataPort
    {
        /// <summary>
        /// Header length: six identifier bytes, then the command at index 6, the data type at index
        /// 7, and the payload length high byte at 8 and low byte at 9. The same constant is reused
        /// as the plain number 10 elsewhere: as the minimum wait in milliseconds, as the line-feed
        /// code in message parsing, and as the payload size of the full date-and-time format.
        /// </summary>
        private const int PACKET_HEADERSIZE = 10;
        /// <summary>
        /// Each character is cast to one byte when sending and compared byte by byte when
        /// receiving, so it must stay ASCII. Its length also decides how many bytes ParseDataPacket
        /// strips before it reads the command.
        /// </summary>
        private const string PACKET_IDENTIFIER = "TCP@AM";

        /// <summary>
        /// Values go on the wire as byte 6. SEND_DATA is 1 and the rest count up by one, so
        /// READ_DATA is 2, SEND_ACK 3, READ_ACK 4, and so on up to READ_DIAGNOSTIC_MESSAGE at 26.
        /// Inserting or reordering members changes the wire codes. The two negative members are
        /// only internal results of CheckData and can never equal a received byte, which is always
        /// 0..255.
        /// </summary>
        public enum Commands { INVALID_DATA = -2, NO_DATA = -1, SEND_DATA = 1, READ_DATA, SEND_ACK, READ_ACK, SEND_DATE_AND_TIME, READ_DATE_AND_TIME, SEND_DEVICE_CONFIG, READ_DEVICE_CONFIG, SEND_CHANNEL_CONFIG, READ_CHANNEL_CONFIG, SEND_CUSTOM_DATA, READ_CUSTOM_DATA, SEND_MESSAGE, READ_MESSAGE, SEND_CHANNEL_NAME, READ_CHANNEL_NAME, SEND_CHANNEL_UNIT, READ_CHANNEL_UNIT, SEND_OUTPUT_CHANNEL_CONFIG, READ_OUTPUT_CHANNEL_CONFIG, SEND_OUTPUTS_STATE, READ_OUTPUTS_STATE, SEND_CHANNEL_NAME_UNIT_AND_PARAMETERS, READ_CHANNEL_NAME_UNIT_AND_PARAMETERS, SEND_DIAGNOSTIC_MESSAGE, READ_DIAGNOSTIC_MESSAGE }
        public enum DateAndTimeKind { LOCAL, UDT };
        /// <summary>
        /// Sent as the data-type byte with the date-and-time commands. Numbering starts at 1, so
        /// the literal cases 1 to 10 in the parse and build switches line up with these members in
        /// order. TIMEZONE (11) has no case in either switch, so it builds no packet and parses to
        /// null.
        /// </summary>
        public enum DateAndTime_DataTypes { DATE_AND_TIME = 1, DATE_WITH_WEEKDAY, DATE_WITHOUT_WEEKDAY, TIME_WITH_MILISECONDS, TIME_WITHOUT_MILISECONDS, UDT_DATE_AND_TIME, UDT_DATE_WITH_WEEKDAY, UDT_DATE_WITHOUT_WEEKDAY, UDT_TIME_WITH_MILISECONDS, UDT_TIME_WITHOUT_MILISECONDS, TIMEZONE }
        /// <summary>
        /// Data-type byte for device configuration, with IP at 1 up to NR_OF_OUTPUT_CHANNELS at 6.
        /// These values match the literal cases in Parse_SendDeviceConfig and
        /// PreparePacket_SendDeviceConfig.
        /// </summary>
        public enum DeviceConfig_DataTypes { IP = 1, PROFINET_PARAM, DEVICE_NAME, NR_OF_CHANNELS, BATTERY_SAVING, NR_OF_OUTPUT_CHANNELS }
        /// <summary>
        /// Data-type byte for custom data, with HardwareType at 1 up to ProductionNumber at 7.
        /// Received banks decode as ASCII strings, except HardwareConfig (raw bytes) and
        /// ProductionNumber (UTF-16). Only HardwareConfig and ProductionNumber have a builder for
        /// sending.
        /// </summary>
        public enum CustomData_DataTypes { HardwareType = 1, HardwareConfig, HardwareSerialNumber, HardwareVersion, SoftwareVersion, SoftwareCompiler, ProductionNumber }
        public enum ChannelTypes { Internal = 0, Analog_mA = 1, Analog_V = 2, Frequency = 3, AB = 4, Total = 5, CAN = 6, Combined = 7, SupplyVoltage = 100, InternalTemperature = 101 }

        /// <summary>
        /// Raised for SEND_DATA frames that no pending Read_Data call is waiting for, for example
        /// data the device pushes on its own.
        /// </summary>
        public delegate void IncomingDataSendData(SendData incomingData);
        public event IncomingDataSendData ReceivedData_CommandSendData;

        public delegate void IncomingData(object incomingData);
        /// <summary>
        /// Raised with the parsed request object for every READ_* request that arrives from the
        /// device, and with the EventOrDiagnosticMessage for diagnostic frames.
        /// </summary>
        public event IncomingData ReceivedData;

        public delegate void SendMessageEvent(SendMessage message);
        public event SendMessageEvent ReceivedMessage;

        public delegate void RawDataReceived(byte[] data);
        /// <summary>
        /// Raised on every receive with a copy of all bytes currently in the FIFO, taken before any
        /// frame is consumed. While a frame is still incomplete, the same bytes therefore appear
        /// again in later calls.
        /// </summary>
        public event RawDataReceived rawDataReceived;

        public delegate void LogMsg(string message);
        /// <summary>
        /// Raised for connection, parse, build and send errors. The handler attached in AddEvents
        /// writes the text to the debug output.
        /// </summary>
        public event LogMsg LogMessage;

        public delegate void ReceiveDataTimeout();
        /// <summary>
        /// Raised from the timer tick once the deadline set by SetTimeout has passed while
        /// IsConnected is true. The default handler marks the link down and, for a serial port,
        /// also closes it.
        /// </summary>
        public event ReceiveDataTimeout receiveDataTimeoutEvent;

        public enum ConnectionMode { TcpIp, SerialPort };



        #region Telegrams
        /// <summary>
        /// Container for a SEND_DATA payload. protocolNumber is the frame's data-type byte, and
        /// packet holds the matching DataProtocol_1, _2 or _3 instance, which callers recover with
        /// an as-cast.
        /// </summary>
        public class SendData
        {
            public int protocolNumber;
            public object packet;

            #region Telegram Protocol 1
            /// <summary>
            /// Layout for data types 0 and 1: a timestamp parsed from 24 ASCII bytes, followed by
            /// zero or more big-endian floats.
            /// </summary>
            public class DataProtocol_1
            {
                public DateTime dateAndTime;
                public float[] data;
            }
            #endregion

            #region Telegram Protocol 2
            /// <summary>
            /// Layout for data type 2: big-endian floats only, at least one.
            /// </summary>
            public class DataProtocol_2
            {
                public float[] data;
            }
            #endregion

            #region Telegram Protocol 3
            /// <summary>
            /// Layout for data type 3: the payload bytes exactly as received.
            /// </summary>
            public class DataProtocol_3
            {
                public byte[] data;
            }
            #endregion
        }

        /// <summary>
        /// Parsed READ_DATA request from the device. protocolNumber is the requested layout, taken
        /// from the data-type byte.
        /// </summary>
        class ReadData_Type
        {
            public Commands command;
            public byte protocolNumber;
        }

        /// <summary>
        /// Produced only for a SEND_ACK frame with an empty payload. Its mere presence is what
        /// SendData_WaitForACK and Read_ACK count as success.
        /// </summary>
        public class SendACK
        {
        }
        class ReadACK_Type
        {
            public Commands command;
        }

        /// <summary>
        /// Parsed READ_DATE_AND_TIME request. Besides raising it, DataReceived answers it directly
        /// by sending the current time in the requested format.
        /// </summary>
        class ReadDateAndTime_Type
        {
            public Commands command;
            public DateAndTime_DataTypes dataType;
        }

        #region Device Config

        /// <summary>
        /// config holds exactly one of the nested types below, and the data-type byte decides which
        /// one. Readers cast it with as, so a reply carrying a different type than expected yields
        /// null there.
        /// </summary>
        [Serializable]
        public class DeviceConfig
        {
            public object config = new object();

            #region IP
            [Serializable]
            public class IP
            {
                public string ip;
            }
            #endregion

            #region config profinet
            [Serializable]
            public class ProfinetParameters
            {
                public string ip;
                public string mask;
                public string gateway;
                /// <summary>
                /// Six raw bytes, sent and received unchanged. On sending, a null array is replaced
                /// by six zero bytes.
                /// </summary>
                public byte[] MAC = new byte[6];
            }
            #endregion

            #region device name
            [Serializable]
            public class DeviceName
            {
                public string name;
            }
            #endregion

            #region NrOfChannels
            [Serializable]
            public class NrOfChannels
            {
                public int nrOfChannels;
            }
            #endregion

            #region Battery saving
            [Serializable]
            public class BatterySaving
            {
                public bool minVoltageEnable;
                /// <summary>
                /// On the wire as the four bytes of an IEEE single, most significant byte first.
                /// </summary>
                public float minVoltage;
                public bool offlineTimeoutEnable;
                /// <summary>
                /// Sent and received as one byte, so the range is 0..255.
                /// </summary>
                public byte offlineTimeout;
            }
            #endregion
        }
        class ReadDeviceConfig_Type
        {
            public Commands command;
            public DeviceConfig_DataTypes dataType;
        }

        #endregion

        #region Channel Config
        /// <summary>
        /// Received in 34, 38 or 44 bytes and always sent as 44; Parse_SendChannelConfig shows the
        /// layout. ChannelName and ChannelUnit are not part of that packet;
        /// Read_ChannelConfig_WithNameAndUnit fills them from two separate requests.
        /// </summary>
        [Serializable]
        public class ChannelConfig
        {
            /// <summary>
            /// Travels as the frame's data-type byte, not inside the payload.
            /// </summary>
            public byte ChannelNumber { get; set; }
            public string ChannelName { get; set; }
            public string ChannelUnit { get; set; }
            /// <summary>
            /// 16 bits big-endian on the wire, so only the low 16 bits of this int are sent.
            /// </summary>
            public int Address { get; set; }
            public byte InputType { get; set; }
            public byte Status { get; set; }
            /// <summary>
            /// 32-bit big-endian signed value on the wire.
            /// </summary>
            public int InputValue { get; set; }
            public float Value { get; set; }
            public float ValueTotal { get; set; }
            public float MinValue { get; set; }
            public float MaxValue { get; set; }
            public float CalFactorValue { get; set; }
            public float CalFactorRefValueInPercent { get; set; }
            public byte Filter { get; set; }

            /// <summary>
            /// These eight flags share one byte: CalOffsetStart is bit 7 (0x80), and the others
            /// follow down to F3 at bit 0 (0x01).
            /// </summary>
            public bool CalOffsetStart { get; set; }
            public bool CalFactorStart { get; set; }
            public bool CalAllReset { get; set; }
            public bool TotalizerEnable { get; set; }
            public bool TotalizerReset { get; set; }
            public bool F1 { get; set; }
            public bool F2 { get; set; }
            public bool F3 { get; set; }

            /// <summary>
            /// PGN is sent as 16 bits, high byte first. PGN, position and length are present only
            /// in the 38- and 44-byte forms.
            /// </summary>
            public int CAN_PGN { get; set; }
            public byte CAN_Position { get; set; }
            public byte CAN_Length { get; set; }

            /// <summary>
            /// Six bytes present only in the 44-byte form. The sender writes every element, so an
            /// array longer than six overruns the fixed payload, and the send then fails through
            /// the exception handling in PreparePacket.
            /// </summary>
            public byte[] CombinedChannels { get; set; } = new byte[6];
        }

        class ReadChannelConfig_Type
        {
            public Commands command;
            public byte channelNumber;
        }
        #endregion

        #region Custom data
        /// <summary>
        /// Aggregate of all custom-data banks. Each Read_CustomData_* call fetches a single bank in
        /// its own round trip.
        /// </summary>
        [Serializable]
        public class CustomData
        {
            public string HardwareType { get; set; }
            public string HardwareSerialNumber { get; set; }
            public string HardwareVersion { get; set; }
            public string SoftwareVersion { get; set; }
            public string SoftwareCompiler { get; set; }
            public string ProductionNumber { get; set; }

            public HardwareConfigType HardwareConfig { get; set; } = new HardwareConfigType();

            /// <summary>
            /// Named views over a 22-byte array, where each property reads or writes one fixed
            /// index, so data is what actually gets sent and received. Parse_SendCustomData
            /// replaces data with the received array of whatever length arrived; with a shorter
            /// array, properties at higher indexes throw IndexOutOfRangeException.
            /// </summary>
            [Serializable]
            public class HardwareConfigType
            {
                // 0 - not Installed, 1 - installed, 255 - not available
                public byte PositionSM01 { get { return data[0]; } set { data[0] = value; } }
                public byte PositionSM02 { get { return data[1]; } set { data[1] = value; } }
                public byte PositionSM03 { get { return data[2]; } set { data[2] = value; } }
                public byte PositionSM04 { get { return data[3]; } set { data[3] = value; } }
                public byte PositionSM05 { get { return data[4]; } set { data[4] = value; } }
                public byte PositionSM06 { get { return data[5]; } set { data[5] = value; } }
                public byte PositionSM07 { get { return data[6]; } set { data[6] = value; } }
                public byte PositionSM08 { get { return data[7]; } set { data[7] = value; } }

                public byte NrOfChannelsFrequency { get { return data[8]; } set { data[8] = value; } }
                public byte NrOfChannelsAB { get { return data[9]; } set { data[9] = value; } }

                public byte NrOfChannelsSM01 { get { return data[10]; } set { data[10] = value; } }
                public byte NrOfChannelsSM02 { get { return data[11]; } set { data[11] = value; } }
                public byte NrOfChannelsSM03 { get { return data[12]; } set { data[12] = value; } }
                public byte NrOfChannelsSM04 { get { return data[13]; } set { data[13] = value; } }
                public byte NrOfChannelsSM05 { get { return data[14]; } set { data[14] = value; } }
                public byte NrOfChannelsSM06 { get { return data[15]; } set { data[15] = value; } }
                public byte NrOfChannelsSM07 { get { return data[16]; } set { data[16] = value; } }
                public byte NrOfChannelsSM08 { get { return data[17]; } set { data[17] = value; } }

                public byte NrOfChannelsCombined { get { return data[18]; } set { data[18] = value; } }

                public byte NrOfChannelsCAN1 { get { return data[19]; } set { data[19] = value; } }
                public byte NrOfChannelsCAN2 { get { return data[20]; } set { data[20] = value; } }
                public byte NrOfChannelsRelais { get { return data[21]; } set { data[21] = value; } }

                /// <summary>
                /// Label and value pairs for slot selection. The list is static and excluded from
                /// XML serialisation, so it is never written or read with an instance.
                /// </summary>
                [System.Xml.Serialization.XmlIgnore]
                public static KeyValuePair<string, byte>[] Positions { get; } =
                    new[]
                    {
                        new KeyValuePair<string, byte>("Not installed", 0),
                        new KeyValuePair<string, byte>("Slot 2", 2),
                        new KeyValuePair<string, byte>("Slot 3", 3),
                        new KeyValuePair<string, byte>("Slot 4", 4),
                        new KeyValuePair<string, byte>("Slot 5", 5),
                        new KeyValuePair<string, byte>("Slot 6", 6),
                        new KeyValuePair<string, byte>("Slot 7", 7),
                        new KeyValuePair<string, byte>("Slot 8", 8),
                        new KeyValuePair<string, byte>("Slot 9", 9),
                        new KeyValuePair<string, byte>("Not available", 255),
                    };

                /// <summary>
                /// Excluded from XML serialisation. An XmlSerializer therefore writes the public
                /// properties above and, on reading, refills this array through their setters one
                /// index at a time.
                /// </summary>
                [System.Xml.Serialization.XmlIgnore]
                public byte[] data = new byte[22];
            }
        }

        /// <summary>
        /// bankNumber is the member named by the data-type byte. Unknown values fall back to
        /// HardwareType.
        /// </summary>
        class ReadCustomData_Type
        {
            public Commands command;
            public CustomData_DataTypes bankNumber;
        }
        /// <summary>
        /// type is the frame's data-type byte. text is built from the first 100 payload bytes, up
        /// to a CR/LF pair.
        /// </summary>
        public class SendMessage
        {
            public byte type;
            public string text;
        }
        #endregion

        #region Channel name or unit
        /// <summary>
        /// Used for both channel names and units. channelNumber is sent as the data-type byte; in
        /// parsed replies it stays 0 because the parser does not set it.
        /// </summary>
        [Serializable]
        public class ChannelNameOrUnit
        {
            public byte channelNumber;
            public string name;
        }

        class ReadChannelNameOrUnit_Type
        {
            public Commands command;
            public byte channelNumber;
        }
        #endregion

        #region ChanneNameUnitAndParametrs
        /// <summary>
        /// Reply to READ_CHANNEL_NAME_UNIT_AND_PARAMETERS: per-language names, a unit and optional
        /// tagged parameters. Fields with no matching tag in the reply keep their defaults:
        /// visible, data type 0, and no colour.
        /// </summary>
        public class ChannelNameUnitAndParameters
        {
            public struct ChannelCodeAndName
            {
                public int languageCode;
                public string name;
            };

            public int channelNumber;
            public ChannelCodeAndName[] channelNames;
            public string channelUnit;

            /// <summary>
            /// Set only when a tag 2 entry with three value bytes is present; otherwise it stays
            /// null.
            /// </summary>
            public byte[] colorRGB;
            public bool isVisible = true;
            public byte dataType = 0;
        }
        #endregion

        #region OutputChannelConfig
        /// <summary>
        /// Received as 11 bytes without a name or as 111 bytes with a 100-byte UTF-16 name, and
        /// always sent as 111. ChannelNumber travels as the data-type byte.
        /// </summary>
        [Serializable]
        public class OutputChannelConfig
        {
            public string Name { get; set; }
            public byte ChannelNumber { get; set; }
            public byte InputChannelNumber { get; set; }
            public byte Mode { get; set; }
            public float MinValue { get; set; }
            public float MaxValue { get; set; }

            /// <summary>
            /// NO_NC is bit 7 of one flags byte, and F1 to F7 are bits 6 down to 0.
            /// </summary>
            public bool NO_NC { get; set; }
            public bool F1 { get; set; }
            public bool F2 { get; set; }
            public bool F3 { get; set; }
            public bool F4 { get; set; }
            public bool F5 { get; set; }
            public bool F6 { get; set; }
            public bool F7 { get; set; }
        }

        class ReadOutputsState
        {
            public Commands command;
            public byte protocolNumber;
        }

        /// <summary>
        /// Raw output bitmap. It is received with whatever length the payload has and sent into a
        /// fixed 11-byte field.
        /// </summary>
        public class OutputsState
        {
            public byte[] data;
        }
        #endregion

        #region Event
        /// <summary>
        /// Parsed SEND_DIAGNOSTIC_MESSAGE. dateAndTimePC is the local time when parsing happened,
        /// dateAndTimePLC is the timestamp from the payload, and message holds one text per
        /// language.
        /// </summary>
        public class EventOrDiagnosticMessage
        {
            public DateTime dateAndTimePC;
            public DateTime dateAndTimePLC;

            public uint id;
            public byte eventType;
            public byte eventState;
            public int messageCode;
            public List<Message> message = new List<Message>();

            /// <summary>
            /// An entry whose fiveCharLang equals the request returns at once. Otherwise it returns
            /// the text of the last en-US entry, then the first entry's text, and an empty string
            /// when the list is empty. Example: with entries de-DE, en-US and fr-FR, a request for
            /// fr-FR records the en-US text and then returns fr-FR's; a request for it-IT returns
            /// the en-US text.
            /// </summary>
            public string GetMessageOrDefault(string fiveCharLang)
            {
                string engText = "en-US";
                string firstMessage = "";

                if (message.Count > 0)
                {
                    foreach (var inputMessage in message)
                    {
                        if (inputMessage.fiveCharLang == engText)
                            firstMessage = inputMessage.text;
                        if (inputMessage.fiveCharLang == fiveCharLang)
                            return inputMessage.text;
                    }

                    // An en-US entry with empty text counts as absent, so the first entry is used
                    // instead.
                    if (string.IsNullOrEmpty(firstMessage))
                        firstMessage = message[0].text;
                }

                return firstMessage; 
            }

            /// <summary>
            /// One language version of a message. fiveCharLang is derived once from lcid in the
            /// constructor, and GetMessageOrDefault compares it.
            /// </summary>
            public class Message
            {
                public int lcid;
                public string fiveCharLang;
                public string text;

                public Message(int lcid, string text)
                {
                    this.lcid = lcid;
                    this.fiveCharLang = dct.LngDictionary.ConvertLCIDtoFiveCharName(lcid);
                    this.text = text;
                }
            }
        }
        #endregion
        #endregion

        #region DataPortObject
        /// <summary>
        /// Holds the transport (a socket or a serial port), the mode that selects between them, and
        /// the FIFO that collects received bytes until a whole frame is there. It is also the state
        /// object of each BeginReceive, so ReadCallback works on the object the receive was started
        /// with.
        /// </summary>
        public class DataPortObject
        {
            public IPEndPoint ipRemoteEndPoint;
            /// <summary>
            /// Capacity of the FIFO that holds bytes which have been received but not yet parsed.
            /// </summary>
            public const int FIFO_BUFFERSIZE = 100000;
            /// <summary>
            /// Size of tempBuffer, and so the most bytes a single socket receive can deliver.
            /// </summary>
            public const int TEMPORARY_BUFFERSIZE = 10000;
            public string ip;
            public int port;
            public FifoBuffer fifoBuffer = new FifoBuffer(FIFO_BUFFERSIZE);
            public byte[] tempBuffer = new byte[TEMPORARY_BUFFERSIZE];

            public ConnectionMode connectionMode = ConnectionMode.TcpIp;

            public Socket socket = null;

            public SerialPort serialPort;

            public DataPortObject(string ip, int port)
            {
                this.ip = ip;
                this.port = port;
                // IPv4 TCP socket. The endpoint below is parsed from the string, so a host name or
                // malformed address throws FormatException inside this constructor.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                this.ipRemoteEndPoint = new IPEndPoint(IPAddress.Parse(ip), port);
                connectionMode = ConnectionMode.TcpIp;
            }

            public DataPortObject(string serialPort)
            {
                // Only creates the port, at 38400 baud, no parity, 8 data bits and one stop bit;
                // Connect opens it.
                this.serialPort = new SerialPort(serialPort, 38400, Parity.None, 8, StopBits.One);
                connectionMode = ConnectionMode.SerialPort;
            }

            public DataPortObject(string serialPort, int baudrate, Parity parity, int dataBits, StopBits stopBits)
            {
                this.serialPort = new SerialPort(serialPort, baudrate, parity, dataBits, stopBits);
                connectionMode = ConnectionMode.SerialPort;
            }

            /// <summary>
            /// Points the same socket at a new endpoint and empties the FIFO, so bytes left over
            /// from the old peer are never parsed as a frame.
            /// </summary>
            public void ChangePort(string ip, int port, int connectTimeout, int receiveDataTimeout)
            {
                this.ip = ip;
                this.port = port;
                this.ipRemoteEndPoint = new IPEndPoint(IPAddress.Parse(ip), port);
                fifoBuffer.Clear();
            }
        }
        #endregion

        /// <summary>
        /// Set true by a successful Connect and by every received chunk. Set false on connect
        /// failure, on remote close, by Close, and by the default timeout handler. SetTimeout and
        /// the timer only arm or fire while it is true.
        /// </summary>
        public bool IsConnected { get; set; }
        /// <summary>
        /// Milliseconds without received data before receiveDataTimeoutEvent fires; zero or less
        /// turns the check off.
        /// </summary>
        int receiveDataTimeout = 0;

        /// <summary>
        /// Current transport. ChangePort replaces it as a whole, and every send and receive path
        /// reads it from here.
        /// </summary>
        DataPortObject dataPortObject = null;

        # region Constructors
        /// <summary>
        /// Builds the TCP transport but does not connect; call Connect afterwards. AddEvents starts
        /// the timer and attaches a default handler to every event.
        /// </summary>
        public DataPort(string ip, int port, int connectTimeout, int receiveDataTimeout)
        {
            this.connectTimeout = connectTimeout;
            this.receiveDataTimeout = receiveDataTimeout;

            dataPortObject = new DataPortObject(ip, port);
            dataPortObject.fifoBuffer.Clear();
            dataPortObject.socket.ReceiveBufferSize = 0;
            AddEvents();
        }

        /// <summary>
        /// Serial variant at 38400 8N1. connectTimeout stays 0, which the serial branch of Connect
        /// does not use.
        /// </summary>
        public DataPort(string serialPortName, int receiveDataTimeout)
        {
            this.receiveDataTimeout = receiveDataTimeout;

            dataPortObject = new DataPortObject(serialPortName);
            dataPortObject.fifoBuffer.Clear();
            if (dataPortObject.serialPort.IsOpen)
                dataPortObject.serialPort.DiscardInBuffer();
            AddEvents();
        }

        public DataPort(string serialPortName, int baudrate, Parity parity, int dataBits, StopBits stopBits, int receiveDataTimeout)
        {
            this.receiveDataTimeout = receiveDataTimeout;

            dataPortObject = new DataPortObject(serialPortName, baudrate, parity, dataBits, stopBits);
            dataPortObject.fifoBuffer.Clear();
            AddEvents();
        }

        /// <summary>
        /// Replaces the whole transport with a new TCP DataPortObject. AddEvents is not called
        /// again, so the timer and handlers from the constructor carry over. The new socket
        /// receives nothing until Connect is called.
        /// </summary>
        public void ChangePort(string ip, int port, int connectTimeout, int receiveDataTimeout)
        {
            this.connectTimeout = connectTimeout;
            this.receiveDataTimeout = receiveDataTimeout;

            dataPortObject = new DataPortObject(ip, port);
            dataPortObject.fifoBuffer.Clear();
            dataPortObject.socket.ReceiveBufferSize = 0;
        }

        /// <summary>
        /// Must run once per instance, because a second call would add a second Tick handler and
        /// second default handlers. Attaching the empty default handlers makes every event
        /// non-null, which lets the code raise events by direct invocation without null checks;
        /// without them, raising an event that nobody subscribed to would throw
        /// NullReferenceException.
        /// </summary>
        private void AddEvents()
        {
            // The DispatcherTimer belongs to the dispatcher of the constructing thread, so ticks
            // arrive only while that thread pumps dispatcher messages.
            timer.Tick += new EventHandler(timer_tick);
            timer.Interval = TimeSpan.FromMilliseconds(100);
            timer.Start();

            ReceivedData += new IncomingData(DataPort_ReceivedData);
            ReceivedData_CommandSendData += new IncomingDataSendData(DataPort_ReceivedData_CommandSendData);
            LogMessage += new LogMsg(DataPort_LogMessage);
            receiveDataTimeoutEvent += new ReceiveDataTimeout(DataPort_receiveDataTimeoutEvent);
            ReceivedMessage += new SendMessageEvent(DataPort_ReceivedMessage);
            rawDataReceived += new RawDataReceived(DataPort_rawDataReceived);
        }
        #endregion

        #region Connection
        /// <summary>
        /// Milliseconds Connect waits for the TCP handshake. With 0, WaitOne returns at once, so
        /// the connect only counts as successful if it has already finished.
        /// </summary>
        int connectTimeout = 0;

        /// <summary>
        /// TCP: starts an asynchronous connect and waits up to connectTimeout; on success it
        /// finishes the connect and starts the receive loop through ReadCallback. If the wait
        /// expires nothing throws, and IsConnected keeps its previous value. Serial: opens the
        /// port, drops bytes already buffered and hooks DataReceived. Any exception is logged and
        /// reported as false, and SetTimeout then arms the receive deadline only when the
        /// connection succeeded.
        /// </summary>
        public bool Connect()
        {
            try
            {
                if (dataPortObject.connectionMode == ConnectionMode.TcpIp)
                {
                    IAsyncResult result = dataPortObject.socket.BeginConnect(dataPortObject.ipRemoteEndPoint, null, null);
                    // False means the handshake did not finish within connectTimeout ms; the
                    // connect attempt is not cancelled here.
                    bool success = result.AsyncWaitHandle.WaitOne(connectTimeout, true);
                    if (success)
                    {
                        dataPortObject.socket.EndConnect(result);
                        // Arms the first receive. Each ReadCallback arms the next one, so this is
                        // the only place the loop starts.
                        dataPortObject.socket.BeginReceive(dataPortObject.tempBuffer, 0, DataPortObject.TEMPORARY_BUFFERSIZE, SocketFlags.None, new AsyncCallback(ReadCallback), dataPortObject);
                        IsConnected = true;
                    }
                }
                else if (dataPortObject.connectionMode == ConnectionMode.SerialPort)
                {
                    dataPortObject.serialPort.Open();
                    // Discards bytes received before this session so they cannot be taken for the
                    // start of a frame.
                    dataPortObject.serialPort.DiscardInBuffer();
                    // SerialPort raises this event on a secondary thread, so parsing and the data
                    // events run off the UI thread.
                    dataPortObject.serialPort.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
                    IsConnected = true;
                }
            }
            catch (Exception ex)
            {
                IsConnected = false;

                LogMessage($"Connection failed: {ex.Message}");
            }

            SetTimeout();

            return IsConnected;
        }

        /// <summary>
        /// Clears IsConnected first, so the timer stops checking even if the transport is already
        /// gone. For TCP the socket is closed and disposed but the reference is kept; for a serial
        /// port the port is closed and the reference set to null.
        /// </summary>
        public void Close()
        {
            IsConnected = false;

            if (dataPortObject == null)
                return;

            if (dataPortObject.connectionMode == ConnectionMode.TcpIp)
            {
                if (dataPortObject.socket == null)
                    return;

                dataPortObject.socket.Close();
                dataPortObject.socket.Dispose();
            }
            else if (dataPortObject.connectionMode == ConnectionMode.SerialPort)
            {
                if (dataPortObject.serialPort == null)
                    return;

                dataPortObject.serialPort.Close();
                dataPortObject.serialPort = null;
            }
        }
        #endregion

        #region Timer
        private DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Deadline for the next received data. It only counts while timeoutEnabled is true.
        /// </summary>
        private DateTime dtTimeout = DateTime.Now;
        /// <summary>
        /// Armed by SetTimeout when connected with a positive receiveDataTimeout. The tick never
        /// clears it, but once the timeout handler sets IsConnected to false, the IsConnected check
        /// stops the event from firing again.
        /// </summary>
        private bool timeoutEnabled = false;

        /// <summary>
        /// Runs every 100 ms and raises receiveDataTimeoutEvent once the current time passes
        /// dtTimeout. Example: with receiveDataTimeout 2000 and the last data at t = 0, dtTimeout
        /// is t = 2000 ms, so the first tick after that, at up to about t = 2100 ms, raises the
        /// event.
        /// </summary>
        private void timer_tick(object sender, EventArgs e)
        {
            if (dataPortObject == null) return;

            if (timeoutEnabled)
            {
                if (IsConnected && receiveDataTimeout > 0)
                {
                    DateTime dt = DateTime.Now;
                    if (dt > dtTimeout)
                        receiveDataTimeoutEvent();
                }
            }
        }
        #endregion

        #region Receiving
        /// <summary>
        /// Moves the bytes available on entry into the FIFO and then parses. count is read once, so
        /// bytes arriving during the copy are left for the next DataReceived event.
        /// </summary>
        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var serialPort = sender as SerialPort;
            if (serialPort.BytesToRead > 0)
            {
                for (int i = 0, count = serialPort.BytesToRead; i < count; i++)
                {
                    byte incomingByte = (byte)serialPort.ReadByte();
                    dataPortObject.fifoBuffer.WriteByte(incomingByte);
                }

                DataReceived();

                IsConnected = true;
            }
        }

        /// <summary>
        /// Completes one socket receive, appends the bytes to the FIFO, parses them, and arms the
        /// next receive on the same DataPortObject. A zero-byte read marks the connection closed
        /// and ends the loop. If anything inside the try throws, including a handler called from
        /// DataReceived, the error is logged and no new receive is armed, so reception stops.
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            // Uses the state object instead of the field, so a callback that belongs to a
            // transport replaced by ChangePort still works on its own socket and buffers.
            DataPortObject dataPortObject = (DataPortObject)ar.AsyncState;
            try
            {
                if (dataPortObject.socket.Connected)
                {
                    int bytesRead = dataPortObject.socket.EndReceive(ar);
                    if (bytesRead > 0)
                    {
                        for (int i = 0; i < bytesRead; i++)
                        {
                            dataPortObject.fifoBuffer.WriteByte(dataPortObject.tempBuffer[i]);
                        }

                        DataReceived();

                        // Any received data sets IsConnected again, so a TCP link that the timeout
                        // handler marked down counts as connected again once bytes arrive.
                        IsConnected = true;
                    }
                    else
                    {
                        // no bytes: the remote side closed the connection
                        IsConnected = false;
                        return;
                    }
                    // Re-arming only after parsing keeps one receive outstanding at a time, so
                    // chunks are appended to the FIFO in order.
                    dataPortObject.socket.BeginReceive(dataPortObject.tempBuffer, 0, DataPortObject.TEMPORARY_BUFFERSIZE, SocketFlags.None, new AsyncCallback(ReadCallback), dataPortObject);
                }
            }
            catch (Exception ex)
            {
                LogMessage("ReadCallback Error: " + ex.Message);
            }
        }
        #endregion

        #region Data protocol
        /// <summary>
        /// Disarms first, then re-arms with a deadline receiveDataTimeout ms from now. It is called
        /// after Connect and after every receive, so the deadline always counts from the latest
        /// data.
        /// </summary>
        private void SetTimeout()
        {
            timeoutEnabled = false;

            if (dataPortObject == null)
                return;

            if (IsConnected && receiveDataTimeout > 0)
            {
                dtTimeout = DateTime.Now.AddMilliseconds(receiveDataTimeout);
                timeoutEnabled = true;
            }
        }

        DateTime previousDt = DateTime.Now;
        /// <summary>
        /// Runs on the receiving thread after bytes are appended. It publishes a raw snapshot,
        /// resets the deadline, then loops: CheckData drops leading garbage and names the command
        /// of the complete frame at the head, ParseDataPacket consumes that frame, and the result
        /// goes to a waiting request or an event. The loop ends when CheckData returns NO_DATA,
        /// meaning no complete frame is left. INVALID_DATA means one byte was dropped, and the loop
        /// simply checks again.
        /// </summary>
        private void DataReceived()
        {
            previousDt = DateTime.Now;

            #region RAW data
            int fifoBufferCount = dataPortObject.fifoBuffer.Count();
            if (fifoBufferCount > 0)
            {
                // Copies without consuming, so the FIFO is unchanged for the parser below.
                byte[] showByteArr = new byte[fifoBufferCount];
                for (int i = 0; i < fifoBufferCount; i++)
                {
                    showByteArr[i] = dataPortObject.fifoBuffer.showByte(i);
                }
                rawDataReceived(showByteArr);
            }
            #endregion

            SetTimeout();

            int dataType = -1;

            Commands dataReceived = Commands.INVALID_DATA;
            // dataType receives the frame's data-type byte, or -1, and is used below to match the
            // pending request.
            dataReceived = CheckData(dataPortObject.fifoBuffer, out dataType);
            while (dataReceived != Commands.NO_DATA)
            {
                switch (dataReceived)
                {
                    // Requests sent by the device. Each one is parsed and raised through
                    // ReceivedData so the application can answer it.
                    case Commands.READ_DATA:
                    case Commands.READ_ACK:
                    case Commands.READ_DATE_AND_TIME:
                    case Commands.READ_DEVICE_CONFIG:
                    case Commands.READ_CHANNEL_CONFIG:
                    case Commands.READ_CUSTOM_DATA:
                    case Commands.READ_CHANNEL_NAME:
                    case Commands.READ_CHANNEL_UNIT:
                    case Commands.READ_OUTPUT_CHANNEL_CONFIG:
                    case Commands.READ_OUTPUTS_STATE:
                        {
                            object command = ParseDataPacket(dataPortObject.fifoBuffer);
                            if (command != null)
                            {
                                ReceivedData(command);

                                // Control for ReadDateAndTime
                                if (dataReceived == Commands.READ_DATE_AND_TIME)
                                {
                                    if (command is ReadDateAndTime_Type)
                                    {
                                        var res = command as ReadDateAndTime_Type;
                                        Send_DateAndTime(res.dataType, 0);
                                    }
                                }

                            }
                        }
                        break;
                    // Data frames go to a pending Read_Data only when both the command and the
                    // protocol number match what ReadData_WaitForAnswer recorded. Any other data
                    // frame is raised as unsolicited data through ReceivedData_CommandSendData.
                    case Commands.SEND_DATA:
                        {
                            object command = ParseDataPacket(dataPortObject.fifoBuffer);
                            if (command != null)
                            {
                                if (commandToReceive == (int)dataReceived && dataTypeToReceive == dataType)
                                {
                                    // The result is stored before Set, so the waiting thread finds
                                    // it as soon as it wakes.
                                    receivedData = command;
                                    dataToReceive.Set();
                                }
                                else
                                {
                                    ReceivedData_CommandSendData(command as SendData);
                                }
                            }
                        }
                        break;
                    // Replies to requests sent from this side. A reply is kept only if it matches
                    // the pending command and data type, and otherwise it is parsed and discarded.
                    // Waiters for an acknowledgement expect data type 0, so an ACK frame with
                    // another data-type byte is discarded.
                    case Commands.SEND_ACK:
                    case Commands.SEND_DATE_AND_TIME:
                    case Commands.SEND_DEVICE_CONFIG:
                    case Commands.SEND_CHANNEL_CONFIG:
                    case Commands.SEND_CUSTOM_DATA:
                    case Commands.SEND_CHANNEL_NAME:
                    case Commands.SEND_CHANNEL_UNIT:
                    case Commands.SEND_OUTPUT_CHANNEL_CONFIG:
                    case Commands.SEND_OUTPUTS_STATE:
                    case Commands.SEND_CHANNEL_NAME_UNIT_AND_PARAMETERS:
                        {
                            object res = ParseDataPacket(dataPortObject.fifoBuffer);
                            if (res != null)
                            {
                                if (commandToReceive == (int)dataReceived && dataTypeToReceive == dataType)
                                {
                                    receivedData = res;
                                    dataToReceive.Set();
                                }
                            }
                        }
                        break;
                    // Diagnostic frames are always raised through ReceivedData and are never
                    // matched to a pending request.
                    case Commands.SEND_DIAGNOSTIC_MESSAGE:
                        {
                            object message = ParseDataPacket(dataPortObject.fifoBuffer);
                            if (message != null)
                            {
                                ReceivedData(message);
                            }
                        }
                        break;
                    // Only SendMessage results reach ReceivedMessage; a null parse result fails
                    // the is test and is dropped.
                    case Commands.SEND_MESSAGE:
                        {
                            object command = ParseDataPacket(dataPortObject.fifoBuffer);
                            if (command is SendMessage)
                            {
                                ReceivedMessage(command as SendMessage);
                            }
                        }
                        break;
                    // INVALID_DATA lands here after CheckData dropped one byte, and the next
                    // CheckData call continues the scan from there.
                    default:
                        break;
                }

                dataReceived = CheckData(dataPortObject.fifoBuffer, out dataType);
            }
        }


        #region TEST data
        /// <summary>
        /// Builds one checksummed SEND_DIAGNOSTIC_MESSAGE frame (command 25, data type 1) from the
        /// current time and pushes it into the FIFO as if it had been received. The 130-byte
        /// payload is 22 fixed bytes followed by two messages of 4 + 20 and 4 + 80 bytes.
        /// </summary>
        void AddTestData(int cnt)
        {
            int dataSize = 130;
            byte[] messageData = new byte[PACKET_HEADERSIZE + dataSize + 2];

            AddHeader(messageData, 25, 1);

            int idx = PACKET_HEADERSIZE;

            messageData[idx++] = (byte)(DateTime.Now.Year >> 8);
            messageData[idx++] = (byte)(DateTime.Now.Year);
            messageData[idx++] = (byte)(DateTime.Now.Month);
            messageData[idx++] = (byte)(DateTime.Now.Day);
            messageData[idx++] = (byte)(DateTime.Now.DayOfWeek);
            messageData[idx++] = (byte)(DateTime.Now.Hour);
            messageData[idx++] = (byte)(DateTime.Now.Minute);
            messageData[idx++] = (byte)(DateTime.Now.Second);
            messageData[idx++] = (byte)(DateTime.Now.Millisecond >> 8);
            messageData[idx++] = (byte)(DateTime.Now.Millisecond & 255);
            messageData[idx++] = (byte)(0);
            messageData[idx++] = (byte)(0);
            messageData[idx++] = (byte)(0);
            messageData[idx++] = (byte)(DateTime.Now.Hour);
            messageData[idx++] = (byte)(DateTime.Now.Minute);
            messageData[idx++] = (byte)(DateTime.Now.Second);
            messageData[idx++] = (byte)(2);
            messageData[idx++] = (byte)(DateTime.Now.Minute % 2 + 1);
            messageData[idx++] = (byte)(0);
            messageData[idx++] = (byte)(DateTime.Now.Second);
            messageData[idx++] = (byte)(0);
            messageData[idx++] = (byte)(2);
            messageData[idx++] = (byte)(4);
            messageData[idx++] = (byte)(25);
            messageData[idx++] = (byte)(0);
            // The header-size constant supplies the value 10 here, the length in characters of the
            // text written next, whose 20 UTF-16 bytes follow.
            messageData[idx++] = PACKET_HEADERSIZE;
            byte[] buffer = Encoding.Unicode.GetBytes("вапцм : " + DateTime.Now.ToString("ss"));
            for (int i = 0; i < buffer.Length; i++)
            {
                messageData[idx++] = buffer[i];
            }

            messageData[idx++] = 4;
            messageData[idx++] = 9;
            messageData[idx++] = 0;
            messageData[idx++] = 40;
            buffer = Encoding.Unicode.GetBytes("123456789 123456789 123456789 Second: " + DateTime.Now.ToString("ss"));
            for (int i = 0; i < buffer.Length; i++)
            {
                messageData[idx++] = buffer[i];
            }

            AddCheckSum(messageData);
            foreach (byte x in messageData)
                dataPortObject.fifoBuffer.WriteByte(x);
        }

        #endregion
        #endregion

        #region Send/Receive data
        void Callback(IAsyncResult ar)
        {
        }
        #endregion

        #region Events


        /// <summary>
        /// Default timeout handler. It marks the link down; for a serial port it also closes the
        /// port, after which the port reference is null.
        /// </summary>
        void DataPort_receiveDataTimeoutEvent()
        {
            IsConnected = false;
            if (dataPortObject.connectionMode == ConnectionMode.SerialPort)
                Close();
        }

        private void DataPort_LogMessage(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }

        void DataPort_ReceivedMessage(SendMessage message)
        {                
        }

        private void DataPort_ReceivedData_CommandSendData(SendData incomingData)
        {
        }

        private void DataPort_ReceivedData(object incomingData)
        {
        }

        void DataPort_rawDataReceived(byte[] data)
        {
        }
        #endregion

        #region Parsing data
        /// <summary>
        /// Looks for one complete frame at the head of the FIFO without consuming it. The code uses
        /// showByte to look ahead and ReadByte to consume. Leading bytes are dropped until the
        /// first identifier byte is at the head; a mismatch later in the identifier drops one byte
        /// and returns INVALID_DATA so the caller retries. With a valid identifier it reads the
        /// payload length and returns NO_DATA until the whole frame is buffered; on success the
        /// command comes from byte 6 and byte 7 is written to dataType.
        /// </summary>
        private Commands CheckData(FifoBuffer fifoBuffer, out int dataType)
        {
            dataType = -1;
            // 12 is the 10 header bytes plus the 2 checksum bytes, the smallest possible frame.
            while (fifoBuffer.Count() >= 12) // check for minimal amount of data for the next processing
            {
                // control the first character of packet idetifier
                if (fifoBuffer.showByte(0) != PACKET_IDENTIFIER[0])
                {
                    fifoBuffer.ReadByte();
                    continue;
                }

                // control for the begging of packet
                for (int i = 0; i < PACKET_IDENTIFIER.Length; i++)
                {
                    if (fifoBuffer.showByte(i) !=  PACKET_IDENTIFIER[i]) // if not as expected delete 1 byte and return Commands.INVALID_DATA; 
                    {
                        fifoBuffer.ReadByte();
                        return Commands.INVALID_DATA;
                    }
                }

                // Payload length, big-endian: bytes 0x01 and 0x2C give 300.
                int dataSize = (fifoBuffer.showByte(8) << 8) + fifoBuffer.showByte(9);

                if (dataPortObject.connectionMode == ConnectionMode.TcpIp)
                {
                    // For TCP a frame counts as complete once header and payload are buffered; the
                    // two checksum bytes are neither waited for nor verified.
                    if (fifoBuffer.Count() >= (PACKET_HEADERSIZE + dataSize)) // if all data are received
                    {
                        // Byte 6 must equal one of the enum values. An unknown code drops one byte
                        // so the scan moves past this header.
                        foreach (Commands command in Enum.GetValues(typeof(Commands)))
                        {
                            if ((int)command == fifoBuffer.showByte(6))
                            {
                                // find the type of data to send
                                dataType = fifoBuffer.showByte(7);
                                return command;
                            }
                        }

                        fifoBuffer.ReadByte();
                        return Commands.INVALID_DATA;
                    }
                    else
                        return Commands.NO_DATA;
                }
                else if (dataPortObject.connectionMode == ConnectionMode.SerialPort)
                {
                    // Serial frames also need the two checksum bytes: a 5-byte payload needs 10 +
                    // 5 + 2 = 17 buffered bytes before it is checked.
                    if (fifoBuffer.Count() >= (PACKET_HEADERSIZE + dataSize + 2)) // if all data are received
                    {
                        int readedCheckSum = (fifoBuffer.showByte(PACKET_HEADERSIZE + dataSize) << 8) + fifoBuffer.showByte(PACKET_HEADERSIZE + dataSize + 1);
                        int calculatedCheckSum = 0;
                        // Sums every header and payload byte and compares the low 16 bits with the
                        // big-endian value in the two bytes after the payload. A mismatch drops
                        // one byte, and the scan looks for the next identifier.
                        for (int i = 0; i < PACKET_HEADERSIZE + dataSize; i++)
                            calculatedCheckSum += fifoBuffer.showByte(i);

                        if ((calculatedCheckSum & 0xFFFF) != readedCheckSum)
                        {
                            fifoBuffer.ReadByte();
                            return Commands.INVALID_DATA;
                        }

                        // find the command type of data to send
                        foreach (Commands command in Enum.GetValues(typeof(Commands)))
                        {
                            if ((int)command == fifoBuffer.showByte(6))
                            {
                                // find the type of data to send
                                dataType = fifoBuffer.showByte(7);
                                return command;
                            }
                        }

                        fifoBuffer.ReadByte();
                        return Commands.INVALID_DATA;
                    }
                    else
                        return Commands.NO_DATA;
                }
            }

            return Commands.NO_DATA;
        }

        /// <summary>
        /// Consumes the 10-byte header of the frame CheckData approved, then hands the FIFO to the
        /// parser for that command. Parse_Send* parsers read the payload they understand, and
        /// Parse_Read* parsers use only header fields. The trailing checksum bytes are not consumed
        /// here; the next CheckData drops them as bytes that do not start an identifier. An
        /// exception in a parser (wrong size, invalid date) is logged and gives null, and bytes
        /// already read stay consumed.
        /// </summary>
        private object ParseDataPacket(FifoBuffer fifoBuffer)
        {
            // remove packet idetifier
            for (int i = 0; i < PACKET_IDENTIFIER.Length; i++) fifoBuffer.ReadByte();

            // check the command
            int readCommand = (int)fifoBuffer.ReadByte();
            Commands command = Commands.NO_DATA;
            foreach (Commands com in Enum.GetValues(typeof(Commands)))
            {
                if ((int)com == readCommand)
                {
                    command = com;
                    break;
                }
            }

            int dataType = (int)fifoBuffer.ReadByte();
            // Payload length, big-endian, passed on so each parser can check it against its
            // expected size.
            int dataSize = (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();

            try
            {
                switch (command)
                {
                    case Commands.SEND_DATA:
                        return Parse_SendData(dataType, dataSize, fifoBuffer);
                    case Commands.READ_DATA:
                        return Parse_ReadData(command, dataType);

                    case Commands.SEND_ACK:
                        return Parse_SendAck(dataSize);
                    case Commands.READ_ACK:
                        return Parse_ReadAck(command);

                    case Commands.SEND_DATE_AND_TIME:
                        return Parse_SendDateAndTime(dataType, dataSize, fifoBuffer);
                    case Commands.READ_DATE_AND_TIME:
                        return Parse_ReadDateAndTime(command, dataType);

                    case Commands.SEND_DEVICE_CONFIG:
                        return Parse_SendDeviceConfig(dataType, dataSize, fifoBuffer);
                    case Commands.READ_DEVICE_CONFIG:
                        return Parse_ReadDeviceConfig(command, dataType);

                    case Commands.SEND_CHANNEL_CONFIG:
                        return Parse_SendChannelConfig(dataType, dataSize, fifoBuffer);
                    case Commands.READ_CHANNEL_CONFIG:
                        return Parse_ReadChannelConfig(command, dataType);

                    case Commands.SEND_CUSTOM_DATA:
                        return Parse_SendCustomData(dataType, dataSize, fifoBuffer);
                    case Commands.READ_CUSTOM_DATA:
                        return Parse_ReadCustomData(command, dataType);

                    case Commands.SEND_MESSAGE:
                        return Parse_SendMessage(dataType, fifoBuffer);

                    case Commands.READ_CHANNEL_NAME:
                        return Parse_ReadChannelName(command, dataType);
                    case Commands.SEND_CHANNEL_NAME:
                        return Parse_SendChannelName(dataType, dataSize, fifoBuffer);

                    case Commands.READ_CHANNEL_UNIT:
                        return Parse_ReadChannelUnit(command, dataType);
                    case Commands.SEND_CHANNEL_UNIT:
                        return Parse_SendChannelUnit(dataType, dataSize, fifoBuffer);

                    // Outputs
                    case Commands.SEND_OUTPUT_CHANNEL_CONFIG:
                        return Parse_SendOutputChannelConfig(dataType, dataSize, fifoBuffer);
                    case Commands.READ_OUTPUT_CHANNEL_CONFIG:
                        return Parse_ReadOutputChannelConfig(command, dataType);

                    case Commands.SEND_OUTPUTS_STATE:
                        return Parse_SendOutputsState(dataType, dataSize, fifoBuffer);
                    case Commands.READ_OUTPUTS_STATE:
                        return Parse_ReadOutputsState(command, dataType);

                    case Commands.SEND_CHANNEL_NAME_UNIT_AND_PARAMETERS:
                        return Parse_SendChanneNameUnitAndParametrs(dataType, dataSize, fifoBuffer);

                    // Diagnostic
                    case Commands.SEND_DIAGNOSTIC_MESSAGE:
                        return Parse_SendDiagnosticMessage(dataType, dataSize, fifoBuffer);

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                LogMessage("Error. Parse_DataPacket: " + ex.Message);
                return null;
            }

            return null;
        }


        /// <summary>
        /// dataType selects the layout: 0 and 1 carry a 24-byte ASCII timestamp followed by
        /// big-endian floats, 2 carries floats only, and 3 carries raw bytes. A size that does not
        /// fit returns null before anything is read, leaving the payload in the FIFO for CheckData
        /// to skip.
        /// </summary>
        private object Parse_SendData(int dataType, int dataSize, FifoBuffer fifoBuffer)
        {
            SendData sendData = new SendData();

            switch (dataType)
            {
                #region Protocol 1
                case 0:
                case 1:
                    
                    if (dataSize < 24) return null;
                    // After the 24-byte timestamp the rest must be whole floats. dataSize 32 gives
                    // (32 - 24) / 4 = 2 values, while 30 is rejected.
                    if ((dataSize - 24) % 4 != 0) return null;

                    SendData.DataProtocol_1 dataPacket1 = new SendData.DataProtocol_1();
                    sendData.packet = dataPacket1;
                    sendData.protocolNumber = dataType;

                    var cultureInfo = System.Globalization.CultureInfo.InvariantCulture;
                    var dateTimeStyles = System.Globalization.DateTimeStyles.None;
                    var dateTImeString = "yyyy-MM-dd HH:mm:ss.fff";

                    byte[] dateBuffer = new byte[24];
                    for (int i = 0; i < 24; i++)
                    {
                        if (i < 24)
                            dateBuffer[i] = fifoBuffer.ReadByte();
                    }

                    // Only the first 23 of the 24 bytes form the text; the 24th is read but not
                    // used. Parsing is culture-invariant, and a mismatch returns null after all 24
                    // bytes were consumed.
                    string dateAndTime = Encoding.ASCII.GetString(dateBuffer, 0, 23);
                    if (!DateTime.TryParseExact(dateAndTime, dateTImeString, cultureInfo, dateTimeStyles, out dataPacket1.dateAndTime))
                        return null;

                    if (dataSize > 24)
                    {
                        int dataArrSize = (dataSize - 24) / 4;
                        dataPacket1.data = new float[dataArrSize];
                        for (int i = 0; i < dataArrSize; i++)
                        {
                            byte[] floatArr = new byte[4];
                            // Bytes arrive most significant first. Storing them reversed gives the
                            // order BitConverter expects on a little-endian machine.
                            floatArr[3] = fifoBuffer.ReadByte();
                            floatArr[2] = fifoBuffer.ReadByte();
                            floatArr[1] = fifoBuffer.ReadByte();
                            floatArr[0] = fifoBuffer.ReadByte();
                            dataPacket1.data[i] = CheckValue(BitConverter.ToSingle(floatArr, 0), i);
                        }
                    }

                    return sendData;

                #region Protocol 2
                case 2:

                    // Empty payloads and partial floats are rejected: 12 bytes give three floats,
                    // while 10 is refused.
                    if (dataSize == 0) return null;
                    if (dataSize % 4 != 0) return null;
                    SendData.DataProtocol_2 dataPacket2 = new SendData.DataProtocol_2();
                    sendData.packet = dataPacket2;
                    sendData.protocolNumber = dataType;

                    int dataArrSize2 = dataSize / 4;
                    dataPacket2.data = new float[dataArrSize2];
                    for (int i = 0; i < dataArrSize2; i++)
                    {
                        byte[] floatArr = new byte[4];
                        floatArr[3] = fifoBuffer.ReadByte();
                        floatArr[2] = fifoBuffer.ReadByte();
                        floatArr[1] = fifoBuffer.ReadByte();
                        floatArr[0] = fifoBuffer.ReadByte();
                        dataPacket2.data[i] = CheckValue(BitConverter.ToSingle(floatArr, 0), i);
                    }
                    return sendData;
                #endregion
                #endregion

                #region Protocol 3
                case 3:

                    if (dataSize == 0) return null;
                    SendData.DataProtocol_3 dataPacket3 = new SendData.DataProtocol_3();
                    sendData.packet = dataPacket3;
                    sendData.protocolNumber = dataType;

                    int dataArrSize3 = dataSize;
                    // The protocol 3 payload is returned as dataSize raw bytes.
                    dataPacket3.data = fifoBuffer.ReadBytes(dataSize);
                    return sendData;
                #endregion

                default:
                    break;
            }
            return null;
        }

        public float CheckValue(float val, int channelIndex)
        {
            return val;
        }

        /// <summary>
        /// The requested protocol number is the data-type byte. Nothing past the header is read.
        /// </summary>
        private object Parse_ReadData(Commands command, int dataType)
        {
            ReadData_Type readData = new ReadData_Type();
            readData.command = command;
            readData.protocolNumber = (byte)dataType;

            return readData;
        }

        /// <summary>
        /// An acknowledgement must have an empty payload. Any other size gives null, and a waiter
        /// keeps waiting until its timeout.
        /// </summary>
        private object Parse_SendAck(int dataSize)
        {
            if (dataSize == 0)
            {
                return new SendACK();
            }
            else
                return null;
        }

        private object Parse_ReadAck(Commands command)
        {
            ReadACK_Type readAck = new ReadACK_Type();
            readAck.command = command;
            return readAck;
        }

        /// <summary>
        /// Returns a boxed DateTime. dataType selects the fields present: full date and time (10
        /// bytes), date with or without weekday (5 or 4), or time with or without milliseconds (5
        /// or 3). Types 6 to 10 parse exactly like 1 to 5, and the result's Kind is unspecified in
        /// both groups. Missing fields come from default(DateTime), so date-only results are at
        /// midnight and time-only results carry its date part. A wrong size throws, which
        /// ParseDataPacket turns into null.
        /// </summary>
        private object Parse_SendDateAndTime(int dataType, int dataSize, FifoBuffer fifoBuffer)
        {
            // Supplies the zero time parts and the earliest date for fields the packet does not
            // carry.
            DateTime emptyDate = default(DateTime);
            var dateContainer = new
            {
                year = emptyDate.Year,
                month = emptyDate.Month,
                day = emptyDate.Day,
                hour = emptyDate.Hour,
                minute = emptyDate.Minute,
                second = emptyDate.Second,
                millisecond = emptyDate.Millisecond
            };

            switch (dataType)
            {
                case 1://(int)DateAndTime_DataTypes.DATE_AND_TIME:
                    if (dataSize != PACKET_HEADERSIZE)
                        throw new NotImplementedException("Error! Incorrect data size!");

                    var incomingDateAndTime = fifoBuffer.ReadBytes(PACKET_HEADERSIZE);

                    // Bytes: year high, year low, month, day, weekday (index 4, not used), hour,
                    // minute, second, milliseconds high, low; 0x01 and 0x2C at indexes 8 and 9
                    // give 300 ms. Out-of-range values, such as month 0, make the constructor
                    // throw.
                    DateTime dt11 = new DateTime((incomingDateAndTime[0] << 8) + incomingDateAndTime[1], incomingDateAndTime[2], incomingDateAndTime[3], incomingDateAndTime[5], incomingDateAndTime[6], incomingDateAndTime[7], (incomingDateAndTime[8] << 8) + incomingDateAndTime[9]);
                    return dt11;

                case 2://(int)DateAndTime_DataTypes.DATE_WITH_WEEKDAY:
                    if (dataSize != 5) throw new NotImplementedException("Error! Incorrect data size!");

                    var incomingDateWithWeekday = fifoBuffer.ReadBytes(5);

                    // The weekday byte at index 4 is read but not used, and the time is midnight.
                    DateTime dt12 = new DateTime((incomingDateWithWeekday[0] << 8) + incomingDateWithWeekday[1], incomingDateWithWeekday[2], incomingDateWithWeekday[3], dateContainer.hour, dateContainer.minute, dateContainer.second, dateContainer.millisecond);

                    return dt12;

                case 3://(int)DateAndTime_DataTypes.DATE_WITHOUT_WEEKDAY:
                    if (dataSize != 4) throw new NotImplementedException("Error! Incorrect data size!");

                    var incomingDateWithoutWeekday = fifoBuffer.ReadBytes(4);

                    DateTime dt13 = new DateTime((incomingDateWithoutWeekday[0] << 8) + incomingDateWithoutWeekday[1], incomingDateWithoutWeekday[2], incomingDateWithoutWeekday[3], dateContainer.hour, dateContainer.minute, dateContainer.second, dateContainer.millisecond);
                    return dt13;

                case 4://(int)DateAndTime_DataTypes.TIME_WITH_MILISECONDS:
                    if (dataSize != 5) throw new NotImplementedException("Error! Incorrect data size!");
                    var incomingTimeWithMilliseconds    = fifoBuffer.ReadBytes(5);

                    // Bytes: hour, minute, second, then milliseconds as two big-endian bytes. The
                    // date comes from default(DateTime).
                    DateTime dt14 = new DateTime(dateContainer.year, dateContainer.month, dateContainer.day, incomingTimeWithMilliseconds[0], incomingTimeWithMilliseconds[1], incomingTimeWithMilliseconds[2], (incomingTimeWithMilliseconds[3] << 8) + incomingTimeWithMilliseconds[4]);

                    return dt14;

                case 5://(int)DateAndTime_DataTypes.TIME_WITHOUT_MILISECONDS:
                    if (dataSize != 3) throw new NotImplementedException("Error! Incorrect data size!");
                    var incomingTimeWithoutMilliseconds = fifoBuffer.ReadBytes(3);
                    DateTime dt15 = new DateTime(dateContainer.year, dateContainer.month, dateContainer.day, incomingTimeWithoutMilliseconds[0], incomingTimeWithoutMilliseconds[1], incomingTimeWithoutMilliseconds[2], dateContainer.millisecond);

                    return dt15;

                case 6://(int)DateAndTime_DataTypes.UDT_DATE_AND_TIME:
                    if (dataSize != PACKET_HEADERSIZE) throw new NotImplementedException("Error! Incorrect data size!");

                    var incomingUdtDateAndTime = fifoBuffer.ReadBytes(PACKET_HEADERSIZE);

                    DateTime dt1 = new DateTime((incomingUdtDateAndTime[0] << 8) + incomingUdtDateAndTime[1], incomingUdtDateAndTime[2], incomingUdtDateAndTime[3], incomingUdtDateAndTime[5], incomingUdtDateAndTime[6], incomingUdtDateAndTime[7], (incomingUdtDateAndTime[8] << 8) + incomingUdtDateAndTime[9]);

                    return dt1;

                case 7://(int)DateAndTime_DataTypes.UDT_DATE_WITH_WEEKDAY:
                    if (dataSize != 5) throw new NotImplementedException("Error! Incorrect data size!");

                    var incomingUdtDateWithWeekday = fifoBuffer.ReadBytes(5);

                    DateTime dt2 = new DateTime((incomingUdtDateWithWeekday[0] << 8) + incomingUdtDateWithWeekday[1], incomingUdtDateWithWeekday[2], incomingUdtDateWithWeekday[3], dateContainer.hour, dateContainer.minute, dateContainer.second, dateContainer.millisecond);

                    return dt2;

                case 8://(int)DateAndTime_DataTypes.UDT_DATE_WITHOUT_WEEKDAY:
                    if (dataSize != 4) throw new NotImplementedException("Error! Incorrect data size!");

                    var incomingUdtDateWithoutWeekday = fifoBuffer.ReadBytes(4);

                    DateTime dt3 = new DateTime((incomingUdtDateWithoutWeekday[0] << 8) + incomingUdtDateWithoutWeekday[1], incomingUdtDateWithoutWeekday[2], incomingUdtDateWithoutWeekday[3], dateContainer.hour, dateContainer.minute, dateContainer.second, dateContainer.millisecond);
                    return dt3;

                case 9://(int)DateAndTime_DataTypes.UDT_TIME_WITH_MILISECONDS:
                    if (dataSize != 5) throw new NotImplementedException("Error! Incorrect data size!");

                    var incomingUdTimeWithMilliseconds = fifoBuffer.ReadBytes(5);

                    DateTime dt4 = new DateTime(dateContainer.year, dateContainer.month, dateContainer.day, incomingUdTimeWithMilliseconds[0], incomingUdTimeWithMilliseconds[1], incomingUdTimeWithMilliseconds[2], (incomingUdTimeWithMilliseconds[3] << 8) + incomingUdTimeWithMilliseconds[4]);
                    return dt4;

                case 10://(int)DateAndTime_DataTypes.UDT_TIME_WITHOUT_MILISECONDS:
                    if (dataSize != 3) throw new NotImplementedException("Error! Incorrect data size!");

                    var incomingUdTimeWithoutMilliseconds = fifoBuffer.ReadBytes(3);

                    DateTime dt5 = new DateTime(dateContainer.year, dateContainer.month, dateContainer.day, incomingUdTimeWithoutMilliseconds[0], incomingUdTimeWithoutMilliseconds[1], incomingUdTimeWithoutMilliseconds[2], dateContainer.millisecond);

                    return dt5;

                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Unknown data-type bytes fall back to DATE_AND_TIME, so the automatic reply in
        /// DataReceived then uses the full format.
        /// </summary>
        private object Parse_ReadDateAndTime(Commands command, int dataType)
        {
            ReadDateAndTime_Type readDateAndTime = new ReadDateAndTime_Type();
            readDateAndTime.command = command;
            readDateAndTime.dataType = DateAndTime_DataTypes.DATE_AND_TIME;
            foreach (DateAndTime_DataTypes com in Enum.GetValues(typeof(DateAndTime_DataTypes)))
            {
                if ((int)com == dataType)
                {
                    readDateAndTime.dataType = com;
                    break;
                }
            }
            return readDateAndTime;
        }

        /// <summary>
        /// Wraps one configuration value in DeviceConfig.config according to the data-type byte.
        /// Each type has a fixed payload size, except the channel counts, which accept one or two
        /// bytes. A size mismatch throws and ends as null in ParseDataPacket, and an unknown type
        /// returns null.
        /// </summary>
        private object Parse_SendDeviceConfig(int dataType, int dataSize, FifoBuffer fifoBuffer)
        {
            DeviceConfig deviceConfig = new DeviceConfig();

            switch (dataType)
            {
                case 1://(int)DeviceConfig_DataTypes.IP:
                    if (dataSize != 4)
                        throw new NotImplementedException("Error! Incorrect data size!");

                    DeviceConfig.IP ipConfig = new DeviceConfig.IP();
                    // The four bytes are joined with dots in wire order, first byte first.
                    ipConfig.ip = IPByteArrayToString(fifoBuffer.ReadBytes(4));
                    deviceConfig.config = ipConfig;

                    return deviceConfig;

                case 3://(int)DeviceConfig_DataTypes.DEVICE_NAME:
                    if (dataSize != 50) throw new NotImplementedException("Error! Incorrect data size!");

                    DeviceConfig.DeviceName deviceName = new DeviceConfig.DeviceName();
                    deviceName.name = "";

                    // 50 bytes hold up to 25 UTF-16 characters, cut short at the first zero pair.
                    deviceName.name = GetStringFromBuffer(fifoBuffer, 50);

                    deviceConfig.config = deviceName;

                    return deviceConfig;

                case 2://(int)DeviceConfig_DataTypes.PROFINET_PARAM:
                    // 18 bytes: IP, mask and gateway of four bytes each, then a six-byte MAC.
                    if (dataSize != 18) throw new NotImplementedException("Error! Incorrect data size!");

                    DeviceConfig.ProfinetParameters profinetParam = new DeviceConfig.ProfinetParameters();
                    profinetParam.ip = IPByteArrayToString(fifoBuffer.ReadBytes(4));
                    profinetParam.mask = IPByteArrayToString(fifoBuffer.ReadBytes(4));
                    profinetParam.gateway = IPByteArrayToString(fifoBuffer.ReadBytes(4));

                    profinetParam.MAC = fifoBuffer.ReadBytes(6);

                    deviceConfig.config = profinetParam;

                    return deviceConfig;

                case 4://(int)DeviceConfig_DataTypes.NR_OF_CHANNELS:
                    // The one-byte form gives 0..255. The two-byte form is big-endian, so 0x01,
                    // 0x00 gives 256.
                    if (dataSize == 1)
                    {
                        DeviceConfig.NrOfChannels numberOfChannels8 = new DeviceConfig.NrOfChannels();
                        numberOfChannels8.nrOfChannels = fifoBuffer.ReadByte();
                        deviceConfig.config = numberOfChannels8;

                        return deviceConfig;
                    }
                    if (dataSize == 2)
                    {
                        DeviceConfig.NrOfChannels numberOfChannels16 = new DeviceConfig.NrOfChannels();
                        numberOfChannels16.nrOfChannels = (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();
                        deviceConfig.config = numberOfChannels16;

                        return deviceConfig;
                    }
                    throw new NotImplementedException("Error! Incorrect data size!");

                case 5://(int)DeviceConfig_DataTypes.BATTERY_SAVING:
                    // 7 bytes: an enable flag, the minimum voltage as a big-endian float, a
                    // timeout enable flag, and the timeout byte. Any non-zero flag byte counts as
                    // true.
                    if (dataSize != 7) throw new NotImplementedException("Error! Incorrect data size!");

                    DeviceConfig.BatterySaving batterySaving = new DeviceConfig.BatterySaving();
                    if (fifoBuffer.ReadByte() > 0) batterySaving.minVoltageEnable = true; else batterySaving.minVoltageEnable = false;
                    byte[] minVoltage = new byte[4];
                    minVoltage[3] = fifoBuffer.ReadByte();
                    minVoltage[2] = fifoBuffer.ReadByte();
                    minVoltage[1] = fifoBuffer.ReadByte();
                    minVoltage[0] = fifoBuffer.ReadByte();
                    batterySaving.minVoltage = BitConverter.ToSingle(minVoltage, 0);
                    if (fifoBuffer.ReadByte() > 0) batterySaving.offlineTimeoutEnable = true; else batterySaving.offlineTimeoutEnable = false;
                    batterySaving.offlineTimeout = fifoBuffer.ReadByte();

                    deviceConfig.config = batterySaving;

                    return deviceConfig;

                case 6://(int)DeviceConfig_DataTypes.NR_OF_OUTPUT_CHANNELS:
                    if (dataSize == 1)
                    {
                        DeviceConfig.NrOfChannels numberOfChannels8 = new DeviceConfig.NrOfChannels();
                        numberOfChannels8.nrOfChannels = fifoBuffer.ReadByte();
                        deviceConfig.config = numberOfChannels8;

                        return deviceConfig;
                    }
                    if (dataSize == 2)
                    {
                        DeviceConfig.NrOfChannels numberOfChannels16 = new DeviceConfig.NrOfChannels();
                        numberOfChannels16.nrOfChannels = (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();
                        deviceConfig.config = numberOfChannels16;

                        return deviceConfig;
                    }
                    throw new NotImplementedException("Error! Incorrect data size!");

                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Always consumes length bytes, so the FIFO stays aligned with the next field; length is
        /// expected to be even. Pairs are kept until the first 00 00 pair, which is read and
        /// discarded along with everything after it. The kept bytes are decoded as little-endian
        /// UTF-16, line feeds become spaces, and the result is trimmed. Example: length 8 with
        /// bytes 41 00 42 00 00 00 43 00 yields AB, and the trailing 43 00 is skipped.
        /// </summary>
        private string GetStringFromBuffer(FifoBuffer fifoBuffer, int length)
        {
            bool stringEnded = false;
            byte[] strB = new byte[length];
            int idx = 0;
            for (int i = 0; i < length; i += 2)
            {
                // Looks at the next pair before reading it. Once a zero pair is seen the flag
                // stays set, so later non-zero pairs are discarded too.
                if (fifoBuffer.showByte(0) == 0 && fifoBuffer.showByte(1) == 0)
                    stringEnded = true;

                if (!stringEnded)
                {
                    strB[idx++] = fifoBuffer.ReadByte();
                    strB[idx++] = fifoBuffer.ReadByte();
                }
                else
                {
                    fifoBuffer.ReadBytes(2);
                }
            }

            string str = Encoding.Unicode.GetString(strB, 0, idx).Replace("\n", " ");
            str = str.Trim();
            return str;
        }

        /// <summary>
        /// Single-byte variant: it keeps bytes up to the first zero byte and still consumes all
        /// length bytes. Bytes are decoded as ASCII, so values above 127 become '?', and line feeds
        /// become spaces before the trim.
        /// </summary>
        private string GetStringFromBufferAscii(FifoBuffer fifoBuffer, int length)
        {
            bool stringEnded = false;
            byte[] strB = new byte[length];
            int idx = 0;
            for (int i = 0; i < length; i++)
            {
                if (fifoBuffer.showByte(0) == 0)
                    stringEnded = true;

                if (!stringEnded)
                {
                    strB[idx++] = fifoBuffer.ReadByte();
                }
                else
                {
                    fifoBuffer.ReadBytes(1);
                }
            }

            string str = Encoding.ASCII.GetString(strB, 0, idx).Replace("\n", " ");
            str = str.Trim();
            return str;
        }

        /// <summary>
        /// Same as GetStringFromBuffer, except each pair arrives high byte first. Swapping the two
        /// bytes gives the little-endian order Encoding.Unicode needs, so 00 41 becomes 41 00, the
        /// letter A.
        /// </summary>
        private string GetStringFromBufferSwappedBytes(FifoBuffer fifoBuffer, int length)
        {
            bool stringEnded = false;
            byte[] strB = new byte[length];
            int idx = 0;
            for (int i = 0; i < length; i += 2)
            {
                if (fifoBuffer.showByte(0) == 0 && fifoBuffer.showByte(1) == 0)
                    stringEnded = true;

                if (!stringEnded)
                {
                    strB[idx + 1] = fifoBuffer.ReadByte();
                    strB[idx] = fifoBuffer.ReadByte();
                    idx += 2;
                }
                else
                {
                    fifoBuffer.ReadBytes(2);
                }
            }

            string str = Encoding.Unicode.GetString(strB, 0, idx).Replace("\n", " ");
            str = str.Trim();
            return str;
        }

        /// <summary>
        /// Unknown data-type bytes fall back to IP.
        /// </summary>
        private object Parse_ReadDeviceConfig(Commands command, int dataType)
        {
            ReadDeviceConfig_Type readDeviceConfig = new ReadDeviceConfig_Type();
            readDeviceConfig.command = command;
            readDeviceConfig.dataType = DeviceConfig_DataTypes.IP;
            foreach (DeviceConfig_DataTypes com in Enum.GetValues(typeof(DeviceConfig_DataTypes)))
            {
                if ((int)com == dataType)
                {
                    readDeviceConfig.dataType = com;
                    break;
                }
            }
            return readDeviceConfig;
        }

        /// <summary>
        /// Layout: address (2 bytes), input type, status, input value (4 bytes, big-endian), then
        /// six big-endian floats (value, total, min, max, calibration factor, reference percent),
        /// filter and flags, 34 bytes in all. The 38-byte form adds the CAN PGN (2 bytes), position
        /// and length, and the 44-byte form adds six combined-channel bytes. The channel number is
        /// the data-type byte.
        /// </summary>
        private object Parse_SendChannelConfig(int dataType, int dataSize, FifoBuffer fifoBuffer)
        {
            if (dataSize != 34 && dataSize != 38 && dataSize != 44) throw new NotImplementedException("Error! Incorrect data size!");
            ChannelConfig channelConfig = new ChannelConfig();

            channelConfig.ChannelNumber = (byte)dataType;
            channelConfig.Address = (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();
            channelConfig.InputType = fifoBuffer.ReadByte();
            channelConfig.Status = fifoBuffer.ReadByte();
            // Big-endian signed 32 bits. The first byte shifted left by 24 lands on the sign bit,
            // so FF FF FF FE gives -2.
            channelConfig.InputValue = (fifoBuffer.ReadByte() << 24) + (fifoBuffer.ReadByte() << 16) + (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();

            // One scratch array serves all six floats; each group is filled in reverse to turn the
            // big-endian wire order into BitConverter's order.
            byte[] cnt = new byte[4];
            cnt[3] = fifoBuffer.ReadByte();
            cnt[2] = fifoBuffer.ReadByte();
            cnt[1] = fifoBuffer.ReadByte();
            cnt[0] = fifoBuffer.ReadByte();
            channelConfig.Value = BitConverter.ToSingle(cnt, 0);

            cnt[3] = fifoBuffer.ReadByte();
            cnt[2] = fifoBuffer.ReadByte();
            cnt[1] = fifoBuffer.ReadByte();
            cnt[0] = fifoBuffer.ReadByte();
            channelConfig.ValueTotal = BitConverter.ToSingle(cnt, 0);

            cnt[3] = fifoBuffer.ReadByte();
            cnt[2] = fifoBuffer.ReadByte();
            cnt[1] = fifoBuffer.ReadByte();
            cnt[0] = fifoBuffer.ReadByte();
            channelConfig.MinValue = BitConverter.ToSingle(cnt, 0);

            cnt[3] = fifoBuffer.ReadByte();
            cnt[2] = fifoBuffer.ReadByte();
            cnt[1] = fifoBuffer.ReadByte();
            cnt[0] = fifoBuffer.ReadByte();
            channelConfig.MaxValue = BitConverter.ToSingle(cnt, 0);

            cnt[3] = fifoBuffer.ReadByte();
            cnt[2] = fifoBuffer.ReadByte();
            cnt[1] = fifoBuffer.ReadByte();
            cnt[0] = fifoBuffer.ReadByte();
            channelConfig.CalFactorValue = BitConverter.ToSingle(cnt, 0);

            cnt[3] = fifoBuffer.ReadByte();
            cnt[2] = fifoBuffer.ReadByte();
            cnt[1] = fifoBuffer.ReadByte();
            cnt[0] = fifoBuffer.ReadByte();
            channelConfig.CalFactorRefValueInPercent = BitConverter.ToSingle(cnt, 0);

            channelConfig.Filter = fifoBuffer.ReadByte();

            var flags = fifoBuffer.ReadByte();
            // Bit 7 (0x80) is CalOffsetStart, down to bit 0 (0x01) for F3. A flags byte of 0x90
            // sets CalOffsetStart and TotalizerEnable.
            channelConfig.CalOffsetStart = (flags & 0x80) == 0x80;
            channelConfig.CalFactorStart = (flags & 0x40) == 0x40;
            channelConfig.CalAllReset = (flags & 0x20) == 0x20;
            channelConfig.TotalizerEnable = (flags & 0x10) == 0x10;
            channelConfig.TotalizerReset = (flags & 0x08) == 0x08;
            channelConfig.F1 = (flags & 0x04) == 0x04;
            channelConfig.F2 = (flags & 0x02) == 0x02;
            channelConfig.F3 = (flags & 0x01) == 0x01;

            // Each optional block is read only when the payload is long enough to hold it, so
            // shorter forms leave the CAN fields at 0 and CombinedChannels all zero.
            if (dataSize >= 38)
            {
                channelConfig.CAN_PGN      = (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();
                channelConfig.CAN_Position = fifoBuffer.ReadByte();
                channelConfig.CAN_Length   = fifoBuffer.ReadByte();
            }

            if (dataSize >= 44)
            {
                for (int i = 0; i < channelConfig.CombinedChannels.Length; i++)
                    channelConfig.CombinedChannels[i] = fifoBuffer.ReadByte();
            }

            return channelConfig;
        }

        private object Parse_ReadChannelConfig(Commands command, int channelNumber)
        {
            ReadChannelConfig_Type readChannelConfig = new ReadChannelConfig_Type();
            readChannelConfig.command = command;
            readChannelConfig.channelNumber = (byte)channelNumber;
            return readChannelConfig;
        }

        /// <summary>
        /// Returns a plain string for text banks and a HardwareConfigType for bank 2, reading the
        /// whole payload as one field. Banks 1 and 3 to 6 are ASCII, and bank 7 is UTF-16. Unknown
        /// banks return null without reading the payload.
        /// </summary>
        private object Parse_SendCustomData(int dataType, int dataSize, FifoBuffer fifoBuffer)
        {
            if (dataSize <= 0) throw new NotImplementedException("Error! Incorrect data size!");

            switch (dataType)
            {
                case 1://(int)CustomData_DataTypes.HardwareType:
                    return GetStringFromBufferAscii(fifoBuffer, dataSize);

                case 2://(int)CustomData_DataTypes.HardwareConfig:
                    var hardwareType = new CustomData.HardwareConfigType();

                    // The received array replaces the default 22-byte one, so its length follows
                    // dataSize.
                    hardwareType.data = fifoBuffer.ReadBytes(dataSize);

                    return hardwareType;

                case 3://(int)CustomData_DataTypes.HardwareSerialNumber:
                    return GetStringFromBufferAscii(fifoBuffer, dataSize);

                case 4://(int)CustomData_DataTypes.HardwareVersion:
                    return GetStringFromBufferAscii(fifoBuffer, dataSize);

                case 5://(int)CustomData_DataTypes.SoftwareVersion:
                    return GetStringFromBufferAscii(fifoBuffer, dataSize);

                case 6://(int)CustomData_DataTypes.SoftwareCompiler:
                    return GetStringFromBufferAscii(fifoBuffer, dataSize);

                case 7://(int)CustomData_DataTypes.ProductionNumber:
                    return GetStringFromBuffer(fifoBuffer, dataSize);

                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Unknown bank numbers fall back to HardwareType.
        /// </summary>
        private object Parse_ReadCustomData(Commands command, int bankNumber)
        {
            ReadCustomData_Type readCustomData = new ReadCustomData_Type();
            readCustomData.command = command;
            readCustomData.bankNumber = CustomData_DataTypes.HardwareType;
            foreach (CustomData_DataTypes com in Enum.GetValues(typeof(CustomData_DataTypes)))
            {
                if ((int)com == bankNumber)
                {
                    readCustomData.bankNumber = com;
                    break;
                }
            }
            return readCustomData;
        }

        /// <summary>
        /// Reads exactly 100 bytes whatever dataSize says, one byte per character. Copying stops at
        /// the first CR LF or LF CR pair (13 and 10, with the header-size constant supplying the
        /// 10), and the remaining bytes are consumed without being kept. If no byte is kept, text
        /// stays null.
        /// </summary>
        private object Parse_SendMessage(int dataType, FifoBuffer fifoBuffer)
        {
            SendMessage message = new SendMessage();
            message.type = (byte)dataType;
            bool messageEnded = false;
            for (int i = 0; i < 100; i++)
            {
                if ((fifoBuffer.showByte(0) == PACKET_HEADERSIZE && fifoBuffer.showByte(1) == 13) || (fifoBuffer.showByte(0) == 13 && fifoBuffer.showByte(1) == PACKET_HEADERSIZE)) messageEnded = true;
                if (!messageEnded) message.text += ((char)fifoBuffer.ReadByte()).ToString(); else fifoBuffer.ReadByte();
            }
            return message;
        }

        /// <summary>
        /// 100 bytes: up to 50 UTF-16 characters.
        /// </summary>
        private object Parse_SendChannelName(int dataType, int dataSize, FifoBuffer fifoBuffer)
        {
            if (dataSize != 100) throw new NotImplementedException("Error! Incorrect data size!");

            ChannelNameOrUnit channelNameOrUnit = new ChannelNameOrUnit();
            channelNameOrUnit.name = "";

            channelNameOrUnit.name = GetStringFromBuffer(fifoBuffer, dataSize);

            return channelNameOrUnit;
        }

        private object Parse_ReadChannelName(Commands command, int channelNumber)
        {
            ReadChannelNameOrUnit_Type readChannelNameOrUnit = new ReadChannelNameOrUnit_Type();
            readChannelNameOrUnit.command = command;
            readChannelNameOrUnit.channelNumber = (byte)channelNumber;

            return readChannelNameOrUnit;
        }

        private object Parse_ReadChannelUnit(Commands command, int channelNumber)
        {
            ReadChannelNameOrUnit_Type readChannelNameOrUnit = new ReadChannelNameOrUnit_Type();
            readChannelNameOrUnit.command = command;
            readChannelNameOrUnit.channelNumber = (byte)channelNumber;

            return readChannelNameOrUnit;
        }

        /// <summary>
        /// 40 bytes: up to 20 UTF-16 characters.
        /// </summary>
        private object Parse_SendChannelUnit(int dataType, int dataSize, FifoBuffer fifoBuffer)
        {
            if (dataSize != 40) throw new NotImplementedException("Error! Incorrect data size!");

            ChannelNameOrUnit channelNameOrUnit = new ChannelNameOrUnit();
            channelNameOrUnit.name = "";

            channelNameOrUnit.name = GetStringFromBuffer(fifoBuffer, dataSize);

            return channelNameOrUnit;
        }

        /// <summary>
        /// 11 bytes: input channel, mode, big-endian minimum and maximum floats, and flags. The
        /// 111-byte form adds a 100-byte UTF-16 name; without it Name is set to "-", the same
        /// marker the sender writes for a missing name.
        /// </summary>
        private object Parse_SendOutputChannelConfig(int dataType, int dataSize, FifoBuffer fifoBuffer)
        {
            if (dataSize != 11 && dataSize != 111) throw new NotImplementedException("Error! Incorrect data size!");

            OutputChannelConfig outputChannelConfig = new OutputChannelConfig();
            outputChannelConfig.ChannelNumber = (byte)dataType;
            outputChannelConfig.InputChannelNumber = fifoBuffer.ReadByte();
            outputChannelConfig.Mode = fifoBuffer.ReadByte();
            byte[] cnt = new byte[4];
            cnt[3] = fifoBuffer.ReadByte();
            cnt[2] = fifoBuffer.ReadByte();
            cnt[1] = fifoBuffer.ReadByte();
            cnt[0] = fifoBuffer.ReadByte();
            outputChannelConfig.MinValue = BitConverter.ToSingle(cnt, 0);
            cnt[3] = fifoBuffer.ReadByte();
            cnt[2] = fifoBuffer.ReadByte();
            cnt[1] = fifoBuffer.ReadByte();
            cnt[0] = fifoBuffer.ReadByte();
            outputChannelConfig.MaxValue = BitConverter.ToSingle(cnt, 0);

            var flags = fifoBuffer.ReadByte();
            outputChannelConfig.NO_NC = (flags & 0x80) == 0x80;
            outputChannelConfig.F1    = (flags & 0x40) == 0x40;
            outputChannelConfig.F2    = (flags & 0x20) == 0x20;
            outputChannelConfig.F3    = (flags & 0x10) == 0x10;
            outputChannelConfig.F4    = (flags & 0x08) == 0x08;
            outputChannelConfig.F5    = (flags & 0x04) == 0x04;
            outputChannelConfig.F6    = (flags & 0x02) == 0x02;
            outputChannelConfig.F7    = (flags & 0x01) == 0x01;

            if (dataSize == 111)
                outputChannelConfig.Name = GetStringFromBuffer(fifoBuffer, 100);
            else
                outputChannelConfig.Name = "-";

            return outputChannelConfig;
        }

        private object Parse_ReadOutputChannelConfig(Commands command, int channelNumber)
        {
            ReadChannelConfig_Type readChannelConfig = new ReadChannelConfig_Type();
            readChannelConfig.command = command;
            readChannelConfig.channelNumber = (byte)channelNumber;
            return readChannelConfig;
        }

        /// <summary>
        /// Copies dataSize bytes with no size check, so an empty payload gives an empty array.
        /// </summary>
        private object Parse_SendOutputsState(int dataType, int dataSize, FifoBuffer fifoBuffer)
        {
            OutputsState outputsState = new OutputsState();
            outputsState.data = new byte[dataSize];
            for (int i = 0; i < dataSize; i++) {
                outputsState.data[i] = fifoBuffer.ReadByte();
            }

            return outputsState;
        }

        private object Parse_ReadOutputsState(Commands command, int protocolNumber)
        {
            ReadOutputsState readOutputsState = new ReadOutputsState();
            readOutputsState.command = command;
            readOutputsState.protocolNumber = (byte)protocolNumber;

            return readOutputsState;
        }

        /// <summary>
        /// Payload: channel number (2 bytes, big-endian), name count (1 byte), then for each name a
        /// 2-byte language code and a 100-byte UTF-16 name, then a 40-byte unit, then tag/value
        /// entries until bufferSize is used up. Example with one name and dataSize 150: bufferSize
        /// starts at 147, drops to 45 after the name and to 5 after the unit, which leaves room for
        /// a tag 1 entry and a tag 3 entry of 2 bytes each. The last byte is left unread because
        /// the loop needs more than one byte remaining.
        /// </summary>
        private object Parse_SendChanneNameUnitAndParametrs(int dataType, int dataSize, FifoBuffer fifoBuffer)
        {
            if (dataSize < 125) throw new NotImplementedException("Error! Incorrect data size!");

            ChannelNameUnitAndParameters dataContainer = new ChannelNameUnitAndParameters();
            dataContainer.channelNumber = (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();
            int numberOfChannelNames = fifoBuffer.ReadByte();
            // Each name needs 102 bytes, so two names require at least 2 × 102 + 23 = 227 bytes.
            if (dataSize < numberOfChannelNames * 102 + 23) throw new NotImplementedException("Error! Incorrect data size!");

            dataContainer.channelNames = new ChannelNameUnitAndParameters.ChannelCodeAndName[numberOfChannelNames];
            int bufferSize = dataSize - 3;
            for (int i = 0; i < numberOfChannelNames; i++)
            {
                dataContainer.channelNames[i].languageCode = (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();
                dataContainer.channelNames[i].name = GetStringFromBuffer(fifoBuffer, 100);
                bufferSize -= 102;
            }
            dataContainer.channelUnit = GetStringFromBuffer(fifoBuffer, 40);
            bufferSize -= 40;

            dataContainer.isVisible = true;
            // Tag 1 carries a visibility byte where 0 hides the channel, tag 2 a three-byte
            // colour, and tag 3 a data-type byte. A tag whose value does not fit sets bufferSize
            // to 0 and ends the loop. An unknown tag lowers the count by one more without reading
            // a byte.
            while (bufferSize > 1)
            {
                int tag = fifoBuffer.ReadByte();
                bufferSize--;
                switch (tag)
                {
                    case 1:
                        if (bufferSize < 1)
                            bufferSize = 0;
                        else
                        {
                            if (fifoBuffer.ReadByte() == 0) dataContainer.isVisible = false;
                            bufferSize--;
                        }
                        break;
                    case 2:
                        if (bufferSize < 3)
                            bufferSize = 0;
                        else
                        {
                            dataContainer.colorRGB = new byte[3];
                            dataContainer.colorRGB = fifoBuffer.ReadBytes(3);
                            bufferSize -= 3;
                        }
                        break;
                    case 3:
                        if (bufferSize < 1)
                            bufferSize = 0;
                        else
                        {
                            dataContainer.dataType = fifoBuffer.ReadByte();
                            bufferSize--;
                        }
                        break;

                    default:
                        bufferSize--;
                        break;
                }
            }

            return dataContainer;
        }

        /// <summary>
        /// Data types 1 and 2 share a 12-byte timestamp: year (2), month, day, weekday (not used),
        /// hour, minute, second and a 4-byte nanosecond count. Then come id (4), event type, event
        /// state, message code (2) and message count (2), 22 bytes in all, which is the minimum
        /// checked. Each message is a 2-byte LCID, a 2-byte length in characters, and twice that
        /// many bytes of UTF-16: little-endian for type 1, byte-swapped for type 2. Any other type
        /// throws.
        /// </summary>
        private object Parse_SendDiagnosticMessage(int dataType, int dataSize, FifoBuffer fifoBuffer)
        {
            EventOrDiagnosticMessage dataContainer = new EventOrDiagnosticMessage();
            dataContainer.dateAndTimePC = DateTime.Now;

            switch (dataType)
            {
                case 1:
                case 2:
                    {
                        if (dataSize < 22) throw new NotImplementedException("Error! Parse_SendDiagnosticMessage. Incorrect data size!");
                        #region date and time
                        int year = (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();
                        int month = fifoBuffer.ReadByte();
                        int day = fifoBuffer.ReadByte();
                        int dayOfWeek = fifoBuffer.ReadByte();
                        int hour = fifoBuffer.ReadByte();
                        int minute = fifoBuffer.ReadByte();
                        int second = fifoBuffer.ReadByte();
                        int nanoseconds = (fifoBuffer.ReadByte() << 24) + (fifoBuffer.ReadByte() << 16) + (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();
                        // Nanoseconds become milliseconds by integer division: 250,000,000 gives
                        // 250, and anything below 1,000,000 gives 0.
                        int millisecond = nanoseconds / 1000000;

                        dataContainer.dateAndTimePLC = new DateTime(year, month, day, hour, minute, second, millisecond);
                        #endregion

                        break;
                    }
                default:
                    throw new NotImplementedException("Error! Parse_SendDiagnosticMessage. Unknown protocol number!");
            }

            // Built as uint, so a first byte of 0x80 or more is not taken as a sign bit.
            dataContainer.id = ((uint)fifoBuffer.ReadByte() << 24) + ((uint)fifoBuffer.ReadByte() << 16) + ((uint)fifoBuffer.ReadByte() << 8) + (uint)fifoBuffer.ReadByte();

            dataContainer.eventType = fifoBuffer.ReadByte();
            dataContainer.eventState = fifoBuffer.ReadByte();
            dataContainer.messageCode = (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();

            int numberOfMessages = (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();

            for (int i = 0; i < numberOfMessages; i++)
            {
                // The message checks use what is in the FIFO, not dataSize. Too few bytes throws,
                // and ParseDataPacket then returns null for the whole packet, so messages already
                // parsed are lost.
                if(fifoBuffer.Count() >= 4)
                {
                    int lcid = (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();
                    int messageSize = (fifoBuffer.ReadByte() << 8) + fifoBuffer.ReadByte();

                    int fcCount = fifoBuffer.Count();
                    // messageSize counts characters, so 40 characters need 80 bytes.
                    if (fifoBuffer.Count() >= messageSize * 2) // Ensure that we have sufficient data
                    {
                        string sMessage = "";
                        if (dataType == 1)
                            sMessage = GetStringFromBuffer(fifoBuffer, messageSize * 2);
                        else
                            sMessage = GetStringFromBufferSwappedBytes(fifoBuffer, messageSize * 2);
                        dataContainer.message.Add(new EventOrDiagnosticMessage.Message(lcid, sMessage));
                    }
                    else
                        throw new NotImplementedException("Error! Parse_SendDiagnosticMessage. Incorrect data size! #2");
                }
                else
                    throw new NotImplementedException("Error! Parse_SendDiagnosticMessage. Incorrect data size! #3");
            }

            return dataContainer;
        }

        /// <summary>
        /// Expects at least four bytes and joins them as dotted decimal, first byte first.
        /// </summary>
        private string IPByteArrayToString(byte[] ip)
        {
            return ip[0].ToString() + "." + ip[1].ToString() + "." + ip[2].ToString() + "." + ip[3].ToString();
        }

        #endregion

        #region Data port functions
        /// <summary>
        /// Requests protocol 1 data and waits up to timeout ms. On success outData is the packet
        /// cast to DataProtocol_1.
        /// </summary>
        public bool Read_Data_P1(int timeout, out DataPort.SendData.DataProtocol_1 outData)
        {
            if (Read_Data(1, timeout, out SendData data))
            {
                outData = data.packet as DataPort.SendData.DataProtocol_1;
                return true;
            }
            else
            {
                outData = null;
                return false;
            }
        }
        
        public bool Read_Data_P2(int timeout, out DataPort.SendData.DataProtocol_2 outData)
        {
            if (Read_Data(2, timeout, out SendData data))
            {
                outData = data.packet as DataPort.SendData.DataProtocol_2;
                return true;
            }
            else
            {
                outData = null;
                return false;
            }
        }

        public bool Read_Data_P3(int timeout, out DataPort.SendData.DataProtocol_3 outData)
        {
            if (Read_Data(3, timeout, out SendData data))
            {
                outData = data.packet as DataPort.SendData.DataProtocol_3;
                return true;
            }
            else
            {
                outData = null;
                return false;
            }
        }

        /// <summary>
        /// Sends READ_DATA with the protocol number as data type and waits for a SEND_DATA frame
        /// carrying the same number. Data frames with a different number go to
        /// ReceivedData_CommandSendData instead.
        /// </summary>
        private bool Read_Data(int protocolNumber, int timeout, out SendData outData)
        {
            byte[] sendData = PreparePacket(Commands.READ_DATA, protocolNumber, null);
            var receivedObject = ReadData_WaitForAnswer(sendData, Commands.SEND_DATA, protocolNumber, timeout) as SendData;

            if (receivedObject == null)
            {
                outData = null;
                return false;
            }
            else
            {
                outData = receivedObject;
                return true;
            }
        }

        /// <summary>
        /// Round trip that succeeds only if an empty-payload acknowledgement arrives in time.
        /// </summary>
        public bool Ping(int timeout)
        {
            return Read_ACK(timeout);
        }

        /// <summary>
        /// Sends READ_ACK with data type 0 and waits for SEND_ACK with data type 0.
        /// </summary>
        public bool Read_ACK(int timeout)
        {
            byte[] sendData = PreparePacket(Commands.READ_ACK, 0, null);
            var receivedObject = ReadData_WaitForAnswer(sendData, Commands.SEND_ACK, 0, timeout) as SendACK;

            if (receivedObject == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// On failure outData still holds the local time taken on entry, so only the return value
        /// shows whether the device answered.
        /// </summary>
        public bool Read_DateAndTime(DateAndTime_DataTypes dataType, int timeout, out DateTime outData)
        {
            outData = DateTime.Now;
            byte[] sendData = PreparePacket(Commands.READ_DATE_AND_TIME, (int)dataType, null);
            var receivedObject = ReadData_WaitForAnswer(sendData, Commands.SEND_DATE_AND_TIME, (int)dataType, timeout);
            if (receivedObject != null)
            {
                outData = (DateTime)receivedObject;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the IP configuration entry; on failure ip is an empty string.
        /// </summary>
        public bool Read_DeviceConfig_IP(int timeout, out string ip)
        {
            if (Read_DeviceConfig(DeviceConfig_DataTypes.IP, timeout, out DeviceConfig data))
            {
                var res = data.config as DataPort.DeviceConfig.IP;
                ip = res.ip;
                return true;
            }
            else
            {
                ip = "";
                return false;
            }
        }

        public bool Read_DeviceConfig_DeviceName(int timeout, out string name)
        {
            if (Read_DeviceConfig(DeviceConfig_DataTypes.DEVICE_NAME, timeout, out DeviceConfig data))
            {
                var res = data.config as DataPort.DeviceConfig.DeviceName;
                name = res.name;
                return true;
            }
            else
            {
                name = "";
                return false;
            }
        }

        public bool Read_DeviceConfig_ProfinetParam(int timeout, out DataPort.DeviceConfig.ProfinetParameters outData)
        {
            if (Read_DeviceConfig(DeviceConfig_DataTypes.PROFINET_PARAM, timeout, out DeviceConfig data))
            {
                outData = data.config as DataPort.DeviceConfig.ProfinetParameters;
                return true;
            }
            else
            {
                outData = null;
                return false;
            }
        }

        public bool Read_DeviceConfig_BatterySaving(int timeout, out DataPort.DeviceConfig.BatterySaving outData)
        {
            if (Read_DeviceConfig(DeviceConfig_DataTypes.BATTERY_SAVING, timeout, out DeviceConfig data))
            {
                outData = data.config as DataPort.DeviceConfig.BatterySaving;
                return true;
            }
            else
            {
                outData = null;
                return false;
            }
        }

        /// <summary>
        /// numberOfChannels is -1 on failure, which tells it apart from a reported count of zero.
        /// </summary>
        public bool Read_DeviceConfig_NrOfChannels(int timeout, out int numberOfChannels)
        {
            if (Read_DeviceConfig(DeviceConfig_DataTypes.NR_OF_CHANNELS, timeout, out DeviceConfig data))
            {
                var res = data.config as DataPort.DeviceConfig.NrOfChannels;
                numberOfChannels = res.nrOfChannels;
                return true;
            }
            else
            {
                numberOfChannels = -1;
                return false;
            }
        }

        public bool Read_DeviceConfig_NrOfOutputChannels(int timeout, out int numberOfChannels)
        {
            if (Read_DeviceConfig(DeviceConfig_DataTypes.NR_OF_OUTPUT_CHANNELS, timeout, out DeviceConfig data))
            {
                var res = data.config as DataPort.DeviceConfig.NrOfChannels;
                numberOfChannels = res.nrOfChannels;
                return true;
            }
            else
            {
                numberOfChannels = -1;
                return false;
            }
        }

        /// <summary>
        /// Shared by the typed Read_DeviceConfig_* wrappers. The data type goes out in the request
        /// and must come back unchanged in the reply.
        /// </summary>
        private bool Read_DeviceConfig(DeviceConfig_DataTypes dataType, int timeout, out DeviceConfig outData)
        {
            byte[] sendData = PreparePacket(Commands.READ_DEVICE_CONFIG, (int)dataType, null);
            var receivedObject = ReadData_WaitForAnswer(sendData, Commands.SEND_DEVICE_CONFIG, (int)dataType, timeout) as DeviceConfig;

            if (receivedObject == null)
            {
                outData = null;
                return false;
            }
            else
            {
                outData = receivedObject;
                return true;
            }
        }

        /// <summary>
        /// The channel number is both the request's data type and the reply's expected data type.
        /// ChannelName and ChannelUnit stay null.
        /// </summary>
        public bool Read_ChannelConfig_WithoutNameAndUnit(int channelNumber, int timeout, out ChannelConfig outData)
        {
            byte[] sendData = PreparePacket(Commands.READ_CHANNEL_CONFIG, channelNumber, null);
            var receivedObject = ReadData_WaitForAnswer(sendData, Commands.SEND_CHANNEL_CONFIG, channelNumber, timeout) as ChannelConfig;

            if (receivedObject == null)
            {
                outData = null;
                return false;
            }
            else
            {
                outData = receivedObject;
                return true;
            }
        }

        /// <summary>
        /// Makes three round trips in order (name, unit, then configuration), each with the full
        /// timeout, so the worst case takes about three times timeout. A failure at any step
        /// returns false with outData null.
        /// </summary>
        public bool Read_ChannelConfig_WithNameAndUnit(int channelNumber, int timeout, out ChannelConfig outData)
        {
            if (Read_ChannelName(channelNumber, timeout, out ChannelNameOrUnit name))
            {
                if (Read_ChannelUnit(channelNumber, timeout, out ChannelNameOrUnit unit))
                {
                    byte[] sendData = PreparePacket(Commands.READ_CHANNEL_CONFIG, channelNumber, null);
                    outData = ReadData_WaitForAnswer(sendData, Commands.SEND_CHANNEL_CONFIG, channelNumber, timeout) as ChannelConfig;

                    if (outData != null)
                    {
                        outData.ChannelName = name.name;
                        outData.ChannelUnit = unit.name;

                        return true;
                    }
                }
            }
           
            outData = null;
            return false;
        }

        /// <summary>
        /// Each custom-data reader requests one bank and keeps the reply only if it has the
        /// expected type: a string here, or HardwareConfigType for the hardware configuration. An
        /// empty string still counts as success.
        /// </summary>
        public bool Read_CustomData_HardwareType(int timeout, out string hardwareType)
        {
            byte[] sendData = PreparePacket(Commands.READ_CUSTOM_DATA, (int)CustomData_DataTypes.HardwareType, null);
            hardwareType = ReadData_WaitForAnswer(sendData, Commands.SEND_CUSTOM_DATA, (int)CustomData_DataTypes.HardwareType, timeout) as string;

            return (hardwareType == null) ? false : true;
        }

        public bool Read_CustomData_HardwareConfig(int timeout, out CustomData.HardwareConfigType hardwareConfig)
        {
            byte[] sendData = PreparePacket(Commands.READ_CUSTOM_DATA, (int)CustomData_DataTypes.HardwareConfig, null);
            hardwareConfig = ReadData_WaitForAnswer(sendData, Commands.SEND_CUSTOM_DATA, (int)CustomData_DataTypes.HardwareConfig, timeout) as CustomData.HardwareConfigType;

            return (hardwareConfig == null) ? false : true;
        }

        public bool Read_CustomData_HardwareSerialNumber(int timeout, out string hardwareSerialNumber)
        {
            byte[] sendData = PreparePacket(Commands.READ_CUSTOM_DATA, (int)CustomData_DataTypes.HardwareSerialNumber, null);
            hardwareSerialNumber = ReadData_WaitForAnswer(sendData, Commands.SEND_CUSTOM_DATA, (int)CustomData_DataTypes.HardwareSerialNumber, timeout) as string;

            return (hardwareSerialNumber == null) ? false : true;
        }

        public bool Read_CustomData_HardwareVersion(int timeout, out string hardwareVersion)
        {
            byte[] sendData = PreparePacket(Commands.READ_CUSTOM_DATA, (int)CustomData_DataTypes.HardwareVersion, null);
            hardwareVersion = ReadData_WaitForAnswer(sendData, Commands.SEND_CUSTOM_DATA, (int)CustomData_DataTypes.HardwareVersion, timeout) as string;

            return (hardwareVersion == null) ? false : true;
        }

        public bool Read_CustomData_SoftwareVersion(int timeout, out string softwareVersion)
        {
            byte[] sendData = PreparePacket(Commands.READ_CUSTOM_DATA, (int)CustomData_DataTypes.SoftwareVersion, null);
            softwareVersion = ReadData_WaitForAnswer(sendData, Commands.SEND_CUSTOM_DATA, (int)CustomData_DataTypes.SoftwareVersion, timeout) as string;

            return (softwareVersion == null) ? false : true;
        }

        public bool Read_CustomData_SoftwareCompiler(int timeout, out string softwareCompiler)
        {
            byte[] sendData = PreparePacket(Commands.READ_CUSTOM_DATA, (int)CustomData_DataTypes.SoftwareCompiler, null);
            softwareCompiler = ReadData_WaitForAnswer(sendData, Commands.SEND_CUSTOM_DATA, (int)CustomData_DataTypes.SoftwareCompiler, timeout) as string;

            return (softwareCompiler == null) ? false : true;
        }

        public bool Read_CustomData_ProductionNumber(int timeout, out string productionNumber)
        {
            byte[] sendData = PreparePacket(Commands.READ_CUSTOM_DATA, (int)CustomData_DataTypes.ProductionNumber, null);
            productionNumber = ReadData_WaitForAnswer(sendData, Commands.SEND_CUSTOM_DATA, (int)CustomData_DataTypes.ProductionNumber, timeout) as string;

            return (productionNumber == null) ? false : true;
        }

        /// <summary>
        /// channelNumber is sent as the data type and must be echoed in the reply. The returned
        /// object's channelNumber stays 0.
        /// </summary>
        public bool Read_ChannelName(int channelNumber, int timeout, out ChannelNameOrUnit outData)
        {
            byte[] sendData = PreparePacket(Commands.READ_CHANNEL_NAME, channelNumber, null);
            var receivedObject = ReadData_WaitForAnswer(sendData, Commands.SEND_CHANNEL_NAME, channelNumber, timeout) as ChannelNameOrUnit;

            if (receivedObject == null)
            {
                outData = null;
                return false;
            }
            else
            {
                outData = receivedObject;
                return true;
            }
        }

        public bool Read_ChannelUnit(int channelNumber, int timeout, out ChannelNameOrUnit outData)
        {
            byte[] sendData = PreparePacket(Commands.READ_CHANNEL_UNIT, channelNumber, null);
            var receivedObject = ReadData_WaitForAnswer(sendData, Commands.SEND_CHANNEL_UNIT, channelNumber, timeout) as ChannelNameOrUnit;

            if (receivedObject == null)
            {
                outData = null;
                return false;
            }
            else
            {
                outData = receivedObject;
                return true;
            }
        }

        public bool Read_OutputChannelConfig(int channelNumber, int timeout, out OutputChannelConfig outData)
        {
            byte[] sendData = PreparePacket(Commands.READ_OUTPUT_CHANNEL_CONFIG, channelNumber, null);
            var receivedObject = ReadData_WaitForAnswer(sendData, Commands.SEND_OUTPUT_CHANNEL_CONFIG, channelNumber, timeout) as OutputChannelConfig;

            if (receivedObject == null)
            {
                outData = null;
                return false;
            }
            else
            {
                outData = receivedObject;
                return true;
            }
        }

        /// <summary>
        /// protocolNumber is the data-type byte of both the request and the reply.
        /// </summary>
        public bool Read_OutputsState(int protocolNumber, int timeout, out OutputsState outData)
        {
            byte[] sendData = PreparePacket(Commands.READ_OUTPUTS_STATE, protocolNumber, null);
            var receivedObject = ReadData_WaitForAnswer(sendData, Commands.SEND_OUTPUTS_STATE, protocolNumber, timeout) as OutputsState;

            if (receivedObject == null) {
                outData = null;
                return false;
            }
            else {
                outData = receivedObject;
                return true;
            }
        }

        /// <summary>
        /// The only read whose request carries a payload: the channel number travels as two bytes
        /// after the header. protocolNumber is the data-type byte the reply must repeat.
        /// </summary>
        public bool Read_ChanneNameUnitAndParametrs(int protocolNumber, int channelNumber, int timeout, out ChannelNameUnitAndParameters outData)
        {
            ChannelNameUnitAndParameters chSettings = new ChannelNameUnitAndParameters();
            chSettings.channelNumber = channelNumber;

            byte[] sendData = PreparePacket(Commands.READ_CHANNEL_NAME_UNIT_AND_PARAMETERS, protocolNumber, chSettings);
            var receivedParameters = ReadData_WaitForAnswer(sendData, Commands.SEND_CHANNEL_NAME_UNIT_AND_PARAMETERS, protocolNumber, timeout) as ChannelNameUnitAndParameters;

            if (receivedParameters == null)
            {
                outData = null;
                return false;
            }
            else
            {
                outData = receivedParameters;
                return true;
            }
        }

        public bool Send_Data(SendData.DataProtocol_1 data_P1, int timeout)
        {
            SendData dataToSend = new SendData();
            dataToSend.protocolNumber = 1;
            dataToSend.packet = data_P1;
            return Send_Data(dataToSend, 1000);
        }

        public bool Send_Data(SendData.DataProtocol_2 data_P2, int timeout)
        {
            SendData dataToSend = new SendData();
            dataToSend.protocolNumber = 2;
            dataToSend.packet = data_P2;
            return Send_Data(dataToSend, 1000);
        }

        public bool Send_Data(SendData.DataProtocol_3 data_P3, int timeout)
        {
            SendData dataToSend = new SendData();
            dataToSend.protocolNumber = 3;
            dataToSend.packet = data_P3;
            return Send_Data(dataToSend, 1000);
        }

        private bool Send_Data(SendData dataToSend, int timeout)
        {
            byte[] sendData = PreparePacket(Commands.SEND_DATA, dataToSend.protocolNumber, dataToSend);
            return SendData_WaitForACK(sendData, timeout);
        }

        /// <summary>
        /// Sends an acknowledgement with data type 0 and itself waits for an acknowledgement in
        /// return.
        /// </summary>
        public bool Send_ACK(int timeout)
        {
            byte[] sendData = PreparePacket(Commands.SEND_ACK, 0, null);
            return SendData_WaitForACK(sendData, timeout);
        }

        /// <summary>
        /// The UDT variants take DateTime.UtcNow and all other types take local DateTime.Now. The
        /// chosen value is then encoded in the format named by dataType.
        /// </summary>
        public bool Send_DateAndTime(DateAndTime_DataTypes dataType, int timeout)
        {
            DateTime dt = DateTime.Now;
            var dataTypesArray = new DateAndTime_DataTypes[]
            {  DateAndTime_DataTypes.UDT_DATE_AND_TIME, DateAndTime_DataTypes.UDT_DATE_WITH_WEEKDAY, DateAndTime_DataTypes.UDT_DATE_WITHOUT_WEEKDAY, DateAndTime_DataTypes.UDT_TIME_WITH_MILISECONDS, DateAndTime_DataTypes.UDT_TIME_WITHOUT_MILISECONDS};

            if (dataTypesArray.Contains(dataType))
            {
                dt = DateTime.UtcNow;
            }

            byte[] sendData = PreparePacket(Commands.SEND_DATE_AND_TIME, (int)dataType, dt);
            return SendData_WaitForACK(sendData, timeout);
        }

        /// <summary>
        /// Sends the caller's value as given; no UTC conversion is applied for the UDT types.
        /// </summary>
        public bool Send_DateAndTime(DateAndTime_DataTypes dataType, DateTime dataToSend, int timeout)
        {
            byte[] sendData = PreparePacket(Commands.SEND_DATE_AND_TIME, (int)dataType, dataToSend);
            return SendData_WaitForACK(sendData, timeout);
        }

        public bool Send_DeviceConfig(DataPort.DeviceConfig.IP ip, int timeout)
        {
            DeviceConfig dataToSend = new DeviceConfig();
            dataToSend.config = ip;
            return Send_DeviceConfig(DeviceConfig_DataTypes.IP, dataToSend, 1000);
        }

        public bool Send_DeviceConfig(DataPort.DeviceConfig.DeviceName name, int timeout)
        {
            DeviceConfig dataToSend = new DeviceConfig();
            dataToSend.config = name;
            return Send_DeviceConfig(DeviceConfig_DataTypes.DEVICE_NAME, dataToSend, 1000);
        }

        public bool Send_DeviceConfig(DataPort.DeviceConfig.ProfinetParameters profinetParameters, int timeout)
        {
            DeviceConfig dataToSend = new DeviceConfig();
            dataToSend.config = profinetParameters;
            return Send_DeviceConfig(DeviceConfig_DataTypes.PROFINET_PARAM, dataToSend, 1000);
        }

        public bool Send_DeviceConfig(DataPort.DeviceConfig.BatterySaving batterySaving, int timeout)
        {
            DeviceConfig dataToSend = new DeviceConfig();
            dataToSend.config = batterySaving;
            return Send_DeviceConfig(DeviceConfig_DataTypes.BATTERY_SAVING, dataToSend, 1000);
        }

        /// <summary>
        /// Builds and sends one device-configuration packet. A null from PreparePacket, from an
        /// unknown type or bad input, makes the call return false without transmitting anything.
        /// </summary>
        private bool Send_DeviceConfig(DeviceConfig_DataTypes dataType, DeviceConfig dataToSend, int timeout)
        {
            byte[] sendData = PreparePacket(Commands.SEND_DEVICE_CONFIG, (int)dataType, dataToSend);
            return SendData_WaitForACK(sendData, timeout);
        }

        /// <summary>
        /// ChannelNumber becomes the data-type byte, and the payload is always the 44-byte form.
        /// </summary>
        public bool Send_ChannelConfig(DataPort.ChannelConfig dataToSend, int timeout)
        {
            byte[] sendData = PreparePacket(Commands.SEND_CHANNEL_CONFIG, dataToSend.ChannelNumber, dataToSend);
            return SendData_WaitForACK(sendData, timeout);
        }

        /// <summary>
        /// Sends the whole data array as the payload, so its length sets the frame size.
        /// </summary>
        public bool Send_CustomData(CustomData.HardwareConfigType hardwareConfig, int timeout)
        {
            byte[] sendData = PreparePacket(Commands.SEND_CUSTOM_DATA, (int)CustomData_DataTypes.HardwareConfig, hardwareConfig);
            return SendData_WaitForACK(sendData, timeout);
        }

        /// <summary>
        /// The production number goes out as UTF-16 with no terminator; its byte count is the
        /// payload length, so 6 characters give 12 bytes.
        /// </summary>
        public bool Send_CustomData(string productionNumber, int timeout)
        {
            byte[] sendData = PreparePacket(Commands.SEND_CUSTOM_DATA, (int)CustomData_DataTypes.ProductionNumber, productionNumber);
            return SendData_WaitForACK(sendData, timeout);
        }

        private bool Send_CustomData(CustomData_DataTypes dataType, object dataToSend, int timeout)
        {
            byte[] sendData = PreparePacket(Commands.SEND_CUSTOM_DATA, (int)dataType, dataToSend);
            return SendData_WaitForACK(sendData, timeout);
        }

        /// <summary>
        /// channelNumber is the data-type byte. A name over 50 UTF-16 characters overruns the
        /// 100-byte field; PreparePacket logs that and returns null, so the call returns false.
        /// </summary>
        public bool Send_ChannelName(ChannelNameOrUnit dataToSend, int timeout)
        {
            byte[] sendData = PreparePacket(Commands.SEND_CHANNEL_NAME, dataToSend.channelNumber, dataToSend);
            return SendData_WaitForACK(sendData, timeout);
        }

        /// <summary>
        /// Same as Send_ChannelName, with a 40-byte field that holds up to 20 characters.
        /// </summary>
        public bool Send_ChannelUnit(ChannelNameOrUnit dataToSend, int timeout)
        {
            byte[] sendData = PreparePacket(Commands.SEND_CHANNEL_UNIT, dataToSend.channelNumber, dataToSend);
            return SendData_WaitForACK(sendData, timeout);
        }

        public bool Send_OutputChannelConfig(OutputChannelConfig dataToSend, int timeout)
        {
            byte[] sendData = PreparePacket(Commands.SEND_OUTPUT_CHANNEL_CONFIG, dataToSend.ChannelNumber, dataToSend);
            return SendData_WaitForACK(sendData, timeout);
        }

        /// <summary>
        /// outState.data may hold at most 11 bytes. A longer array throws inside PreparePacket, so
        /// nothing is sent and the call returns false. A shorter one leaves the remaining bytes
        /// zero.
        /// </summary>
        public bool Send_OutputsState(int protocolNumber, OutputsState dataToSend, int timeout)
        {
            byte[] sendData = PreparePacket(Commands.SEND_OUTPUTS_STATE, protocolNumber, dataToSend);
            return SendData_WaitForACK(sendData, timeout);
        }

        /// <summary>
        /// Every public send path ends here. A null packet means PreparePacket failed, and nothing
        /// is sent. Otherwise success means an empty-payload SEND_ACK with data type 0 arrived
        /// within timeout.
        /// </summary>
        private bool SendData_WaitForACK(byte[] data, int timeout)
        {
            if (data == null) return false;

            var receivedObject = ReadData_WaitForAnswer(data, Commands.SEND_ACK, 0, timeout) as SendACK;
            if (receivedObject == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// The reply DataReceived is watching for; -1 means nothing is pending. The caller's thread
        /// writes these fields and the receiving thread reads them.
        /// </summary>
        int commandToReceive = -1;
        int dataTypeToReceive = -1;
        /// <summary>
        /// Signalled by DataReceived once a matching reply is stored in receivedData. It is reset
        /// before each send, so an earlier signal is not taken for the new reply.
        /// </summary>
        ManualResetEvent dataToReceive = new ManualResetEvent(false);
        private object receivedData;

        /// <summary>
        /// Records the expected command and data type, resets the event, sends, and blocks up to
        /// timeout ms. The expectation is set before sending, so even a very fast reply finds
        /// DataReceived ready to keep it. On timeout the expectation and the result are cleared; on
        /// success they stay until the next call. Only one call can wait at a time, because a
        /// second concurrent call overwrites the expectation of the first.
        /// </summary>
        private object ReadData_WaitForAnswer(byte[] dataToSend, Commands commandToAnswer, int dataTypeToAnswer, int timeout)
        {
            if (dataToSend == null) return null;

            commandToReceive = (int)commandToAnswer;
            dataTypeToReceive = dataTypeToAnswer;
            // Minimum wait of 10 ms, using the header-size constant: a timeout of 0 or 5 becomes
            // 10.
            if (timeout < PACKET_HEADERSIZE) timeout = PACKET_HEADERSIZE;
            dataToReceive.Reset();

            SendPacket(dataToSend);

            if (dataToReceive.WaitOne(timeout))
            {
                return receivedData;
            }
            else
            {
                commandToReceive = -1;
                dataTypeToReceive = -1;
                receivedData = null;
                return null;
            }
        }

        /// <summary>
        /// Dispatches to the builder for each command. Every read request and SEND_ACK is a bare
        /// 12-byte frame of header and checksum. An exception in a builder (null or wrong object
        /// type, unparsable address, field overflow) is logged and becomes null, and commands
        /// without a builder also give null; callers treat null as failure and send nothing.
        /// </summary>
        private byte[] PreparePacket(Commands command, int dataType, object dataIn)
        {
            try
            {
                switch (command)
                {
                    case Commands.SEND_DATA:
                        {
                            return PreparePacket_SendData((int)command, dataType, dataIn);
                        }
                    case Commands.SEND_DATE_AND_TIME:
                        {
                            return PreparePacket_SendDateAndTime((int)command, dataType, dataIn);
                        }
                    case Commands.SEND_DEVICE_CONFIG:
                        {
                            return PreparePacket_SendDeviceConfig((int)command, dataType, dataIn);
                        }
                    case Commands.SEND_CHANNEL_CONFIG:
                        {
                            return PreparePacket_SendChannelConfig((int)command, dataType, dataIn);
                        }
                    case Commands.SEND_CUSTOM_DATA:
                        {
                            return PreparePacket_SendCustomData((int)command, dataType, dataIn);
                        }
                    case Commands.SEND_CHANNEL_NAME:
                        {
                            return PreparePacket_SendChannelName((int)command, dataType, dataIn);
                        }
                    case Commands.SEND_CHANNEL_UNIT:
                        {
                            return PreparePacket_SendChannelUnit((int)command, dataType, dataIn);
                        }
                    case Commands.SEND_OUTPUT_CHANNEL_CONFIG:
                        {
                            return PreparePacket_SendOutputChannelConfig((int)command, dataType, dataIn);
                        }
                    case Commands.SEND_OUTPUTS_STATE:
                        {
                            return PreparePacket_SendOutputsState((int)command, dataType, dataIn);
                        }

                    case Commands.READ_DATA:
                    case Commands.SEND_ACK:
                    case Commands.READ_ACK:
                    case Commands.READ_DATE_AND_TIME:
                    case Commands.READ_DEVICE_CONFIG:
                    case Commands.READ_CHANNEL_CONFIG:
                    case Commands.READ_CUSTOM_DATA:
                    case Commands.READ_CHANNEL_NAME:
                    case Commands.READ_CHANNEL_UNIT:
                    case Commands.READ_OUTPUT_CHANNEL_CONFIG:
                    case Commands.READ_OUTPUTS_STATE:
                        {
                            return PreparePacket_ReadAnyData((int)command, dataType);
                        }
                    case Commands.READ_CHANNEL_NAME_UNIT_AND_PARAMETERS:
                        {
                            return PreparePacket_ReadChannelNameUnitAndParameters((int)command, dataType, dataIn);
                        }

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                LogMessage("Error. PreparePacket: " + ex.Message);
                return null;
            }

            return null;
        }

        
        private byte[] PreparePacket_SendData(int command, int dataType, object dataToSend)
        {
            SendData d = dataToSend as SendData;
            switch (d.protocolNumber)
            {
                case 1:
                    break;
                case 2:
                    break;
                default:
                    break;
            }
            throw new NotImplementedException("Error! Function not implemented!");
        }

        /// <summary>
        /// Encodes dt in the layout named by dataType, mirroring Parse_SendDateAndTime: full (10
        /// bytes), date with weekday (5), date (4), time with milliseconds (5) or time (3). Types 6
        /// to 10 are built exactly like 1 to 5. The weekday is DayOfWeek as a number, Sunday 0 to
        /// Saturday 6. A null dataToSend means the local time now, and unknown types return null.
        /// </summary>
        private byte[] PreparePacket_SendDateAndTime(int command, int dataType, object dataToSend)
        {
            DateTime dt = DateTime.Now;
            if (dataToSend != null)
            {
                dt = (DateTime)dataToSend;
            }

            switch (dataType)
            {
                case 1://(int)DateAndTime_DataTypes.DATE_AND_TIME:
                    {
                        int dataSize = PACKET_HEADERSIZE;

                        byte[] data1 = new byte[PACKET_HEADERSIZE + dataSize + 2];

                        AddHeader(data1, command, dataType);

                        int idx1 = PACKET_HEADERSIZE;
                        // Year and milliseconds each go out as two big-endian bytes, so 300 ms is
                        // sent as 0x01, 0x2C.
                        data1[idx1++] = (byte)(dt.Year >> 8);
                        data1[idx1++] = (byte)(dt.Year & 255);
                        data1[idx1++] = (byte)(dt.Month);
                        data1[idx1++] = (byte)(dt.Day);
                        data1[idx1++] = (byte)(dt.DayOfWeek);
                        data1[idx1++] = (byte)(dt.Hour);
                        data1[idx1++] = (byte)(dt.Minute);
                        data1[idx1++] = (byte)(dt.Second);
                        data1[idx1++] = (byte)(dt.Millisecond >> 8);
                        data1[idx1++] = (byte)(dt.Millisecond & 255); AddCheckSum(data1); return data1;

                    }
                case 2://(int)DateAndTime_DataTypes.DATE_WITH_WEEKDAY:
                    {
                        int dataSize = 5;

                        byte[] data2 = new byte[PACKET_HEADERSIZE + dataSize + 2];

                        AddHeader(data2, command, dataType);

                        int idx2 = PACKET_HEADERSIZE;
                        data2[idx2++] = (byte)(dt.Year >> 8);
                        data2[idx2++] = (byte)(dt.Year & 255);
                        data2[idx2++] = (byte)(dt.Month);
                        data2[idx2++] = (byte)(dt.Day);
                        data2[idx2++] = (byte)(dt.DayOfWeek);
                        AddCheckSum(data2);
                        return data2;
                    }
                case 3://(int)DateAndTime_DataTypes.DATE_WITHOUT_WEEKDAY:
                    {
                        int dataSize = 4;

                        byte[] data3 = new byte[PACKET_HEADERSIZE + dataSize + 2];

                        AddHeader(data3, command, dataType);

                        int idx3 = PACKET_HEADERSIZE;
                        data3[idx3++] = (byte)(dt.Year >> 8);
                        data3[idx3++] = (byte)(dt.Year & 255);
                        data3[idx3++] = (byte)(dt.Month);
                        data3[idx3++] = (byte)(dt.Day);
                        AddCheckSum(data3);
                        return data3;
                    }
                case 4://(int)DateAndTime_DataTypes.TIME_WITH_MILISECONDS:
                    {
                        int dataSize = 5;

                        byte[] data4 = new byte[PACKET_HEADERSIZE + dataSize + 2];

                        AddHeader(data4, command, dataType);

                        int idx4 = PACKET_HEADERSIZE;
                        data4[idx4++] = (byte)(dt.Hour);
                        data4[idx4++] = (byte)(dt.Minute);
                        data4[idx4++] = (byte)(dt.Second);
                        data4[idx4++] = (byte)(dt.Millisecond >> 8);
                        data4[idx4++] = (byte)(dt.Millisecond & 255);
                        AddCheckSum(data4);
                        return data4;
                    }
                case 5:
                    {
                        int dataSize = 3;

                        byte[] data5 = new byte[PACKET_HEADERSIZE + dataSize + 2];

                        AddHeader(data5, command, dataType);

                        int idx = PACKET_HEADERSIZE;
                        data5[idx++] = (byte)(dt.Hour);
                        data5[idx++] = (byte)(dt.Minute);
                        data5[idx++] = (byte)(dt.Second);
                        AddCheckSum(data5);
                        return data5;
                    }
                case 6://(int)DateAndTime_DataTypes.UDT_DATE_AND_TIME:
                    {
                        int dataSize = PACKET_HEADERSIZE;

                        byte[] data6 = new byte[PACKET_HEADERSIZE + dataSize + 2];

                        AddHeader(data6, command, dataType);

                        int idx = PACKET_HEADERSIZE;
                        data6[idx++] = (byte)(dt.Year >> 8);
                        data6[idx++] = (byte)(dt.Year & 255);
                        data6[idx++] = (byte)(dt.Month);
                        data6[idx++] = (byte)(dt.Day);
                        data6[idx++] = (byte)(dt.DayOfWeek);
                        data6[idx++] = (byte)(dt.Hour);
                        data6[idx++] = (byte)(dt.Minute);
                        data6[idx++] = (byte)(dt.Second);
                        data6[idx++] = (byte)(dt.Millisecond >> 8);
                        data6[idx++] = (byte)(dt.Millisecond & 255);
                        AddCheckSum(data6);
                        return data6;
                    }
                case 7://(int)DateAndTime_DataTypes.UDT_DATE_WITH_WEEKDAY:
                    {
                        int dataSize = 5;

                        byte[] data7 = new byte[PACKET_HEADERSIZE + dataSize + 2];

                        AddHeader(data7, command, dataType);

                        int idx = PACKET_HEADERSIZE;
                        data7[idx++] = (byte)(dt.Year >> 8);
                        data7[idx++] = (byte)(dt.Year & 255);
                        data7[idx++] = (byte)(dt.Month);
                        data7[idx++] = (byte)(dt.Day);
                        data7[idx++] = (byte)(dt.DayOfWeek);
                        AddCheckSum(data7);
                        return data7;
                    }
                case 8://(int)DateAndTime_DataTypes.UDT_DATE_WITHOUT_WEEKDAY:
                    {
                        int dataSize = 4;

                        byte[] data8 = new byte[PACKET_HEADERSIZE + dataSize + 2];

                        AddHeader(data8, command, dataType);

                        int idx = PACKET_HEADERSIZE;
                        data8[idx++] = (byte)(dt.Year >> 8);
                        data8[idx++] = (byte)(dt.Year & 255);
                        data8[idx++] = (byte)(dt.Month);
                        data8[idx++] = (byte)(dt.Day);
                        AddCheckSum(data8);
                        return data8;
                    }
                case 9://(int)DateAndTime_DataTypes.UDT_TIME_WITH_MILISECONDS:
                    {
                        int dataSize = 5;

                        byte[] data9 = new byte[PACKET_HEADERSIZE + dataSize + 2];

                        AddHeader(data9, command, dataType);

                        int idx = PACKET_HEADERSIZE;
                        data9[idx++] = (byte)(dt.Hour);
                        data9[idx++] = (byte)(dt.Minute);
                        data9[idx++] = (byte)(dt.Second);
                        data9[idx++] = (byte)(dt.Millisecond >> 8);
                        data9[idx++] = (byte)(dt.Millisecond & 255);
                        AddCheckSum(data9);
                        return data9;
                    }
                case 10://(int)DateAndTime_DataTypes.UDT_TIME_WITHOUT_MILISECONDS:
                    {
                        int dataSize = 3;

                        byte[] data10 = new byte[PACKET_HEADERSIZE + dataSize + 2];

                        AddHeader(data10, command, dataType);

                        int idx = PACKET_HEADERSIZE;
                        data10[idx++] = (byte)(dt.Hour);
                        data10[idx++] = (byte)(dt.Minute);
                        data10[idx++] = (byte)(dt.Second);
                        AddCheckSum(data10);
                        return data10;
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds a fixed-size payload for the chosen configuration value. The caller must put the
        /// matching nested type in deviceConfig.config; otherwise the as-cast gives null and the
        /// member access throws, which PreparePacket turns into null.
        /// </summary>
        private byte[] PreparePacket_SendDeviceConfig(int command, int dataType, object dataToSend)
        {
            DeviceConfig deviceConfig = dataToSend as DeviceConfig;
            byte[] data;
            int dataSize;
            int idx = PACKET_HEADERSIZE;

            switch (dataType)
            {
                case 1://(int)DeviceConfig_DataTypes.IP:
                    {
                        dataSize = 4;
                        data = new byte[PACKET_HEADERSIZE + dataSize + 2];

                        AddHeader(data, command, dataType);
                        var cfgIP = deviceConfig.config as DeviceConfig.IP;
                        // A string that IPAddress.TryParse rejects throws, and the send fails.
                        if (IPAddress.TryParse(cfgIP.ip, out IPAddress ip))
                        {
                            byte[] IP = ip.GetAddressBytes();
                            Array.Copy(IP, 0, data, idx, 4);
                            AddCheckSum(data);
                            return data;
                        }
                        throw new NotImplementedException("Incorrect IP Address");
                    }

                case 3://(int)DeviceConfig_DataTypes.DEVICE_NAME:
                    {
                        dataSize = 50;
                        data = new byte[PACKET_HEADERSIZE + dataSize + 2];

                        AddHeader(data, command, dataType);
                        var cfgName = deviceConfig.config as DeviceConfig.DeviceName;
                        // UTF-16 without a terminator; unused bytes of the 50-byte field stay
                        // zero, which the reader treats as the end. More than 25 characters
                        // overruns the array and the send fails.
                        byte[] nameData = Encoding.Unicode.GetBytes(cfgName.name);
                        for (int i = 0; i < nameData.Length; i++)
                        {
                            data[idx++] = nameData[i];
                        }
                        AddCheckSum(data);
                        return data;
                    }
                case 2://(int)DeviceConfig_DataTypes.PROFINET_PARAM:
                    {
                        dataSize = 18;
                        data = new byte[PACKET_HEADERSIZE + dataSize + 2];

                        AddHeader(data, command, dataType);
                        var cfgPN = deviceConfig.config as DeviceConfig.ProfinetParameters;
                        if (IPAddress.TryParse(cfgPN.ip, out IPAddress ip))
                        {
                            var address = ip.GetAddressBytes();
                            // IP and gateway must each parse to four bytes.
                            if (address.Length != 4) throw new NotImplementedException("Incorrect IP address");

                            Array.Copy(address, 0, data, idx, 4);
                            idx += 4;
                        }
                        else throw new NotImplementedException("Incorrect IP address");

                        // The mask is split on dots instead of being parsed as an address. It
                        // needs exactly four parts, each 0..255, or Convert.ToByte throws.
                        string[] tmp = cfgPN.mask.Split(".".ToArray());
                        if (tmp.Length != 4)
                        {
                            throw new NotImplementedException("Incorrect subnet mask");
                        }
                        data[idx++] = Convert.ToByte(tmp[0]);
                        data[idx++] = Convert.ToByte(tmp[1]);
                        data[idx++] = Convert.ToByte(tmp[2]);
                        data[idx++] = Convert.ToByte(tmp[3]);

                        if (IPAddress.TryParse(cfgPN.gateway, out ip))
                        {
                            var address = ip.GetAddressBytes();
                            if (address.Length != 4) throw new NotImplementedException("Incorrect gateway");

                            Array.Copy(address, 0, data, idx, 4);
                            idx += 4;
                        }
                        else throw new NotImplementedException("Incorrect gateway");

                        // A null MAC is sent as six zero bytes.
                        if(cfgPN.MAC!= null)
                        {
                            for (int i = 0; i < 6; i++) data[idx++] = cfgPN.MAC[i];
                        }
                        else
                        {
                            for (int i = 0; i < 6; i++) data[idx++] = 0;
                        }

                        AddCheckSum(data);
                        return data;
                    }

                case 4://(int)DeviceConfig_DataTypes.NR_OF_CHANNELS:

                    // Always sent in the two-byte big-endian form, even though replies may use one
                    // byte; 300 channels go out as 0x01, 0x2C.
                    dataSize = 2;
                    data = new byte[PACKET_HEADERSIZE + dataSize + 2];

                    AddHeader(data, command, dataType);
                    var cfgNormalNr = deviceConfig.config as DeviceConfig.NrOfChannels;
                    data[idx++] = (byte)(cfgNormalNr.nrOfChannels >> 8);
                    data[idx++] = (byte)(cfgNormalNr.nrOfChannels & 255);
                    AddCheckSum(data);
                    return data;

                case 5://(int)DeviceConfig_DataTypes.BATTERY_SAVING:
                    dataSize = 7;

                    data = new byte[PACKET_HEADERSIZE + dataSize + 2];

                    AddHeader(data, command, dataType);

                    var bs = deviceConfig.config as DeviceConfig.BatterySaving;
                    if (bs.minVoltageEnable) data[idx++] = 1; else data[idx++] = 0;
                    // BitConverter gives host order, little-endian on common machines; reversing
                    // it yields the big-endian bytes the parser expects.
                    byte[] minVoltage = BitConverter.GetBytes(bs.minVoltage);
                    Array.Reverse(minVoltage);
                    Array.Copy(minVoltage, 0, data, idx, 4);
                    idx += 4;
                    if (bs.offlineTimeoutEnable) data[idx++] = 1; else data[idx++] = 0;
                    data[idx++] = bs.offlineTimeout;

                    AddCheckSum(data);
                    return data;

                case 6://(int)DeviceConfig_DataTypes.NR_OF_OUTPUT_CHANNELS:

                    dataSize = 2;
                    data = new byte[PACKET_HEADERSIZE + dataSize + 2];

                    AddHeader(data, command, dataType);
                    var cfgNormalNrOut = deviceConfig.config as DeviceConfig.NrOfChannels;
                    data[idx++] = (byte)(cfgNormalNrOut.nrOfChannels >> 8);
                    data[idx++] = (byte)(cfgNormalNrOut.nrOfChannels & 255);
                    AddCheckSum(data);
                    return data;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Writes the 44-byte form in exactly the order Parse_SendChannelConfig reads it. The
        /// data-type byte already holds the channel number passed in by the caller.
        /// </summary>
        private byte[] PreparePacket_SendChannelConfig(int command, int dataType, object dataToSend)
        {
            var cfg = dataToSend as ChannelConfig;
            int dataSize = 44;

            byte[] data;

            data = new byte[PACKET_HEADERSIZE + dataSize + 2];
            AddHeader(data, command, dataType);
            int idx = PACKET_HEADERSIZE;

            data[idx++] = (byte)(cfg.Address >> 8);
            data[idx++] = (byte)(cfg.Address & 255);
            data[idx++] = cfg.InputType;
            data[idx++] = cfg.Status;

            data[idx++] = (byte)(cfg.InputValue >> 24);
            data[idx++] = (byte)(cfg.InputValue >> 16);
            data[idx++] = (byte)(cfg.InputValue >> 8);
            data[idx++] = (byte)(cfg.InputValue & 255);

            byte[] cnt = BitConverter.GetBytes(cfg.Value);
            Array.Reverse(cnt);
            Array.Copy(cnt, 0, data, idx, 4);
            idx += 4;

            cnt = BitConverter.GetBytes(cfg.ValueTotal);
            Array.Reverse(cnt);
            Array.Copy(cnt, 0, data, idx, 4);
            idx += 4;

            cnt = BitConverter.GetBytes(cfg.MinValue);
            Array.Reverse(cnt);
            Array.Copy(cnt, 0, data, idx, 4);
            idx += 4;

            cnt = BitConverter.GetBytes(cfg.MaxValue);
            Array.Reverse(cnt);
            Array.Copy(cnt, 0, data, idx, 4);
            idx += 4;

            cnt = BitConverter.GetBytes(cfg.CalFactorValue);
            Array.Reverse(cnt);
            Array.Copy(cnt, 0, data, idx, 4);
            idx += 4;

            cnt = BitConverter.GetBytes(cfg.CalFactorRefValueInPercent);
            Array.Reverse(cnt);
            Array.Copy(cnt, 0, data, idx, 4);
            idx += 4;

            data[idx++] = cfg.Filter;

            // The bit layout matches the parser: CalOffsetStart is 0x80, down to F3 at 0x01.
            byte flags = 0;
            if (cfg.CalOffsetStart) flags |= 0x80;
            if (cfg.CalFactorStart) flags |= 0x40;
            if (cfg.CalAllReset) flags |= 0x20;
            if (cfg.TotalizerEnable) flags |= 0x10;
            if (cfg.TotalizerReset) flags |= 0x08;
            if (cfg.F1) flags |= 0x04;
            if (cfg.F2) flags |= 0x02;
            if (cfg.F3) flags |= 0x01;
            data[idx++] = flags;

            data[idx++] = (byte)(cfg.CAN_PGN >> 8);
            data[idx++] = (byte)(cfg.CAN_PGN & 255);
            data[idx++] = cfg.CAN_Position;
            data[idx++] = cfg.CAN_Length;

            // The six-byte field is filled from CombinedChannels. More elements overrun the
            // packet, and fewer leave the rest of the field zero.
            for (int i = 0; i < cfg.CombinedChannels.Length; i++)
                data[idx++] = cfg.CombinedChannels[i];

            AddCheckSum(data);
            return data;
        }

        /// <summary>
        /// Only HardwareConfig (a raw array) and ProductionNumber (UTF-16) can be sent; other banks
        /// return null. The payload length follows the source data, and AddHeader derives the size
        /// from the array.
        /// </summary>
        private byte[] PreparePacket_SendCustomData(int command, int dataType, object dataToSend)
        {
            byte[] dataToSendArr = null;

            switch (dataType)
            {
                case 2://(int)CustomData_DataTypes.HardwareConfig:
                    CustomData.HardwareConfigType hardwareConfig = dataToSend as CustomData.HardwareConfigType;
                    dataToSendArr = hardwareConfig.data;
                    break;

                case 7://(int)CustomData_DataTypes.ProductionNumber:
                    string productionNumber = dataToSend as string;
                    dataToSendArr = Encoding.Unicode.GetBytes(productionNumber);
                    break;

                default:
                    return null;
            }

            if (dataToSendArr == null) return null;

            int dataSize = dataToSendArr.Length;

            byte[] data = new byte[PACKET_HEADERSIZE + dataSize + 2];
            AddHeader(data, command, dataType);
            var idx = PACKET_HEADERSIZE;
            Array.Copy(dataToSendArr, 0, data, idx, dataToSendArr.Length);

            AddCheckSum(data);
            return data;
        }

        /// <summary>
        /// Fixed 100-byte UTF-16 field, zero-padded. More than 50 characters overruns it and the
        /// send fails.
        /// </summary>
        private byte[] PreparePacket_SendChannelName(int command, int dataType, object dataToSend)
        {
            int dataSize = 100;

            byte[] data = new byte[PACKET_HEADERSIZE + dataSize + 2];
            AddHeader(data, command, dataType);
            var cfg = dataToSend as ChannelNameOrUnit;
            int idx = PACKET_HEADERSIZE;

            byte[] nameData = Encoding.Unicode.GetBytes(cfg.name);
            for (int i = 0; i < nameData.Length; i++)
            {
                data[idx++] = nameData[i];
            }

            AddCheckSum(data);
            return data;
        }

        /// <summary>
        /// Same as the channel name, with a 40-byte field that holds up to 20 characters.
        /// </summary>
        private byte[] PreparePacket_SendChannelUnit(int command, int dataType, object dataToSend)
        {
            int dataSize = 40;

            byte[] data = new byte[PACKET_HEADERSIZE + dataSize + 2];
            AddHeader(data, command, dataType);
            var cfg = dataToSend as ChannelNameOrUnit;
            int idx = PACKET_HEADERSIZE;

            byte[] nameData = Encoding.Unicode.GetBytes(cfg.name);
            for (int i = 0; i < nameData.Length; i++)
            {
                data[idx++] = nameData[i];
            }

            AddCheckSum(data);
            return data;
        }

        /// <summary>
        /// Always the 111-byte form: 11 fixed bytes plus a 100-byte name field. More than 50 name
        /// characters overruns it and the send fails.
        /// </summary>
        private byte[] PreparePacket_SendOutputChannelConfig(int command, int dataType, object dataToSend)
        {
            int dataSize = 111;

            byte[] data = new byte[PACKET_HEADERSIZE + dataSize + 2];
            AddHeader(data, command, dataType);
            var cfg = dataToSend as OutputChannelConfig;
            int idx = PACKET_HEADERSIZE;

            data[idx++] = cfg.InputChannelNumber;
            data[idx++] = cfg.Mode;

            byte[] minValue = BitConverter.GetBytes(cfg.MinValue);
            Array.Reverse(minValue);
            Array.Copy(minValue, 0, data, idx, 4);
            idx += 4;

            byte[] maxValue = BitConverter.GetBytes(cfg.MaxValue);
            Array.Reverse(maxValue);
            Array.Copy(maxValue, 0, data, idx, 4);
            idx += 4;
            
            byte flags = 0;
            if (cfg.NO_NC) flags |= 0x80;
            if (cfg.F1) flags |= 0x40;
            if (cfg.F2) flags |= 0x20;
            if (cfg.F3) flags |= 0x10;
            if (cfg.F4) flags |= 0x08;
            if (cfg.F5) flags |= 0x04;
            if (cfg.F6) flags |= 0x02;
            if (cfg.F7) flags |= 0x01;
            data[idx++] = flags;
            
            // The dash is written into the caller's object itself, not only into the packet.
            if (cfg.Name == null)
                cfg.Name = "-"; // Name is not allowed to be empty string here - there we send a dash that means no name

            byte[] nameData = Encoding.Unicode.GetBytes(cfg.Name);
            for (int i = 0; i < nameData.Length; i++)
            {
                data[idx++] = nameData[i];
            }

            AddCheckSum(data);
            return data;
        }

        private byte[] PreparePacket_SendOutputsState(int command, int dataType, object dataToSend)
        {
            int dataSize = 11; // 11 Bytes for : L[35..100]  D[1..3] R[1..4]  - each bit represents 1 channel

            byte[] data = new byte[PACKET_HEADERSIZE + dataSize + 2];
            AddHeader(data, command, dataType);
            var outState = dataToSend as OutputsState;

            int idx = PACKET_HEADERSIZE;
            // No length check: an array longer than 11 bytes overruns and the send fails, while a
            // shorter one leaves trailing zeros.
            for (int i = 0; i < outState.data.Length; i++) data[idx++] = outState.data[i];

            AddCheckSum(data);
            return data;
        }

        /// <summary>
        /// 12 bytes: a header whose payload length AddHeader derives as 0, followed by the
        /// checksum.
        /// </summary>
        private byte[] PreparePacket_ReadAnyData(int command, int dataType)
        {
            byte[] data = new byte[12];

            AddHeader(data, command, dataType);
            AddCheckSum(data);

            return data;
        }

        /// <summary>
        /// 14 bytes: the header, a two-byte big-endian channel number and the checksum; channel 258
        /// gives 0x01, 0x02.
        /// </summary>
        private byte[] PreparePacket_ReadChannelNameUnitAndParameters(int command, int dataType, object dataToSend)
        {
            byte[] data = new byte[14];

            AddHeader(data, command, dataType);

            var cfg = dataToSend as ChannelNameUnitAndParameters;
            data[PACKET_HEADERSIZE] = (byte)(cfg.channelNumber >> 8);
            data[11] = (byte)(cfg.channelNumber & 255);

            AddCheckSum(data);
            return data;
        }

        /// <summary>
        /// Fills in the identifier, command, data type and payload length. The length is the array
        /// length minus 10 header bytes minus 2 checksum bytes, so callers must size the array
        /// exactly; a 22-byte array gives a length of 10. Command and data type are cut to their
        /// low byte.
        /// </summary>
        private void AddHeader(byte[] data, int command, int dataType)
        {
            for (int i = 0; i < PACKET_IDENTIFIER.Length; i++) data[i] = (byte)PACKET_IDENTIFIER[i];

            data[6] = (byte)command;
            data[7] = (byte)dataType;

            int dataPacketSize = data.Length - 2 - PACKET_HEADERSIZE;
            data[8] = (byte)(dataPacketSize >> 8);
            data[9] = (byte)(dataPacketSize & 255);
        }

        /// <summary>
        /// Adds up every byte before the last two and stores the low 16 bits of the total,
        /// big-endian, in those two slots; it must run after the header and payload are final. A
        /// sum of 0x01F4 is stored as 0x01, 0xF4, and a sum of 0x10005 keeps only 0x00, 0x05.
        /// </summary>
        private void AddCheckSum(byte[] data)
        {
            int idx = 0;
            for (int i = 0; i < data.Length - 2; i++) idx += data[i];

            data[data.Length - 2] = (byte)(idx >> 8);
            data[data.Length - 1] = (byte)(idx & 255);
        }


        /// <summary>
        /// Writes a finished frame to the active transport. If the TCP socket reports it is not
        /// connected, or the serial port is not open, it calls Close instead of sending. Write
        /// errors are logged rather than thrown, so callers only notice them through the reply
        /// timeout.
        /// </summary>
        private void SendPacket(byte[] data)
        {
            if (dataPortObject == null)
                return;

            if (dataPortObject.connectionMode == ConnectionMode.TcpIp)
            {
                if (dataPortObject.socket == null)
                    return;

                try
                {
                    if (!dataPortObject.socket.Connected)
                    {
                        Close();
                        return;
                    }

                    dataPortObject.socket.Send(data);
                }
                catch (Exception ex)
                {
                    LogMessage("Error. SendPacket: " + ex.Message);
                }
            }
            else if (dataPortObject.connectionMode == ConnectionMode.SerialPort)
            {
                if (dataPortObject.serialPort == null)
                    return;

                try
                {
                    if (!dataPortObject.serialPort.IsOpen)
                    {
                        Close();
                        return;
                    }

                    dataPortObject.serialPort.Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    LogMessage("Error. SendPacket: " + ex.Message);
                }
            }
        }
        #endregion
    }
}
