/*
 * Stand-in for the GuerrillaNtp package (not served by the registry): only the members that
 * 007 network calls. NtpClient.Default makes a real SNTP (RFC 4330) query over UDP to the server
 * named by the NTP_SERVER environment variable ("host" or "host:port", default pool.ntp.org:123).
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace GuerrillaNtp
{
    public class NtpClient
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly string host;
        private readonly int port;

        public NtpClient(string host, int port = 123)
        {
            this.host = host;
            this.port = port;
        }

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(3);

        public static NtpClient Default
        {
            get
            {
                string server = Environment.GetEnvironmentVariable("NTP_SERVER");
                if (string.IsNullOrWhiteSpace(server))
                    server = "pool.ntp.org";
                int colon = server.LastIndexOf(':');
                return colon > 0 ? new NtpClient(server[..colon], int.Parse(server[(colon + 1)..])) : new NtpClient(server);
            }
        }

        public async Task<NtpClock> QueryAsync(CancellationToken cancellationToken = default)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(Timeout);
            using var udp = new UdpClient();
            udp.Connect(host, port);

            var request = new byte[48];
            request[0] = 0x1B; // LI 0, version 3, mode 3 (client)
            DateTime t1 = DateTime.UtcNow;
            WriteTimestamp(request, 40, t1);
            await udp.SendAsync(request, cts.Token);

            var result = await udp.ReceiveAsync(cts.Token);
            DateTime t4 = DateTime.UtcNow;
            byte[] reply = result.Buffer;
            if (reply.Length < 48 || (reply[0] & 0x07) != 4)
                throw new NtpException("Not an SNTP server reply.");
            if (ReadTimestamp(reply, 24) != ReadTimestamp(request, 40))
                throw new NtpException("SNTP reply does not answer this request.");

            DateTime t2 = ReadTimestamp(reply, 32);
            DateTime t3 = ReadTimestamp(reply, 40);
            return new NtpClock(TimeSpan.FromTicks(((t2 - t1) + (t3 - t4)).Ticks / 2));
        }

        private static void WriteTimestamp(byte[] buffer, int offset, DateTime time)
        {
            ulong ticks = (ulong)(time - Epoch).Ticks;
            ulong seconds = ticks / TimeSpan.TicksPerSecond;
            ulong fraction = (ticks % TimeSpan.TicksPerSecond << 32) / TimeSpan.TicksPerSecond;
            ulong value = seconds << 32 | fraction;
            for (int i = 7; i >= 0; i--, value >>= 8)
                buffer[offset + i] = (byte)value;
        }

        private static DateTime ReadTimestamp(byte[] buffer, int offset)
        {
            ulong value = 0;
            for (int i = 0; i < 8; i++)
                value = value << 8 | buffer[offset + i];
            ulong ticks = (value >> 32) * TimeSpan.TicksPerSecond + ((value & 0xFFFFFFFF) * TimeSpan.TicksPerSecond >> 32);
            return Epoch.AddTicks((long)ticks);
        }
    }

    public class NtpClock
    {
        public NtpClock(TimeSpan correctionOffset)
        {
            CorrectionOffset = correctionOffset;
        }

        /// <summary>Difference between the server's clock and this machine's clock.</summary>
        public TimeSpan CorrectionOffset { get; }

        /// <summary>This machine's clock corrected by the server's offset.</summary>
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow + CorrectionOffset;
    }

    public class NtpException : Exception
    {
        public NtpException(string message) : base(message) { }
    }
}
