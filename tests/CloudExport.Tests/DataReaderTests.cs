/*
 * Runs the data reader's recording job against SQLite in a temp folder. InitJob and StartJob build
 * a DataPortsJob with the licence from License, whose check leaves no module valid. Tests feed the
 * ports from a loopback TCP peer, a file, a pseudo-terminal or the simulator, then poll LastValues
 * (DataPortTests uses it too) until the stored values match. Other tests cover AsciiBuffer's line
 * splitting, DataStream's TCP output, which follows the job's start and stop, the database write
 * lock and Location's GPS rows. DataReaderProgramTests runs the whole program on a thread of its
 * own and talks to it through its named pipe.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Extensions;
using CloudExport.Common.Models;
using CloudExport.Common;
using CloudExport.Common.Models.Configuration;
using CloudExport.Common.Models.NamedPipe;
using CloudExport.Common.Models.WebServerApi;
using CloudExport.DataReader;
using CloudExport.DataReader.DataPorts;
using CloudExport.DBLayer.Repositories;
using dmsl;
using dmsl.Models;
using Libraries.Tests;
using namedpipe;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace CloudExport.Tests;

/// <summary>
/// 002 behind the licence check: DataPortsJob started as the program starts it (with the licence that the refusing
/// licence server leaves: ids, no valid module), recording into SQLite in a temp folder
/// </summary>
public class DataReaderTests : IDisposable
{
    private readonly TempFolder folder = new();
    private readonly string connectionString;
    private readonly DBWriter db;
    private readonly AppSettingsExtended appSettings;
    /// <summary>
    /// The PtyPair is disposed here, after the test, because the job still holds end B while it
    /// runs.
    /// </summary>
    private readonly List<IDisposable> toDispose = new();

    public DataReaderTests()
    {
        // The db folder must exist before SQLite can create the file inside it.
        Directory.CreateDirectory(Path.Combine(folder.Path, "db"));
        connectionString = $"Data Source={Path.Combine(folder.Path, "db", "cloudexport.db")}";
        db = new DBWriter(connectionString);
        Assert.True(db.ApplyMigration());
        appSettings = new AppSettingsExtended(null, new HardwareConfig(), folder.Path, Path.Combine(folder.Path, "s"), connectionString);
    }

    public void Dispose()
    {
        toDispose.ForEach(d => d.Dispose());
        folder.Dispose();
    }

    /// <summary>
    /// The licence read from a licence file: the app licence APP-1 and the cloud licence CLOUD-1, no module valid
    /// </summary>
    internal static LicenseType License()
    {
        // Fields that the licence file stores as base64 text.
        static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        // A licence file with two licence codes: the app licence with an empty module list and the
        // cloud licence with one module entry. It was generated a day ago, in UTC.
        var file = "{\"client\":{\"email\":\"" + B64("a@example.com") + "\",\"company_name\":\"ACME\"},\"license_codes\":["
            + "{\"license_id\":\"APP-1\",\"hardware_code\":\"HW-1\",\"dms_modules\":[]},"
            + "{\"license_id\":\"CLOUD-1\",\"hardware_code\":\"" + B64("a@example.com") + "\",\"dms_modules\":[{\"dms_module\":\"CloudServer\"}]}],"
            + "\"generatedDtTm\":\"" + DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}";
        // Validated synchronously through .Result against the app licence id and hardware code in
        // the file.
        var license = LicenseLibrary.ValidateLicenseAsync("APP-1", "HW-1", file).Result;
        Assert.False(license.AnyModuleValid);
        Assert.Equal("CLOUD-1", license.CloudLicenseID);
        return license;
    }

    private DataPortsJob InitJob(params PortConfig_Base[] ports)
    {
        // The stored job name starts with the "Test" prefix and a space; values are recorded every
        // 0.2 s.
        var jobSettings = new JobSettings { IsEnabled = true, JobNamePrefix = "Test", BaseRecordingPeriodSec = 0.2 };
        var job = new DataPortsMng().DataPortsJob;
        job.Init(appSettings, jobSettings, ports.ToList(), License(), db, null);
        return job;
    }

    private DataPortsJob StartJob(params PortConfig_Base[] ports)
    {
        var job = InitJob(ports);
        job.Start();
        return job;
    }

    private static T AsciiPort<T>(T port, DataPortTypes type) where T : PortConfig_AsciiBase
    {
        port.PortType = type;
        port.UnitNamesSource = UnitNamesSources.FixedName;
        port.FixedName = "Pump";
        port.UIDSource = UIDSources.FromConfig;
        port.UID = "P1";
        port.ReceiveTimeoutSec = 0;
        port.ChannelList.Add(new ChannelConfig_Ascii { ChannelUId = "CH1", Name = "Pressure", Position = 1 });
        // Factor 10 scales the second field: "A;1.5;2.5" records CH1 = 1.5 and CH2 = 25.
        port.ChannelList.Add(new ChannelConfig_Ascii { ChannelUId = "CH2", Name = "Rate", Position = 2, Factor = 10 });
        return port;
    }

    /// <summary>
    /// Last values in the DB of the running job's channels, by channel uid
    /// </summary>
    internal static async Task<Dictionary<string, float>> LastValues(string connectionString, DataPortsJob job)
    {
        // Until the job has its database row, the id is 0 and an empty map is returned, so callers
        // simply poll again.
        if (job.Job == null || job.Job.Id == 0)
            return new();
        var values = await new ChannelDataRepository(connectionString).ReadLastValuesByJobAndUnitIds(job.Job.Id);
        // A null result from the repository also gives an empty map.
        return values?.ToDictionary(v => v.ChannelUId, v => v.Value) ?? new();
    }

    private async Task<bool> WaitForValues(DataPortsJob job, float pressure, float rate)
    {
        return await TempFolder.WaitUntil(async () =>
        {
            var values = await LastValues(connectionString, job);
            // A missing channel counts as 0 here.
            return values.GetValueOrDefault("CH1") == pressure && values.GetValueOrDefault("CH2") == rate;
        });
    }

    [Fact]
    public async Task SimulatorJobIsRecordedAndClosed()
    {
        var job = StartJob(new PortConfig_Simulator { PortType = DataPortTypes.Simulator, NumberOfUnits = 2, FixedName = "Sim" });

        // Waits until five channel uids have last values across the two simulated units.
        Assert.True(await TempFolder.WaitUntil(async () => (await LastValues(connectionString, job)).Count == 5));
        var jobId = job.Job.Id;
        var units = (await new UnitRepository(connectionString).ReadUnitList(jobId)).ToList();
        Assert.NotEmpty(units);
        // Unit names are built from the fixed name and the port's id J0P0.
        Assert.StartsWith("Sim-J0P0U", units[0].Name);

        await job.Stop();
        Assert.False(job.IsStarted);
        var stored = await new JobRepository(connectionString).ReadJobById(jobId);
        Assert.StartsWith("Test ", stored.Name);
        // Stop closes the job row with a stop time.
        Assert.NotNull(stored.StopTime);
    }

    [Fact]
    public async Task StopRightAfterStartEndsTheJobAndItStartsAgain()
    {
        var job = StartJob(new PortConfig_Simulator { PortType = DataPortTypes.Simulator, NumberOfUnits = 1 });
        // The 10 s bound turns a hanging Stop into a failure rather than a stuck test.
        await job.Stop().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(job.IsStarted);

        // The same job object must start again after its stop.
        job.Start();
        Assert.True(job.IsStarted);
        await job.Stop().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(job.IsStarted);
    }

    [Fact]
    public async Task EthernetAsciiIsRecordedAndAMalformedLineKeepsTheLastValues()
    {
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var port = AsciiPort(new PortConfig_AsciiTCP { IP = "127.0.0.1", Port = ((IPEndPoint)server.LocalEndpoint).Port }, DataPortTypes.Ethernet_ASCII);
        var job = StartJob(port);

        using var client = await server.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var stream = client.GetStream();
        // Each line is sent with an LF ending.
        async Task Send(string line) => await stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\n"));

        await Send("A;1.5;2.5");
        Assert.True(await WaitForValues(job, 1.5f, 25f));

        // A line with an empty or unparsable field; the pause lets the port take it before the
        // next good line.
        await Send("A;x;");
        await Task.Delay(500);
        await Send("A;3.5;4.5");
        // 3.5 and 45 arriving show that the malformed line did not stop the port.
        Assert.True(await WaitForValues(job, 3.5f, 45f));
        await Send("A;bad;worse");
        await Task.Delay(500);
        // After the second bad line, the channels in memory still hold the last good values.
        Assert.Equal(3.5f, job.Units[0].Channels[0].GetValue());
        Assert.Equal(45f, job.Units[0].Channels[1].GetValue());
        await job.Stop();
    }

    [Fact]
    public void AsciiBufferDeliversEachLineOfAChunk()
    {
        var buffer = new AsciiBuffer(AsciiBuffer.LineTerminations.LineEnd, 4096, 100);
        var lines = new List<string>();
        buffer.PacketReceived += lines.Add;
        // One chunk holding a CRLF line and an LF line gives two events, each without its ending.
        buffer.Add(Encoding.ASCII.GetBytes("A;1.5;2.5\r\nB;3.5;4.5\n"));
        Assert.Equal(["A;1.5;2.5", "B;3.5;4.5"], lines);
    }

    /// <summary>
    /// DataStream set up as the program sets it up (before the job starts): once the job runs, a TCP client gets one line
    /// a second with the time and the running job's channel values; stopping the job stops the stream
    /// </summary>
    [Fact]
    public async Task DataStreamSendsTheRunningJobsValuesToATcpClient()
    {
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var job = InitJob(AsciiPort(new PortConfig_AsciiTCP { IP = "127.0.0.1", Port = ((IPEndPoint)server.LocalEndpoint).Port }, DataPortTypes.Ethernet_ASCII));
        // Binding to port 0 and stopping again finds a port that is most likely free for
        // DataStream.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var settings = new DataStreamSettings { TcpIpIsEnabled = true, Port = ((IPEndPoint)free.LocalEndpoint).Port };
        free.Stop();
        // Set up before the job starts; IsStarted after job.Start shows that the stream started
        // with the job.
        var dataStream = new DataStream(settings, job) { LogPrefix = "Job1: " };
        dataStream.Init();
        job.Start();
        Assert.True(dataStream.IsStarted);

        using var device = await server.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        await device.GetStream().WriteAsync(Encoding.ASCII.GetBytes("A;1.5;2.5\n"));

        using var client = await ConnectWhenListening(settings.Port);
        using var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        string line;
        // Lines sent before the device's values reach the job carry other values, so reading goes
        // on until one ends in ;1.5;25 or the stream ends; a null line fails Matches.
        do line = await reader.ReadLineAsync(cts.Token);
        while (line != null && !line.EndsWith(";1.5;25"));
        // Each line is a date, a time and then the channel values, all separated by ';'.
        Assert.Matches(@"^\d{4}-\d{2}-\d{2};\d{2}:\d{2}:\d{2};1\.5;25$", line);

        await job.Stop();
        // Stopping the job also stopped the stream.
        Assert.False(dataStream.IsStarted);
    }

    static async Task<TcpClient> ConnectWhenListening(int port)
    {
        TcpClient client = null;
        Assert.True(await TempFolder.WaitUntil(async () =>
        {
            // Each try uses a new TcpClient; a failed one is disposed and the poll tries again
            // until DataStream listens.
            var attempt = new TcpClient();
            try { await attempt.ConnectAsync(IPAddress.Loopback, port); client = attempt; return true; }
            catch (SocketException) { attempt.Dispose(); return false; }
        }));
        return client;
    }

    [Fact]
    public async Task DataStreamClosesItsClientsWhenTheJobStops()
    {
        var job = InitJob(new PortConfig_Simulator { PortType = DataPortTypes.Simulator, NumberOfUnits = 1 });
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var settings = new DataStreamSettings { TcpIpIsEnabled = true, Port = ((IPEndPoint)free.LocalEndpoint).Port };
        free.Stop();
        new DataStream(settings, job).Init();
        job.Start();

        using var client = await ConnectWhenListening(settings.Port);
        using var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // A first line proves that the connection is being served.
        Assert.NotNull(await reader.ReadLineAsync(cts.Token));

        await job.Stop();
        // Reads until the server closes the connection; if it never closes, the 10 s token cancels
        // the read and the test fails.
        while (await reader.ReadLineAsync(cts.Token) != null) { }
    }

    [Fact]
    public async Task FileAsciiIsRecorded()
    {
        var path = Path.Combine(folder.Path, "data.txt");
        var port = AsciiPort(new PortConfig_AsciiFile { Filepath = path, ReadingIntervalMSec = 100 }, DataPortTypes.File_ASCII);
        var job = StartJob(port);

        using var cts = new CancellationTokenSource();
        var writer = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                // The whole file is rewritten every 100 ms, stamped with the current time in the
                // port's DateTimeFormat.
                File.WriteAllText(path, DateTime.UtcNow.ToString(port.DateTimeFormat) + ";7.25;0.5\n");
                await Task.Delay(100);
            }
        });

        // 0.5 × 10 = 5 for CH2.
        Assert.True(await WaitForValues(job, 7.25f, 5f));
        cts.Cancel();
        // The writer has ended before the job stops reading the file.
        await writer;
        await job.Stop();
    }

    [Fact]
    public async Task SerialAsciiIsRecordedFromAPseudoTerminal()
    {
        var pty = new PtyPair();
        toDispose.Add(pty);
        // The test writes to end A; the port reads end B.
        string device = pty.A, reader = pty.B;

        // FieldsCount 3 matches lines like "A;12;3".
        var port = AsciiPort(new PortConfig_AsciiCOM { PortName = reader, Baudrate = 9600, FieldsCount = 3 }, DataPortTypes.Serial_ASCII);
        var job = StartJob(port);

        using var cts = new CancellationTokenSource();
        var writer = Task.Run(async () =>
        {
            using var tty = new FileStream(device, FileMode.Open, FileAccess.Write);
            while (!cts.IsCancellationRequested)
            {
                await tty.WriteAsync(Encoding.ASCII.GetBytes("A;12;3\n"));
                await tty.FlushAsync();
                await Task.Delay(200);
            }
        });

        // 3 × 10 = 30 for CH2.
        Assert.True(await WaitForValues(job, 12f, 30f));
        cts.Cancel();
        await writer;
        await job.Stop();
    }

    [Fact]
    public async Task WriteLockKeepsTheJobFromWriting()
    {
        var job = StartJob(new PortConfig_Simulator { PortType = DataPortTypes.Simulator, NumberOfUnits = 1 });
        Assert.True(await TempFolder.WaitUntil(async () => (await LastValues(connectionString, job)).Count == 5));

        db.ManualWriteLock = true;
        // 300 ms for a write already under way to finish before the lock time is taken.
        await Task.Delay(300);
        var lockedAt = DateTime.UtcNow.ToUnixTime();
        await Task.Delay(1500);
        // Rows of the job's channels stamped from the lock time on; there must be none while the
        // lock is set.
        var rows = await new ChannelDataRepository(connectionString).ReadChannelDataByChannelIdsAndInterval(
            job.Job.Units.SelectMany(u => u.Channels).Select(c => c.Id), lockedAt, long.MaxValue);
        Assert.Empty(rows);

        db.ManualWriteLock = false;
        // After the lock is released, rows newer than the lock time appear again.
        Assert.True(await TempFolder.WaitUntil(async () => (await LastValues(connectionString, job)).Count == 5
            && (await new ChannelDataRepository(connectionString).ReadMaxTimestampByJobId(job.Job.Id)) > lockedAt.ToUtcDateTime()));
        await job.Stop();
    }

    [Fact]
    public async Task LocationWritesGpsRowsFromTheSimulator()
    {
        // The emulator source needs no device.
        var location = new Location(new GPSSettings { SaveLocation = true, DataSource = GPSDataSources.Emulator, SaveLocationPeriodSec = 1 }, db);
        location.Start();
        var gps = new GPSDataRepository(connectionString);
        Assert.True(await WaitLong(async () => await gps.ReadLastGPSCoords() != null));
        location.Stop();
        Assert.False(location.IsStarted);
    }

    private static async Task<bool> WaitLong(Func<Task<bool>> condition)
    {
        // Up to three rounds of WaitUntil, for sources slower than one round; the result of one
        // last check is returned.
        for (int i = 0; i < 3 && !await TempFolder.WaitUntil(condition); i++) { }
        return await condition();
    }
}

/// <summary>
/// Tests in this collection never run in parallel with others, since they change the process-wide
/// BASE_DIR.
/// </summary>
[CollectionDefinition("BASE_DIR", DisableParallelization = true)]
public class BaseDirCollection { }

/// <summary>
/// The data reader program as Program.Main runs it (DataReader.Run, on a thread of its own), its base folder a temp
/// folder named by BASE_DIR. BASE_DIR belongs to the whole process (027's Program sets it too), so these tests run alone.
/// </summary>
[Collection("BASE_DIR")]
public class DataReaderProgramTests : IDisposable
{
    private readonly TempFolder folder = new();

    public void Dispose() => folder.Dispose();

    /// <summary>
    /// The program gets as far as the licence check, which refuses, and sets the jobs up without starting them. Job 1,
    /// started behind the check as the program starts it, reads the GPIO file; through the program's named pipe
    /// (028's client) the GPIO totals are listed with their values, and a new total is written to the pin's total file.
    /// </summary>
    [Fact]
    public async Task NamedPipeServerListsTheGpioTotalsAndSetsANewTotal()
    {
        // The GPIO data file the job reads, under the base folder's gpio folder.
        var gpioData = Path.Combine(folder.Path, "gpio", "gpio_data");
        var port = new PortConfig_AsciiFile
        {
            PortType = DataPortTypes.File_ASCII, Filepath = gpioData, ReadingIntervalMSec = 100,
            UnitNamesSource = UnitNamesSources.FixedName, FixedName = "GPIO", UIDSource = UIDSources.FromConfig, UID = "G1",
        };
        port.ChannelList.Add(new ChannelConfig_Ascii { ChannelUId = "CH1", Name = "Pin 17", Position = 1 });
        port.ChannelList.Add(new ChannelConfig_Ascii { ChannelUId = "CH2", Name = "Pin 17 total", Position = 2 });
        port.ChannelList.Add(new ChannelConfig_Ascii { ChannelUId = "CH3", Name = "Pin 27", Position = 3 });
        port.ChannelList.Add(new ChannelConfig_Ascii { ChannelUId = "CH4", Name = "Pin 27 total", Position = 4 });
        var appConfig = new AppConfig();
        appConfig.JobSettings.IsEnabled = true;
        appConfig.DataPorts.Add(port);
        folder.Write("config/AppConfig.json", Configs.ConvertAppConfigToString(appConfig));
        folder.Write("config/HardwareConfig.txt", "DeviceName=Test device\nDbType=SQLite\n");
        // The pins the program takes part in GPIO handling: 17 and 27.
        folder.Write("gpio/gpios", "PINS=\"17 27\"\n");
        // The db folder must exist for the SQLite file the program creates.
        Directory.CreateDirectory(Path.Combine(folder.Path, "db"));

        var previous = Environment.GetEnvironmentVariable("BASE_DIR");
        // BASE_DIR is set only around the constructor and restored right after, so the rest of the
        // process sees its previous value.
        Environment.SetEnvironmentVariable("BASE_DIR", folder.Path);
        var program = new DataReader.DataReader();
        Environment.SetEnvironmentVariable("BASE_DIR", previous);
        // A background thread, so the running program does not keep the test process alive.
        new Thread(program.Run) { IsBackground = true }.Start();

        // the licence check waits for the licence id; the program's handler of the check runs before this one
        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(program.LicenseMonitor != null)));
        var checkedOnce = new TaskCompletionSource();
        program.LicenseMonitor.LicenseChecked += sender => checkedOnce.TrySetResult();
        // Writing the licence id file lets the waiting check run.
        folder.Write("config/LicenseId.txt", "ABCDEFGH");
        await checkedOnce.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(program.LicenseMonitor.IsDataReaderLicenseValid(out _));
        var job = program.DataPortsMng.DataPortsJob;
        Assert.False(job.IsStarted);

        using var cts = new CancellationTokenSource();
        var writer = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                // Fields from position 1: CH1 = 1, CH2 = 3600, CH3 = 0, CH4 = 120.
                File.WriteAllText(gpioData, DateTime.UtcNow.ToString(port.DateTimeFormat) + ";1;3600;0;120\n");
                await Task.Delay(100);
            }
        });
        await Task.Delay(300); // the program's own Stop after the refused check runs on the thread pool
        // The job is started by hand, as the program would start it behind a valid licence.
        job.Start();

        // The pipe client finds the program's pipe through the base folder; 3000 is its timeout.
        var pipe = new NamedPipeClient(folder.Path, 3000);
        List<TotalChannelResponse> totals = null;
        Assert.True(await TempFolder.WaitUntil(async () =>
        {
            totals = await pipe.SendAsync<List<TotalChannelResponse>>("data-reader", new GetTotalChannelsRequest());
            // A total of 3600 for CH2 means the job has read the GPIO file.
            return totals?.Find(t => t.ChannelID == "CH2")?.Value == "3600";
        }));
        // Only CH2 and CH4 come back, in that order; CH4's value is 120 from the file.
        Assert.Equal(["CH2", "CH4"], totals.Select(t => t.ChannelID));
        Assert.Equal("120", totals[1].Value);
        Assert.All(totals, t => Assert.Equal("GPIO", t.UnitName));

        // a request sent while the server still closes the last connection can be cut off on Linux, so it is sent again
        Assert.True(await TempFolder.WaitUntil(async () =>
            await pipe.SendAsync<ACK>("data-reader", new SetNewValueRequest { Connection = totals[0].Connection, ChannelId = "CH2", Value = 7200 }) != null));
        // The new total for CH2 is written to pin 17's total file.
        Assert.Equal("7200", File.ReadAllText(Path.Combine(folder.Path, "gpio", "gpio_17_total")));
        // the web app's path (DataPortsMng) sets a GPIO total as well
        Assert.True(program.DataPortsMng.SetNewValue(totals[1].Connection, "CH4", 240));
        Assert.Equal("240", File.ReadAllText(Path.Combine(folder.Path, "gpio", "gpio_27_total")));

        // The writer stops before the job, so no new line arrives while it shuts down.
        cts.Cancel();
        await writer;
        await job.Stop();
    }
}
