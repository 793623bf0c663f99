/*
 * Runs each kind of data port end to end. A test builds a port config and plays the device the
 * port talks to: a Modbus server on a loopback listener, a Modbus slave on a pseudo-terminal, a
 * MiviRa state file, a peer sending lines, or nothing at all. It then starts a recording job
 * through StartJob, which gives every port the same unit name and uid. AssertRecorded polls the
 * SQLite database through DataReaderTests.LastValues until the expected channel values are there.
 * The Modbus cases share two helpers: ModbusDevice turns a request PDU into a response PDU, and
 * ModbusCase lays values into the device's registers as the port's swap settings expect them.
 * Device loops end through the shared cts, which Dispose cancels.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using CloudExport.DataReader;
using CloudExport.DataReader.Connectors;
using CloudExport.DataReader.DataPorts;
using CloudExport.DBLayer.Repositories;
using Libraries.Tests;
using mivira;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace CloudExport.Tests;

/// <summary>
/// 002's Modbus, OWA IOs, GOES, DMH and AB ports, made by DataPortBase.New in a recording job into SQLite in a temp
/// folder; their devices are played by the test on 127.0.0.1, a socat pseudo-terminal pair or the MiviRa stand-in
/// </summary>
public class DataPortTests : IDisposable
{
    /// <summary>
    /// Holds the database and every file a test writes; Dispose deletes it.
    /// </summary>
    private readonly TempFolder folder = new();
    private readonly string connectionString;
    private readonly DBWriter db;
    private readonly AppSettingsExtended appSettings;
    /// <summary>
    /// Cancels the accept and connection loops of ServeModbusTcp and ends the RTU slave's loop at
    /// its next check.
    /// </summary>
    private readonly CancellationTokenSource cts = new();

    public DataPortTests()
    {
        connectionString = $"Data Source={Path.Combine(folder.Path, "cloudexport.db")}";
        db = new DBWriter(connectionString);
        // The schema must be in place before any job or repository touches the database, so a
        // failed migration fails the test here.
        Assert.True(db.ApplyMigration());
        // Settings rooted in the temp folder, with the same connection string that db writes
        // through.
        appSettings = new AppSettingsExtended(null, new HardwareConfig(), folder.Path, Path.Combine(folder.Path, "s"), connectionString);
    }

    public void Dispose()
    {
        // Cancelled before the folder goes, so device loops stop serving while the files are
        // deleted.
        cts.Cancel();
        folder.Dispose();
    }

    private DataPortsJob StartJob(PortConfig_Base port, DataPortTypes type, MiviRa miviRa = null)
    {
        // Every port gets the same fixed unit name and uid, so tests differ only in the device
        // side and the channels.
        port.PortType = type;
        port.FixedName = "Pump";
        port.UIDSource = UIDSources.FromConfig;
        port.UID = "P1";
        port.ReceiveTimeoutSec = 0;
        var job = new DataPortsMng().DataPortsJob;
        // A 0.2 s recording period stores values five times a second, so polling sees them soon;
        // the licence has no valid module, yet the job records.
        job.Init(appSettings, new JobSettings { IsEnabled = true, BaseRecordingPeriodSec = 0.2 }, [port], DataReaderTests.License(), db, miviRa);
        job.Start();
        return job;
    }

    /// <summary>
    /// Waits until the DB's last values of the running job hold all the expected ones (by channel uid)
    /// </summary>
    private async Task AssertRecorded(DataPortsJob job, Dictionary<string, float> expected)
    {
        // Kept outside the lambda so the final assertion shows the last read even when WaitUntil
        // gave up.
        Dictionary<string, float> values = new();
        await TempFolder.WaitUntil(async () =>
        {
            values = await DataReaderTests.LastValues(connectionString, job);
            // Floats are compared exactly; every expected value is exactly representable, e.g.
            // 1234.5 or 2^40.
            return expected.All(e => values.TryGetValue(e.Key, out var v) && v == e.Value);
        });
        // Only the expected uids are compared, so channels with no float expectation (the Modbus
        // string) do not fail the test.
        Assert.Equal(expected.OrderBy(e => e.Key), values.Where(v => expected.ContainsKey(v.Key)).OrderBy(v => v.Key));
    }

    /// <summary>
    /// A Modbus device: answers function codes 1 to 4 from its coils, discrete inputs and registers
    /// </summary>
    private sealed class ModbusDevice
    {
        /// <summary>
        /// Each table has 64 entries; a request with start plus count above 64 throws out of range.
        /// </summary>
        public readonly bool[] Coils = new bool[64], Inputs = new bool[64];
        public readonly ushort[] Holding = new ushort[64], InputRegisters = new ushort[64];

        public byte[] Answer(byte[] pdu)
        {
            // PDU layout: byte 0 is the function code, bytes 1–2 the start address and 3–4 the
            // count, both big-endian.
            int start = pdu[1] << 8 | pdu[2], count = pdu[3] << 8 | pdu[4];
            // Functions 1 and 2 pack bits, so 10 coils need (10+7)/8 = 2 bytes; functions 3 and 4
            // need two bytes per register.
            var data = new byte[pdu[0] <= 2 ? (count + 7) / 8 : count * 2];
            for (int i = 0; i < count; i++)
            {
                // Bit i of the request goes to bit i%8 of byte i/8, low bit first: coil 9 becomes
                // 0x02 in byte 1. Registers are written big-endian.
                if (pdu[0] <= 2)
                    data[i / 8] |= (byte)(((pdu[0] == 1 ? Coils : Inputs)[start + i] ? 1 : 0) << (i % 8));
                else
                    BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(i * 2), (pdu[0] == 3 ? Holding : InputRegisters)[start + i]);
            }
            // The response PDU echoes the function code, then the byte count and the data.
            return [pdu[0], (byte)data.Length, .. data];
        }
    }

    /// <summary>
    /// The uid doubles as the channel name.
    /// </summary>
    private static ChannelConfig_Modbus Mb(string uid, ModbusFunctions function, int register, ModbusDataTypes type, int textLength = 0)
        => new() { ChannelUId = uid, Name = uid, Function = function, Register = register, ModbusDataType = type, TextLength = textLength };

    /// <summary>
    /// Holding registers of every data type (as big-endian bytes, with the value they give), an input register, coils
    /// and discrete inputs; the device stores the registers as a port with these swap settings expects
    /// </summary>
    private static (PortConfig_ModbusBase Port, ModbusDevice Device, Dictionary<string, float> Expected) ModbusCase(PortConfig_ModbusBase port, bool swapBytes, bool swapRegisters)
    {
        static byte[] Be(int size, Action<byte[]> write) { var b = new byte[size]; write(b); return b; }
        // Each value is given as the big-endian bytes a device without swapping holds. BCD bytes
        // 12 34 56 78 read as the digits 12345678, which is below 2^24 and so exact as a float.
        var holding = new (ModbusDataTypes Type, byte[] Bytes, float Value)[]
        {
            (ModbusDataTypes.Bit, [0, 7], 1),
            (ModbusDataTypes.UInt16, Be(2, b => BinaryPrimitives.WriteUInt16BigEndian(b, 65000)), 65000),
            (ModbusDataTypes.Int16, Be(2, b => BinaryPrimitives.WriteInt16BigEndian(b, -5)), -5),
            (ModbusDataTypes.UInt32, Be(4, b => BinaryPrimitives.WriteUInt32BigEndian(b, 70000)), 70000),
            (ModbusDataTypes.Int32, Be(4, b => BinaryPrimitives.WriteInt32BigEndian(b, -70000)), -70000),
            (ModbusDataTypes.UInt64, Be(8, b => BinaryPrimitives.WriteUInt64BigEndian(b, 1UL << 40)), 1L << 40),
            (ModbusDataTypes.Int64, Be(8, b => BinaryPrimitives.WriteInt64BigEndian(b, -(1L << 33))), -(1L << 33)),
            (ModbusDataTypes.Float, Be(4, b => BinaryPrimitives.WriteSingleBigEndian(b, -2.75f)), -2.75f),
            (ModbusDataTypes.Double, Be(8, b => BinaryPrimitives.WriteDoubleBigEndian(b, 1234.5)), 1234.5f),
            (ModbusDataTypes.BCD, [0x12, 0x34, 0x56, 0x78], 12345678),
            (ModbusDataTypes.String, Encoding.ASCII.GetBytes("PUMP7\0"), 0),
        };
        port.SwapBytes = swapBytes;
        port.SwapRegisters = swapRegisters;
        port.ReadingIntervalMSec = 100;
        var device = new ModbusDevice();
        var expected = new Dictionary<string, float>();
        int register = 10;
        foreach (var (type, bytes, value) in holding)
        {
            var words = new ushort[bytes.Length / 2];
            // With swapBytes the two bytes of each register trade places: bytes 12 34 become the
            // word 0x3412.
            for (int i = 0; i < words.Length; i++)
                words[i] = swapBytes ? (ushort)(bytes[2 * i + 1] << 8 | bytes[2 * i]) : BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(2 * i));
            // Word order is reversed only for multi-register numbers; strings and BCD keep their
            // register order, and one-register types are unchanged by the reverse.
            if (swapRegisters && type != ModbusDataTypes.String && type != ModbusDataTypes.BCD)
                Array.Reverse(words);
            // Values sit one after another from register 10: Bit 10, UInt16 11, Int16 12, UInt32
            // 13–14, Int32 15–16, UInt64 17–20, Int64 21–24, Float 25–26, Double 27–30, BCD 31–32,
            // String 33–35.
            words.CopyTo(device.Holding, register);
            // The string's six stored bytes end in a NUL and its channel gets length 5;
            // AssertModbusString expects exactly PUMP7.
            var channel = Mb("H" + type, ModbusFunctions.Registers, register, type, type == ModbusDataTypes.String ? 5 : 2);
            if (type == ModbusDataTypes.String)
                channel.DataType = ChannelDataTypes.String;
            else
                expected[channel.ChannelUId] = value;
            port.ChannelList.Add(channel);
            // Advances by the registers the value took, e.g. 4 after a UInt64.
            register += words.Length;
        }
        // -300 is 65536 − 300 = 65236 = 0xFED4 in 16-bit two's complement; a byte swap stores
        // 0xD4FE. Register swapping cannot apply to one register.
        device.InputRegisters[3] = swapBytes ? (ushort)0xD4FE : (ushort)0xFED4; // -300
        port.ChannelList.Add(Mb("IR3", ModbusFunctions.InputRegister, 3, ModbusDataTypes.Int16));
        expected["IR3"] = -300;
        // coils 0..9 come packed in two bytes: coil k is bit k
        device.Coils[0] = device.Coils[3] = device.Coils[9] = true;
        // With coils 0, 3 and 9 set, the expected values are C0=1, C1=0, C3=1, C8=0, C9=1; coils 8
        // and 9 fall in the second packed byte.
        foreach (var k in new[] { 0, 1, 3, 8, 9 })
        {
            port.ChannelList.Add(Mb("C" + k, ModbusFunctions.Coil, k, ModbusDataTypes.Bit));
            expected["C" + k] = device.Coils[k] ? 1 : 0;
        }
        device.Inputs[9] = true;
        // Discrete input 9 is set and 2 is not, so D2 must record 0 and D9 1.
        port.ChannelList.Add(Mb("D2", ModbusFunctions.DiscetteInput, 2, ModbusDataTypes.Bit));
        port.ChannelList.Add(Mb("D9", ModbusFunctions.DiscetteInput, 9, ModbusDataTypes.Bit));
        expected["D2"] = 0;
        expected["D9"] = 1;
        return (port, device, expected);
    }

    /// <summary>
    /// The string value is not in the float table of last values, so it is read from the first
    /// port's parser, at the index of the string channel in the channel list.
    /// </summary>
    private static void AssertModbusString(DataPortsJob job)
    {
        var port = job.DataPorts[0];
        var index = port.PortConfig.ChannelList.FindIndex(c => c.DataType == ChannelDataTypes.String);
        Assert.True(port.DataParser.ParsedData[index].CheckStringValue(out var text));
        Assert.Equal("PUMP7", text);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    [InlineData(true, true)]
    public async Task ModbusTcpRegistersCoilsAndSwappingAreRecorded(bool swapBytes, bool swapRegisters)
    {
        // Port 0 lets the system pick a free loopback port, read back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var (port, device, expected) = ModbusCase(new PortConfig_ModbusTCP { IP = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port }, swapBytes, swapRegisters);
        ServeModbusTcp(listener, device);

        var job = StartJob(port, DataPortTypes.Ethernet_Modbus);
        await AssertRecorded(job, expected);
        AssertModbusString(job);
        // Awaited so the job is stopped before Dispose cancels the device loops.
        await job.Stop();
    }

    /// <summary>
    /// Plays the device on each connection that the listener takes
    /// </summary>
    private void ServeModbusTcp(TcpListener listener, ModbusDevice device)
    {
        // Accepts connections until cts is cancelled; each client gets its own loop, so a
        // reconnecting port is served again.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(cts.Token);
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        var stream = client.GetStream();
                        // Modbus TCP header: transaction id (2 bytes), protocol id (2), length
                        // (2), unit id (1). The length counts the unit id plus the PDU, so a
                        // 5-byte read request carries 6.
                        var header = new byte[7];
                        while (true)
                        {
                            await stream.ReadExactlyAsync(header, cts.Token);
                            // PDU size is the header length less the unit id byte.
                            var pdu = new byte[(header[4] << 8 | header[5]) - 1];
                            await stream.ReadExactlyAsync(pdu, cts.Token);
                            var answer = device.Answer(pdu);
                            // The header is reused, so transaction and unit id are echoed; only
                            // the length changes. A read of 2 registers answers 2+4 = 6 bytes, so
                            // the length is 7.
                            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)(answer.Length + 1));
                            // Header and answer go out in one write.
                            await stream.WriteAsync((byte[])[.. header, .. answer], cts.Token);
                        }
                    }
                });
            }
        });
    }

    /// <summary>
    /// The unit's name and uid come from its channels, listed after a value channel: the values before and after them
    /// are the named unit's
    /// </summary>
    [Fact]
    public async Task ModbusUnitNamedByAChannelAfterAValueChannelIsRecorded()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var device = new ModbusDevice();
        device.Holding[10] = 7;
        device.Holding[11] = 9;
        // Registers 22 and 23 stay zero, after the four characters.
        device.Holding[20] = 0x5055; // "PUMP"
        device.Holding[21] = 0x4D50;
        device.Holding[30] = 0x5537; // "U7"
        ServeModbusTcp(listener, device);
        // AutoDetect makes the unit's name come from a channel of type UnitName rather than from
        // FixedName.
        var port = new PortConfig_ModbusTCP { IP = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, ReadingIntervalMSec = 100, UnitNamesSource = UnitNamesSources.AutoDetect };
        port.ChannelList.Add(Mb("H10", ModbusFunctions.Registers, 10, ModbusDataTypes.UInt16));
        var name = Mb("NAME", ModbusFunctions.Registers, 20, ModbusDataTypes.String, 4);
        name.DataType = ChannelDataTypes.UnitName;
        port.ChannelList.Add(name);
        var uid = Mb("UID", ModbusFunctions.Registers, 30, ModbusDataTypes.String, 2);
        uid.DataType = ChannelDataTypes.UnitUID;
        port.ChannelList.Add(uid);
        // H11 comes after the name and uid channels, H10 before them; both must be stored under
        // the named unit.
        port.ChannelList.Add(Mb("H11", ModbusFunctions.Registers, 11, ModbusDataTypes.UInt16));

        var job = StartJob(port, DataPortTypes.Ethernet_Modbus);
        await AssertRecorded(job, new() { ["H10"] = 7, ["H11"] = 9 });
        // Compared after Trim, so padding around the text does not count.
        Assert.Equal("PUMP", job.Units[0].Name.Trim());
        await job.Stop();
    }

    /// <summary>
    /// A restart while the old worker is still busy with its read: the new worker keeps its own client and reads on
    /// </summary>
    [Fact]
    public async Task ModbusRestartWhileTheWorkerIsBusyReadsOn()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var device = new ModbusDevice();
        device.Holding[10] = 65000;
        ServeModbusTcp(listener, device);
        // The config repeats the settings StartJob would set, since the port is built here without
        // a job.
        var config = new PortConfig_ModbusTCP { PortType = DataPortTypes.Ethernet_Modbus, IP = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, ReadingIntervalMSec = 100, FixedName = "Pump", UIDSource = UIDSources.FromConfig, UID = "P1", ReceiveTimeoutSec = 0 };
        config.ChannelList.Add(Mb("H10", ModbusFunctions.Registers, 10, ModbusDataTypes.UInt16));
        // Only the connector is used, so its events can be hooked before it starts.
        var connector = DataPortBase.New("J0P0", config, "CLOUD-1", null).DataConnector;
        int connects = 0, reads = 0;
        var reconnected = new TaskCompletionSource();
        // The second Connected is the new worker's connection.
        connector.Connected += _ =>
        {
            if (Interlocked.Increment(ref connects) == 2)
                reconnected.TrySetResult();
        };
        // This handler runs on the worker that did the read. On the first read it restarts the
        // connector and then blocks up to 1 s, so the new worker connects while the old one is
        // still inside its read.
        connector.DataReceived += (_, _) =>
        {
            // the first read restarts the port and goes on until the new worker connects (at most 1 s)
            if (Interlocked.Increment(ref reads) == 1)
            {
                connector.Restart();
                reconnected.Task.Wait(TimeSpan.FromSeconds(1));
            }
        };

        connector.Start();
        // Five reads with exactly two connects show that the new worker went on reading with its
        // own client and nothing connected a third time.
        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(Volatile.Read(ref reads) >= 5)));
        Assert.Equal(2, connects);
        connector.Stop();
    }

    /// <summary>
    /// The CRC-16 of Modbus RTU: start at 0xFFFF and shift each byte in low bit first with the
    /// reflected polynomial 0xA001. Run over a frame that ends in its own CRC, low byte first, it
    /// gives 0.
    /// </summary>
    private static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    [Fact]
    public async Task ModbusRtuIsRecordedFromASlaveOnAPseudoTerminal()
    {
        // The slave plays end A; the port opens end B.
        using var pty = new PtyPair();
        var port = new PortConfig_ModbusRTU { PortName = pty.B, Baudrate = 19200, ReadingIntervalMSec = 100 };
        var channel = Mb("H10", ModbusFunctions.Registers, 10, ModbusDataTypes.UInt16);
        // The slave answers only unit id 7.
        channel.ModbusID = 7;
        port.ChannelList.Add(channel);
        var device = new ModbusDevice();
        device.Holding[10] = 65000;
        // LongRunning gives the blocking terminal reads a thread of their own instead of a pool
        // thread.
        var slave = Task.Factory.StartNew(() =>
        {
            using var tty = new FileStream(pty.A, FileMode.Open, FileAccess.ReadWrite);
            // An RTU read request is 8 bytes: unit id, function, start (2), count (2), CRC (2).
            var request = new byte[8];
            while (!cts.IsCancellationRequested)
            {
                tty.ReadExactly(request);
                // A zero CRC over the whole request means it arrived intact; requests to other ids
                // or with a bad CRC get no answer.
                if (request[0] != 7 || Crc16(request) != 0)
                    continue;
                // request[1..6] is the 5-byte PDU. The frame is id, response PDU and two bytes for
                // the CRC: reading register 10 gives 7, 3, 2, 0xFD, 0xE8 (65000), CRC.
                byte[] frame = [7, .. device.Answer(request[1..6]), 0, 0];
                // The CRC covers everything before it and is stored low byte first.
                BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(frame.Length - 2), Crc16(frame.AsSpan(0, frame.Length - 2)));
                tty.Write(frame);
                tty.Flush();
            }
        }, TaskCreationOptions.LongRunning);

        var job = StartJob(port, DataPortTypes.Serial_Modbus);
        await AssertRecorded(job, new() { ["H10"] = 65000 });
        await job.Stop();
    }

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironment(string name, string value, int overwrite);

    /// <summary>
    /// Points the MiviRa device stand-in at a state file of this test
    /// </summary>
    private void DeviceState(string state)
    {
        // Set through libc so that native code reading the process environment sees the path,
        // which Environment.SetEnvironmentVariable does not give on Unix. Overwrite 1 replaces a
        // path left by an earlier test; 0 is setenv's success result.
        Assert.Equal(0, SetNativeEnvironment("MIVIRA_DEVICE_STATE", folder.Write("mivira-device.state", state), 1));
    }

    [Fact]
    public async Task OwaIOsAreRecordedFromTheDevice()
    {
        // One key=value per line: analog 1 at 1200, discrete 3 on, discrete 4 off, counter 2 at
        // 17.
        DeviceState("ain1=1200\ndin3=1\ndin4=0\nirq2=17\n");
        var workhours = Path.Combine(folder.Path, "workhours");
        // Work hours are kept in seconds: w3 starts one second under half an hour, w4 exactly at
        // it.
        folder.Write("workhours/w3", "1799");
        folder.Write("workhours/w4", "1800");
        var port = new PortConfig_OwaIOs { Folder = workhours };
        port.ChannelList.Add(new ChannelConfig_OwaIO { ChannelUId = "A1", InputType = OwaIOsDataTypes.Analog, InputNumber = 1 });
        port.ChannelList.Add(new ChannelConfig_OwaIO { ChannelUId = "D3", InputType = OwaIOsDataTypes.Discrete, InputNumber = 3 });
        port.ChannelList.Add(new ChannelConfig_OwaIO { ChannelUId = "C2", InputType = OwaIOsDataTypes.CounterLow, InputNumber = 2 });
        port.ChannelList.Add(new ChannelConfig_OwaIO { ChannelUId = "W3", InputType = OwaIOsDataTypes.WorkhoursRelative, InputNumber = 3 });
        port.ChannelList.Add(new ChannelConfig_OwaIO { ChannelUId = "W4", InputType = OwaIOsDataTypes.WorkhoursRelative, InputNumber = 4 });

        // The MiviRa instance is how the job reaches the device state set above.
        var job = StartJob(port, DataPortTypes.OWA_IOs, new MiviRa());
        // work hours are kept in seconds in the files w{n}: input 4 is off and stays at half an hour
        await AssertRecorded(job, new() { ["A1"] = 1200, ["D3"] = 1, ["C2"] = 17, ["W4"] = 0.5f });
        // Both work-hours channels are listed, in config order.
        Assert.Equal(["W3", "W4"], job.GetOwaIOWorkhoursChannels().Select(c => c.ChannelID));
        // input 3 is on: each second's read adds a second
        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(int.TryParse(File.ReadAllText(Path.Combine(workhours, "w3")), out var s) && s >= 1800)));
        await job.Stop();
    }

    /// <summary>
    /// A work-hours file caught half written (empty) is not read as zero hours: the input that is on does not write
    /// one second over it
    /// </summary>
    [Fact]
    public async Task OwaIOsWorkhoursFileThatCannotBeReadIsNotOverwritten()
    {
        DeviceState("din3=1\n");
        var w3 = folder.Write("workhours/w3", "");
        var port = new PortConfig_OwaIOs { Folder = Path.GetDirectoryName(w3) };
        port.ChannelList.Add(new ChannelConfig_OwaIO { ChannelUId = "D3", InputType = OwaIOsDataTypes.Discrete, InputNumber = 3 });
        port.ChannelList.Add(new ChannelConfig_OwaIO { ChannelUId = "W3", InputType = OwaIOsDataTypes.WorkhoursRelative, InputNumber = 3 });

        var job = StartJob(port, DataPortTypes.OWA_IOs, new MiviRa());
        await AssertRecorded(job, new() { ["D3"] = 1 });
        // The empty file is still empty after values have been recorded.
        Assert.Equal("", File.ReadAllText(w3));
        await job.Stop();
    }

    [Fact]
    public async Task OwaGpsLocationIsWrittenFromTheDevice()
    {
        DeviceState("lat=48.2\nlon=-16.37\n");
        // Location writes rows through db; with OWA as the source it reads the coordinates from
        // the device state above.
        var location = new Location(new GPSSettings { SaveLocation = true, DataSource = GPSDataSources.OWA, SaveLocationPeriodSec = 1 }, db, 0, new MiviRa());
        location.Start();
        var gps = new GPSDataRepository(connectionString);
        // Polls until a first GPS row exists.
        Assert.True(await TempFolder.WaitUntil(async () => await gps.ReadLastGPSCoords() != null));
        location.Stop();
        var last = await gps.ReadLastGPSCoords();
        // Compared to six decimal places, since the coordinates may not come back bit-for-bit.
        Assert.Equal(48.2, last.Latitude, 6);
        Assert.Equal(-16.37, last.Longitude, 6);
    }

    [Theory]
    [InlineData(DataPortTypes.GOES)]
    [InlineData(DataPortTypes.DMH)]
    public async Task GoesAndDmhLinesAreRecorded(DataPortTypes type)
    {
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int tcpPort = ((IPEndPoint)server.LocalEndpoint).Port;
        // Both types share PortConfig_AsciiBase, so one channel setup serves both.
        PortConfig_AsciiBase port = type == DataPortTypes.GOES
            ? new PortConfig_Goes { IP = "127.0.0.1", Port = tcpPort }
            : new PortConfig_Dmh { IP = "127.0.0.1", Port = tcpPort };
        // Positions count ';' fields from zero: in "ST1;12.5;x;-3" position 1 is 12.5 and position
        // 3 is -3; the text x at position 2 belongs to no channel.
        port.ChannelList.Add(new ChannelConfig_Ascii { ChannelUId = "CH1", Position = 1 });
        port.ChannelList.Add(new ChannelConfig_Ascii { ChannelUId = "CH2", Position = 3 });
        var job = StartJob(port, type);

        // The port connects out to this listener; 10 s bounds the wait for it.
        using var client = await server.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("ST1;12.5;x;-3\r\n"));
        await AssertRecorded(job, new() { ["CH1"] = 12.5f, ["CH2"] = -3 });
        await job.Stop();
    }

    [Fact]
    public async Task TcpPortReconnectsWhenThePeerCloses()
    {
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var config = new PortConfig_Goes { PortType = DataPortTypes.GOES, IP = "127.0.0.1", Port = ((IPEndPoint)server.LocalEndpoint).Port, FixedName = "Pump", UIDSource = UIDSources.FromConfig, UID = "P1", ReceiveTimeoutSec = 0 };
        var port = DataPortBase.New("J0P0", config, "CLOUD-1", null);
        port.Start();

        // The first connection is accepted and closed at once.
        using (await server.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10))) { }
        // A second connection within 15 s shows that the port dialled again after the peer closed.
        using var again = await server.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(15));
        // Stopped through TcpConnector's own StopAsync, awaited before checking IsStarted.
        await ((TcpConnector)port.DataConnector).StopAsync();
        Assert.False(port.DataConnector.IsStarted);
    }

    [Fact]
    public async Task AbTagsInitialiseButFailedReadsGiveNoValues()
    {
        var config = new PortConfig_AB { PortType = DataPortTypes.AB, FixedName = "PLC", UIDSource = UIDSources.FromConfig, UID = "P1", ReceiveTimeoutSec = 0, ReadingIntervalMSec = 100 };
        config.ChannelList.Add(new ChannelConfig_AB { ChannelUId = "T1", DataType = ChannelDataTypes.Tag, Tag = "Pressure", TagDataType = AbTagDataTypes.REAL });
        var port = DataPortBase.New("J0P0", config, "CLOUD-1", null);
        // One unit with the one tag channel is built from the config before anything starts.
        Assert.Equal("T1", Assert.Single(Assert.Single(port.Units).Channels).ChannelConfig.ChannelUId);
        var connected = new TaskCompletionSource();
        int parsed = 0;
        // The test expects Connected to be raised even though no controller answers.
        port.DataConnector.Connected += _ => connected.TrySetResult();
        port.DataReceivedAndParsed += _ => parsed++;

        port.Start();
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // One second is about ten reading intervals of 100 ms, time for several failed reads.
        await Task.Delay(1000);
        port.Stop();
        // No read raised DataReceivedAndParsed, so failed reads produced no values.
        Assert.Equal(0, parsed);
        // After Stop the connector reports no connection.
        Assert.False(port.DataConnector.IsConnected);
    }
}
