/*
 * Three SignalR hubs let clients subscribe to or unsubscribe from export, import and job
 * notifications. Each hub method only hands the caller's connection id to its notifications
 * service. The typed client interfaces declare what the server pushes back: export status, import
 * status, job status and a jobs-changed signal without data.
 */
using System.Threading.Tasks;
using dmsCloudService.Services.Interfaces;
using dmsCloudService.Services.Responses;
using Microsoft.AspNetCore.SignalR;

namespace dmsCloudService.Services.Hubs
{
    public interface IExportNotificationsHubClient
    {
        Task ExportStatusUpdated(ExportResponse exportResponse);
    }

    public interface IImportNotificationsHubClient
    {
        Task ImportStatusUpdated(ImportResponse importResponse);
    }

    public interface IJobNotificationsHubClient
    {
        Task JobStatusUpdated(JobResponse jobResponse);

        /// <summary>
        /// Carries no payload; it signals only that the jobs list changed.
        /// </summary>
        Task JobsUpdated();
    }

    /// <summary>
    /// Hub instances are created for each call, so subscription state lives in the injected
    /// service, not in hub fields.
    /// </summary>
    public class ExportHub : Hub<IExportNotificationsHubClient>
    {
        private readonly IExportNotificationsService exportNotificationsService;

        public ExportHub(IExportNotificationsService exportNotificationsService)
        {
            this.exportNotificationsService = exportNotificationsService;
        }

        /// <summary>
        /// Context.ConnectionId is the calling connection, so a client can only subscribe or
        /// unsubscribe itself.
        /// </summary>
        public Task SubscribeToExportUpdates() => exportNotificationsService.SubscribeToExportUpdates(Context.ConnectionId);

        public Task UnsubscribeFromExportUpdates() => exportNotificationsService.UnsubscribeFromExportUpdates(Context.ConnectionId);
    }

    public class ImportHub : Hub<IImportNotificationsHubClient>
    {
        private readonly IImportNotificationsService importNotificationsService;

        public ImportHub(IImportNotificationsService importNotificationsService)
        {
            this.importNotificationsService = importNotificationsService;
        }

        /// <summary>
        /// Same forwarding pattern as ExportHub, for import updates.
        /// </summary>
        public Task SubscribeToImportUpdates() => importNotificationsService.SubscribeToImportUpdates(Context.ConnectionId);

        public Task UnsubscribeFromImportUpdates() => importNotificationsService.UnsubscribeFromImportUpdates(Context.ConnectionId);
    }

    public class JobsHub : Hub<IJobNotificationsHubClient>
    {
        private readonly IJobNotificationsService jobNotificationsService;

        public JobsHub(IJobNotificationsService jobNotificationsService)
        {
            this.jobNotificationsService = jobNotificationsService;
        }

        /// <summary>
        /// Same forwarding pattern as ExportHub, for job updates.
        /// </summary>
        public Task SubscribeToJobUpdates() => jobNotificationsService.SubscribeToJobUpdates(Context.ConnectionId);

        public Task UnsubscribeFromJobUpdates() => jobNotificationsService.UnsubscribeFromJobUpdates(Context.ConnectionId);
    }
}
