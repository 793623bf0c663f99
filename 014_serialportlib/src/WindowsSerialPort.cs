/*
 * Wraps System.IO.Ports.SerialPort and turns incoming bytes into DataReceived events. Open
 * subscribes to the driver's event and starts a 50 ms timer. Both paths call ReadData under one
 * lock, so reads never overlap. Each driver event pushes the timer back by 50 ms, so the timer
 * mostly picks up bytes left over once events stop. While the port is closed, ReadData tries to
 * reopen it at most once every 30 seconds.
 */
using System;
using System.IO;
using System.Threading;

namespace serialportlib
{
    // Windows 版本的 SerialPort 實現
    public class WindowsSerialPort : SerialPortPlatformSpecific
    {
        private System.IO.Ports.SerialPort serialPort;

        public override event DataReceivedEvent DataReceived;

        public override bool IsOpened
        {
            // Reflects the underlying port's state; the setter does nothing.
            get => serialPort?.IsOpen ?? false;
            protected set { }
        }

        public WindowsSerialPort(string port, int baudrate) : base(port, baudrate) 
        { 
            serialPort = new System.IO.Ports.SerialPort(port, baudrate);
        }

        private Timer? timer;
        private readonly object readLock = new object();
        private DateTime lastOpenAttempt = DateTime.MinValue;
        private void SerialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            timer?.Change(50, 50);

            lock (readLock) ReadData();
        }

        private void TimerCallback(object? state)
        {
            lock (readLock) ReadData();
        }

        private void ReadData()
        {
            try
            {
                if (IsOpened)
                {
                    int bytesToRead = serialPort.BytesToRead;
                    if (bytesToRead > 0)
                    {
                        // Caps each read at 1000 bytes; for example, 2500 waiting bytes take three
                        // calls (1000, 1000 and 500), with the rest picked up by later events or
                        // timer ticks.
                        int maxbytesToRead = bytesToRead < 1000 ? bytesToRead : 1000;
                        byte[] buffer = new byte[maxbytesToRead];
                        serialPort.Read(buffer, 0, maxbytesToRead);
                        DataReceived?.Invoke(this, buffer.AsMemory(..maxbytesToRead));
                    }
                }
                else
                {
                    // lastOpenAttempt starts at MinValue, so the first reopen attempt happens
                    // immediately.
                    if (DateTime.Now - lastOpenAttempt >= TimeSpan.FromSeconds(30))
                    {
                        lastOpenAttempt = DateTime.Now;
                        serialPort.Open();
                    }
                }
            }
            catch(Exception)
            {
            }
        }

        public override Stream GetStream()
        {
            // Opens the port without subscribing to events or starting the timer, so the caller
            // reads BaseStream directly.
            serialPort.Open();
            return serialPort.BaseStream;
        }

        public override void Open()
        {
            serialPort.DataReceived += SerialPort_DataReceived;
            serialPort.Open();
            timer = new Timer(TimerCallback, null, 50, 50);
        }

        public override void Close()
        {
            serialPort.DataReceived -= SerialPort_DataReceived;
            // Stopping the timer keeps ReadData from trying to reopen the port after an explicit
            // close.
            timer?.Change(Timeout.Infinite, Timeout.Infinite);
            serialPort.Close();
        }

        public override void Dispose()
        {
            timer?.Dispose();
            serialPort.Dispose();
        }

        public override void Send(byte[] data)
        {
            serialPort.Write(data, 0, data.Length);
        }
    }
}
