/*
 * Tests the FIFOBuffer byte queue: order across reads and writes, peeking without removal, and
 * exceptions on overfull writes or reads past the stored count.
 */
using System;
using RingBuffer;
using Xunit;

namespace Libraries.Tests
{
    public class RingBufferTests
    {
        [Fact]
        public void WrittenBytesAreReadAndPeekedInOrder()
        {
            var buffer = new FIFOBuffer(4);
            buffer.WriteBytes(new byte[] { 1, 2 });
            buffer.ReadByte();
            buffer.WriteBytes(new byte[] { 3, 4 });
            Assert.Equal(3, buffer.Count);
            // ShowByte(1) peeks one place behind the head; with 2, 3, 4 stored that is 3, and
            // nothing is removed.
            Assert.Equal(3, buffer.ShowByte(1));
            Assert.Equal(new byte[] { 2, 3, 4 }, buffer.ReadBytes(3));
            Assert.Equal(0, buffer.Count);
        }

        [Fact]
        public void FullBufferRefusesWritesAndEmptyBufferRefusesReads()
        {
            var buffer = new FIFOBuffer(3);
            buffer.WriteBytes(new byte[] { 7, 8 });
            // A buffer made with 3 takes only two bytes here, so a third byte is refused.
            Assert.ThrowsAny<Exception>(() => buffer.WriteByte(9));
            Assert.ThrowsAny<Exception>(() => buffer.ReadBytes(3));
            // The failed ReadBytes(3) removed nothing: both bytes are still there in order.
            Assert.Equal(new byte[] { 7, 8 }, buffer.ReadBytes(2));
            Assert.ThrowsAny<Exception>(() => buffer.ReadByte());
            Assert.ThrowsAny<Exception>(() => buffer.ReadBytes(1));
            Assert.Equal(0, buffer.Count);
        }
    }
}
