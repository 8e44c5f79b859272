using System.Net.Http.Headers;
using System.Security.Claims;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Media;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Listen;

public static partial class ListenEndpoints
{
    /// <summary>A book's <see cref="ItemType.BookPart">parts</see>.</summary>
    internal static async Task<List<PartRow>> PartsAsync(MarqueeDb db, Guid bookId, CancellationToken ct)
    {
        var parts = await db.Items.AsNoTracking()
            .Where(p => p.ParentId == bookId && p.Type == ItemType.BookPart)
            .Select(p => new
            {
                p.Id, p.Title,
                File = db.Files.AsNoTracking().Where(f => f.ItemId == p.Id)
                         .Select(f => new { f.Container, f.BitRate, f.DurationSeconds, f.Path }).FirstOrDefault(),
            }).ToListAsync(ct);

        var rows = new List<PartRow>(parts.Count);
        foreach (var p in parts)
        {
            // An empty title falls back to a name built from the file path. With no file, that
            // path is null.
            var title = string.IsNullOrEmpty(p.Title) ? PartTitle.From(p.File?.Path) : p.Title!;
            var f = p.File;
            // The client plays an m4b (or mp4) as one file, and a book part is otherwise stream-copied
            // into a fresh matroska file per part — copy-mode clipping seeks to the nearest keyframe,
            // so every seek freezes rebuilding a half-minute segment. Serving such a part from disk
            // lets the client's own player decode it and seek for free.
            var ext = p.File?.Path is { } path ? Path.GetExtension(path).ToLowerInvariant() : null;
            // `is` binds tighter than `&&`, so the extension list applies to ext alone. Because
            // `&&` short-circuits, the database check runs once per part, and only for a part with
            // a file in one of these containers.
            var direct = f is not null && ext is ".m4b" or ".m4a" or ".mp4"
                && await Selector.CanPlayDirectlyAsync(db, p.Id, "listen", ct);
            // A part with no file gets zero duration and bitrate, and no format or URL. Bitrate is
            // reported in thousands and only for mp4-family formats: 64000 gives 64.
            rows.Add(f is null
                ? new PartRow(p.Id, title, 0, 0, null, null, null)
                : new PartRow(p.Id, title, f.DurationSeconds ?? 0,
                              ListenFormat.From(f.Container).Containers.Contains("mp4") ? (f.BitRate ?? 0) / 1000 : 0,
                              ListenFormat.From(f.Container).Id,
                              direct ? "/api/v1/listen/parts/" + p.Id + "/media" : null,
                              direct && f.Container.Contains("avif") ? "avif" : null));
        }
        return rows;
    }

    private static async Task<List<BookDto>> BooksAsync(MarqueeDb db, Guid profileId, List<MediaItem> books, CancellationToken ct)
    {
        var ids = books.Select(b => b.Id).ToList();
        // ToDictionaryAsync throws on a repeated key, so a profile must hold at most one progress
        // row per item.
        var progress = await db.Progress.AsNoTracking().Where(p => p.ProfileId == profileId && ids.Contains(p.ItemId))
            .ToDictionaryAsync(p => p.ItemId, ct);
        // Parts hang off the book, so the shelf card's duration is a sum over them — one query for
        // the whole page rather than one per card.
        var byBook = await db.Items.AsNoTracking()
            .Where(p => p.ParentId != null && ids.Contains(p.ParentId.Value) && p.Type == ItemType.BookPart)
            .Select(p => new { p.Id, BookId = p.ParentId!.Value, DurationSeconds = db.Files.AsNoTracking().Where(f => f.ItemId == p.Id).Select(f => f.DurationSeconds).FirstOrDefault() })
            .ToListAsync(ct);

        return books.Select(b =>
        {
            progress.TryGetValue(b.Id, out var p);
            var parts = byBook.Where(x => x.BookId == b.Id).ToList();
            // Parts of 1800 and 1200 seconds give 3000. A book with no parts uses RuntimeMinutes ×
            // 60 instead.
            var duration = parts.Count > 0 ? parts.Sum(x => x.DurationSeconds ?? 0)
                                           : (b.RuntimeMinutes ?? 0) * 60d;
            // The author is Artists, then AlbumArtists, then empty. A finished book reports
            // position 0, so the card shows no resume point.
            return new BookDto(b.Id, b.Title,
                Str(b.Artists, "name") ?? Str(b.AlbumArtists, "name") ?? "", Str(b.ExtraPeople, "narrator") ?? "",
                b.ProductionYear, b.Poster, b.Genres, duration,
                p is { Watched: false } ? p.PositionSeconds : 0, p?.Watched == true, b.CreatedAtUtc);
        }).ToList();
    }

    private static async Task<List<PodcastDto>> PodcastsAsync(MarqueeDb db, Guid profileId, IQueryable<MediaItem> shows, CancellationToken ct)
    {
        var result = new List<PodcastDto>();
        foreach (var c in await shows.OrderBy(s => s.SortTitle ?? s.Title).ToListAsync(ct))
        {
            // One query per show, taking the first collection that relays it.
            var relay = await db.Collections.AsNoTracking().Where(rc => rc.RelayShowId == c.Id).Select(rc => new { rc.Id, rc.RelayUrl }).FirstOrDefaultAsync(ct);
            result.Add(new PodcastDto(c.Id, relay?.Id, c.Title, c.Author ?? c.ArtistName, c.Overview, c.Poster, relay?.RelayUrl));
        }
        return result;
    }

    // ---- progress -----------------------------------------------------------------------------

    /// <summary>
    /// Records a position (an audiobook part being read, or a podcast episode being played) — the
    /// film half of the same row, so Listen now and Continue watching read one number.
    /// </summary>
    internal static async Task SaveProgressAsync(MarqueeDb db, ClaimsPrincipal principal, MediaItem item, ProgressRequest req, HttpContext http, CancellationToken ct)
    {
        // This throws when the principal carries no profile, so callers must ensure one.
        var profileId = principal.ProfileId()!.Value;
        var row = await db.Progress.FirstOrDefaultAsync(p => p.ProfileId == profileId && p.ItemId == item.Id, ct);
        if (row is null)
        {
            row = new PlaybackProgress { ProfileId = profileId, ItemId = item.Id };
            db.Progress.Add(row);
        }
        // A negative position is stored as 0.
        row.PositionSeconds = Math.Max(0, req.PositionSeconds);
        // An omitted Watched keeps the stored value. A new row keeps the default.
        row.Watched = req.Watched ?? row.Watched;
        row.LastPlayedUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        // Invalidation follows the save, so anything it triggers reads the new position.
        ProgressPushFilter.Invalidate(http, ProfileIndex.For(principal));
    }

}
