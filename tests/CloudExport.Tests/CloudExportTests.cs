using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using catalog;
using CloudExport.App;
using CloudExport.App.Controllers;
using CloudExport.App.Helpers;
using CloudExport.App.Services;
using CloudExport.Common.ApiClients;
using CloudExport.Common.Enums;
using CloudExport.Common.Extensions;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using CloudExport.DataReader;
using CloudExport.DBLayer.Entities;
using CloudExport.DBLayer.Repositories;
using CloudExport.DBLayer.Repositories.Interfaces;
using DmsCloud;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace CloudExport.Tests;

/// <summary>
/// The DMS cloud stand-in on 127.0.0.1 and 027 built as Program builds it, pointed at the stand-in by its settings.
/// 027's host is not started: the licence server refuses, so its licence gate stays closed; the tests run the work
/// that the gate guards (the export, scanner and catalog loops) on the app's own services.
/// </summary>
public sealed class CloudExportContext : IAsyncDisposable
{
    public TempFolder Folder { get; } = new();
    public WebApplication Cloud { get; private set; }
    public CloudStore Store { get; private set; }
    public IHost App { get; private set; }
    public AppSettingsExtended Settings { get; private set; }
    public InMemoryStorage Storage { get; private set; }
    public DBWriter Db { get; private set; }
    public LicenseMonitor LicenseMonitor { get; private set; }
    private readonly CancellationTokenSource stop = new();
    private readonly List<Task> loops = new();

    public static async Task<CloudExportContext> Start(Action<AppConfig> configure = null, params string[] appArgs)
    {
        var context = new CloudExportContext();
        context.Cloud = DmsCloud.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--Clients:test-device=device-secret" });
        await context.Cloud.StartAsync();
        context.Store = context.Cloud.Services.GetRequiredService<CloudStore>();
        var cloud = context.Cloud.Urls.First();

        var folder = context.Folder;
        folder.Write("config/HardwareConfig.txt", "DeviceName=Cloud device\nDbType=SQLite\nMaxDBSizeMB=100\n");
        Directory.CreateDirectory(Path.Combine(folder.Path, "db"));
        context.App = CloudExport.App.Program.CreateHostBuilder(new[]
        {
            $"--BaseDir={folder.Path}",
            $"--ConnectionStrings:SQLite=Data Source={Path.Combine(folder.Path, "db", "cloudexport.db")}",
            $"--DmsCloudApi:BaseUrl={cloud}/device/",
            $"--DmsAuthApi:BaseUrl={cloud}/auth/",
            $"--DmsAuthClientConfiguration:Authentication:TokenEndpoint={cloud}/auth/connect/token",
            "--DmsAuthClientConfiguration:Authentication:ClientId=test-device",
            "--DmsAuthClientConfiguration:Authentication:ClientSecret=device-secret",
            $"--SignalR:DevicesHubUrl={cloud}/hubs/devices",
        }.Concat(appArgs).ToArray()).Build();

        context.Db = (DBWriter)context.Service<IDBWriter>();
        Assert.True(context.Db.ApplyMigration());
        context.Settings = context.Service<AppSettingsExtended>();
        var appConfig = new AppConfig();
        appConfig.CloudSettings.ExportToCloud = true;
        appConfig.JobSettings.ExportJobProperties = true;
        appConfig.GPSSettings.SaveLocation = true;
        configure?.Invoke(appConfig);
        context.Settings.AppConfig = appConfig;
        // the licence id set; the refusing licence server leaves a licence with no valid module
        context.LicenseMonitor = context.Service<LicenseMonitor>();
        await context.LicenseMonitor.AssignLicenseIdDownloadAndValidateLicense("ABCDEFGH");
        Assert.False(context.LicenseMonitor.IsCloudExportLicenseValid());
        context.Storage = context.Service<InMemoryStorage>();
        return context;
    }

    public T Service<T>() => App.Services.GetRequiredService<T>();

