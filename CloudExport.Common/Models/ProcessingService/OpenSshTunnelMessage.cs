using System.Collections.Generic;

namespace CloudExport.Common.Models.ProcessingService
{
    /// <summary>
    /// Request of the cloud to open the device's SSH tunnel
    /// </summary>
    public class OpenSshTunnelMessage
    {
        public int Id { get; set; }
        public string Certificate { get; set; } = string.Empty;
        public int ChannelNumber { get; set; }
        public List<SshEndpoint> Endpoints { get; set; } = new List<SshEndpoint>();

        /// <summary>
        /// The message's endpoints and those of the device's remote access settings
        /// </summary>
        public List<SshEndpoint> GetAllEndpoints(RemoteAccessSettings remoteAccessSettings)
        {
            var all = new List<SshEndpoint>(Endpoints ?? new List<SshEndpoint>());
            if (remoteAccessSettings?.DMHEndpoint != null)
                all.Add(remoteAccessSettings.DMHEndpoint);
            return all;
        }
    }
}
