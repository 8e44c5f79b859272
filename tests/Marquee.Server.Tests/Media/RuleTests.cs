/*
 * Rule functions are called directly with fixed inputs. Smart rules need a real SQLite file
 * because Apply builds on an EF Core query, and the titles are sorted so the order of the query
 * does not matter.
 */
using Marquee.Server.Data;
using Marquee.Server.Media;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Media;

/// <summary>Ratings, age caps, smart rules and recommendation rows: the rules browsing and collections rest on.</summary>
public sealed class RuleTests
{
    [Fact]
    public void RatingsGiveAgesAndCapsHideWhatTheyDoNotKnow()
    {
        // Padding is trimmed, and an unknown label such as NR gives no age at all, like null, not
        // zero.
        Assert.Equal([13, 17, 16, 12, 0, null, null], new[] { "PG-13", "TV-MA", "R16", " 12 ", "U", "NR", null }.Select(ContentRatings.MinAge));

        var show = new MediaItem { Type = ItemType.Show, MinAge = 12 };
        // When the show is passed, the episode's own 18 is ignored and the show's 12 decides.
        var episode = new MediaItem { Type = ItemType.Episode, ShowId = show.Id, MinAge = 18 };
        var unrated = new MediaItem { Type = ItemType.Movie };
        // An episode goes by its show; without a cap everything passes, with one the unrated is hidden.
        Assert.True(AgeFilter.Allows(12, episode, show));
        Assert.False(AgeFilter.Allows(9, episode, show));
        // Without its show the episode's own 18 applies, and a cap of 16 blocks it.
        Assert.False(AgeFilter.Allows(16, episode, null));
        Assert.True(AgeFilter.Allows((int?)null, unrated, null));
        Assert.False(AgeFilter.Allows(16, unrated, null));
    }

    [Fact]
    public async Task SmartRulesFilterByGenreYearRatingAndWatchedState()
    {
        var folder = Directory.CreateTempSubdirectory("marquee-rules-").FullName;
        try
        {
            // Pooling=False lets the folder be deleted once the context is disposed.
            await using var db = new MarqueeDb(new DbContextOptionsBuilder<MarqueeDb>()
                .UseSqlite($"Data Source={Path.Combine(folder, "r.db")};Pooling=False").Options);
            await db.Database.EnsureCreatedAsync();
            var lib = Guid.NewGuid();
            var profile = Guid.NewGuid();
            MediaItem Movie(string title, int year, double? rating, params string[] genres) =>
                new() { LibraryId = lib, Type = ItemType.Movie, Title = title, SortTitle = title, Year = year, ImdbRating = rating, Genres = [.. genres] };
            var alien = Movie("Alien", 1979, 8.5, "Horror", "Science Fiction");
            var heat = Movie("Heat", 1995, 8.3, "Crime", "Drama");
            var scream = Movie("Scream", 1996, 7.4, "Horror", "Comedy");
            var blob = Movie("Blob", 1988, null, "Horror");
            db.Items.AddRange(alien, heat, scream, blob);
            // Scream is watched for this profile only, which the unwatched rule later uses.
            db.Progress.Add(new PlaybackProgress { ProfileId = profile, ItemId = scream.Id, Watched = true });
            await db.SaveChangesAsync();

            async Task<string[]> TitlesAsync(SmartRules rules) =>
                (await rules.Normalized().Apply(db.Items.Where(i => i.LibraryId == lib), db, lib, ItemType.Movie, profile)
                    .Select(i => i.Title).ToListAsync()).Order().ToArray();

            // Horror, a blank and Horror again behave like plain Horror, so blanks and duplicates
            // are ignored.
            Assert.Equal(["Alien", "Blob", "Scream"], await TitlesAsync(new SmartRules { Genres = ["Horror", " ", "Horror"] }));
            Assert.Equal(["Alien", "Blob"], await TitlesAsync(new SmartRules { Genres = ["Horror"], ExcludeGenres = ["Comedy"] }));
            // The range takes 1988, 1995 and 1996, and Alien's 1979 falls outside it.
            Assert.Equal(["Blob", "Heat", "Scream"], await TitlesAsync(new SmartRules { YearFrom = 1980, YearTo = 1999 }));
            // Unrated titles never pass a rating floor; a floor of zero is no filter.
            Assert.Equal(["Alien", "Heat"], await TitlesAsync(new SmartRules { MinRating = 8 }));
            Assert.Equal(4, (await TitlesAsync(new SmartRules { MinRating = 0 })).Length);
            // Horror alone gives Alien, Blob and Scream, and Scream drops because this profile has
            // watched it.
            Assert.Equal(["Alien", "Blob"], await TitlesAsync(new SmartRules { Genres = ["Horror"], Watched = "unwatched" }));
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void RecommendationRowsFollowTheLibraryKind()
    {
        Assert.Equal(Enum.GetValues<RecommendationType>(), RecommendationSettings.Supported(LibraryKind.Movies));
        Assert.Equal(Enum.GetValues<RecommendationType>(), RecommendationSettings.Supported(LibraryKind.Shows));
        Assert.Equal([RecommendationType.RecentlyAdded], RecommendationSettings.Supported(LibraryKind.Photos));

        // Stored rows keep their order and flags; duplicates and unsupported types drop, missing ones follow.
        var rows = RecommendationSettings.Normalize(LibraryKind.MusicVideos,
        [
            new RecommendationRow { Type = RecommendationType.RecentlyWatched, Library = true },
            new RecommendationRow { Type = RecommendationType.TopByActor, Library = true },
            new RecommendationRow { Type = RecommendationType.RecentlyWatched, Home = true },
        ]);
        // MusicVideos supports RecentlyWatched, RecentlyAdded and TopInGenre but not TopByActor:
        // the stored RecentlyWatched stays first, its duplicate and TopByActor drop, and the two
        // missing types follow in this order.
        Assert.Equal([RecommendationType.RecentlyWatched, RecommendationType.RecentlyAdded, RecommendationType.TopInGenre],
            rows.Select(r => r.Type));
        // The first stored copy wins: its Library flag stays, and the Home flag of the dropped
        // duplicate is not merged in.
        Assert.Equal((true, false), (rows[0].Library, rows[0].Home));
        // A row added because it was missing has all three flags on.
        Assert.Equal((true, true, true), (rows[1].Library, rows[1].Home, rows[1].SharedHome));

        var lib = Guid.NewGuid();
        // SectionId and ParseSectionId round-trip every type for a library id, while an id of
        // another kind, such as a collection, parses to null.
        foreach (var type in Enum.GetValues<RecommendationType>())
            Assert.Equal((lib, type), Recommendations.ParseSectionId(Recommendations.SectionId(lib, type)));
        Assert.Null(Recommendations.ParseSectionId("collection:" + lib));
    }
}
