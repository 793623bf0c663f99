/*
 * Opens a serial port on each end of a PtyPair, sends "hello" from one, and collects what the
 * other's DataReceived event delivers.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using serialportlib;
using Xunit;

namespace Libraries.Tests
{
    public class SerialPortTests
    {
        [Fact]
        public void LinuxSerialPortSendsAndReceivesOverAPseudoTerminalPair()
        {
            using var pty = new PtyPair();
            var a = SerialPortPlatformSpecific.New(pty.A, 9600);
            var b = SerialPortPlatformSpecific.New(pty.B, 9600);
            Assert.IsType<LinuxSerialPort>(a);
            // The event can fire on another thread and in several chunks, so each chunk goes into
            // a thread-safe queue.
            var received = new BlockingCollection<string>();
            b.DataReceived += (sender, data) => received.Add(Encoding.ASCII.GetString(data.Span));
            a.Open();
            b.Open();
            try
            {
                Assert.True(a.IsOpened);
                a.Send(Encoding.ASCII.GetBytes("hello"));

                var text = new StringBuilder();
                // Chunks are joined until five characters arrive or one wait of 3 s gives nothing,
                // in which case the assert below fails.
                while (text.Length < 5 && received.TryTake(out var chunk, TimeSpan.FromSeconds(3)))
                    text.Append(chunk);
                Assert.Equal("hello", text.ToString());
            }
            finally
            {
                a.Close();
                b.Close();
            }
            // Close has to reset IsOpened.
            Assert.False(a.IsOpened);
        }
    }
}
