using System;

namespace RingBuffer
{
    public class FIFOBuffer
    {
        private byte[] buffer;
        private int readPointer = 0;
        private int writePointer = 0;
        private int bufferSize = 0;

        public FIFOBuffer(int bufferSize)
        {
            this.bufferSize = bufferSize;
            this.buffer = new byte[bufferSize];
        }
        public int Count
        {
            get
            {
                // Occupied bytes between the read and write pointers, allowing for wrap-around:
                // with size 8, read at 6 and write at 2, the result is 8 - (6 - 2) = 4.
                if(writePointer >= readPointer)
                    return writePointer - readPointer;
                else
                    return bufferSize - (readPointer - writePointer);
            }
        }
        public void Clear()
        {
            readPointer = 0;
            writePointer = 0;
            // Resetting both pointers to 0 already makes Count zero; the new array also zeroes the
            // bytes that ShowByte can still reach.
            buffer = new byte[bufferSize];
        }

        public byte ShowByte(int offset)
        {
            int offsetPointer = 0;
            // Peeks without moving the read pointer and wraps at most once: with size 8, read at 6
            // and offset 3, the index is 9 - 8 = 1.
            if(readPointer + offset < bufferSize)
                offsetPointer = readPointer + offset;
            else
                offsetPointer = (readPointer + offset) - bufferSize;
            return buffer[offsetPointer];
        }

        public byte ReadByte()
        {
            if(Count > 0)
            {
                byte result = buffer[readPointer];
                IncrementReadPointer();
                return result;
            }
            else
            {
                throw new NotImplementedException("Buffer is empty.");
            }
        }

        public byte[] ReadBytes(int count)
        {
            byte[] result = new byte[count];
            for(int i=0; i<count; i++)
            {
                // Count and count - i both drop by one per byte read, so this can only fail at i =
                // 0, and then nothing is consumed.
                if(Count >= count - i)
                {
                    byte b = buffer[readPointer];
                    IncrementReadPointer();
                    result[i] = b;
                }
                else
                {
                    throw new NotImplementedException("Buffer is empty.");
                }
            }
            return result;
        }

        public void WriteByte(byte bt)
        {
            // One slot always stays empty so that equal pointers mean empty rather than full,
            // which limits capacity to bufferSize - 1.
            if(Count < bufferSize - 1)
            {
                buffer[writePointer] = bt;
                IncrementWritePointer();
            }
            else
            {
                throw new NotImplementedException("Buffer is full.");
            }
        }
        
        public void WriteBytes(byte[] bts)
        {
            foreach(byte b in bts)
                WriteByte(b);
        }

        /// <summary>
        /// Wraps from the last index back to 0.
        /// </summary>
        void IncrementReadPointer()
        {
            if(readPointer < bufferSize - 1)
                readPointer++;
            else
                readPointer = 0;
        }

        void IncrementWritePointer()
        {
            if(writePointer < bufferSize - 1)
                writePointer++;
            else
                writePointer = 0;
        }
    }
}
