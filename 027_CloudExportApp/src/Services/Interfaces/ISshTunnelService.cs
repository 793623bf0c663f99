/*
 * Opens an SSH tunnel from a message, reporting success, and returns its id.
 */
using CloudExport.Common.Models.ProcessingService;

namespace CloudExport.App.Services.Interfaces
{
    public interface ISshTunnelService
    {
        Task<bool> RunSshTunnelAsync(OpenSshTunnelMessage request);
        Task<string> SshTunnelId();
    }
}
