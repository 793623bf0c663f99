/*
 * Starts an SSH tunnel as a Docker container from an incoming tunnel message. It writes the
 * certificate to a fixed path, joins the enabled endpoints into one argument string, stops any
 * container found by SshTunnelId, then builds and runs a docker command. SshTunnelId finds the
 * tunnel container by name, which lets RunSshTunnelAsync keep only one tunnel running. Every
 * failure inside RunSshTunnelAsync is logged and returned as false rather than thrown.
 */
using CloudExport.App.Helpers;
using CloudExport.App.Services.Interfaces;
using CloudExport.Common;
using CloudExport.Common.Docker;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using CloudExport.Common.Models.ProcessingService;
using Docker.DotNet.Models;

namespace CloudExport.App.Services
{
    public class SshTunnelService:ISshTunnelService
    {
        private readonly DockerApiClient _dockerApiClient;
        private readonly ILogger<SshTunnelService> _logger;
        private readonly AppSettingsExtended _appSettings;
        public SshTunnelService(DockerApiClient dockerApiClient, AppSettingsExtended appSettings, ILogger<SshTunnelService> logger)
        {
            _dockerApiClient = dockerApiClient;
            _appSettings = appSettings;
            _logger = logger;
        }
        public async Task<bool> RunSshTunnelAsync(OpenSshTunnelMessage request)
        {
            try
            {
                // Endpoints come from the message together with the configured remote access
                // settings; if either settings level is null, null is passed on.
                List<SshEndpoint> allEndpoints = request.GetAllEndpoints(_appSettings?.AppConfig?.RemoteAccessSettings);
                var certificateText = request.Certificate;


                if (string.IsNullOrEmpty(certificateText)) throw new ArgumentException("Missing certificate");
                if (allEndpoints == null || allEndpoints?.Count == 0) throw new NullReferenceException("SshEndpoints");

                string certKeyPath = "/tmp/ssh/user_key-cert.pub";
                string sshPath = "/tmp/ssh";
                if (!Directory.Exists(sshPath)) Directory.CreateDirectory(sshPath);
                // Overwrites any certificate left at this path by an earlier call.
                File.WriteAllText(certKeyPath, certificateText);

                string imageName = "ssh-tunnel-device";
                string tag = await StaticMethods.GetLatestOrDefaultTag(imageName);
                string containerName = "run_" + imageName.Replace("-", "_");

                string allIpAddresses = "";
                for (int i = 0; i < allEndpoints?.Count; i++)
                {
                    if (allEndpoints[i]?.IsEnabled ?? false)
                    {
                        allIpAddresses += $"{allEndpoints[i].Id}:{allEndpoints[i].IP}:{allEndpoints[i].Port},";
                    }
                }
                allIpAddresses = allIpAddresses.TrimEnd(',');

                var containerId = await SshTunnelId();
                if (!string.IsNullOrEmpty(containerId))
                {
                    _logger.LogWarning("SSH Tunnel is already running, stopping...");
                    await _dockerApiClient.StopContainer(containerId);

                }
                // If no command can be built the method returns false without starting anything;
                // otherwise true is returned once the command has run, whatever its result.
                if (DockerCommands.TryGetCommand(containerName, imageName, tag, out string? command, request.ChannelNumber, allIpAddresses))
                {
                    _logger.LogInformation($"Starting SSH Tunnel. Channel: {request.ChannelNumber}. Endpoints: {allIpAddresses}");
                    var result = await _dockerApiClient.ExecuteDockerCommandAsync(command??"", false, 120000);
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RunSshTunnel LogError");
                return false;
            }
        }
        /// <summary>
        /// Returns the id of the first listed container having any name that contains the image
        /// name, or an empty string when none matches or the list is null.
        /// </summary>
        public async Task<string> SshTunnelId()
        {
            IList<ContainerListResponse> containers = await _dockerApiClient.GetListContainersAsync(true);
            if (containers != null)
            {
                foreach (ContainerListResponse container in containers)
                {
                    foreach (string name in container.Names)
                    {
                        if (name.Contains("ssh-tunnel-device")) { return container.ID; }
                    }
                }
            }
            return "";
        }
    }
}
