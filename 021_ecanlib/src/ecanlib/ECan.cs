/*
 * Wraps one TCP connection to an ECan server: Connect opens it, SendFramesAsync writes frames as
 * one EcanProtocol packet, and ReadPacketAsync gathers a short burst of bytes and parses it into
 * frames. Connect must succeed first, since both other methods use the stream it sets. A caught
 * exception in any method is logged to the console, disposes the stream and client and clears the
 * stream, so Connect must be called again.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ecanlib
{
    public class ECan
    {
        private const int FrameSize = EcanProtocol.FrameSize; // 13 bytes
        private const int MaxFramesPerPacket = 25;
        private const int MaxPacketSize = FrameSize * MaxFramesPerPacket; // 325


        private string IP;
        private int port;

        private TcpClient tcpClient = new TcpClient();
        private NetworkStream stream;

        public event DataReceivedEvent DataReceived;
        public delegate void DataReceivedEvent(object sender, List<EcanFrame> data);


        public ECan(string IP, int port)
        {
            this.IP = IP;
            this.port = port;
        }

        public async Task<bool> Connect(CancellationToken cancellationToken)
        {
            try
            {
                // A fresh client is needed on every attempt, since each failure path disposes the
                // previous one.
                tcpClient = new TcpClient();
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The attempt is abandoned after 5 seconds or when the caller's token is
                // cancelled, whichever comes first, and ends in the catch as a failure.
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                await tcpClient.ConnectAsync(IP, port, cts.Token);
                stream = tcpClient.GetStream();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to connect to ECan TCP server: " + ex.Message);
                stream?.Dispose();
                stream = null;
                tcpClient?.Dispose();
                return false;
            }
        }

        public async Task<bool> SendFramesAsync(IReadOnlyList<EcanFrame> frames, CancellationToken cancellationToken)
        {
            try
            {
                // Thrown inside the try, so a call before Connect is caught and returns false
                // rather than propagating.
                if (stream == null)
                    throw new ArgumentNullException(nameof(stream));

                var packet = EcanProtocol.BuildPacket(frames);
                await stream.WriteAsync(packet, cancellationToken);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("SendFramesAsync error. Error: " + ex.Message);
                stream?.Dispose();
                stream = null;
                tcpClient?.Dispose();
                return false;
            }
        }

        public async Task<List<EcanFrame>?> ReadPacketAsync(CancellationToken cancellationToken)
        {
            // This check is outside the try, so calling before Connect throws to the caller
            // instead of returning null.
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // 1313 bytes is exactly 101 frames, so topping up a partial frame after stopping at
            // 1300 bytes or more never runs past the end.
            var buffer = new byte[1313];

            try
            {
                await stream.FlushAsync();
                // Read initial chunk
                int bytesReceived = await stream.ReadAsync(buffer, cancellationToken);
                // A zero-byte read means the peer closed the connection; an empty list is
                // returned, not null.
                if (bytesReceived == 0)
                    return new List<EcanFrame>();

                int totalBytesReceived = bytesReceived;

                // Handle overflow / flush
                if (totalBytesReceived > 1300)
                {
                    await stream.FlushAsync();
                }

                // If more data is available, continue reading (max batch)
                while (true)
                {
                    // The pause gives more bytes time to arrive; the batch ends when none are
                    // waiting after it or 1300 bytes are held, and cancelling here is caught like
                    // any error.
                    await Task.Delay(2, cancellationToken);
                    if (!stream.DataAvailable || totalBytesReceived >= 1300)
                        break;

                    bytesReceived = await stream.ReadAsync(buffer.AsMemory(totalBytesReceived), cancellationToken);
                    totalBytesReceived += bytesReceived;
                }

                // Read the rest of a partial frame, so no frame is lost and the next read stays aligned
                while (totalBytesReceived % FrameSize != 0)
                {
                    // Example: holding 40 bytes leaves 40 % 13 = 1, so up to 12 more are read to
                    // reach 52, four whole frames.
                    bytesReceived = await stream.ReadAsync(buffer.AsMemory(totalBytesReceived, FrameSize - totalBytesReceived % FrameSize), cancellationToken);
                    // A close mid-frame drops the whole batch, including frames already complete.
                    if (bytesReceived == 0)
                        return new List<EcanFrame>();
                    totalBytesReceived += bytesReceived;
                }

                var frames = new List<EcanFrame>(totalBytesReceived / FrameSize);
                for (int offset = 0; offset < totalBytesReceived; offset += FrameSize)
                {
                    var frame = EcanProtocol.ParseFrame(new ReadOnlySpan<byte>(buffer, offset, FrameSize));
                    // Replaces the local construction time with the UTC time of parsing.
                    frame.Timestamp = DateTime.UtcNow;
                    frames.Add(frame);
                }

                return frames;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ReadPacketAsync error. Error: " + ex.Message);
                stream?.Dispose();
                stream = null;
                tcpClient?.Dispose();
                // Null, unlike the empty list, tells the caller an error closed the connection.
                return null;
            }
        }
    }
}
