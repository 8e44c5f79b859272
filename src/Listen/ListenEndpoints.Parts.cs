using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Marquee.Server.Data;

namespace Marquee.Server.Listen;

/// <summary>
/// The <c>listen</c> REST surface: audiobook titles with their summed
/// durations and resume progress, a book's parts in order, and podcast
/// shows with their episode counts.
/// </summary>
public static partial class ListenEndpoints
{
    /// <summary>
    /// The book's parts ordered by track number. Each part keeps its
    /// duration, whether it plays directly, its chapter data, plus
    /// <c>offset</c> — its start within the whole work — so jumping is
    /// just arithmetic.
    /// </summary>
    static async Task<List<PartRow>> PartsAsync(MarqueeDb db, Guid bookId, CancellationToken ct)
    {
        // The inner join drops parts that have no file, so they get no row and add nothing to
        // later offsets.
        var parts = await db.Items.AsNoTracking()
            .Where(p => p.ParentId == bookId && p.Type == ItemType.BookPart)
            .Join(db.Files.AsNoTracking(), p => p.Id, f => f.ItemId,
                (p, f) => new { p.Id, p.Title, p.EpisodeNumber, File = f })
            .OrderBy(x => x.EpisodeNumber)
            .ToListAsync(ct);
        var rows = new List<PartRow>(parts.Count);
        double offset = 0;
        foreach (var part in parts)
        {
            // A part with no known duration adds zero, so the next part starts at the same offset.
            double seconds = part.File.DurationSeconds ?? 0;
            rows.Add(new PartRow(
                new PartDto(part.Id, part.Title, seconds, offset, Music.MusicEndpoints.PlaysDirectly(part.File)),
                part.File.ChaptersJson));
            // Each offset is the sum of all earlier parts' durations, e.g. parts of 600 s and 900
            // s start at 0 and 600.
            offset += seconds;
        }
        return rows;
    }
}
