/*
 * Tests for settings reading, AppConfig JSON and licence checks, each run against files in its own
 * temporary folder. The files are written under the folder's "config" subfolder and under SDir,
 * then read back through Configs, ConfigValidation and LicenseMonitor. AppConfigWithPorts builds
 * one configuration that the reading, round-trip and validation tests share. The licence test
 * starts the monitor's loop in the background and waits for its first LicenseChecked event before
 * asserting.
 */
using CloudExport.Common;
using CloudExport.Common.Enums;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using Xunit;

namespace CloudExport.Tests;

/// <summary>
/// CloudExport.Common: the settings files under the base folder, AppConfig JSON, its validation, and the licence monitor
/// </summary>
public class CommonTests : IDisposable
{
    /// <summary>
    /// Each test gets a new class instance and so its own folder, which Dispose releases after the
    /// test.
    /// </summary>
    private readonly TempFolder folder = new();
    /// <summary>
    /// Second folder passed to AppSettings; the hardware code is read from its "hCode" file.
    /// </summary>
    private string SDir => Path.Combine(folder.Path, "s");

    public void Dispose() => folder.Dispose();

    /// <summary>
    /// Five ports of five different concrete types, three in DataPorts and two in DataPorts2, so
    /// the JSON round trip can show that each comes back as its own type. ConfigValidation accepts
    /// this configuration as built.
    /// </summary>
    private static AppConfig AppConfigWithPorts()
    {
        var appConfig = new AppConfig();
        appConfig.JobSettings.IsEnabled = true;
        appConfig.JobSettings.JobType = JobTypes.Job2;
        appConfig.DataPorts.Add(new PortConfig_Simulator { PortType = DataPortTypes.Simulator, NumberOfUnits = 3 });
        appConfig.DataPorts.Add(new PortConfig_AsciiTCP
        {
            PortType = DataPortTypes.Ethernet_ASCII, IP = "127.0.0.1", Port = 4100, DataSeparator = PortConfig_AsciiBase.DataSeparators.Comma,
            ChannelList = { new ChannelConfig_Ascii { ChannelUId = "P", Name = "Pressure", Position = 2, Factor = 0.5f } },
        });
        appConfig.DataPorts.Add(new PortConfig_ModbusRTU
        {
            PortType = DataPortTypes.Serial_Modbus, PortName = "/dev/ttyS1", Baudrate = 19200,
            ChannelList = { new ChannelConfig_Modbus { ChannelUId = "R", Register = 40, ModbusDataType = ModbusDataTypes.Float } },
        });
        appConfig.DataPorts2.Add(new PortConfig_AB
        {
            PortType = DataPortTypes.AB, PlcType = libplctag.PlcType.Micro800,
            ChannelList = { new ChannelConfig_AB { ChannelUId = "T", Tag = "Tank1", TagDataType = AbTagDataTypes.DINT } },
        });
        appConfig.DataPorts2.Add(new PortConfig_AsciiFile { PortType = DataPortTypes.File_ASCII, Filepath = "/tmp/gpio_data" });
        return appConfig;
    }

    [Fact]
    public async Task ConfigsReadsTheFilesUnderTheBaseFolder()
    {
        // A line starting with '#' sits among the key=value lines and must not stop the reading.
        folder.Write("config/HardwareConfig.txt", "# device\nDeviceName=Pump 7\nDbType=SQLite\nMaxDBSizeMB=250.5\nSdMountPoint=/mnt/sd\n");
        folder.Write("s/hCode", "hw-code-1\n");
        folder.Write("config/LicenseId.txt", "ABCD1234\n");
        // Written with the library's own serializer, so reading it back is a round trip.
        folder.Write("config/AppConfig.json", Configs.ConvertAppConfigToString(AppConfigWithPorts()));

        var configs = new Configs { AppSettings = new AppSettings(folder.Path, SDir) };
        await configs.ReadAsync(true, true);

        Assert.Equal("Pump 7", configs.HardwareConfig.DeviceName);
        Assert.Equal(DbTypes.SQLite, configs.HardwareConfig.DbType);
        Assert.Equal(250.5, configs.HardwareConfig.MaxDBSizeMB);
        Assert.Equal("/mnt/sd", configs.HardwareConfig.SdMountPoint);
        // The trailing newline written to hCode is not part of the value read.
        Assert.Equal("hw-code-1", configs.HardwareConfig.HardwareCode);
        // The connection string is not in HardwareConfig.txt; it points to db/cloudexport.db under
        // the base folder.
        Assert.Equal($"Data Source={Path.Combine(folder.Path, "db", "cloudexport.db")}", configs.HardwareConfig.ConnectionString);
        Assert.Equal("ABCD1234", configs.LicenseId);
        Assert.Equal(3, configs.AppConfig.DataPorts.Count);
    }