    /// <summary>
    /// The app's hosted service of that type, its loop delays shortened for the tests
    /// </summary>
    public T Hosted<T>() where T : BaseHostedService
    {
        var service = App.Services.GetServices<IHostedService>().OfType<T>().Single();
        foreach (var name in new[] { "refreshDelay", "errorDelay", "importDelay", "importJobPropertiesDelay" })
            typeof(BaseHostedService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, TimeSpan.FromMilliseconds(100));
        return service;
    }

    /// <summary>
    /// The company id, as ExportHostedService asks the auth API for it once the licence gate is passed
    /// </summary>
    public async Task SetCompanyId()
    {
        var response = await Service<IDmsAuthApiClient>().GetCompanyIdIfRootUserActivated("device@example.com");
        Assert.True(response.IsSuccessful);
        Storage.CompanyId = response.Item;
    }

    /// <summary>
    /// Runs a loop of a hosted service (the code behind its licence gate) until the end of the test
    /// </summary>
    public void Run(object service, string method)
    {
        var loop = (Task)service.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { stop.Token });
        loops.Add(loop);
    }

    public void Export()
    {
        var export = Hosted<ExportHostedService>();
        Run(export, "InitializeExport");
        Run(export, "InitializeExportGpsData");
        Run(Hosted<JobScannerHostedService>(), "AddLiveJobsToExport");
    }

    /// <summary>
    /// Job 1 of the app's DataPortsMng set up and started as DataReaderHostedService does, recording a simulator unit
    /// </summary>
    public DataPortsJob Record()
    {
        var job = Service<DataPortsMng>().DataPortsJob;
        var jobSettings = new JobSettings { IsEnabled = true, JobNamePrefix = "Cloud", BaseRecordingPeriodSec = 0.2 };
        var port = new PortConfig_Simulator { PortType = DataPortTypes.Simulator, IsEnabled = true, NumberOfUnits = 1, FixedName = "Sim" };
        job.Init(Settings, jobSettings, new List<PortConfig_Base> { port }, LicenseMonitor.License, Db, null);
        job.Start();
        return job;
    }

    public async Task<Job> RecordedJob(DataPortsJob job)
    {
        Assert.True(await TempFolder.WaitUntil(async () => job.Job?.Id > 0 && (await Service<IChannelDataRepository>().ReadLastValuesByJobAndUnitIds(job.Job.Id))?.Any() == true));
        return job.Job;
    }

    public async Task<List<ChannelData>> LocalData(int jobId)
    {
        var channelIds = await Service<IChannelDataRepository>().ReadChannelIdsByJobAndUnitIds(jobId);
        return (await Service<IChannelDataRepository>().ReadChannelDataByChannelIdsAndInterval(channelIds, -1, long.MaxValue)).ToList();
    }

    public CloudJob CloudJob(Job job)
    {
        lock (Store.Lock)
            return Store.Jobs.SingleOrDefault(j => j.Identifier == job.JobId);
    }

    public int CloudRowCount(CloudJob job)
    {
        lock (Store.Lock)
            return job.Units.SelectMany(u => u.Channels).Sum(c => Store.Data[c.Id].Count);
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        await Service<DataPortsMng>().DataPortsJob.Stop();
        try { await Task.WhenAll(loops).WaitAsync(TimeSpan.FromSeconds(5)); } catch (Exception) { }
        App.Dispose();
        await Cloud.StopAsync();
        await Cloud.DisposeAsync();
        Folder.Dispose();
    }
}

