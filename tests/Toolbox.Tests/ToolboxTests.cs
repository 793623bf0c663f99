using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CloudExport.Common;
using CloudExport.Common.Enums;
using CloudExport.Common.Extensions;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using CloudExport.Common.Models.UDP;
using CloudExport.Toolbox;
using CloudExport.Toolbox.Models;
using NLog;
using Xunit;

namespace Toolbox.Tests;

/// <summary>
/// The toolbox's non-UI classes: discovery replies (ClientUDP), reading a device's web API
/// (GetDeviceData) and the AppConfig that the Configurator saves
/// </summary>
public class ToolboxTests : IClassFixture<DeviceAppFixture>
{
    private readonly DeviceAppFixture app;

    public ToolboxTests(DeviceAppFixture app)
    {
        this.app = app;
    }

    /// <summary>
    /// Runs posted callbacks at once, as the UI thread's context would run them later
    /// </summary>
    private sealed class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => d(state);
    }

    private static async Task WaitFor(Func<bool> condition, int timeoutMs = 8000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition() && DateTime.UtcNow < end)
            await Task.Delay(50);
    }

    [Fact]
    public async Task ClientUdpAddsADeviceFromADiscoverResponseOncePerIp()
    {
        var programData = new ProgramData();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new InlineContext());
        var client = new ClientUDP(programData);
        SynchronizationContext.SetSynchronizationContext(previous);
        _ = client.ListenAsync();
        await Task.Delay(200);

        using var device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        async Task Send(object message)
        {
            // as the device (027) sends it: System.Text.Json with default options, enums as numbers
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, message.GetType()));
            await device.SendAsync(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 7004));
        }

        await Send(new RequestMessage(MessageTypes.DiscoverRequest));
        await Send(new DiscoverResponse("Pump 7", "hw-1", "LIC-1", "CloudExport", true));
        await WaitFor(() => programData.Devices.Count > 0);
        await Send(new DiscoverResponse("Renamed", "hw-1", "LIC-1", "CloudExport", true));
        await Task.Delay(300);

        var found = Assert.Single(programData.Devices);
        Assert.Equal("127.0.0.1", found.IP);
        Assert.Equal("Pump 7", found.Name);
        Assert.Equal("hw-1", found.HardwareCode);
        Assert.Equal("LIC-1", found.LicenseId);
        Assert.Equal("CloudExport", found.LicenseName);
        Assert.True(found.AppConfigExists);
    }

    /// <summary>
    /// GetDeviceData against the device web app (027): database summary (decimal size limit, SD storage), job count
    /// and job list, device info and the app's log; after a stop it reads again
    /// </summary>
    [Fact]
    public async Task GetDeviceDataReadsTheDeviceAppAndReadsAgainAfterAStop()
    {
        HttpClientFactoryWithAuth.Username = DeviceAppFixture.Username;
        HttpClientFactoryWithAuth.Password = DeviceAppFixture.Password;
        var device = new Device("127.0.0.1") { WebServerPort = app.Port };
        // an SSH session the first stop ends: the second run reads on without it
        var reader = new GetDeviceData(ref device) { SshClient = new SSHClient("127.0.0.1", 22, "user", "password", 1000) };

        var reading = reader.StartReading();
        await WaitFor(() => device.DB.NumberOfJobs == 1 && device.CloudExport.RawLog.Contains("CloudExport program start"), 30000);
        reader.StopReading();
        await reading.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal("SQLite", device.DB.Type);
        // the device counts its limit in decimal units (MaxDBSizeMB * 1000 * 1000)
        Assert.Equal(1.0, device.DB.DbSizeLimitGB, 6);
        Assert.True(device.DB.DbSizeUsedGB > 0);
        Assert.Equal("/dev/sda1", device.DB.SdPartition);
        Assert.Equal("/mnt/sd", device.DB.SdMountPoint);
        Assert.False(device.SSHConnected);

        LogManager.GetLogger("CloudExport.App.Program").Info("second run");
        reading = reader.StartReading();
        await WaitFor(() => device.CloudExport.RawLog.Contains("second run"), 15000);
        reader.StopReading();
        await reading.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Contains("second run", device.CloudExport.RawLog);
        Assert.DoesNotContain("ObjectDisposedException", device.CloudExport.RawLog);
        Assert.Contains("CloudExport program start", device.CloudExport.RawLog);

        var info = await reader.ReadDeviceInfo();
        Assert.Equal("Pump 7", info?.DeviceName);
        Assert.Equal("Job 1", Assert.Single(await reader.ReadJobListAsync() ?? []).Name);
    }

    [Fact]
    public async Task GetDeviceDataGivesNullWhenTheDeviceRefusesTheCredentials()
    {
        HttpClientFactoryWithAuth.Username = DeviceAppFixture.Username;
        HttpClientFactoryWithAuth.Password = "wrong";
        var device = new Device("127.0.0.1") { WebServerPort = app.Port };
        var reader = new GetDeviceData(ref device);

        Assert.Null(await reader.ReadDbInfoAsync());
        Assert.Null(await reader.ReadContainersStates());
        Assert.Equal("", await reader.ReadLogAsync("cloud-export-db", 50));
    }
}
