/*
 * Drives the browse API over HTTP as the web client does. Each test seeds libraries, items, files
 * and progress through app.DbAsync, calls /api routes with a client from the BrowseApp fixture,
 * and checks the JSON. Json fails the test with the status and body on any unsuccessful response
 * before parsing, and Titles pulls the card titles out of an array. The fixture and its database
 * are shared across the class and the "app" collection. Each test therefore uses its own library
 * names, and tests that hide sections, hide libraries or lock a library put that state back before
 * they end.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Browse;

/// <summary>The browse jobs under /api, called as the web client calls them.</summary>
[Collection("app")]
public sealed class BrowseJobTests(BrowseApp app) : IClassFixture<BrowseApp>
{
    static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        // The failure message carries the status code and body text, so a failing call shows the
        // server's answer.
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Takes the title of each card in a JSON array, expecting every title to be present.
    /// </summary>
    static IEnumerable<string> Titles(JsonElement cards) => cards.EnumerateArray().Select(c => c.GetProperty("title").GetString()!);

    [Fact]
    public async Task Library_list_counts_titles_and_marks_hidden()
    {
        var client = await app.AdminOnceAsync();
        // Two movies and one extra are seeded. Extras are not counted, so titleCount should be 2.
        var lib = await app.DbAsync(db =>
        {
            var l = db.Library(LibraryKind.Movies, "List Movies");
            db.Item(l, ItemType.Movie, "One");
            db.Item(l, ItemType.Movie, "Two");
            db.Item(l, ItemType.Extra, "Not counted");
            return Task.FromResult(l);
        });
        // Hiding the library through the layout marks it hidden in the library list.
        var res = await client.PutAsJsonAsync("/api/home/layout", new { sections = Array.Empty<object>(), hiddenLibraries = new[] { lib.Id } });
        Assert.Equal(HttpStatusCode.NoContent, res.StatusCode);

        var list = await Json(await client.GetAsync("/api/libraries"));
        var row = list.EnumerateArray().Single(l => l.GetProperty("id").GetGuid() == lib.Id);
        Assert.Equal("List Movies", row.GetProperty("name").GetString());
        Assert.Equal(2, row.GetProperty("titleCount").GetInt32());
        Assert.True(row.GetProperty("hidden").GetBoolean());
        // Clears the hidden list so other tests on the shared fixture see this profile's libraries
        // as visible.
        await client.PutAsJsonAsync("/api/home/layout", new { sections = Array.Empty<object>(), hiddenLibraries = Array.Empty<Guid>() });
    }

    [Fact]
    public async Task Home_shows_continue_watchlist_collection_recent_rows_and_hero()
    {
        var client = await app.AdminOnceAsync();
        var me = await app.AdminIdAsync();
        // The hero is turned on so /api/home returns a hero object.
        Assert.True((await client.PutAsJsonAsync("/api/admin/settings/home", new { showHero = true })).IsSuccessStatusCode);
        var (lib, started, listed, coll) = await app.DbAsync(db =>
        {
            var l = db.Library(LibraryKind.Movies, "Home Movies");
            var started = db.Item(l, ItemType.Movie, "Half Seen", i => { i.Backdrop = "b.jpg"; i.Overview = "o"; });
            var listed = db.Item(l, ItemType.Movie, "Listed", i => { i.Backdrop = "b2.jpg"; i.Overview = "o"; });
            // 600 of 6000 seconds watched puts this movie into the continue row.
            db.Progress.Add(new PlaybackProgress { ProfileId = me, ItemId = started.Id, PositionSeconds = 600, DurationSeconds = 6000 });
            // A collection with OnHome set appears as a home section whose id is "collection:"
            // plus the collection id.
            var c = new Collection { LibraryId = l.Id, Name = "Home Picks", SortTitle = "Home Picks", OnHome = true };
            db.Collections.Add(c);
            db.CollectionItems.Add(new CollectionItem { CollectionId = c.Id, ItemId = listed.Id });
            return Task.FromResult((l, started, listed, c));
        });
        // Puts "Listed" on the admin's watchlist through the API, so the watchlist row has it.
        Assert.True((await client.PutAsync($"/api/watchlist/{listed.Id}", null)).IsSuccessStatusCode);

        var home = await Json(await client.GetAsync("/api/home"));
        var sections = home.GetProperty("sections").EnumerateArray().ToList();
        var cont = sections.Single(s => s.GetProperty("id").GetString() == "continue");
        Assert.Contains("Half Seen", Titles(cont.GetProperty("cards")));
        var watch = sections.Single(s => s.GetProperty("id").GetString() == "watchlist");
        Assert.Contains("Listed", Titles(watch.GetProperty("cards")));
        var collection = sections.Single(s => s.GetProperty("id").GetString() == "collection:" + coll.Id);
        Assert.Equal("Home Picks", collection.GetProperty("title").GetString());
        Assert.Equal(["Listed"], Titles(collection.GetProperty("cards")));
        // The recent row is matched by libraryId too, because the shared database holds libraries
        // from other tests.
        var recent = sections.Single(s => s.GetProperty("type").GetString() == "recent" && s.GetProperty("libraryId").GetGuid() == lib.Id);
        Assert.Contains("Listed", Titles(recent.GetProperty("cards")));
        // Both seeded movies have a backdrop, so the hero has one to show.
        Assert.Equal(JsonValueKind.Object, home.GetProperty("hero").ValueKind);
        Assert.NotNull(home.GetProperty("hero").GetProperty("backdrop").GetString());
    }

    [Fact]
    public async Task Home_layout_is_saved_per_profile_and_merged_with_new_sections()
    {
        var client = await app.AdminOnceAsync();
        var before = await Json(await client.GetAsync("/api/home/layout"));
        var ids = before.GetProperty("sections").EnumerateArray().Select(s => s.GetProperty("id").GetString()!).ToList();
        // The default layout already holds the continue and watchlist sections.
        Assert.Contains("continue", ids);
        Assert.Contains("watchlist", ids);

        // The saved order is watchlist then continue, with continue hidden. The unknown id "gone"
        // is dropped, as the next reads check.
        var res = await client.PutAsJsonAsync("/api/home/layout", new
        {
            sections = new[] { new { id = "watchlist", visible = true }, new { id = "continue", visible = false }, new { id = "gone", visible = true } },
            hiddenLibraries = Array.Empty<Guid>(),
        });
        Assert.Equal(HttpStatusCode.NoContent, res.StatusCode);
        var after = await Json(await client.GetAsync("/api/home/layout"));
        var saved = after.GetProperty("sections").EnumerateArray().ToList();
        Assert.Equal("watchlist", saved[0].GetProperty("id").GetString());
        Assert.Equal("continue", saved[1].GetProperty("id").GetString());
        Assert.False(saved[1].GetProperty("visible").GetBoolean());
        Assert.DoesNotContain(saved, s => s.GetProperty("id").GetString() == "gone");
        var home = await Json(await client.GetAsync("/api/home"));
        // A section hidden in the layout is left out of the home response.
        Assert.DoesNotContain(home.GetProperty("sections").EnumerateArray(), s => s.GetProperty("id").GetString() == "continue");
        // Resets the layout so later tests see the default sections.
        await client.PutAsJsonAsync("/api/home/layout", new { sections = Array.Empty<object>(), hiddenLibraries = Array.Empty<Guid>() });
    }

    [Fact]
    public async Task Home_layout_lists_only_the_libraries_the_profile_may_open()
    {
        await app.AdminOnceAsync();
        var (open, closed) = await app.DbAsync(db =>
        {
            var open = db.Library(LibraryKind.Movies, "Layout Open");
            var closed = db.Library(LibraryKind.Movies, "Layout Closed");
            // The group grants only the open library, and the user belongs to that group.
            var group = new UserGroup { Name = "Layout", Libraries = [open.Id] };
            db.Groups.Add(group);
            var user = new User { Username = "layout", NormalizedUsername = "LAYOUT", Role = UserRole.User, GroupIds = [group.Id] };
            // The password is hashed with the same hasher and AppFactory.Password, so the login
            // below succeeds.
            user.PasswordHash = Marquee.Server.Auth.AuthHelpers.Hasher.HashPassword(user, AppFactory.Password);
            db.Users.Add(user);
            db.Profiles.Add(new Profile { Id = user.Id, UserId = user.Id, Name = "layout" });
            return Task.FromResult((open, closed));
        });
        // A fresh client, signed in as the member rather than the admin.
        var member = app.Client();
        Assert.True((await member.PostAsJsonAsync("/api/auth/login", new { username = "layout", password = AppFactory.Password })).IsSuccessStatusCode);
        // The layout's library list holds only libraries the member's groups allow.
        var ids = (await Json(await member.GetAsync("/api/home/layout"))).GetProperty("libraries").EnumerateArray().Select(l => l.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(open.Id, ids);
        Assert.DoesNotContain(closed.Id, ids);
    }

    [Fact]
    public async Task Library_page_filters_sorts_pages_and_counts_letters()
    {
        var client = await app.AdminOnceAsync();
        var me = await app.AdminIdAsync();
        var lib = await app.DbAsync(db =>
        {
            var l = db.Library(LibraryKind.Movies, "Paged");
            db.Item(l, ItemType.Movie, "Alpha", i => { i.Year = 2001; i.Genres = ["Drama"]; });
            db.Item(l, ItemType.Movie, "Éclair", i => { i.Year = 2003; i.Genres = ["Comedy"]; });
            db.Item(l, ItemType.Movie, "Echo", i => { i.Year = 2002; i.Genres = ["Drama"]; });
            var seen = db.Item(l, ItemType.Movie, "42 Days", i => { i.Year = 2004; i.Genres = ["Drama"]; });
            db.Progress.Add(new PlaybackProgress { ProfileId = me, ItemId = seen.Id, Watched = true, PlayCount = 1 });
            return Task.FromResult(l);
        });

        // The total counts all four titles before paging. Skipping the first title and taking two
        // gives Alpha and Echo.
        var page = await Json(await client.GetAsync($"/api/libraries/{lib.Id}/items?sort=title&skip=1&take=2"));
        Assert.Equal(4, page.GetProperty("total").GetInt32());
        Assert.Equal(["Alpha", "Echo"], Titles(page.GetProperty("items")));

        // Only the three Drama titles match, and the year sort puts 2004, 2002, 2001 in that
        // order.
        var drama = await Json(await client.GetAsync($"/api/libraries/{lib.Id}/items?genre=Drama&sort=year&skip=0&take=10"));
        Assert.Equal(["42 Days", "Echo", "Alpha"], Titles(drama.GetProperty("items")));

        // The watched "42 Days" drops out, leaving three.
        var unwatched = await Json(await client.GetAsync($"/api/libraries/{lib.Id}/items?filter=unwatched&skip=0&take=10"));
        Assert.Equal(3, unwatched.GetProperty("total").GetInt32());

        var letters = await Json(await client.GetAsync($"/api/libraries/{lib.Id}/letters"));
        var counts = letters.EnumerateArray().ToDictionary(l => l.GetProperty("letter").GetString()!, l => l.GetProperty("count").GetInt32());
        // "42 Days" files under "#", and "Echo" and "Éclair" both fall under "E".
        Assert.Equal(new Dictionary<string, int> { ["#"] = 1, ["A"] = 1, ["E"] = 2 }, counts);
        // Sorting by year gives no letter index.
        Assert.Empty((await Json(await client.GetAsync($"/api/libraries/{lib.Id}/letters?sort=year"))).EnumerateArray());
        var unseen = await Json(await client.GetAsync($"/api/libraries/{lib.Id}/letters?filter=unwatched"));
        // With the unwatched filter, the only "#" title is gone, so only A and E remain.
        Assert.Equal(["A", "E"], unseen.EnumerateArray().Select(l => l.GetProperty("letter").GetString()!));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/libraries/{Guid.NewGuid()}/items?skip=0&take=50")).StatusCode);
    }

    [Fact]
    public async Task Library_pin_locks_until_unlocked_and_lock_closes_again()
    {
        var client = await app.AdminOnceAsync();
        var lib = await app.DbAsync(async db =>
        {
            var l = db.Library(LibraryKind.Movies, "Locked");
            // The PIN hash is computed from the library and the PIN. LibraryLocks.RefreshAsync
            // runs after the save, and again after the library is removed in finally.
            l.PinHash = LibraryLocks.Hash(l, "1234");
            db.Item(l, ItemType.Movie, "Secret");
            await db.SaveChangesAsync();
            await LibraryLocks.RefreshAsync(db);
            return l;
        });
        try
        {
            var locked = await client.GetAsync($"/api/libraries/{lib.Id}/items?skip=0&take=50");
            // A locked library refuses its item list with 403 and the "library_locked" code.
            Assert.Equal(HttpStatusCode.Forbidden, locked.StatusCode);
            Assert.Contains("library_locked", await locked.Content.ReadAsStringAsync());

            // A wrong PIN also gives 403, with "invalid_pin". The right one answers with a
            // positive number of unlock minutes.
            var wrong = await client.PostAsJsonAsync($"/api/libraries/{lib.Id}/unlock", new { pin = "0000" });
            Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
            Assert.Contains("invalid_pin", await wrong.Content.ReadAsStringAsync());
            var right = await client.PostAsJsonAsync($"/api/libraries/{lib.Id}/unlock", new { pin = "1234" });
            Assert.True((await Json(right)).GetProperty("minutes").GetInt32() > 0);

            var open = await Json(await client.GetAsync($"/api/libraries/{lib.Id}/items?skip=0&take=50"));
            Assert.Equal(["Secret"], Titles(open.GetProperty("items")));

            // Locking again returns 204, and the item list is refused once more.
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync($"/api/libraries/{lib.Id}/lock", null)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync($"/api/libraries/{lib.Id}/items?skip=0&take=50")).StatusCode);
        }
        finally
        {
            // Removes the locked library even when an assertion fails, so other tests on the
            // shared fixture never meet it.
            await app.DbAsync(async db =>
            {
                db.Libraries.Remove(await db.Libraries.SingleAsync(l => l.Id == lib.Id));
                await db.SaveChangesAsync();
                await LibraryLocks.RefreshAsync(db);
                return 0;
            });
        }
    }

    [Fact]
    public async Task Library_recommended_rows_hold_its_titles()
    {
        var client = await app.AdminOnceAsync();
        var lib = await app.DbAsync(db =>
        {
            var l = db.Library(LibraryKind.Movies, "Recommended");
            // Six Drama movies with distinct years and a rating of 7 give the recommendation rows
            // titles to work with.
            for (var n = 0; n < 6; n++) db.Item(l, ItemType.Movie, "Rec " + n, i => { i.Genres = ["Drama"]; i.Year = 2000 + n; i.TmdbRating = 7; });
            return Task.FromResult(l);
        });
        var rec = await Json(await client.GetAsync($"/api/libraries/{lib.Id}/recommended"));
        var sections = rec.GetProperty("sections").EnumerateArray().ToList();
        Assert.NotEmpty(sections);
        // Each row belongs to this library and holds only its "Rec " titles.
        Assert.All(sections, s =>
        {
            Assert.Equal(lib.Id, s.GetProperty("libraryId").GetGuid());
            Assert.All(Titles(s.GetProperty("cards")), t => Assert.StartsWith("Rec ", t));
        });
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/libraries/{Guid.NewGuid()}/recommended")).StatusCode);
    }

    [Fact]
    public async Task Facets_genres_shuffle_and_artists_describe_a_library()
    {
        var client = await app.AdminOnceAsync();
        var (shows, music, videos) = await app.DbAsync(db =>
        {
            var shows = db.Library(LibraryKind.Shows, "Facet Shows");
            var show = db.Item(shows, ItemType.Show, "Show", i => i.Genres = ["Drama", "Crime"]);
            db.Item(shows, ItemType.Show, "Other", i => i.Genres = ["Comedy", "Drama"]);
            for (var n = 1; n <= 2; n++)
            {
                // Both episodes belong to the first show, and each has a 3840×2160 HEVC Dolby
                // Vision file with an atmos tag.
                var ep = db.Item(shows, ItemType.Episode, "E" + n, i => { i.ShowId = show.Id; i.SeasonNumber = 1; i.EpisodeNumber = n; });
                db.File(ep, set: f => { f.Width = 3840; f.Height = 2160; f.VideoCodec = "hevc"; f.DynamicRange = "DV"; f.AudioTags = ["atmos"]; });
            }
            var music = db.Library(LibraryKind.Music, "Shuffle Music");
            var t1 = db.Item(music, ItemType.Track, "T1", i => i.Artist = "Band");
            var t2 = db.Item(music, ItemType.Track, "T2", i => i.Artist = "Solo");
            var t3 = db.Item(music, ItemType.Track, "T3", i => i.Artist = "Band");
            // T3's file has a probe error.
            db.File(t1); db.File(t2); db.File(t3, set: f => f.ProbeError = "bad");
            var videos = db.Library(LibraryKind.MusicVideos, "Videos");
            db.Item(videos, ItemType.MusicVideo, "V1", i => i.Artist = "Band");
            db.Item(videos, ItemType.MusicVideo, "V2", i => { i.Artist = "Band"; i.Poster = "p.jpg"; });
            db.Item(videos, ItemType.MusicVideo, "V3", i => i.Artist = "Solo");
            return Task.FromResult((shows, music, videos));
        });

        var facets = await Json(await client.GetAsync($"/api/libraries/{shows.Id}/facets"));
        // Two episode files carry each feature, yet each count is 1, so the facets count the show
        // rather than each file.
        Assert.Equal(1, facets.GetProperty("codec").GetProperty("hevc").GetInt32());
        Assert.Equal(1, facets.GetProperty("hdr").GetProperty("dv").GetInt32());
        Assert.Equal(1, facets.GetProperty("audio").GetProperty("atmos").GetInt32());
        // Both files share one resolution, so there is a single resolution bucket holding 1.
        Assert.Equal(1, facets.GetProperty("resolution").EnumerateObject().Single().Value.GetInt32());

        var genres = await Json(await client.GetAsync($"/api/libraries/{shows.Id}/genres"));
        // Genres are listed once each in sorted order, though Drama appears on both shows.
        Assert.Equal(["Comedy", "Crime", "Drama"], genres.EnumerateArray().Select(g => g.GetString()!));

        // Only two of the three tracks come back, because T3's file failed to probe. With
        // artist=Band only T1 is left.
        var all = await Json(await client.GetAsync($"/api/libraries/{music.Id}/shuffle"));
        Assert.Equal(2, all.GetArrayLength());
        var band = await Json(await client.GetAsync($"/api/libraries/{music.Id}/shuffle?artist=Band"));
        Assert.Equal(1, band.GetArrayLength());

        var artists = await Json(await client.GetAsync($"/api/libraries/{videos.Id}/artists"));
        // Band has two videos and Solo one. Band comes first with count 2, and its poster is the
        // one from V2, the only video with a poster.
        var first = artists.EnumerateArray().First();
        Assert.Equal("Band", first.GetProperty("artist").GetString());
        Assert.Equal(2, first.GetProperty("count").GetInt32());
        Assert.Equal("p.jpg", first.GetProperty("poster").GetString());
        Assert.Equal(2, artists.GetArrayLength());
    }

    [Fact]
    public async Task Item_detail_extras_and_more_like_this()
    {
        var client = await app.AdminOnceAsync();
        var movie = await app.DbAsync(db =>
        {
            var l = db.Library(LibraryKind.Movies, "Detail");
            // The row already holds a trailer key and an extras check time, with no movie-database
            // key set yet.
            var movie = db.Item(l, ItemType.Movie, "Main Film", i => { i.Genres = ["Western"]; i.Year = 1999; i.Overview = "Plot"; i.TrailerKey = "yt1";
                i.CastJson = """[{"name":"Ann Actor","character":"Hero"}]"""; i.ExtrasCheckedAtUtc = DateTime.UtcNow; });
            db.Item(l, ItemType.Movie, "Like It", i => i.Genres = ["Western"]);
            // Extras are linked to the movie through ShowId. The extra whose file failed to probe
            // is not expected in the list below.
            var extra = db.Item(l, ItemType.Extra, "Behind", i => { i.ShowId = movie.Id; i.ExtraKind = Data.ExtraKind.BehindTheScenes; });
            db.File(extra, set: f => f.DurationSeconds = 30);
            var broken = db.Item(l, ItemType.Extra, "Broken", i => i.ShowId = movie.Id);
            db.File(broken, set: f => f.ProbeError = "bad");
            return Task.FromResult(movie);
        });

        var detail = await Json(await client.GetAsync($"/api/items/{movie.Id}"));
        // The detail response carries the title and the cast name taken from CastJson.
        Assert.Contains("Main Film", detail.GetRawText());
        Assert.Contains("Ann Actor", detail.GetRawText());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/items/{Guid.NewGuid()}")).StatusCode);

        var extras = await Json(await client.GetAsync($"/api/items/{movie.Id}/extras"));
        Assert.Equal("yt1", extras.GetProperty("trailerKey").GetString());
        // "Like It" shares the Western genre and is the only more-like-this card. The extras list
        // holds just the playable behind-the-scenes extra, with its category as text.
        Assert.Equal(["Like It"], Titles(extras.GetProperty("cards")));
        var list = extras.GetProperty("extras").EnumerateArray().ToList();
        Assert.Equal("Behind", Assert.Single(list).GetProperty("title").GetString());
        Assert.Equal("BehindTheScenes", list[0].GetProperty("category").GetString());

        // With a movie-database key the trailer and recommendations are fetched once and kept on the row.
        using (var scope = app.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<Settings.SettingsService>().SetSecretAsync("metadata.tmdbKey", "test-key");
        var matrix = await app.DbAsync(db =>
        {
            var l = db.Library(LibraryKind.Movies, "Tmdb Extras");
            // Only the TmdbId values tie these rows to the fetched data. "Same Genre" matches by
            // genre alone.
            var matrix = db.Item(l, ItemType.Movie, "The Matrix", i => { i.TmdbId = 603; i.Genres = ["Tmdbtest"]; });
            db.Item(l, ItemType.Movie, "Same Genre", i => i.Genres = ["Tmdbtest"]);
            db.Item(l, ItemType.Movie, "Inception", i => i.TmdbId = 27205);
            return Task.FromResult(matrix);
        });
        var fetched = await Json(await client.GetAsync($"/api/items/{matrix.Id}/extras"));
        // The fetched trailer key is returned. The cards hold "Inception" and "Same Genre" in that
        // order.
        Assert.Equal("m8e-FF8MsqU", fetched.GetProperty("trailerKey").GetString());
        Assert.Equal(["Inception", "Same Genre"], Titles(fetched.GetProperty("cards")));
        var row = await app.DbAsync(db => db.Items.SingleAsync(i => i.Id == matrix.Id));
        Assert.Equal("m8e-FF8MsqU", row.TrailerKey);
        // The trailer key, the related ids and the check time are all stored on the row.
        Assert.Equal([604, 27205], row.RelatedTmdbIds);
        Assert.NotNull(row.ExtrasCheckedAtUtc);
    }

    [Fact]
    public async Task Mark_watched_marks_a_show_and_hide_takes_it_off_continue()
    {
        var client = await app.AdminOnceAsync();
        var me = await app.AdminIdAsync();
        var (show, e1, e2) = await app.DbAsync(db =>
        {
            var l = db.Library(LibraryKind.Shows, "Watch Shows");
            var show = db.Item(l, ItemType.Show, "Watch Show");
            var e1 = db.Item(l, ItemType.Episode, "Pilot", i => { i.ShowId = show.Id; i.SeasonNumber = 1; i.EpisodeNumber = 1; });
            var e2 = db.Item(l, ItemType.Episode, "Second", i => { i.ShowId = show.Id; i.SeasonNumber = 1; i.EpisodeNumber = 2; });
            return Task.FromResult((show, e1, e2));
        });

        // Marking the show watched marks each of its episodes watched with a play count of 1.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync($"/api/items/{show.Id}/watched", new { watched = true })).StatusCode);
        var rows = await app.DbAsync(db => db.Progress.Where(p => p.ProfileId == me && (p.ItemId == e1.Id || p.ItemId == e2.Id)).ToListAsync());
        Assert.Equal(2, rows.Count(p => p.Watched && p.PlayCount == 1));

        // Unmarking one episode clears its watched flag. The test then gives it partial progress
        // and a fresh update time so it shows in continue.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync($"/api/items/{e2.Id}/watched", new { watched = false })).StatusCode);
        await app.DbAsync(async db =>
        {
            var p = await db.Progress.SingleAsync(p => p.ProfileId == me && p.ItemId == e2.Id);
            Assert.False(p.Watched);
            p.PositionSeconds = 300; p.DurationSeconds = 1200; p.UpdatedAtUtc = DateTime.UtcNow;
            return 0;
        });
        var home = await Json(await client.GetAsync("/api/home"));
        Assert.Contains("Second", home.GetRawText());

        // Hiding one episode from continue sets HiddenFromContinue on the progress rows of both
        // episodes of the show.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync($"/api/items/{e2.Id}/hide-continue", null)).StatusCode);
        Assert.True(await app.DbAsync(db => db.Progress.Where(p => p.ProfileId == me && (p.ItemId == e1.Id || p.ItemId == e2.Id)).AllAsync(p => p.HiddenFromContinue)));
        home = await Json(await client.GetAsync("/api/home"));
        Assert.DoesNotContain("Second", home.GetRawText());
        // Hiding an unknown item gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"/api/items/{Guid.NewGuid()}/hide-continue", null)).StatusCode);
    }

    [Fact]
    public async Task Search_finds_titles_starting_with_the_term_first()
    {
        var client = await app.AdminOnceAsync();
        await app.DbAsync(db =>
        {
            var l = db.Library(LibraryKind.Movies, "Search");
            db.Item(l, ItemType.Movie, "The Zorblax Returns", i => i.SortTitle = "Zorblax Returns");
            db.Item(l, ItemType.Movie, "Zorblax", i => i.SortTitle = "Zorblax");
            db.Item(l, ItemType.Movie, "Other", i => i.OriginalTitle = "Le Zorblax");
            // The episode title also contains the term but is not expected in the results.
            db.Item(l, ItemType.Episode, "Zorblax episode");
        });
        var found = await Json(await client.GetAsync("/api/search?q=zorblax"));
        // "Zorblax" comes first. "Other" matches through its original title and "The Zorblax
        // Returns" through its sort title. A blank term returns no results.
        Assert.Equal(["Zorblax", "Other", "The Zorblax Returns"], Titles(found));
        Assert.Empty((await Json(await client.GetAsync("/api/search?q=%20"))).EnumerateArray());
    }

    [Fact]
    public async Task Images_serve_local_artwork_and_cache_posters_from_the_image_host()
    {
        var client = await app.AdminOnceAsync();
        var local = app.Services.GetRequiredService<LocalArtwork>();
        Directory.CreateDirectory(local.Folder);
        // Local artwork is served byte for byte from LocalArtwork.Folder.
        await File.WriteAllBytesAsync(Path.Combine(local.Folder, "mq-test.jpg"), [0xFF, 0xD8, 0xFF, 0xD9]);
        var art = await client.GetAsync("/api/images/poster/mq-test.jpg");
        Assert.Equal(HttpStatusCode.OK, art.StatusCode);
        Assert.Equal([0xFF, 0xD8, 0xFF, 0xD9], await art.Content.ReadAsByteArrayAsync());

        // A poster not found locally is fetched, served as image/png, and cached under the artwork
        // folder's w500 subfolder with identical bytes.
        var poster = await client.GetAsync("/api/images/poster/matrix-poster.png");
        Assert.Equal(HttpStatusCode.OK, poster.StatusCode);
        Assert.Equal("image/png", poster.Content.Headers.ContentType?.MediaType);
        var cached = Path.Combine(app.Services.GetRequiredService<AppPaths>().Artwork, "w500", "matrix-poster.png");
        Assert.True(File.Exists(cached));
        Assert.Equal(await File.ReadAllBytesAsync(cached), await poster.Content.ReadAsByteArrayAsync());

        // A poster that cannot be found gives 404, and so does an unknown size name such as
        // "huge".
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/images/poster/not-there.png")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/images/huge/matrix-poster.png")).StatusCode);
    }

    [Fact]
    public async Task A_kids_profile_sees_only_titles_within_its_age_and_keeps_its_own_progress()
    {
        // A separate admin client creates a kids profile limited to age 12 and switches to it with
        // no PIN.
        var kid = await app.AdminAsync();
        var created = await Json(await kid.PostAsJsonAsync("/api/profiles", new { name = "Kid", avatar = 1, isKids = true, maxAge = 12 }));
        var profileId = created.GetProperty("id").GetGuid();
        Assert.True((await kid.PostAsJsonAsync($"/api/profiles/{profileId}/switch", new { pin = (string?)null })).IsSuccessStatusCode);
        var (lib, family, adult) = await app.DbAsync(db =>
        {
            var l = db.Library(LibraryKind.Movies, "Ages");
            // PG falls within the limit and R does not. The unrated title is also expected to be
            // hidden from this profile.
            var family = db.Item(l, ItemType.Movie, "Agetest Family", i => i.ContentRating = "PG");
            var adult = db.Item(l, ItemType.Movie, "Agetest Adult", i => i.ContentRating = "R");
            db.Item(l, ItemType.Movie, "Agetest Unrated");
            return Task.FromResult((l, family, adult));
        });

        var page = await Json(await kid.GetAsync($"/api/libraries/{lib.Id}/items?skip=0&take=50"));
        Assert.Equal(["Agetest Family"], Titles(page.GetProperty("items")));
        Assert.Equal(["Agetest Family"], Titles(await Json(await kid.GetAsync("/api/search?q=agetest"))));
        // A title above the age limit answers 404 both for its detail and for marking it watched.
        Assert.Equal(HttpStatusCode.NotFound, (await kid.GetAsync($"/api/items/{adult.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await kid.PostAsJsonAsync($"/api/items/{adult.Id}/watched", new { watched = true })).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await kid.PostAsJsonAsync($"/api/items/{family.Id}/watched", new { watched = true })).StatusCode);
        var me = await app.AdminIdAsync();
        // Progress is written under the kids profile's id, not the admin's.
        Assert.True(await app.DbAsync(db => db.Progress.AnyAsync(p => p.ProfileId == profileId && p.ItemId == family.Id && p.Watched)));
        Assert.False(await app.DbAsync(db => db.Progress.AnyAsync(p => p.ProfileId == me && p.ItemId == family.Id)));
        var admin = await app.AdminOnceAsync();
        // A fresh admin client still sees all three titles.
        Assert.Equal(3, (await Json(await admin.GetAsync($"/api/libraries/{lib.Id}/items?skip=0&take=50"))).GetProperty("total").GetInt32());
    }
}
