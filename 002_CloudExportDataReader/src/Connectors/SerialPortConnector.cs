/*
 * Wraps a platform-specific serial port. The constructor creates the port from the configured name
 * and baud rate and subscribes to its data event, and Start opens the port once. Incoming chunks
 * are forwarded both as raw bytes and as display text.
 */
using CloudExport.Common.Models.Configuration;
using NLog;
using serialportlib;
using System;
using System.Diagnostics;
using System.Text;

namespace CloudExport.DataReader.Connectors
{
    public class SerialPortConnector : DataConnector
    {
        private ISerialPortSettings serialPortSettings;

        public override event DataReceivedEvent? DataReceived;
        public override event ConnectedEvent? Connected;
        public override event RawDataEvent? RawData;

        private SerialPortPlatformSpecific SerialPort { get; set; }

        protected override string LoggerPrefix => serialPortSettings.PortName + ": ";
        public override string ConnectionInfo => $"{serialPortSettings.PortName} ({serialPortSettings.Baudrate})";

        public override bool IsStarted { get; protected set; }
        public override bool IsConnected { get; protected set; }


        public SerialPortConnector(PortConfig_Base port_config)
        {
            serialPortSettings = (ISerialPortSettings)port_config;
            SerialPort = SerialPortPlatformSpecific.New(serialPortSettings.PortName, serialPortSettings.Baudrate);
            SerialPort.DataReceived += SerialPort_DataReceived;
        }

        /// <summary>
        /// The chunk is decoded as UTF-8 before Helper.ConvertToAsciiAndHexString builds the
        /// RawData text, while DataReceived gets the original bytes.
        /// </summary>
        private void SerialPort_DataReceived(object? sender, Memory<byte> data)
        {
            string encodedData = Helper.ConvertToAsciiAndHexString(Encoding.UTF8.GetString(data.Span));
            RawData?.Invoke(this, encodedData);
            DataReceived?.Invoke(this, data);
        }

        /// <summary>
        /// Tries to open the port only once. If opening throws, the error is logged, IsConnected
        /// stays false and nothing here retries.
        /// </summary>
        public override void Start()
        {
            IsStarted = true;
            Connect();
        }

        private bool Connect()
        {
            try
            {
                logger.Info(LoggerPrefix + "Opening port");
                Debug.WriteLine(LoggerPrefix + "Opening port");

                SerialPort.Open();
                IsConnected = true;
                Connected?.Invoke(this);
                logger.Info(LoggerPrefix + "Port opened");
                Debug.WriteLine(LoggerPrefix + "Port opened");

                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, LoggerPrefix + "Open port error");
                Debug.WriteLine(LoggerPrefix + "Open port error " + e.Message);

                return false;
            }
        }

        /// <summary>
        /// Clears both flags before closing the port.
        /// </summary>
        public override void Stop()
        {
            IsStarted = false;

            IsConnected = false;
            SerialPort.Close();
        }

        public override void Restart()
        {
            Stop();
            Start();
        }

        /// <summary>
        /// Writes only while the port reports that it is open; otherwise the data is dropped. Send
        /// errors go only to debug output.
        /// </summary>
        public override void Send(byte[] data)
        {
            try
            {
                if (SerialPort?.IsOpened ?? false)
                    SerialPort?.Send(data);
            }
            catch (Exception e)
            {
                Debug.WriteLine(LoggerPrefix + "SendData error " + e.Message);
            }
        }
    }
}
