/*
 * Tests the TCP client of the CAN gateway, with a local TcpListener standing in for the gateway.
 * Frames sent through ECan are read as raw bytes and compared. A packet built by EcanProtocol is
 * written back in two pieces to check that ReadPacketAsync loses no frame across the split. A
 * refused connection and a frame list that is too long must both be reported as false.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ecanlib;
using Xunit;

namespace Libraries.Tests
{
    public class EcanTests
    {
        [Fact]
        public async Task FramesAreSentAndReadOverTcp()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var ecan = new ECan("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            // The accept is started before Connect so the gateway end of the connection is
            // available once Connect returns.
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(await ecan.Connect(CancellationToken.None));
            using var gateway = await accept;
            var stream = gateway.GetStream();

            var frames = new List<EcanFrame>
            {
                new EcanFrame { IsExtended = true, Id = 0x18FF50E5, Dlc = 2, Data = new byte[] { 0xAA, 0xBB } },
                new EcanFrame { IsRemote = true, Id = 0x123, Dlc = 4 },
            };
            Assert.True(await ecan.SendFramesAsync(frames, CancellationToken.None));
            // The two frames take 26 bytes, 13 each, compared one frame at a time below.
            var sent = new byte[26];
            await stream.ReadExactlyAsync(sent);
            Assert.Equal(new byte[] { 0x82, 0x18, 0xFF, 0x50, 0xE5, 0xAA, 0xBB, 0, 0, 0, 0, 0, 0 }, sent[..13]);
            Assert.Equal(new byte[] { 0x44, 0, 0, 0x01, 0x23, 0, 0, 0, 0, 0, 0, 0, 0 }, sent[13..]);

            // The gateway's bytes arrive split inside the second frame: no frame may be lost.
            byte[] packet = EcanProtocol.BuildPacket(new[]
            {
                new EcanFrame { Id = 0x100, Dlc = 1, Data = new byte[] { 1 } },
                new EcanFrame { Id = 0x200, Dlc = 1, Data = new byte[] { 2 } },
                new EcanFrame { Id = 0x300, Dlc = 1, Data = new byte[] { 3 } },
            });
            // The first 20 bytes hold the first frame and part of the second.
            await stream.WriteAsync(packet.AsMemory(0, 20));
            var read = ecan.ReadPacketAsync(CancellationToken.None);
            // Gives the pending read time to take in the partial bytes before the rest arrives.
            await Task.Delay(100);
            await stream.WriteAsync(packet.AsMemory(20));

            var received = new List<EcanFrame>(await read);
            // One read may return fewer than three frames; a second read must then deliver the
            // rest.
            if (received.Count < 3)
                received.AddRange(await ecan.ReadPacketAsync(CancellationToken.None));
            Assert.Equal(new uint[] { 0x100, 0x200, 0x300 }, received.ConvertAll(f => f.Id));
            Assert.Equal(new byte[] { 3 }, received[2].Data);
        }

        [Fact]
        public async Task FailedConnectOrSendReportsFalse()
        {
            // Starting and stopping a listener yields a port on which nothing listens.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.False(await new ECan("127.0.0.1", closedPort).Connect(CancellationToken.None));

            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var ecan = new ECan("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.True(await ecan.Connect(CancellationToken.None));
            var tooMany = new List<EcanFrame>();
            // One frame more than a packet may carry.
            for (int i = 0; i < EcanProtocol.MaxFramesPerPacket + 1; i++)
                tooMany.Add(new EcanFrame { Id = 1 });
            Assert.False(await ecan.SendFramesAsync(tooMany, CancellationToken.None));
        }
    }
}
