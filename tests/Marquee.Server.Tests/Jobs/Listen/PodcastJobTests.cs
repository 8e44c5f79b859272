/*
 * Integration tests for the podcast side of the listen API. They run against a whole app built by
 * AppFactory, with feeds fetched from a loopback address. PodcastLibrary is an xUnit class fixture
 * shared by every test in PodcastJobTests: it signs in an admin client, creates one Podcasts
 * library and subscribes it to the stub-science feed once, then offers helpers that read the
 * database through a fresh service scope. Tests that change downloads, settings or episode rows
 * make their own library through NewLibraryAsync, so the shared show keeps its two episodes. Each
 * test drives endpoints over HTTP and checks the results in response bodies, database rows and
 * files on disk.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Listen;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static Marquee.Server.Tests.Jobs.Listen.ListenJobHelpers;

namespace Marquee.Server.Tests.Jobs.Listen;

/// <summary>One app with a Podcasts library subscribed to the stand-in's "Stub Science Hour" through the API.</summary>
public sealed class PodcastLibrary : IAsyncLifetime
{
    public const string Feeds = "http://127.0.0.1:9115/podcasts/";
    public AppFactory App { get; } = new();
    public HttpClient Admin { get; private set; } = null!;
    public Guid LibraryId { get; private set; }
    public Guid ShowId { get; private set; }

    /// <summary>
    /// xUnit runs this once before the class's first test. The order matters: the library needs the
    /// admin client, and the subscription needs the library's id.
    /// </summary>
    public async Task InitializeAsync()
    {
        Admin = await App.AdminAsync();
        LibraryId = await NewLibraryAsync("Podcasts");
        ShowId = await SubscribeAsync(LibraryId, "stub-science");
    }

    /// <summary>A new Podcasts library with its own download folder.</summary>
    public Task<Guid> NewLibraryAsync(string name) =>
        LibraryAsync(App, Admin, name, (int)LibraryKind.Podcasts, Directory.CreateDirectory(Path.Combine(App.DataFolder, name)).FullName);

    /// <summary>
    /// Runs one read or write against a MarqueeDb taken from a new DI scope, which is disposed when
    /// the lambda returns, so no tracked entities carry over between calls. Results must be
    /// materialized inside the lambda (Single, Count, ToList) because the context is gone after it.
    /// </summary>
    public T Db<T>(Func<MarqueeDb, T> read)
    {
        using var scope = App.Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<MarqueeDb>());
    }

    /// <summary>An episode by its feed guid, of the fixture's show or of <paramref name="show"/>.</summary>
    public MediaItem Episode(string guid, Guid? show = null) => Db(db => db.Items.AsNoTracking()
        .Single(i => i.Type == ItemType.PodcastEpisode && i.ExternalId == guid && i.ParentId == (show ?? ShowId)));

    /// <summary>Subscribes a library to one of the stand-in's feeds and gives the show's id.</summary>
    public async Task<Guid> SubscribeAsync(Guid library, string slug)
    {
        // The endpoint takes the full feed URL in a JSON body, and the show's id is read from the
        // id property of the JSON answer.
        var res = await Admin.PostAsJsonAsync($"/api/listen/{library}/podcasts", new { url = Feeds + slug + ".xml" });
        // A refused subscription throws here, so the calling test fails at setup rather than at a
        // later Episode lookup.
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Null means the episode has no row in Files, that is, no downloaded audio. The download tests
    /// wait on this turning non-null, or staying null.
    /// </summary>
    public MediaFile? FileOf(Guid id) => Db(db => db.Files.AsNoTracking().FirstOrDefault(f => f.ItemId == id));

    /// <summary>
    /// Resolved from the app's root provider on each read. The tests use only its IsQueued check,
    /// to know that a queued download has been handled.
    /// </summary>
    public PodcastService Podcasts => App.Services.GetRequiredService<PodcastService>();

    /// <summary>
    /// Runs once after the class's last test, as xUnit does for class fixtures, and disposes the
    /// whole app.
    /// </summary>
    public Task DisposeAsync() { App.Dispose(); return Task.CompletedTask; }
}

/// <summary>
/// Membership in the app collection makes xUnit run this class one at a time with the other classes
/// of that collection, not in parallel with them.
/// </summary>
[Collection("app")]
public sealed class PodcastJobTests(PodcastLibrary lib) : IClassFixture<PodcastLibrary>
{
    private HttpClient Admin => lib.Admin;

    private Task<JsonElement> Get(string url) => GetJsonAsync(Admin, url);

    /// <summary>
    /// Unlike lib.SubscribeAsync, this takes the URL exactly as given and returns the raw response
    /// without checking its status, so tests can assert refusals and their error codes.
    /// </summary>
    private Task<HttpResponseMessage> Subscribe(Guid library, string url) =>
        Admin.PostAsJsonAsync($"/api/listen/{library}/podcasts", new { url });

    [Fact]
    public async Task Directory_search_asks_the_podcast_directory()
    {
        // The query science gives exactly one hit. Its feedUrl is the same address that
        // SubscribeAsync builds, and its episodes count is 2.
        var found = await Get("/api/listen/podcasts/search?q=science");
        var hit = Assert.Single(found.EnumerateArray());
        Assert.Equal("Stub Science Hour", hit.GetProperty("name").GetString());
        Assert.Equal(PodcastLibrary.Feeds + "stub-science.xml", hit.GetProperty("feedUrl").GetString());
        Assert.Equal(2, hit.GetProperty("episodes").GetInt32());
        // A one-letter query answers with an empty array rather than an error.
        Assert.Equal(0, (await Get("/api/listen/podcasts/search?q=s")).GetArrayLength());
        // A client from lib.App.Client() that has not logged in gets 401, so search needs a
        // signed-in user.
        Assert.Equal(HttpStatusCode.Unauthorized, (await lib.App.Client().GetAsync("/api/listen/podcasts/search?q=science")).StatusCode);
    }

    [Fact]
    public async Task Subscribing_stores_the_show_its_feed_and_episodes()
    {
        // Reads the show row written by the fixture's subscription. It is an item of type Podcast,
        // with the title and artist of the feed's show.
        var show = lib.Db(db => db.Items.AsNoTracking().Single(i => i.Id == lib.ShowId));
        Assert.Equal(ItemType.Podcast, show.Type);
        Assert.Equal("Stub Science Hour", show.Title);
        Assert.Equal("Stub Radio", show.Artist);
        var feed = lib.Db(db => db.PodcastFeeds.AsNoTracking().Single(f => f.ItemId == lib.ShowId));
        Assert.Equal(PodcastLibrary.Feeds + "stub-science.xml", feed.FeedUrl);
        // sci-2 is the feed's guid, stored as ExternalId. The episode hangs off the show through
        // ParentId and keeps the feed's audio address as SourceUrl.
        var sci2 = lib.Episode("sci-2");
        Assert.Equal(lib.ShowId, sci2.ParentId);
        Assert.Equal("http://127.0.0.1:9115/audio/sci-2.wav", sci2.SourceUrl);
        Assert.Equal(2, sci2.EpisodeNumber);
        Assert.NotNull(sci2.TakenAtUtc);

        // The same feed again gives back the same show; bad addresses and dead feeds are refused.
        var again = await (await Subscribe(lib.LibraryId, PodcastLibrary.Feeds + "stub-science.xml")).Content.ReadFromJsonAsync<JsonElement>();
        // Subscribing to an address already held gives back the existing show's id instead of
        // making a second show.
        Assert.Equal(lib.ShowId, again.GetProperty("id").GetGuid());
        // A URL with the ftp scheme is refused with 400 and error invalidUrl.
        var bad = await Subscribe(lib.LibraryId, "ftp://example.test/feed");
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal("invalidUrl", (await bad.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        // A feed address that does not load gives error feedFailed. Only the error code is
        // checked, not the status.
        var dead = await Subscribe(lib.LibraryId, PodcastLibrary.Feeds + "no-such-show.xml");
        Assert.Equal("feedFailed", (await dead.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        // An unknown library id answers 404 before any feed is fetched for it.
        Assert.Equal(HttpStatusCode.NotFound, (await Subscribe(Guid.NewGuid(), PodcastLibrary.Feeds + "stub-science.xml")).StatusCode);
        // The count is still the 2 episodes from the first subscription, so neither the repeat nor
        // the failed subscriptions added rows.
        Assert.Equal(2, lib.Db(db => db.Items.Count(i => i.LibraryId == lib.LibraryId && i.Type == ItemType.PodcastEpisode)));
    }

    [Fact]
    public async Task Opml_import_subscribes_every_feed_and_lists_the_dead_ones()
    {
        // A fresh library keeps the shared show out of the title list checked below.
        var library = await lib.NewLibraryAsync("Opml");
        var opml = await new HttpClient().GetStringAsync(PodcastLibrary.Feeds + "opml.xml");
        // Inserts one outline for a feed that does not exist just before </body>, so the import
        // has one failing entry beside the served OPML's feeds.
        opml = opml.Replace("</body>", $"<outline type=\"rss\" xmlUrl=\"{PodcastLibrary.Feeds}gone.xml\"/></body>");
        var res = await Admin.PostAsJsonAsync($"/api/listen/{library}/opml", new { opml });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var body = await res.Content.ReadFromJsonAsync<JsonElement>();
        // Two feeds are added, and failed lists exactly the inserted URL, so one dead feed does
        // not stop the others from being subscribed.
        Assert.Equal(2, body.GetProperty("added").GetInt32());
        Assert.Equal([PodcastLibrary.Feeds + "gone.xml"], body.GetProperty("failed").EnumerateArray().Select(f => f.GetString()));
        // Titles are sorted in the query so the check does not depend on import order.
        Assert.Equal(["Polder Praat", "Stub Science Hour"],
            lib.Db(db => db.Items.Where(i => i.LibraryId == library && i.Type == ItemType.Podcast).OrderBy(i => i.Title).Select(i => i.Title).ToList()));
        // A truncated document is refused as a whole with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Admin.PostAsJsonAsync($"/api/listen/{library}/opml", new { opml = "<opml" })).StatusCode);
    }

    [Fact]
    public async Task Opml_export_carries_the_feeds_into_another_library()
    {
        var from = await lib.NewLibraryAsync("Export");
        await lib.SubscribeAsync(from, "stub-science");
        await lib.SubscribeAsync(from, "polder-praat");
        // The export answers with an OPML body for the library. The content type is text/x-opml,
        // and the file name carries the library's id.
        var export = await Admin.GetAsync($"/api/listen/{from}/opml");
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        Assert.Equal("text/x-opml", export.Content.Headers.ContentType?.MediaType);
        Assert.Equal($"podcasts-{from}.opml", export.Content.Headers.ContentDisposition?.FileName);

        var to = await lib.NewLibraryAsync("Import");
        // The exported text is posted unchanged to a second library. Equal sorted feed lists in
        // both libraries show that the round trip keeps every feed.
        var res = await Admin.PostAsJsonAsync($"/api/listen/{to}/opml", new { opml = await export.Content.ReadAsStringAsync() });
        Assert.Equal(2, (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("added").GetInt32());
        // Sorting by URL makes the two lists comparable, whatever order the rows were written in.
        List<string> Feeds(Guid library) => lib.Db(db => db.PodcastFeeds.Where(f => f.LibraryId == library).Select(f => f.FeedUrl).OrderBy(u => u).ToList());
        Assert.Equal(Feeds(from), Feeds(to));
        Assert.Equal(2, Feeds(to).Count);
        // Exporting an unknown library answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/listen/{Guid.NewGuid()}/opml")).StatusCode);
    }

    [Fact]
    public async Task Shows_show_page_episode_progress_finished_and_overview()
    {
        // The shared library lists one show with its 2 episodes.
        var shows = await Get($"/api/listen/{lib.LibraryId}/podcasts");
        var show = Assert.Single(shows.EnumerateArray());
        Assert.Equal("Stub Science Hour", show.GetProperty("title").GetString());
        Assert.Equal(2, show.GetProperty("episodes").GetInt32());

        var page = await Get($"/api/listen/podcasts/{lib.ShowId}");
        Assert.Equal(2, page.GetProperty("total").GetInt32());
        // The show page gives the episodes in the order Black holes (sci-2), then Quarks (sci-1).
        Assert.Equal(["Black holes", "Quarks"], Titles(page.GetProperty("episodes")));
        Assert.Equal("Stub Science Hour", page.GetProperty("podcast").GetProperty("title").GetString());
        // The episode endpoint gives podcast as the show's title string, while the show page gives
        // it as an object.
        var one = await Get($"/api/listen/episodes/{lib.Episode("sci-1").Id}");
        Assert.Equal("Quarks", one.GetProperty("title").GetString());
        Assert.Equal("Stub Science Hour", one.GetProperty("podcast").GetString());
        // Asking the episode endpoint for the show's own id is 404, so that endpoint answers only
        // for episode items.
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/listen/episodes/{lib.ShowId}")).StatusCode);

        // Progress part way (the episode's length is known from the feed's duration only), then finished.
        var sci2 = lib.Episode("sci-2").Id;
        // Saving progress answers 204 No Content.
        Assert.Equal(HttpStatusCode.NoContent,
            (await Admin.PutAsJsonAsync($"/api/listen/{sci2}/progress", new { position = 1.0, listened = 1.0, finished = false })).StatusCode);
        // The position lands in a Progress row keyed by the episode's item id.
        Assert.Equal(1.0, lib.Db(db => db.Progress.AsNoTracking().Single(p => p.ItemId == sci2)).PositionSeconds);
        var home = await Get($"/api/listen/{lib.LibraryId}/overview");
        Assert.Equal("Podcasts", home.GetProperty("kind").GetString());
        // With 1 second heard and not finished, sci-2 is the only entry in inProgress, while
        // recent lists both episodes.
        Assert.Equal(["Black holes"], Titles(home.GetProperty("inProgress")));
        Assert.Equal(["Black holes", "Quarks"], Titles(home.GetProperty("recent")));
        Assert.Single(home.GetProperty("podcasts").EnumerateArray());

        // Marking the episode finished sets Watched on its Progress row.
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.PostAsJsonAsync($"/api/listen/{sci2}/finished", new { finished = true })).StatusCode);
        Assert.True(lib.Db(db => db.Progress.AsNoTracking().Single(p => p.ItemId == sci2)).Watched);
        // filter=unplayed drops the finished sci-2, and the show's unplayed count is 1 of 2.
        var unplayed = await Get($"/api/listen/podcasts/{lib.ShowId}?filter=unplayed");
        Assert.Equal(["Quarks"], Titles(unplayed.GetProperty("episodes")));
        Assert.Equal(1, unplayed.GetProperty("podcast").GetProperty("unplayed").GetInt32());
        // Posting finished false undoes it, so the unplayed filter's total is back to 2.
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.PostAsJsonAsync($"/api/listen/{sci2}/finished", new { finished = false })).StatusCode);
        Assert.Equal(2, (await Get($"/api/listen/podcasts/{lib.ShowId}?filter=unplayed")).GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task An_episode_not_downloaded_is_relayed_from_its_source_with_ranges()
    {
        // sci-1 has no file row, so the stream endpoint has to fetch the audio from the episode's
        // SourceUrl.
        var ep = lib.Episode("sci-1").Id;
        Assert.Null(lib.FileOf(ep));
        var whole = await Admin.GetAsync($"/api/listen/stream/{ep}");
        Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
        Assert.Equal("audio/wav", whole.Content.Headers.ContentType?.MediaType);
        var bytes = await whole.Content.ReadAsByteArrayAsync();
        // The full body is 32044 bytes, the same length that the download test later finds on
        // disk.
        Assert.Equal(32044, bytes.Length);
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/listen/stream/{ep}");
        // RangeHeaderValue(8, 11) asks for bytes 8 through 11 inclusive, four bytes. The answer is
        // 206 with Content-Range bytes 8-11/32044, and in a RIFF WAVE file those bytes hold the
        // ASCII text WAVE.
        req.Headers.Range = new RangeHeaderValue(8, 11);
        var slice = await Admin.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, slice.StatusCode);
        Assert.Equal("bytes 8-11/32044", slice.Content.Headers.ContentRange?.ToString());
        Assert.Equal("WAVE"u8.ToArray(), await slice.Content.ReadAsByteArrayAsync());

        // A source that is gone answers 502.
        var library = await lib.NewLibraryAsync("Dead");
        var dead = lib.Episode("pp-1", await lib.SubscribeAsync(library, "polder-praat")).Id;
        // ExecuteUpdate rewrites SourceUrl in the database without loading the entity, pointing
        // pp-1 at audio that does not exist. This is done in a separate library so the shared
        // show's episodes keep their addresses.
        lib.Db(db => db.Items.Where(i => i.Id == dead).ExecuteUpdate(u => u.SetProperty(i => i.SourceUrl, "http://127.0.0.1:9115/audio/gone.wav")));
        // A failed fetch from the source answers 502 Bad Gateway.
        Assert.Equal(HttpStatusCode.BadGateway, (await Admin.GetAsync($"/api/listen/stream/{dead}")).StatusCode);
    }

    [Fact]
    public async Task Download_for_offline_keep_count_settings_and_dropping_a_download()
    {
        var library = await lib.NewLibraryAsync("Offline");
        var show = await lib.SubscribeAsync(library, "stub-science");
        Guid sci1 = lib.Episode("sci-1", show).Id, sci2 = lib.Episode("sci-2", show).Id;

        // The download answers 202 Accepted, and the work goes on after the response. The test
        // therefore waits for both a file row and IsQueued false before it looks at disk.
        Assert.Equal(HttpStatusCode.Accepted, (await Admin.PostAsync($"/api/listen/episodes/{sci2}/download", null)).StatusCode);
        await UntilAsync(() => lib.FileOf(sci2) is not null && !lib.Podcasts.IsQueued(sci2), "download of sci-2");
        var file = lib.FileOf(sci2)!;
        // Downloads land in the library's folder under a folder named for the show's title. The
        // audio goes in an episodes subfolder, with feed.json beside it.
        var showDir = Path.Combine(lib.App.DataFolder, "Offline", "Stub Science Hour");
        Assert.Equal(Path.Combine(showDir, "episodes"), Path.GetDirectoryName(file.Path));
        Assert.Equal(32044, new FileInfo(file.Path).Length);
        Assert.True(File.Exists(Path.Combine(showDir, "feed.json")));
        Assert.True((await Get($"/api/listen/episodes/{sci2}")).GetProperty("downloaded").GetBoolean());
        Assert.Equal(["Black holes"], Titles((await Get($"/api/listen/podcasts/{show}?filter=downloaded")).GetProperty("episodes")));
        // Once downloaded, the stream endpoint serves the same 32044 bytes.
        var local = await Admin.GetAsync($"/api/listen/stream/{sci2}");
        Assert.Equal(32044, (await local.Content.ReadAsByteArrayAsync()).Length);
        // Asking again for an episode already downloaded still answers 202.
        Assert.Equal(HttpStatusCode.Accepted, (await Admin.PostAsync($"/api/listen/episodes/{sci2}/download", null)).StatusCode);

        // Keep one: a download of the older episode is removed again right away, the newer one stays.
        Assert.Equal(HttpStatusCode.NoContent,
            (await Admin.PutAsJsonAsync($"/api/listen/podcasts/{show}/settings", new { autoDownload = true, keepEpisodes = 1 })).StatusCode);
        // The settings PUT is stored on the show's PodcastFeeds row.
        var feed = lib.Db(db => db.PodcastFeeds.AsNoTracking().Single(f => f.ItemId == show));
        Assert.True(feed.AutoDownload);
        Assert.Equal(1, feed.KeepEpisodes);
        // sci-2 is already on disk and keepEpisodes is 1. After sci-1's download is handled, sci-1
        // has no file row and the folder holds one file, so the keep count is applied after the
        // download.
        await Admin.PostAsync($"/api/listen/episodes/{sci1}/download", null);
        // Only IsQueued is awaited here, because the file row is expected never to stay.
        await UntilAsync(() => !lib.Podcasts.IsQueued(sci1), "download of sci-1");
        Assert.Null(lib.FileOf(sci1));
        Assert.Single(Directory.GetFiles(Path.Combine(showDir, "episodes")));
        // Sending settings to an episode id instead of a show id is 404.
        Assert.Equal(HttpStatusCode.NotFound,
            (await Admin.PutAsJsonAsync($"/api/listen/podcasts/{sci1}/settings", new { autoDownload = false, keepEpisodes = 0 })).StatusCode);

        // Dropping the download removes the audio and its file row; the episode stays and streams from its feed.
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.DeleteAsync($"/api/listen/episodes/{sci2}/download")).StatusCode);
        // Both the Files row and the audio file on disk are gone, but the episode row and its
        // title remain.
        Assert.Null(lib.FileOf(sci2));
        Assert.False(File.Exists(file.Path));
        Assert.Equal("Black holes", lib.Episode("sci-2", show).Title);
        // Dropping a download that no longer exists is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.DeleteAsync($"/api/listen/episodes/{sci2}/download")).StatusCode);
    }

    [Fact]
    public async Task Force_refresh_brings_back_what_the_feed_holds_and_auto_downloads_it()
    {
        var library = await lib.NewLibraryAsync("Refresh");
        var show = await lib.SubscribeAsync(library, "polder-praat");
        // A refresh right after subscribing adds 0 episodes, and error comes back as JSON null
        // when nothing failed.
        var refreshed = await Admin.PostAsync($"/api/listen/podcasts/{show}/refresh", null);
        var body = await refreshed.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(0, body.GetProperty("added").GetInt32());
        Assert.Equal(JsonValueKind.Null, body.GetProperty("error").ValueKind);

        // Deleting the show's episode rows makes the next refresh find pp-1 as new, so added is 1.
        lib.Db(db => db.Items.Where(i => i.ParentId == show).ExecuteDelete());
        body = await (await Admin.PostAsync($"/api/listen/podcasts/{show}/refresh", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, body.GetProperty("added").GetInt32());
        Assert.Equal("Dijken", lib.Episode("pp-1", show).Title);

        // With auto-download on, a new episode found by a refresh is fetched into the show folder.
        await Admin.PutAsJsonAsync($"/api/listen/podcasts/{show}/settings", new { autoDownload = true, keepEpisodes = 0 });
        // Deleting the rows again, now with autoDownload on, makes the re-added pp-1 be fetched
        // without any download request.
        lib.Db(db => db.Items.Where(i => i.ParentId == show).ExecuteDelete());
        await Admin.PostAsync($"/api/listen/podcasts/{show}/refresh", null);
        var ep = lib.Episode("pp-1", show).Id;
        // Only the file row is awaited, then the file it names must exist.
        await UntilAsync(() => lib.FileOf(ep) is not null, "auto-download of pp-1");
        Assert.True(File.Exists(lib.FileOf(ep)!.Path));
        // An unknown show gives error notFound in the body. Only the body is checked, not the
        // status.
        Assert.Equal("notFound", (await (await Admin.PostAsync($"/api/listen/podcasts/{Guid.NewGuid()}/refresh", null))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Scanning_a_podcast_library_refreshes_every_feed()
    {
        var library = await lib.NewLibraryAsync("Scan");
        var science = await lib.SubscribeAsync(library, "stub-science");
        var polder = await lib.SubscribeAsync(library, "polder-praat");
        // Both shows lose their episodes, so the scan itself must re-add them: 3 in total across
        // the two feeds.
        lib.Db(db => db.Items.Where(i => i.ParentId == science || i.ParentId == polder).ExecuteDelete());
        // Taken after the delete and before the scan, so a LastCheckedAtUtc from before this scan
        // fails the check below.
        var before = DateTime.UtcNow;

        // The scan answers 202 and runs on. ScannedAsync is given the start time and is awaited
        // before any counts are read.
        Assert.Equal(HttpStatusCode.Accepted, (await Admin.PostAsync($"/api/admin/libraries/{library}/scan", null)).StatusCode);
        await ScannedAsync(lib.App, library, before);
        Assert.Equal(3, lib.Db(db => db.Items.Count(i => i.LibraryId == library && i.Type == ItemType.PodcastEpisode)));
        Assert.All(lib.Db(db => db.PodcastFeeds.AsNoTracking().Where(f => f.LibraryId == library).ToList()),
            f => Assert.True(f.LastCheckedAtUtc >= before));
        // The scanner's last status for this library records the same 3 additions.
        Assert.Equal(3, lib.App.Services.GetRequiredService<Marquee.Server.Media.LibraryScanner>().GetStatus(library).Last!.Added);
    }

    [Fact]
    public async Task Deleting_a_show_removes_its_rows_and_downloaded_files()
    {
        var library = await lib.NewLibraryAsync("Delete");
        var show = await lib.SubscribeAsync(library, "polder-praat");
        var ep = lib.Episode("pp-1", show).Id;
        await Admin.PostAsync($"/api/listen/episodes/{ep}/download", null);
        await UntilAsync(() => lib.FileOf(ep) is not null && !lib.Podcasts.IsQueued(ep), "download of pp-1");
        var showDir = Path.Combine(lib.App.DataFolder, "Delete", "Polder Praat");
        Assert.True(Directory.Exists(showDir));
        // Progress is written so that the delete can be checked for removing progress rows too.
        await Admin.PutAsJsonAsync($"/api/listen/{ep}/progress", new { position = 1.0, listened = 1.0 });

        // deleteFile=true also removes the show's folder, with its downloaded audio.
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.DeleteAsync($"/api/listen/podcasts/{show}?deleteFile=true")).StatusCode);
        Assert.False(Directory.Exists(showDir));
        // The show, its episode, its feed row, file row and progress row are all gone.
        Assert.False(lib.Db(db => db.Items.Any(i => i.Id == show || i.Id == ep)));
        Assert.False(lib.Db(db => db.PodcastFeeds.Any(f => f.ItemId == show) || db.Files.Any(f => f.ItemId == ep)
            || db.Progress.Any(p => p.ItemId == ep)));
        // Deleting the same show again is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.DeleteAsync($"/api/listen/podcasts/{show}")).StatusCode);
    }

    [Fact]
    public async Task A_listener_in_a_group_hears_its_libraries_but_cannot_manage_podcasts()
    {
        // A library that the listener's group does not list.
        var hidden = await lib.NewLibraryAsync("Hidden");
        // A plain User role with the username normalized by the same helper the auth code uses, so
        // the login below can find the user.
        var user = new User { Username = "listener", NormalizedUsername = Marquee.Server.Auth.AuthHelpers.Normalize("listener"), Role = UserRole.User };
        // The hash is made with PasswordHasher and AppFactory.Password, which is the password sent
        // at login.
        user.PasswordHash = new Microsoft.AspNetCore.Identity.PasswordHasher<User>().HashPassword(user, AppFactory.Password);
        // The group grants only the fixture's shared library.
        var group = new UserGroup { Name = "Listeners", Libraries = [lib.LibraryId] };
        user.GroupIds = [group.Id];
        // Group and user are saved in one SaveChanges. The count is returned only because Db needs
        // a result.
        lib.Db(db => { db.Groups.Add(group); db.Users.Add(user); return db.SaveChanges(); });
        var client = lib.App.Client();
        (await client.PostAsJsonAsync("/api/auth/login", new { username = "listener", password = AppFactory.Password })).EnsureSuccessStatusCode();

        // The granted library answers 200 for a plain user.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/api/listen/{lib.LibraryId}/podcasts")).StatusCode);
        // A library outside the user's groups answers 404, the same as an unknown library.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/listen/{hidden}/podcasts")).StatusCode);
        // Directory search and managing subscriptions answer 403 for a plain user, even in a
        // library they can read.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/listen/podcasts/search?q=science")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync($"/api/listen/{lib.LibraryId}/podcasts", new { url = PodcastLibrary.Feeds + "polder-praat.xml" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.DeleteAsync($"/api/listen/podcasts/{lib.ShowId}")).StatusCode);
        // The show still exists, so the refused delete changed nothing.
        Assert.True(lib.Db(db => db.Items.Any(i => i.Id == lib.ShowId)));
    }
}
