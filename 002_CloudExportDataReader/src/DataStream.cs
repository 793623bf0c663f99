/*
 * Serves one data-port job's live channel values over TCP. A listener accepts up to ten clients,
 * and a one-second timer sends each connected client one CRLF-terminated text line holding a
 * timestamp and all channel values. Init only subscribes to the job's started and stopped events;
 * the listener and timer begin when the job reports started and is ready. Stop tears them down and
 * drops all clients. The client list is shared by the listener task, the timer and Stop, and every
 * change to it is made under a lock on the list.
 */
using CloudExport.Common.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace CloudExport.DataReader
{
    public class DataStream
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly DataStreamSettings dataStreamSettings;

        /// <summary>
        /// The job whose units supply the streamed values; its JobStarted and JobStopped events
        /// drive Start and Stop.
        /// </summary>
        private readonly DataPortsJob dataPortsJob;

        private Timer sendTimer;
        /// <summary>
        /// Locked on the list itself, while sendLock separately keeps timer ticks from overlapping.
        /// </summary>
        private List<TcpClient> tcpClients = new();
        private readonly object sendLock = new();

        private TcpListener tcpListener;

        private CancellationTokenSource cancelTokenSource;

        public bool IsStarted { get; private set; } = false;
        /// <summary>
        /// Put in front of log messages; while it is null, interpolation inserts nothing.
        /// </summary>
        public string LogPrefix { get; set; }

        public DataStream(DataStreamSettings dataStreamSettings, DataPortsJob dataPortsJob)
        {
            this.dataStreamSettings = dataStreamSettings;
            this.dataPortsJob = dataPortsJob;

            //Create Listener
            tcpListener = new TcpListener(IPAddress.Any, dataStreamSettings.Port);
        }

        public void Init()
        {
            // Init only subscribes; if the job is already running when Init is called, nothing
            // starts until the next JobStarted.
            dataPortsJob.JobStarted += DataPortsJob_JobStarted;
            dataPortsJob.JobStopped += DataPortsJob_JobStopped;
        }

        private void DataPortsJob_JobStarted(object sender)
        {
            // Starts only when not yet started and the job reports ready; later start events are
            // ignored while started.
            if (!IsStarted && dataPortsJob.IsReady) Start();
        }

        private void DataPortsJob_JobStopped(object sender)
        {
            if (IsStarted) Stop();
        }

        private void Start()
        {
            // Set before the listener and timer exist, so DataPortsJob_JobStarted ignores further
            // events from this point.
            IsStarted = true;
            
            //Start Listener
            cancelTokenSource = new CancellationTokenSource();
            cancelTokenSource.Token.ThrowIfCancellationRequested();
            // Each start gets a fresh token source, so Stop's cancel ends only this listener loop
            // and not a later one.
            Task.Run(() => StartListenerAsync(cancelTokenSource.Token));

            //Timer
            sendTimer = new Timer(1_000);
            sendTimer.Elapsed += SendTimer_Elapsed;
            sendTimer.Start();
        }

        public void Stop()
        {
            // Stopping the listener and cancelling the token end the accept loop. Clients are
            // closed and cleared under the list lock, so the timer's next snapshot is empty.
            tcpListener.Stop();
            sendTimer?.Dispose();
            cancelTokenSource?.Cancel();
            lock (tcpClients)
            {
                foreach (var tcpClient in tcpClients) tcpClient.Close();
                tcpClients.Clear();
            }
            IsStarted = false;
        }

        /// <summary>
        /// Listener for new TCP/IP connections
        /// </summary>
        private async void StartListenerAsync(CancellationToken token)
        {
            try
            {
                tcpListener.Start();
                logger.Info($"{LogPrefix}Start TCP Listener on port {dataStreamSettings.Port}.");
                while (!token.IsCancellationRequested)
                {
                    // On cancellation this throws OperationCanceledException, which is caught
                    // below and ends the loop quietly.
                    var client = await tcpListener.AcceptTcpClientAsync(token);
                    if (client != null)
                    {
                        if (!tcpClients.Contains(client))
                        {
                            var socket = client.Client;
                            var endPoint = socket.RemoteEndPoint as IPEndPoint;

                            lock (tcpClients)
                            {
                                // From the eleventh connection on, each new client is closed at
                                // once and logged.
                                if(tcpClients.Count < 10)
                                {
                                    tcpClients.Add(client);
                                    logger.Info($"{LogPrefix}DataStream. {endPoint?.Address}:{endPoint?.Port} connected.");
                                }
                                else
                                {
                                    logger.Info($"{LogPrefix}DataStream. {endPoint?.Address}:{endPoint?.Port} disconnected. Max connections exceeded");
                                    client.Close();
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) //Logging
            {
                logger.Error(ex, LogPrefix + "DataSender Tcp Listener error. ");
            }
        }

        /// <summary>
        /// Timer for sending measure data to listeners
        /// </summary>
        private void SendTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Nothing is sent while the job is not ready.
            if (!dataPortsJob.IsReady) return;
            var str = GetDataString();

            var data = Encoding.ASCII.GetBytes(str);
            // If the previous tick is still sending, this tick is dropped, not queued.
            if (!Monitor.TryEnter(sendLock)) return;
            try
            {
                TcpClient[] clients;
                // A snapshot taken under the lock lets clients be added while sending. The loop
                // walks the snapshot backwards and removes dead clients from the live list.
                lock (tcpClients) clients = tcpClients.ToArray();
                for (int i = clients.Length - 1; i >= 0; i--)
                {
                    SendData(clients[i], data, out var clientDisconnected);
                    if (clientDisconnected)
                    {
                        clients[i].Close();
                        lock (tcpClients) tcpClients.Remove(clients[i]);
                    }
                }
            }
            finally
            {
                Monitor.Exit(sendLock);
            }
        }

        /// <summary>
        /// Get all channel data values
        /// </summary>
        /// <returns></returns>
        private float[] GetDataArray()
        {
            // All channels are counted first so the array fits exactly. Values follow unit order,
            // then channel order within each unit, and that is the column order of every line.
            var arraySize = 0;
            foreach (var unit in dataPortsJob.Units)
            {
                arraySize += unit.Channels.Count;
            }

            var dataArray = new float[arraySize];

            var i = 0;
            foreach (var unit in dataPortsJob.Units)
            {
                foreach (var channel in unit.Channels)
                {
                    dataArray[i++] = channel.GetValue(false);
                }
            }

            return dataArray;
        }

        /// <summary>
        /// Get all channel data values and concatenate to string
        /// </summary>
        private string GetDataString()
        {
            var dataStr = new StringBuilder();

            var timeNow = DateTime.Now;
            // Any [sep] in DateTimeFormat is replaced with the data separator before local time is
            // formatted with the invariant culture. Each line is the timestamp, the separator, the
            // joined channel values, then CR LF.
            dataStr.Append(timeNow.ToString(dataStreamSettings.DateTimeFormat.Replace("[sep]", dataStreamSettings.DataSeparator), CultureInfo.InvariantCulture));
            dataStr.Append(dataStreamSettings.DataSeparator);
            dataStr.Append(Helper.DataArrayToString(GetDataArray(), dataStreamSettings.DataSeparator, dataStreamSettings.DecimalSeparator, dataStreamSettings.Rounding));
            dataStr.Append('\r');
            dataStr.Append('\n');

            return dataStr.ToString();
        }

        /// <summary>
        /// Send byte data to TCP/IP Client
        /// </summary>
        private void SendData(TcpClient client, byte[] data, out bool clientDisconnected)
        {
            clientDisconnected = false;

            // A client that already reports not connected is flagged for removal without a write.
            if (!client.Connected)
            {
                clientDisconnected = true;
            }
            else
            {
                try
                {
                    var stream = client.GetStream();
                    stream.Write(data, 0, data.Length);
                }
                catch
                {
                    // After a failed write the client is dropped only if its socket reports not
                    // connected; otherwise it stays and is tried again on the next tick.
                    var socket = client.Client;
                    clientDisconnected = !socket.Connected;
                }
            }
        }
    }
}
