/*
 * Base for Modbus connectors built on FluentModbus; subclasses supply how the client is created
 * and connected. Start groups the configured channels into read blocks, one contiguous register
 * range per unit ID and function, with a size cap. The worker creates a new client on each
 * connection attempt and polls every block into ushort arrays. It then slices each channel's
 * registers out, applies the configured word and byte swaps, and publishes the bytes in
 * channel-list order along with a hex dump. A failed attempt or read disposes the client and waits
 * the growing reconnection delay before retrying.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Models.Configuration;

using FluentModbus;

using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudExport.DataReader.Connectors;

public abstract class ModbusConnectorBase : DataConnector
{
    /// <summary>
    /// Token source of the current worker, replaced on each Start.
    /// </summary>
    CancellationTokenSource? workerCts;
    Task? worker;

    /// <summary>
    /// Must connect the client held in ModbusClient. Any exception counts as a failed connection.
    /// </summary>
    protected abstract void ModbusClientConnect();
    /// <summary>
    /// Called once per connection attempt, so every attempt starts from a new client.
    /// </summary>
    protected abstract ModbusClient NewModbusClient();

    /// <summary>
    /// Replaced by the worker on each attempt and disposed in its finally block.
    /// </summary>
    public ModbusClient? ModbusClient { get; set; }
    public override event DataReceivedEvent? DataReceived;
    public override event ConnectedEvent? Connected;
    public override event RawDataEvent? RawData;

    public override bool IsStarted { get; protected set; }

    public override bool IsConnected
    {
        get
        {
            return (IsStarted && ModbusClient?.IsConnected == true);
        }
        protected set
        {

        }
    }
    public ModbusEndianness Endianness { get; set; }

    PortConfig_ModbusBase PortConfig { get; init; }

    /// <summary>
    /// Read blocks built by InitializeReadings at Start. ReadData fills them and channel extraction
    /// reads from them, so channel changes take effect only after a restart.
    /// </summary>
    List<Readings> readings = new List<Readings>();

    public ModbusConnectorBase(PortConfig_ModbusBase port_config)
    {
        PortConfig = port_config;
        Endianness = ModbusEndianness.BigEndian;
    }
    public override void Start()
    {
        if (!IsStarted)
        {
            InitializeReadings();
            IsStarted = true;
            workerCts = new CancellationTokenSource();
            worker = Task.Run(() => WorkerTask(workerCts));
        }
    }
    /// <summary>
    /// Raising Connected here resets the base class's reconnection delay.
    /// </summary>
    private bool Connect()
    {
        try
        {
            logger.Info($"{LoggerPrefix}Connecting");
            ModbusClientConnect();
            Connected?.Invoke(this);
            logger.Info($"{LoggerPrefix}Connected");
            return true;
        }
        catch (Exception e)
        {
            logger.Error(e, $"{LoggerPrefix}Connect error");
            return false;
        }
    }
    private async Task WorkerTask(CancellationTokenSource workerCts)
    {
        while (!workerCts.IsCancellationRequested)
        {
            try
            {
                try
                {
                    ModbusClient = NewModbusClient();
                    if (Connect())
                    {
                        while (!workerCts.IsCancellationRequested)
                        {
                            // An exception from any block read ends the inner loop. The catch logs
                            // it and the finally reconnects.
                            await ReadData(workerCts);
                            await Helper.Delay(TimeSpan.FromMilliseconds(PortConfig.ReadingIntervalMSec), workerCts.Token); // worker delay
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"ModbusConnector.WorkerTask error");
                }
            }
            finally
            {
                // Disposes the client only when it implements IDisposable, then backs off unless
                // stopping.
                if (ModbusClient is IDisposable disposableClient)
                {
                    disposableClient.Dispose();
                }
                if (!workerCts.IsCancellationRequested)
                    await Helper.Delay(GetReconnectionDelay(), workerCts.Token); // wait for reconnect delay
            }
        }
        System.Diagnostics.Debug.WriteLine("WorkerTast exited");
    }

    /// <summary>
    /// Sorts channels by unit ID, function and register, then merges neighbours into blocks. A new
    /// block starts when the unit ID or function changes, or when the distance from the block's
    /// start to this channel's end register reaches MaxRegistersPerRequest. That keeps each block
    /// at or under the maximum. Unused registers between channels are read too. Example with a
    /// maximum of 10: UInt32 at 0 gives block 0..1, Float at 2 extends it to 0..3, and Int16 at 12
    /// starts block 12..12 because 12 - 0 &gt;= 10.
    /// </summary>
    private void InitializeReadings()
    {
        readings.Clear();
        var channels = PortConfig.ChannelList.OrderBy(channel => ((ChannelConfig_Modbus)channel).ModbusID)
            .ThenBy(channel => ((ChannelConfig_Modbus)channel).Function)
            .ThenBy(channel => ((ChannelConfig_Modbus)channel).Register).ToList();
        foreach (ChannelConfig_Modbus channel in channels)
        {
            int endRegister = GetEndRegister(channel);
            if (readings.Count == 0 ||
                readings.Last().ModbusID != channel.ModbusID ||
                endRegister - readings.Last().StartRegister >= PortConfig.MaxRegistersPerRequest ||
                readings.Last().Function != channel.Function)
            {
                readings.Add(new Readings(channel.ModbusID, channel.Function)
                {
                    StartRegister = channel.Register,
                    EndRegister = endRegister
                });
            }
            else
            {
                readings.Last().EndRegister = endRegister;
            }
        }
    }
    /// <summary>
    /// Inclusive end register. Example: a UInt32 at register 100 spans registers 100..101.
    /// </summary>
    private int GetEndRegister(ChannelConfig_Modbus channel)
    {
        return channel.Register + GetNumberOfRegisters(channel) - 1;
    }
    /// <summary>
    /// Registers a channel occupies. Strings pack two characters per register, rounded up, so
    /// TextLength 5 needs 3. BCD uses one register per TextLength unit. Other types throw
    /// NotSupportedException.
    /// </summary>
    public static int GetNumberOfRegisters(ChannelConfig_Modbus channel)
    {
        return channel.ModbusDataType switch
        {
            ModbusDataTypes.Bit => 1,
            ModbusDataTypes.UInt16 => 1,
            ModbusDataTypes.UInt32 => 2,
            ModbusDataTypes.UInt64 => 4,
            ModbusDataTypes.Int16 => 1,
            ModbusDataTypes.Int32 => 2,
            ModbusDataTypes.Int64 => 4,
            ModbusDataTypes.Float => 2,
            ModbusDataTypes.Double => 4,
            ModbusDataTypes.String => (int)Math.Ceiling((double)channel.TextLength / 2),
            ModbusDataTypes.BCD => channel.TextLength,
            _ => throw new NotSupportedException()
        };
    }

    /// <summary>
    /// Reads the blocks one after another and replaces each block's Data. Coil and discrete-input
    /// replies are packed bits, so they are expanded to one ushort per bit. That lets channels
    /// index them by register offset just like registers. Nothing is published while the client is
    /// disconnected.
    /// </summary>
    private async Task ReadData(CancellationTokenSource workerCts)
    {
        if (ModbusClient != null && ModbusClient.IsConnected)
        {
            foreach (var reading in readings)
                reading.Data = reading.Function switch
                {
                    ModbusFunctions.Coil => ConvertToUshortMemory(await ModbusClient.ReadCoilsAsync(reading.ModbusID, reading.StartRegister, reading.NumberOfRegisters, workerCts.Token), reading.NumberOfRegisters),
                    ModbusFunctions.DiscetteInput => ConvertToUshortMemory(await ModbusClient.ReadDiscreteInputsAsync(reading.ModbusID, reading.StartRegister, reading.NumberOfRegisters, workerCts.Token), reading.NumberOfRegisters),
                    ModbusFunctions.InputRegister => (await ModbusClient.ReadInputRegistersAsync<ushort>(reading.ModbusID, reading.StartRegister, reading.NumberOfRegisters, workerCts.Token)).ToArray(),
                    ModbusFunctions.Registers => (await ModbusClient.ReadHoldingRegistersAsync<ushort>(reading.ModbusID, reading.StartRegister, reading.NumberOfRegisters, workerCts.Token)).ToArray(),
                    _ => throw new NotSupportedException(),
                };
            // The hex text and the published bytes are both built from the same freshly read Data.
            string rawData = GetRawDataAsHexString();
            RawData?.Invoke(this, rawData);
            DataReceived?.Invoke(this, GetData());
        }
    }
    /// <summary>
    /// Concatenates every channel's bytes in ChannelList order, not sorted order, at 2 bytes per
    /// register. A Bit channel therefore contributes 2 bytes.
    /// </summary>
    private Memory<byte> GetData()
    {
        List<byte> dataAll = new List<byte>();
        foreach (ChannelConfig_Modbus channel in PortConfig.ChannelList)
        {
            dataAll.AddRange(GetChannelData(channel));
        }
        return dataAll.ToArray();
    }
    /// <summary>
    /// Same per-channel bytes as GetData, as uppercase hex with a space after each channel and a
    /// trailing newline.
    /// </summary>
    private string GetRawDataAsHexString()
    {
        StringBuilder sb = new StringBuilder();
        foreach (ChannelConfig_Modbus channel in PortConfig.ChannelList)
        {
            byte[] data = GetChannelData(channel);
            for (int i = 0; i < data.Length; i++)
            {
                string hex = data[i].ToString("X2");
                sb.Append(hex);
            }
            sb.Append(' ');
        }
        sb.Append(Environment.NewLine);
        return sb.ToString();
    }
    private byte[] GetRawChannelData(ChannelConfig_Modbus channel)
    {
        int readingIndex = readings.FindIndex(reading => reading.ModbusID == channel.ModbusID &&
                                             reading.Function == channel.Function &&
                                             channel.Register >= reading.StartRegister &&
                                             channel.Register <= reading.EndRegister);
        int numberOfRegisters = GetNumberOfRegisters(channel);
        byte[] data = new byte[numberOfRegisters * 2];
        if (readingIndex != -1)
        {
            int register = channel.Register - readings[readingIndex].StartRegister;
            for (int i = 0, k = 0; i < numberOfRegisters; i++)
            {
                byte[] registerData = BitConverter.GetBytes(readings[readingIndex].Data[register + i]);
                data[k++] = registerData[0];
                data[k++] = registerData[1];
            }
        }
        return data;
    }
    /// <summary>
    /// Returns 2 bytes per register for the channel, or zeros if no block contains its start
    /// register. Any exception while indexing, such as Data still being null, leaves the remaining
    /// bytes zero.
    /// </summary>
    private byte[] GetChannelData(ChannelConfig_Modbus channel)
    {
        int numberOfRegisters = GetNumberOfRegisters(channel);
        byte[] data = new byte[numberOfRegisters * 2];

        try
        {
            var readingIndex = readings.FindIndex(reading => reading.ModbusID == channel.ModbusID &&
                                                 reading.Function == channel.Function &&
                                                 channel.Register >= reading.StartRegister &&
                                                 channel.Register <= reading.EndRegister);
            if (readingIndex != -1)
            {
                int register = channel.Register - readings[readingIndex].StartRegister;

                int k = 0;
                // Word order example for a UInt32 held in registers 0x1234 and 0x5678. No swaps
                // gives 12 34 56 78, and SwapRegisters alone gives 56 78 12 34. SwapBytes alone
                // gives 34 12 78 56, and both give 78 56 34 12.
                if (!SwapRegisters(channel))
                {
                    for (int i = 0; i < numberOfRegisters; i++)
                    {
                        // By default the high byte of each register comes first.
                        byte first = (byte)((readings[readingIndex].Data[register + i] & 0x0000FF00) >> 8); // ushort to 2 bytes
                        byte second = (byte)(readings[readingIndex].Data[register + i] & 0x000000FF);
                        if (PortConfig.SwapBytes == false)
                        {
                            data[k++] = first;
                            data[k++] = second;
                        }
                        else
                        {
                            data[k++] = second;
                            data[k++] = first;
                        }
                    }
                }
                else
                {
                    for (int j = numberOfRegisters - 1; j >= 0; j--)
                    {
                        byte first = (byte)((readings[readingIndex].Data[register + j] & 0x0000FF00) >> 8);
                        byte second = (byte)(readings[readingIndex].Data[register + j] & 0x000000FF);
                        if (PortConfig.SwapBytes == false)
                        {
                            data[k++] = first;
                            data[k++] = second;
                        }
                        else
                        {
                            data[k++] = second;
                            data[k++] = first;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        return data;
    }
    /// <summary>
    /// Unpacks bits least significant first. Bit i comes from byte i / 8 at position i % 8, so i =
    /// 10 reads bit 2 of byte 1. Each result is 0 or 1.
    /// </summary>
    private ushort[] ConvertToUshortMemory(Memory<byte> data, int count)
    {
        var shorts = new ushort[count];
        for (int i = 0; i < count; i++)
        {
            shorts[i] = (ushort)((data.Span[i / 8] >> (i % 8)) & 1);
        }
        return shorts;
    }
    /// <summary>
    /// Strings and BCD keep their registers in read order. Byte swapping still applies to them.
    /// </summary>
    private bool SwapRegisters(ChannelConfig_Modbus channel)
    {
        if (channel.ModbusDataType == ModbusDataTypes.String || channel.ModbusDataType == ModbusDataTypes.BCD)
            return false;
        else
            return PortConfig.SwapRegisters;
    }
    /// <summary>
    /// Does not wait for the worker. IsStarted clears at once, so IsConnected reports false
    /// immediately.
    /// </summary>
    public override void Stop()
    {
        IsStarted = false;
        workerCts?.Cancel();
    }
    /// <summary>
    /// Stop clears IsStarted first, so the later Start creates a new worker and rebuilds the read
    /// blocks.
    /// </summary>
    public override void Restart()
    {
        Stop();
        Task.Run(async () =>
        {
            // the old worker disposes its client before the new worker makes its own
            if (worker != null)
                await worker;
            Start();
        });
    }
    public override void Send(byte[] data)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// One contiguous read range for a unit ID and function, with an inclusive end register. A
    /// block 12..12 holds 1 register. Data stays null until the first read fills it.
    /// </summary>
    public class Readings
    {
        public int ModbusID { get; init; }
        public ModbusFunctions Function { get; init; }
        public int StartRegister { get; set; }
        public int EndRegister { get; set; }
        public int NumberOfRegisters => EndRegister - StartRegister + 1;
        public ushort[]? Data { get; set; }

        public Readings(int modbusId, ModbusFunctions functions)
        {
            ModbusID = modbusId;
            Function = functions;
        }
    }
}
