/*
 * Polls one device and writes what it finds into that Device object. StartReading loops until
 * StopReading cancels it. Each pass asks the device's web server, at its IP and WebServerPort, for
 * the database summary, container states, container logs and the application log. If
 * SSHClientConnect has left a connected SshClient, the pass also reads the clock, processor,
 * memory, disk and internet access over the shell. Each HTTP reader logs its own failures and
 * returns null or an empty string, which the loop turns into cleared or zeroed fields; the
 * remaining public readers fetch jobs, database logs or device info on demand.
 */
using NLog;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using CloudExport.Common.Enums;
using CloudExport.Common.Models.WebServerApi;
using CloudExport.Toolbox.Models;
using CloudExport.Common.Extensions;
using CloudExport.Common.Models.UDP;
using CloudExport.DBLayer.Entities;
using WebServerApi = CloudExport.Common.Models.WebServerApi;

namespace CloudExport.Toolbox
{
    public class GetDeviceData
    {
        public Device Device { get; private set; } = null;
        public SSHClient SshClient { get; set; } = null;
        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// StopReading cancels this source, and StartReading makes a new one when it is null or
        /// cancelled, so the loop can be started again.
        /// </summary>
        private CancellationTokenSource cts = new();
        /// <summary>
        /// Passed to SSHClient as the connection timeout in milliseconds.
        /// </summary>
        private int sshClientConnectionTimeout = 10000; //10sec
        /// <summary>
        /// One client per instance, reused for every request to this device.
        /// </summary>
        private readonly HttpClient client = HttpClientFactoryWithAuth.Create();
        private JsonSerializerOptions jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public GetDeviceData(ref Device device)
        {
            Device = device;
        }

