/*
 * Integration tests that drive the admin statistics, session, slow-request, log, history,
 * year-recap and health endpoints of a shared AppFactory over HTTP, arranging rows and settings
 * with Seed. Json asserts success and parses the body. AdminAsync signs in and reads the admin's
 * user and profile ids, which PlayedAsync uses to attach a play record to a newly seeded movie.
 * The traffic test polls because its figures come from a periodic sampler. Two health tests run a
 * Forwarder so that a loopback URL checked by the server is answered by the test host.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Net.Sockets;
using System.Text.Json;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;
using Marquee.Server.Data;
using Marquee.Server.Stats;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Marquee.Server.Tests.Jobs.People;

/// <summary>Admin statistics, slow requests, logs, the sampler, the traffic counting, user history, the year recap and the health checks.</summary>
[Collection("app")]
public sealed class StatsJobsTests(AppFactory app) : IClassFixture<AppFactory>
{
    /// <summary>
    /// The failure message holds the numeric status and the raw body, so a failed call shows what
    /// the server said.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Reads the user id and the profile id from /api/auth/me. Play records need both.
    /// </summary>
    private async Task<(HttpClient admin, Guid userId, Guid profileId)> AdminAsync()
    {
        var admin = await app.AdminAsync();
        var me = await Json(await admin.GetAsync("/api/auth/me"));
        return (admin, me.GetProperty("id").GetGuid(), me.GetProperty("profile").GetProperty("id").GetGuid());
    }

    /// <summary>A counted play of a movie (20 minutes) for the profile.</summary>
    private async Task<MediaItem> PlayedAsync(Guid userId, Guid profileId, string title, DateTime startedUtc)
    {
        // 1200 watched seconds of a 6000-second film, with LastSeenUtc 20 minutes after the start.
        // The history test later expects this to show as 20 minutes.
        var movie = await Seed.MovieAsync(app, title);
        await Seed.DbAsync(app, db =>
        {
            db.Plays.Add(new PlayRecord { UserId = userId, ProfileId = profileId, ItemId = movie.Id, LibraryId = movie.LibraryId,
                ItemType = ItemType.Movie, Title = title, WatchedSeconds = 1200, PositionSeconds = 1200, DurationSeconds = 6000,
                StartedAtUtc = startedUtc, LastSeenUtc = startedUtc.AddMinutes(20), Device = "Browser" });
            return Task.CompletedTask;
        });
        return movie;
    }

    [Fact]
    public async Task Live_figures_sessions_and_stopping_a_session()
    {
        var (admin, userId, _) = await AdminAsync();
        var movie = await Seed.MovieAsync(app, "Now Showing");
        var progress = new { itemId = movie.Id, positionSeconds = 120.0, durationSeconds = 6000.0, state = "playing", method = "DirectPlay", device = "Test" };
        // Reporting progress in the playing state (120 s of 6000) is what makes the movie appear
        // in the live figures and in the session list.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync("/api/progress", progress)).StatusCode);

        var live = await Json(await admin.GetAsync("/api/admin/stats/live"));
        Assert.Contains(live.GetProperty("nowPlaying").EnumerateArray(), e => e.GetProperty("itemId").GetGuid() == movie.Id);
        var sessions = await Json(await admin.GetAsync("/api/admin/sessions"));
        var mine = sessions.GetProperty("sessions").EnumerateArray().Single(e => e.GetProperty("itemId").GetGuid() == movie.Id);
        // Comparing a tuple checks kind and state in one assert.
        Assert.Equal(("Movie", "playing"), (mine.GetProperty("kind").GetString(), mine.GetProperty("state").GetString()));

        // After the admin stops the session, the next progress report for the same item is refused
        // with 409, and the body carries the stop message.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync("/api/admin/sessions/stop", new { userId, itemId = movie.Id, message = "Bedtime" })).StatusCode);
        var stopped = await admin.PostAsJsonAsync("/api/progress", progress);
        Assert.Equal(HttpStatusCode.Conflict, stopped.StatusCode);
        Assert.Contains("Bedtime", await stopped.Content.ReadAsStringAsync());
        await admin.PostAsJsonAsync("/api/progress", progress with { state = "stopped" });
    }

    [Fact]
    public async Task History_sessions_report_and_user_figures()
    {
        var (admin, userId, profileId) = await AdminAsync();
        await PlayedAsync(userId, profileId, "Counted Film", DateTime.UtcNow.AddHours(-3));
        await Seed.DbAsync(app, db =>
        {
            // One sample is in bucket 1, an hour old, for the 6h range. The other is in bucket 60,
            // two days old, for the 7d range. The test expects the 7d range to report bucket 60
            // and to include the older sample.
            db.Samples.Add(new ServerSample { Bucket = 1, AtUtc = DateTime.UtcNow.AddHours(-1), CpuPercent = 42 });
            db.Samples.Add(new ServerSample { Bucket = 60, AtUtc = DateTime.UtcNow.AddDays(-2), CpuPercent = 17 });
            return Task.CompletedTask;
        });

        var history = await Json(await admin.GetAsync("/api/admin/stats/history?range=6h"));
        Assert.Contains(history.GetProperty("samples").EnumerateArray(), s => s.GetProperty("cpuPercent").GetDouble() == 42);
        var week = await Json(await admin.GetAsync("/api/admin/stats/history?range=7d"));
        Assert.Equal(60, week.GetProperty("bucket").GetInt32());
        Assert.Contains(week.GetProperty("samples").EnumerateArray(), s => s.GetProperty("cpuPercent").GetDouble() == 17);

        // The same play must appear in the session list, its CSV export and the 7-day report. The
        // per-user view must show it too, and an unknown user id must give 404.
        Assert.Contains("Counted Film", await admin.GetStringAsync("/api/admin/stats/sessions"));
        var csv = await admin.GetAsync("/api/admin/stats/sessions?format=csv");
        Assert.Equal(HttpStatusCode.OK, csv.StatusCode);
        Assert.Contains("Counted Film", await csv.Content.ReadAsStringAsync());
        Assert.Contains("Counted Film", await admin.GetStringAsync("/api/admin/stats/report?days=7"));
        Assert.Contains("admin", await admin.GetStringAsync("/api/admin/stats/users"));
        Assert.Contains("Counted Film", await admin.GetStringAsync($"/api/admin/stats/users/{userId}"));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/admin/stats/users/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Slow_requests_are_listed_and_cleared()
    {
        var (admin, _, _) = await AdminAsync();
        // Clears earlier entries first, so the listing afterwards reflects this test's request.
        await admin.DeleteAsync("/api/admin/slow-requests");
        // A connection test against a loopback server that answers after 700 ms is a slow request.
        using var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Accepts a single connection and reads one chunk of up to 4096 bytes without parsing it.
        // It then waits 700 ms, answers 401 and closes.
        var answer = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.ReadAsync(new byte[4096]);
            await Task.Delay(700);
            await stream.WriteAsync("HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        });
        // Json asserts a success status, so the test endpoint itself must succeed even though the
        // remote answered 401.
        await Json(await admin.PostAsJsonAsync("/api/admin/settings/requests/test", new { service = "radarr", url = $"http://127.0.0.1:{port}", apiKey = "k" }));
        // Awaiting the listener task lets any exception inside it fail the test.
        await answer;
        var listed = (await Json(await admin.GetAsync("/api/admin/slow-requests"))).ToString();
        Assert.True(listed.Contains("/api/admin/settings/requests/test"), listed);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/api/admin/slow-requests")).StatusCode);
        Assert.DoesNotContain("/api/admin/settings/requests/test", await admin.GetStringAsync("/api/admin/slow-requests"));
    }

    [Fact]
    public async Task Logs_list_settings_download_and_delete()
    {
        var (admin, _, _) = await AdminAsync();
        // The template renders as "marker-4711", which the q filter then searches for.
        app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("PeopleTest").LogWarning("marker-{Id}", 4711);
        var logs = await admin.GetStringAsync("/api/admin/logs?q=marker-4711");
        Assert.Contains("marker-4711", logs);

        // The setting is checked three ways: in the PUT reply, in a later GET, and as
        // "DetailedLog": true in server.json in the data folder. It is then switched back off.
        var set = await Json(await admin.PutAsJsonAsync("/api/admin/logs/settings", new { detailed = true }));
        Assert.True(set.GetProperty("detailed").GetBoolean());
        Assert.True((await Json(await admin.GetAsync("/api/admin/logs/settings"))).GetProperty("detailed").GetBoolean());
        Assert.Contains("\"DetailedLog\": true", await File.ReadAllTextAsync(Path.Combine(app.DataFolder, "server.json")), StringComparison.OrdinalIgnoreCase);
        await admin.PutAsJsonAsync("/api/admin/logs/settings", new { detailed = false });

        // A one-day download must be a zip with at least one entry.
        var zip = await admin.GetAsync("/api/admin/logs/download?days=1");
        Assert.Equal("application/zip", zip.Content.Headers.ContentType?.MediaType);
        using (var archive = new System.IO.Compression.ZipArchive(await zip.Content.ReadAsStreamAsync()))
            Assert.NotEmpty(archive.Entries);

        // After deletion, the earlier marker can no longer be found.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/api/admin/logs")).StatusCode);
        Assert.DoesNotContain("marker-4711", await admin.GetStringAsync("/api/admin/logs?q=marker-4711"));
    }

    [Fact]
    public async Task Sampler_and_traffic_counting_feed_the_live_figures()
    {
        var (admin, _, _) = await AdminAsync();
        // About 1.5 MB up; the sampler turns the counted bytes into Mbps every two seconds.
        var body = new string('x', 1_500_000);
        // Captured before any traffic, so only samples stamped later count.
        var start = DateTime.UtcNow;
        // The pad property only makes the request body large. The test checks just that the call
        // succeeds.
        await Json(await admin.PutAsJsonAsync("/api/admin/logs/settings", new { detailed = false, pad = body }));
        // About 2 MB of a video file down, counted as media bytes as well.
        var movie = await Seed.MovieAsync(app, "Streamed");
        // The row from this lookup comes from a scope that is already disposed. The second DbAsync
        // therefore loads the row again by Id in a new scope, and its Path change is saved when
        // that call ends.
        var file = await Seed.DbAsync(app, db => db.Files.SingleAsync(f => f.ItemId == movie.Id));
        var path = Path.Combine(app.DataFolder, "streamed.mp4");
        // 2,000,000 zero bytes are written to a real file in the data folder, so the stream
        // endpoint has something to send.
        await File.WriteAllBytesAsync(path, new byte[2_000_000]);
        await Seed.DbAsync(app, async db => { (await db.Files.SingleAsync(f => f.Id == file.Id)).Path = path; });
        var video = await admin.GetAsync($"/api/files/{file.Id}/stream");
        Assert.Equal(("video/mp4", 2_000_000), (video.Content.Headers.ContentType?.MediaType, (await video.Content.ReadAsByteArrayAsync()).Length));

        JsonElement[] points = [];
        // Up to 60 polls, each 100 ms plus a request. The loop stops once both the stream sum and
        // the netIn sum exceed 4, while the final asserts require netOut and stream above 6.
        for (var i = 0; i < 60; i++)
        {
            await Task.Delay(100);
            var live = await Json(await admin.GetAsync("/api/admin/stats/live"));
            // Only samples stamped after start are kept, so traffic from earlier tests is left
            // out.
            points = live.GetProperty("samples").EnumerateArray().Where(p => p.GetProperty("at").GetDateTime() > start).ToArray();
            if (points.Sum(p => p.GetProperty("stream").GetDouble()) > 4 && points.Sum(p => p.GetProperty("netIn").GetDouble()) > 4) break;
        }
        Assert.NotEmpty(points);
        // Mbps over two-second samples: 1.5 MB in is about 6, 2 MB out about 8.
        Assert.True(points.Sum(p => p.GetProperty("netIn").GetDouble()) > 4, string.Join(" ", points));
        Assert.True(points.Sum(p => p.GetProperty("netOut").GetDouble()) > 6, string.Join(" ", points));
        Assert.True(points.Sum(p => p.GetProperty("stream").GetDouble()) > 6, string.Join(" ", points));
        // Every kept sample must report some memory use.
        Assert.All(points, p => Assert.True(p.GetProperty("ram").GetDouble() > 0));
    }

    [Fact]
    public async Task User_history_and_the_year_recap()
    {
        var (admin, userId, profileId) = await AdminAsync();
        // Two days ago if the year began before that, else two hours ago, so the play falls inside
        // the current UTC year. For example, at 10:00 UTC on 1 January the year start is not
        // before 30 December 10:00, so when becomes 08:00 on 1 January.
        var when = new DateTime(DateTime.UtcNow.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc) < DateTime.UtcNow.AddDays(-2)
            ? DateTime.UtcNow.AddDays(-2) : DateTime.UtcNow.AddHours(-2);
        var movie = await PlayedAsync(userId, profileId, "Year Film", when);
        await Seed.DbAsync(app, db =>
        {
            var showId = Guid.NewGuid();
            // The episode and the track have random item ids with no media rows. The test expects
            // the recap to list the episode's ShowTitle among topShows and the track's ShowTitle
            // among topArtists.
            db.Plays.Add(new PlayRecord { UserId = userId, ProfileId = profileId, ItemId = Guid.NewGuid(), ShowId = showId, ShowTitle = "Year Show",
                ItemType = ItemType.Episode, Title = "Pilot", SeasonNumber = 1, EpisodeNumber = 1, WatchedSeconds = 2400, DurationSeconds = 2400,
                Completed = true, StartedAtUtc = when.AddMinutes(10), LastSeenUtc = when.AddMinutes(50) });
            db.Plays.Add(new PlayRecord { UserId = userId, ProfileId = profileId, ItemId = Guid.NewGuid(), ShowId = Guid.NewGuid(), ShowTitle = "Year Band",
                ItemType = ItemType.Track, Title = "Year Song", WatchedSeconds = 200, DurationSeconds = 200, Completed = true,
                StartedAtUtc = when.AddMinutes(60), LastSeenUtc = when.AddMinutes(64) });
            return Task.CompletedTask;
        });

        var history = await Json(await admin.GetAsync("/api/history"));
        var row = history.GetProperty("items").EnumerateArray().First(i => i.GetProperty("itemId").GetGuid() == movie.Id);
        // 1200 watched seconds divided by 60 gives 20. available holds because the movie and its
        // file exist in a library.
        Assert.Equal(20, row.GetProperty("minutes").GetDouble());
        Assert.True(row.GetProperty("available").GetBoolean());

        var years = await Json(await admin.GetAsync("/api/wrapped"));
        // Years are looked up by the local year of when, matching how the test expects the recap
        // to group plays.
        Assert.Contains(when.ToLocalTime().Year, years.GetProperty("years").EnumerateArray().Select(y => y.GetInt32()));
        var report = await Json(await admin.GetAsync($"/api/wrapped/{when.ToLocalTime().Year}"));
        Assert.False(report.GetProperty("empty").GetBoolean());
        Assert.True(report.GetProperty("movies").GetInt32() >= 1);
        Assert.Contains(report.GetProperty("topMovies").EnumerateArray(), t => t.ToString().Contains("Year Film"));
        Assert.Contains(report.GetProperty("topShows").EnumerateArray(), t => t.ToString().Contains("Year Show"));
        Assert.Contains(report.GetProperty("topArtists").EnumerateArray(), t => t.ToString().Contains("Year Band"));
        Assert.True(report.GetProperty("episodes").GetInt32() >= 1 && report.GetProperty("songs").GetInt32() >= 1);
        // The year after the current one is expected to give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/wrapped/{DateTime.Now.Year + 1}")).StatusCode);
    }

    /// <summary>A loopback HTTP address that hands GET requests to the program in the test host.</summary>
    private sealed class Forwarder : IDisposable
    {
        /// <summary>
        /// Serves the loopback URL. Closing it ends the relay loop.
        /// </summary>
        private readonly HttpListener _listener = new();
        public string Url { get; }

        public Forwarder(HttpClient target)
        {
            // A free port is found by binding a TcpListener to port 0, reading the port and
            // releasing it before HttpListener registers it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // Handles one request at a time. The path and query from RawUrl are replayed as a GET
            // on target, and the status, content type and body are copied back. Incoming headers
            // and method are not carried over. GetContextAsync throws once the listener is closed,
            // which ends the loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); } catch (Exception) { return; }
                    using var res = await target.GetAsync(ctx.Request.RawUrl);
                    ctx.Response.StatusCode = (int)res.StatusCode;
                    ctx.Response.ContentType = res.Content.Headers.ContentType?.ToString();
                    var body = await res.Content.ReadAsByteArrayAsync();
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task Ping_and_healthz_answer_anonymously()
    {
        // A client with no sign-in: ping and healthz must answer, while the admin health list must
        // give 401.
        var anonymous = app.Client();
        var ping = await Json(await anonymous.GetAsync("/api/health/ping"));
        // The ping's id must equal HealthCheck.InstanceId, which is what lets a caller recognise
        // this instance.
        Assert.Equal(HealthCheck.InstanceId, ping.GetProperty("id").GetString());
        Assert.Equal("ok", (await Json(await anonymous.GetAsync("/healthz"))).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/admin/health")).StatusCode);
    }

    [Fact]
    public async Task Dashboard_reads_its_own_ping_at_the_public_url()
    {
        var admin = await app.AdminAsync();
        using var forwarder = new Forwarder(app.Client());
        // With the public URL pointing at the forwarder, the server's own ping comes back through
        // it, and the test expects the public_url_ok code.
        await Seed.SettingsAsync<GeneralSettings>(app, g => g.PublicUrl = forwarder.Url);
        var items = await Json(await admin.GetAsync("/api/admin/health"));
        var reach = items.EnumerateArray().Single(i => i.GetProperty("id").GetString() == "public_url");
        Assert.Equal("public_url_ok", reach.GetProperty("code").GetString());
        Assert.Contains(items.EnumerateArray(), i => i.GetProperty("group").GetString() == "transcoding");

        // A loopback address that is not the forwarder must give some other code.
        await Seed.SettingsAsync<GeneralSettings>(app, g => g.PublicUrl = "http://127.0.0.1:9115");
        var other = (await Json(await admin.GetAsync("/api/admin/health"))).EnumerateArray().Single(i => i.GetProperty("id").GetString() == "public_url");
        Assert.NotEqual("public_url_ok", other.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Home_network_probe_knows_this_server_by_its_info_answer()
    {
        var admin = await app.AdminAsync();
        using var forwarder = new Forwarder(app.Client());
        // Two internal URLs are set: only the forwarder's leads back to this server.
        await Seed.SettingsAsync<HomeNetworkSettings>(app, h => h.InternalUrls = [forwarder.Url, "http://127.0.0.1:9115"]);
        var page = (await Json(await admin.GetAsync("/api/admin/settings/home-network"))).ToString();
        using var doc = JsonDocument.Parse(page);
        // The probe list is located by its shape rather than by a fixed path in the response.
        var probes = FindArrayWith(doc.RootElement, "thisServer");
        Assert.True(probes.Single(p => p.GetProperty("url").GetString() == forwarder.Url).GetProperty("thisServer").GetBoolean(), page);
        Assert.False(probes.Single(p => p.GetProperty("url").GetString() == "http://127.0.0.1:9115").GetProperty("thisServer").GetBoolean());
    }

    /// <summary>
    /// Depth-first search through object properties in order. It returns the elements of the first
    /// array holding at least one object with the property, and an empty list if none is found.
    /// Arrays without a match are not searched inside. For example,
    /// {"a":{"p":[{"thisServer":true}]}} gives a list with one element.
    /// </summary>
    private static List<JsonElement> FindArrayWith(JsonElement e, string property)
    {
        if (e.ValueKind == JsonValueKind.Array && e.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.Object && x.TryGetProperty(property, out _)))
            return [.. e.EnumerateArray()];
        if (e.ValueKind == JsonValueKind.Object)
            foreach (var p in e.EnumerateObject())
                if (FindArrayWith(p.Value, property) is { Count: > 0 } found) return found;
        return [];
    }
}