    [Fact]
    public void MissingOrBrokenFilesReadAsNothing()
    {
        // Nothing is written yet, so each reader returns null instead of throwing.
        Assert.Null(Configs.ReadHardwareConfig(folder.Path, SDir));
        Assert.Null(Configs.ReadLicenseId(folder.Path));
        Assert.Null(Configs.ReadAppConfig(folder.Path));

        // A whitespace-only licence id, JSON cut off mid-object and an unknown DbType each also
        // read as null.
        folder.Write("config/LicenseId.txt", "  \n");
        folder.Write("config/AppConfig.json", "{ \"DataPorts\": [ {\"PortType\": ");
        folder.Write("config/HardwareConfig.txt", "DbType=Oracle\n");
        Assert.Null(Configs.ReadLicenseId(folder.Path));
        Assert.Null(Configs.ReadAppConfig(folder.Path));
        Assert.Null(Configs.ReadHardwareConfig(folder.Path, SDir));
    }

    [Fact]
    public void AppConfigJsonKeepsEachPortsTypeAndChannels()
    {
        var json = Configs.ConvertAppConfigToString(AppConfigWithPorts());
        var read = Configs.ConvertStringToAppConfig(json);

        Assert.Equal(JobTypes.Job2, read.JobSettings.JobType);
        Assert.Equal(3, Assert.IsType<PortConfig_Simulator>(read.DataPorts[0]).NumberOfUnits);
        var tcp = Assert.IsType<PortConfig_AsciiTCP>(read.DataPorts[1]);
        Assert.Equal(4100, tcp.Port);
        // The Comma enum value maps to the "," string that splits incoming data.
        Assert.Equal(",", tcp.GetDataSeparator());
        var ascii = Assert.IsType<ChannelConfig_Ascii>(Assert.Single(tcp.ChannelList));
        Assert.Equal(2, ascii.Position);
        Assert.Equal(0.5f, ascii.Factor);
        var modbus = Assert.IsType<PortConfig_ModbusRTU>(read.DataPorts[2]);
        Assert.Equal(ModbusDataTypes.Float, Assert.IsType<ChannelConfig_Modbus>(modbus.ChannelList[0]).ModbusDataType);
        var ab = Assert.IsType<PortConfig_AB>(read.DataPorts2[0]);
        Assert.Equal(libplctag.PlcType.Micro800, ab.PlcType);
        // The channel was written with DINT and compares equal to Int32 after reading.
        Assert.Equal(AbTagDataTypes.Int32, Assert.IsType<ChannelConfig_AB>(ab.ChannelList[0]).TagDataType);
        Assert.IsType<PortConfig_AsciiFile>(read.DataPorts2[1]);

        // The older spelling of a port type reads as the same type
        var old = Configs.ConvertStringToAppConfig("{\"DataPorts\":[{\"PortType\":\"AsciiFile\",\"Filepath\":\"/tmp/x\"},{\"PortType\":\"OWAIOs\"}]}");
        Assert.Equal("/tmp/x", Assert.IsType<PortConfig_AsciiFile>(old.DataPorts[0]).Filepath);
        // "OWAIOs" reads as OWA_IOs and creates a PortConfig_OwaIOs.
        Assert.Equal(DataPortTypes.OWA_IOs, Assert.IsType<PortConfig_OwaIOs>(old.DataPorts[1]).PortType);
    }

