// Stand-in for the DMS cloud's SignalR devices hub (/hubs/devices): a device subscribes with its licence id and
// receives the cloud's messages to it; the stand-in's route POST /api/devices/{licenseId}/sshopentunnel sends it
// SshOpenTunnel. Sign-in is not rebuilt: the hub takes any connection.
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace DmsCloud
{
    public class DevicesHub : Hub
    {
        public Task Subscribe(Subscription request) => Groups.AddToGroupAsync(Context.ConnectionId, request.Value);
    }

    public record Subscription(string Value);
}
