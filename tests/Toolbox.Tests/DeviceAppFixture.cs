using System.Net;
using System.Net.Http.Headers;
using System.Text;
using CloudExport.App;
using CloudExport.App.Services;
using CloudExport.DBLayer.Entities;
using CloudExport.DBLayer.Repositories.Interfaces;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog;
using Xunit;

namespace Toolbox.Tests;

/// <summary>
/// The device web app (027) started in-process as its Program builds it, on 127.0.0.1 (free port), with its base
/// folder in a temp folder, Basic credentials tester/secret and one job in its database. Its UDP discovery server is
/// left out: it takes the fixed port 7003, which tests/CloudExport.Tests' web app answers discovery on.
/// </summary>
public sealed class DeviceAppFixture : IAsyncLifetime
{
    public const string Username = "tester";
    public const string Password = "secret";
    public string BaseDir { get; } = Path.Combine(Path.GetTempPath(), "toolbox-tests-" + Guid.NewGuid().ToString("N"));
    public IHost Host { get; private set; } = null!;
    public int Port { get; private set; }

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(BaseDir, "config"));
        Directory.CreateDirectory(Path.Combine(BaseDir, "db"));
        File.WriteAllText(Path.Combine(BaseDir, "config", "HardwareConfig.txt"),
            "DeviceName=Pump 7\nDbType=SQLite\nMaxDBSizeMB=1000\nDbStorage=SD\nSdPartition=/dev/sda1\nSdMountPoint=/mnt/sd\n");
        LogManager.Setup().SetupExtensions(e => e.RegisterTarget<NLogTarget>("NLogTarget"))
            .LoadConfigurationFromFile(Path.Combine(AppContext.BaseDirectory, "webapp.nlog.config"));

        Host = Program.CreateHostBuilder(new[]
        {
            $"--BaseDir={BaseDir}",
            $"--ConnectionStrings:SQLite=Data Source={Path.Combine(BaseDir, "db", "cloudexport.db")}",
            "--Kestrel:Endpoints:Http:Url=http://127.0.0.1:0",
            $"--BasicAuthentication:Username={Username}",
            $"--BasicAuthentication:Password={Password}",
        }).ConfigureServices(services => services.Remove(services.Single(s => s.ImplementationType == typeof(UdpServerHostedService))))
        .Build();
        await Host.StartAsync();
        Port = new Uri(Host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;

        // the app migrates its database in the background (204 while the tables are missing)
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Username}:{Password}")));
        for (int i = 0; i < 300 && (await client.GetAsync("api/db/joblist")).StatusCode != HttpStatusCode.OK; i++)
            await Task.Delay(100);
        await Host.Services.GetRequiredService<IDBWriter>().CreateNewJobAsync(new Job("Job 1", Job.JobTypes.Job, new List<Unit>()));
    }

    public async Task DisposeAsync()
    {
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
        {
            try { await Host.StopAsync(cts.Token); } catch (OperationCanceledException) { }
        }
        Host.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(BaseDir, true); } catch (IOException) { }
    }
}
