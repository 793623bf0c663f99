/*
 * Exercises the running app over HTTP and UDP through the shared WebAppFixture. Every test in the
 * class talks to the same host, database and base folder, so state that one test leaves behind,
 * such as the licence file, the app config or jobs, is visible to the others. Most calls go
 * through Client with Basic credentials. GetJson asserts a 200 status and parses the body, and
 * JsonFile wraps a string as a multipart upload. The tests cover authentication, device and
 * database info, licence upload, logs, catalog reads, UDP discovery, refused bad requests, the SSH
 * tunnel stop and a full job recorded from the simulator.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using catalog;
using catalog.dto;
using CloudExport.App;
using CloudExport.Common;
using CloudExport.Common.Enums;
using CloudExport.Common.Models;
using CloudExport.Common.Models.Configuration;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog;
using Xunit;

namespace CloudExport.Tests;

public class WebAppTests : IClassFixture<WebAppFixture>
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly WebAppFixture app;
    private HttpClient Client => app.Client;

    public WebAppTests(WebAppFixture app)
    {
        this.app = app;
    }

    /// <summary>
    /// Builds a multipart body with one part named field and the file name field.json; the content
    /// type can be changed, which lets a test check that a wrong type is refused.
    /// </summary>
    private static MultipartFormDataContent JsonFile(string field, string json, string contentType = "application/json")
    {
        var file = new StringContent(json);
        file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        return new MultipartFormDataContent { { file, field, field + ".json" } };
    }

    private async Task<JsonElement> GetJson(string url)
    {
        var response = await Client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task RequestWithoutOrWithWrongCredentialsIsRefused()
    {
        // A missing header and a wrong password both give 401, and the root path / is protected as
        // well, not only the api routes.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Anonymous.GetAsync("api/device/info")).StatusCode);
        var wrong = new HttpRequestMessage(HttpMethod.Get, "api/device/info");
        wrong.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("tester:wrong")));
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Anonymous.SendAsync(wrong)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Anonymous.GetAsync("/")).StatusCode);
    }

    [Fact]
    public async Task DeviceAndDatabaseInfoComeFromTheHardwareConfigAndTheDatabase()
    {
        var info = await GetJson("api/device/info");
        Assert.Equal("Test device", info.GetProperty("deviceName").GetString());

        // api/db/joblist answers 200 only once the tables exist, so the size read afterwards comes
        // from a migrated database file.
        Assert.True(await TempFolder.WaitUntil(async () => (await Client.GetAsync("api/db/joblist")).StatusCode == HttpStatusCode.OK));
        var db = await GetJson("api/db/info");
        Assert.Equal("SQLite", db.GetProperty("dbType").GetString());
        // MaxDBSizeMB=100 in the fixture's config must come back as 100 × 1000 × 1000 =
        // 100,000,000 bytes, that is, decimal megabytes.
        Assert.Equal(100L * 1000 * 1000, db.GetProperty("dbSizeLimitBytes").GetInt64());
        Assert.True(db.GetProperty("currentDbSizeBytes").GetInt64() > 0);
    }

    [Fact]
    public async Task LicenseFileIsReplacedAndDownloadedAndAWrongFileTypeIsRefused()
    {
        var license = "{\"LicenseId\":\"ABCDEFGH\"}";
        Assert.Equal(HttpStatusCode.OK, (await Client.PostAsync("api/licensefile", JsonFile("licenseFile", license))).StatusCode);
        Assert.Equal(license, await Client.GetStringAsync("api/licensefile"));

        // A text/plain upload is refused with 400, and the second read checks that the stored
        // licence is left unchanged.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsync("api/licensefile", JsonFile("licenseFile", "x", "text/plain"))).StatusCode);
        Assert.Equal(license, await Client.GetStringAsync("api/licensefile"));
    }

    [Fact]
    public async Task LogsOfTheAppAreServedAsZipFromMemoryAndFromTheDatabase()
    {
        await GetJson("api/device/info");
        var zip = await Client.GetAsync("api/logs/app");
        Assert.Equal(HttpStatusCode.OK, zip.StatusCode);
        Assert.Equal("application/zip", zip.Content.Headers.ContentType?.MediaType);
        using (var archive = new System.IO.Compression.ZipArchive(await zip.Content.ReadAsStreamAsync()))
            Assert.Contains(archive.Entries, e => e.Name == "app.log");
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("api/logs/none")).StatusCode);

        // api/logs2/50 must return a non-empty array, while api/dblogs/10 only has to return an
        // array, empty or not.
        var logs = await GetJson("api/logs2/50");
        Assert.True(logs.GetArrayLength() > 0);
        Assert.Equal(JsonValueKind.Array, (await GetJson("api/dblogs/10")).ValueKind);
    }

    [Fact]
    public async Task CatalogItemsAreServedFromTheLocalCatalog()
    {
        // The table is written straight into the base folder with Catalog, not through the API;
        // the item with DeletedAt set must be left out, so both listings hold only Well A.
        await new Catalog(app.Folder.Path).SaveTableAsync("wells", new Table
        {
            Items =
            {
                new TableItem { Id = "1", Name = "Well A" },
                new TableItem { Id = "2", Name = "Well B", DeletedAt = DateTime.UtcNow },
            }
        });
        var items = await GetJson("api/catalog/wells");
        Assert.Equal("Well A", Assert.Single(items.EnumerateArray()).GetProperty("name").GetString());
        // The short listing returns plain strings rather than objects, which is why GetString is
        // called on the element itself.
        Assert.Equal("Well A", Assert.Single((await GetJson("api/catalog/wells/short")).EnumerateArray()).GetString());
    }

    [Fact]
    public async Task UdpServerAnswersDiscoverWithTheDevice()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The request is a JSON object whose MessageType is the Discover value as an int, sent to
        // UDP port 7003 on loopback; the answer comes back to this client's ephemeral port.
        var request = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { MessageType = (int)MessageTypes.Discover }));
        await udp.SendAsync(request, request.Length, new IPEndPoint(IPAddress.Loopback, 7003));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The 10 s token stops the test from waiting forever when no answer arrives.
        var answer = await udp.ReceiveAsync(cts.Token);
        var response = JsonSerializer.Deserialize<JsonElement>(answer.Buffer);
        Assert.Equal("Test device", response.GetProperty("DeviceName").GetString());
        Assert.Equal((int)MessageTypes.DiscoverResponse, response.GetProperty("MessageType").GetInt32());
    }

    [Fact]
    public async Task BadRequestsAreRefused()
    {
        // Each call carries one malformed part: a non-numeric id in the list, an unknown
        // connection, and a pause of job 0. Each of them must be refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.DeleteAsync("api/db/deletejobs/1,x")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsJsonAsync("api/setnewvalue", new { Connection = "none", ChannelId = "CH1", Value = 1f })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsync("api/job/0/pause", null)).StatusCode);
    }

    /// <summary>
    /// Stopping the SSH tunnel answers as the docker stop of its container does (here it fails, without a docker engine)
    /// </summary>
    [Fact]
    public async Task StopSshTunnelAnswersAsTheDockerStopOfItsContainer()
    {
        // The direct docker stop is sent first as the reference, and the tunnel stop must answer
        // with an identical status and body.
        var stop = await Client.PostAsync("api/docker/stop/ssh-tunnel-device", null);
        var tunnel = await Client.PostAsync("api/stopsshtunnel", null);
        Assert.Equal(stop.StatusCode, tunnel.StatusCode);
        Assert.Equal(await stop.Content.ReadAsStringAsync(), await tunnel.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// AppConfig uploaded and read by the app; licence id set (the licence server refuses, so nothing starts by itself);
    /// job 1 started through the API records the simulator into the DB; its values, status and properties are served.
    /// </summary>
    [Fact]
    public async Task JobStartedThroughTheApiRecordsAndIsServed()
    {
        var appConfig = new AppConfig();
        appConfig.JobSettings.IsEnabled = true;
        appConfig.JobSettings.StartMode = JobStartModes.Manual;
        appConfig.DataPorts.Add(new PortConfig_Simulator { PortType = DataPortTypes.Simulator, IsEnabled = true, NumberOfUnits = 1 });
        // The same string is uploaded and then expected back character for character, so
        // api/appconfig must store the file unchanged.
        var json = Configs.ConvertAppConfigToString(appConfig);
        Assert.Equal(HttpStatusCode.OK, (await Client.PostAsync("api/appconfig", JsonFile("appconfig", json))).StatusCode);
        Assert.Equal(json, await Client.GetStringAsync("api/appconfig"));
        var settings = app.Host.Services.GetRequiredService<AppSettingsExtended>();
        // The settings singleton is polled until AppConfig is set, because the test can't go on
        // with the job until the upload has been loaded.
        Assert.True(await TempFolder.WaitUntil(() => Task.FromResult(settings.AppConfig != null)));

        // The three-character id is refused with 400, while the eight-character id is accepted and
        // written to config/LicenseId.txt.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsJsonAsync("api/licenseid", new { LicenseId = "ABC" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Client.PostAsJsonAsync("api/licenseid", new { LicenseId = "ABCDEFGH" })).StatusCode);
        Assert.Equal("ABCDEFGH", File.ReadAllText(Path.Combine(app.Folder.Path, "config", "LicenseId.txt")));
        var licenseMonitor = app.Host.Services.GetRequiredService<LicenseMonitor>();
        Assert.False(licenseMonitor.IsDataReaderLicenseValid(out _));
        Assert.Equal("ABCDEFGH", (await GetJson("api/device/info")).GetProperty("licenseId").GetString());

        // the data reader service sets job 1 up once it has the licence, then stops it (invalid licence); start it through the API
        bool started = false;
        // Up to 20 tries, each with a 500 ms pause. A start request can fail until the job has
        // been set up, and a success only counts if the status shows isStarted 1 s later, so the
        // loop waits about 30 s at most.
        for (int i = 0; i < 20 && !started; i++)
        {
            await Task.Delay(500);
            if ((await Client.PostAsync("api/job/0/start", null)).IsSuccessStatusCode)
            {
                await Task.Delay(1000);
                started = (await GetJson("api/job/0/status")).GetProperty("isStarted").GetBoolean();
            }
        }
        Assert.True(started);

        JsonElement values = default;
        Assert.True(await TempFolder.WaitUntil(async () =>
        {
            values = await GetJson("api/channelsdata/0");
            // One simulator unit must yield five channel values, one of which is named Rate.
            return values.ValueKind == JsonValueKind.Array && values.GetArrayLength() == 5;
        }));
        Assert.Contains(values.EnumerateArray(), v => v.GetProperty("name").GetString() == "Rate");
        Assert.Equal(JsonValueKind.Array, (await GetJson("api/totalchannels")).ValueKind);
        // Exactly one job is in the shared database at this point, and numberOfJobs in api/db/info
        // must agree.
        var job = Assert.Single((await GetJson("api/db/joblist")).EnumerateArray());
        Assert.Equal(1, (await GetJson("api/db/info")).GetProperty("numberOfJobs").GetInt32());

        // Routes under api/job/0 address the running job, while api/job/properties takes the
        // database id read from joblist, and deletion takes the property's own id.
        Assert.Equal(HttpStatusCode.OK, (await Client.PostAsJsonAsync("api/job/0/upsertproperty", new { Name = "Well", Value = "A-1", Key = "well" })).StatusCode);
        var property = Assert.Single((await GetJson("api/job/0/properties")).EnumerateArray());
        Assert.Equal("A-1", property.GetProperty("value").GetString());
        Assert.Single((await GetJson($"api/job/properties/{job.GetProperty("id").GetInt32()}")).EnumerateArray());
        Assert.Equal(HttpStatusCode.OK, (await Client.DeleteAsync($"api/job/deleteproperty/{property.GetProperty("id").GetInt32()}")).StatusCode);
        Assert.Empty((await GetJson("api/job/0/properties")).EnumerateArray());

        Assert.Equal(HttpStatusCode.OK, (await Client.PostAsync("api/job/0/stop", null)).StatusCode);
        Assert.False((await GetJson("api/job/0/status")).GetProperty("isStarted").GetBoolean());
        // The test polls because stopTime may be written only after the stop call has returned; it
        // waits until joblist shows a non-null value.
        Assert.True(await TempFolder.WaitUntil(async () =>
            (await GetJson("api/db/joblist")).EnumerateArray().Single().GetProperty("stopTime").ValueKind != JsonValueKind.Null));
    }
}
