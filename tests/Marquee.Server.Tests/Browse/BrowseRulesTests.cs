/*
 * Exercises the static BrowseEndpoints methods against a real SQLite database, with no HTTP host.
 * Each test builds libraries, items, files and progress rows through the helpers, saves them, and
 * calls an endpoint with a viewer principal or an Access value. The checks cover access by library
 * and age, the first-letter index, facet counts, the home-section order, continue-watching cards,
 * watched and hidden state, and search ranking. Entities are only added to the context by the
 * helpers, so each test must call SaveChangesAsync before querying.
 */
using System.Security.Claims;
using System.Text.Json;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Browse;

/// <summary>
/// xUnit builds a new instance for every test, so each test gets its own temp folder and database
/// file, and Dispose removes them.
/// </summary>
public sealed class BrowseRulesTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("marquee-browse-").FullName;
    private readonly MarqueeDb db;

    public BrowseRulesTests()
    {
        // EnsureCreated, so members added to the model count before the migration is regenerated.
        db = new MarqueeDb(new DbContextOptionsBuilder<MarqueeDb>()
            .UseSqlite($"Data Source={Path.Combine(folder, "test.db")};Pooling=False").Options);
        db.Database.EnsureCreated();
    }

    /// <summary>
    /// The context is disposed before the folder is deleted; with Pooling=False this releases the
    /// database file so the delete can succeed.
    /// </summary>
    public void Dispose()
    {
        db.Dispose();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private Library AddLibrary(LibraryKind kind)
    {
        var lib = new Library { Name = kind.ToString(), Kind = kind };
        db.Libraries.Add(lib);
        return lib;
    }

    private MediaItem AddItem(Library lib, ItemType type, string title, Action<MediaItem>? set = null)
    {
        // Every item defaults to MinAge 12 and rating "12", which passes the age limit of 16 used
        // below. Tests that need other values override them in the callback.
        var item = new MediaItem { LibraryId = lib.Id, Type = type, Title = title, SortTitle = title, MinAge = 12, ContentRating = "12" };
        set?.Invoke(item);
        db.Items.Add(item);
        return item;
    }

    /// <summary>
    /// Claims are added only when given. A viewer with no libraries claim can see every library, as
    /// the Facets call at 402 shows. Library ids are joined as "N"-format Guids, which have no
    /// dashes.
    /// </summary>
    private static ClaimsPrincipal Viewer(Guid profile, int? maxAge = null, params Guid[] libraries)
    {
        var claims = new List<Claim> { new(AuthHelpers.ProfileClaim, profile.ToString()) };
        if (maxAge is { } age) claims.Add(new(AuthHelpers.MaxAgeClaim, age.ToString()));
        if (libraries.Length > 0) claims.Add(new(AccessClaims.LibrariesClaim, string.Join(',', libraries.Select(l => l.ToString("N")))));
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "test"));
    }

    [Fact]
    public void LettersGroupAccentsUnderTheirLetterAndTheRestUnderHash()
    {
        // Traced: "12 Monkeys", "#Alive" and "" fall under "#" (3). "Alien" and "avatar" fall
        // under "A" regardless of case (2). "Édith" falls under "E", and "Zorro" under "Z".
        var letters = BrowseEndpoints.Letters(["12 Monkeys", "Alien", "avatar", "Édith", "", "Zorro", "#Alive"]).ToList();
        Assert.Equal([("#", 3), ("A", 2), ("E", 1), ("Z", 1)], letters);
    }

    [Fact]
    public async Task FacetsCountEachShowOnceAndDolbyVisionAlsoAsHdr()
    {
        var shows = AddLibrary(LibraryKind.Shows);
        var show = AddItem(shows, ItemType.Show, "Show");
        var e1 = AddItem(shows, ItemType.Episode, "E1", i => i.ShowId = show.Id);
        var e2 = AddItem(shows, ItemType.Episode, "E2", i => i.ShowId = show.Id);
        var loose = AddItem(shows, ItemType.Extra, "Loose");
        db.Files.AddRange(
            new MediaFile { ItemId = e1.Id, LibraryId = shows.Id, Path = "a", VideoCodec = "hevc", DynamicRange = "DV", AudioTags = ["atmos"] },
            new MediaFile { ItemId = e2.Id, LibraryId = shows.Id, Path = "b", VideoCodec = "hevc", DynamicRange = "SDR", AudioTags = ["atmos", "5.1"] },
            new MediaFile { ItemId = loose.Id, LibraryId = shows.Id, Path = "c", VideoCodec = "h264" });
        await db.SaveChangesAsync();

        // Three episode-or-extra files are present. Only the two episodes have a show, and both
        // belong to the same show.
        var result = await BrowseEndpoints.Facets(shows.Id, db, default, Viewer(Guid.NewGuid()));
        // Facets returns an IResult, so the value is taken from IValueHttpResult and serialized to
        // compare exact JSON.
        var json = JsonSerializer.SerializeToElement(((IValueHttpResult)result).Value);
        // The show's two HEVC episodes count once; a file of an item without a show is skipped.
        Assert.Equal("""{"hevc":1}""", json.GetProperty("codec").GetRawText());
        // e1 is DV and e2 is SDR, so the show counts once under "dv" and once under "hdr". The SDR
        // file adds no HDR entry.
        Assert.Equal("""{"dv":1,"hdr":1}""", json.GetProperty("hdr").GetRawText());
        Assert.Equal("""{"5.1":1,"atmos":1}""", json.GetProperty("audio").GetRawText());

        // A library outside the viewer's set answers 404.
        var hidden = await BrowseEndpoints.Facets(shows.Id, db, default, Viewer(Guid.NewGuid(), null, Guid.NewGuid()));
        Assert.Equal(404, ((IStatusCodeHttpResult)hidden).StatusCode);
    }

    [Fact]
    public async Task TopItemsKeepsTheViewersLibrariesAgeAndTopLevelAlbums()
    {
        var photos = AddLibrary(LibraryKind.Photos);
        var other = AddLibrary(LibraryKind.Photos);
        var album = AddItem(photos, ItemType.Album, "Trip");
        AddItem(photos, ItemType.Album, "Day 1", i => i.ParentId = album.Id);
        AddItem(photos, ItemType.Album, "Adult", i => i.MinAge = 18);
        AddItem(photos, ItemType.Album, "Unrated", i => i.MinAge = null);
        AddItem(other, ItemType.Album, "Elsewhere");
        await db.SaveChangesAsync();

        // With maxAge 16 only "Trip" remains: "Day 1" has a parent, "Adult" needs 18, "Unrated"
        // has no MinAge, and "Elsewhere" is in the other library.
        var titles = await BrowseEndpoints.TopItems(db, Viewer(Guid.NewGuid(), 16, photos.Id), photos.Id, ItemType.Album)
            .Select(i => i.Title).ToListAsync();
        Assert.Equal(["Trip"], titles);
        // The viewer may see only the photos library, so asking for the other library returns
        // nothing.
        Assert.Empty(await BrowseEndpoints.TopItems(db, Viewer(Guid.NewGuid(), null, photos.Id), other.Id, ItemType.Album).ToListAsync());
    }

    [Fact]
    public void MergeSectionsKeepsSavedOrderAndPlacesNewCollectionsWithTheirLibrary()
    {
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        var c1 = new Collection { LibraryId = a };
        var c2 = new Collection { LibraryId = a };
        var c3 = new Collection { LibraryId = b };
        // The saved layout hides "continue", keeps c1, and names a collection that no longer
        // exists. It leaves out "watchlist", c2 and c3.
        var saved = JsonSerializer.Serialize(new[]
        {
            new HomeSection("continue", false), new HomeSection("collection:" + c1.Id, true), new HomeSection("collection:gone", true),
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));

        var sections = BrowseEndpoints.MergeSections(saved, [], [c1, c2, c3]);
        // "collection:gone" is dropped. c2 shares c1's library and is placed right after c1;
        // "watchlist" comes next, and c3 from the other library comes last.
        Assert.Equal(
            ["continue", "collection:" + c1.Id, "collection:" + c2.Id, "watchlist", "collection:" + c3.Id],
            sections.Select(s => s.Id));
        // The saved hidden flag on "continue" survives the merge.
        Assert.False(sections[0].Visible);

        // With no saved layout every section is shown in default order.
        Assert.Equal(["continue", "watchlist", "collection:" + c1.Id],
            BrowseEndpoints.MergeSections(null, [], [c1]).Select(s => s.Id));
    }

    [Fact]
    public async Task ContinueWatchingListsPartlyWatchedItemsAndTheNextEpisode()
    {
        var profile = Guid.NewGuid();
        var movies = AddLibrary(LibraryKind.Movies);
        var shows = AddLibrary(LibraryKind.Shows);
        var excluded = AddLibrary(LibraryKind.Movies);
        var now = DateTime.UtcNow;
        var show = AddItem(shows, ItemType.Show, "Show");
        var e1 = AddItem(shows, ItemType.Episode, "E1", i => { i.ShowId = show.Id; i.SeasonNumber = 1; i.EpisodeNumber = 1; i.AddedAtUtc = now.AddDays(-10); });
        var e2 = AddItem(shows, ItemType.Episode, "E2", i => { i.ShowId = show.Id; i.SeasonNumber = 1; i.EpisodeNumber = 2; i.AddedAtUtc = now.AddDays(-10); });
        var started = AddItem(movies, ItemType.Movie, "Started");
        var barely = AddItem(movies, ItemType.Movie, "Barely");
        var hidden = AddItem(movies, ItemType.Movie, "Hidden");
        var adult = AddItem(movies, ItemType.Movie, "Adult", i => i.ContentRating = "18");
        var elsewhere = AddItem(excluded, ItemType.Movie, "Elsewhere");
        PlaybackProgress P(MediaItem i, double pos, bool watched, int daysAgo) => new()
        {
            ProfileId = profile, ItemId = i.Id, PositionSeconds = pos, DurationSeconds = 600, Watched = watched, UpdatedAtUtc = now.AddDays(-daysAgo),
        };
        // Each progress row is out of 600 seconds: Started at 300 (half), Barely at 30. E1 was
        // watched three days ago; the others were updated one day ago.
        db.Progress.AddRange(P(e1, 0, true, 3), P(started, 300, false, 1), P(barely, 30, false, 1),
            P(adult, 300, false, 1), P(elsewhere, 300, false, 1), P(hidden, 300, false, 1));
        await db.SaveChangesAsync();
        // ExecuteUpdateAsync writes the hidden flag straight to the database, leaving the tracked
        // entity unchanged.
        await db.Progress.Where(p => p.ItemId == hidden.Id).ExecuteUpdateAsync(s => s.SetProperty(p => p.HiddenFromContinue, true));

        // Barely, Hidden, Adult and Elsewhere are all left out. Adult still has MinAge 12; only
        // its rating of "18" differs from Started. Elsewhere's library is not in the passed list.
        var cards = await BrowseEndpoints.ContinueWatchingAsync(db, profile, new Access(16, null), [movies.Id, shows.Id],
            new HomeScreenSettings(), default);
        // Newest progress first; the watched episode gives way to the next one, with no "new" label
        // because it was already there.
        Assert.Equal([started.Id, e2.Id], cards.Select(c => c.Id));
        // 300 of 600 seconds gives 0.5.
        Assert.Equal(0.5, cards[0].Progress);
        // E2 was added ten days ago, before E1 was watched three days ago, so it gets no label.
        Assert.Null(cards[1].UpNext);

        // An episode added after the last watch is labelled.
        e2.AddedAtUtc = now.AddDays(-1);
        await db.SaveChangesAsync();
        cards = await BrowseEndpoints.ContinueWatchingAsync(db, profile, new Access(16, null), [shows.Id], new HomeScreenSettings(), default);
        // E2 is now added one day ago, after the last watch three days ago, so the card is
        // labelled "newEpisode".
        Assert.Equal("newEpisode", Assert.Single(cards).UpNext);
    }

    [Fact]
    public async Task HidingAnEpisodeHidesItsShowAndMarkingAShowCoversItsEpisodes()
    {
        var profile = Guid.NewGuid();
        var viewer = Viewer(profile);
        var shows = AddLibrary(LibraryKind.Shows);
        var show = AddItem(shows, ItemType.Show, "Show");
        var e1 = AddItem(shows, ItemType.Episode, "E1", i => { i.ShowId = show.Id; i.SeasonNumber = 1; i.EpisodeNumber = 1; });
        var e2 = AddItem(shows, ItemType.Episode, "E2", i => { i.ShowId = show.Id; i.SeasonNumber = 1; i.EpisodeNumber = 2; });
        await db.SaveChangesAsync();
        // Access.Everything removes any age or library limit, so only watched and hidden state
        // decides the cards.
        Task<List<Card>> ContinueAsync() => BrowseEndpoints.ContinueWatchingAsync(db, profile, Access.Everything, [shows.Id], new HomeScreenSettings(), default);

        await BrowseEndpoints.SetWatched(e1.Id, new BrowseEndpoints.WatchedRequest(true), viewer, db, default);
        Assert.Equal(e2.Id, Assert.Single(await ContinueAsync()).Id);

        // The next-episode card has no progress row of its own; hiding it hides the show.
        await BrowseEndpoints.HideFromContinue(e2.Id, viewer, db, default);
        // Clearing the tracker makes the next queries build entities from stored rows, instead of
        // returning tracked instances that hold older in-memory values.
        db.ChangeTracker.Clear();
        Assert.Empty(await ContinueAsync());

        await BrowseEndpoints.SetWatched(show.Id, new BrowseEndpoints.WatchedRequest(true), viewer, db, default);
        var rows = await db.Progress.AsNoTracking().Where(p => p.ProfileId == profile).ToListAsync();
        // After the show is marked watched, two progress rows exist for the profile. Each is
        // watched with PlayCount 1 and the hidden flag cleared, even though E1 had already been
        // watched.
        Assert.Equal(2, rows.Count);
        Assert.All(rows, p => Assert.True(p.Watched && p.PlayCount == 1 && !p.HiddenFromContinue));
    }

    [Fact]
    public async Task SearchPutsTitlesStartingWithTheTermFirstAndKeepsToTheViewersAccess()
    {
        var movies = AddLibrary(LibraryKind.Movies);
        AddItem(movies, ItemType.Movie, "The Matrix");
        AddItem(movies, ItemType.Movie, "Matrix Reloaded");
        AddItem(movies, ItemType.Movie, "Matrix for grown-ups", i => i.ContentRating = "18");
        AddItem(movies, ItemType.Episode, "Matrix episode");
        await db.SaveChangesAsync();

        // The term is given with spaces around it. "Matrix Reloaded" starts with the term and
        // ranks above "The Matrix", which only contains it. The "18" title falls outside age 16,
        // and the episode is not returned.
        var result = await BrowseEndpoints.Search(" matrix ", Viewer(Guid.NewGuid(), 16), db, default);
        var cards = Assert.IsType<List<Card>>(((IValueHttpResult)result).Value);
        Assert.Equal(["Matrix Reloaded", "The Matrix"], cards.Select(c => c.Title));
    }
}
