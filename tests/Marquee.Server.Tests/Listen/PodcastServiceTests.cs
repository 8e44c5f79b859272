/*
 * Runs the podcast service against a live loopback HTTP feed and a temporary library. FeedServer
 * serves its current Xml and ETag and answers 304 when the same ETag comes back. Tests therefore
 * change Xml and ETag between refreshes to steer the service. The first test follows one show
 * through subscribing, a 304 refresh, a changed feed and a broken feed. The second seeds dated
 * episode files and checks which ones CleanUpAsync removes for a given KeepEpisodes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Marquee.Server.Data;
using Marquee.Server.Listen;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Listen;

public sealed class PodcastServiceTests
{
    /// <summary>A feed server on loopback: serves <see cref="Xml"/> with an ETag and answers 304 when it is sent back.</summary>
    private sealed class FeedServer : IDisposable
    {
        private readonly HttpListener listener = new();
        /// <summary>
        /// These public fields are changed by the test while the background loop reads them on each
        /// request.
        /// </summary>
        public string Xml = "";
        public string ETag = "\"v1\"";
        /// <summary>
        /// The request loop increments Hits with Interlocked because it runs on another thread.
        /// </summary>
        public int Hits;
        public string Url { get; }

        public FeedServer()
        {
            // Binding port 0 lets the OS pick a free loopback port. The probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/feed.xml";
            // HttpListener prefixes must end with a slash. This one covers the feed URL above.
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The request loop runs in the background and is not awaited. It serves requests until
            // the listener stops.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    // GetContextAsync throws once Dispose closes the listener, and the loop exits
                    // there.
                    try { c = await listener.GetContextAsync(); } catch (Exception) { return; }
                    Interlocked.Increment(ref Hits);
                    // The comparison is an exact string match, quotes included, so a client must
                    // send the ETag back exactly as it received it.
                    if (c.Request.Headers["If-None-Match"] == ETag) { c.Response.StatusCode = 304; c.Response.Close(); continue; }
                    var body = Encoding.UTF8.GetBytes(Xml);
                    c.Response.Headers["ETag"] = ETag;
                    c.Response.ContentType = "application/rss+xml";
                    c.Response.OutputStream.Write(body);
                    c.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    private static string Rss(params (string Guid, string Title)[] items) =>
        "<rss><channel><title>Show</title>" + string.Concat(items.Select(i =>
            $"<item><guid>{i.Guid}</guid><title>{i.Title}</title><enclosure url=\"http://127.0.0.1/{i.Guid}.mp3\"/></item>"))
        + "</channel></rss>";

    [Fact]
    public async Task Subscribe_and_refresh_upsert_episodes_by_guid_and_honour_the_etag()
    {
        using var f = new ListenFixture();
        using var server = new FeedServer { Xml = Rss(("a", "One"), ("b", "Two")) };
        var lib = await f.LibraryAsync(LibraryKind.Podcasts);
        var podcasts = f.Services.GetRequiredService<PodcastService>();

        // An ftp URL is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => podcasts.SubscribeAsync(lib, "ftp://127.0.0.1/x", default));
        var show = await podcasts.SubscribeAsync(lib, server.Url, default);
        // Subscribing to the same URL a second time returns the existing show rather than a new
        // one.
        Assert.Equal(show.Id, (await podcasts.SubscribeAsync(lib, server.Url, default)).Id);
        // The ETag from the response header is stored on the feed row, ready to be sent back on
        // the next refresh.
        Assert.Equal("\"v1\"", (await f.Db.PodcastFeeds.AsNoTracking().SingleAsync()).ETag);

        // Unchanged feed: the server answers 304 and nothing is added.
        Assert.Equal((0, (string?)null), await podcasts.RefreshAsync(show.Id, default));

        // A new item, and an edited title on a known guid.
        server.Xml = Rss(("a", "One, edited"), ("b", "Two"), ("c", "Three"));
        // With a new ETag the server stops answering 304 and sends the new XML.
        server.ETag = "\"v2\"";
        // Only guid "c" counts as added. Guid "a" is updated in place with its edited title.
        Assert.Equal((1, (string?)null), await podcasts.RefreshAsync(show.Id, default));
        var episodes = await f.Db.Items.AsNoTracking()
            .Where(i => i.ParentId == show.Id && i.Type == ItemType.PodcastEpisode).ToListAsync();
        Assert.Equal(["One, edited", "Three", "Two"], episodes.Select(e => e.Title).Order());
        Assert.All(episodes, e => Assert.Equal(show.Id, e.ShowId));
        Assert.Equal("http://127.0.0.1/c.mp3", episodes.Single(e => e.ExternalId == "c").SourceUrl);

        // A broken feed is reported and kept on the feed row.
        server.Xml = "<html/>";
        // ETag "v2" is already stored and still current, so a plain refresh would get a 304 and
        // never see the broken body. The test relies on force fetching that body.
        var (added, error) = await podcasts.RefreshAsync(show.Id, default, force: true);
        Assert.Equal(0, added);
        // The failure comes back in the result tuple; no exception is thrown.
        Assert.NotNull(error);
        Assert.Equal(error, (await f.Db.PodcastFeeds.AsNoTracking().SingleAsync()).LastError);
    }

    [Fact]
    public async Task CleanUp_keeps_the_newest_downloads_and_deletes_only_files_of_its_own_layout()
    {
        using var f = new ListenFixture();
        var lib = await f.LibraryAsync(LibraryKind.Podcasts);
        var show = new MediaItem { LibraryId = lib.Id, Type = ItemType.Podcast, Title = "Show" };
        f.Db.Items.Add(show);
        // The show folder sits under the library root, with the service's feed file beside its
        // episodes folder.
        var showDir = Path.Combine(f.Root, "Show");
        Directory.CreateDirectory(PodcastService.EpisodesFolder(showDir));
        File.WriteAllText(Path.Combine(showDir, PodcastService.FeedFile), "{}");
        var elsewhere = Path.Combine(f.Root, "mine", "old.mp3");
        Directory.CreateDirectory(Path.GetDirectoryName(elsewhere)!);
        var paths = new[]
        {
            Path.Combine(PodcastService.EpisodesFolder(showDir), "new.mp3"),
            Path.Combine(PodcastService.EpisodesFolder(showDir), "mid.mp3"),
            elsewhere,
        };
        for (var i = 0; i < paths.Length; i++)
        {
            File.WriteAllBytes(paths[i], [1]);
            var ep = new MediaItem
            {
                LibraryId = lib.Id, Type = ItemType.PodcastEpisode, ParentId = show.Id, ShowId = show.Id, Title = $"e{i}",
                TakenAtUtc = new DateTime(2024, 1, 10 - i, 0, 0, 0, DateTimeKind.Utc),
            };
            f.Db.Items.Add(ep);
            f.Db.Files.Add(new MediaFile { ItemId = ep.Id, LibraryId = lib.Id, Path = paths[i] });
        }
        // KeepEpisodes starts at 0 for the first clean-up pass.
        var feed = new PodcastFeed { ItemId = show.Id, LibraryId = lib.Id, FeedUrl = "http://127.0.0.1/f", KeepEpisodes = 0 };
        f.Db.PodcastFeeds.Add(feed);
        await f.Db.SaveChangesAsync();
        var podcasts = f.Services.GetRequiredService<PodcastService>();

        // 0 keeps every download.
        await podcasts.CleanUpAsync(f.Db, feed, default);
        // All three rows survive that pass.
        Assert.Equal(3, await f.Db.Files.CountAsync());

        // With KeepEpisodes = 1, only the newest download's row stays.
        feed.KeepEpisodes = 1;
        await podcasts.CleanUpAsync(f.Db, feed, default);
        Assert.Equal([paths[0]], await f.Db.Files.Select(x => x.Path).ToListAsync());
        Assert.True(File.Exists(paths[0]));
        // mid.mp3 lies in the episodes folder, so both its row and its file are removed.
        Assert.False(File.Exists(paths[1]));
        // Outside a show folder's episodes folder the row goes but the file stays.
        Assert.True(File.Exists(elsewhere));
    }
}
