/*
 * Keeps a SignalR connection to the devices hub alive once a license is available, and opens SSH
 * tunnels when the hub sends SshOpenTunnel. ExecuteAsync loops: ConnectToHubAsync gets an access
 * token, rebuilds the connection with its handlers and subscribes with the license id, then the
 * loop polls the state until the connection drops. SignalR's own reconnect makes a few attempts
 * through CustomRetryPolicy; when it gives up, the outer loop waits with a doubling delay capped
 * at one minute and connects again. That delay is shared state, reset after each successful
 * subscribe.
 */
using CloudExport.App.Services.Interfaces;
using CloudExport.Common;
using CloudExport.Common.ApiClients;
using CloudExport.Common.Enums;
using CloudExport.Common.Models.Configuration;
using CloudExport.Common.Models.ProcessingService;
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.IO.Compression;
using System.Text.Json;

namespace CloudExport.App.Services
{
    public class WebSocketListenerService : BaseHostedService
    {
        private readonly AppSettingsExtended _appSettings;
        private readonly IDmsAuthApiClient _dmsAuthApiClient;
        private readonly Duende.AccessTokenManagement.IClientCredentialsTokenManagementService _tokenManagementService;
        private HubConnection? _hubConnection;
        private readonly string _hubUrl;
        /// <summary>
        /// Current wait before the next full reconnect; it starts at _reconnectDelay, is reset to
        /// it after each success and doubles after each failed round.
        /// </summary>
        private TimeSpan _currentReconnectDelay;
        private readonly TimeSpan _reconnectDelay = TimeSpan.FromSeconds(5);
        private readonly TimeSpan _maxReconnectDelay = TimeSpan.FromMinutes(1);
        private readonly LicenseMonitor _licenseMonitor;
        private readonly ISshTunnelService _sshTunnelService;


        public WebSocketListenerService(
            AppSettingsExtended _appSettings,
            ILogger<WebSocketListenerService> logger,
            IDmsAuthApiClient dmsAuthApiClient,
            Duende.AccessTokenManagement.IClientCredentialsTokenManagementService tokenManagementService,
            IConfiguration configuration, LicenseMonitor licenseMonitor, ISshTunnelService _sshTunnelService) : base(logger)
        {
            this._appSettings = _appSettings;
            _dmsAuthApiClient = dmsAuthApiClient;
            _tokenManagementService = tokenManagementService;
            _licenseMonitor = licenseMonitor;
            this._sshTunnelService = _sshTunnelService;
            _hubUrl = _appSettings.Configuration["SignalR:DevicesHubUrl"]!;
            _currentReconnectDelay = _reconnectDelay;
        }
        protected async override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Nothing connects until the license monitor reports a license, since the subscription
            // is made with its license id.
            await _licenseMonitor.WaitForLicenseAsync();

            while (!cancellationToken.IsCancellationRequested)
            {

                try
                {
                    await ConnectToHubAsync(cancellationToken);
                    // Polls every 30 seconds while Connected or Reconnecting; once SignalR gives
                    // up, the state leaves both values and the loop exits to reconnect.
                    while (!cancellationToken.IsCancellationRequested &&
                           (_hubConnection?.State == HubConnectionState.Connected ||
                            _hubConnection?.State == HubConnectionState.Reconnecting))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                    }

                }
                catch (TaskCanceledException) { }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in WebSocketListenerService client service execution");
                }

