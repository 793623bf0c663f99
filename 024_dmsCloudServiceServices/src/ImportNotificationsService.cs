/*
 * Pushes import status to SignalR clients that have joined one named group through the subscribe
 * and unsubscribe methods. Updates reach the group by two paths: the import monitor's
 * ImportStatusChanged event, which logs the response as JSON before broadcasting, and the public
 * UpdateImportStatus overload, which broadcasts without logging.
 */
using dmsCloudService.Services.Hubs;
using dmsCloudService.Services.Interfaces;
using dmsCloudService.Services.Monitors;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using dmsCloudService.Services.Responses;

namespace dmsCloudService.Services
{
    public class ImportNotificationsService : IImportNotificationsService
    {
        private const string ChannelNotificationsGroupName = "ImportNotifications";
        private readonly IHubContext<ImportHub, IImportNotificationsHubClient> hubContext;
        private readonly ImportMonitor importMonitor;
        private readonly ILogger<ImportNotificationsService> log;
        private readonly ExportMonitor exportMonitor;

        public ImportNotificationsService(IHubContext<ImportHub, IImportNotificationsHubClient> hubContext,
            ImportMonitor importMonitor, ILogger<ImportNotificationsService> log)
        {
            this.hubContext = hubContext;
            this.importMonitor = importMonitor;
            this.log = log;
            // Attached in the constructor, so every monitor event from then on is logged and
            // forwarded; a null monitor throws here, since none of the arguments are checked.
            this.importMonitor.ImportStatusChanged += async (s, import) => { await UpdateImportStatus(s, import); };
        }

        public async Task SubscribeToImportUpdates(string connectionId)
        {
            await hubContext.Groups.AddToGroupAsync(connectionId, ChannelNotificationsGroupName);
        }

        public async Task UnsubscribeFromImportUpdates(string connectionId)
        {
            await hubContext.Groups.RemoveFromGroupAsync(connectionId, ChannelNotificationsGroupName);
        }

        /// <summary>
        /// Same broadcast as the event path, for callers that already hold a response; because both
        /// paths use the same group name, they reach the same subscribers.
        /// </summary>
        public async Task UpdateImportStatus(ImportResponse importResponse)
        {
            await hubContext.Clients.Group(ChannelNotificationsGroupName).ImportStatusUpdated(importResponse);
        }

        /// <summary>
        /// The private overload takes the event signature so it can serve as the monitor's handler;
        /// the sender is ignored.
        /// </summary>
        private async Task UpdateImportStatus(object sender, ImportResponse importResponse)
        {
            // The whole response is serialized into the log message on every event, so the size of
            // each log entry grows with the response.
            log.LogInformation($"Sending update for import response: {JsonConvert.SerializeObject(importResponse)}");
            await hubContext.Clients.Group(ChannelNotificationsGroupName).ImportStatusUpdated(importResponse);
        }
    }
}
