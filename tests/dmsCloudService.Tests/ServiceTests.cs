/*
 * Tests the job listing, the export monitor's state machine, the data export service and the data
 * import service against in-process fakes reached through Context. A test sets up jobs, settings
 * and rows on c.Dms, drives the service directly or through the HTTP start route, then reads the
 * results from c.Store or c.Dms. The helpers ExportJob, AssertAllRowsSentOnce and CloudJob build
 * shared setups. DroppedRequests makes chosen cloud calls fail so that the retry paths run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using dmsCloudService.ApiClient;
using dmsCloudService.ApiClient.Responses;
using dmsCloudService.Caches;
using dmsCloudService.Common.Enums;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.Services;
using dmsCloudService.Services.Enums;
using dmsCloudService.Services.Monitors;
using dmsCloudService.Services.Requests;
using dmsCloudService.Services.Responses;
using dmsCloudService.Services.Settings;
using DmsCloud;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace dmsCloudService.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Every job and row is dated from this fixed time, so the expected timestamps and
        /// LastProcessed strings can be worked out exactly.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 1, 1, 10, 0, 0);

        [Fact]
        public async Task JobService_reports_started_paused_completed_and_settings_none()
        {
            await using var c = await Context.Start();
            c.Dms.AddJob("J1", Start, null, ("COM1", "Pump 1", new[] { "a" }));
            c.Dms.AddJob("J2", Start, null, ("COM2", "Pump 2", new[] { "a" }));
            // J3 and J4 have stop times and J1 and J2 do not; the IsLive assertions below depend
            // on this difference.
            var j3 = c.Dms.AddJob("J3", Start, Start.AddHours(1), ("COM3", "Pump 3", new[] { "a" }));
            c.Dms.AddJob("J4", Start, Start.AddHours(1), ("COM4", "Pump 4", new[] { "a" }));
            // COM4 gets the None settings, so J4 is the only job reported with AllSettingsNone.
            c.Settings(Context.All("COM1"), Context.All("COM2"), Context.All("COM3"), Context.None("COM4"));
            c.ExportMonitor.StartExportBlock("J1", "COM1", null);
            c.ExportMonitor.StartExportBlock("J2", "COM2", null);
            // Pausing J2 after starting it must leave it reported as paused and no longer started.
            c.ExportMonitor.PauseExportBlock("J2", "COM2", null);
            var cloudJob = await c.CloudClient.CreateJob(j3, c.Dms.Units["J3"], "L1", Guid.NewGuid(), "token", c.ExportMonitor.Headers);
            // After this update in the cloud, the service reports J3 as completed.
            await c.CloudClient.UpdateJobById(cloudJob.Id, j3.StartDateTime, j3.StopDateTime, j3.Name, "token", c.ExportMonitor.Headers, true);

            var jobs = c.JobService().GetJobsWithStatuses().ToDictionary(j => j.Identifier);

            // The dictionary is only added to, so its keys keep the order the service returned,
            // which is the reverse of the order the jobs were added.
            Assert.Equal(new[] { "J4", "J3", "J2", "J1" }, jobs.Keys);
            Assert.True(jobs["J1"].IsStarted && !jobs["J1"].IsPaused && !jobs["J1"].IsCompleted && jobs["J1"].IsLive);
            Assert.True(jobs["J2"].IsPaused && !jobs["J2"].IsStarted);
            Assert.True(jobs["J3"].IsCompleted && !jobs["J3"].IsLive && !jobs["J3"].AllSettingsNone);
            Assert.True(jobs["J4"].AllSettingsNone && !jobs["J4"].IsCompleted);
        }

        [Fact]
        public async Task ExportMonitor_starts_pauses_stops_and_completes_the_export()
        {
            var monitor = new dmsCloudService.Services.Monitors.ExportMonitor();
            var statuses = new List<(string, ExportStatus)>();
            var exportUpdates = 0;
            // Status events are recorded in order, so the assertions also check the order in which
            // the jobs are reported.
            monitor.JobStatusChanged += (s, e) => statuses.Add((e.Key, e.Value));
            monitor.ExportStatusChanged += (s, e) => exportUpdates++;
            monitor.ExportId = Guid.NewGuid();
            foreach (var job in new[] { "J1", "J2" })
            {
                monitor.Jobs[job] = new ExportJobResponse();
                // Each job needs an entry in Jobs and an export channel before the monitor can
                // start, pause or complete it.
                monitor.ExportChannels.Add(new ExportChannel { JobIdentifier = job, UnitConnection = "COM1", Channel = new ChannelResponse { Name = "a" } });
            }
            // J1's token is kept so the test can check later that stopping the job cancels it.
            var token1 = monitor.GenerateToken("J1");
            monitor.GenerateToken("J2");

            // One StartExport raises a Started event for each job in Jobs and a single
            // export-level update.
            monitor.StartExport(new ExportResponse());
            Assert.Equal(new[] { ("J1", ExportStatus.Started), ("J2", ExportStatus.Started) }, statuses);
            Assert.Equal(1, exportUpdates);
            monitor.StartExportBlock("J1", "COM1", "2026-01-01 10:00:00.000");
            monitor.StartExportBlock("J2", "COM1", null);
            Assert.True(monitor.IsJobStarted("J1") && monitor.IsJobStarted("J2"));

            statuses.Clear();
            monitor.PauseExport(new ExportResponse());
            monitor.PauseExportBlock("J2", "COM1", null);
            // PauseExport marks the whole export as paused, but only J2, whose block was paused,
            // counts as a paused job.
            Assert.True(monitor.IsPaused && monitor.AllChannelsPaused() && monitor.IsJobPaused("J2") && !monitor.IsJobPaused("J1"));
            Assert.Equal(new[] { ("J1", ExportStatus.Paused), ("J2", ExportStatus.Paused) }, statuses);

            statuses.Clear();
            // Stopping J1 cancels its token, removes it from the exporting jobs and reports it as
            // Canceled; J2 still runs, so the export stays started.
            monitor.StopExport("J1");
            Assert.True(token1.IsCancellationRequested);
            Assert.Equal(new[] { "J2" }, monitor.GetCurrentExportingJobIdentifiers());
            Assert.Equal(new[] { ("J1", ExportStatus.Canceled) }, statuses);
            Assert.True(monitor.IsExportStarted());

            statuses.Clear();
            // Completing J2's only block finishes the last job, so it moves to CompletedJobs, Jobs
            // becomes empty and the export ends; three export-level updates have been raised by
            // this point.
            monitor.CompleteExportBlock("J2", "COM1", null);
            Assert.Equal(new[] { ("J2", ExportStatus.Completed) }, statuses);
            Assert.True(monitor.CompletedJobs["J2"].IsCompleted);
            Assert.False(monitor.IsExportStarted());
            Assert.Empty(monitor.Jobs);
            Assert.Equal(3, exportUpdates);
        }

        [Fact]
        public void ExportMonitor_stops_a_job_that_has_no_token_yet()
        {
            var monitor = new dmsCloudService.Services.Monitors.ExportMonitor();
            var statuses = new List<(string, ExportStatus)>();
            monitor.JobStatusChanged += (s, e) => statuses.Add((e.Key, e.Value));
            monitor.Jobs["J1"] = new ExportJobResponse();
            monitor.ExportChannels.Add(new ExportChannel { JobIdentifier = "J1", UnitConnection = "COM1", Channel = new ChannelResponse { Name = "a" } });

            // No GenerateToken call was made for J1, so stopping it must still remove its job and
            // channels without a token to cancel.
            monitor.StopExport("J1");
            Assert.Empty(monitor.Jobs);
            Assert.Empty(monitor.ExportChannels);
            Assert.Equal(new[] { ("J1", ExportStatus.Canceled) }, statuses);
        }

        /// <summary>
        /// Creates job J1 with four channels and the given number of rows. Row i is dated at Start
        /// plus i+1 seconds and holds value(i) in every channel. The helper then starts the
        /// service, posts the export start and waits up to 30 seconds for the export to end.
        /// </summary>
        private static async Task<Context> ExportJob(int rows, Func<int, double> value, params string[] cloudArgs)
        {
            var c = await Context.Start(cloudArgs);
            var channels = new[] { "c1", "c2", "c3", "c4" };
            c.Dms.AddJob("J1", Start, Start.AddHours(2), ("COM1", "Pump 1", channels));
            for (var i = 0; i < rows; i++)
            {
                c.Dms.AddRow("J1", "COM1", Start.AddSeconds(i + 1), channels.ToDictionary(n => n, n => value(i)));
            }
            var service = await c.StartService();
            var completed = new TaskCompletionSource();
            // The handler is attached before the POST, so an export that ends quickly is still
            // seen.
            c.ExportMonitor.ExportStatusChanged += (s, e) => { if (!c.ExportMonitor.IsExportStarted()) completed.TrySetResult(); };

            // the export start route with the shipped settings and the cloud login of the program's start
            (await service.PostAsJsonAsync("/api/export/start", new ExportJobDataRequest { JobIdentifiers = new[] { "J1" } })).EnsureSuccessStatusCode();
            await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.True(c.ExportMonitor.IsInitialized());
            // The stored cloud job must carry the license and company values from the cloud login
            // made at program start.
            Assert.Equal(("dmsCloudService", Guid.Parse("00000000-0000-0000-0000-000000000001")), (c.Store.Jobs.Single().LicenseId, c.Store.Jobs.Single().CompanyId));
            return c;
        }

        /// <summary>
        /// Each channel must hold exactly one point per row, all with distinct timestamps, so no
        /// row was sent twice. LastProcessed must equal the last row's time; for 6000 rows that is
        /// Start plus 6000 seconds.
        /// </summary>
        private static void AssertAllRowsSentOnce(Context c, int rows)
        {
            var cloudJob = c.Store.Jobs.Single(j => j.Identifier == "J1");
            var cloudChannels = cloudJob.Units.Single().Channels;
            Assert.Equal(new[] { "c1", "c2", "c3", "c4" }, cloudChannels.Select(ch => ch.Name));
            foreach (var channel in cloudChannels)
            {
                var points = c.Store.Data[channel.Id];
                Assert.Equal(rows, points.Count);
                Assert.Equal(rows, points.Select(p => p.Timestamp).Distinct().Count());
                Assert.Equal(Start.AddSeconds(rows).ToString("yyyy-MM-dd HH:mm:ss.fff"), channel.LastProcessed);
            }
        }

        [Fact]
        public async Task DataExportService_exports_a_jobs_channel_data_in_blocks()
        {
            await using var c = await ExportJob(6000, i => i % 7);

            // 6000 rows are sent in blocks of at most 2500: 2500, 2500 and then the remaining
            // 1000.
            Assert.Equal(new[] { 2500, 2500, 1000 }, c.Store.DataPosts);
            AssertAllRowsSentOnce(c, 6000);
            Assert.True(c.ExportMonitor.CompletedJobs["J1"].IsCompleted);
            Assert.False(c.ExportMonitor.IsExportStarted());
        }

        [Fact]
        public async Task DataExportService_halves_a_block_that_is_too_large_without_resending_rows()
        {
            // the second block has long values: its 2500 rows pass the cloud's size limit, 1250 do not
            await using var c = await ExportJob(5000, i => i < 2500 ? 1 : 0.12345678901234568 + i, "--DataPostMaxBytes=250000");

            Assert.Equal(new[] { 2500, 1250, 1250 }, c.Store.DataPosts);
            AssertAllRowsSentOnce(c, 5000);
        }

        [Fact]
        public void DataExportService_survives_a_failed_refresh_notice_when_a_jobs_data_is_cleared()
        {
            // no cloud on port 1; an exception leaving the cleared-data handler would end the service's process,
            // here xunit's synchronization context catches it and fails the test
            var dms = new FakeDms();
            var monitor = new ExportMonitor();
            var cloud = new DmsCloudApiClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1/") });
            // The constructed service is discarded; the test relies on construction alone
            // connecting it to the monitor. The six repository parameters all receive the same
            // fake.
            new DataExportService(NullLogger<DataExportService>.Instance, dms, dms, dms, dms, dms, dms, null, cloud, monitor, new UnitsCache(dms, dms),
                new ChannelService(dms, monitor), null, null);
            // A block is started first so that there is a block to clear.
            monitor.StartExportBlock("J1", "COM1", null);

            // The test passes if no exception escapes this call.
            monitor.ClearExportBlock("J1", "COM1", null);
        }

        [Fact]
        public async Task DataExportService_exports_events_and_job_properties_to_a_cloud_job_that_has_none_after_a_failed_post()
        {
            await using var c = await Context.Start();
            var job = c.Dms.AddJob("J1", Start, Start.AddHours(1), ("COM1", "Pump 1", new[] { "a" }));
            foreach (var type in new[] { EventType.Event, EventType.Warning, EventType.Alarm })
            {
                // Ids run from 1 to 3 by event type; EventState 1 is expected back as "inactive".
                c.Dms.Events.Add(new Event { Id = (int)type + 1, DateTime = Start, EventText = "Pump " + type, TypeOfEvent = (int)type, EventState = 1, ModificationDateTimeUTC = Start });
            }
            c.Dms.JobProperties.Add(new JobProperty { Id = 1, Property_Name = "Well", Property_Value = "W-1", ModificationDateTimeUTC = Start });
            c.Settings(Context.All("Events"), Context.All("Job Properties"));
            // The job is created through the normal client, so its setup requests are not counted
            // by the dropping handler below.
            var cloudJob = await c.CloudClient.CreateJob(job, c.Dms.Units["J1"], "L1", Guid.NewGuid(), "token", null);
            // the first post of events and of job properties fails as on a dropped connection; each is sent again
            var cloud = new DmsCloudApiClient(new HttpClient(new DroppedRequests((request, number) =>
                request.StartsWith("POST") && (request.EndsWith("/events") || request.EndsWith("/properties")) && number == 1)) { BaseAddress = new Uri(c.CloudClient.BaseUrl) });

            await c.ExportService(cloud).ExportEvents("J1", cloudJob.Id, CancellationToken.None);
            await c.ExportService(cloud).ExportJobProperties("J1", cloudJob.Id, CancellationToken.None);
            var stored = c.Store.Jobs.Single();
            // The test waits until all three events are stored before it checks them.
            await Context.Until(() => stored.Events.Count == 3);

            // dmslib's EventLogger writes warnings and alarms as types 1 and 2
            Assert.Equal(new[] { ("Pump Alarm", "inactive"), ("Pump Event", "inactive"), ("Pump Warning", "inactive") },
                stored.Events.Select(e => (e.Text, e.EventState)).OrderBy(e => e.Text));
            Assert.Equal(("Well", "W-1"), (stored.JobProperties.Single().Name, stored.JobProperties.Single().Value));
        }

        [Fact]
        public async Task DataExportService_exports_a_channel_that_a_live_job_gets_once_when_two_jobs_are_exported()
        {
            // Both jobs are live, with no stop time, and use a unit on the same connection, COM1.
            await using var c = await Context.Start();
            foreach (var job in new[] { "J1", "J2" })
            {
                c.Dms.AddJob(job, Start, null, ("COM1", "Pump 1", new[] { "c1" }));
                c.Dms.AddRow(job, "COM1", Start.AddSeconds(1), new Dictionary<string, double> { ["c1"] = 1 });
            }
            var service = await c.StartService();
            (await service.PostAsJsonAsync("/api/export/start", new ExportJobDataRequest { JobIdentifiers = new[] { "J1", "J2" } })).EnsureSuccessStatusCode();

            // J1's unit gets a channel during the export; each job's watcher looks for new channels every 10 s
            await c.Dms.InsertChannel("J1", "COM1", "c2", "bar", "c2", "");
            c.Dms.AddRow("J1", "COM1", Start.AddSeconds(2), new Dictionary<string, double> { ["c1"] = 2, ["c2"] = 5 });
            // Store is read under its lock while the service may still be writing to it.
            List<DataPoint> Points() { lock (c.Store.Lock) { return c.Store.Jobs.Single(j => j.Identifier == "J1").Units.Single().Channels.Where(ch => ch.Name == "c2").SelectMany(ch => c.Store.Data[ch.Id]).ToList(); } }
            await Context.Until(() => Points().Count > 0, 30);
            // The extra three seconds give a duplicate post of c2 time to appear, and Single below
            // then fails.
            await Task.Delay(3000);

            Assert.Equal(5, Points().Single().Value);
        }

        [Fact]
        public async Task DataExportService_drops_only_the_exported_channels_of_each_job()
        {
            await using var c = await Context.Start();
            var j1 = await CloudJob(c, "J1", 3);
            var j2 = await CloudJob(c, "J2", 3);
            c.ExportMonitor.ExportId = Guid.NewGuid();
            // J1 exports p1 alone, J2 exports p1 and p2 of a unit with the same connection
            foreach (var (job, channel) in new[] { ("J1", "p1"), ("J2", "p1"), ("J2", "p2") })
            {
                c.ExportMonitor.ExportChannels.Add(new ExportChannel { JobIdentifier = job, UnitConnection = "COM1", Channel = new ChannelResponse { Name = channel } });
            }

            await c.ExportService().DropExportData();

            // The counts are in the order J1 p1, J1 p2, J2 p1, J2 p2. Only J1's p2 keeps its three
            // rows, because J1 did not export p2.
            Assert.Equal(new[] { 0, 3, 0, 0 }, new[] { j1, j2 }.SelectMany(j => j.Units.Single().Channels).Select(ch => c.Store.Data[ch.Id].Count));
        }

        [Fact]
        public async Task ValidateExportRequest_warns_of_units_and_items_without_settings()
        {
            await using var c = await Context.Start();
            c.Dms.AddJob("J1", Start, null, ("COM1", "Pump 1", new[] { "a" }), ("COM2", "Pump 2", new[] { "a" }));
            var request = new ExportJobDataRequest { JobIdentifiers = new[] { "J1" } };
            // Empty settings produce a warning and None settings do not: COM1 is reported by its
            // user name, Events is reported, and COM2 and WV pass.
            c.Settings(Context.Empty("COM1"), Context.All("COM2"), Context.Empty("Events"), Context.None("WV"));

            var (ok, warnings) = await c.ExportService().ValidateExportRequest(request);

            Assert.False(ok);
            Assert.Equal(new[] { "Missing settings for unit [Pump 1]", "Missing settings for [Events]" }, warnings);

            var com1 = Context.Empty("COM1");
            com1.Channels.Add(new ChannelSettings { Name = "a" });
            // Giving COM1 a channel and setting Events to All removes both warnings.
            c.Settings(com1, Context.All("COM2"), Context.All("Events"), Context.None("WV"));
            (ok, warnings) = await c.ExportService().ValidateExportRequest(request);

            Assert.True(ok);
            Assert.Empty(warnings);
        }

        /// <summary>
        /// Creates a cloud job with one unit, "Pump 1" on COM1, with channels p1 and p2, and posts
        /// the given number of rows. Row i is dated at Start plus i seconds and holds p1 = 1.5·i
        /// and p2 = −i; with 3 rows, p1 is 1.5, 3, 4.5 and p2 is −1, −2, −3.
        /// </summary>
        private static async Task<CloudJobResponse> CloudJob(Context c, string identifier, int rows)
        {
            var job = new Job { Identifier = identifier, Name = "Cloud " + identifier, StartDateTime = Start, StopDateTime = Start.AddHours(1), JobType = JobType.Export };
            var cloudJob = await c.CloudClient.CreateJob(job, new[] { new Unit { Id = 1, Connection = "COM1", Name = "P", NameUser = "Pump 1" } }, "L1", Guid.NewGuid(), "token", null);
            var unit = cloudJob.Units.Single();
            unit.Channels = await c.CloudClient.AddChannels(unit.Id, new List<Channel> { new Channel { Id = 1, Name = "p1", Unit = "bar" }, new Channel { Id = 2, Name = "p2", Unit = "bar" } }, "token", null);
            // Each row is a dictionary keyed by the ID and DateTime columns and by the channel
            // names.
            var data = Enumerable.Range(1, rows).Select(i => (dynamic)new Dictionary<string, object> { ["ID"] = i, ["DateTime"] = Start.AddSeconds(i), ["p1"] = i * 1.5, ["p2"] = -i });
            var channels = unit.Channels.Select(ch => new ExportChannelRequestApi { Id = ch.Id, Name = ch.Name });
            await c.CloudClient.PostDynamicChannelData(job, channels, data, "token", null);
            return cloudJob;
        }

        [Fact]
        public async Task DataImportService_imports_a_cloud_job_into_new_tables()
        {
            await using var c = await Context.Start();
            var cloudJob = await CloudJob(c, "J9", 3);
            var statuses = new List<ImportStatus>();
            c.ImportMonitor.ImportStatusChanged += (s, e) => statuses.Add(e.Jobs[cloudJob.Id].Status);

            var response = await c.ImportService().ImportJobsFromCloudAsync(new[] { new ImportJobRequest { Id = cloudJob.Id, Identifier = "J9" } });
            var importId = response.ImportId;
            // The import goes on after the response is returned and keeps updating the job status
            // on the response object, so the test waits for Completed.
            await Context.Until(() => response.Jobs[cloudJob.Id].Status == ImportStatus.Completed);

            Assert.NotEqual(Guid.Empty, importId.Value);
            Assert.Equal(new[] { ImportStatus.Started, ImportStatus.Completed }, statuses);
            Assert.Equal(100, response.Jobs[cloudJob.Id].ProgressPct);
            Assert.Empty(response.Jobs[cloudJob.Id].ErrorLogs);
            var job = c.Dms.Jobs.Single();
            // The imported job takes its stop time from the cloud job and is marked as an Import
            // with data tables.
            Assert.Equal(("J9", JobType.Import, "True", (DateTime?)Start.AddHours(1)), (job.Identifier, job.JobType, job.DataTablesExist, job.StopDateTime));
            // One unit-list table, one channel table for COM1 and one data table with a column for
            // each channel are created, in that order.
            Assert.Equal(new[] { "J9_UnitList", "J9_Channels_COM1", "J9_Data_COM1(p1,p2)" }, c.Dms.CreatedTables);
            Assert.Equal("Pump 1", c.Dms.Units["J9"].Single().NameUser);
            Assert.Equal(new[] { "p1", "p2" }, c.Dms.Channels["J9|COM1"].Select(ch => ch.Name));
            var rows = c.Dms.Rows["J9|COM1"];
            Assert.Equal(new[] { 1.5, 3, 4.5 }, rows.Select(r => (double)r["p1"]));
            Assert.Equal(new[] { -1.0, -2, -3 }, rows.Select(r => (double)r["p2"]));

            // a second import keeps the running import's id
            var second = await CloudJob(c, "J10", 1);
            response = await c.ImportService().ImportJobsFromCloudAsync(new[] { new ImportJobRequest { Id = second.Id, Identifier = "J10" } });
            Assert.Equal(importId, response.ImportId);
        }

        /// <summary>
        /// Sends to the cloud stand-in; a request that the rule picks, by "METHOD path" and its number among such requests, fails as on a dropped connection
        /// </summary>
        private sealed class DroppedRequests : DelegatingHandler
        {
            /// <summary>
            /// The rule receives the request's "METHOD path" and its 1-based number among requests
            /// with that same name.
            /// </summary>
            private readonly Func<string, int, bool> drops;

            /// <summary>
            /// Each request is recorded with its UTC time, so tests can count retries and measure
            /// the gap between them.
            /// </summary>
            public List<(string Request, DateTime Time)> Sent { get; } = new List<(string, DateTime)>();

            public DroppedRequests(Func<string, int, bool> drops) : base(new HttpClientHandler()) { this.drops = drops; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                var name = request.Method + " " + request.RequestUri.AbsolutePath;
                int number;
                // The lock keeps the count correct when requests run at the same time; for
                // example, the second "POST /x" gets number 2.
                lock (Sent)
                {
                    Sent.Add((name, DateTime.UtcNow));
                    number = Sent.Count(s => s.Request == name);
                }
                // A chosen request throws as a dropped connection would; any other request goes on
                // to the real HttpClientHandler.
                return drops(name, number) ? throw new HttpRequestException("connection reset") : base.SendAsync(request, token);
            }
        }

        [Fact]
        public async Task DataImportService_imports_the_data_after_a_failed_first_data_request_and_pauses_before_each_retry()
        {
            await using var c = await Context.Start();
            var cloudJob = await CloudJob(c, "J9", 3);
            // the first data request fails, and every events and job properties request
            var requests = new DroppedRequests((request, number) => request.EndsWith("/data") && number == 1 || request.EndsWith("/events") || request.EndsWith("/properties"));
            var cloud = new DmsCloudApiClient(new HttpClient(requests) { BaseAddress = new Uri(c.CloudClient.BaseUrl) });

            var response = await c.ImportService(cloud).ImportJobsFromCloudAsync(new[] { new ImportJobRequest { Id = cloudJob.Id, Identifier = "J9" } });
            await Context.Until(() => response.Jobs[cloudJob.Id].Status == ImportStatus.Completed, 30);

            Assert.Equal(new[] { 1.5, 3, 4.5 }, c.Dms.Rows["J9|COM1"].Select(r => (double)r["p1"]));
            // a failed request is asked again after a pause, not at once
            var errors = response.Jobs[cloudJob.Id].ErrorLogs.ToList().GroupBy(e => e.Header).ToDictionary(g => g.Key, g => g.Count());
            Assert.Equal(1, errors["Import data error"]);
            // Events and job properties fail on every attempt, so the test accepts between one and
            // three logged errors for each.
            Assert.InRange(errors["Import events error"], 1, 3);
            Assert.InRange(errors["Import job properties error"], 1, 3);
            var dataRequests = requests.Sent.Where(s => s.Request.EndsWith("/data")).Select(s => s.Time).ToList();
            // More than five seconds must pass between the failed data request and its retry.
            Assert.True(dataRequests[1] - dataRequests[0] > TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task DataImportService_reports_a_cancelled_import_as_canceled()
        {
            await using var c = await Context.Start();
            var cloudJob = await CloudJob(c, "J9", 3);

            var response = await c.ImportService().ImportJobsFromCloudAsync(new[] { new ImportJobRequest { Id = cloudJob.Id, Identifier = "J9" } });
            // The import is cancelled right after it starts.
            response.Jobs[cloudJob.Id].CancellationTokenSource.Cancel();
            await Context.Until(() => response.Jobs[cloudJob.Id].Status == ImportStatus.Canceled);

            Assert.NotEqual(100, response.Jobs[cloudJob.Id].ProgressPct);
            // The stop time stays null, so the cancelled import never finishes the job.
            Assert.Null(c.Dms.Jobs.Single().StopDateTime);
        }
    }
}
