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
            Assert.Equal(3, buffer.ShowByte(1));
            Assert.Equal(new byte[] { 2, 3, 4 }, buffer.ReadBytes(3));
            Assert.Equal(0, buffer.Count);
        }
    }
}
