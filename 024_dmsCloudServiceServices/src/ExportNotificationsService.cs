/*
 * Relays export progress to SignalR clients. Connections opt in by joining one named group. Each
 * ExportStatusChanged event raised by the export monitor is broadcast to that group as an
 * ExportStatusUpdated call. Group changes and broadcasts go through the injected hub context, so
 * they can be made outside a hub method.
 */
using dmsCloudService.Services.Hubs;
using dmsCloudService.Services.Interfaces;
using dmsCloudService.Services.Monitors;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Threading.Tasks;
using dmsCloudService.Services.Responses;

namespace dmsCloudService.Services
{
    public class ExportNotificationsService : IExportNotificationsService
    {
        private const string ChannelNotificationsGroupName = "ExportNotifications";
        private readonly IHubContext<ExportHub, IExportNotificationsHubClient> hubContext;
        private readonly ExportMonitor exportMonitor;

        public ExportNotificationsService(IHubContext<ExportHub, IExportNotificationsHubClient> hubContext,
            ExportMonitor exportMonitor)
        {
            this.hubContext = hubContext ?? throw new ArgumentNullException(nameof(hubContext));
            this.exportMonitor = exportMonitor ?? throw new ArgumentNullException(nameof(exportMonitor));
            // Attached once, in the constructor, so broadcasting starts as soon as the service is
            // built and lasts as long as the monitor raises events; the sender is passed along but
            // never used.
            this.exportMonitor.ExportStatusChanged += async (s, exportResponse) => { await UpdateExportStatus(s, exportResponse); };
        }

        public async Task SubscribeToExportUpdates(string connectionId)
        {
            await hubContext.Groups.AddToGroupAsync(connectionId, ChannelNotificationsGroupName);
        }

        public async Task UnsubscribeFromExportUpdates(string connectionId)
        {
            await hubContext.Groups.RemoveFromGroupAsync(connectionId, ChannelNotificationsGroupName);
        }

        /// <summary>
        /// Sends the response object unchanged to every connection currently in the group;
        /// connections that never subscribed receive nothing.
        /// </summary>
        private async Task UpdateExportStatus(object sender, ExportResponse exportResponse)
        {
            await hubContext.Clients.Group(ChannelNotificationsGroupName).ExportStatusUpdated(exportResponse);
        }
    }
}
