/*
 * Builds and runs the web service. Build registers the DMS repositories over one connection
 * string, the two cloud API clients with their base addresses, the monitors, AutoMapper and the
 * job, notification, export and import services, then lets the caller swap registrations before
 * building. After building, it resolves the notification and export services and loads licence,
 * company and headers into the export monitor. It then logs in to the cloud and maps the SignalR
 * hubs and HTTP endpoints. The export endpoints all use the one ExportMonitor instance their
 * lambdas capture, so its state persists between calls.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using dmsCloudService.ApiClient;
using dmsCloudService.Caches;
using dmsCloudService.Common.Enums;
using dmsCloudService.DbLayer.Repositories;
using dmsCloudService.DbLayer.Repositories.Interfaces;
using dmsCloudService.Services.Hubs;
using dmsCloudService.Services.Interfaces;
using dmsCloudService.Services.Mappings;
using dmsCloudService.Services.Enums;
using dmsCloudService.Services.Monitors;
using dmsCloudService.Services.Requests;
using dmsCloudService.Services.Responses;
using dmsCloudService.Services.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace dmsCloudService.Services
{
    /// <summary>
    /// Start of the dmsCloudService web service: DMS repositories, cloud API clients, monitors and services
    /// as singletons, the cloud login, the SignalR hubs of the job, export and import notifications and one route per job
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Main only builds and runs, so a caller can get the configured app from Build without
        /// starting it.
        /// </summary>
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <param name="replace">registrations that replace the ones above (the tests' in-memory DMS database)</param>
        public static WebApplication Build(string[] args, Action<IServiceCollection> replace = null)
        {
            var builder = WebApplication.CreateBuilder(args);
            var configuration = builder.Configuration;
            var services = builder.Services;
            // One connection string feeds every repository below; if the DMS entry is absent the
            // null is passed on unchanged.
            var connectionString = configuration.GetConnectionString("DMS");

            // Each repository is an instance created right here, so every request shares that same
            // object.
            services.AddSingleton<IJobRepository>(new JobRepository(connectionString));
            services.AddSingleton<IUnitRepository>(new UnitRepository(connectionString));
            services.AddSingleton<IChannelRepository>(new ChannelRepository(connectionString));
            services.AddSingleton<IChannelDataRepository>(new ChannelDataRepository(connectionString));
            services.AddSingleton<IEventRepository>(new EventRepository(connectionString));
            services.AddSingleton<IJobPropertyRepository>(new JobPropertyRepository(connectionString));
            services.AddSingleton<IImportRepository>(new ImportRepository(connectionString));
            services.AddSingleton<IAggregationRepository>(new AggregationRepository(connectionString));

            // new Uri throws when DmsCloud:BaseUrl is missing, so startup fails before the app is
            // built.
            services.AddSingleton<IDmsCloudApiClient>(new DmsCloudApiClient(
                new HttpClient() { BaseAddress = new Uri(configuration["DmsCloud:BaseUrl"]) }));
            services.AddSingleton<IAuthApiClient>(new AuthApiClient(
                new HttpClient() { BaseAddress = new Uri(configuration["DmsAuth:BaseUrl"]) },
                configuration["DmsAuth:ClientId"], configuration["DmsAuth:ClientSecret"]));

            // Created by hand rather than by the container, so the endpoint lambdas below capture
            // this very instance, which is also the registered singleton.
            var exportMonitor = new ExportMonitor();
            // Without an ExportSettings section Get returns null, and the monitor's ExportSettings
            // is left as it was.
            var exportSettings = configuration.GetSection("ExportSettings").Get<List<ExportSettings>>();
            if (exportSettings != null)
            {
                exportMonitor.ExportSettings = exportSettings;
            }
            services.AddSingleton(exportMonitor);
            services.AddSingleton<ImportMonitor>();
            services.AddSingleton<UnitsCache>();
            services.AddSingleton<IChannelService, ChannelService>();
            // Picks up profiles from the assembly holding MappingProfile; the empty lambda adds no
            // further configuration.
            services.AddAutoMapper(cfg => { }, typeof(MappingProfile));

            services.AddSingleton<IJobService, JobService>();
            services.AddSingleton<IJobNotificationsService, JobNotificationsService>();
            services.AddSingleton<IExportNotificationsService, ExportNotificationsService>();
            services.AddSingleton<IImportNotificationsService, ImportNotificationsService>();
            services.AddSingleton<IDataExportService, DataExportService>();
            services.AddSingleton<IDataImportService, DataImportService>();
            services.AddSignalR();
            // Runs after every registration above, so a service registered again here is the one
            // resolved when a single instance is requested.
            replace?.Invoke(services);

            var app = builder.Build();

            // the notification and export services subscribe to the monitors' events when they are made
            app.Services.GetRequiredService<IJobNotificationsService>();
            app.Services.GetRequiredService<IExportNotificationsService>();
            app.Services.GetRequiredService<IImportNotificationsService>();
            // The import service is not resolved here, so it is created on first use by the import
            // endpoint.
            app.Services.GetRequiredService<IDataExportService>();

            // cloud login: the token, licence, company and headers that the export and the API clients read
            exportMonitor.LicenseId = configuration["DmsCloud:LicenseId"];
            exportMonitor.CompanyId = configuration.GetValue<Guid>("DmsCloud:CompanyId");
            // Each child of DmsCloud:Headers becomes one header, its key as the name and its value
            // as the value.
            foreach (var header in configuration.GetSection("DmsCloud:Headers").GetChildren())
            {
                exportMonitor.AddHeader(header.Key, header.Value);
            }
            // Login blocks startup until it returns; a refused login or an HttpRequestException is
            // only logged, so the service starts anyway without a valid token.
            try
            {
                var login = app.Services.GetRequiredService<IAuthApiClient>().GetAccessTokenByClientCredentials().GetAwaiter().GetResult();
                // The token is stored before IsSuccessful is checked, so a refused login still
                // overwrites it with whatever Item holds.
                exportMonitor.AccessToken = login.Item;
                if (!login.IsSuccessful)
                {
                    app.Logger.LogError("Cloud login refused: {Message}", login.Message);
                }
            }
            catch (HttpRequestException ex)
            {
                app.Logger.LogError("Cloud login failed: {Message}", ex.Message);
            }

            app.MapHub<JobsHub>("/hubs/jobs");
            app.MapHub<ExportHub>("/hubs/export");
            app.MapHub<ImportHub>("/hubs/import");

            app.MapGet("/api/jobs", (IJobService jobService) => jobService.GetJobs());
            // An empty identifiers array is passed on as null rather than as an empty array.
            app.MapGet("/api/jobs/statuses", (IJobService jobService, string[] identifiers) =>
                jobService.GetJobsWithStatuses(identifiers.Length == 0 ? null : identifiers));
            app.MapGet("/api/jobs/several", (IJobService jobService, string[] identifiers) => jobService.GetJobsByIdentifiers(identifiers));
            app.MapGet("/api/jobs/{identifier}", (IJobService jobService, string identifier) => jobService.GetByIdentifier(identifier));
            app.MapGet("/api/jobs/{identifier}/statuses", (IJobService jobService, string identifier) => jobService.GetByIdentifierWithStatuses(identifier));
            app.MapPost("/api/jobs/{identifier}/stoptime", (IJobService jobService, string identifier) =>
                jobService.UpdateCloudJobStopTimeOnCompletion(identifier, exportMonitor.AccessToken));
            app.MapGet("/api/cloud/jobs", (IJobService jobService) => jobService.GetCloudJobWithStatuses());
            app.MapGet("/api/cloud/jobs/paged", (IJobService jobService, int skip, int take, JobType[] jobTypes) =>
                jobService.GetCloudJobWithStatusesPaged(skip, take, jobTypes));
            app.MapGet("/api/cloud/database", (IDataExportService exportService) => exportService.GetDatabaseInfo());

            // Answers with an object holding the ok flag and the warnings from validation.
            app.MapPost("/api/export/validate", async (IDataExportService exportService, ExportJobDataRequest request) =>
            {
                var (ok, warnings) = await exportService.ValidateExportRequest(request);
                return new { ok, warnings };
            });
            app.MapPost("/api/export/start", async (IDataExportService exportService, IUnitRepository unitRepository, IChannelService channelService,
                ExportJobDataRequest request) =>
            {
                // Each start replaces ExportId; a requested job's entry in Jobs is overwritten
                // with a fresh response, while other jobs' entries stay.
                exportMonitor.ExportId = Guid.NewGuid();
                var exportChannels = new List<ExportChannel>();
                // For each requested job, collects the export channels of every unit of that job,
                // looked up by the unit's connection.
                foreach (var identifier in request.JobIdentifiers)
                {
                    exportMonitor.Jobs[identifier] = new ExportJobResponse();
                    foreach (var unit in await unitRepository.GetUnitsByJobIdentifier(identifier))
                    {
                        exportChannels.AddRange(await channelService.GetExportChannelsByJobIdentifiersAndUnitConnection(identifier, unit.Connection));
                    }
                }
                // Appended to the monitor's list, so channels from an earlier start remain in it.
                exportMonitor.ExportChannels.AddRange(exportChannels);
                // StartExport runs before the channel data export is awaited, and the reply is
                // sent only after that export call completes.
                exportMonitor.StartExport(new ExportResponse());
                await exportService.ExportJobChannelData(exportChannels, exportMonitor.LicenseId, exportMonitor.CompanyId);
                return new { exportMonitor.ExportId, exportMonitor.Jobs };
            });
            app.MapPost("/api/export/pause", () => exportMonitor.PauseExport(new ExportResponse()));
            app.MapPost("/api/export/stop/{identifier}", (string identifier) => exportMonitor.StopExport(identifier));
            // cancel is a simple value on a POST without a body parameter, so it binds from the
            // query string.
            app.MapPost("/api/export/complete", (bool cancel) => exportMonitor.CompleteExport(cancel));
            app.MapPost("/api/export/drop", (IDataExportService exportService) => exportService.DropExportData());
            app.MapPost("/api/export/language/{language}", (Language language) => exportMonitor.SetLanguage(language));

            // The list of jobs to import is bound from the JSON body.
            app.MapPost("/api/import", (IDataImportService importService, List<ImportJobRequest> jobs) => importService.ImportJobsFromCloudAsync(jobs));
            return app;
        }
    }
}
