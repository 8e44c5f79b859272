/*
 * Integration tests for live TV, driven over HTTP against one LiveApp fixture that every test in
 * the class shares, so state left by one test is seen by the next. Most tests start with
 * app.ReadyAsync() and use the admin client it returns. They check results in three places: the
 * JSON answers, the database read through Db, and the server's own singletons such as
 * LiveSessionManager, RecordingService, IptvService and NowPlaying. Background work (source
 * refresh, recorder ticks, library scans) is waited on by polling with LiveApp.UntilAsync. Several
 * tests delete what they create, and the module test switches live TV back on before it ends.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Live;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Live;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so these tests do not run alongside
/// other "app" collection tests that start their own hosts.
/// </summary>
[Collection("app")]
public sealed class LiveJobTests(LiveApp app) : IClassFixture<LiveApp>
{
    /// <summary>
    /// Client capabilities that match the video feed: the watch test expects h264 to come back as
    /// the session's video codec with these. The transcode test sends vp9/opus instead so that the
    /// session has to transcode.
    /// </summary>
    private static readonly object Caps = new { videoCodecs = new[] { "h264" }, audioCodecs = new[] { "aac" }, containers = new[] { "mp4" } };

    /// <summary>
    /// Every call opens its own scope and so gets a new MarqueeDb. Entities loaded by an earlier
    /// read are never reused, so each read sees what the server has committed since.
    /// </summary>
    private T Db<T>(Func<MarqueeDb, T> read)
    {
        using var scope = app.Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<MarqueeDb>());
    }

    [Fact]
    public async Task Module_flag_gates_live_and_switching_it_off_stops_every_session()
    {
        // The key check only needs the liveTv flag to exist. Its value is asserted after
        // ReadyAsync, which the assertions below expect to leave live TV switched on.
        var admin = await app.AdminAsync();
        var mods = await admin.GetFromJsonAsync<JsonElement>("/api/admin/modules");
        Assert.True(mods.GetProperty("module").TryGetProperty("liveTv", out _));
        admin = await app.ReadyAsync();
        Assert.True((await admin.GetFromJsonAsync<JsonElement>("/api/modules")).GetProperty("liveTv").GetBoolean());
        mods = await admin.GetFromJsonAsync<JsonElement>("/api/admin/modules");
        Assert.True(mods.GetProperty("module").GetProperty("liveTv").GetBoolean());
        // At least two: the fixture registers StandInSource and VideoSource, and another test's
        // source may still be there.
        Assert.True(mods.GetProperty("counts").GetProperty("liveSources").GetInt32() >= 2);

        var watch = await admin.PostAsJsonAsync($"/api/live/channels/{app.VideoChannel}/watch", new { capabilities = Caps, device = "Test" });
        Assert.Equal(HttpStatusCode.OK, watch.StatusCode);
        // The watch request must have started a session for the flag test below to show that
        // switching off clears it.
        var live = app.Services.GetRequiredService<LiveSessionManager>();
        Assert.NotEmpty(live.Sessions);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/modules", new { liveTv = false })).StatusCode);
        // Checked right after the 204 with no polling, so the PUT that turns the module off has
        // already stopped every session by the time it answers.
        Assert.Empty(live.Sessions);
        Assert.False((await admin.GetFromJsonAsync<JsonElement>("/api/modules")).GetProperty("liveTv").GetBoolean());
        // While the module is off, the viewer endpoints answer 404 rather than an empty list.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/live/channels")).StatusCode);
        // Switches live TV back on, because the fixture is shared and every later test needs the
        // live endpoints.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/modules", new { liveTv = true })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/live/channels")).StatusCode);
    }

    [Fact]
    public async Task Sources_are_added_refreshed_from_url_and_file_listed_edited_tested_and_deleted()
    {
        var admin = await app.ReadyAsync();
        var list = await admin.GetFromJsonAsync<JsonElement>("/api/admin/live/sources");
        var standIn = list.GetProperty("sources").EnumerateArray().Single(s => s.GetProperty("id").GetGuid() == app.StandInSource);
        // The counts come from the fixture's feeds, so they change whenever those feeds change.
        Assert.Equal(3, standIn.GetProperty("channelCount").GetInt32());
        Assert.Equal(84, standIn.GetProperty("programmeCount").GetInt32());   // gzip'd guide over HTTP
        Assert.Equal(JsonValueKind.Null, standIn.GetProperty("lastError").ValueKind);
        Assert.NotEqual(JsonValueKind.Null, standIn.GetProperty("lastRefreshAtUtc").ValueKind);
        // The second fixture source reads its guide from a file and not over HTTP, so both ways of
        // loading are covered.
        var local = list.GetProperty("sources").EnumerateArray().Single(s => s.GetProperty("id").GetGuid() == app.VideoSource);
        Assert.Equal(1, local.GetProperty("channelCount").GetInt32());
        Assert.Equal(6, local.GetProperty("programmeCount").GetInt32());      // gzip'd guide from a file

        // A fresh source pulls at once; a refresh keeps the channel ids.
        var add = await admin.PostAsJsonAsync("/api/admin/live/sources",
            new { name = "Extra", m3uUrl = LiveApp.StandInM3u, xmltvUrl = (string?)null, enabled = true, maxStreams = 2, refreshHours = 6 });
        var added = await add.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(3, added.GetProperty("channels").GetInt32());
        var id = added.GetProperty("id").GetGuid();
        // Sorted ids make the comparison independent of query order. If the two lists are equal,
        // the refresh updated the existing channel rows in place rather than recreating them with
        // new ids.
        var before = Db(db => db.Channels.Where(c => c.SourceId == id).Select(c => c.Id).OrderBy(x => x).ToList());
        var refresh = await (await admin.PostAsync($"/api/admin/live/sources/{id}/refresh", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(3, refresh.GetProperty("channels").GetInt32());
        Assert.Equal(before, Db(db => db.Channels.Where(c => c.SourceId == id).Select(c => c.Id).OrderBy(x => x).ToList()));
        // An unknown source id gives 404, not an empty refresh result.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"/api/admin/live/sources/{Guid.NewGuid()}/refresh", null)).StatusCode);

        // A relative M3U URL is refused outright. The failed-refresh test below shows that an
        // absolute path which does not exist is accepted instead, with the error stored.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/admin/live/sources",
            new { name = "Bad", m3uUrl = "relative/list.m3u", enabled = true, maxStreams = 0, refreshHours = 6 })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/admin/live/sources/{id}",
            new { name = "Renamed", m3uUrl = LiveApp.StandInM3u, enabled = true, maxStreams = 1, refreshHours = 12 })).StatusCode);
        // AsNoTracking with a new scope makes sure the values read are the ones the PUT wrote.
        var row = Db(db => db.IptvSources.AsNoTracking().Single(s => s.Id == id));
        Assert.Equal(("Renamed", 12, 1), (row.Name, row.RefreshHours, row.MaxStreams));

        // The test endpoint parses a list without saving it: three entries, two of them in the
        // Nederland group.
        var test = await (await admin.PostAsJsonAsync("/api/admin/live/sources/test", new { m3uUrl = LiveApp.StandInM3u })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(3, test.GetProperty("entries").GetInt32());
        Assert.Contains(test.GetProperty("groups").EnumerateArray(), g => g.GetProperty("name").GetString() == "Nederland" && g.GetProperty("count").GetInt32() == 2);
        // A missing list still returns a body. It reports zero entries and an error text that
        // includes the HTTP status.
        var bad = await (await admin.PostAsJsonAsync("/api/admin/live/sources/test", new { m3uUrl = "http://127.0.0.1:9115/iptv/missing.m3u" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(0, bad.GetProperty("entries").GetInt32());
        Assert.Contains("404", bad.GetProperty("error").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/live/sources/{id}")).StatusCode);
        // The two counts are added together, so one zero proves that the channels and the source
        // row are both gone. Removing the source also matters because the viewer test counts
        // Nederland channels across all sources.
        Assert.Equal(0, Db(db => db.Channels.Count(c => c.SourceId == id) + db.IptvSources.Count(s => s.Id == id)));
    }

    [Fact]
    public async Task Failed_refresh_keeps_the_source_and_stores_the_error()
    {
        var admin = await app.ReadyAsync();
        // The path is absolute, so it passes validation. The failed first pull then shows up as an
        // error in the 200 body and in LastError, and the source row is kept.
        var res = await admin.PostAsJsonAsync("/api/admin/live/sources",
            new { name = "Gone", m3uUrl = "/nonexistent/list.m3u", enabled = true, maxStreams = 0, refreshHours = 6 });
        var body = await res.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.False(string.IsNullOrEmpty(body.GetProperty("error").GetString()));
        var id = body.GetProperty("id").GetGuid();
        Assert.NotNull(Db(db => db.IptvSources.AsNoTracking().Single(s => s.Id == id).LastError));
        await admin.DeleteAsync($"/api/admin/live/sources/{id}");
    }

    [Fact]
    public async Task The_refresh_loop_pulls_only_sources_whose_refresh_hours_are_up()
    {
        await app.ReadyAsync();
        // Stale is 25 h old and recent 1 h old, so with the sources' refresh hours only the first
        // should be due on the next pass.
        var stale = DateTime.UtcNow.AddHours(-25);
        var recent = DateTime.UtcNow.AddHours(-1);
        Db(db => db.IptvSources.Where(s => s.Id == app.StandInSource).ExecuteUpdate(u => u.SetProperty(s => s.LastRefreshAtUtc, stale)));
        Db(db => db.IptvSources.Where(s => s.Id == app.VideoSource).ExecuteUpdate(u => u.SetProperty(s => s.LastRefreshAtUtc, recent)));
        // Wake nudges the loop so the test does not wait for its regular interval.
        app.Services.GetRequiredService<IptvService>().Wake();
        // The loop starts 20 s after the program does.
        Assert.True(await LiveApp.UntilAsync(() => Task.FromResult(
            Db(db => db.IptvSources.AsNoTracking().Single(s => s.Id == app.StandInSource).LastRefreshAtUtc) > DateTime.UtcNow.AddMinutes(-1)), 30));
        // The untouched source must still carry the value set above. A tolerance of one second is
        // allowed when comparing it.
        Assert.Equal(recent, Db(db => db.IptvSources.AsNoTracking().Single(s => s.Id == app.VideoSource).LastRefreshAtUtc)!.Value, TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task Admin_channel_list_edit_and_bulk_edit()
    {
        var admin = await app.ReadyAsync();
        // The q filter matches the stub channel names within the source. total counts every match,
        // not just one page.
        var page = await admin.GetFromJsonAsync<JsonElement>($"/api/admin/live/channels?source={app.StandInSource}&q=stub");
        Assert.Equal(3, page.GetProperty("total").GetInt32());
        Assert.True(page.GetProperty("channels")[0].GetProperty("guide").GetBoolean());
        // Stub Twee is the one toggled here. The bulk step below turns it back on through its
        // group.
        var id = page.GetProperty("channels").EnumerateArray().Single(c => c.GetProperty("name").GetString() == "Stub Twee").GetProperty("id").GetGuid();

        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/admin/live/channels/{id}", new { enabled = false })).StatusCode);
        Assert.False(Db(db => db.Channels.Single(c => c.Id == id).Enabled));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync($"/api/admin/live/channels/{Guid.NewGuid()}", new { enabled = false })).StatusCode);

        // The bulk edit applies to every channel of the source that is in the Nederland group. Two
        // are updated, and Stub Twee is one of them, so the test leaves it enabled for the viewer
        // test.
        var bulk = await admin.PostAsJsonAsync("/api/admin/live/channels/bulk", new { sourceId = app.StandInSource, group = "Nederland", enabled = true });
        Assert.Equal(2, (await bulk.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("updated").GetInt32());
        Assert.True(Db(db => db.Channels.Single(c => c.Id == id).Enabled));
        // A bulk request that carries no sourceId or group is refused instead of changing every
        // channel.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/admin/live/channels/bulk", new { enabled = false })).StatusCode);
    }

    [Fact]
    public async Task Viewer_sees_channels_guide_one_channel_and_its_cached_logo()
    {
        var admin = await app.ReadyAsync();
        // The group filter returns the two Nederland channels, with Stub Een HD first in the order
        // the server gives.
        var chans = await admin.GetFromJsonAsync<JsonElement>("/api/live/channels?group=Nederland");
        Assert.Equal(2, chans.GetProperty("channels").GetArrayLength());
        var first = chans.GetProperty("channels")[0];
        Assert.Equal("Stub Een HD", first.GetProperty("channel").GetProperty("name").GetString());
        // current and next both need guide data covering now, which the fixture's guide provides.
        Assert.NotEqual(JsonValueKind.Null, first.GetProperty("current").ValueKind);
        Assert.NotEqual(JsonValueKind.Null, first.GetProperty("next").ValueKind);
        var id = first.GetProperty("channel").GetProperty("id").GetGuid();

        var guide = await admin.GetFromJsonAsync<JsonElement>("/api/live/guide?hours=2");
        var row = guide.GetProperty("channels").EnumerateArray().Single(c => c.GetProperty("channel").GetProperty("id").GetGuid() == id);
        // Worked range: 2 hours of 30-minute slots is 4 whole slots. When the window starts
        // partway into a slot, that slot and the one cut off at the end both count, which gives 5.
        Assert.InRange(row.GetProperty("programmes").GetArrayLength(), 4, 5);   // 30-minute slots over 2 hours

        var one = await admin.GetFromJsonAsync<JsonElement>($"/api/live/channels/{id}");
        Assert.Equal(JsonValueKind.Object, one.GetProperty("next").ValueKind);
        // The single-channel view returns far more of the guide than the 2-hour grid.
        Assert.True(one.GetProperty("programmes").GetArrayLength() >= 20);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/live/channels/{Guid.NewGuid()}")).StatusCode);

        var logoUrl = first.GetProperty("channel").GetProperty("logoUrl").GetString()!;
        var logo = await admin.GetAsync(logoUrl);
        Assert.Equal(HttpStatusCode.OK, logo.StatusCode);
        Assert.Equal("image/png", logo.Content.Headers.ContentType?.MediaType);
        var cache = Path.Combine(app.DataFolder, "cache", "artwork", "logos");
        // The first fetch writes exactly one PNG into the logo cache under the data folder.
        Assert.Single(Directory.GetFiles(cache, "*.png"));
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync(logoUrl)).StatusCode);
        // Without a pattern this counts every file, so the second fetch added nothing: it was
        // served from the cache.
        Assert.Single(Directory.GetFiles(cache));
    }

    [Fact]
    public async Task Watching_a_channel_shares_one_ffmpeg_serves_its_hls_files_and_leaving_stops_it()
    {
        var admin = await app.ReadyAsync();
        var live = app.Services.GetRequiredService<LiveSessionManager>();
        // TV and Phone watch the same channel with the same capabilities, so the second request
        // joins the first one's session.
        var a = await (await admin.PostAsJsonAsync($"/api/live/channels/{app.VideoChannel}/watch", new { capabilities = Caps, device = "TV" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("h264", a.GetProperty("videoCodec").GetString());
        Assert.Equal(240, a.GetProperty("videoHeight").GetInt32());
        var b = await (await admin.PostAsJsonAsync($"/api/live/channels/{app.VideoChannel}/watch", new { capabilities = Caps, device = "Phone" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(a.GetProperty("sessionId").GetGuid(), b.GetProperty("sessionId").GetGuid());
        Assert.Single(live.Sessions, s => s.ChannelId == app.VideoChannel);
        // NowPlaying reports the live viewing under the channel id, with Live set.
        var now = app.Services.GetRequiredService<Marquee.Server.Playback.NowPlaying>().Current();
        Assert.Contains(now, e => e.ItemId == app.VideoChannel && e.Live);

        var playlist = await admin.GetAsync(a.GetProperty("playbackUrl").GetString());
        Assert.Equal(HttpStatusCode.OK, playlist.StatusCode);
        // The playlist points at an init.mp4 segment, so the output is fragmented MP4 HLS.
        Assert.Contains("init.mp4", await playlist.Content.ReadAsStringAsync());
        var baseUrl = $"/api/live/sessions/{a.GetProperty("sessionId").GetGuid()}/{a.GetProperty("viewerId").GetString()}";
        var init = await admin.GetAsync(baseUrl + "/init.mp4");
        Assert.Equal(HttpStatusCode.OK, init.StatusCode);
        // In an MP4 file, bytes 4 to 8 of the first box hold its type. For a valid init segment
        // that type is "ftyp".
        Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString((await init.Content.ReadAsByteArrayAsync())[4..8]));
        // Only files the session produced are served. Any other name under the viewer path gives
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync(baseUrl + "/other.txt")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync(baseUrl)).StatusCode);
        // Removing viewer a keeps the session alive because viewer b still holds it.
        Assert.Single(live.Sessions, s => s.ChannelId == app.VideoChannel);
        await admin.DeleteAsync($"/api/live/sessions/{b.GetProperty("sessionId").GetGuid()}/{b.GetProperty("viewerId").GetString()}");
        // Once the last viewer leaves, the session is dropped from the manager.
        Assert.DoesNotContain(live.Sessions, s => s.ChannelId == app.VideoChannel);
    }

    [Fact]
    public async Task A_browser_without_the_feeds_codec_gets_a_transcoded_session_and_audio_only_feeds_play()
    {
        var admin = await app.ReadyAsync();
        var caps = new { videoCodecs = new[] { "vp9" }, audioCodecs = new[] { "opus" }, containers = new[] { "mp4" } };
        var res = await admin.PostAsJsonAsync($"/api/live/channels/{app.VideoChannel}/watch", new { capabilities = caps });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var w = await res.Content.ReadFromJsonAsync<JsonElement>();
        // With vp9/opus the feed's h264/aac cannot be copied, so the method reported is Transcode.
        Assert.Equal("Transcode", w.GetProperty("method").ToString());
        var playlist = await admin.GetAsync(w.GetProperty("playbackUrl").GetString());
        Assert.Equal(HttpStatusCode.OK, playlist.StatusCode);
        // A transcoded session still serves .m4s media segments in its playlist.
        Assert.Contains(".m4s", await playlist.Content.ReadAsStringAsync());
        await admin.DeleteAsync($"/api/live/sessions/{w.GetProperty("sessionId").GetGuid()}/{w.GetProperty("viewerId").GetString()}");

        // The stand-in's channels are WAV audio: no video to copy or transcode, the audio is encoded.
        var audio = Db(db => db.Channels.AsNoTracking().First(c => c.SourceId == app.StandInSource && c.Enabled)).Id;
        var a = await (await admin.PostAsJsonAsync($"/api/live/channels/{audio}/watch", new { capabilities = Caps })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(JsonValueKind.Null, a.GetProperty("videoCodec").ValueKind);
        Assert.True(app.Services.GetRequiredService<LiveSessionManager>().Get(a.GetProperty("sessionId").GetGuid())?.EncodeAudio ?? true);
        await admin.DeleteAsync($"/api/live/sessions/{a.GetProperty("sessionId").GetGuid()}/{a.GetProperty("viewerId").GetString()}");
    }

    [Fact]
    public async Task Recording_settings_are_read_and_saved()
    {
        var admin = await app.ReadyAsync();
        var folder = Path.Combine(app.Folder, "recs");
        // A relative recording folder is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/live/recording",
            new { folder = "relative", paddingBeforeMinutes = 0, paddingAfterMinutes = 0, maxGb = 0, keepDays = 0, viewersCanRecord = false })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/live/recording",
            new { folder, paddingBeforeMinutes = 45, paddingAfterMinutes = 0, maxGb = 0, keepDays = 0, viewersCanRecord = true })).StatusCode);
        var s = await admin.GetFromJsonAsync<JsonElement>("/api/admin/live/recording");
        Assert.Equal(folder, s.GetProperty("folder").GetString());
        // 45 minutes is sent and 30 comes back, so the saved before-padding is held at 30.
        Assert.Equal(30, s.GetProperty("paddingBefore").GetInt32());
        Assert.True(s.GetProperty("viewersCanRecord").GetBoolean());
        // Saving the settings creates the folder on disk.
        Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public async Task Programmes_are_scheduled_changed_deleted_and_rules_managed()
    {
        var admin = await app.ReadyAsync();
        var chan = Db(db => db.Channels.AsNoTracking().Single(c => c.SourceId == app.StandInSource && c.Name == "UK: Stub News"));
        // The programme starts more than 3 hours ahead, so the recording stays in the scheduled
        // state for the whole test and never starts.
        var prog = Db(db => db.Programmes.AsNoTracking().Where(p => p.ChannelId == chan.Id && p.StartUtc > DateTime.UtcNow.AddHours(3)).OrderBy(p => p.StartUtc).First());

        var res = await admin.PostAsJsonAsync("/api/live/recordings", new { channelId = chan.Id, start = prog.StartUtc });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var rec = await res.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("scheduled", rec.GetProperty("state").GetString());
        Assert.Equal(prog.Title, rec.GetProperty("title").GetString());
        var id = rec.GetProperty("id").GetGuid();
        // A second booking for the same channel and start is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/live/recordings", new { channelId = chan.Id, start = prog.StartUtc })).StatusCode);
        // One minute off gives 404: a booking must hit a guide programme's exact start.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync("/api/live/recordings", new { channelId = chan.Id, start = prog.StartUtc.AddMinutes(1) })).StatusCode);

        var list = await admin.GetFromJsonAsync<JsonElement>("/api/live/recordings");
        Assert.Contains(list.GetProperty("scheduled").EnumerateArray(), r => r.GetProperty("id").GetGuid() == id);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PatchAsJsonAsync($"/api/live/recordings/{id}", new { keep = true, paddingAfterMinutes = 10 })).StatusCode);
        var row = Db(db => db.Recordings.AsNoTracking().Single(r => r.Id == id));
        Assert.Equal((true, 10), (row.Keep, row.PaddingAfterMinutes));
        // Stopping a recording that has not started yet still answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync($"/api/live/recordings/{id}/stop", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/live/recordings/{id}")).StatusCode);
        Assert.False(Db(db => db.Recordings.Any(r => r.Id == id)));

        // A rule plans the matching airings on its next pass.
        var rule = await admin.PostAsJsonAsync("/api/live/recordings/rules", new { title = "quiz", channelId = chan.Id, newOnly = false });
        Assert.Equal(HttpStatusCode.OK, rule.StatusCode);
        var ruleId = (await rule.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        // Only the case differs from "quiz" on the same channel, so the duplicate check on titles
        // ignores case.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/live/recordings/rules", new { title = "Quiz", channelId = chan.Id })).StatusCode);
        // A title that is only whitespace is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/live/recordings/rules", new { title = " " })).StatusCode);
        // The rule's next pass creates recordings tied to it by RuleId. This waits until at least
        // one appears.
        Assert.True(await LiveApp.UntilAsync(() => Task.FromResult(Db(db => db.Recordings.Count(r => r.RuleId == ruleId)) > 0), 15));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PatchAsJsonAsync($"/api/live/recordings/rules/{ruleId}", new { enabled = false, keepLatest = 3 })).StatusCode);
        // Disabling the rule removes its pending scheduled recordings, so none are left, while
        // KeepLatest is stored as 3.
        Assert.Equal((false, 3, 0), Db(db => (db.RecordingRules.Single(r => r.Id == ruleId).Enabled, db.RecordingRules.Single(r => r.Id == ruleId).KeepLatest,
            db.Recordings.Count(r => r.RuleId == ruleId && r.State == RecordingState.Scheduled))));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/live/recordings/rules/{ruleId}")).StatusCode);
        Assert.False(Db(db => db.RecordingRules.Any(r => r.Id == ruleId)));
    }

    [Fact]
    public async Task Record_now_records_with_ffmpeg_into_the_recordings_library_and_stop_finishes_it()
    {
        var admin = await app.ReadyAsync();
        // Records the video channel now for up to 5 minutes. The test stops it much earlier.
        var res = await admin.PostAsJsonAsync("/api/live/recordings/now", new { channelId = app.VideoChannel, minutes = 5 });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var id = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        // While that recording is active, a second record-now on the same channel is refused with
        // 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/live/recordings/now", new { channelId = app.VideoChannel })).StatusCode);

        var ok = await LiveApp.UntilAsync(() => Task.FromResult(Db(db => db.Recordings.Single(r => r.Id == id).State) == RecordingState.Recording), 25);
        // If the wait fails, the message carries the state and stored error to show why.
        Assert.True(ok, Db(db => db.Recordings.Single(r => r.Id == id).State + " " + db.Recordings.Single(r => r.Id == id).Error));
        // Three seconds of output is enough to get past the 10,000 byte size check below.
        await Task.Delay(3000);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync($"/api/live/recordings/{id}/stop", null)).StatusCode);
        Assert.True(await LiveApp.UntilAsync(() => Task.FromResult(Db(db => db.Recordings.Single(r => r.Id == id).State) != RecordingState.Recording), 25));

        var rec = Db(db => db.Recordings.AsNoTracking().Single(r => r.Id == id));
        Assert.Equal(RecordingState.Completed, rec.State);
        Assert.True(File.Exists(rec.FilePath));
        Assert.EndsWith(".mkv", rec.FilePath);
        Assert.True(rec.SizeBytes > 10_000);
        var lib = Db(db => db.Libraries.AsNoTracking().Single(l => l.Name == "Recordings"));
        // The file must lie under one of the Recordings library's folders, so the scanner will
        // pick it up.
        Assert.Contains(lib.Folders, f => rec.FilePath!.StartsWith(f));
        // The scanner files the recording, and the recorder links the item on a later tick.
        Assert.Matches(@"Test Card/Season \d{4}/Test Card - S\d{4}E\d{2} \(", rec.FilePath!.Replace('\\', '/'));
        // The scan must register the file before the recorder can link an item to it.
        Assert.True(await LiveApp.UntilAsync(() => Task.FromResult(Db(db => db.Files.Any(f => f.Path == rec.FilePath))), 20));
        // Wake makes the recorder run its linking tick now instead of at its next interval.
        app.Services.GetRequiredService<RecordingService>().Wake();
        Assert.True(await LiveApp.UntilAsync(() => Task.FromResult(Db(db => db.Recordings.Single(r => r.Id == id).ItemId) is not null), 10));
        var item = Db(db => db.Items.AsNoTracking().Single(i => i.Id == db.Recordings.Single(r => r.Id == id).ItemId));
        // The guide's hours count from the fixture's start, so the airing is read off the recording.
        Assert.Equal(rec.SubTitle, item.Title);

        // Deleting a finished recording removes its file and folders and rescans the library.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/live/recordings/{id}")).StatusCode);
        // Deleting removes the file itself, not just the database row.
        Assert.False(File.Exists(rec.FilePath));
        Assert.False(Db(db => db.Recordings.Any(r => r.Id == id)));
        // The library rescan after deletion drops the file row, which can take a moment.
        Assert.True(await LiveApp.UntilAsync(() => Task.FromResult(!Db(db => db.Files.Any(f => f.Path == rec.FilePath))), 10));
    }

    [Fact]
    public async Task Deleting_a_running_recording_cancels_it_without_a_file_or_an_item()
    {
        var admin = await app.ReadyAsync();
        var res = await admin.PostAsJsonAsync("/api/live/recordings/now", new { channelId = app.VideoChannel, minutes = 5 });
        var id = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        Assert.True(await LiveApp.UntilAsync(() => Task.FromResult(Db(db => db.Recordings.Single(r => r.Id == id).State) == RecordingState.Recording), 25));
        // The recording runs for a while first, so there is output to discard when it is
        // cancelled.
        await Task.Delay(3000);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/live/recordings/{id}")).StatusCode);

        // The recorder stops on its next tick and finishes the recording.
        var recorder = app.Services.GetRequiredService<RecordingService>();
        // Reads a private dictionary field of RecordingService by reflection and checks whether it
        // contains the recording id as a key. This breaks if the field is renamed or stops
        // implementing IDictionary.
        bool Holds(string field) => ((System.Collections.IDictionary)typeof(RecordingService)
            .GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(recorder)!).Contains(id);
        // The recording is finished only when it is in neither map, the running one or the
        // finishing one.
        Assert.True(await LiveApp.UntilAsync(() => Task.FromResult(!Holds("_recorders") && !Holds("_finishing")), 25));
        var rec = Db(db => db.Recordings.AsNoTracking().Single(r => r.Id == id));
        // A cancelled recording keeps its row but has no file path and no linked item.
        Assert.Equal((RecordingState.Cancelled, (string?)null, (Guid?)null), (rec.State, rec.FilePath, rec.ItemId));
    }

    [Fact]
    public async Task A_recording_shares_the_live_session_of_a_watched_channel_and_keeps_it_up()
    {
        var admin = await app.ReadyAsync();
        var live = app.Services.GetRequiredService<LiveSessionManager>();
        var w = await (await admin.PostAsJsonAsync($"/api/live/channels/{app.VideoChannel}/watch", new { capabilities = Caps })).Content.ReadFromJsonAsync<JsonElement>();
        var session = live.Get(w.GetProperty("sessionId").GetGuid())!;
        // Requests the playlist once before the recording starts, so that the watched session is
        // already up.
        await admin.GetAsync(w.GetProperty("playbackUrl").GetString());

        var id = (await (await admin.PostAsJsonAsync("/api/live/recordings/now", new { channelId = app.VideoChannel, minutes = 5 }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        // The recorder joins the watched session as a viewer with a "rec-" key instead of starting
        // its own ffmpeg.
        Assert.True(await LiveApp.UntilAsync(() => Task.FromResult(session.Viewers.Keys.Any(k => k.StartsWith("rec-"))), 25));
        await admin.DeleteAsync($"/api/live/sessions/{session.Id}/{w.GetProperty("viewerId").GetString()}");
        Assert.NotNull(live.Get(session.Id));   // the recording still holds it
        // Gives the shared session time to write output for the recording before it is stopped.
        await Task.Delay(3000);
        await admin.PostAsync($"/api/live/recordings/{id}/stop", null);
        Assert.True(await LiveApp.UntilAsync(() => Task.FromResult(Db(db => db.Recordings.Single(r => r.Id == id).State) != RecordingState.Recording), 25));
        var rec = Db(db => db.Recordings.AsNoTracking().Single(r => r.Id == id));
        // Passing rec.Error as the message shows why the recording did not complete.
        Assert.True(rec.State == RecordingState.Completed, rec.Error);
        Assert.True(rec.SizeBytes > 10_000);
        // With the recording stopped and no viewer left, the session closes.
        Assert.True(await LiveApp.UntilAsync(() => Task.FromResult(live.Get(session.Id) is null), 5));
    }
}
