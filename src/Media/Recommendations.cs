/*
 * Builds the home screen's smart rows for one library, computed on each request rather than
 * stored. SectionId and ParseSectionId turn a library and row type into a string id and back.
 * FillAsync narrows the library's items to its top-level type through AgeFilter.AllowedFor. It
 * then hands that query to one helper per row type and drops rows that come back too short. The
 * helpers share TopRated, NotStarted and WatchedTitlesAsync, and take a DateOnly so genre and
 * actor picks rotate from day to day.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Marquee.Server.Data;
using Marquee.Server.Groups;

namespace Marquee.Server.Media;

// Seeded "rows" on the home screen: on-the-fly queries from type + library.
// The section id encodes the row, e.g. "rec:topUnwatched:<libraryId>".
public static partial class Recommendations
{
    /// <summary>
    /// FillAsync drops any row shorter than this, except recently added and recently watched.
    /// TopInGenreAsync and TopByActorAsync move on to their next candidate when a pick falls below
    /// it.
    /// </summary>
    public const int MinItems = 3;

    /// <summary>
    /// RecentlyAdded gets a "recent:" prefix; every other type is camelCased. For example,
    /// TopUnwatched for library g gives "rec:topUnwatched:g", and ParseSectionId reads it back
    /// because its enum parse ignores case.
    /// </summary>
    public static string SectionId(Guid library, RecommendationType type)
        => type == RecommendationType.RecentlyAdded
            ? "recent:" + library
            : $"rec:{JsonNamingPolicy.CamelCase.ConvertName(type.ToString())}:{library}";

    // Yields null for anything that is not a smart-row id.
    public static (Guid Library, RecommendationType Type)? ParseSectionId(string id)
    {
        // Ordinal prefix check. A "recent:" id with a bad Guid falls through and splits into two
        // parts, so it ends as null.
        if (id.StartsWith("recent:", StringComparison.Ordinal)
            && Guid.TryParse(id["recent:".Length..], out var recent))
            return (recent, RecommendationType.RecentlyAdded);

        // Guids hold hyphens, not colons, so a valid "rec" id splits into exactly three parts; any
        // extra colon makes it null.
        var parts = id.Split(':');
        if (parts.Length == 3 && parts[0] == "rec"
            && Enum.TryParse<RecommendationType>(parts[1], true, out var type)
            && Guid.TryParse(parts[2], out var library))
            return (library, type);

        return null;
    }

    // The smart row list itself — null when the type doesn't apply to this
    // library or there's nothing to show.
    public static async Task<RecommendationResult?> FillAsync(
        MarqueeDb db, Library library, RecommendationType type,
        Guid profileId, Access access, int take, DateOnly today,
        CancellationToken ct)
    {
        // Only the library's top-level type is kept, and for albums only those with no parent.
        // Most of the row types below build on this query.
        var top = BrowseEndpoints.TopType(library.Kind);
        var titles = AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, access).Where(i =>
            i.LibraryId == library.Id && i.Type == top
            && (top != ItemType.Album || i.ParentId == null));

        // For shows and albums, recently added sorts by the last episode added and falls back to
        // the title's own added time, so a new episode lifts an old show. Types not listed give
        // null.
        RecommendationResult? result = type switch
        {
            RecommendationType.RecentlyAdded => new RecommendationResult(type, null,
                    await (top is ItemType.Show or ItemType.Album
                        ? titles.OrderByDescending(i => i.LastEpisodeAddedAtUtc ?? i.AddedAtUtc)
                        : titles.OrderByDescending(i => i.AddedAtUtc))
                    .Take(take).ToListAsync(ct)),
            RecommendationType.RecentlyReleased =>
                new(type, null, await RecentlyReleasedAsync(db, library, titles, top, access, take, today, ct)),
            RecommendationType.TopUnwatched =>
                new(type, null, await TopRated(NotStarted(titles, db, top, profileId)).Take(take).ToListAsync(ct)),
            RecommendationType.TopInGenre =>
                await TopInGenreAsync(db, library, titles, top, profileId, take, today, ct),
            RecommendationType.TopByActor =>
                await TopByActorAsync(db, library, titles, top, profileId, take, today, ct),
            RecommendationType.Seasonal =>
                await SeasonalAsync(titles, take, today, ct),
            RecommendationType.RecentlyWatched =>
                new(type, null, await RecentlyWatchedAsync(db, library, top, profileId, access, take, ct)),
            _ => null,
        };
        // Too thin to be worth a shelf; recently added/watched are always worth it.
        return result is { Items.Count: >= 1 } && (type is RecommendationType.RecentlyAdded or RecommendationType.RecentlyWatched
            || result.Items.Count >= MinItems) ? result : null;
    }

    /// <summary>
    /// Prefers the IMDb rating over TMDb; titles with neither are left out, and ties go to the most
    /// IMDb votes. IMDb null with TMDb 8.1 sorts as 8.1.
    /// </summary>
    private static IOrderedQueryable<MediaItem> TopRated(
        IQueryable<MediaItem> q) => q
            .Where(i => (i.ImdbRating ?? i.TmdbRating) != null)
            .OrderByDescending(i => i.ImdbRating ?? i.TmdbRating)
            .ThenByDescending(i => i.ImdbVotes);

    /// <summary>
    /// A show counts as started only once some episode is marked watched for this profile; partly
    /// played episodes do not exclude it. Any other title is excluded as soon as it is watched or
    /// has a saved position.
    /// </summary>
    private static IQueryable<MediaItem> NotStarted(IQueryable<MediaItem> q,
        MarqueeDb db, ItemType top, Guid profileId)
        => top == ItemType.Show
            ? q.Where(s => !db.Items.Any(e =>
                e.ShowId == s.Id && db.Progress.Any(p =>
                    p.ProfileId == profileId && p.ItemId == e.Id && p.Watched)))
            : q.Where(i => !db.Progress.Any(p =>
                p.ProfileId == profileId && p.ItemId == i.Id
                && (p.Watched || p.PositionSeconds > 0)));

    // One row per title with its most recent episode release; releases only
    // count once they have actually happened.
    private static async Task<List<MediaItem>> RecentlyReleasedAsync(
        MarqueeDb db, Library library, IQueryable<MediaItem> titles, ItemType top,
        Access access, int take, DateOnly today, CancellationToken ct)
    {
        // Titles that are not shows or albums use their own release date; future dates and missing
        // dates are skipped.
        if (top is not (ItemType.Show or ItemType.Album))
        {
            return await titles
                .Where(i => i.ReleaseDate != null && i.ReleaseDate <= today)
                .OrderByDescending(i => i.ReleaseDate)
                .Take(take)
                .ToListAsync(ct);
        }
        // Episodes are grouped by show, and each group keeps its latest past release date. These
        // episodes pass through AgeFilter.AllowedFor on their own, apart from the titles query.
        var showIds = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, access)
                .Where(e => e.LibraryId == library.Id
                    && e.Type == ItemType.Episode
                    && e.ShowId != null
                    && e.ReleaseDate != null
                    && e.ReleaseDate <= today)
                .GroupBy(e => e.ShowId!.Value)
                .Select(g => new
                {
                    Show = g.Key,
                    Last = g.Max(e => e.ReleaseDate)
                })
                .OrderByDescending(x => x.Last)
                .Take(take)
                .Select(x => x.Show)
                .ToListAsync(ct);
        // The database returns rows in no set order, so they are sorted back into showIds order. A
        // show whose title row is not in titles drops out, which can leave fewer than take.
        var rows = await titles.Where(s => showIds.Contains(s.Id)).ToListAsync(ct);
        return rows.OrderBy(s => showIds.IndexOf(s.Id)).ToList();
    }

    // Trending here: the genre the household has been watching most lately,
    // but only when something unwatched in it is actually highly rated.
    private static async Task<RecommendationResult?> TopInGenreAsync(
        MarqueeDb db, Library library, IQueryable<MediaItem> titles, ItemType top,
        Guid profileId, int take, DateOnly today, CancellationToken ct)
    {
        // Genres of the 40 most recently watched titles are tallied, so a genre shared by many of
        // them counts many times.
        var watched = await WatchedTitlesAsync(db, library, top, profileId, 40, ct);
        var counts = watched.SelectMany(t => t.Genres)
            .GroupBy(g => g).Select(g => (Genre: g.Key, Count: g.Count())).ToList();
        // The profile has watched nothing here that carries a genre, so the counts come from up to
        // 2000 of the library's titles instead.
        if (counts.Count == 0)
        {
            var genreLists = await titles.Select(i => i.Genres).Take(2000).ToListAsync(ct);
            counts = genreLists
                .SelectMany(g => g).GroupBy(g => g)
                .Select(g => (Genre: g.Key, Count: g.Count())).ToList();
        }
        // Ties on count are broken by ordinal genre name, which keeps the daily rotation stable.
        var candidates = counts.OrderByDescending(c => c.Count)
            .ThenBy(c => c.Genre, StringComparer.Ordinal)
            .Take(3).Select(c => c.Genre).ToList();
        // The starting genre shifts with the day. With 3 candidates and DayNumber 739000, 739000 %
        // 3 = 1, so the order tried is candidates 1, 2, 0.
        for (var n = 0; n < candidates.Count; n++)
        {
            var genre = candidates[(today.DayNumber + n) % candidates.Count];
            // Each genre row holds only rated titles the profile has not started, filtered through
            // SmartRules.
            var items = await TopRated(NotStarted(
                new SmartRules { Genres = [genre] }.Apply(titles, db, library.Id, top, profileId),
                db, top, profileId)).Take(take).ToListAsync(ct);
            if (items.Count >= MinItems)
                return new RecommendationResult(RecommendationType.TopInGenre, genre, items);
        }
        return null;
    }

    // Your actors: lead cast of what the household watches, today's turn.
    private static async Task<RecommendationResult?> TopByActorAsync(
        MarqueeDb db, Library library, IQueryable<MediaItem> titles, ItemType top,
        Guid profileId, int take, DateOnly today, CancellationToken ct)
    {
        // The ten most recently watched titles supply the cast; with no history, the ten
        // best-rated titles that have cast data are used instead.
        var watched = await WatchedTitlesAsync(db, library, top, profileId, 10, ct);
        if (watched.Count == 0)
            watched = await TopRated(titles.Where(i => i.CastJson != null)).Take(10).ToListAsync(ct);
        // Up to three lead names per title, with duplicates dropped and the first-seen order kept,
        // so names holds at most 30 entries.
        var names = new List<string>();
        foreach (var m in watched)
            foreach (var n in LeadActors(m.CastJson, 3))
                if (!names.Contains(n)) names.Add(n);
        // At most six actors are tried, starting at a day-based offset. An empty names list skips
        // the loop and returns null.
        for (var n = 0; n < Math.Min(names.Count, 6); n++)
        {
            var actor = names[(today.DayNumber + n) % names.Count];
            // Unlike TopRated, this keeps unrated and already-watched titles; ties on rating go to
            // the newer year.
            var items = await new SmartRules { Person = actor }
                .Apply(titles, db, library.Id, top, profileId)
                .OrderByDescending(i => i.ImdbRating ?? i.TmdbRating)
                .ThenByDescending(i => i.Year)
                .Take(take).ToListAsync(ct);
            if (items.Count >= MinItems)
                return new RecommendationResult(RecommendationType.TopByActor, actor, items);
        }
        return null;
    }

    // First N cast names from cached details JSON.
    internal static IEnumerable<string> LeadActors(string castJson, int count)
    {
        // Null or empty JSON yields nothing, and so does malformed JSON, because the JsonException
        // is caught. Entries without a non-empty "name" are skipped.
        if (string.IsNullOrEmpty(castJson)) yield break;
        List<JsonElement>? cast;
        try { cast = JsonSerializer.Deserialize<List<JsonElement>>(castJson); }
        catch (JsonException) { yield break; }
        foreach (var c in (cast ?? []).Take(count))
            if (c.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } name)
                yield return name;
    }

    // The holiday/season a date belongs to, with keywords that match titles in
    // any of the libraries' languages.
    public static (string Id, string[] Genres, string[] Keywords)? Season(DateOnly today) => today.Month switch
    {
        12 => ("christmas", [], ["christmas", "kerst", "xmas", "santa", "sinterklaas", "holiday"]),
        10 => ("halloween", ["Horror"], ["halloween"]),
        2 => ("valentine", ["Romance", "Romantiek"], ["valentine"]),
        7 or 8 => ("summer", [], ["summer", "zomer", "vacation", "vakantie", "beach", "strand"]),
        _ => null,
    };

    /// <summary>
    /// The row for the season <see cref="Season"/> names: titles in its genres or with one of its keywords in
    /// the title or overview, best rated first. Null outside a season.
    /// </summary>
    private static async Task<RecommendationResult?> SeasonalAsync(
        IQueryable<MediaItem> titles, int take, DateOnly today, CancellationToken ct)
    {
        // Months without a season produce no row.
        if (Season(today) is not { } season) return null;
        var genres = season.Genres;
        // Keywords are matched in memory: a title list holds a few thousand rows at most, and
        // ToLower/Contains over an array does not translate to SQL.
        var candidates = await titles
            .Select(i => new { i.Id, i.Title, i.Overview, i.Genres, Rating = i.ImdbRating ?? i.TmdbRating })
            .ToListAsync(ct);
        // Genre matches ignore case. A keyword may sit in the title or the overview, so a December
        // overview mentioning "xmas" qualifies. Unrated titles sort as 0.
        var ids = candidates
            .Where(c => c.Genres.Any(g => genres.Contains(g, StringComparer.OrdinalIgnoreCase))
                || season.Keywords.Any(k => c.Title.Contains(k, StringComparison.OrdinalIgnoreCase)
                    || (c.Overview?.Contains(k, StringComparison.OrdinalIgnoreCase) ?? false)))
            .OrderByDescending(c => c.Rating ?? 0)
            .Take(take).Select(c => c.Id).ToList();
        // Only the ids were projected, so the full entities are loaded again and put back in
        // rating order.
        if (ids.Count == 0) return null;
        var items = await titles.Where(i => ids.Contains(i.Id)).ToListAsync(ct);
        return new RecommendationResult(RecommendationType.Seasonal, season.Id,
            items.OrderBy(i => ids.IndexOf(i.Id)).ToList());
    }

    // Most recent completed/in-progress titles for this profile, joined onto
    // this library's items. Primitive columns only — projecting MediaItem
    // mints empty collections, which EF then tries to track and crashes on.
    private static async Task<List<MediaItem>> WatchedTitlesAsync(
        MarqueeDb db, Library library, ItemType top, Guid profileId, int take,
        CancellationToken ct)
    {
        // Progress counts when watched or at 60 seconds or more. In show libraries each episode
        // maps to its ShowId, and rows without an id are dropped. take * 8 rows leave room for
        // many episodes collapsing onto one show.
        var progress = await db.Progress.AsNoTracking()
            .Where(p => p.ProfileId == profileId && (p.Watched || p.PositionSeconds >= 60))
            .Join(db.Items.Where(i => i.LibraryId == library.Id),
                p => p.ItemId, i => i.Id,
                (p, i) => new { p.UpdatedAtUtc, Id = top == ItemType.Show ? i.ShowId : i.Id })
            .Where(x => x.Id != null)
            .OrderByDescending(x => x.UpdatedAtUtc)
            .Take(take * 8)
            .ToListAsync(ct);
        // Distinct keeps the first, most recent occurrence, so ids stay newest first.
        var ids = progress.Select(x => x.Id!.Value).Distinct().Take(take).ToList();
        // Only items of the top-level type survive. No access filter is applied here;
        // RecentlyWatchedAsync adds its own.
        var items = await db.Items.AsNoTracking()
            .Where(i => ids.Contains(i.Id) && i.Type == top)
            .ToListAsync(ct);
        return items.OrderBy(i => ids.IndexOf(i.Id)).ToList();
    }

    // Started titles in this library, newest first, limited to what the
    // profile is allowed to see.
    private static async Task<List<MediaItem>> RecentlyWatchedAsync(
        MarqueeDb db, Library library, ItemType top, Guid profileId,
        Access access, int take, CancellationToken ct)
    {
        // Twice take is fetched so enough may remain after the access filter.
        var watched = await WatchedTitlesAsync(db, library, top, profileId, take * 2, ct);
        var allowed = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, access)
            .Where(i => watched.Select(w => w.Id).Contains(i.Id))
            .Select(i => i.Id).ToListAsync(ct);
        // Keeps the newest-first order from WatchedTitlesAsync.
        return watched.Where(w => allowed.Contains(w.Id)).Take(take).ToList();
    }

    // Display title for a smart row: generic per library kind, with `param`
    // filled in when it names a genre, person or season.
    public static string Title(RecommendationType type, string? param, Library library)
    {
        // Unlisted library kinds are labelled "Movies".
        var kind = library.Kind switch
        {
            LibraryKind.Shows => "Shows",
            LibraryKind.MusicVideos => "Music Videos",
            LibraryKind.Photos => "Albums",
            LibraryKind.OtherVideos => "Folders",
            LibraryKind.Music => "Albums",
            LibraryKind.Audiobooks => "Audiobooks",
            LibraryKind.Podcasts => "Podcasts",
            _ => "Movies",
        };
        // For TopInGenre, TopByActor and Seasonal, param comes from the RecommendationResult
        // produced by FillAsync.
        return type switch
        {
            RecommendationType.RecentlyReleased => library.Kind == LibraryKind.Shows
                ? "Recently Released Episodes" : "Recently Released " + kind,
            RecommendationType.TopUnwatched => "Top Unwatched " + kind,
            RecommendationType.RecentlyAdded => "Recently Added in " + library.Name,
            RecommendationType.TopInGenre => "Top " + kind + " in " + param,
            RecommendationType.TopByActor => kind + " with " + param,
            RecommendationType.Seasonal => param switch
            {
                "christmas" => "Christmas " + kind,
                "halloween" => "Halloween " + kind,
                "valentine" => "Valentine's " + kind,
                "summer" => "Summer " + kind,
                _ => kind,
            },
            RecommendationType.RecentlyWatched => "Recently Watched " + kind,
            _ => kind,
        };
    }

    /// <summary>
    /// Gives the same camelCased name used in the middle of a "rec:" section id.
    /// </summary>
    public static string TypeName(RecommendationType type)
        => JsonNamingPolicy.CamelCase.ConvertName(type.ToString());

    // "Today" on the household's clock — DateOnly.FromDateTime(DateTime.Now).
    public static DateOnly Today()
    {
        // Uses the server's local clock, keeping only the date.
        var now = DateTime.Now;
        return new DateOnly(now.Year, now.Month, now.Day);
    }
}
