/*
 * Checks that a started host pushes an export status update to a SignalR client after an export
 * start is posted, even when the DMS database cannot be reached. The hub subscription is made
 * before the POST, so the status message cannot arrive before the client is listening, and the
 * host is always stopped and disposed in the finally block.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using dmsCloudService.Services.Requests;
using dmsCloudService.Services.Responses;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace dmsCloudService.Tests
{
    public class HostTests
    {
        [Fact]
        public async Task Started_host_pushes_export_status_to_subscribed_SignalR_client()
        {
            // Port 0 lets the operating system choose a free port, which app.Urls then reports;
            // the database and both remote services point at port 1, and the one-second connect
            // timeout makes the database failure come quickly.
            var app = dmsCloudService.Services.Program.Build(new[]
            {
                "--urls", "http://127.0.0.1:0",
                "--ConnectionStrings:DMS", "Server=127.0.0.1,1;Database=DMS;User Id=dms;Password=dms;Connect Timeout=1",
                "--DmsCloud:BaseUrl", "http://127.0.0.1:1/",
                "--DmsAuth:BaseUrl", "http://127.0.0.1:1/auth/"
            });
            await app.StartAsync();
            try
            {
                var connection = new HubConnectionBuilder().WithUrl(app.Urls.First() + "/hubs/export").Build();
                var received = new TaskCompletionSource<ExportResponse>();
                // TrySetResult keeps a second status message from throwing once the task has
                // already completed.
                connection.On<ExportResponse>("ExportStatusUpdated", r => received.TrySetResult(r));
                await connection.StartAsync();
                await connection.InvokeAsync("SubscribeToExportUpdates");

                // The job list is empty, so the test checks only that a status message is pushed,
                // not what it contains.
                await new HttpClient().PostAsJsonAsync(app.Urls.First() + "/api/export/start", new ExportJobDataRequest { JobIdentifiers = new string[0] });

                // WaitAsync limits the wait to ten seconds and throws a TimeoutException if no
                // message arrives.
                Assert.NotNull(await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
                await connection.DisposeAsync();
            }
            finally
            {
                // the host stops cleanly although the DMS database could not be reached
                await app.StopAsync();
                await app.DisposeAsync();
            }
        }
    }
}
