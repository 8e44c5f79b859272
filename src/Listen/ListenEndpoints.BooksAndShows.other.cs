using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Library;
using Marquee.Server.Metadata;

namespace Marquee.Server.Listen;

public static partial class ListenEndpoints
{
    /// <summary>
    /// Book titles as list rows: duration = summed part durations,
    /// progress = the profile's resume fraction.
    /// </summary>
    static async Task<List<BookDto>> Books(Guid profileId, List<MediaItem> books, MarqueeDb db, CancellationToken ct)
    {
        var ids = books.Select(b => b.Id).ToList();
        // ToDictionaryAsync throws if a profile has more than one progress row for the same item.
        var progress = await db.Progress.AsNoTracking()
            .Where(p => p.ProfileId == profileId && ids.Contains(p.ItemId))
            .ToDictionaryAsync(p => p.ItemId, ct);
        // Only book parts with a file carry duration; a part without a
        // known duration counts as zero.
        var durations = await db.Items.AsNoTracking()
            .Where(p => p.ParentId != null && ids.Contains(p.ParentId.Value) && p.Type == ItemType.BookPart)
            .Join(db.Files.AsNoTracking(), p => p.Id, f => f.ItemId,
                (p, f) => new { ParentId = p.ParentId, f.DurationSeconds })
            .GroupBy(x => x.ParentId!.Value)
            .Select(g => new { g.Key, Seconds = g.Sum(x => x.DurationSeconds ?? 0) })
            .ToDictionaryAsync(x => x.Key, x => x.Seconds, ct);
        // A book with no timed parts reports zero duration, and a book with no progress row
        // reports zero progress.
        return books.Select(b => new BookDto(
            b.Id, b.Title, b.Author, b.Narrator, b.Year, b.Series, b.SeriesIndex,
            b.Synopsis, b.Genres, b.Runtime, b.CoverId,
            durations.GetValueOrDefault(b.Id),
            progress.GetValueOrDefault(b.Id)?.Fraction ?? 0)).ToList();
    }


    /// <summary>Shows as list rows with their episode and unplayed counts.</summary>
    static async Task<List<PodcastDto>> Shows(MarqueeDb db, Guid profileId, IQueryable<MediaItem> shows, CancellationToken ct)
    {
        // Both counts run as subqueries inside the same database query, not per show.
        var rows = await shows
            .Select(s => new
            {
                s.Id, s.Title, s.Author, s.Lifecycle, s.LastRefreshedAtUtc,
                Episodes = db.Items.Count(e => e.ParentId == s.Id && e.Type == ItemType.Episode),
                Unplayed = db.Items.Count(e => e.ParentId == s.Id && e.Type == ItemType.Episode
                                               && !db.HistoryEvents.Any(h => h.ProfileId == profileId && h.ItemId == e.Id)),
            })
            .ToListAsync(ct);
        return rows.Select(s => new PodcastDto(s.Id, s.Title, s.Author, s.Lifecycle == ItemLifecycle.Active,
            $"/api/items/{s.Id}/cover", s.Episodes, s.Unplayed, s.LastRefreshedAtUtc)).ToList();
    }
}
