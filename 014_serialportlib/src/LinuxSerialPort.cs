/*
 * Configures a serial device on Unix-like systems by running stty to set the baud rate and raw
 * mode without echo, then opens the device node as an asynchronous FileStream. Open also starts a
 * background loop that reads chunks and raises DataReceived. GetStream does the same setup but
 * hands the stream to the caller without starting the loop. Send writes to the shared stream
 * field, and Close and Dispose cancel the loop's token and close that stream.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace serialportlib
{
    // Linux 版本的 SerialPort 實現
    public class LinuxSerialPort : SerialPortPlatformSpecific
    {
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Pause in milliseconds after each read attempt before the next one.
        /// </summary>
        private const int ReadInterval = 10;
        
        public override event DataReceivedEvent DataReceived;

        public override bool IsOpened { get; protected set; } = false;
        
        private Stream? baseStream = null;

        public LinuxSerialPort(string port, int baudrate) : base(port, baudrate) { }

        public override void Open()
        {
            var psi = new ProcessStartInfo
            {
                FileName = "stty",
                ArgumentList = { "-F", Port, Baudrate.ToString(), "raw", "-echo", "-echoe", "-echok" },
                RedirectStandardOutput = true,
                UseShellExecute = false
            };

            using var process = Process.Start(psi);
            // Waiting for stty to exit lets the port settings take effect before the device file
            // is opened; if the process could not be started, the wait is skipped.
            process?.WaitForExit();

            baseStream = new FileStream(Port, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 4096, FileOptions.Asynchronous);
            
            _cts = new CancellationTokenSource();

            // Runs the reader in the background until Close or Dispose cancels the token, which
            // ends the while loop.
            Task.Run(() => ReadLoop(_cts.Token), _cts.Token);

            IsOpened = true;
        }

        private async Task ReadLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                byte[] buffer = new byte[10000];
                try
                {                   
                    if (baseStream != null)
                    {
                        // ReadAsync returns 0 at end of stream, and in that case no event is
                        // raised.
                        int bytesToRead = await baseStream.ReadAsync(buffer, 0, buffer.Length, token);
                        if (bytesToRead > 0)
                        {
                            // The range copies only the bytes actually read into a new array, so a
                            // 3-byte read delivers exactly 3 bytes as Memory<byte>.
                            DataReceived?.Invoke(this, buffer[..bytesToRead]);
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    // ignored
                }
                catch (Exception ex)
                {
                    // Errors other than cancellation are logged, and the loop keeps running.
                    Console.WriteLine("ReadLoop Error: " + ex.Message);
                }

                await Task.Delay(ReadInterval, token);
            }
        }

        public override Stream GetStream()
        {
            var psi = new ProcessStartInfo
            {
                FileName = "stty",
                ArgumentList = { "-F", Port, Baudrate.ToString(), "raw", "-echo", "-echoe", "-echok" },
                RedirectStandardOutput = true,
                UseShellExecute = false
            };

            using var process = Process.Start(psi);
            process?.WaitForExit();

            // This replaces baseStream, so Send, Close and Dispose act on the stream returned
            // here.
            baseStream = new FileStream(Port, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 4096, FileOptions.Asynchronous);
            IsOpened = true;
            
            return baseStream;
        }

        public override void Close()
        {
            _cts?.Cancel();

            baseStream?.Close();
            IsOpened = false;
        }

        public override void Send(byte[] data)
        {
            baseStream?.Write(data, 0, data.Length);
            baseStream?.Flush();
        }

        public override void Dispose()
        {
            _cts?.Cancel();

            baseStream?.Dispose();
            IsOpened = false;
        }
    }
}
