using System.Collections.Generic;

namespace CloudExport.Common.Docker
{
    /// <summary>
    /// Docker command lines (the arguments after "docker") that the device may run, by key
    /// </summary>
    public static class DockerCommands
    {
        // {0} image or container, {1} tag, {2} channel number, {3} endpoints "id:ip:port,..."
        private static readonly Dictionary<string, string> Commands = new Dictionary<string, string>
        {
            ["pull"] = "pull {0}:{1}",
            ["force_remove"] = "rm -f {0}",
            ["run_ssh_tunnel_device"] = "run -d --name ssh-tunnel-device --restart unless-stopped --network host -v /tmp/ssh:/tmp/ssh -e CHANNEL={2} -e ENDPOINTS={3} ssh-tunnel-device:{1}",
        };

        public static bool TryGetCommand(string command, string imageOrContainer, string arg, out string? commandLine, int arg2 = 0, string endpoints = "")
        {
            commandLine = null;
            if (!Commands.TryGetValue(command, out var format))
                return false;
            var tag = string.IsNullOrEmpty(arg) ? "latest" : arg;
            commandLine = string.Format(format, imageOrContainer, tag, arg2, endpoints);
            return true;
        }
    }
}
