/*
 * Fixed-size circular byte queue: writes go in at writePointer, reads come out at readPointer, and
 * both wrap to zero at the end of the array. Count works out the fill level from the gap between
 * the two pointers. One slot is always kept free, so equal pointers can only mean empty, never
 * full. showByte lets a caller peek ahead without consuming anything.
 */
using System;

namespace PLCComm
{
    /// <summary>
    /// First-in first-out buffer.
    /// </summary>
    public class FifoBuffer
    {
        /// <summary>
        /// Backing array, replaced by Clear; its length always equals bufferSize.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// Index of the next byte to read; only ReadByte and ReadBytes advance it.
        /// </summary>
        private int readPointer = 0;
        private int writePointer = 0;
        /// <summary>
        /// Array length. Because one slot stays free, the buffer holds at most bufferSize - 1
        /// bytes.
        /// </summary>
        private int bufferSize = 0;

        #region Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="FifoBuffer"/> class.
        /// </summary>
        /// <param name="bufferSize">Size of the buffer.</param>
        public FifoBuffer(int bufferSize)
        {
            this.bufferSize = bufferSize;
            this.buffer = new byte[bufferSize];
        }

        /// <summary>
        /// Gets number of bytes in buffer.
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            // When the write index has wrapped behind the read index, the data spans the array
            // end. For example, with size 8, read at 6 and write at 2, the count is 8 - (6 - 2) =
            // 4 bytes, held in slots 6, 7, 0 and 1.
            if (writePointer >= readPointer)
                return writePointer - readPointer;
            else
                return bufferSize - (readPointer - writePointer);
        }

        /// <summary>
        /// Clears buffer and creates new buffer same size as before.
        /// </summary>
        public void Clear()
        {
            readPointer = 0;
            writePointer = 0;
            buffer = new byte[bufferSize];
        }

        public byte showByte(int offset)
        {
            int tmp = 0;
            // Wraps the peek position past the array end. With size 8, read at 6 and offset 3,
            // slot 1 is read. The caller must keep offset below Count() to get a queued byte.
            if (readPointer + offset < bufferSize)
                tmp = readPointer + offset;
            else
                tmp = readPointer + offset - bufferSize;
             
            return buffer[tmp];
        }

        /// <summary>
        /// Reads byte from buffer. Exception is thrown if buffer is empty.
        /// </summary>
        /// <returns></returns>
        public byte ReadByte()
        {
            // The emptiness check comes before the read, so an empty buffer throws without moving
            // readPointer.
            if (Count() > 0)
            {
                byte b = buffer[readPointer];
                IncrementReadPointer();
                return b;
            }
            else
            {
                throw new NotImplementedException("Buffer is empty.");
            }
        }

        /// <summary>
        /// Reads bytes from buffer. Exception is thrown if buffer is empty.
        /// </summary>
        /// <param name="count">Number of bytes to read.</param>
        /// <returns></returns>
        public byte[] ReadBytes(int count)
        {
            // If fewer than count bytes are queued, the loop throws before it consumes any of them.
            byte[] bts = new byte[count];
            for (int i = 0; i < count; i++)
            {
                if (Count() >= count - i)
                {
                    byte b = buffer[readPointer];
                    IncrementReadPointer();
                    bts[i] = b;
                }
                else
                {
                    throw new NotImplementedException("Buffer is empty.");
                }
            }
            return bts;
        }

        /// <summary>
        /// Writes byte to buffer. Exception is thrown if buffer is full.
        /// </summary>
        /// <param name="bt">Byte to write to buffer.</param>
        public void WriteByte(byte bt)
        {
            // Refuses the write once bufferSize - 1 bytes are queued. For example, a size-8 buffer
            // accepts 7 bytes and throws on the 8th. This keeps write from catching up to read,
            // which Count would report as empty.
            if (Count() < bufferSize - 1)
            {
                buffer[writePointer] = bt;
                IncrementWritePointer();
            }
            else
            {
                throw new NotImplementedException("Buffer is full.");
            }
        }

        /// <summary>
        /// Wraps from the last index back to 0, so the pointer always stays in 0..bufferSize-1.
        /// </summary>
        private void IncrementReadPointer()
        {
            if (readPointer < bufferSize - 1)
                readPointer++;
            else
                readPointer = 0;
        }

        private void IncrementWritePointer()
        {
            if (writePointer < bufferSize - 1)
                writePointer++;
            else
                writePointer = 0;
        }
        #endregion
    }
}
