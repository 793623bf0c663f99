using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using network;
using Xunit;

namespace Libraries.Tests
{
    public class NetworkTests
    {
        [Fact]
        public async Task PingsThisMachine()
        {
            Assert.True(await Network.PingAsync("127.0.0.1"));
            // A URL is not a host, so pinging it is expected to give false.
            Assert.False(await Network.PingAsync("http://127.0.0.1/"));
        }

        [Fact]
        public async Task ApiIsAvailableOnlyWhenItAnswersWithABody()
        {
            // Port 0 lets the OS pick a free port, which the URL then reads back from
            // LocalEndpoint.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/api/home";

            // A 200 reply counts only with a non-blank body: "ok" passes, a lone space fails, and
            // a 500 fails even with a body.
            foreach (var (status, body, expected) in new[] { ("200 OK", "ok", true), ("200 OK", " ", false), ("500 Internal Server Error", "ok", false) })
            {
                // The check is started before the accept so that its request is what the listener
                // accepts; it is awaited only after the reply is written.
                var check = Network.IsAPIAvailable(url);
                using (var client = await listener.AcceptTcpClientAsync())
                {
                    var stream = client.GetStream();
                    // One read takes the request off the socket before answering; its content is
                    // not inspected.
                    await stream.ReadAsync(new byte[4096]);
                    // Content-Length is body.Length, which matches the byte count because every
                    // body here is ASCII.
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
                }
                // Disposing the client closes the connection, which together with Connection:
                // close ends the response.
                Assert.Equal(expected, await check);
            }
            listener.Stop();
            // Once the listener is stopped, nothing accepts on the port, so the check must give
            // false.
            Assert.False(await Network.IsAPIAvailable(url));
        }

        [Fact]
        public async Task UtcTimeComesFromTheSntpServerInTheSettings()
        {
            using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var serverTime = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // The value is host:port, so the helper sends to this test's UdpClient instead of a
            // public server.
            Environment.SetEnvironmentVariable("NTP_SERVER", "127.0.0.1:" + ((IPEndPoint)server.Client.LocalEndPoint).Port);
            try
            {
                // The query is started first so that the ReceiveAsync below gets its request.
                var query = Network.GetDateTimeUTC();
                var request = await server.ReceiveAsync();
                var reply = new byte[48];
                reply[0] = 0x24; // version 4, mode 4 (server)
                Array.Copy(request.Buffer, 40, reply, 24, 8); // originate = client's transmit time
                byte[] stamp = NtpStamp(serverTime);
                stamp.CopyTo(reply, 32);
                stamp.CopyTo(reply, 40);
                await server.SendAsync(reply, request.RemoteEndPoint);

                var utc = await query;
                Assert.NotNull(utc);
                Assert.Equal(DateTimeKind.Utc, utc.Value.Kind);
                // The range of one second before to two seconds after allows for how the helper
                // adjusts the server stamps by the round trip.
                Assert.InRange(utc.Value, serverTime.AddSeconds(-1), serverTime.AddSeconds(2));

                // The server answers nothing this time, so the second query has to end with null.
                Environment.SetEnvironmentVariable("NTP_SERVER", "127.0.0.1:" + ((IPEndPoint)server.Client.LocalEndPoint).Port);
                Assert.Null(await Network.GetDateTimeUTC()); // no reply
            }
            finally
            {
                Environment.SetEnvironmentVariable("NTP_SERVER", null);
            }
        }

        private static byte[] NtpStamp(DateTime time)
        {
            // An NTP timestamp counts seconds from the start of 1900 in its upper 32 bits;
            // shifting left by 32 leaves the fraction at zero.
            ulong seconds = (ulong)(time - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            var bytes = BitConverter.GetBytes(seconds << 32);
            // BitConverter gives host byte order; reversing it makes the big-endian order the
            // packet uses on a little-endian host.
            Array.Reverse(bytes);
            return bytes;
        }
    }
}
