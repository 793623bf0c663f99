/*
 * Hosts the web app in-process for a class fixture. InitializeAsync writes the hardware config and
 * a db folder into a TempFolder, loads the NLog config and builds the host through
 * Program.CreateHostBuilder, passing command-line overrides for the base folder, the SQLite file,
 * a port-0 endpoint and the Basic credentials. It then starts the host and creates two HttpClients
 * on the address the server reports: Client sends the Basic header and Anonymous sends none. Host,
 * Client and Anonymous stay null until InitializeAsync has run, and DisposeAsync stops and
 * disposes the host before deleting the folder.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using CloudExport.App;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog;
using Xunit;

namespace CloudExport.Tests;

/// <summary>
/// 027 started in-process as Program builds it, on 127.0.0.1 (free port), with its base folder in a temp folder and
/// Basic credentials tester/secret
/// </summary>
public class WebAppFixture : IAsyncLifetime
{
    public const string Username = "tester";
    public const string Password = "secret";
    private readonly string hardwareConfig;
    private readonly Action<IServiceCollection> configureServices;
    public TempFolder Folder { get; } = new();
    public IHost Host { get; private set; }
    public HttpClient Client { get; private set; }
    public HttpClient Anonymous { get; private set; }
    public int Port => Client.BaseAddress.Port;

    /// <summary>
    /// The default config names the device, selects SQLite and caps the database at 100 MB, values
    /// that WebAppTests reads back; derived fixtures can pass their own config and service changes
    /// through the protected constructor.
    /// </summary>
    public WebAppFixture() : this("DeviceName=Test device\nDbType=SQLite\nMaxDBSizeMB=100\n", null)
    {
    }

    /// <param name="hardwareConfig">the device's config/HardwareConfig.txt</param>
    /// <param name="configureServices">changes to the app's services</param>
    protected WebAppFixture(string hardwareConfig, Action<IServiceCollection> configureServices)
    {
        this.hardwareConfig = hardwareConfig;
        this.configureServices = configureServices;
    }

    public virtual async Task InitializeAsync()
    {
        Folder.Write("config/HardwareConfig.txt", hardwareConfig);
        Directory.CreateDirectory(Path.Combine(Folder.Path, "db"));
        LogManager.Setup().SetupExtensions(e => e.RegisterTarget<NLogTarget>("NLogTarget"))
            .LoadConfigurationFromFile(Path.Combine(AppContext.BaseDirectory, "webapp.nlog.config"));

        // The arguments act as command-line configuration keys, so they override only these
        // settings; the ConfigureServices hook does nothing when configureServices is null.
        Host = Program.CreateHostBuilder(new[]
        {
            $"--BaseDir={Folder.Path}",
            $"--ConnectionStrings:SQLite=Data Source={Path.Combine(Folder.Path, "db", "cloudexport.db")}",
            "--Kestrel:Endpoints:Http:Url=http://127.0.0.1:0",
            $"--BasicAuthentication:Username={Username}",
            $"--BasicAuthentication:Password={Password}",
        }).ConfigureServices(services => configureServices?.Invoke(services)).Build();
        await Host.StartAsync();

        // With port 0 the OS picks a free port, so the real URL is only known from the server's
        // address feature, after StartAsync has returned.
        var address = Host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        Anonymous = new HttpClient { BaseAddress = new Uri(address) };
        Client = new HttpClient { BaseAddress = new Uri(address) };
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Username}:{Password}")));
        // the app migrates its database in the background: the tests start once it answers from the database (204 while the tables are missing)
        for (int i = 0; i < 3 && !await TempFolder.WaitUntil(async () => (await Client.GetAsync("api/db/joblist")).StatusCode == HttpStatusCode.OK); i++) { }
    }

    public async Task DisposeAsync()
    {
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
        {
            // StopAsync gets at most 5 s, and a cancelled stop is swallowed so that Host.Dispose
            // and the folder removal still run.
            try { await Host.StopAsync(cts.Token); } catch (OperationCanceledException) { }
        }
        Host.Dispose();
        Folder.Dispose();
    }
}
