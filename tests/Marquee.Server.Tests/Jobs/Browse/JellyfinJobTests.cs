/*
 * Exercises the Jellyfin-compatible API under /jellyfin end to end over HTTPS through the test
 * server: sign-in and device tokens, views, item queries, shows and played or favourite state,
 * images, direct and HLS playback, UDP discovery and group limits. JellyfinApp switches the module
 * on and signs in once, caching that task so every test shares one admin client, one token-bearing
 * Jellyfin client and one user id. Each test seeds its own uniquely named library or titles
 * through app.DbAsync, so other tests' rows in the shared database stay out of its results.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Jobs.Browse;

/// <summary>The app with the Jellyfin API module on and one Jellyfin client signed in.</summary>
public sealed class JellyfinApp : AppFactory
{
    /// <summary>
    /// A client as an app outside the test host sees it: over https, since the test server gives no remote address
    /// and the default connection policy lets plain http in from the home network only.
    /// </summary>
    public HttpClient JfClient(bool redirects = true) =>
        CreateClient(new() { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = redirects });

    /// <summary>
    /// Caches the first StartAsync task so every test awaits one shared sign-in; a faulted task
    /// would stay cached, so a failed start fails every later caller too.
    /// </summary>
    private Task<(HttpClient Admin, HttpClient Jf, Guid UserId)>? ready;

    public Task<(HttpClient Admin, HttpClient Jf, Guid UserId)> ReadyAsync() => ready ??= StartAsync();

    /// <summary>
    /// Reading t.Result rethrows if the PUT itself failed, and EnsureSuccessStatusCode throws on a
    /// non-2xx answer, so either way the returned task faults.
    /// </summary>
    public Task SwitchAsync(HttpClient admin, bool on) =>
        admin.PutAsJsonAsync("/api/admin/modules", new { jellyfinApi = on }).ContinueWith(t => t.Result.EnsureSuccessStatusCode());

    /// <summary>
    /// The module must be on before signing in, since /jellyfin routes answer 404 while it is off.
    /// The returned id is 32 hex digits without hyphens, a form Guid.Parse accepts.
    /// </summary>
    private async Task<(HttpClient, HttpClient, Guid)> StartAsync()
    {
        var admin = await AdminAsync();
        await SwitchAsync(admin, true);
        var jf = JfClient();
        var res = await SignInAsync(jf, Password);
        res.EnsureSuccessStatusCode();
        var body = await res.Content.ReadFromJsonAsync<JsonElement>();
        jf.DefaultRequestHeaders.Add("X-Emby-Token", body.GetProperty("AccessToken").GetString());
        return (admin, jf, Guid.Parse(body.GetProperty("User").GetProperty("Id").GetString()!));
    }

    /// <summary>
    /// Credentials go with a MediaBrowser-style Authorization header naming client and device,
    /// added without validation so the value is sent as written. Later sign-ins pass dev-2 and
    /// dev-3 to stay apart from the fixture's dev-1.
    /// </summary>
    public static Task<HttpResponseMessage> SignInAsync(HttpClient client, string password, string deviceId = "dev-1", string username = "admin")
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "/jellyfin/Users/AuthenticateByName")
        {
            Content = JsonContent.Create(new { Username = username, Pw = password }),
        };
        req.Headers.TryAddWithoutValidation("Authorization", $"MediaBrowser Client=\"Jellyfin Web\", Device=\"Firefox\", DeviceId=\"{deviceId}\", Version=\"10.10.3\"");
        return client.SendAsync(req);
    }
}

/// <summary>The Jellyfin-compatible API under /jellyfin, called the way its clients call it.</summary>
[Collection("app")]
public sealed class JellyfinJobTests(JellyfinApp app) : IClassFixture<JellyfinApp>
{
    /// <summary>
    /// Puts the request URI, numeric status and response body into the failure message, so a broken
    /// call shows what the server answered before any parsing is tried.
    /// </summary>
    static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        Assert.True(res.IsSuccessStatusCode, $"{res.RequestMessage?.RequestUri} {(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Ids in this API are 32 hex digits without hyphens, e.g. 0f8fad5b-d9cb-469f-a165-70867728950e
    /// becomes 0f8fad5bd9cb469fa16570867728950e.
    /// </summary>
    static string N(Guid id) => id.ToString("N");

    /// <summary>
    /// Some endpoints answer with a bare array and others with a page object holding Items; both
    /// are read, and names keep response order for sequence assertions.
    /// </summary>
    static IEnumerable<string> Names(JsonElement page) =>
        (page.ValueKind == JsonValueKind.Array ? page : page.GetProperty("Items")).EnumerateArray().Select(i => i.GetProperty("Name").GetString()!);

    [Fact]
    public async Task Module_switch_gates_public_info_ping_branding_and_cors()
    {
        // Switching off hides even the anonymous public-info route. Tests in one xUnit collection
        // run one at a time, so switching straight back on keeps the other tests from seeing it
        // off.
        var (admin, _, _) = await app.ReadyAsync();
        var anon = app.JfClient();
        await app.SwitchAsync(admin, false);
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync("/jellyfin/System/Info/Public")).StatusCode);
        await app.SwitchAsync(admin, true);

        var info = await Json(await anon.GetAsync("/jellyfin/System/Info/Public"));
        Assert.Equal("10.10.3", info.GetProperty("Version").GetString());
        // 32 characters is the length of N's format; the discovery test compares this same Id with
        // the UDP reply.
        Assert.Equal(32, info.GetProperty("Id").GetString()!.Length);
        Assert.Equal("Jellyfin Server", (await Json(await anon.GetAsync("/jellyfin/System/Ping"))).GetString());
        Assert.Equal(HttpStatusCode.OK, (await anon.PostAsync("/jellyfin/System/Ping", null)).StatusCode);
        Assert.False((await Json(await anon.GetAsync("/jellyfin/Branding/Configuration"))).GetProperty("SplashscreenEnabled").GetBoolean());
        Assert.Equal("text/css", (await anon.GetAsync("/jellyfin/Branding/Css")).Content.Headers.ContentType?.MediaType);

        // A CORS preflight needs no token: it gets 204, a wildcard origin and the requested header
        // echoed back, while a real Users/Me call without a token still gets 401.
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/jellyfin/Users/AuthenticateByName");
        preflight.Headers.Add("Origin", "capacitor://localhost");
        preflight.Headers.Add("Access-Control-Request-Headers", "x-emby-authorization");
        var cors = await anon.SendAsync(preflight);
        Assert.Equal(HttpStatusCode.NoContent, cors.StatusCode);
        Assert.Equal("*", cors.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("x-emby-authorization", cors.Headers.GetValues("Access-Control-Allow-Headers").Single());
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/jellyfin/Users/Me")).StatusCode);
    }

    [Fact]
    public async Task Sign_in_by_name_gives_a_device_token_for_users_and_views()
    {
        var (_, jf, userId) = await app.ReadyAsync();
        // A wrong password is refused, and the fixture's own sign-in has already left a device row
        // for this user.
        Assert.Equal(HttpStatusCode.Unauthorized, (await JellyfinApp.SignInAsync(app.JfClient(), "wrong")).StatusCode);
        Assert.True(await app.DbAsync(db => db.Devices.AnyAsync(d => d.UserId == userId)));

        var me = await Json(await jf.GetAsync("/jellyfin/Users/Me"));
        Assert.Equal("admin", me.GetProperty("Name").GetString());
        Assert.Equal(N(userId), me.GetProperty("Id").GetString());
        Assert.Equal(N(userId), (await Json(await jf.GetAsync($"/jellyfin/Users/{N(userId)}"))).GetProperty("Id").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await jf.GetAsync($"/jellyfin/Users/{N(Guid.NewGuid())}")).StatusCode);
        Assert.Contains("admin", (await Json(await jf.GetAsync("/jellyfin/Users"))).EnumerateArray().Select(u => u.GetProperty("Name").GetString()));

        // db.Library returns synchronously, hence Task.FromResult; the library must then appear in
        // UserViews, MediaFolders and the per-user Views route.
        var lib = await app.DbAsync(db => Task.FromResult(db.Library(LibraryKind.Movies, "JF Views")));
        var views = await Json(await jf.GetAsync("/jellyfin/UserViews"));
        var view = views.GetProperty("Items").EnumerateArray().Single(v => v.GetProperty("Id").GetString() == N(lib.Id));
        Assert.Equal("JF Views", view.GetProperty("Name").GetString());
        Assert.Equal("movies", view.GetProperty("CollectionType").GetString());
        Assert.Contains("JF Views", Names(await Json(await jf.GetAsync("/jellyfin/Library/MediaFolders"))));
        Assert.Contains("JF Views", Names(await Json(await jf.GetAsync($"/jellyfin/Users/{N(userId)}/Views"))));

        // A second device signs in, reads with the token in the Authorization header, and signs out.
        var other = app.JfClient();
        var token = (await Json(await JellyfinApp.SignInAsync(other, AppFactory.Password, "dev-2"))).GetProperty("AccessToken").GetString();
        Assert.StartsWith("nfd_", token);
        // The token travels only as the Token parameter of the Authorization header, not as
        // X-Emby-Token, so that form of auth is checked too.
        other.DefaultRequestHeaders.TryAddWithoutValidation("Authorization",
            $"MediaBrowser Client=\"Jellyfin Web\", Device=\"Firefox\", DeviceId=\"dev-2\", Version=\"10.10.3\", Token=\"{token}\"");
        Assert.Equal(HttpStatusCode.OK, (await other.GetAsync("/jellyfin/Users/Me")).StatusCode);
        // Logout ends only the calling device's token: dev-2 then gets 401 while the fixture's
        // dev-1 client is still accepted.
        Assert.Equal(HttpStatusCode.NoContent, (await other.PostAsync("/jellyfin/Sessions/Logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync("/jellyfin/Users/Me")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await jf.GetAsync("/jellyfin/Users/Me")).StatusCode);
    }

    [Fact]
    public async Task Items_query_single_latest_similar_search_genres_and_filters()
    {
        var (_, jf, _) = await app.ReadyAsync();
        // a is 2010, PG, added two days ago; b is 2012 with the default AddedAtUtc; Plain is 2011,
        // Drama, added five days ago. Only a is rated, and only Plain is not Space.
        var (lib, a, b) = await app.DbAsync(db =>
        {
            var l = db.Library(LibraryKind.Movies, "JF Movies");
            var a = db.Item(l, ItemType.Movie, "Quasar One", i => { i.Genres = ["Space"]; i.Year = 2010; i.ContentRating = "PG"; i.AddedAtUtc = DateTime.UtcNow.AddDays(-2); });
            var b = db.Item(l, ItemType.Movie, "Quasar Two", i => { i.Genres = ["Space"]; i.Year = 2012; });
            db.Item(l, ItemType.Movie, "Plain", i => { i.Genres = ["Drama"]; i.Year = 2011; i.AddedAtUtc = DateTime.UtcNow.AddDays(-5); });
            return Task.FromResult((l, a, b));
        });

        // Year descending gives Quasar Two (2012), Plain (2011), Quasar One (2010); StartIndex=1
        // with Limit=1 skips one and takes one, leaving Plain, while TotalRecordCount still counts
        // all three.
        var page = await Json(await jf.GetAsync($"/jellyfin/Items?ParentId={N(lib.Id)}&SortBy=ProductionYear&SortOrder=Descending&StartIndex=1&Limit=1"));
        Assert.Equal(3, page.GetProperty("TotalRecordCount").GetInt32());
        Assert.Equal(1, page.GetProperty("StartIndex").GetInt32());
        Assert.Equal(["Plain"], Names(page));
        // With no SortBy the expected order is Quasar One then Quasar Two; Plain is dropped by the
        // genre.
        Assert.Equal(["Quasar One", "Quasar Two"], Names(await Json(await jf.GetAsync($"/jellyfin/Items?ParentId={N(lib.Id)}&Genres=Space&IncludeItemTypes=Movie"))));

        var one = await Json(await jf.GetAsync($"/jellyfin/Items/{N(a.Id)}"));
        Assert.Equal("Quasar One", one.GetProperty("Name").GetString());
        Assert.Equal("Movie", one.GetProperty("Type").GetString());

        // Quasar Two before Quasar One means b's default added time must be newer than two days
        // ago; Limit=2 leaves out Plain, the oldest.
        var latest = await Json(await jf.GetAsync($"/jellyfin/Items/Latest?ParentId={N(lib.Id)}&Limit=2"));
        Assert.Equal(["Quasar Two", "Quasar One"], Names(latest));
        // b alone is expected: a itself is left out, and Plain shares no genre with it.
        Assert.Equal(["Quasar Two"], Names(await Json(await jf.GetAsync($"/jellyfin/Items/{N(a.Id)}/Similar"))));

        // The lowercase term matches both Quasar titles, with a expected as the first hint.
        var hints = await Json(await jf.GetAsync("/jellyfin/Search/Hints?searchTerm=quasar"));
        Assert.Equal(2, hints.GetProperty("TotalRecordCount").GetInt32());
        Assert.Equal(N(a.Id), hints.GetProperty("SearchHints")[0].GetProperty("ItemId").GetString());

        // Genres come back in name order, so index 1 is Space; filtering by its id through
        // GenreIds again finds both Quasars.
        var genres = await Json(await jf.GetAsync($"/jellyfin/Genres?ParentId={N(lib.Id)}"));
        Assert.Equal(["Drama", "Space"], Names(genres));
        var spaceId = genres.GetProperty("Items")[1].GetProperty("Id").GetString();
        Assert.Equal(2, (await Json(await jf.GetAsync($"/jellyfin/Items?ParentId={N(lib.Id)}&GenreIds={spaceId}"))).GetProperty("TotalRecordCount").GetInt32());

        // Years lists each distinct year ascending, and OfficialRatings holds only PG since a is
        // the only rated item.
        var filters = await Json(await jf.GetAsync($"/jellyfin/Items/Filters?ParentId={N(lib.Id)}"));
        Assert.Equal([2010, 2011, 2012], filters.GetProperty("Years").EnumerateArray().Select(y => y.GetInt32()));
        Assert.Equal(["PG"], filters.GetProperty("OfficialRatings").EnumerateArray().Select(y => y.GetString()));
        // Unknown items and routes give 404, and Intros is an empty page rather than an error.
        Assert.Equal(HttpStatusCode.NotFound, (await jf.GetAsync($"/jellyfin/Items/{N(Guid.NewGuid())}")).StatusCode);
        Assert.Equal(0, (await Json(await jf.GetAsync($"/jellyfin/Items/{N(a.Id)}/Intros"))).GetProperty("TotalRecordCount").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await jf.GetAsync("/jellyfin/Not/A/Route")).StatusCode);
    }

    [Fact]
    public async Task Latest_row_of_a_music_library_shows_the_album_scanned_after_start()
    {
        var (admin, jf, _) = await app.ReadyAsync();
        // Writes one tagged audio file at music-src/Nova/Red Shift/01.mp3 under the data folder,
        // then creates a music library over that folder through the admin API, returning its id.
        var folder = Path.Combine(app.DataFolder, "music-src");
        Listen.ListenJobHelpers.Audio(Path.Combine(folder, "Nova", "Red Shift", "01.mp3"), 1,
            ("artist", "Nova"), ("album_artist", "Nova"), ("album", "Red Shift"), ("title", "Doppler"), ("track", "1"));
        var lib = await Listen.ListenJobHelpers.LibraryAsync(app, admin, "JF Music", (int)LibraryKind.Music, folder);

        // Latest returns the album, not its track Doppler, even when IncludeItemTypes=Audio is
        // given.
        Assert.Equal(["Red Shift"], Names(await Json(await jf.GetAsync($"/jellyfin/Items/Latest?ParentId={N(lib)}"))));
        Assert.Equal(["Red Shift"], Names(await Json(await jf.GetAsync($"/jellyfin/Items/Latest?ParentId={N(lib)}&IncludeItemTypes=Audio"))));
    }

    [Fact]
    public async Task Items_sort_by_the_date_the_profile_played_them()
    {
        var (_, jf, _) = await app.ReadyAsync();
        var (lib, a, b) = await app.DbAsync(db =>
        {
            var l = db.Library(LibraryKind.Movies, "JF Played");
            return Task.FromResult((l, db.Item(l, ItemType.Movie, "Apogee"), db.Item(l, ItemType.Movie, "Bow Shock")));
        });
        // The 20 ms delay keeps the two play times apart; descending puts the later play, Apogee,
        // first, and with no SortOrder Bow Shock comes first.
        await jf.PostAsync($"/jellyfin/UserPlayedItems/{N(b.Id)}", null);
        await Task.Delay(20);
        await jf.PostAsync($"/jellyfin/UserPlayedItems/{N(a.Id)}", null);
        Assert.Equal(["Apogee", "Bow Shock"], Names(await Json(await jf.GetAsync($"/jellyfin/Items?ParentId={N(lib.Id)}&SortBy=DatePlayed&SortOrder=Descending"))));
        Assert.Equal(["Bow Shock", "Apogee"], Names(await Json(await jf.GetAsync($"/jellyfin/Items?ParentId={N(lib.Id)}&SortBy=DatePlayed"))));
    }

    [Fact]
    public async Task Shows_seasons_episodes_next_up_resume_ancestors_and_played_favourite()
    {
        var (_, jf, userId) = await app.ReadyAsync();
        // The local Ep helper sets show, parent season and numbers, so episodes 1 to 3 all hang
        // under Season 1 of Orbit.
        var (lib, show, s1, e1, e2, e3) = await app.DbAsync(db =>
        {
            var l = db.Library(LibraryKind.Shows, "JF Shows");
            var show = db.Item(l, ItemType.Show, "Orbit");
            var s1 = db.Item(l, ItemType.Season, "Season 1", i => { i.ShowId = show.Id; i.ParentId = show.Id; i.SeasonNumber = 1; });
            MediaItem Ep(int n) => db.Item(l, ItemType.Episode, "Ep " + n, i => { i.ShowId = show.Id; i.ParentId = s1.Id; i.SeasonNumber = 1; i.EpisodeNumber = n; });
            return Task.FromResult((l, show, s1, Ep(1), Ep(2), Ep(3)));
        });

        Assert.Equal(["Season 1"], Names(await Json(await jf.GetAsync($"/jellyfin/Shows/{N(show.Id)}/Seasons"))));
        // StartItemId=e2 starts the season's list at Ep 2, dropping Ep 1.
        Assert.Equal(["Ep 2", "Ep 3"], Names(await Json(await jf.GetAsync($"/jellyfin/Shows/{N(show.Id)}/Episodes?SeasonId={N(s1.Id)}&StartItemId={N(e2.Id)}"))));

        // Played state is a Progress row keyed by the user id as profile, watched with PlayCount
        // 1; NextUp then gives Ep 2, and the PlayedItems delete clears the watched flag.
        var played = await Json(await jf.PostAsync($"/jellyfin/UserPlayedItems/{N(e1.Id)}", null));
        Assert.True(played.GetProperty("Played").GetBoolean());
        Assert.True(await app.DbAsync(db => db.Progress.AnyAsync(p => p.ProfileId == userId && p.ItemId == e1.Id && p.Watched && p.PlayCount == 1)));
        Assert.Equal(["Ep 2"], Names(await Json(await jf.GetAsync($"/jellyfin/Shows/NextUp?SeriesId={N(show.Id)}"))));
        await jf.DeleteAsync($"/jellyfin/Users/{N(userId)}/PlayedItems/{N(e1.Id)}");
        Assert.False(await app.DbAsync(db => db.Progress.AnyAsync(p => p.ProfileId == userId && p.ItemId == e1.Id && p.Watched)));

        // An unwatched row at 120 of 1200 seconds makes Ep 3 the only resumable item here.
        await app.DbAsync(db => db.Progress.Add(new PlaybackProgress { ProfileId = userId, ItemId = e3.Id, PositionSeconds = 120, DurationSeconds = 1200 }));
        Assert.Equal(["Ep 3"], Names(await Json(await jf.GetAsync($"/jellyfin/UserItems/Resume?ParentId={N(lib.Id)}"))));

        // Ancestors run from the nearest parent outward: season, show, library.
        var ancestors = await Json(await jf.GetAsync($"/jellyfin/Items/{N(e2.Id)}/Ancestors"));
        Assert.Equal(["Season 1", "Orbit", "JF Shows"], Names(ancestors));

        // Favourites are WatchlistItems rows, added through Users/{id}/FavoriteItems and removed
        // through the shorter UserFavoriteItems route.
        var fav = await Json(await jf.PostAsync($"/jellyfin/Users/{N(userId)}/FavoriteItems/{N(show.Id)}", null));
        Assert.True(fav.GetProperty("IsFavorite").GetBoolean());
        Assert.True(await app.DbAsync(db => db.WatchlistItems.AnyAsync(w => w.ProfileId == userId && w.ItemId == show.Id)));
        Assert.Equal(["Orbit"], Names(await Json(await jf.GetAsync($"/jellyfin/Items?ParentId={N(lib.Id)}&Filters=IsFavorite"))));
        await jf.DeleteAsync($"/jellyfin/UserFavoriteItems/{N(show.Id)}");
        Assert.False(await app.DbAsync(db => db.WatchlistItems.AnyAsync(w => w.ProfileId == userId && w.ItemId == show.Id)));
    }

    [Fact]
    public async Task Images_come_from_the_image_host_cache()
    {
        // The item has only Poster and Backdrop set; without a token, Primary gives a PNG and
        // Backdrop/0 gives 200, while Logo gives 404.
        var (_, jf, _) = await app.ReadyAsync();
        var item = await app.DbAsync(db =>
        {
            var l = db.Library(LibraryKind.Movies, "JF Art");
            return Task.FromResult(db.Item(l, ItemType.Movie, "Art", i => { i.Poster = "/matrix-poster.png"; i.Backdrop = "/matrix-backdrop.png"; }));
        });
        var anon = app.JfClient();
        var primary = await anon.GetAsync($"/jellyfin/Items/{N(item.Id)}/Images/Primary");
        Assert.Equal(HttpStatusCode.OK, primary.StatusCode);
        Assert.Equal("image/png", primary.Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.OK, (await anon.GetAsync($"/jellyfin/Items/{N(item.Id)}/Images/Backdrop/0")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync($"/jellyfin/Items/{N(item.Id)}/Images/Logo")).StatusCode);
        var one = await Json(await jf.GetAsync($"/jellyfin/Items/{N(item.Id)}"));
        Assert.True(one.GetProperty("ImageTags").TryGetProperty("Primary", out _));
    }

    [Fact]
    public async Task Playback_info_direct_stream_subtitles_and_session_reports()
    {
        var (_, jf, userId) = await app.ReadyAsync();
        // ProbedFileAsync records the clip for the movie and returns the file row whose id the
        // media source must carry.
        var clip = Seed.Clip("clip.mkv", subtitles: true);
        var (item, file) = await app.DbAsync(async db =>
        {
            var l = db.Library(LibraryKind.Movies, "JF Play");
            var m = db.Item(l, ItemType.Movie, "Clip");
            return (m, await app.ProbedFileAsync(db, m, clip));
        });

        // The single media source must report the file id and path, a direct stream URL with
        // api_key and a transcoding URL for master.m3u8.
        var info = await Json(await jf.PostAsJsonAsync($"/jellyfin/Items/{N(item.Id)}/PlaybackInfo?UserId={N(userId)}", new { EnableDirectPlay = true }));
        var source = info.GetProperty("MediaSources").EnumerateArray().Single();
        Assert.Equal(N(file.Id), source.GetProperty("Id").GetString());
        Assert.Equal(clip, source.GetProperty("Path").GetString());
        var direct = source.GetProperty("DirectStreamUrl").GetString()!;
        Assert.Contains("api_key=", direct);
        Assert.Contains("master.m3u8", source.GetProperty("TranscodingUrl").GetString());

        var anon = app.JfClient();
        // The api_key lets a client with no token use the direct URL: Range 0 to 99 gives 206 with
        // exactly the file's first 100 bytes, and HEAD gives the full length.
        var req = new HttpRequestMessage(HttpMethod.Get, "/jellyfin" + direct);
        req.Headers.Range = new RangeHeaderValue(0, 99);
        var part = await anon.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal((await File.ReadAllBytesAsync(clip)).Take(100), await part.Content.ReadAsByteArrayAsync());
        var head = await anon.SendAsync(new HttpRequestMessage(HttpMethod.Head, "/jellyfin" + direct));
        Assert.Equal(HttpStatusCode.OK, head.StatusCode);
        Assert.Equal(new FileInfo(clip).Length, head.Content.Headers.ContentLength);
        // Cutting at &api_key= drops the key and every later parameter, and the request then gets
        // 401; this assumes api_key is not the first parameter.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/jellyfin" + direct[..direct.IndexOf("&api_key=")])).StatusCode);

        var sub = source.GetProperty("MediaStreams").EnumerateArray().Single(s => s.GetProperty("Type").GetString() == "Subtitle");
        var srt = await jf.GetStringAsync("/jellyfin" + sub.GetProperty("DeliveryUrl").GetString());
        // SRT with \n line endings: cue 1 from 00:00:00,0xx to 00:00:01,5xx reading Hello there,
        // with the last two millisecond digits left open.
        Assert.Matches(@"^1\n00:00:00,0\d\d --> 00:00:01,5\d\d\nHello there\n", srt);

        // 10,000,000 ticks of 100 ns is one second, so the single Progress row must sit at 1
        // second to one decimal place, with a duration above 1.5 seconds.
        Assert.Equal(HttpStatusCode.NoContent, (await jf.PostAsJsonAsync("/jellyfin/Sessions/Playing", new { ItemId = N(item.Id), MediaSourceId = N(file.Id), PositionTicks = 0 })).StatusCode);
        var stop = await jf.PostAsJsonAsync("/jellyfin/Sessions/Playing/Stopped", new { ItemId = N(item.Id), MediaSourceId = N(file.Id), PositionTicks = 10_000_000L });
        Assert.True(stop.IsSuccessStatusCode, await stop.Content.ReadAsStringAsync());
        var progress = await app.DbAsync(db => db.Progress.SingleAsync(p => p.ProfileId == userId && p.ItemId == item.Id));
        Assert.Equal(1, progress.PositionSeconds, 1);
        Assert.True(progress.DurationSeconds > 1.5);
    }

    [Fact]
    public async Task Hls_goes_through_a_stream_session()
    {
        var (_, jf, _) = await app.ReadyAsync();
        var clip = Seed.Clip("hls.mkv");
        var item = await app.DbAsync(async db =>
        {
            var l = db.Library(LibraryKind.Movies, "JF Hls");
            var m = db.Item(l, ItemType.Movie, "Hls Clip");
            await app.ProbedFileAsync(db, m, clip);
            return m;
        });
        // Redirects are off so the 302 and its Location can be checked; the fixture's token is
        // copied because this client starts without one.
        var client = app.JfClient(false);
        client.DefaultRequestHeaders.Add("X-Emby-Token", jf.DefaultRequestHeaders.GetValues("X-Emby-Token").Single());
        var start = await client.GetAsync($"/jellyfin/Videos/{N(item.Id)}/master.m3u8?VideoBitRate=1000000");
        Assert.True(start.StatusCode == HttpStatusCode.Redirect, $"{(int)start.StatusCode} {await start.Content.ReadAsStringAsync()}");
        var playlistUrl = start.Headers.Location!.ToString();
        Assert.Contains("/hls/", playlistUrl);
        var playlist = await client.GetStringAsync(playlistUrl);
        Assert.Contains("#EXTM3U", playlist);
        // The first non-empty line not starting with # is a segment URI, resolved against the
        // playlist's folder: for .../hls/x/index.m3u8 the base is .../hls/x/.
        var segment = playlist.Split('\n').First(l => l.Length > 0 && !l.StartsWith('#'));
        Assert.Contains("api_key=", segment);
        var baseUrl = playlistUrl[..(playlistUrl.LastIndexOf('/') + 1)];
        var bytes = await client.GetByteArrayAsync(baseUrl + segment);
        Assert.NotEmpty(bytes);
        await jf.PostAsJsonAsync("/jellyfin/Sessions/Playing/Stopped", new { ItemId = N(item.Id), PositionTicks = 0 });
    }

    [Fact]
    public async Task Discovery_answers_a_unicast_question_on_loopback()
    {
        // Awaiting the fixture ensures the module was switched on before the responder is asked.
        var (_, _, _) = await app.ReadyAsync();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var question = Encoding.UTF8.GetBytes("who is JellyfinServer?");
        // The responder checks its switch every 15 seconds, so ask until it answers.
        UdpReceiveResult? answer = null;
        // 40 rounds of a 500 ms wait give at least 20 seconds of asking; a SocketException on
        // receive adds another 500 ms before resending.
        for (var i = 0; i < 40 && answer is null; i++)
        {
            await udp.SendAsync(question, new IPEndPoint(IPAddress.Loopback, 7359));
            using var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            try { answer = await udp.ReceiveAsync(wait.Token); } catch (OperationCanceledException) { }
            catch (SocketException) { await Task.Delay(500); }
        }
        Assert.NotNull(answer);
        // The reply must be JSON whose Id matches System/Info/Public and whose Address ends in
        // /jellyfin.
        var json = JsonDocument.Parse(answer.Value.Buffer).RootElement;
        var info = await Json(await app.JfClient().GetAsync("/jellyfin/System/Info/Public"));
        Assert.Equal(info.GetProperty("Id").GetString(), json.GetProperty("Id").GetString());
        Assert.EndsWith("/jellyfin", json.GetProperty("Address").GetString());
    }

    [Fact]
    public async Task A_group_limited_user_sees_only_its_libraries_and_ages()
    {
        var (_, _, adminId) = await app.ReadyAsync();
        // The Family group allows only JF Open and has MaxAge 12. The viewer's profile shares the
        // user's id, the pairing this class relies on when it looks up Progress by user id.
        var (closed, kidsFilm) = await app.DbAsync(db =>
        {
            var open = db.Library(LibraryKind.Movies, "JF Open");
            var closed = db.Library(LibraryKind.Movies, "JF Closed");
            var kidsFilm = db.Item(open, ItemType.Movie, "Limit Kids", i => i.ContentRating = "PG");
            db.Item(open, ItemType.Movie, "Limit Adult", i => i.ContentRating = "R");
            db.Item(closed, ItemType.Movie, "Limit Elsewhere", i => i.ContentRating = "G");
            var group = new UserGroup { Name = "Family", Libraries = [open.Id], MaxAge = 12 };
            db.Groups.Add(group);
            var user = new User { Username = "viewer", NormalizedUsername = "VIEWER", Role = UserRole.User, GroupIds = [group.Id] };
            user.PasswordHash = Marquee.Server.Auth.AuthHelpers.Hasher.HashPassword(user, "viewer pass 1");
            db.Users.Add(user);
            db.Profiles.Add(new Profile { Id = user.Id, UserId = user.Id, Name = "viewer" });
            return Task.FromResult((closed, kidsFilm));
        });
        var viewer = app.JfClient();
        var signIn = await Json(await JellyfinApp.SignInAsync(viewer, "viewer pass 1", "dev-3", "viewer"));
        viewer.DefaultRequestHeaders.Add("X-Emby-Token", signIn.GetProperty("AccessToken").GetString());

        // Limit Adult, rated R, must be hidden by age and Limit Elsewhere by library, leaving
        // Limit Kids; asking for the closed library by id gives an empty page rather than an
        // error.
        Assert.Equal(["JF Open"], Names(await Json(await viewer.GetAsync("/jellyfin/UserViews"))));
        Assert.Equal(["Limit Kids"], Names(await Json(await viewer.GetAsync("/jellyfin/Items?Recursive=true&searchTerm=limit"))));
        Assert.Equal(0, (await Json(await viewer.GetAsync($"/jellyfin/Items?ParentId={N(closed.Id)}&Recursive=true"))).GetProperty("TotalRecordCount").GetInt32());
        Assert.Equal(N(kidsFilm.Id), (await Json(await viewer.GetAsync($"/jellyfin/Items/{N(kidsFilm.Id)}"))).GetProperty("Id").GetString());
        // The viewer cannot look up the admin user and sees only itself in the user list.
        Assert.Equal(HttpStatusCode.NotFound, (await viewer.GetAsync($"/jellyfin/Users/{N(adminId)}")).StatusCode);
        Assert.Equal(["viewer"], (await Json(await viewer.GetAsync("/jellyfin/Users"))).EnumerateArray().Select(u => u.GetProperty("Name").GetString()!));
    }
}