public class CloudExportTests
{
    /// <summary>
    /// A job recorded while the export runs is queued by the job scanner and arrives whole in the cloud: job, unit,
    /// channels, every channel-data row once, its job property and the GPS rows
    /// </summary>
    [Fact]
    public async Task RecordedJobIsExportedToTheCloud()
    {
        await using var context = await CloudExportContext.Start();
        await context.SetCompanyId();
        await context.Db.WriteGPSDataAsync(new GPSData { Timestamp = DateTime.UtcNow.ToUnixTime(), Latitude = 48.2, Longitude = 16.37 });
        context.Export();
        var recording = context.Record();
        var job = await context.RecordedJob(recording);
        Assert.True(await context.Db.UpsertJobPropertyAsync(new JobProperty(job.Id, "Well", "A-1", "well") { ModificationDateTime = DateTime.UtcNow.ToUnixTime() }));

        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(context.CloudJob(job) != null && context.Storage.GetActiveExports().Any())));
        await Task.Delay(500);
        await recording.Stop();
        var local = await context.LocalData(job.Id);
        var cloudJob = context.CloudJob(job);
        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(context.CloudRowCount(cloudJob) == local.Count)));

        Assert.Equal(job.Name, cloudJob.Name);
        var units = (await context.Service<IUnitRepository>().ReadUnitList(job.Id)).ToList();
        Assert.Equal(units.Select(u => u.Id).OrderBy(i => i), cloudJob.Units.Select(u => u.DmsId).OrderBy(i => i));
        var channels = new List<Channel>();
        foreach (var unit in units)
            channels.AddRange(await context.Service<IChannelRepository>().ReadChannelList(unit.Id));
        Assert.Equal(channels.Select(c => c.Id).OrderBy(i => i), cloudJob.Units.SelectMany(u => u.Channels).Select(c => c.DmsId).OrderBy(i => i));
        lock (context.Store.Lock)
        {
            foreach (var channel in cloudJob.Units.SelectMany(u => u.Channels))
                Assert.Equal(local.Where(d => d.ChannelId == channel.DmsId).Select(d => d.Timestamp).OrderBy(t => t), context.Store.Data[channel.Id].Select(p => p.Timestamp));
        }

        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(cloudJob.JobProperties.Any(p => p.Name == "Well"))));
        Assert.Equal("A-1", cloudJob.JobProperties.Single(p => p.Name == "Well").Value);
        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(context.Store.Gps.Count == 1)));
        Assert.Equal("ABCDEFGH", context.Store.Gps[0].LicenseId);

        // the blocks end once the stopped job is exported, and the cleaner drops the export
        Assert.True(await TempFolder.WaitUntil(async () =>
        {
            await context.Storage.CleanUpExports();
            return !context.Storage.GetExportingJobIds().Any();
        }));
    }

    /// <summary>
    /// A stopped job whose data has a gap longer than the export's read window is exported whole, the rows after the gap too
    /// </summary>
    [Fact]
    public async Task StoppedJobIsExportedWholeAcrossAGapInItsData()
    {
        await using var context = await CloudExportContext.Start(c => c.CloudSettings.ExportOfflineJobs = true);
        await context.SetCompanyId();
        var recording = context.Record();
        var job = await context.RecordedJob(recording);
        await recording.Stop();
        var recorded = await context.LocalData(job.Id);
        var channelIds = recorded.Select(d => d.ChannelId).Distinct().ToList();
        // past the export's first read window (10,000,000 ms shared by the channels) but within its second
        var afterGap = recorded.Max(d => d.Timestamp) + 15000000 / channelIds.Count;
        Assert.True(await context.Db.WriteChannelsDataAsync(channelIds.Select(id => new ChannelData(id, afterGap, 1)).ToList(), job));
        job.StopTime = afterGap.ToUtcDateTime();
        Assert.True(await context.Db.UpdateJobAsync(job));

        context.Run(context.Hosted<ExportHostedService>(), "InitializeExport");
        context.Run(context.Hosted<JobScannerHostedService>(), "AddOfflineJobsToExport");
        var local = await context.LocalData(job.Id);
        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(context.CloudJob(job) != null && context.CloudRowCount(context.CloudJob(job)) == local.Count)));
    }

    /// <summary>
    /// With ExportOfflineJobs the job scanner queues the completed jobs that the cloud does not hold complete
    /// </summary>
    [Fact]
    public async Task CompletedOfflineJobIsQueuedByTheJobScanner()
    {
        await using var context = await CloudExportContext.Start(c => c.CloudSettings.ExportOfflineJobs = true);
        await context.SetCompanyId();
        var recording = context.Record();
        var complete = await context.RecordedJob(recording);
        await recording.Stop();
        recording.Start();
        var offline = await context.RecordedJob(recording);
        await recording.Stop();
        Assert.NotEqual(complete.Id, offline.Id);
        lock (context.Store.Lock)
            context.Store.AddJob(new CloudJob { Identifier = complete.JobId, StartTime = complete.StartTime, StopTime = DateTime.UtcNow });

        context.Run(context.Hosted<JobScannerHostedService>(), "AddOfflineJobsToExport");
        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(context.Storage.GetExportingJobIds().Any())));
        Assert.Equal(offline.Id, Assert.Single(context.Storage.GetExportingJobIds()));
    }

    /// <summary>
    /// The catalog refresh (api/catalog/update) keeps the tables marked KeepLocalCopy, api/catalog serves their items,
    /// and a table updated in the cloud brings its new items
    /// </summary>
    [Fact]
    public async Task CatalogRefreshKeepsTheLocalTablesThatApiCatalogServes()
    {
        await using var context = await CloudExportContext.Start();
        await context.SetCompanyId();
        var updated = DateTime.UtcNow.AddDays(-1);
        lock (context.Store.Lock)
        {
            context.Store.Catalog["wells"] = new CatalogTable { Id = "1", Name = "wells", UpdatedAt = updated, KeepLocalCopy = true,
                Items = { new CatalogItem { Id = "w1", Name = "Well A", UpdatedAt = updated } } };
            context.Store.Catalog["pumps"] = new CatalogTable { Id = "2", Name = "pumps", UpdatedAt = updated,
                Items = { new CatalogItem { Id = "p1", Name = "Pump A", UpdatedAt = updated } } };
        }
        var controller = ActivatorUtilities.CreateInstance<CatalogController>(context.App.Services);
        async Task<List<string>> Names(string table) =>
            ((List<string>)Assert.IsType<OkObjectResult>(await controller.CatalogGetItemsShort(table)).Value).OrderBy(n => n).ToList();

        Assert.IsType<OkResult>(await controller.UpdateCatalogAsync());
        Assert.Equal(new[] { "Well A" }, await Names("wells"));
        Assert.False(context.Service<Catalog>().TableExists("pumps"));

        lock (context.Store.Lock)
        {
            var wells = context.Store.Catalog["wells"];
            wells.UpdatedAt = DateTime.UtcNow;
            wells.Items.Add(new CatalogItem { Id = "w2", Name = "Well B", UpdatedAt = DateTime.UtcNow });
        }
        Assert.IsType<OkResult>(await controller.UpdateCatalogAsync());
        Assert.Equal(new[] { "Well A", "Well B" }, await Names("wells"));
    }

    /// <summary>
    /// A job that the DB writer removes (marked for deletion) has its running export cancelled: its blocks end and it is dropped
    /// </summary>
    [Fact]
    public async Task RemovedJobHasItsExportCancelled()
    {
        await using var context = await CloudExportContext.Start();
        await context.SetCompanyId();
        context.Hosted<ExportCleanerHostedService>();
        context.Export();
        var job = await context.RecordedJob(context.Record());
        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(context.CloudJob(job) != null && context.CloudRowCount(context.CloudJob(job)) > 0)));
        var export = context.Storage.GetActiveExports().Single().Value;
        Assert.Contains(export.Blocks, b => !b.IsCompleted);

        Assert.True(await context.Db.MarkJobAsToDeleteAsync(job.Id));
        _ = context.Db.RunDataRemovalAsync(context.Settings.AppConfig);
        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(export.Blocks.All(b => b.IsCompleted))));
        Assert.DoesNotContain(job.Id, context.Storage.GetExportingJobIds());
    }

    /// <summary>
    /// The cloud refuses the export's start (unknown company, 403) and then its data (413): the export is queued
    /// again, retries the data, and every row arrives once when the cloud takes them
    /// </summary>
    [Fact]
    public async Task CloudErrorAnswersLeaveTheExportToRetry()
    {
        await using var context = await CloudExportContext.Start();
        context.Storage.CompanyId = Guid.NewGuid();
        context.Cloud.Configuration["DataPostMaxBytes"] = "1";
        context.Export();
        var recording = context.Record();
        var job = await context.RecordedJob(recording);
        await Task.Delay(1000);
        Assert.Null(context.CloudJob(job));

        await context.SetCompanyId();
        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(context.CloudJob(job) != null)));
        await Task.Delay(1000);
        Assert.Equal(0, context.CloudRowCount(context.CloudJob(job)));

        context.Cloud.Configuration["DataPostMaxBytes"] = "0";
        await recording.Stop();
        var local = await context.LocalData(job.Id);
        var cloudJob = context.CloudJob(job);
        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(context.CloudRowCount(cloudJob) == local.Count)));
        lock (context.Store.Lock)
        {
            foreach (var channel in cloudJob.Units.SelectMany(u => u.Channels))
                Assert.Equal(local.Where(d => d.ChannelId == channel.DmsId).Select(d => d.Timestamp).OrderBy(t => t), context.Store.Data[channel.Id].Select(p => p.Timestamp));
        }
    }

    /// <summary>
    /// The device subscribes to the cloud's devices hub with its client-credentials token; an SshOpenTunnel message is
    /// confirmed to the cloud, and the tunnel takes its error path (no docker engine).
    /// </summary>
    [Fact]
    public async Task DevicesHubSshOpenTunnelIsConfirmedToTheCloud()
    {
        await using var context = await CloudExportContext.Start();
        var listener = context.Hosted<WebSocketListenerService>();
        var connect = typeof(WebSocketListenerService).GetMethod("ConnectToHubAsync", BindingFlags.NonPublic | BindingFlags.Instance);
        await (Task)connect.Invoke(listener, new object[] { CancellationToken.None });

        using var cloud = new HttpClient { BaseAddress = new Uri(context.Cloud.Urls.First()) };
        var answer = await cloud.PostAsJsonAsync("/api/devices/ABCDEFGH/sshopentunnel",
            new { Certificate = "ssh-ed25519-cert-v01@openssh.com AAAA", ChannelNumber = 1, Endpoints = new[] { new { Id = "web", IsEnabled = true, IP = "127.0.0.1", Port = 80 } } });
        var id = (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(context.Store.Messages[id].Delivered)));
    }

    /// <summary>
    /// The export's cloud client repeats a call that a passing fault (503) fails; the catalog's NoRetry client does not
    /// </summary>
    [Fact]
    public async Task RetryClientRepeatsAPassingFaultAndTheNoRetryClientDoesNot()
    {
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var statuses = new[] { "503 Service Unavailable", "404 Not Found", "503 Service Unavailable", "503 Service Unavailable" };
        int requests = 0;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await server.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var head = new StringBuilder();
                var buffer = new byte[4096];
                while (!head.ToString().Contains("\r\n\r\n"))
                    head.Append(Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer)));
                var status = statuses[Math.Min(Interlocked.Increment(ref requests) - 1, statuses.Length - 1)];
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            }
        });
        await using var context = await CloudExportContext.Start(null, $"--DmsCloudApi:BaseUrl=http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/device/");
        await context.SetCompanyId();

        Assert.Null(await context.Service<IDmsCloudApiClient>().GetJobByIdentifierAsync("J-1", context.Storage.GetHeaders()));
        Assert.Equal(2, requests);
        await Assert.ThrowsAsync<HttpRequestException>(() => context.Service<IDmsCloudApiClientNoRetry>().GetTablesMetadataFromCatalogAsync(context.Storage.GetHeaders()));
        Assert.Equal(3, requests);
    }
}
