/*
 * Builds the DmsCloud stub and, on request, service 024 on loopback ports over one shared FakeDms,
 * and hands out services made from these parts. Start has to run first: it starts the stub, then
 * creates the cloud and auth clients on its address. StartService registers the FakeDms as every
 * repository and replaces ExportMonitor with the service's own, so later Settings calls and
 * service factories act on that monitor. DisposeAsync ends export and import work before stopping
 * the hosts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AutoMapper;
using DmsCloud;
using dmsCloudService.ApiClient;
using dmsCloudService.Caches;
using dmsCloudService.DbLayer.Repositories.Interfaces;
using dmsCloudService.Services;
using dmsCloudService.Services.Mappings;
using dmsCloudService.Services.Monitors;
using dmsCloudService.Services.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace dmsCloudService.Tests
{
    /// <summary>
    /// The services of 024 as the program joins them, over the in-memory DMS double and the DmsCloud stand-in on 127.0.0.1
    /// </summary>
    public sealed class Context : IAsyncDisposable
    {
        /// <summary>
        /// One FakeDms holds all jobs, units, channels and rows; it is shared by the hosted service
        /// and by every service made below.
        /// </summary>
        public FakeDms Dms { get; } = new FakeDms();
        public ExportMonitor ExportMonitor { get; private set; } = new ExportMonitor();
        public ImportMonitor ImportMonitor { get; } = new ImportMonitor();
        public WebApplication Cloud { get; private set; }
        public WebApplication Service { get; private set; }
        public CloudStore Store { get; private set; }
        public DmsCloudApiClient CloudClient { get; private set; }
        /// <summary>
        /// The AutoMapper configuration is built from MappingProfile alone.
        /// </summary>
        public IMapper Mapper { get; } = new MapperConfiguration(c => c.AddProfile<MappingProfile>()).CreateMapper();

        public static async Task<Context> Start(params string[] cloudArgs)
        {
            var context = new Context();
            // Port 0 gives a free port, and any arguments the test passes follow the fixed ones.
            context.Cloud = DmsCloud.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--contentRoot", Folder("stubs/DmsCloud") }.Concat(cloudArgs).ToArray());
            await context.Cloud.StartAsync();
            context.Store = context.Cloud.Services.GetRequiredService<CloudStore>();
            // Urls gives the address actually bound, so the port chosen for port 0 is known here.
            var baseUrl = context.Cloud.Urls.First() + "/";
            context.CloudClient = new DmsCloudApiClient(new HttpClient { BaseAddress = new Uri(baseUrl) });
            // The auth client uses the same host under "auth/" with the test credentials.
            context.Auth = new AuthApiClient(new HttpClient { BaseAddress = new Uri(baseUrl + "auth/") }, "test", "test");
            // The token goes on the monitor made with the context; StartService swaps in the
            // service's monitor afterwards.
            context.ExportMonitor.AccessToken = "token";
            return context;
        }

        public AuthApiClient Auth { get; private set; }

        /// <summary>
        /// 024's program with its shipped settings over the DMS double; its ExportMonitor becomes this context's
        /// </summary>
        public async Task<HttpClient> StartService()
        {
            var cloudUrl = Cloud.Urls.First() + "/";
            // The command-line values point the service's cloud and auth base URLs at the stub,
            // taking the place of the shipped settings for those keys.
            Service = dmsCloudService.Services.Program.Build(new[] { "--contentRoot", Folder("024_dmsCloudServiceServices"), "--urls", "http://127.0.0.1:0",
                "--DmsCloud:BaseUrl", cloudUrl, "--DmsAuth:BaseUrl", cloudUrl + "auth/" }, services =>
            {
                // The same FakeDms instance is registered for all eight repository interfaces, so
                // the service and the test see the same data.
                services.AddSingleton<IJobRepository>(Dms).AddSingleton<IUnitRepository>(Dms).AddSingleton<IChannelRepository>(Dms)
                    .AddSingleton<IChannelDataRepository>(Dms).AddSingleton<IEventRepository>(Dms).AddSingleton<IJobPropertyRepository>(Dms)
                    .AddSingleton<IImportRepository>(Dms).AddSingleton<IAggregationRepository>(Dms);
            });
            await Service.StartAsync();
            // From here on ExportMonitor is the service's singleton, so Settings changes what the
            // running service exports.
            ExportMonitor = Service.Services.GetRequiredService<ExportMonitor>();
            return new HttpClient { BaseAddress = new Uri(Service.Urls.First()) };
        }

        private static string Folder(string name)
        {
            // The search starts at the test binaries and climbs one folder at a time until a child
            // folder with this name exists.
            var directory = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(directory, name))) directory = Path.GetDirectoryName(directory.TrimEnd('/'));
            return Path.Combine(directory, name);
        }

        /// <summary>
        /// Cloud export settings: units and "Events"/"Job Properties" by connection
        /// </summary>
        public void Settings(params ExportUnitSettings[] units)
        {
            // The units list is replaced as a whole on the monitor's current export setting.
            ExportMonitor.GetCurrentExportSetting().Units = units.ToList();
        }

        /// <summary>
        /// All selects every channel of a connection, None sets the None flag, and Empty sets
        /// neither.
        /// </summary>
        public static ExportUnitSettings All(string connection) => new ExportUnitSettings { Connection = connection, AllChannels = new AllChannelsSettings { Selected = true } };
        public static ExportUnitSettings None(string connection) => new ExportUnitSettings { Connection = connection, None = true };
        public static ExportUnitSettings Empty(string connection) => new ExportUnitSettings { Connection = connection };

        /// <summary>
        /// A fresh JobService over the FakeDms, the clients and both monitors on each call.
        /// </summary>
        public JobService JobService() => new JobService(Dms, Dms, Dms, Dms, CloudClient, Auth, ExportMonitor, ImportMonitor, Mapper, NullLogger<dmsCloudService.Services.Interfaces.IJobService>.Instance);

        public ChannelService ChannelService() => new ChannelService(Dms, ExportMonitor);

        /// <summary>
        /// The cloud parameter lets a test swap in another client; without it the stub's client is
        /// used.
        /// </summary>
        public DataExportService ExportService(DmsCloudApiClient cloud = null) => new DataExportService(NullLogger<DataExportService>.Instance, Dms, Dms, Dms, Dms, Dms, Dms, Auth, cloud ?? CloudClient,
            ExportMonitor, new UnitsCache(Dms, Dms), ChannelService(), null, Mapper);

        public DataImportService ImportService(DmsCloudApiClient cloud = null) => new DataImportService(ExportMonitor, ImportMonitor, Dms, Dms, Dms, Dms, Dms, Dms, Dms, cloud ?? CloudClient, null, Mapper,
            NullLogger<DataImportService>.Instance);

        /// <summary>
        /// Polls every 50 ms and throws TimeoutException once the time is up, 20 s by default.
        /// </summary>
        public static async Task Until(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached");
                await Task.Delay(50);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Export is completed and import tokens are cancelled before the hosts stop, so
            // running work ends first.
            ExportMonitor.CompleteExport(true);
            foreach (var job in ImportMonitor.ImportResponse.Jobs.Values) job.CancellationTokenSource?.Cancel();
            // Service is null unless StartService ran.
            if (Service != null)
            {
                await Service.StopAsync();
                await Service.DisposeAsync();
            }
            await Cloud.StopAsync();
            await Cloud.DisposeAsync();
        }
    }
}
