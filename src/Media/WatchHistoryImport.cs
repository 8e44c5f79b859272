/*
 * Loads every movie, show and episode in the library once and builds in-memory lookup dictionaries
 * from them. It then resolves each watch record that shows some playback to a library item. The
 * profile's progress rows for matched items are fetched in one query and kept as a cache, so a row
 * created for one record is reused by later records for the same item. Counts are tallied the same
 * way in dry run; only the row writes and the final save are skipped.
 */
namespace Marquee.Server.Media;

using Microsoft.EntityFrameworkCore;
using Marquee.Server.Data;

/// Maps watch history onto the library and writes it into playback progress. Match
/// is by TMDB id, then IMDB id, then normalised title+year, because sources
/// disagree on which is present.
public static class WatchHistoryImport
{
    public static async Task<HistoryImportResult> ApplyAsync(
        MarqueeDb db, Guid profileId, IEnumerable<WatchRecord> records,
        bool dryRun, string? device, CancellationToken ct)
    {
        var items = await db.Items.AsNoTracking()
            .Where(i => i.Type == ItemType.Movie || i.Type == ItemType.Show || i.Type == ItemType.Episode)
            .Select(i => new { i.Id, i.Type, i.Title, i.Year, i.TmdbId, i.TvdbId, i.ImdbId, i.ShowId, i.SeasonNumber, i.EpisodeNumber, i.EpisodeNumberEnd })
            .ToListAsync(ct);

        // When several movies share a key, GroupBy with First keeps the first one loaded, so
        // ToDictionary never throws on duplicates.
        var movieByTmdb = items.Where(i => i.Type == ItemType.Movie && i.TmdbId != null)
            .GroupBy(i => i.TmdbId!.Value).ToDictionary(g => g.Key, g => g.First().Id);
        var movieByImdb = items.Where(i => i.Type == ItemType.Movie && i.ImdbId != null)
            .GroupBy(i => i.ImdbId!).ToDictionary(g => g.Key, g => g.First().Id);
        var movieByTitle = items.Where(i => i.Type == ItemType.Movie)
            .GroupBy(i => TitleKey(i.Title, i.Year)).ToDictionary(g => g.Key, g => g.First().Id);
        var showByTmdb = items.Where(i => i.Type == ItemType.Show && i.TmdbId != null)
            .GroupBy(i => i.TmdbId!.Value).ToDictionary(g => g.Key, g => g.First().Id);
        var showByTvdb = items.Where(i => i.Type == ItemType.Show && i.TvdbId != null)
            .GroupBy(i => i.TvdbId!.Value).ToDictionary(g => g.Key, g => g.First().Id);
        var showByImdb = items.Where(i => i.Type == ItemType.Show && i.ImdbId != null)
            .GroupBy(i => i.ImdbId!).ToDictionary(g => g.Key, g => g.First().Id);
        // Show keys omit the year, so shows with the same normalised title collapse to whichever
        // loads first.
        var showByTitle = items.Where(i => i.Type == ItemType.Show)
            .GroupBy(i => TitleKey(i.Title)).ToDictionary(g => g.Key, g => g.First().Id);

        // Episodes match on series + season + number. A file can cover a range, so
        // index every number up to EpisodeNumberEnd too: a watch record for any
        // episode inside the range should still land on that file.
        var episodeBySeason = new Dictionary<(Guid Show, int Season, int Episode), Guid>();
        foreach (var i in items.Where(i => i.Type == ItemType.Episode && i.ShowId != null
                                           && i.SeasonNumber != null && i.EpisodeNumber != null))
        {
            var first = i.EpisodeNumber!.Value;
            var last = i.EpisodeNumberEnd ?? i.EpisodeNumber!.Value;
            // TryAdd keeps the first item that claims a number: a file covering episodes 3 to 5
            // indexes 3, 4 and 5, and a later file also covering 4 doesn't replace it.
            for (var n = first; n <= last; n++)
                episodeBySeason.TryAdd((i.ShowId!.Value, i.SeasonNumber!.Value, n), i.Id);
        }

        var matched = new List<(Guid ItemId, WatchRecord Record)>();
        var unmatchedTitles = new List<string>();
        // Records with no play flag, play count or position are dropped before matching, so they
        // aren't counted as unmatched either.
        foreach (var r in records.Where(r => r.Played || r.PlayCount > 0 || r.PositionSeconds > 0))
        {
            if (r.IsEpisode)
            {
                // Find the series first (TMDB, TVDB, IMDB, then title), then the episode.
                Guid? show = r.ShowTmdb is int st ? Lookup(showByTmdb, st) : null;
                if (show is null && r.ShowTvdb is int tv) show = Lookup(showByTvdb, tv);
                // Lookup returns null for a null key, so a missing IMDB id or title falls through
                // the ?? chain without extra checks.
                if (show is null) show = Lookup(showByImdb, r.ShowImdb)
                    ?? (r.ShowTitle is null ? null : Lookup(showByTitle, TitleKey(r.ShowTitle)));
                if (show is not null && r.Season is int s && r.Episode is int e
                    && episodeBySeason.TryGetValue((show.Value, s, e), out var epId))
                    matched.Add((epId, r));
                else unmatchedTitles.Add($"{r.ShowTitle} S{r.Season:00}E{r.Episode:00}");
                continue;
            }

            var id = (r.Tmdb is int t ? Lookup(movieByTmdb, t) : null)
                     ?? Lookup(movieByImdb, r.Imdb)
                     ?? Lookup(movieByTitle, TitleKey(r.Title, r.Year));
            if (id is null) unmatchedTitles.Add(r.Year is null ? r.Title! : $"{r.Title} ({r.Year})");
            else matched.Add((id.Value, r));
        }

        // Distinct because several records may map to the same item.
        var ids = matched.Select(f => f.ItemId).Distinct().ToList();
        var existing = await db.Progress
            .Where(p => p.ProfileId == profileId && ids.Contains(p.ItemId))
            .ToDictionaryAsync(p => p.ItemId, ct);

        var applied = 0; var inProgress = 0; var kept = 0;
        foreach (var (itemId, r) in matched)
        {
            // A record without a timestamp is treated as current, so an existing row outranks it
            // only if its timestamp lies in the future.
            var when = r.LastPlayedUtc ?? DateTime.UtcNow;
            existing.TryGetValue(itemId, out var p);

            // Newer progress wins. Never clobber something finished on the client
            // after the history was exported.
            if (p is not null && p.UpdatedAtUtc > when
                && (p.Watched || p.PositionSeconds > 0))
            { kept++; continue; }

            var watched = r.Played || r.PlayCount > 0;
            // The position is kept only below 90% of duration: for example, 5400 of 6000 seconds
            // is exactly 90%, so it becomes 0.
            var position = r.PositionSeconds > 0 && r.DurationSeconds > 0 && r.PositionSeconds < r.DurationSeconds * 0.9
                ? r.PositionSeconds : 0;

            // The first test holds when the row is already watched or the record isn't; with
            // positions within a second, a write would change nothing.
            if (p is not null && p.Watched == (watched || p.Watched)
                && Math.Abs(p.PositionSeconds - position) < 1)
            { kept++; continue; }

            // Only a watched record with no resume point counts as applied; everything else,
            // including a record whose position was zeroed, counts as in progress.
            if (watched && position == 0) applied++; else inProgress++;
            if (dryRun) continue;

            if (p is null)
            {
                p = new PlaybackProgress { ProfileId = profileId, ItemId = itemId };
                db.Progress.Add(p);
                existing[itemId] = p;
            }
            p.Watched = p.Watched || watched;
            // The play count never decreases, and a watched record with a count of 0 still raises
            // it to at least 1.
            p.PlayCount = Math.Max(p.PlayCount, Math.Max(r.PlayCount, watched ? 1 : 0));
            // The position is overwritten rather than maxed, so a finished record resets an older
            // resume point to 0.
            p.PositionSeconds = position;
            if (r.DurationSeconds > 0) p.DurationSeconds = r.DurationSeconds;
            p.UpdatedAtUtc = when;
            p.Device = device;
            p.HiddenFromContinue = false;
        }

        if (!dryRun) await db.SaveChangesAsync(ct);

        // The count includes every unmatched record, duplicates included, while the list is
        // deduplicated and capped at 100.
        return new HistoryImportResult(applied, inProgress, kept,
            unmatchedTitles.Count, unmatchedTitles.Distinct().Take(100).ToList());
    }

    /// <summary>
    /// A null year leaves the part after the pipe empty, so a record without a year only matches
    /// movies whose Year is also null.
    /// </summary>
    internal static string TitleKey(string? title, int? year = null)
        => $"{FilenameParser.SortTitle(title!).ToLowerInvariant()}|{year}";

    /// <summary>
    /// A null key returns null instead of throwing.
    /// </summary>
    internal static Guid? Lookup<TKey>(Dictionary<TKey, Guid> map, TKey? key) where TKey : notnull
        => key is not null && map.TryGetValue(key, out var v) ? v : null;
}
