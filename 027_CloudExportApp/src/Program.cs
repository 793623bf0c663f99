/*
 * Builds and runs the web host that serves the controllers and runs the export application's
 * background services. Service configuration runs synchronously while the host is built. It blocks
 * until a hardware config can be read and the clock reports synchronisation. The settings built
 * from that config, including a connection string chosen by its database type, are shared as
 * singletons by the repositories and hosted services registered after them. Endpoints without
 * their own authorization rules require a user authenticated by the basic authentication scheme.
 */
using CloudExport.App.Services;
using CloudExport.Common;
using CloudExport.Common.Enums;
using CloudExport.Common.Extensions;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using CloudExport.Common.Models.OlmCon;
using CloudExport.Common.Models.WebServerApi;
using CloudExport.Common.Models.WebServerApi.ApiClient;
using CloudExport.DataReader;
using CloudExport.DBLayer.Repositories;
using mivira;
using CloudExport.App.Services.Interfaces;
using CloudExport.Common.Docker;
using CloudExport.DBLayer.Repositories.Interfaces;
using NLog;
using System;
using System.IO;
using System.Runtime;
using System.Threading.Tasks;
using CloudExport.App.Authentication;
using CloudExport.App.Extensions;
using CloudExport.App.Helpers;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog.Extensions.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Hosting;

