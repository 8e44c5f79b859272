/*
 * Builds the Continue row for one profile from its playback progress, in two passes that feed one
 * shared candidate list. The first pass walks the newest progress rows the user may see and adds
 * in-progress podcasts, movies and episodes, or the next unwatched episode of a show just
 * finished. The second pass looks for shows with newly added episodes that the first pass did not
 * already cover. Candidates are then sorted by time, cut to the configured size and turned into
 * cards, with a new-arrival label where one applies.
 */
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

public static partial class BrowseEndpoints
{
    /// <summary>The Continue row: items in progress, the next episode of shows
    /// being followed, and newly arrived episodes of shows watched before.</summary>
    internal static async Task<List<Card>> ContinueWatchingAsync(MarqueeDb db, Guid userId, Access access,
        List<Guid> libraries, HomeScreenSettings options, CancellationToken ct)
    {
        // A ContinueDays of zero or less removes the time limit; for example, 14 keeps progress
        // updated in the last 14 days.
        var since = options.ContinueDays <= 0 ? DateTime.MinValue
            : DateTime.UtcNow.AddDays(-options.ContinueDays);

        // Recent progress, joined to the item it belongs to so access can
        // be checked in the same query. The Take is generous enough that
        // filtering down to items the user can see still yields a full row.
        var recent = await db.Progress.AsNoTracking()
            .Where(p => p.ProfileId == userId && p.UpdatedAtUtc >= since)
            .OrderByDescending(p => p.UpdatedAtUtc).Take(Math.Max(60, options.ContinueItems * 3))
            .Join(AgeFilter.AllowedFor(db.Items, db, access), p => p.ItemId, i => i.Id, (p, i) => new { p, i })
            .Where(x => libraries.Contains(x.i.LibraryId)).ToListAsync(ct);

        // Each candidate carries its item, the time it sorts by and an optional label for new
        // arrivals.
        var labels = new List<(MediaItem E, DateTime Time, string? Label)>();
        // Because rows arrive newest first, only the latest progress row of each show is looked
        // at, and older rows for that show are skipped.
        var shows = new HashSet<Guid>();           // shows already represented in the list
        var hidden = new HashSet<Guid>();          // shows hidden from Continue
        foreach (var x in recent)
        {
            // Book parts are left out of this row.
            if (x.i.Type == ItemType.BookPart) continue;
            if (x.i.Type == ItemType.PodcastEpisode)
            {
                // Podcast episodes need at least a minute played and must be neither finished nor
                // hidden.
                if (x.p.PositionSeconds >= 60 && !x.p.Watched && !x.p.HiddenFromContinue)
                    labels.Add((x.i, x.p.UpdatedAtUtc, null));
                continue;
            }
            if (x.i.ShowId is { } show)
            {
                if (!shows.Add(show)) continue;
                // A hidden show is still recorded in shows, so its older rows are skipped here as
                // well.
                if (x.p.HiddenFromContinue) { hidden.Add(show); continue; }
                // The position check comes before the Watched flag, so an episode with a minute or
                // more played is offered again as is.
                if (x.p.PositionSeconds >= 60)      // partially watched: keep watching
                    labels.Add((x.i, x.p.UpdatedAtUtc, null));
                else if (x.p.Watched)
                {
                    var next = await NextEpisodeAsync(db, x.i, ct);
                    // The follow-on episode is offered only if this profile has not already
                    // finished it.
                    var played = next is not null && await db.Progress.AnyAsync(p =>
                        p.ProfileId == userId && p.ItemId == next.Id && p.Watched, ct);
                    if (!played && next is not null)
                    {
                        // A new arrival sorts by the time it was added and gets a label. Otherwise
                        // it sorts by when the previous episode was last played.
                        var newEpisode = IsNewArrival(x.i, next, x.p.UpdatedAtUtc);
                        labels.Add((next, newEpisode ? next.AddedAtUtc : x.p.UpdatedAtUtc,
                            newEpisode ? UpNextLabel(x.i, next) : null));
                    }
                }
                continue;
            }

            // Movies and loose items.
            if (x.p.PositionSeconds >= 60 && !x.p.HiddenFromContinue)
                labels.Add((x.i, x.p.UpdatedAtUtc, null));
        }

        // Shows hidden from Continue are left out of this exclusion list, so the second pass can
        // bring them back when a new episode arrives.
        var handled = shows.Except(hidden).ToList();

        // Shows with a recently added episode that were watched before and
        // aren't already represented above.
        var newSince = options.ContinueDays <= 0 ? DateTime.UtcNow.AddDays(-365) : since;
        // With no time limit set, new arrivals are still limited to the last 365 days. At most 40
        // shows are checked, newest additions first.
        var newShows = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, access)
            .Where(s => s.Type == ItemType.Show && libraries.Contains(s.LibraryId)
                && s.LastEpisodeAddedAtUtc >= newSince && !handled.Contains(s.Id))
            .Where(s => db.Progress.Any(p => p.ProfileId == userId && p.Watched
                && db.Items.Any(e => e.Id == p.ItemId && e.ShowId == s.Id)))
            .OrderByDescending(s => s.LastEpisodeAddedAtUtc).Take(40).Select(s => s.Id).ToListAsync(ct);
        foreach (var showId in newShows)
        {
            var watched = db.Progress.AsNoTracking().Where(p => p.ProfileId == userId)
                .Join(db.Items.Where(e => e.ShowId == showId && e.Type == ItemType.Episode),
                    p => p.ItemId, e => e.Id, (p, e) => new { p, e });
            // Any episode progress row counts here, finished or not, and the result is null when
            // there are none.
            var lastWatchedAt = await watched.MaxAsync(x => (DateTime?)x.p.UpdatedAtUtc, ct);
            // Season 0 is skipped. A multi-episode entry ranks by its last episode number, so
            // E3–E4 counts as 4.
            var latestWatched = await watched.Where(x => x.p.Watched && x.e.SeasonNumber > 0)
                .OrderByDescending(x => x.e.SeasonNumber).ThenByDescending(x => x.e.EpisodeNumberEnd ?? x.e.EpisodeNumber)
                .Select(x => x.e).FirstOrDefaultAsync(ct);
            if (latestWatched is null || lastWatchedAt is null) continue;
            var next = await NextEpisodeAsync(db, latestWatched, ct);
            // Unlike the first pass, any started progress on the next episode also keeps it out.
            if (next is not null && IsNewArrival(latestWatched, next, lastWatchedAt.Value)
                && !await db.Progress.AnyAsync(p =>
                    p.ProfileId == userId && p.ItemId == next.Id && (p.Watched || p.PositionSeconds > 0), ct))
                labels.Add((next, next.AddedAtUtc, UpNextLabel(latestWatched, next)));
        }

        // The sort mixes progress times with added-at times, so a fresh arrival can rank above
        // older viewing.
        labels = labels.OrderByDescending(l => l.Time).Take(options.ContinueItems).ToList();
        var labelOf = labels.Where(l => l.Label is not null).ToDictionary(l => l.E.Id, l => l.Label!);
        var cards = await ToCardsAsync(db, userId, labels.Select(l => l.E).ToList(), ct, false);
        // The new-arrival label is applied only to cards that do not already carry an UpNext
        // value.
        return cards
            .Select(c => labelOf.TryGetValue(c.Id, out var label) && c.UpNext is null ? c with { UpNext = label } : c)
            .ToList();
    }
}
