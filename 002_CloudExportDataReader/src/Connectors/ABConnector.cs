/*
 * Polls PLC tags through libplctag over the ab_eip protocol and publishes their values as one byte
 * block per cycle. Start launches a background worker that builds one Tag per tag channel, raises
 * Connected, then repeatedly reads every tag, copies each buffer into a block at a fixed offset,
 * and raises RawData (as hex) and DataReceived. A failed read ends the cycle and the connection.
 * The worker then waits the base class's growing reconnection delay and rebuilds all tags. The tag
 * list, the total data length and the worker's token source are shared by initialization, reading
 * and StopAsync.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Models.Configuration;

using libplctag;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using NLog;

namespace CloudExport.DataReader.Connectors
{
    public class ABConnector : DataConnector
    {
        /// <summary>
        /// Token source of the current worker. ReadTagAsync links each attempt's timeout to it, so
        /// it must be set before any read.
        /// </summary>
        CancellationTokenSource? workerCts;
        Task? worker;

        public override event DataReceivedEvent? DataReceived;
        public override event ConnectedEvent? Connected;
        public override event RawDataEvent? RawData;

        PortConfig_AB PortConfig { get; init; }

        public override string ConnectionInfo => $"AB PLC {PortConfig.IP}: ";
        public override bool IsStarted { get; protected set; }
        public override bool IsConnected { get; protected set; }

        /// <summary>
        /// One Tag per channel of the tag data type, in channel order. That order fixes each tag's
        /// byte offset in the published block.
        /// </summary>
        List<Tag> tags = new List<Tag>();

        /// <summary>
        /// Sum of the element sizes of all tags, and so the length of every published block.
        /// </summary>
        int dataLength = 0;

        protected override string LoggerPrefix => $"AB PLC {PortConfig.IP}: ";

        /// <summary>
        /// The explicit cast throws InvalidCastException if the configuration is not PortConfig_AB.
        /// </summary>
        public ABConnector(PortConfig_Base port_config)
        {
            PortConfig = (PortConfig_AB)port_config;
        }
        /// <summary>
        /// Disposes the tags of the previous connection, then creates and initializes tags one by
        /// one. Returns false on cancellation, on a tag that fails to initialize, or on any
        /// exception. Channels of other data types are skipped and add no bytes. Example: an Int16
        /// channel plus a Float64 channel gives dataLength 2 + 8 = 10.
        /// </summary>
        async Task<bool> InitializeTagsAsync(CancellationToken ctToken)
        {
            logger.Info($"{LoggerPrefix}Connecting");
            System.Diagnostics.Debug.WriteLine($"{LoggerPrefix}Connecting");
            foreach (var oldTag in tags)
            {
                oldTag.Dispose();
            }
            tags.Clear();
            dataLength = 0;

            foreach (ChannelConfig_AB channel in PortConfig.ChannelList)
            {
                if (ctToken.IsCancellationRequested) return false;

                try
                {
                    if (channel.DataType == ChannelDataTypes.Tag)
                    {
                        int length = GetLength(channel.TagDataType);
                        Tag tag = new Tag()
                        {
                            Name = channel.Tag,
                            Gateway = PortConfig.IP,
                            Path = PortConfig.PlcPath,
                            PlcType = PortConfig.PlcType,
                            Protocol = libplctag.Protocol.ab_eip,
                            ElementSize = length,
                            Timeout = TimeSpan.FromMilliseconds(PortConfig.ResponseTimeoutMSec),
                        };
                        // The tag is listed before it is initialized, so a tag that fails still
                        // gets disposed on the next call or in StopAsync.
                        tags.Add(tag);
                        dataLength += length;
                        await tag.InitializeAsync(ctToken);
                        if (ctToken.IsCancellationRequested) return false;
                        if (!tag.IsInitialized)
                        {
                            logger.Error($"{LoggerPrefix}Cannot initialize tag: {tag.Name}");
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"{LoggerPrefix}InitializeTagsAsync error");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Only the first call while stopped creates a worker. Later calls leave the running worker
        /// alone.
        /// </summary>
        public override void Start()
        {
            if (!IsStarted)
            {
                IsStarted = true;
                workerCts = new CancellationTokenSource();
                worker = Task.Run(() => WorkerTask(workerCts));
            }
            IsStarted = true;
        }
        private async Task WorkerTask(CancellationTokenSource workerCts)
        {
            while (!workerCts.IsCancellationRequested)
            {
                try
                {
                    try
                    {
                        System.Diagnostics.Debug.WriteLine($"{LoggerPrefix}Connecting");
                        logger.Info($"{LoggerPrefix}Connecting");

                        if (await InitializeTagsAsync(workerCts.Token))
                        {
                            logger.Info($"{LoggerPrefix}Connected");
                            System.Diagnostics.Debug.WriteLine($"{LoggerPrefix}Connected");
                            Connected?.Invoke(this);
                            IsConnected = true;

                            // Leaves the loop on cancellation or when a read in this cycle fails
                            // and clears IsConnected.
                            while (!workerCts.IsCancellationRequested && IsConnected)
                            {
                                // A fresh zeroed block each cycle. A tag whose buffer length does
                                // not match its element size leaves its slot zero.
                                Memory<byte> data = new Memory<byte>(new byte[dataLength]);
                                int position = 0;
                                foreach (Tag tag in tags)
                                {
                                    if (workerCts.IsCancellationRequested) return;

                                    if (await ReadTagAsync(tag, PortConfig.Repetitions))
                                    {
                                        byte[] d = tag.GetBuffer();
                                        if (d.Length == tag.ElementSize)
                                        {
                                            d.CopyTo(data.Slice(position, d.Length).Span);
                                        }
                                        else
                                        {
                                            logger.Error($"{LoggerPrefix}ReadTagAsync error. Tag: " + tag.Name + ". Read tag buffer length doesn't match element size.");
                                        }
                                    }
                                    else
                                    {
                                        logger.Error($"{LoggerPrefix}ReadTagAsync error. Tag: " + tag.Name);
                                        System.Diagnostics.Debug.WriteLine($"{LoggerPrefix}ReadTagAsync error. Tag: " + tag.Name);
                                        IsConnected = false;
                                    }
                                    // The offset advances even after a failed or mismatched read,
                                    // so every tag keeps the same position in the block.
                                    position += tag.ElementSize ?? 0;
                                }
                                // A failed read discards the whole cycle's block instead of
                                // publishing partial data.
                                if (!IsConnected) break;
                                string rawData = Helper.ConvertToHexString(data.Span) + Environment.NewLine;
                                RawData?.Invoke(this, rawData);
                                DataReceived?.Invoke(this, data);
                                await Helper.Delay(TimeSpan.FromMilliseconds(PortConfig.ReadingIntervalMSec), workerCts.Token); // worker delay
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"{LoggerPrefix}WorkerTask error");
                        System.Diagnostics.Debug.WriteLine($"{LoggerPrefix}WorkerTask error " + ex.Message);
                    }
                }
                finally
                {
                    // Runs after every connection attempt, whether it failed or ended.
                    // GetReconnectionDelay doubles the wait each time until a successful Connected
                    // resets it.
                    await Helper.Delay(GetReconnectionDelay(), workerCts.Token); // wait for reconnect delay
                }
            }
        }
        /// <summary>
        /// Makes up to repetitions + 1 attempts, so the default 10 gives 11 attempts. Each attempt
        /// is bounded by ResponseTimeoutMSec through a token linked to the worker. A timeout
        /// retries silently, and other exceptions are logged as warnings before retrying. Returns
        /// true on the first successful read.
        /// </summary>
        private async Task<bool> ReadTagAsync(Tag tag, int repetitions = 10)
        {
            try
            {
                for (int i = 0; i < repetitions + 1; i++)
                {
                    try
                    {
                        using var readTagCts = CancellationTokenSource.CreateLinkedTokenSource(workerCts!.Token);
                        readTagCts.CancelAfter(PortConfig.ResponseTimeoutMSec);
                        await tag.ReadAsync(readTagCts.Token);
                        return true;
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, $"{LoggerPrefix}ReadTag '{tag.Name}' error. Repetition:{i}");
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LoggerPrefix}WorkerTask error");
                System.Diagnostics.Debug.WriteLine($"{LoggerPrefix}WorkerTask error " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Fire-and-forget: returns before the worker has finished.
        /// </summary>
        public override void Stop()
        {
            Task.Run(() => StopAsync());
        }
        /// <summary>
        /// Cancels the worker, waits for it to exit, then disposes the tags. IsStarted turns false
        /// only after the worker is gone.
        /// </summary>
        public async Task StopAsync()
        {
            workerCts?.Cancel();
            if (worker != null)
            {
                await worker;
            }

            foreach (var tag in tags)
            {
                tag.Dispose();
            }

            IsStarted = false;
        }
        public override void Restart()
        {
            Task.Run(() => RestartAsync());
        }
        /// <summary>
        /// Awaiting StopAsync first makes IsStarted false, so Start creates a new worker.
        /// </summary>
        public async Task RestartAsync()
        {
            await StopAsync();
            Start();
        }
        public override void Send(byte[] data)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Gives the byte size of one element of each type. Unlisted types throw
        /// NotSupportedException, which InitializeTagsAsync catches and reports as a failed
        /// connection.
        /// </summary>
        public static int GetLength(AbTagDataTypes dataType)
        {
            return dataType switch
            {
                AbTagDataTypes.Bool => 1,
                AbTagDataTypes.SInt8 => 1,
                AbTagDataTypes.Int16 => 2,
                AbTagDataTypes.UInt16 => 2,
                AbTagDataTypes.Int32 => 4,
                AbTagDataTypes.UInt32 => 4,
                AbTagDataTypes.Int64 => 8,
                AbTagDataTypes.UInt64 => 8,
                AbTagDataTypes.Float32 => 4,
                AbTagDataTypes.Float64 => 8,
                _ => throw new NotSupportedException()
            };
        }
    }
}
