/*
 * Works with the local Docker engine in two ways. Listing and stopping containers go through
 * Docker.DotNet, with a new DockerClient on the default endpoint opened for each call and disposed
 * afterwards. Other operations run the docker command-line tool as a child process, collecting its
 * standard output and error into one text. The runner waits up to a timeout and returns whatever
 * was written by then. The list overload runs several commands in turn, each with the same
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Docker.DotNet;
using Docker.DotNet.Models;
using NLog;

namespace CloudExport.Common.Docker
{
    /// <summary>
    /// The device's docker engine: containers through the engine's API, other commands through the docker command line
    /// </summary>
    public class DockerApiClient
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        internal static DockerClient CreateClient()
        {
            // The default configuration uses the engine's standard local endpoint, a Unix socket
            // on Linux or a named pipe on Windows.
            return new DockerClientConfiguration().CreateClient();
        }

        public async Task<IList<ContainerListResponse>> GetListContainersAsync(bool all)
        {
            using var client = CreateClient();
            // all true includes stopped containers; false lists only running ones.
            return await client.Containers.ListContainersAsync(new ContainersListParameters { All = all });
        }

        public async Task StopContainer(string containerId)
        {
            using var client = CreateClient();
            await client.Containers.StopContainerAsync(containerId, new ContainerStopParameters());
        }

        /// <summary>
        /// Runs "docker {command}" and returns what it wrote, or what it wrote until the timeout
        /// </summary>
        public async Task<string> ExecuteDockerCommandAsync(string command, bool logOutput, int timeoutMs)
        {
            // The arguments are passed as one string and split by the process start rules; e.g.
            // "rm -f web" runs docker with rm, -f and web.
            var psi = new ProcessStartInfo("docker", command)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var process = Process.Start(psi);
            var output = new StringBuilder();
            // Both streams append to one builder from thread-pool callbacks, so each append takes
            // the lock; lines of the two streams interleave in arrival order.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            // Reading starts after the handlers are attached, and both streams are drained so a
            // full pipe cannot stall the process.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using (var cts = new CancellationTokenSource(timeoutMs))
            {
                try
                {
                    // The token cancels only the wait; on timeout the process is left running and
                    // the output gathered so far is returned.
                    await process.WaitForExitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    logger.Warn($"docker {command}: no end within {timeoutMs} ms");
                }
            }
            string result;
            // Locked because the handlers may still be appending when the wait ended by timeout.
            lock (output) result = output.ToString();
            if (logOutput)
                logger.Info($"docker {command}: {result}");
            return result;
        }

        /// <summary>
        /// Runs the commands one after the other and returns what they wrote
        /// </summary>
        public async Task<string> ExecuteDockerCommandAsync(List<string> commands, bool logOutput, int timeoutMs)
        {
            var result = new StringBuilder();
            // Outputs are joined in order, and each command gets the full timeout, so the total
            // wait can reach the number of commands times timeoutMs.
            foreach (var command in commands)
                result.Append(await ExecuteDockerCommandAsync(command, logOutput, timeoutMs));
            return result.ToString();
        }
    }
}