        public async Task StartReading()
        {
            if (cts is null || cts.IsCancellationRequested)
                cts = new();
            // Each pass ends with a one-second delay, so fields refresh about once a second plus
            // the time the requests take.
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // Runs only on passes whose wall-clock second is a multiple of 5, such as :35
                    // but not :36; a slow pass can step over such a second, so the gap can exceed
                    // 5 seconds.
                    if(DateTime.Now.Second % 5 == 0)
                    {
                        DbInfoResponse dbInfo = await ReadDbInfoAsync();
                        if (dbInfo is not null)
                        {//Info about the database, number of jobs and size limit
                            Device.DB.Type = dbInfo.DbType;
                            // Decimal GB, as the device counts its limit (MaxDBSizeMB * 1000 * 1000
                            // bytes), so 5000000000 bytes shows as 5.0 GB.
                            Device.DB.DbSizeUsedGB = dbInfo.CurrentDbSizeBytes / 1e9;
                            Device.DB.DbSizeLimitGB = dbInfo.DbSizeLimitBytes / 1e9;
                            Device.DB.NumberOfJobs = dbInfo.NumberOfJobs;
                            Device.DB.DbStorage = dbInfo.DbStorage;
                            // The SD fields are set only for SD storage and otherwise keep their
                            // old values; SdPartition later decides whether the SD disk is read
                            // over SSH.
                            if (string.Equals(dbInfo.DbStorage, "sd", StringComparison.OrdinalIgnoreCase))
                            {//info about sd card
                                Device.DB.SdPartition = dbInfo.SdPartition;
                                Device.DB.SdMountPoint = dbInfo.SdMountPoint;
                            }
                        }
                        else
                        {
                            // Only sizes and job count are zeroed; type, storage and SD fields
                            // keep the last values read.
                            Device.DB.DbSizeUsedGB = 0; 
                            Device.DB.DbSizeLimitGB = 0;
                            Device.DB.NumberOfJobs = 0;
                        }
                    }
                    //Cloud Export app runing part;
                    //Service states
                    List <ContainerStateResponse>? containersStates = await ReadContainersStates();
                    // A null list means the web server did not answer or its reply could not be
                    // parsed, so all container logs are cleared and an extra second is waited.
                    if (containersStates is not null)
                    {
                        ParseAndUpdateContainersStates(containersStates);
                        //Part for reading raw logs from API
                        if (Device.DB.IsRunning && Device.DB.LogInterval != 0 && DateTime.Now.Second % Device.DB.LogInterval == 0)
                            Device.DB.RawLog = await ReadLogAsync("cloud-export-db", 50);
                        // As with the database log, a log is fetched on seconds divisible by the
                        // module's interval, so an interval of 10 gives :00, :10, :20, and an
                        // interval of 0 turns fetching off.
                        if (Device.SshTunnel.IsRunning && Device.SshTunnel.LogInterval != 0 && DateTime.Now.Second % Device.SshTunnel.LogInterval == 0)
                            Device.SshTunnel.RawLog = await ReadLogAsync("ssh-tunnel-device", 50);
                    }
                    else
                    {
                        Device.DB.RawLog = "";
                        Device.DataReader.RawLog = "";
                        // DataReader, ExportService and WebServer get no container state in this
                        // loop; here they are only cleared.
                        Device.ExportService.RawLog = "";
                        Device.WebServer.RawLog = "";
                        Device.SshTunnel.RawLog = "";
                        await Task.Delay(TimeSpan.FromMilliseconds(1000), cts.Token);
                    }
                    // The application log is read on every pass, whatever the container states,
                    // and handed to AddLogs in one batch.
                    Device.CloudExport.AddLogs(await ReadCloudExportLogAsync(100));

                    // SshClient is set only by SSHClientConnect; until then, or while the
                    // connection is down, SSHConnected and HasInternetAccess read false and older
                    // diagnostic values stay.
                    if (SshClient != null && SshClient.Connected)
                    {
                        Device.SSHConnected = true;
                        //Diagnostik - lokalni cas

                        Device.Diagnostic.DeviceDateTime = await SshClient.GetDeviceDatetime();
                        Device.Diagnostic.CpuUsage = await SshClient.GetCPUUsage();
                        // Item1 is the used amount and Item2 the total, each divided by 1024, so
                        // 2048000 becomes 2000 in the Mb fields.
                        Tuple<double, double> memInfo = await SshClient.GetMemoryInfo();
                        if (memInfo is not null)
                        {
                            Device.Diagnostic.MemoryTotalMb = memInfo.Item2 / 1024d;
                            Device.Diagnostic.MemoryUsedMb = memInfo.Item1 / 1024d; 
                        }                            
                        string rootPartition= "/dev/root";
                        // Disk tuples keep the same used-then-total order and are divided by 1024
                        // twice, so 2097152 becomes 2.0 in the Gb fields.
                        Tuple<double, double> diskInfo = await SshClient.GetDiskInfo(rootPartition);
                        if (diskInfo is not null)
                        {
                            Device.Diagnostic.RootPartition = rootPartition;
                            Device.Diagnostic.RootDiskSpaceTotalGb = diskInfo.Item2 / 1024d / 1024d;
                            Device.Diagnostic.RootDiskSpaceUsedGb = diskInfo.Item1 / 1024d / 1024d;
                        }
                        else
                        {//simulator
                            // This partition is tried only when /dev/root gives no result;
                            // RootPartition records which one answered, and if neither does, the
                            // previous figures remain.
                            rootPartition = "/dev/mmcblk0p2";
                            diskInfo = await SshClient.GetDiskInfo(rootPartition);
                            if (diskInfo is not null)
                            {
                                Device.Diagnostic.RootPartition = rootPartition;
                                Device.Diagnostic.RootDiskSpaceTotalGb = diskInfo.Item2 / 1024d / 1024d;
                                Device.Diagnostic.RootDiskSpaceUsedGb = diskInfo.Item1 / 1024d / 1024d;
                            }
                        }
                        //sdcard
                        if (!string.IsNullOrWhiteSpace(Device.DB.SdPartition))
                        {
                            var sdDiskInfo = await SshClient.GetDiskInfo(Device.DB.SdPartition);
                            if (sdDiskInfo is not null)
                            {
                                Device.Diagnostic.SdDiskSpaceTotalGb = sdDiskInfo.Item2 / 1024d / 1024d;
                                Device.Diagnostic.SdDiskSpaceUsedGb = sdDiskInfo.Item1 / 1024d / 1024d;
                            }
                        }

                        Device.HasInternetAccess = await SshClient.CheckInternetConnection();
                    }
                    else
                    {
                        Device.SSHConnected = false;
                        Device.HasInternetAccess = false;
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(1000), cts.Token);
                }
                catch(Exception ex)
                {
                    // Any failure, including the cancellation thrown by a delay after StopReading,
                    // is logged, and the loop then checks the token, which ends it once cancelled.
                    logger.Error(ex, "Reading Device Data error");
                }
            }
        }

        public void StopReading()
        {
            // Cancelling ends the loop at its next check or during a delay; the SSH client is
            // disposed and dropped, so a new start reads without SSH until SSHClientConnect.
            cts?.Cancel();
            SshClient?.Dispose();
            SshClient = null;
        }

        public async Task<List<ContainerStateResponse>?> ReadContainersStates()
        {
            string url = $"http://{Device.IP}:{Device.WebServerPort}/api/docker/ps";

            try
            {
                // A POST with no body; a non-success status becomes an HttpRequestException
                // through EnsureSuccessStatusCode and, like any other failure, is logged and
                // turned into null.
                using (HttpResponseMessage response = await client.PostAsync(url, null))
                {
                    response.EnsureSuccessStatusCode();
                    string responseBody = await response.Content.ReadAsStringAsync();
                    List<ContainerStateResponse>? dockerProcesses = JsonSerializer.Deserialize<List<ContainerStateResponse>>(responseBody, jsonOptions);
                    return dockerProcesses;
                }
            }
            catch (HttpRequestException ex)
            {
                logger.Error(ex, "ReadContainersStates error.");
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ReadContainersStates error.");
                return null;
            }
        }

        private void ParseAndUpdateContainersStates(List<ContainerStateResponse> containersStates)
        {
            // Only these three modules get their states from the container list.
            ParseContainerState(containersStates, "cloud-export", Device.CloudExport);
            ParseContainerState(containersStates, "cloud-export-db", Device.DB);
            ParseContainerState(containersStates, "ssh-tunnel-device", Device.SshTunnel);
        }

        private void ParseContainerState(List<ContainerStateResponse> containersStates, string name, ModuleProperties module)
        {
            // Names are compared after trimming slashes from both ends, so "/cloud-export" matches
            // "cloud-export"; the first match wins.
            var foundIndex = containersStates.FindIndex(x => x.Name.Trim('/') == name);
            if (foundIndex != -1)
            {
                module.IsInstalled = true;
                module.IsRunning = containersStates[foundIndex].IsRunning;
                module.Info = containersStates[foundIndex].Info;
                module.CreatedAt = containersStates[foundIndex].CreatedAt;
                module.ImageName = containersStates[foundIndex].ImageName;
            }
            else
            {
                // A missing container resets the module, with CreatedAt set to the default
                // DateTime value, so nothing of a removed container is left behind.
                module.IsInstalled = false;
                module.IsRunning = false;
                module.Info = "";
                module.CreatedAt = new DateTime();
                module.ImageName = "";
            }
        }

        public async Task<string> ReadLogAsync(string module, int numberOfLines)
        {
            // Any failure returns an empty string, so the caller's RawLog is cleared rather than
            // keeping old text.
            string url = $"http://{Device.IP}:{Device.WebServerPort}/api/docker/logs/{module}/{numberOfLines}";
            try
            {
                using (HttpResponseMessage response = await client.PostAsync(url, null))
                {
                    response.EnsureSuccessStatusCode();
                    string log = await response.Content.ReadAsStringAsync();
                    return log;
                }
            }
            catch (HttpRequestException ex)
            {
                logger.Error(ex, $"ReadLogs from {module} error.");
                return "";
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"ReadLogs from {module} error.");
                return "";
            }
        }

        public async Task<IEnumerable<DBLayer.Entities.LogEntry>?> ReadDbLogsAsync(int limit)
        {
            string url = $"http://{Device.IP}:{Device.WebServerPort}/api/dblogs/{limit}";
            try
            {
                // Headers-read completion returns once the headers arrive, but the body is still
                // read in full before it is parsed.
                using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    string logs = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<IEnumerable<DBLayer.Entities.LogEntry>>(logs, jsonOptions);
                }
            }
            catch (HttpRequestException ex)
            {
                logger.Error(ex, "ReadDbLogsAsync error");
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ReadDbLogsAsync error");
                return null;
            }           
        }

        public async Task<WebServerApi.LogEntry[]> ReadCloudExportLogAsync(int numberOfLines)
        {
            // Null comes back when the request or parsing fails, and also when the body is the
            // JSON literal null.
            string url = $"http://{Device.IP}:{Device.WebServerPort}/api/logs2/{numberOfLines}";

            try
            {
                using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    string log = await response.Content.ReadAsStringAsync();
                    WebServerApi.LogEntry[]? logs = JsonSerializer.Deserialize<WebServerApi.LogEntry[]>(log, jsonOptions);
                    return logs;
                }
            }
            catch (HttpRequestException ex)
            {
                logger.Error(ex, "ReadCloudExportLogs error.");
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ReadCloudExportLogs error.");
                return null;
            }
        }

        public async Task<DiscoverResponse?> ReadDeviceInfo()
        {
            string url = $"http://{Device.IP}:{Device.WebServerPort}/api/device/info";
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    string deviceInfo = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<DiscoverResponse>(deviceInfo, jsonOptions);
                }
            }
            catch (HttpRequestException ex)
            {
                logger.Error(ex, "ReadDeviceInfo error");
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ReadDeviceInfo error");
                return null;
            }
        }

        public async Task<DbInfoResponse?> ReadDbInfoAsync()
        {
            string url = $"http://{Device.IP}:{Device.WebServerPort}/api/db/info";
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    string dbInfo = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<DbInfoResponse>(dbInfo, jsonOptions);
                }
            }
            catch (HttpRequestException ex)
            {
                logger.Error(ex, "ReadDbInfoAsync error");
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ReadDbInfoAsync error");
                return null;
            }
        }

        public async Task<IEnumerable<Job>?> ReadJobListAsync()
        {
            string url = $"http://{Device.IP}:{Device.WebServerPort}/api/db/joblist";
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    string jobList = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<IEnumerable<Job>>(jobList, jsonOptions);
                }
            }
            catch (HttpRequestException ex)
            {
                logger.Error(ex, "ReadDbInfoAsync error");
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ReadDbInfoAsync error");
                return null;
            }
        }

        public void SSHClientConnect()
        {
            string toolboxDirectory = AppContext.BaseDirectory;
            // Takes the first .ppk file found in the application folder; which one comes first
            // when there are several depends on file system enumeration.
            string privateKeyPath = Directory.EnumerateFiles(toolboxDirectory, "*.ppk").FirstOrDefault();
            // In effect an empty key path is passed when no .ppk file is found, otherwise the
            // found path; user name and password are passed in both cases.
            if (string.IsNullOrWhiteSpace(privateKeyPath) && !File.Exists(privateKeyPath))
                SshClient = new SSHClient(Device.IP, Device.SshPort, Device.SSHUsername, Device.SSHPassword, sshClientConnectionTimeout, "");
            else
                SshClient = new SSHClient(Device.IP, Device.SshPort, Device.SSHUsername, Device.SSHPassword, sshClientConnectionTimeout, privateKeyPath);
            // Connects straight away; StartReading reads SshClient on every pass, so it picks up
            // the new client on the next one.
            SshClient.Connect();
        }
    }
}
