/*
 * Samples the device's analog, discrete, counter and work-hour inputs through miviRa and publishes
 * one record per sampling pass. Start runs a worker that initialises IO and raises Connected, then
 * reads all channels about once per wall-clock second, checking every 100 ms. Each pass stores one
 * little-endian 64-bit value per channel in channel-list order. The values go out as bytes through
 * DataReceived and as semicolon-separated text through RawData. Counter rates keep state per input
 * between passes, and work hours persist as second counts in one file per input.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Models.Configuration;
using NLog;
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudExport.DataReader.Connectors
{
    public class OwaIOsConnector : DataConnector
    {
        private PortConfig_OwaIOs portSettings;

        private mivira.MiviRa miviRa;

        private CancellationTokenSource? workerCts;
        private Task? worker;

        public override string ConnectionInfo => "OwaIO: ";

        public override bool IsStarted { get; protected set; }

        public override bool IsConnected { get; protected set; }

        protected override string LoggerPrefix => "OwaIO: ";

        public override event DataReceivedEvent? DataReceived;
        public override event ConnectedEvent? Connected;
        public override event RawDataEvent? RawData;

        /// <summary>
        /// These hold, per input number, the last interrupt count and when it was read. CounterHigh
        /// turns their difference into a rate, and an input read for the first time has no entry.
        /// </summary>
        private Dictionary<int, long> previousInterruptCount = new();
        private Dictionary<int, DateTime> previousIterruptReadingTimestamp = new();

        public OwaIOsConnector(PortConfig_Base port_config, mivira.MiviRa miviRa)
        {
            portSettings = (PortConfig_OwaIOs)port_config;
            this.miviRa = miviRa;
        }

        public override void Send(byte[] data)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The IsStarted guard keeps repeated calls from starting a second worker.
        /// </summary>
        public override void Start()
        {
            if (!IsStarted)
            {
                IsStarted = true;


                workerCts = new CancellationTokenSource();
                worker = Task.Run(() => WorkerTask(workerCts));
            }
        }

        public override void Stop()
        {
            Task.Run(async () => await StopAsync());
        }

        /// <summary>
        /// Cancels and awaits the worker before clearing IsStarted, so a following Start creates a
        /// fresh one.
        /// </summary>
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
            Task.Run(async () => await RestartAsync());
        }

        public async Task RestartAsync()
        {
            await StopAsync();
            Debug.WriteLine("Start new task");
            Start();
        }


        /// <summary>
        /// Returns false only when miviRa IO initialisation is non-zero. Interrupt-service errors
        /// for counter inputs and folder-creation errors are logged and tolerated, and ReadRetries
        /// is set only after a successful init.
        /// </summary>
        private async Task<bool> InitializeIOAsync()
        {
            var ret = await miviRa.InitializeIOAsync();

            if (ret != 0)
            {
                logger.Error($"{LoggerPrefix}Initializing IO and RTU failed: {ret}");
                return false;
            }

            foreach (ChannelConfig_OwaIO channelConfig in portSettings.ChannelList)
            {
                if (channelConfig.InputType == OwaIOsDataTypes.CounterLow || channelConfig.InputType == OwaIOsDataTypes.CounterHigh)
                {
                    ret = await miviRa.ConfigureInterruptServiceAsync(channelConfig.InputNumber, true);
                    if (ret != 0)
                    {
                        logger.Error($"{LoggerPrefix}ConfigureInterruptService error: Input: {channelConfig.InputNumber}, error: {ret}");
                    }
                }
                if (channelConfig.InputType == OwaIOsDataTypes.WorkhoursRelative)
                {
                    if (!Directory.Exists(portSettings.Folder))
                    {
                        try
                        {
                            Directory.CreateDirectory(portSettings.Folder);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, LoggerPrefix + "Create workhours folder error");
                        }
                    }
                }
            }

            miviRa.ReadRetries = 3;
            return true;
        }

        /// <summary>
        /// Once initialised, the inner loop keeps sampling until cancellation whatever the read
        /// results, so reinitialisation happens only after a failed init. Reading when the UTC
        /// second changes, checked every 100 ms, gives about one pass per second, which the
        /// work-hour count relies on.
        /// </summary>
        private async Task WorkerTask(CancellationTokenSource workerCts)
        {
            while (!workerCts.IsCancellationRequested)
            {
                if (await InitializeIOAsync())
                {
                    IsConnected = true;
                    Connected?.Invoke(this);
                    logger.Info(LoggerPrefix + "Connected");

                    int previousSecond = -1;

                    while (!workerCts.IsCancellationRequested)
                    {
                        if (DateTime.UtcNow.Second != previousSecond)
                        {
                            await ReadDataAsync(workerCts.Token);
                            previousSecond = DateTime.UtcNow.Second;
                        }

                        await Helper.Delay(TimeSpan.FromMilliseconds(100), workerCts.Token);
                    }

                    IsConnected = false;
                    IsStarted = false;
                }

                await Helper.Delay(GetReconnectionDelay(), workerCts.Token);
            }

            Debug.WriteLine("WorkerTask exited");
        }

        /// <summary>
        /// Returns the stored seconds for the input: 0 when its file w{inputNumber} is missing, and
        /// -1 if reading or parsing fails.
        /// </summary>
        private async Task<int> ReadWorkhoursFromFileAsync(int inputNumber, CancellationToken token)
        {
            try
            {
                var filepath = Path.Combine(portSettings.Folder!, $"w{inputNumber}");
                if (File.Exists(filepath))
                {
                    var content = await File.ReadAllTextAsync(filepath, token);
                    return int.Parse(content);
                }
                return 0;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ReadWorkhoursFromFile error");
                return -1;
            }
        }

        /// <summary>
        /// Overwrites the file with the new total; write errors are only logged, so the stored
        /// total then stays at its old value.
        /// </summary>
        private async Task WriteWorkhoursToFileAsync(int inputNumber, int workhoursInSeconds, CancellationToken token)
        {
            try
            {
                var filepath = Path.Combine(portSettings.Folder!, $"w{inputNumber}");

                await File.WriteAllTextAsync(filepath, workhoursInSeconds.ToString(), token);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "WriteWorkhoursToFile error");
            }
        }

        /// <summary>
        /// Each channel has a fixed 8-byte slot starting at i times 8, so three channels give a
        /// 24-byte buffer and RawData text such as "12;1;40;". An input type with no branch throws,
        /// and the catch logs it, so that whole pass raises no events.
        /// </summary>
        private async Task ReadDataAsync(CancellationToken token)
        {
            var rawData = new StringBuilder();
            var dataBuffer = new byte[portSettings.ChannelList.Count * 8];
            try
            {
                for (var i = 0; i < portSettings.ChannelList.Count; i++)
                {
                    var ret = -1L;
                    var channelConfig = (ChannelConfig_OwaIO)portSettings.ChannelList[i];
                    if (channelConfig.InputType == OwaIOsDataTypes.Analog)
                    {
                        ret = await miviRa.ReadAnalogInputAsync(channelConfig.InputNumber);
                    }
                    else if (channelConfig.InputType == OwaIOsDataTypes.Discrete)
                    {
                        ret = await miviRa.ReadDigitalInputAsync(channelConfig.InputNumber);
                    }
                    else if (channelConfig.InputType == OwaIOsDataTypes.CounterLow)
                    {
                        ret = await miviRa.ReadNumberOfInterruptsAsync(channelConfig.InputNumber);
                    }
                    else if (channelConfig.InputType == OwaIOsDataTypes.CounterHigh)
                    {
                        // Gives interrupts per second since the previous reading, rounded; counts
                        // 100 and then 160 one second apart give 60. The first reading, or a zero
                        // or negative time gap, gives 0, and the count and time are stored in
                        // every case.
                        var count = await miviRa.ReadNumberOfInterruptsAsync(channelConfig.InputNumber);

                        if (previousIterruptReadingTimestamp.GetValueOrDefault(channelConfig.InputNumber) != default)
                        {
                            var timeDiff = (DateTime.UtcNow -
                                previousIterruptReadingTimestamp[channelConfig.InputNumber]).TotalSeconds;
                            if (timeDiff > 0)
                            {
                                ret = (long)Math.Round((count - previousInterruptCount[channelConfig.InputNumber]) / timeDiff, 0);
                            }
                            else
                            {
                                ret = 0;
                            }
                        }
                        else
                            ret = 0;

                        previousInterruptCount[channelConfig.InputNumber] = count;
                        previousIterruptReadingTimestamp[channelConfig.InputNumber] = DateTime.UtcNow;
                    }
                    else if (channelConfig.InputType == OwaIOsDataTypes.WorkhoursRelative)
                    {
                        // Every pass that sees the pin high adds one to the stored total, which
                        // then counts seconds of high input. A file read result of -1 is not
                        // incremented and is published as it is.
                        var pinState = await miviRa.ReadDigitalInputAsync(channelConfig.InputNumber) > 0;

                        // read seconds from file
                        var workhoursInSeconds = await ReadWorkhoursFromFileAsync(channelConfig.InputNumber, token);

                        // if pinState increment workhours, unless the file could not be read (-1)
                        if (pinState && workhoursInSeconds >= 0)
                            await WriteWorkhoursToFileAsync(channelConfig.InputNumber, ++workhoursInSeconds, token);

                        ret = workhoursInSeconds;
                    }
                    else
                    {
                        throw new NotImplementedException($"Input type {channelConfig.InputType} is not implemented in OwaIOsConnector");
                    }
                    rawData.Append($"{ret};");
                    BinaryPrimitives.WriteInt64LittleEndian(new Span<byte>(dataBuffer, i * 8, 8), ret);
                    // A negative value is logged, but it is still stored and published like any
                    // other.
                    if (ret < 0)
                    {
                        logger.Error($"{LoggerPrefix}Reading input value error {ret}. Input: {channelConfig.InputType}:{channelConfig.InputNumber}");
                    }
                }
                RawData?.Invoke(this, rawData.ToString());
                DataReceived?.Invoke(this, new Memory<byte>(dataBuffer, 0, portSettings.ChannelList.Count * 8));
            }
            catch (Exception ex)
            {
                logger.Error(ex, LoggerPrefix + "ReadDataAsync error");
                Debug.WriteLine(LoggerPrefix + "ReadDataAsync error " + ex.Message);
            }
        }
    }
}
