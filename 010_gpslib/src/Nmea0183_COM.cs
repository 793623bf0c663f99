/*
 * Reads NMEA 0183 text from a serial port, reassembles sentences that may arrive split or joined
 * across DataReceived chunks, and passes each complete one to a ParseNmea0183 instance. When a
 * $GPGGA sentence yields both coordinates, OnNewPosition is raised with the current UTC time
 * rather than the time carried in the sentence.
 */
using NLog;
using serialportlib;
using System.Text;

namespace gpslib
{
    public class Nmea0183_COM : GPSParser, IDisposable
    {
        private SerialPortPlatformSpecific? serialPort;
        public override event OnNewPositionEvent? OnNewPosition;
        public override bool IsStarted { get; protected set; }
        ParseNmea0183 parser = new();
        /// <summary>
        /// Holds a partial sentence between DataReceived calls; an empty value means the reader is
        /// waiting for the next '$'.
        /// </summary>
        string nmeaSentence = "";

        public Nmea0183_COM(string portName, int baudrate)
        {
            serialPort = SerialPortPlatformSpecific.New(portName, baudrate);
            serialPort.DataReceived += SerialPort_DataReceived;
        }

        public override void Start()
        {
            // An already open port is closed and reopened, so calling Start twice restarts the
            // connection.
            if(serialPort.IsOpened)
            {                
                serialPort.Close();
            }

            // very important to be here so the COM status doesn't flicker
            if (!serialPort.IsOpened)
            {
                serialPort.Open();
                IsStarted = true;
            }
        }
        private void SerialPort_DataReceived(object sender, Memory<byte> data)
        {
            string dataString = Encoding.UTF8.GetString(data.ToArray());

            foreach (char c in dataString)
            {
                // for b/c of char or line splits
                if(nmeaSentence.Length == 0 || c == '$')
                {
                    // Characters before the first '$' are dropped, and a '$' arriving mid-sentence
                    // discards the partial text and starts over.
                    if (c == '$')
                        nmeaSentence = c.ToString();

                    continue;
                }

                nmeaSentence += c;

                // A sentence is complete at its line feed; the text handed to the parser still
                // ends with the line terminator.
                if (nmeaSentence.StartsWith("$") && nmeaSentence.EndsWith("\n"))
                {
                    // Parse the complete NMEA sentence
                    if(parser.TryParse(nmeaSentence, out var sentenceType) == true)
                    {
                        if (sentenceType == "$GPGGA")
                        {
                            if (parser.Latitude is not null && parser.Longitude is not null)
                            {
                                OnNewPosition?.Invoke(DateTime.UtcNow, (double)parser.Latitude, (double)parser.Longitude);
                            }
                        }
                        else if (sentenceType == "$GPZDA")
                        {
                        }
                    }

                    // Cleared whether or not parsing succeeded, so a bad sentence never blocks the
                    // next one.
                    nmeaSentence = "";
                }
            }           
        }

        public override void Stop()
        {
            serialPort?.Close();
 
            IsStarted = false;
        }

        public void Dispose()
        {
            serialPort?.Close();

            IsStarted = false;
        }

        static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
