// Stand-in for the GuerrillaNtp package (not served by the package registry): a small SNTP client
// with what 007 network calls: NtpClient.Default.QueryAsync() and the clock's UtcNow.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace GuerrillaNtp
{
    public class NtpClient
    {
        public static NtpClient Default { get; } = new NtpClient("pool.ntp.org");

        public string Host { get; }
        public int Port { get; } = 123;
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(1);

        public NtpClient(string host)
        {
            Host = host;
        }

        /// <summary>
        /// Asks the server for its time (SNTP, RFC 4330) and gives the clock with the offset to this machine
        /// </summary>
        public async Task<NtpClock> QueryAsync()
        {
            using var udp = new UdpClient();
            udp.Connect(Host, Port);
            var request = new byte[48];
            request[0] = 0x1B; // version 3, client mode
            var sent = DateTimeOffset.UtcNow;
            await udp.SendAsync(request, request.Length);

            var receive = udp.ReceiveAsync();
            if (await Task.WhenAny(receive, Task.Delay(Timeout)) != receive)
                throw new TimeoutException($"No answer from the NTP server {Host}");
            var received = DateTimeOffset.UtcNow;
            var reply = receive.Result.Buffer;
            if (reply.Length < 48)
                throw new InvalidOperationException("Short NTP reply");

            var serverReceive = ReadTimestamp(reply, 32);
            var serverTransmit = ReadTimestamp(reply, 40);
            var offset = ((serverReceive - sent) + (serverTransmit - received)) / 2;
            return new NtpClock(offset);
        }

        private static DateTimeOffset ReadTimestamp(byte[] data, int index)
        {
            ulong seconds = (uint)(data[index] << 24 | data[index + 1] << 16 | data[index + 2] << 8 | data[index + 3]);
            ulong fraction = (uint)(data[index + 4] << 24 | data[index + 5] << 16 | data[index + 6] << 8 | data[index + 7]);
            var milliseconds = seconds * 1000 + fraction * 1000 / 0x100000000UL;
            return new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero).AddMilliseconds(milliseconds);
        }
    }

    public class NtpClock
    {
        public TimeSpan CorrectionOffset { get; }

        public NtpClock(TimeSpan correctionOffset)
        {
            CorrectionOffset = correctionOffset;
        }

        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow + CorrectionOffset;
    }
}
