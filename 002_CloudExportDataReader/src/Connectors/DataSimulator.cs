/*
 * Simulates a connection without any device. After Start, a one-second timer raises RawData with
 * fixed text and DataReceived with a null array, which converts to an empty Memory<byte>. Stop
 * halts the timer.
 */
using CloudExport.Common.Models.Configuration;

using System;

using System.Timers;


namespace CloudExport.DataReader.Connectors
{
    public class DataSimulator : DataConnector
    {
        public override string ConnectionInfo { get; }
        public override bool IsStarted { get; protected set; }

        public override event DataReceivedEvent? DataReceived;
        public override event ConnectedEvent? Connected;
        public override event RawDataEvent? RawData;

        protected override string LoggerPrefix => $"Sim: ";

        public override bool IsConnected { get; protected set; }

        /// <summary>
        /// A System.Timers.Timer without a SynchronizingObject, so its Elapsed handlers run on
        /// thread-pool threads.
        /// </summary>
        System.Timers.Timer timer1Sec = new System.Timers.Timer(TimeSpan.FromSeconds(1));

        /// <summary>
        /// ConnectionInfo is built from portId alone.
        /// </summary>
        public DataSimulator(string portId, PortConfig_Base port_config)
        {
            ConnectionInfo = $"Simulator {portId}";
            timer1Sec.Elapsed += Timer1Sec_Elapsed;
        }
        private void Timer1Sec_Elapsed(object? sender, ElapsedEventArgs e)
        {
            RawData?.Invoke(this, "New data " + Environment.NewLine);
            DataReceived?.Invoke(this, null);
        }
        /// <summary>
        /// Raises Connected at once, which also resets the base class's reconnection delay.
        /// </summary>
        public override void Start()
        {
            IsStarted = true;
            IsConnected = true;
            timer1Sec.Start();
            Connected?.Invoke(this);
        }
        public override void Restart()
        {
            Stop();
            Start();
        }
        public override void Stop()
        {
            IsStarted = false;
            IsConnected = false;
            timer1Sec.Stop();
        }
        /// <summary>
        /// Sending does nothing here.
        /// </summary>
        public override void Send(byte[] data)
        {

        }
    }
}