    [Fact]
    public void ConfigValidationRefusesAConfigTheReaderCannotRun()
    {
        // The message is passed as the assert's failure text so a refusal shows its reason.
        Assert.True(ConfigValidation.CheckAppConfig(AppConfigWithPorts(), out var message), message);

        // Four faults go into one configuration: comma as both decimal and data separator, channel
        // id "P" used twice, a zero recording period, and a base port whose type needs another
        // class. The asserts below expect all four in one message, so checking does not stop at
        // the first fault.
        var bad = AppConfigWithPorts();
        var ascii = (PortConfig_AsciiTCP)bad.DataPorts[1];
        ascii.DecimalSeparator = PortConfig_AsciiBase.DecimalSeparators.Comma;
        ascii.ChannelList.Add(new ChannelConfig_Ascii { ChannelUId = "P" });
        bad.JobSettings.BaseRecordingPeriodSec = 0;
        bad.DataPorts2.Add(new PortConfig_Base { PortType = DataPortTypes.Serial_ASCII });

        Assert.False(ConfigValidation.CheckAppConfig(bad, out message));
        Assert.Contains("separator", message);
        Assert.Contains("channel id used more than once: P", message);
        Assert.Contains("recording period", message);
        Assert.Contains("do not match the port type", message);
    }

    [Fact]
    public async Task LicenseMonitorWithTheRefusingServerFindsNoValidModule()
    {
        folder.Write("config/HardwareConfig.txt", "DbType=SQLite\n");
        folder.Write("s/hCode", "HW-1");
        folder.Write("config/LicenseId.txt", "APP-1");
        // The file marks both modules valid until 2099 and was generated a day ago, yet the
        // asserts below expect the monitor to find no valid module.
        folder.Write("config/LicenseFile.json",
            "{\"client\":{\"company_name\":\"ACME\"},\"license_codes\":[{\"license_id\":\"APP-1\",\"hardware_code\":\"HW-1\",\"dms_modules\":["
            + "{\"dms_module\":\"DataReaderMultiUnit\",\"validity_date_time\":\"2099-01-01T00:00:00Z\",\"expiration_date_time\":\"2099-01-01T00:00:00Z\",\"IsValid\":true},"
            + "{\"dms_module\":\"CloudExport\",\"validity_date_time\":\"2099-01-01T00:00:00Z\",\"expiration_date_time\":\"2099-01-01T00:00:00Z\",\"IsValid\":true}]}],"
            + "\"generatedDtTm\":\"" + DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}");
        var configs = new Configs { AppSettings = new AppSettings(folder.Path, SDir) };
        await configs.ReadAsync(false, false);

        var monitor = new LicenseMonitor(configs.SoftwareInfo.VersionForOLM, configs.SoftwareInfo.ReleaseDate, configs);
        // Completes on the first LicenseChecked event; TrySetResult keeps later events from
        // throwing.
        var checkedOnce = new TaskCompletionSource();
        monitor.LicenseChecked += sender => checkedOnce.TrySetResult();
        // The monitor loop is started and not awaited; it keeps running after the test's asserts.
        _ = Task.Run(() => monitor.RunLicenseMonitorAsync());

        // Throws a TimeoutException if no check has finished within ten seconds.
        await checkedOnce.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("APP-1", monitor.LicenseId);
        Assert.Equal("ACME", monitor.License.Company);
        Assert.False(monitor.License.AnyModuleValid);
        // The out flag is also false when no data reader licence is valid.
        Assert.False(monitor.IsDataReaderLicenseValid(out var singleUnit));
        Assert.False(singleUnit);
        Assert.False(monitor.IsCloudExportLicenseValid());
        // Once a check has run, waiting returns the same License instance the monitor holds.
        Assert.Same(monitor.License, await monitor.WaitForLicenseAsync());
    }
}
