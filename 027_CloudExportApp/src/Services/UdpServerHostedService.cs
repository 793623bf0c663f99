/*
 * Answers device discovery over UDP on port 7003. The hosted loop receives datagrams, decodes each
 * as UTF-8 JSON and passes it to ParseAndResponse, which replies only to Discover messages,
 * sending device and license details back to the sender's endpoint. The stopping token captured in
 * ExecuteAsync is shared through a field, so ListenAsync can only be stopped once that field is
 * set. The UdpClient field exists only while the listen loop runs, and SendAsync uses it to reply.
 */
using CloudExport.Common;
using CloudExport.Common.Models.Configuration;
using CloudExport.Common.Models.UDP;
using CloudExport.DataReader;
using CloudExport.DBLayer.Repositories.Interfaces;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;


namespace CloudExport.App.Services
{
    public class UdpServerHostedService : BaseHostedService
    {
        private readonly AppSettingsExtended _appSettings;
        private readonly LicenseMonitor _licenseMonitor;
        private readonly IDBWriter _dbWriter;
        public DataPortsMng dataPortsMng;
        private readonly int port = 7003;
        private UdpClient? udpServer;
        /// <summary>
        /// Stays None until ExecuteAsync stores the host's token, so a ListenAsync call made before
        /// that cannot be stopped by cancellation.
        /// </summary>
        private CancellationToken _stoppingToken = CancellationToken.None;


        public UdpServerHostedService(DataPortsMng dataPortsMng, AppSettingsExtended appSettings, LicenseMonitor licenseMonitor, IDBWriter dbWriter, ILogger<UdpServerHostedService> _logger) :base(_logger)
        {
            this.dataPortsMng=dataPortsMng;
            _appSettings = appSettings;
            _licenseMonitor = licenseMonitor;
            _dbWriter = dbWriter;

        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            cancellationToken.Register(() => _logger.LogInformation("UdpServerHostedService hosted service is stopping."));
            _stoppingToken = cancellationToken;
            await ListenAsync();
        }

        public async Task ListenAsync()
        {
            _logger.LogInformation("Start UDP Server");
            try
            {
                using (udpServer = new UdpClient(port))
                {
                    // Lets the socket send and receive broadcast datagrams.
                    udpServer.EnableBroadcast = true;

                    while (!_stoppingToken.IsCancellationRequested)
                    {
                        // Cancelling the token makes this await throw OperationCanceledException,
                        // which ends the loop and is logged as a normal stop; any other exception
                        // is logged and also ends listening.
                        UdpReceiveResult response = await udpServer.ReceiveAsync(_stoppingToken);

                        // Empty datagrams are skipped; each other one is handled before the next
                        // receive, so replies go out in arrival order.
                        if (response.Buffer != null && response.Buffer.Length > 0)
                        {
                            string jsonMessage = Encoding.UTF8.GetString(response.Buffer);
                            await ParseAndResponse(jsonMessage, response.RemoteEndPoint);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Stop UDP Server");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Server UDP. ListenAsync error");
            }
        }
        private async Task ParseAndResponse(string jsonMessage, IPEndPoint clientEndPoint)
        {
            try
            {
                // Only the message type is needed to choose a reply; JSON that fails to parse is
                // logged by the catch and the datagram is dropped.
                BaseMessage? bm = JsonSerializer.Deserialize<BaseMessage>(jsonMessage);
                if (bm != null)
                {
                    _logger.LogInformation($"UDP received {bm.MessageType} from {clientEndPoint.Address}");
                    switch (bm.MessageType)
                    {
                        case CloudExport.Common.Enums.MessageTypes.Discover:
                            // Missing hardware or license values become empty strings, and the
                            // last argument tells whether AppConfig is present.
                            DiscoverResponse dr = new DiscoverResponse(
                                _appSettings.HardwareConfig != null ? _appSettings.HardwareConfig.DeviceName : "",
                                _appSettings.HardwareConfig != null ? _appSettings.HardwareConfig.HardwareCode : "",
                                _licenseMonitor.LicenseId!=null? _licenseMonitor.LicenseId : "",
                                _licenseMonitor?.License?.LicenseName !=null? _licenseMonitor.License.LicenseName : "",
                                _appSettings.AppConfig != null);
                            await SendAsync(JsonSerializer.Serialize(dr), clientEndPoint);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Server UDP. ParseAndResponse error");
            }
        }
        private async Task SendAsync(string jsonMessage, IPEndPoint clientEndPoint)
        {
            try
            {
                byte[] messageBytes = Encoding.UTF8.GetBytes(jsonMessage);
                // udpServer is null before listening starts, and in that case nothing is sent.
                if (udpServer != null)
                await udpServer.SendAsync(messageBytes, messageBytes.Length, clientEndPoint);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Server UDP. SendAsync error");
            }
        }

    }
}
