/*
 * Accumulates ASCII bytes from a data connector and cuts them into string packets, which it raises
 * through PacketReceived. In LineEnd mode Add splits on CR or LF and raises the finished packets
 * itself after leaving the lock. In Timeout mode Add only appends and restarts a one-shot timer,
 * and the timer thread raises whatever has accumulated once no data has arrived for timeoutMs.
 * Both paths share outputString, guarded by threadLock, and GetString drains it.
 */
using NLog;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudExport.DataReader.DataPorts
{
    public class AsciiBuffer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public enum LineTerminations
        {
            /// <summary>
            /// Recieved data data returns after timeout
            /// </summary>
            Timeout,
            /// <summary>
            /// Recieved data returns by \n or \r char
            /// </summary>
            LineEnd
        }

        private LineTerminations lineTermination;
        private int timeoutMs = 100;
        /// <summary>
        /// Monitor locks are reentrant, so GetString can take this lock again while Add already
        /// holds it on the same thread.
        /// </summary>
        private volatile object threadLock = new();
        private StringBuilder outputString;
        private Timer timeoutTimer;

        public delegate void PackerReceivedEvent(string packet);
        public event PackerReceivedEvent PacketReceived;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="lineTermination">Uses timeout or \r, \n</param>
        /// <param name="bufferSize">Initial buffer capacity</param>
        /// <param name="timeoutMs">timeout milliseconds</param>
        public AsciiBuffer(LineTerminations lineTermination, int bufferSize, int timeoutMs)
        {
            this.lineTermination = lineTermination;
            this.timeoutMs = timeoutMs;
            outputString = new StringBuilder(bufferSize);
        }

        public void Add(byte[] data)
        {
            List<string> results = new();
            lock (threadLock)
            {
                string newRead = Encoding.ASCII.GetString(data);

                // Capacity is the constructor's bufferSize unless the builder has grown. On
                // overflow the buffered text is dropped, not the new read: with capacity 4096,
                // 4000 buffered chars and 200 arriving, the buffer is cleared and the 200 are then
                // appended.
                if (outputString.Length + newRead.Length > outputString.Capacity)
                {
                    outputString.Clear();
                    logger.Warn("AsciiBuffer: buffer overflow");
                }

                if (lineTermination == LineTerminations.Timeout)
                {
                    outputString.Append(newRead);

                    if (outputString.Length > 0)
                        ResetTimeout();
                }

                else if (lineTermination == LineTerminations.LineEnd)
                {
                    for (int i = 0; i < newRead.Length; i++)
                    {
                        // A CR LF pair yields one packet, because the second terminator finds the
                        // buffer empty and adds nothing. "AB\r\nCD" emits "AB" and leaves "CD"
                        // buffered for the next Add.
                        if (newRead[i] == '\r' || newRead[i] == '\n')
                        {
                            if (outputString.Length > 0)
                            {
                                results.Add(GetString());
                            }
                        }
                        else
                        {
                            outputString.Append(newRead[i]);
                        }
                    }
                }
            }

            // Events fire after the lock is released, so a handler that calls into Add or
            // GetString from another thread is not blocked by this one.
            foreach (string result in results)
            {
                if (!string.IsNullOrEmpty(result))
                {
                    PacketReceived?.Invoke(result);
                }
            }
        }

        private void ResetTimeout()
        {
            // The timer is one-shot, with an Infinite period. Each Add pushes its due time back,
            // so the packet is emitted timeoutMs after the last data arrives.
            if (timeoutTimer == null)
                timeoutTimer = new Timer(TimeoutTimerCallback, null, timeoutMs, Timeout.Infinite);
            else
                timeoutTimer?.Change(timeoutMs, Timeout.Infinite);
        }

        private void TimeoutTimerCallback(object state)
        {
            string result = GetString();

            PacketReceived?.Invoke(result);
        }

        public string GetString()
        {
            string result = "";

            lock (threadLock)
            {
                result = outputString.ToString();
                outputString.Clear();
            }

            return result;
        }
    }
}
