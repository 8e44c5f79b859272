/*
 * Tests the playback API against the shared in-process AppFactory. Each test adds its own movie
 * through PlaybackMedia.AddMovieAsync, so rows from different tests do not collide. It covers
 * playback-info, direct play with byte ranges, HLS transcode and remux sessions held by
 * StreamSessionManager, shifted WebVTT subtitles, progress heartbeats with NowPlaying, problem
 * reports, the trickplay and loudness passes, and keeping one user out of another's session. Start
 * builds the /api/playback/start body, and the capabilities from PlaybackMedia.Caps decide which
 * method the planner picks. Because the fixture's services are shared, tests that start sessions
 * stop them, and later checks of ActiveTranscodes and NowPlaying depend on that.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Marquee.Server.Playback;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Playback;

[Collection("app")]
public sealed class PlaybackJobTests(AppFactory app) : IClassFixture<AppFactory>
{
    /// <summary>
    /// An empty subtitleKey is the default; passing null sends a JSON null instead. Playback always
    /// starts at 0 s on device "Test".
    /// </summary>
    private static object Start(Guid item, object caps, string? sub = "") =>
        new { itemId = item, subtitleKey = sub, startSeconds = 0, capabilities = caps, device = "Test" };

    [Fact]
    public async Task Playback_info_lists_the_file_tracks_and_defaults()
    {
        var admin = await app.AdminAsync();
        var (item, file) = await PlaybackMedia.AddMovieAsync(app);
        var info = await admin.GetFromJsonAsync<JsonElement>($"/api/items/{item}/playback-info");
        var f = info.GetProperty("files")[0];
        Assert.Equal(file, f.GetProperty("id").GetGuid());
        // The clip is H.264 and AAC in MP4, so the file is reported usable as "mp4".
        Assert.Equal("mp4", f.GetProperty("usable").GetString());
        // 1 is the index of the single AudioStream that AddMovieAsync stores.
        Assert.Equal(1, f.GetProperty("defaultAudio").GetInt32());
        // The sidecar SRT is the file's first subtitle, identified by the same key that SrtTrack
        // reports.
        Assert.Equal(PlaybackMedia.SrtTrack.Key, f.GetProperty("subtitles")[0].GetProperty("key").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/items/{Guid.NewGuid()}/playback-info")).StatusCode);
    }

    [Fact]
    public async Task Direct_play_serves_byte_ranges()
    {
        var admin = await app.AdminAsync();
        var (item, file) = await PlaybackMedia.AddMovieAsync(app);
        // The default caps (h264, aac, mp4) match the file exactly, so the planner chooses
        // DirectPlay and the URL is the raw file stream.
        var started = await (await admin.PostAsJsonAsync("/api/playback/start", Start(item, PlaybackMedia.Caps()))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("DirectPlay", started.GetProperty("method").GetString());
        Assert.Equal($"/api/files/{file}/stream", started.GetProperty("url").GetString());

        using var req = new HttpRequestMessage(HttpMethod.Get, started.GetProperty("url").GetString());
        // A range of 0-99 is inclusive, so exactly 100 bytes are expected, compared against
        // [..100] of the clip on disk.
        req.Headers.Range = new RangeHeaderValue(0, 99);
        var res = await admin.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, res.StatusCode);
        Assert.Equal("video/mp4", res.Content.Headers.ContentType!.MediaType);
        Assert.Equal(File.ReadAllBytes(PlaybackMedia.Clip)[..100], await res.Content.ReadAsByteArrayAsync());
        // A fresh client that has not logged in gets 401 from the stream route.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Client().GetAsync($"/api/files/{file}/stream")).StatusCode);
    }

    [Fact]
    public async Task Transcode_and_remux_sessions_serve_hls_and_stop()
    {
        var admin = await app.AdminAsync();
        var (item, _) = await PlaybackMedia.AddMovieAsync(app);
        var sessions = app.Services.GetRequiredService<StreamSessionManager>();

        // The client takes no H.264: the planner transcodes.
        var res = await admin.PostAsJsonAsync("/api/playback/start", Start(item, PlaybackMedia.Caps(video: ["hevc"])));
        var t = await res.Content.ReadFromJsonAsync<JsonElement>();
        // The response body serves as the failure message if the start is refused.
        Assert.True(res.IsSuccessStatusCode, t.ToString());
        Assert.Equal("Transcode", t.GetProperty("method").GetString());
        var id = t.GetProperty("sessionId").GetGuid();
        var playlist = await admin.GetStringAsync(t.GetProperty("url").GetString());
        Assert.Contains("#EXTM3U", playlist);
        var init = await admin.GetAsync($"/api/playback/sessions/{id}/init.mp4");
        Assert.Equal(HttpStatusCode.OK, init.StatusCode);
        Assert.Equal("video/mp4", init.Content.Headers.ContentType!.MediaType);
        // The segment name is read from the playlist's first line ending in ".m4s" rather than
        // assumed.
        var segment = playlist.Split('\n').First(l => l.EndsWith(".m4s"));
        var seg = await admin.GetAsync($"/api/playback/sessions/{id}/{segment}");
        Assert.Equal(HttpStatusCode.OK, seg.StatusCode);
        // More than 100 bytes shows the segment holds real media data, not an empty reply.
        Assert.True((await seg.Content.ReadAsByteArrayAsync()).Length > 100);

        // The stats panel reads the caller's own session.
        var stats = await admin.GetFromJsonAsync<JsonElement>($"/api/playback/stats?session={id}");
        var stream = stats.GetProperty("stream");
        Assert.Equal(id, stream.GetProperty("id").GetGuid());
        Assert.Equal("Transcode", stream.GetProperty("method").GetString());
        // A transcode re-encodes the video, so its codec is not "copy"; the remux below expects
        // "copy".
        Assert.NotEqual("copy", stream.GetProperty("videoCodec").GetString());
        // Admins also get the host figures, from the collector's newest sample (taken every 2 s).
        for (var i = 0; i < 30 && stats.GetProperty("host").ValueKind == JsonValueKind.Null; i++)
        {
            await Task.Delay(100);
            stats = await admin.GetFromJsonAsync<JsonElement>($"/api/playback/stats?session={id}");
        }
        Assert.True(stats.GetProperty("host").TryGetProperty("cpu", out _));

        // Stopping removes the session from the manager at once, and its playlist then answers
        // 404.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/playback/sessions/{id}")).StatusCode);
        Assert.Null(sessions.Get(id));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/playback/sessions/{id}/index.m3u8")).StatusCode);
        // Stopping an already removed session still answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/playback/sessions/{id}")).StatusCode);

        // The codecs fit but the container does not: the planner remuxes, copying the video.
        var r = await (await admin.PostAsJsonAsync("/api/playback/start", Start(item, PlaybackMedia.Caps(containers: ["webm"])))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Remux", r.GetProperty("method").GetString());
        var rid = r.GetProperty("sessionId").GetGuid();
        Assert.Contains("#EXTM3U", await admin.GetStringAsync(r.GetProperty("url").GetString()));
        Assert.Equal("copy", (await admin.GetFromJsonAsync<JsonElement>($"/api/playback/stats?session={rid}")).GetProperty("stream").GetProperty("videoCodec").GetString());
        await admin.DeleteAsync($"/api/playback/sessions/{rid}");
        // Both sessions are stopped, so no transcode is left running; the trickplay test asserts
        // the same count.
        Assert.Equal(0, sessions.ActiveTranscodes);
    }

    [Fact]
    public async Task Subtitles_are_served_as_shifted_webvtt()
    {
        var admin = await app.AdminAsync();
        var (_, file) = await PlaybackMedia.AddMovieAsync(app);
        // offset=0.5 shifts every cue half a second earlier. The SRT cue 00:00:01,000 -->
        // 00:00:02,000 becomes 00:00:00.500 --> 00:00:01.500, with VTT's dot in place of the
        // comma.
        var res = await admin.GetAsync($"/api/files/{file}/subtitles/{PlaybackMedia.SrtTrack.Key}.vtt?offset=0.5");
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal("text/vtt", res.Content.Headers.ContentType!.MediaType);
        var vtt = await res.Content.ReadAsStringAsync();
        Assert.StartsWith("WEBVTT", vtt);
        Assert.Contains("Hello there", vtt);
        Assert.Contains("00:00:00.500 --> 00:00:01.500", vtt);
        // An unknown subtitle key answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/files/{file}/subtitles/nope.vtt")).StatusCode);
    }

    [Fact]
    public async Task Progress_keeps_the_position_and_the_now_playing_heartbeat()
    {
        var admin = await app.AdminAsync();
        var (item, _) = await PlaybackMedia.AddMovieAsync(app);
        var nowPlaying = app.Services.GetRequiredService<NowPlaying>();
        // `with` on an anonymous object makes a copy with one property changed, so the later beats
        // differ from this one in a single field.
        var beat = new { itemId = item, positionSeconds = 1.0, durationSeconds = 3.0, state = "playing", method = "DirectPlay", device = "Test" };
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync("/api/progress", beat)).StatusCode);
        // A "playing" beat adds a now-playing entry whose title comes from the item.
        var entry = Assert.Single(nowPlaying.Current(), e => e.ItemId == item);
        Assert.Equal("Clip", entry.Title);
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
            // The beat also stores the position and records a play row for the item.
            Assert.Equal(1.0, (await db.Progress.SingleAsync(p => p.ItemId == item)).PositionSeconds);
            Assert.True(await db.Plays.AnyAsync(p => p.ItemId == item));
        }
        // A "stopped" beat removes the now-playing entry.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync("/api/progress", beat with { state = "stopped" })).StatusCode);
        Assert.DoesNotContain(nowPlaying.Current(), e => e.ItemId == item);
        // A beat for an unknown item answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync("/api/progress", beat with { itemId = Guid.NewGuid() })).StatusCode);
    }

    [Fact]
    public async Task Problem_reports_are_stored_and_listed_for_admins()
    {
        var admin = await app.AdminAsync();
        // A whitespace-only kind is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/playback/problems", new { kind = " " })).StatusCode);
        // A 5000-character detail is accepted, but the listing shows it shortened.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync("/api/playback/problems",
            new { kind = "stall", title = "Clip", device = "Test", detail = new string('x', 5000) })).StatusCode);
        var list = await admin.GetFromJsonAsync<JsonElement>("/api/admin/playback/problems?take=5");
        var row = list[0];
        Assert.Equal("stall", row.GetProperty("kind").GetString());
        // "user" is the name of the account that sent the report.
        Assert.Equal("admin", row.GetProperty("user").GetString());
        Assert.True(row.GetProperty("detail").GetString()!.Length < 5000);
        // An anonymous client gets 401 here; a signed-in non-admin gets 403 in a later test.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Client().GetAsync("/api/admin/playback/problems")).StatusCode);
    }

    [Fact]
    public async Task Trickplay_pass_reads_chapters_and_writes_sheets_and_loudness_pass_measures()
    {
        var admin = await app.AdminAsync();
        var (_, file) = await PlaybackMedia.AddMovieAsync(app);
        // A 3 s clip needs the shortest interval to get a tile at all.
        await PutSettingAsync(admin, "/api/admin/playback/behaviour", "trickplayIntervalSeconds", 2);
        // Files other tests added are set aside (after the interval change, which resets every file), so each pass takes this one.
        using (var scope = app.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<MarqueeDb>().Files.Where(f => f.Id != file).ExecuteUpdateAsync(u => u
                .SetProperty(f => f.TrickplayAtUtc, DateTime.UtcNow).SetProperty(f => f.LoudnessAtUtc, DateTime.UtcNow));
        // The fixture's services are shared, so these only hold if the other tests have stopped
        // their heartbeats and sessions.
        Assert.Empty(app.Services.GetRequiredService<NowPlaying>().Current());
        Assert.Equal(0, app.Services.GetRequiredService<StreamSessionManager>().ActiveTranscodes);
        // Runs one pass through reflection instead of waiting for the hosted loop.
        await RunOnceAsync(app.Services.GetRequiredService<TrickplayGenerator>());
        var timeline = await admin.GetFromJsonAsync<JsonElement>($"/api/files/{file}/timeline");
        var chapters = timeline.GetProperty("chapters");
        // These are the two chapters from the clip's metadata; the second is titled "Ending".
        Assert.Equal(2, chapters.GetArrayLength());
        Assert.Equal("Ending", chapters[1].GetProperty("title").GetString());
        // A single sheet, 0.jpg, is expected; the next index answers 404.
        Assert.Equal(1, timeline.GetProperty("trickplay").GetProperty("sheets").GetInt32());
        var sheet = await admin.GetAsync($"/api/files/{file}/trickplay/0.jpg");
        Assert.Equal(HttpStatusCode.OK, sheet.StatusCode);
        Assert.Equal("image/jpeg", sheet.Content.Headers.ContentType!.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/files/{file}/trickplay/1.jpg")).StatusCode);

        // Loudness: measured only once levelling is switched on.
        await PutSettingAsync(admin, "/api/admin/settings/transcoding", "levelling", "Always");
        await RunOnceAsync(app.Services.GetRequiredService<LoudnessAnalyzer>());
        using (var scope = app.Services.CreateScope())
        {
            var f = await scope.ServiceProvider.GetRequiredService<MarqueeDb>().Files.SingleAsync(x => x.Id == file);
            Assert.NotNull(f.Loudness);
            // Index 1 is the clip's only audio stream, the same index stored by AddMovieAsync.
            Assert.Equal(1, f.LoudnessAudioIndex);
            Assert.Contains("\"i\":", f.Loudness);
        }
        var status = await admin.GetFromJsonAsync<JsonElement>("/api/admin/transcoding/levelling");
        Assert.True(status.GetProperty("measured").GetInt32() >= 1);

        // A transcode of the measured track levels its audio with the measured figures, and ffmpeg takes the filter.
        var (item, _) = await PlaybackMedia.AddMovieAsync(app);
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
            var measured = await db.Files.SingleAsync(x => x.Id == file);
            await db.Files.Where(x => x.ItemId == item).ExecuteUpdateAsync(u => u
                .SetProperty(x => x.Loudness, measured.Loudness).SetProperty(x => x.LoudnessAudioIndex, 1).SetProperty(x => x.LoudnessAtUtc, DateTime.UtcNow));
        }
        // hevc-only caps force a transcode, which re-encodes audio to aac and so can apply
        // levelling.
        var t = await (await admin.PostAsJsonAsync("/api/playback/start", Start(item, PlaybackMedia.Caps(video: ["hevc"])))).Content.ReadFromJsonAsync<JsonElement>();
        var id = t.GetProperty("sessionId").GetGuid();
        Assert.Contains("#EXTM3U", await admin.GetStringAsync(t.GetProperty("url").GetString()));
        var stream = (await admin.GetFromJsonAsync<JsonElement>($"/api/playback/stats?session={id}")).GetProperty("stream");
        // A session that did not fail shows ffmpeg accepted the levelling filter.
        Assert.NotEqual("failed", stream.GetProperty("state").GetString());
        Assert.Equal("aac", stream.GetProperty("audioCodec").GetString());
        Assert.NotEqual(JsonValueKind.Null, stream.GetProperty("levelling").ValueKind);
        await admin.DeleteAsync($"/api/playback/sessions/{id}");
    }

    [Fact]
    public async Task Another_user_cannot_reach_a_stream_session_and_a_missing_file_answers_409()
    {
        var admin = await app.AdminAsync();
        var (item, file) = await PlaybackMedia.AddMovieAsync(app);
        // An ordinary user with the shared test password, signed in on its own client.
        var other = await UserAsync("viewer");
        // A webm-only client gets a Remux session owned by the admin.
        var t = await (await admin.PostAsJsonAsync("/api/playback/start", Start(item, PlaybackMedia.Caps(containers: ["webm"])))).Content.ReadFromJsonAsync<JsonElement>();
        var id = t.GetProperty("sessionId").GetGuid();
        // For another user the session answers 404, not 403.
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/api/playback/sessions/{id}/index.m3u8")).StatusCode);
        // The other user gets null for both stream and host, so the session is not revealed and
        // non-admins see no host figures.
        Assert.Equal(JsonValueKind.Null, (await other.GetFromJsonAsync<JsonElement>($"/api/playback/stats?session={id}")).GetProperty("stream").ValueKind);
        Assert.Equal(JsonValueKind.Null, (await other.GetFromJsonAsync<JsonElement>($"/api/playback/stats?session={id}")).GetProperty("host").ValueKind);
        // The other user's DELETE answers 204 but leaves the session running.
        Assert.Equal(HttpStatusCode.NoContent, (await other.DeleteAsync($"/api/playback/sessions/{id}")).StatusCode);
        Assert.NotNull(app.Services.GetRequiredService<StreamSessionManager>().Get(id));
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("/api/admin/playback/problems")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/playback/sessions/{id}")).StatusCode);
        Assert.Null(app.Services.GetRequiredService<StreamSessionManager>().Get(id));

        // The file row is pointed at a path that does not exist; starting playback then answers
        // 409 with "file_unavailable".
        using (var scope = app.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<MarqueeDb>().Files.Where(f => f.Id == file)
                .ExecuteUpdateAsync(u => u.SetProperty(f => f.Path, "/nonexistent/clip.mp4"));
        var gone = await admin.PostAsJsonAsync("/api/playback/start", Start(item, PlaybackMedia.Caps()));
        Assert.Equal(HttpStatusCode.Conflict, gone.StatusCode);
        Assert.Contains("file_unavailable", await gone.Content.ReadAsStringAsync());
    }

    /// <summary>A signed-in client of a new ordinary user.</summary>
    private async Task<HttpClient> UserAsync(string name)
    {
        // User, password hash and main profile are saved together before the login below.
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
            var user = new User { Username = name, NormalizedUsername = Marquee.Server.Auth.AuthHelpers.Normalize(name), Role = UserRole.User };
            user.PasswordHash = Marquee.Server.Auth.AuthHelpers.Hasher.HashPassword(user, AppFactory.Password);
            db.Users.Add(user);
            db.Profiles.Add(Marquee.Server.Auth.AuthHelpers.NewMainProfile(user));
            await db.SaveChangesAsync();
        }
        // The login sets the auth cookie on this cookie-handling client.
        var client = app.Client();
        (await client.PostAsJsonAsync("/api/auth/login", new { username = name, password = AppFactory.Password })).EnsureSuccessStatusCode();
        return client;
    }

    /// <summary>Reads a settings section, changes one value and saves it back.</summary>
    internal static async Task PutSettingAsync(HttpClient admin, string url, string name, object value)
    {
        // The whole section is read and written back, so only the named key changes; a key that
        // was missing is added.
        var body = await admin.GetFromJsonAsync<Dictionary<string, JsonElement>>(url);
        body![name] = JsonSerializer.SerializeToElement(value);
        var res = await admin.PutAsJsonAsync(url, body);
        Assert.True(res.IsSuccessStatusCode, await res.Content.ReadAsStringAsync());
    }

    /// <summary>One pass of a hosted loop, without its one-minute start-up wait.</summary>
    private static async Task RunOnceAsync(object service) =>
        await (Task)service.GetType().GetMethod("RunOnceAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(service, [CancellationToken.None])!;
}
