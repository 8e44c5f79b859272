/*
 * Serves a profile's yearly review through two GET endpoints. The first reads the start times of
 * the profile's counted plays and returns the local years they fall in, plus the year the calendar
 * currently offers. The second checks the year and calls BuildAsync. BuildAsync loads the year's
 * plays, the catalogue posters and genres they point at, and every profile's seconds. It then
 * passes them to Build, which computes the whole report in memory. Counted is the play filter that
 * every one of these queries shares.
 */
using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Stats;

// Wrapped: a profile's year in review. The year's counted plays - the same
// floor as everything else - aggregated into the numbers, the rankings and
// the persona.
public static class Wrapped
{
    // The slides need real detail; anything you hovered over while
    // scrubbing does not count here.
    private const double MinimumSeconds = 60;

    /// <summary>
    /// Only these types feed the watch totals, calendars, busiest day, first video and persona;
    /// tracks, audiobooks and podcast episodes are split out separately.
    /// </summary>
    private static readonly ItemType[] VideoTypes =
    [ItemType.Movie, ItemType.Episode, ItemType.MusicVideo, ItemType.Video];

    public static void MapWrappedEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/wrapped", async (ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            // The handler relies on a profile claim being present; without one, .Value on the
            // empty Guid? throws.
            var profileId = AuthHelpers.ProfileId(principal)!.Value;
            // Only the start column is selected, since the list needs nothing but years.
            var starts = await Counted(db.Plays.AsNoTracking().Where(p => p.ProfileId == profileId))
                .Select(p => p.StartedAtUtc)
                .ToListAsync(ct);
            // Years come from local time, so a play stored late on 31 December UTC can count
            // toward the next local year; the newest year comes first.
            var years = starts.Select(s => s.ToLocalTime().Year).Distinct().OrderByDescending(y => y).ToList();
            // December opens this year's review; the first half of January
            // still offers last year's.
            var now = DateTime.Now;
            // On 3 December 2025 this gives 2025; on 10 January 2026 it gives 2025; on 20 January
            // 2026 it gives null.
            int? current = now.Month == 12 ? now.Year
                : now.Month == 1 && now.Day <= 15 ? now.Year - 1 : null;
            return Results.Ok(new { years, current });
        });

        api.MapGet("/wrapped/{year:int}", async (int year, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            // Years before 2000 or after the current one get a 404 without touching the database.
            if (year < 2000 || year > DateTime.Now.Year) return Results.NotFound();
            return Results.Ok(await BuildAsync(db, AuthHelpers.ProfileId(principal)!.Value, year, ct));
        });
    }

    // Counted plays: no extras or photos, and at least a minute or a finish.
    private static IQueryable<PlayRecord> Counted(IQueryable<PlayRecord> plays)
        => plays.Where(p => p.ItemType != ItemType.Extra
            && p.ItemType != ItemType.Photo
            && (p.WatchedSeconds >= MinimumSeconds || p.Completed));

    // Loads the profile's plays for the year, the catalogue entries they
    // and their shows point at, and every profile's total for the rank.
    public static async Task<WrappedReport> BuildAsync(MarqueeDb db, Guid profileId, int year, CancellationToken ct)
    {
        var from = new DateTime(year, 1, 1);
        // For the current year the window ends now; for past years it ends at the exclusive start
        // of the next year.
        var to = year >= DateTime.Now.Year ? DateTime.Now : new DateTime(year + 1, 1, 1);
        // Left unfiltered by profile so the same query serves both this profile's plays and the
        // household totals.
        var counted = Counted(db.Plays.AsNoTracking().Where(p =>
            p.StartedAtUtc >= from && p.StartedAtUtc < to));
        var plays = await counted.Where(p => p.ProfileId == profileId).ToListAsync(ct);

        // Item ids and show ids are merged and deduplicated, then split into groups of 500 so each
        // Contains query has a bounded list; 1,203 ids become queries of 500, 500 and 203.
        var batches = plays.Select(p => p.ItemId)
            .Concat(plays.Where(p => p.ShowId.HasValue).Select(p => p.ShowId!.Value))
            .Distinct()
            .Chunk(500);
        var items = new Dictionary<Guid, WrappedItem>();
        foreach (var batch in batches)
        {
            var rows = await db.Items.AsNoTracking().Where(m => batch.Contains(m.Id))
                .Select(m => new { m.Id, m.Poster, m.Genres })
                .ToListAsync(ct);
            // Ids with no catalogue row are simply absent, and LocalPoster then yields null for
            // them.
            foreach (var r in rows) items[r.Id] = new WrappedItem(r.Id, r.Poster, r.Genres);
        }

        // Summed per profile on the server over the same window and filter; profiles with no
        // counted plays get no entry.
        var household = (await counted
            .GroupBy(p => p.ProfileId)
            .Select(g => new { g.Key, Seconds = g.Sum(p => p.WatchedSeconds) })
            .ToListAsync(ct))
            .ToDictionary(e => e.Key, e => e.Seconds);

        return Build(year, plays, items, household, profileId);
    }

    // Pure: the plays and the catalogue in, the slides out.
    public static WrappedReport Build(
        int year,
        IReadOnlyList<PlayRecord> plays,
        IReadOnlyDictionary<Guid, WrappedItem> items,
        IReadOnlyDictionary<Guid, double> household,
        Guid profileId)
    {
        // All splits come from the same list; movies and episodes are subsets of videos, so their
        // time is also inside the video total.
        var videos = plays.Where(p => VideoTypes.Contains(p.ItemType)).ToList();
        var music = plays.Where(p => p.ItemType == ItemType.Track).ToList();
        var books = plays.Where(p => p.ItemType == ItemType.Audiobook).ToList();
        var podcasts = plays.Where(p => p.ItemType == ItemType.PodcastEpisode).ToList();
        var movies = videos.Where(p => p.ItemType == ItemType.Movie).ToList();
        var episodes = videos.Where(p => p.ItemType == ItemType.Episode).ToList();

        // Movies, tracks and books rank by item; series, artists and
        // podcasts by show.
        string? LocalPoster(Guid? id) => id != null && items.TryGetValue(id.Value, out var it) ? it.Poster : null;
        // Plays here is the number of counted plays of the item; the title comes from the first
        // play in the group.
        var topMovies = movies.GroupBy(p => p.ItemId)
            .Select(g => new WrappedTop(g.Key, g.First().Title, null, LocalPoster(g.Key),
                g.Count(), ToHours(g.Sum(p => p.WatchedSeconds))))
            .OrderByDescending(t => t.Plays).ThenByDescending(t => t.Hours).Take(5).ToList();
        // Keyed by ShowId, else show title, else episode title, cast to object so Guid and string
        // keys can share one grouping; Plays here counts distinct episodes, and ranking is by
        // hours first.
        var topSeries = episodes.GroupBy(p => (object?)p.ShowId ?? p.ShowTitle ?? p.Title)
            .Select(g => new WrappedTop(g.First().ShowId, g.First().ShowTitle ?? g.First().Title, null,
                LocalPoster(g.First().ShowId), g.Select(p => p.ItemId).Distinct().Count(),
                ToHours(g.Sum(p => p.WatchedSeconds))))
            .OrderByDescending(t => t.Hours).ThenByDescending(t => t.Plays).Take(5).ToList();
        // Artists ride into the poster slot the way shows already did.
        var topArtists = music.Where(p => p.ShowTitle != null).GroupBy(p => (object?)p.ShowId ?? p.ShowTitle)
            .Select(g => new WrappedTop(g.First().ShowId, g.First().ShowTitle, null,
                LocalPoster(g.First().ShowId), g.Count(), ToHours(g.Sum(p => p.WatchedSeconds))))
            .OrderByDescending(t => t.Plays).ThenByDescending(t => t.Hours).Take(5).ToList();
        // Songs carry the artist (ShowTitle) as their second line.
        var topSongs = music.GroupBy(p => p.ItemId)
            .Select(g => new WrappedTop(g.Key, g.First().Title, g.First().ShowTitle,
                LocalPoster(g.Key), g.Count(), ToHours(g.Sum(p => p.WatchedSeconds))))
            .OrderByDescending(t => t.Plays).ThenByDescending(t => t.Hours).Take(5).ToList();
        // Books rank by hours before plays, unlike songs.
        var topBooks = books.GroupBy(p => p.ItemId)
            .Select(g => new WrappedTop(g.Key, g.First().Title, g.First().ShowTitle,
                LocalPoster(g.Key), g.Count(), ToHours(g.Sum(p => p.WatchedSeconds))))
            .OrderByDescending(t => t.Hours).ThenByDescending(t => t.Plays).Take(5).ToList();
        // Shows ride into the poster slot, the way series already do.
        var topPodcasts = podcasts.GroupBy(p => (object?)p.ShowId ?? p.ShowTitle ?? p.Title)
            .Select(g => new WrappedTop(g.First().ShowId, g.First().ShowTitle ?? g.First().Title, null,
                LocalPoster(g.First().ShowId), g.Select(p => p.ItemId).Distinct().Count(),
                ToHours(g.Sum(p => p.WatchedSeconds))))
            .OrderByDescending(t => t.Hours).ThenByDescending(t => t.Plays).Take(5).ToList();

        // Case-insensitive, so "Drama" and "drama" add to one total.
        var genres = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in videos.Where(p => p.ItemType is ItemType.Movie or ItemType.Episode))
        {
            // Episodes take their genres from the show, movies from themselves; an episode without
            // a ShowId adds nothing.
            var key = p.ItemType == ItemType.Episode ? p.ShowId : p.ItemId;
            if (key == null) continue;
            // Each genre gets the play's full seconds, so an hour-long movie in two genres adds
            // 3600 to both, and genre totals can exceed the video total.
            foreach (var genre in items.GetValueOrDefault(key.Value)?.Genres ?? [])
                if (genres.ContainsKey(genre)) genres[genre] += p.WatchedSeconds;
                else genres[genre] = p.WatchedSeconds;
        }

        // Time of day, day of week, month, the night owl.
        DateTime Local(PlayRecord p) => p.StartedAtUtc.ToLocalTime();
        var byMonth = new double[12];
        var byDay = new double[7];
        var bands = new Dictionary<string, double> { ["morning"] = 0, ["afternoon"] = 0, ["evening"] = 0, ["night"] = 0 };
        foreach (var p in videos)
        {
            var when = Local(p);
            byMonth[when.Month - 1] += p.WatchedSeconds;
            // DayOfWeek has Sunday as 0, so Sunday maps to (0+6)%7 = 6 and Monday to 0.
            byDay[((int)when.DayOfWeek + 6) % 7] += p.WatchedSeconds; // monday first
            // Hours 23 and 0 to 5 fall into night; 18:00 is evening and 23:30 is night.
            var band = when.Hour is >= 6 and < 12 ? "morning"
                    : when.Hour is >= 12 and < 18 ? "afternoon"
                    : when.Hour is >= 18 and < 23 ? "evening" : "night";
            bands[band] += p.WatchedSeconds;
        }

        // Groups episodes by local date and show and counts distinct episodes. The largest count
        // wins, and on a tie the earliest date wins. The report keeps it only when it has at least
        // two episodes.
        var binge = episodes.GroupBy(p => (DateOnly.FromDateTime(Local(p)), (object?)p.ShowId ?? p.ShowTitle ?? ""))
            .Select(g => new WrappedBinge(g.Key.Item1, g.First().ShowId, g.First().ShowTitle ?? g.First().Title,
                LocalPoster(g.First().ShowId), g.Select(p => p.ItemId).Distinct().Count()))
            .OrderByDescending(b => b.Episodes).ThenBy(b => b.Date).FirstOrDefault();

        // The busiest day is the day with the most video hours, with the earliest date winning on
        // a tie; it is null when there are no videos.
        var busiest = videos.GroupBy(p => DateOnly.FromDateTime(Local(p)))
            .Select(g => new WrappedDay(g.Key, ToHours(g.Sum(p => p.WatchedSeconds))))
            .OrderByDescending(d => d.Hours).ThenBy(d => d.Date).FirstOrDefault();
        // For an episode, the show name becomes the title and the episode title the subtitle, and
        // the show's poster is preferred.
        var first = videos.OrderBy(p => p.StartedAtUtc).FirstOrDefault();
        var firstVideo = first is null ? null
            : new WrappedFirst(first.ItemId,
                first.ItemType == ItemType.Episode ? first.ShowTitle ?? first.Title : first.Title,
                first.ItemType == ItemType.Episode ? first.Title : null,
                LocalPoster(first.ShowId) ?? LocalPoster(first.ItemId), first.StartedAtUtc);

        // The headline total covers video only; music and spoken time are reported separately.
        var total = videos.Sum(p => p.WatchedSeconds);
        var musicSeconds = music.Sum(p => p.WatchedSeconds);
        var spokenAll = books.Sum(p => p.WatchedSeconds) + podcasts.Sum(p => p.WatchedSeconds);
        string persona = Persona(
            total, musicSeconds,
            movies.Sum(p => p.WatchedSeconds), episodes.Sum(p => p.WatchedSeconds),
            bands["night"], binge?.Episodes ?? 0, spokenAll);
        // The rank is one plus the number of profiles with strictly more seconds, so ties share a
        // place. With household {A:100, B:300, C:300}, B and C rank 1 and A ranks 3 of 3.
        WrappedRank? rank = null;
        // The household ranking: only when the household had anyone else in it.
        if (household.Count >= 2 && household.TryGetValue(profileId, out var mine))
            rank = new WrappedRank(household.Values.Count(v => v > mine) + 1, household.Count);

        // Music time is reported in minutes, because MinimumSeconds is 60. When there is no video
        // time, the peak month is 0 and the peak band defaults to "evening". Otherwise the first
        // month wins a tie.
        return new WrappedReport(
            year,
            plays.Count == 0,
            ToHours(total),
            videos.Select(p => DateOnly.FromDateTime(Local(p))).Distinct().Count(),
            movies.Select(p => p.ItemId).Distinct().Count(),
            episodes.Select(p => p.ItemId).Distinct().Count(),
            episodes.Select(p => (object?)p.ShowId ?? p.ShowTitle).Distinct().Count(),
            Math.Round(musicSeconds / MinimumSeconds),
            music.Select(p => p.ItemId).Distinct().Count(),
            music.Select(p => (object?)p.ShowId ?? p.ShowTitle)
                .Where(a => a != null).Distinct().Count(),
            topMovies,
            topSeries,
            genres.OrderByDescending(g => g.Value).Take(5)
                .Select(g => new WrappedCount(g.Key, ToHours(g.Value))).ToList(),
            topArtists,
            topSongs,
            byMonth.Select(ToHours).ToArray(),
            total > 0 ? Array.IndexOf(byMonth, byMonth.Max()) + 1 : 0,
            byDay.Select(ToHours).ToArray(),
            total > 0 ? bands.MaxBy(x => x.Value).Key : "evening",
            binge is { Episodes: >= 2 } ? binge : null,
            busiest,
            firstVideo,
            persona,
            rank,
            ToHours(spokenAll),
            books.Select(p => p.ItemId).Distinct().Count(),
            books.Where(p => p.Completed).Select(p => p.ItemId).Distinct().Count(),
            podcasts.Select(p => p.ItemId).Distinct().Count(),
            topBooks,
            topPodcasts);
    }

    // Listening first, then music, then the video personas.
    internal static string Persona(
        double video, double music, double movies, double episodes, double night, int bingeEpisodes,
        double listening = 0)
    {
        // The checks run in order. Take video 10h, music 2h, movies 2h, episodes 8h, night 1h and
        // a binge of 5. The night share is 0.1, which fails, but the episode share of 0.8 and 5
        // binge episodes give "binger".
        if (listening > video && listening > music && listening > 0) return "listener";
        if (music > video && music > 0) return "musicLover";
        // This also keeps the ratios below from dividing by zero.
        if (video <= 0) return "allRounder";
        if (night / video >= 0.35) return "nightOwl";
        if (episodes / video >= 0.7 && bingeEpisodes >= 4) return "binger";
        return movies / video >= 0.6 ? "filmBuff" : "allRounder";
    }

    /// <summary>
    /// Math.Round defaults to rounding half to even; 5400 seconds gives 1.5, and 100 seconds gives
    /// 0.0.
    /// </summary>
    internal static double ToHours(double seconds) => Math.Round(seconds / 3600.0, 1);
}