namespace CloudExport.App
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // Build runs the ConfigureServices delegate below, so the waits for hardware config
            // and time synchronisation happen here, before RunAsync.
            IHost? host = CreateHostBuilder(args).Build();

            var controllerFeature = new ControllerFeature();
            var appPartManager = host.Services.GetRequiredService<ApplicationPartManager>();
            // Populate the feature
            appPartManager.PopulateFeature(controllerFeature);

            // Runs until shutdown; the hosted services are started in the order they are
            // registered below.
            await host.RunAsync();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // Listens over plain HTTP on every interface, on the port from
                    // Constants.API_PORT.
                    webBuilder.UseUrls($"http://*:{Constants.API_PORT}");
                    webBuilder.Configure((context, app) =>
                    {
                        var env = context.HostingEnvironment;
                        // Outside Development, unhandled exceptions are re-executed against
                        // /Home/Error and HSTS headers are sent; in Development neither is added.
                        if (!env.IsDevelopment())
                        {
                            app.UseExceptionHandler("/Home/Error");
                            // The default HSTS value is 30 days. You may want to change this for production scenarios, see https://aka.ms/aspnetcore-hsts.
                            app.UseHsts();
                        }

                        app.UseStaticFiles();

                        // Routing must come before authentication and authorization, and both
                        // before UseEndpoints, so the chosen endpoint's authorization metadata is
                        // known when policies are checked.
                        app.UseRouting();
                        app.UseAuthentication();
                        app.UseAuthorization();

                        app.UseEndpoints(endpoints =>
                        {
                            endpoints.MapControllers();
                            // A path with no attribute route falls back to the Device controller's
                            // ChannelsJob1 action, so '/' maps there; '/Device/X/5' maps to action
                            // X with id 5.
                            endpoints.MapControllerRoute(
                                name: "default",
                                pattern: "{controller=Device}/{action=ChannelsJob1}/{id?}").RequireAuthorization();
                        });
                    });
                })
                .ConfigureServices((context, services) =>
                {
            
                    var configuration = context.Configuration;

                    var baseDir = configuration.GetBaseDir();
                    var sDir = configuration.GetSDir();


                    Environment.SetEnvironmentVariable("BASE_DIR", baseDir);
                    var logger = LogManager.GetCurrentClassLogger();
                    logger.Info("CloudExport program start");


                    // Directories and the default config are only created on Windows; elsewhere
                    // nothing is created here.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        CreateDirectories(baseDir, sDir);
                    }


                    // NLog: Setup NLog for Dependency injection
                    services.AddLogging(loggingBuilder =>
                    {
                        // configure Logging with NLog
                        loggingBuilder.ClearProviders();
                        // Sends the ILogger output used by the hosted services to NLog in place of
                        // the default providers.
                        loggingBuilder.AddNLog();
                    });

                    // The buffering target is registered only when the NLog configuration defines
                    // a target of this type named NLogTarget.
                    var target = NLog.LogManager.Configuration.FindTargetByName<NLogTarget>("NLogTarget");
                    if (target != null) services.AddSingleton(target);

                    logger.Info("Reading software info...");
                    // .Result blocks the startup thread until the software info has been read.
                    SoftwareInfo softwareInfo = Configs.ReadSoftwareInfo().Result;
                    services.AddSingleton(softwareInfo);

                    HardwareConfig? hardwareConfig;
                    // Retries every 5 seconds, logging an error each time, with no upper limit;
                    // startup cannot continue without a hardware config.
                    while ((hardwareConfig = Configs.ReadHardwareConfig(baseDir, sDir)) == null)
                    {
                        logger.Error("Waiting for HardwareConfig...");
                        Task.Delay(5000).Wait();
                    }

                    logger.Info("Waiting for time synchronisation...");
                    // Polls once a second, with no upper limit, until DateTimeInfo reports the
                    // clock as synchronised.
                    while (!DateTimeInfo.CheckIfTimeSynchronised())
                    {
                        Task.Delay(1000).Wait();
                    }

                    logger.Info($"DateTime UTC now: {DateTime.UtcNow}");


                    // The connection string is looked up under the name of the hardware config's
                    // DbType value.
                    AppSettingsExtended appSettings = new AppSettingsExtended(configuration, hardwareConfig,
                        baseDir, sDir, CloudExport.Common.Extensions.ConfigurationExtensions.GetConnectionString(configuration, hardwareConfig.DbType.ToString()));
                    services.AddSingleton(appSettings);
                    
                    // Fills appSettings.AppConfig in the background; DataReaderHostedService waits
                    // on it before starting jobs.
                    services.AddHostedService<AppConfigHostedService>();

                    LicenseMonitor licenseMonitor = new LicenseMonitor(baseDir, softwareInfo, hardwareConfig.HardwareCode);
                    services.AddSingleton(licenseMonitor);
                    services.AddHostedService<LicenseMonitorHostedService>();

                    // Every repository receives the same connection string; each factory runs on
                    // first resolution and yields one shared instance.
                    services.AddSingleton<IDBWriter>(_ => new DBWriter(appSettings.ConnectionString));
                    services.AddSingleton<IJobRepository>(_ => new JobRepository(appSettings.ConnectionString));
                    services.AddSingleton<IUnitRepository>(_ => new UnitRepository(appSettings.ConnectionString));
                    services.AddSingleton<IChannelRepository>(_ => new ChannelRepository(appSettings.ConnectionString));
                    services.AddSingleton<IChannelDataRepository>(_ => new ChannelDataRepository(appSettings.ConnectionString));
                    services.AddSingleton<IGPSRepository>(_ => new GPSDataRepository(appSettings.ConnectionString));
                    services.AddSingleton<IDbInfoRepository>(_ => new DbInfoRepository(appSettings.ConnectionString));
                    services.AddSingleton<ILogsRepository>(_ => new LogsRepository(appSettings.ConnectionString));
                    services.AddSingleton<IJobPropertiesRepository>(_ => new JobPropertiesRepository(appSettings.ConnectionString));
                    services.AddHostedService<DbMonitorHostedService>();

                    services.AddSingleton<MiviRa>();
                    services.AddSingleton<DataPortsMng>();
                    services.AddHostedService<DataReaderHostedService>();
                    services.AddHostedService<DataStreamHostedService>();
                    services.AddHostedService<LocationHostedService>();

                    services.AddSingleton<InMemoryStorage>();
                    services.AddSingleton(new catalog.Catalog(baseDir));
                    // Registered as a singleton first and then handed to the host through a
                    // factory, so the instance the host runs is the same one that other services
                    // can inject.
                    services.AddSingleton<CatalogHostedService>();
                    services.AddHostedService(sp => sp.GetRequiredService<CatalogHostedService>());
                    services.AddHostedService<ExportHostedService>();
                    services.AddHostedService<JobScannerHostedService>();
                    services.AddHostedService<ExportCleanerHostedService>();
                    services.AddHostedService<UdpServerHostedService>();

                    services.AddSingleton<DockerApiClient>();
                    
                    // register all mappings in the web assembly
                    services.AddMappings();

                    //register ApiClients
                    services.AddApiClients(configuration);

                    services.AddSingleton<ISshTunnelService, SshTunnelService>();

                    // Configure authentication handler
                    services.AddAuthentication("BasicAuthentication")
                        .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>("BasicAuthentication", null);

                    // Requires an authenticated user for every endpoint that declares no
                    // authorization rules of its own, attribute-routed controllers included.
                    services.AddAuthorization(options =>
                    {
                        options.FallbackPolicy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder()
                            .RequireAuthenticatedUser()
                            .Build();
                    });
                            
                    
                    // Enums are read and written in JSON as their names rather than as numbers.
                    services.AddControllersWithViews().AddJsonOptions(options =>
                    {
                        options.JsonSerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
                    });
                    services.AddHostedService<WebSocketListenerService>();
                    services.AddSingleton<SharedMemory>();
                });

        /// <summary>
        /// Creates the base directory, the config and db folders and sDir when they are missing. A
        /// default HardwareConfig.txt from the application's Data folder is copied in when absent.
        /// Any exception is logged and swallowed, and startup continues with whatever was created.
        /// </summary>
        private static void CreateDirectories(string baseDir, string sDir)
        {
            try
            {
                if (!Directory.Exists(baseDir))
                {
                    Directory.CreateDirectory(baseDir);
                }

                string configFile = Path.Combine(baseDir, "config", "HardwareConfig.txt");
                // An existing HardwareConfig.txt is never overwritten.
                if (!File.Exists(configFile))
                {
                    string path = AppContext.BaseDirectory;
                    string hCodeSrc = Path.Combine(path, "Data", "HardwareConfig.txt");
                    Directory.CreateDirectory(Path.GetDirectoryName(configFile));
                    File.Copy(hCodeSrc, configFile);
                }

                // A new GUID is written to hCode only when sDir itself is created; an existing
                // sDir without hCode gets none.
                if (!Directory.Exists(sDir))
                {
                    Directory.CreateDirectory(sDir);
                    File.WriteAllText(Path.Combine(sDir,"hCode"), Guid.NewGuid().ToString());
                }

                string dbFolder = Path.Combine(baseDir, "db");
                if (!Directory.Exists(dbFolder))
                {
                    Directory.CreateDirectory(dbFolder);
                }

                
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex, "Failed to create directories or copy default HardwareConfig");
            }
        }
    }
}
