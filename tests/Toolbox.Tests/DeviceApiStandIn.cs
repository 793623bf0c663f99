using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Toolbox.Tests;

/// <summary>
/// A plain HTTP listener on 127.0.0.1 that answers the device web API routes GetDeviceData calls,
/// with HTTP Basic authentication as the device asks for
/// </summary>
public sealed class DeviceApiStandIn : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string expectedAuth;
    public int Port { get; }
    public string AppLogMessage { get; set; } = "started";

    public DeviceApiStandIn(string username, string password)
    {
        expectedAuth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            var response = context.Response;
            if (context.Request.Headers["Authorization"] != expectedAuth)
                response.StatusCode = 401;
            else
            {
                var body = Answer(context.Request.HttpMethod, context.Request.Url!.AbsolutePath);
                if (body is null)
                    response.StatusCode = 404;
                else
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    response.ContentType = "application/json";
                    await response.OutputStream.WriteAsync(bytes);
                }
            }
            response.Close();
        }
    }

    private string? Answer(string method, string path) => (method, path) switch
    {
        ("GET", "/api/db/info") => """{"dbType":"SQLite","dbSizeLimitBytes":1000000000,"dbStorage":"SD","sdPartition":"/dev/sda1","sdMountPoint":"/mnt/sd","currentDbSizeBytes":250000000,"numberOfJobs":3}""",
        ("POST", "/api/docker/ps") => """[{"name":"/cloud-export","imageName":"cloud-export:1.2","createdAt":"2026-12-01T10:00:00Z","isRunning":true,"info":"Up 2 days"},{"name":"/cloud-export-db","imageName":"mariadb","createdAt":"2026-12-01T10:00:00Z","isRunning":true,"info":"Up 2 days"}]""",
        ("POST", _) when path.StartsWith("/api/docker/logs/") => "log of " + path.Split('/')[4],
        ("GET", "/api/logs2/100") => $$"""[{"message":"{{AppLogMessage}}","level":2},null]""",
        ("GET", "/api/device/info") => """{"messageType":1,"deviceName":"Pump 7","hardwareCode":"hw-1","licenseId":"LIC-1","licenseName":"CloudExport","appConfigExists":true}""",
        ("GET", "/api/db/joblist") => """[{"id":1,"name":"Job 1","jobType":0}]""",
        _ => null,
    };

    public void Dispose() => listener.Close();
}