                if (!cancellationToken.IsCancellationRequested)
                {
                    _logger.LogWarning("Connection lost. Attempting to reconnect in {Delay} seconds",
                        _currentReconnectDelay.TotalSeconds);
                    // Backoff example: waits of 5, 10, 20 and 40 seconds, then 60 for every later
                    // failure, since doubling 40 gives 80, which the minimum caps at 60.
                    await Task.Delay(_currentReconnectDelay, cancellationToken);

                    // Exponential backoff with maximum delay
                    _currentReconnectDelay = TimeSpan.FromTicks(
                        Math.Min(_currentReconnectDelay.Ticks * 2, _maxReconnectDelay.Ticks));
                }

            }

            _logger.LogInformation("WebSocketListenerService client service stopped");
        }
        private async Task ConnectToHubAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation("Connecting to DevicesHub at {HubUrl}", _hubUrl);
                var clientId = _appSettings.Configuration["DmsAuthClientConfiguration:Authentication:ClientId"];
                // A token error throws, and the catch below logs and rethrows it so ExecuteAsync
                // counts the attempt as failed and backs off.
                var tokenResponse = await _tokenManagementService.GetAccessTokenAsync(clientId!);
                if (tokenResponse.IsError)
                {
                    throw new Exception("Failed to get access token: " + tokenResponse.Error);
                }
                var authToken = tokenResponse.AccessToken;
                // The previous connection is disposed before a new one is built so it stops and
                // its handlers no longer fire.
                if (_hubConnection != null)
                {
                    await _hubConnection.DisposeAsync();
                }
                _hubConnection = new HubConnectionBuilder()
                    .WithUrl(_hubUrl, options =>
                    {

                        if (!string.IsNullOrEmpty(authToken))
                        {
                            // Each time the client asks for a token, a fresh one is fetched,
                            // falling back to the first token if the refresh reports an error;
                            // with an empty first token no provider is set.
                            options.AccessTokenProvider = async () =>
                            {
                                var refreshed = await _tokenManagementService.GetAccessTokenAsync(clientId!);
                                return refreshed.IsError ? authToken : refreshed.AccessToken;
                            };
                        }
                    })
                    .WithAutomaticReconnect(new CustomRetryPolicy())
                    .Build();

                // Handlers are attached before StartAsync so no hub message or state event is
                // missed after the connection opens.
                _hubConnection.On<OpenSshTunnelMessage>("SshOpenTunnel", SshOpenTunnel);
                _hubConnection.Closed += OnConnectionClosed;
                _hubConnection.Reconnecting += OnReconnecting;
                _hubConnection.Reconnected += OnReconnected;

                await _hubConnection.StartAsync(cancellationToken);
                _logger.LogInformation("Successfully connected to DevicesHub");


                // Subscribing with the license id follows a successful start; the reconnect delay
                // is reset only after it returns, so a failed subscribe still backs off.
                var request = new a<string>(_licenseMonitor.LicenseId);
                await _hubConnection.InvokeAsync("Subscribe", request, CancellationToken.None);

                _currentReconnectDelay = _reconnectDelay;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to connect to DevicesHub");
                throw;
            }
        }
        private async Task SshOpenTunnel(OpenSshTunnelMessage message)
        {
            _logger.LogInformation("Received SshOpenTunnelMessage message");
            // The cloud message is updated before the tunnel is started; an exception from this
            // call is not caught in this method. The tunnel result is not used.
            await _dmsAuthApiClient.UpdateCloudMessage(message.Id);
            try
            {
                var result = await _sshTunnelService.RunSshTunnelAsync(message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SshOpenTunnel error");
            }
        }
        private class CustomRetryPolicy : IRetryPolicy
        {
            public TimeSpan? NextRetryDelay(RetryContext retryContext)
            {

                // Automatic reconnect waits 1, 2, 4, 8 and 16 seconds for retries 0 through 4;
                // returning null then stops it, the connection closes and ExecuteAsync takes over.
                if (retryContext.PreviousRetryCount < 5)
                {

                    return TimeSpan.FromSeconds(Math.Pow(2, retryContext.PreviousRetryCount));
                }

                return null;
            }
        }

        private Task OnConnectionClosed(Exception exception)
        {
            _logger.LogWarning(exception, "Connection to DevicesHub closed");
            return Task.CompletedTask;
        }
        private Task OnReconnecting(Exception exception)
        {
            _logger.LogInformation(exception, "Reconnecting to DevicesHub");
            return Task.CompletedTask;
        }
        private Task OnReconnected(string connectionId)
        {
            _logger.LogInformation("Reconnected to DevicesHub with connection ID: {ConnectionId}", connectionId);

            // Resubscription runs on a separate task so the event handler returns at once; its
            // failures are only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    var request = new a<string>(_licenseMonitor.LicenseId);
                    await _hubConnection.InvokeAsync("Subscribe", request, CancellationToken.None);
                    _logger.LogInformation("Resubscribed to DevicesHub after reconnection");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to resubscribe to DevicesHub after reconnection");
                }
            });

            return Task.CompletedTask;
        }
    }

}
