using System;
using System.Collections.Generic;
using System.Net.Http;
using dmsCloudService.ApiClient;
using dmsCloudService.Caches;
using dmsCloudService.DbLayer.Repositories;
using dmsCloudService.DbLayer.Repositories.Interfaces;
using dmsCloudService.Services.Hubs;
using dmsCloudService.Services.Interfaces;
using dmsCloudService.Services.Mappings;
using dmsCloudService.Services.Monitors;
using dmsCloudService.Services.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace dmsCloudService.Services
{
    /// <summary>
    /// Start of the dmsCloudService web service: DMS repositories, cloud API clients, monitors and services
    /// as singletons, and the SignalR hubs of the job, export and import notifications
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var configuration = builder.Configuration;
            var services = builder.Services;
            var connectionString = configuration.GetConnectionString("DMS");

            services.AddSingleton<IJobRepository>(new JobRepository(connectionString));
            services.AddSingleton<IUnitRepository>(new UnitRepository(connectionString));
            services.AddSingleton<IChannelRepository>(new ChannelRepository(connectionString));
            services.AddSingleton<IChannelDataRepository>(new ChannelDataRepository(connectionString));
            services.AddSingleton<IEventRepository>(new EventRepository(connectionString));
            services.AddSingleton<IJobPropertyRepository>(new JobPropertyRepository(connectionString));
            services.AddSingleton<IImportRepository>(new ImportRepository(connectionString));
            services.AddSingleton<IAggregationRepository>(new AggregationRepository(connectionString));

            services.AddSingleton<IDmsCloudApiClient>(new DmsCloudApiClient(
                new HttpClient() { BaseAddress = new Uri(configuration["DmsCloud:BaseUrl"]) }));
            services.AddSingleton<IAuthApiClient>(new AuthApiClient(
                new HttpClient() { BaseAddress = new Uri(configuration["DmsAuth:BaseUrl"]) },
                configuration["DmsAuth:ClientId"], configuration["DmsAuth:ClientSecret"]));

            var exportMonitor = new ExportMonitor();
            var exportSettings = configuration.GetSection("ExportSettings").Get<List<ExportSettings>>();
            if (exportSettings != null)
            {
                exportMonitor.ExportSettings = exportSettings;
            }
            services.AddSingleton(exportMonitor);
            services.AddSingleton<ImportMonitor>();
            services.AddSingleton<UnitsCache>();
            services.AddSingleton<IChannelService, ChannelService>();
            services.AddAutoMapper(cfg => { }, typeof(MappingProfile));

            services.AddSingleton<IJobService, JobService>();
            services.AddSingleton<IJobNotificationsService, JobNotificationsService>();
            services.AddSingleton<IExportNotificationsService, ExportNotificationsService>();
            services.AddSingleton<IImportNotificationsService, ImportNotificationsService>();
            services.AddSingleton<IDataExportService, DataExportService>();
            services.AddSingleton<IDataImportService, DataImportService>();
            services.AddSignalR();

            var app = builder.Build();

            // the notification services subscribe to the monitors' events when they are made
            app.Services.GetRequiredService<IJobNotificationsService>();
            app.Services.GetRequiredService<IExportNotificationsService>();
            app.Services.GetRequiredService<IImportNotificationsService>();

            app.MapHub<JobsHub>("/hubs/jobs");
            app.MapHub<ExportHub>("/hubs/export");
            app.MapHub<ImportHub>("/hubs/import");
            return app;
        }
    }
}
