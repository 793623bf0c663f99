/*
 * Defines the shared contract for platform serial ports: port name, baud rate, open and close,
 * send, raw stream access and a DataReceived event. The static New method picks the implementation
 * from Environment.OSVersion.Platform. The Windows platform IDs map to WindowsSerialPort, Unix and
 * MacOSX map to LinuxSerialPort, and any other platform throws NotImplementedException.
 */
using System;
using System.IO;

namespace serialportlib
{
    public abstract class SerialPortPlatformSpecific
    {
        /// <summary>
        /// Each invocation carries only the bytes from one read, sized to the count actually
        /// received.
        /// </summary>
        public delegate void DataReceivedEvent(object? sender, Memory<byte> data);
        
        public string Port { get; private set; }

        public int Baudrate { get; private set; }

        /// <summary>
        /// Port and Baudrate are fixed here; subclasses use them when configuring and opening the
        /// device.
        /// </summary>
        public SerialPortPlatformSpecific(string port, int baudrate)
        {
            Port = port;
            Baudrate = baudrate;
        }

        public abstract event DataReceivedEvent DataReceived;

        public abstract bool IsOpened { get; protected set; }

        public abstract void Open();
        public abstract void Close();
        
        public abstract void Dispose();

        public abstract void Send(byte[] data);

        public abstract Stream GetStream();

        public static SerialPortPlatformSpecific New(string port, int baudrate)
        {
            return Environment.OSVersion.Platform switch
            {
                PlatformID.Win32NT => new WindowsSerialPort(port, baudrate),
                PlatformID.Win32S => new WindowsSerialPort(port, baudrate),
                PlatformID.Win32Windows => new WindowsSerialPort(port, baudrate),
                PlatformID.WinCE => new WindowsSerialPort(port, baudrate),
                PlatformID.Unix => new LinuxSerialPort(port, baudrate),
                PlatformID.MacOSX => new LinuxSerialPort(port, baudrate),
                _ => throw new NotImplementedException(),
            };
        }
    }
}   
