/*
 * Keeps a reconnecting TCP client connection to a configured IP and port, reads bytes on a
 * background loop and raises events for each chunk received. Start launches the worker task, which
 * connects, reads until the peer closes or a read fails, then waits a reconnection delay and tries
 * again until cancelled. Each chunk goes out twice: as text through RawData and as a slice of the
 * shared buffer through DataReceived. StopAsync cancels the worker and awaits it before clearing
 * IsStarted, and RestartAsync relies on that order before calling Start again.
 */
using CloudExport.Common.Models.Configuration;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace CloudExport.DataReader.Connectors
{
    public class TcpConnector : DataConnector
    {
        private CancellationTokenSource workerCts;
        private Task worker;
        private TcpClient tcpClient;
        /// <summary>
        /// One 1000-byte buffer is reused for every read, so slices passed to DataReceived are
        /// overwritten by the next read and handlers must copy what they keep.
        /// </summary>
        private Memory<byte> buffer = new byte[1000];
        private IEthernetPortSettings tcpPortSettings;
        private string IP => tcpPortSettings.IP;
        private int Port => tcpPortSettings.Port;

        public override event DataReceivedEvent DataReceived;
        public override event ConnectedEvent Connected;
        public override event RawDataEvent RawData;

        public TcpConnector(PortConfig_Base port_config)
        {
            // The cast throws if the config does not implement IEthernetPortSettings.
            tcpPortSettings = (IEthernetPortSettings)port_config;
            ReceiveTimeoutSec = port_config.ReceiveTimeoutSec;
        }

        protected override string LoggerPrefix => $"{IP}:{Port}: ";
        private int ReceiveTimeoutSec { get; init; }

        public override string ConnectionInfo => $"{IP}:{Port}: ";
        public override bool IsStarted { get; protected set; }
        /// <summary>
        /// The setter ignores its value, so the state always comes from IsStarted and the current
        /// client.
        /// </summary>
        public override bool IsConnected { get => IsStarted && tcpClient?.Connected == true; protected set { } }

        public override void Start()
        {
            // Repeated Start calls do nothing while IsStarted is true, which lasts until StopAsync
            // has awaited the worker.
            if (!IsStarted)
            {
                IsStarted = true;
                workerCts = new CancellationTokenSource();
                worker = Task.Run(() => WorkerTask(workerCts));
            }
        }

        private async Task WorkerTask(CancellationTokenSource workerCts)
        {
            while (!workerCts.IsCancellationRequested)
            {
                // A new client is made for each connection attempt and stored in the field, so
                // IsConnected and SendAsync see the current one; it is disposed after the
                // reconnection delay.
                using (tcpClient = new TcpClient())
                {
                    if (await ConnectAsync(tcpClient))
                    {
                        int bytesReceived = 0;
                        // A result of -1 ends this connection (peer closed, timeout or error); 0
                        // means the client is not connected and leads to a one-second wait before
                        // reading again.
                        while (bytesReceived != -1 && !workerCts.IsCancellationRequested)
                        {
                            bytesReceived = await ReadDataAsync(tcpClient, workerCts.Token);
                            if (bytesReceived > 0)
                            {
                                // Only the bytes actually read are used: if 5 arrive, both events
                                // get the first 5 bytes of the buffer.
                                var rawData = Helper.ConvertToAsciiAndHexString(Encoding.UTF8.GetString(buffer.Slice(0, bytesReceived).Span));
                                RawData?.Invoke(this, rawData);
                                DataReceived?.Invoke(this, buffer.Slice(0, bytesReceived));
                            }
                            else
                                await Helper.Delay(TimeSpan.FromSeconds(1), workerCts.Token);
                        }
                    }

                    // The wait is skipped once cancelled so stopping is not held up.
                    if (!workerCts.IsCancellationRequested)
                        await Helper.Delay(GetReconnectionDelay(), workerCts.Token);
                }
            }

            Debug.WriteLine("WorkerTask exited");
        }

        private async Task<bool> ConnectAsync(TcpClient tcpClient)
        {
            try
            {
                logger.Info(LoggerPrefix + "Connecting");
                Debug.WriteLine(LoggerPrefix + "Connecting");
                await tcpClient.ConnectAsync(IP, Port);
                if (tcpClient.Connected)
                {
                    Connected?.Invoke(this);
                    logger.Info(LoggerPrefix + "Connected");
                    Debug.WriteLine(LoggerPrefix + "Connected");
                }
                else
                {
                    Debug.WriteLine(LoggerPrefix + "Cannot connect");
                }

                return tcpClient.Connected;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LoggerPrefix + "Connect error");
                Debug.WriteLine(LoggerPrefix + "Connect error " + ex.Message);
                // A failed connect returns false and the worker goes on to the reconnection delay.
                return false;
            }
        }

        private async Task<int> ReadDataAsync(TcpClient tcpClient, CancellationToken token)
        {
            try
            {
                if (tcpClient?.Connected == true)
                {
                    var stream = tcpClient.GetStream();
                    // The linked source lets either stopping or the receive timeout cancel the
                    // read; with ReceiveTimeoutSec of 30, a read with no data for 30 seconds is
                    // cancelled, caught below and returns -1, so the worker reconnects.
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    if (this.ReceiveTimeoutSec > 0)
                        timeoutCts.CancelAfter(TimeSpan.FromSeconds(this.ReceiveTimeoutSec));

                    var read = await stream.ReadAsync(buffer, timeoutCts.Token);
                    // ReadAsync returns 0 when the peer closes the connection, which is mapped to
                    // -1.
                    return read > 0 ? read : -1;
                }

                return 0;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(LoggerPrefix + "ReadDataAsync error " + ex.Message);
                return -1;
            }
        }

        public override void Stop()
        {
            // Returns before stopping finishes; callers that need completion should await
            // StopAsync.
            Task.Run(() => StopAsync());
        }
        public async Task StopAsync()
        {
            workerCts?.Cancel();
            if (worker != null)
            {
                await worker;
            }
            IsStarted = false;
        }

        public override void Restart()
        {
            Task.Run(() => RestartAsync());
        }

        public async Task RestartAsync()
        {
            await StopAsync();
            // Start now sees IsStarted false and creates a new token source and worker.
            Start();
        }

        /// <summary>
        /// Sends data to TCP client
        /// </summary>
        /// <param name="data">Raw data for sending</param>
        public override void Send(byte[] data)
        {
            // The result of SendAsync is discarded here.
            Task.Run(() => SendAsync(data));
        }

        /// <summary>
        /// Send data to TCP client asynchronously
        /// </summary>
        /// <param name="data">Raw data for sending</param>
        /// <returns>bool - true if data were sent, otherwise false</returns>
        public async Task<bool> SendAsync(byte[] data)
        {
            try
            {
                if (tcpClient?.Connected == true)
                {
                    var stream = tcpClient.GetStream();

                    // Writes only while the worker's client is connected; otherwise, or on an
                    // exception, the method returns false.
                    await stream.WriteAsync(data, 0, data.Length);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(LoggerPrefix + "SendAsync error " + ex.Message);
            }

            return false;
        }

    }
}
