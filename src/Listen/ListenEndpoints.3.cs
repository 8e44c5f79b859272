using System.Net.Http.Headers;
using System.Security.Claims;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Media;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Listen;

/// <summary>
/// Listen now — audiobooks and podcasts: a book's parts and running time, the shelf cards, the
/// podcast shows and episodes, saved positions, and relayed episode audio.
/// </summary>
public static partial class ListenEndpoints
{
    private static IQueryable<MediaItem> Visible(MarqueeDb db, Access access) =>
        AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, access);

    /// <summary>A string field of a JSON body, or <c>null</c> when absent or not a string.</summary>
    private static string? Str(System.Text.Json.JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// A library by id when it is an audiobook or podcast one the caller may see — nothing
    /// otherwise, so a video library's id answers like any other id that is not here.
    /// </summary>
    private static async Task<Library?> LibraryAsync(MarqueeDb db, ClaimsPrincipal principal, Guid libraryId, CancellationToken ct)
    {
        // The kind test runs in the query, so a video library's id comes back null just as an
        // unknown id does.
        var library = await db.Libraries.AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == libraryId
                && (l.Kind == LibraryKind.Audiobooks || l.Kind == LibraryKind.Podcasts), ct);
        // A library the caller may not see also gives null, so callers cannot tell forbidden from
        // missing.
        return library is not null && principal.Access().AllowsLibrary(library.Id) ? library : null;
    }

    // ---- queries ------------------------------------------------------------------------------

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

    /// <summary>
    /// Seconds: an audiobook's parts summed, otherwise the item's own file, falling back to its
    /// <c>RuntimeMinutes</c>.
    /// </summary>
    internal static async Task<double> DurationAsync(MarqueeDb db, MediaItem item, CancellationToken ct)
    {
        // The inner join skips parts without a file, and null durations count as 0. A book with no
        // part files sums to 0 here and does not fall back to RuntimeMinutes.
        if (item.Type == ItemType.Audiobook)
            return await db.Items.AsNoTracking()
                .Where(p => p.ParentId == item.Id && p.Type == ItemType.BookPart)
                .Join(db.Files.AsNoTracking(), p => p.Id, f => f.ItemId, (p, f) => f.DurationSeconds ?? 0)
                .SumAsync(ct);
        var seconds = await db.Files.AsNoTracking().Where(f => f.ItemId == item.Id).Select(f => f.DurationSeconds).FirstOrDefaultAsync(ct);
        // No file and no duration uses the runtime instead: 45 minutes gives 2700 seconds.
        return seconds ?? (item.RuntimeMinutes ?? 0) * 60d;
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

    private static async Task<List<EpisodeDto>> EpisodesAsync(MarqueeDb db, Guid profileId, PodcastService podcasts, List<MediaItem> episodes, CancellationToken ct)
    {
        var ids = episodes.Select(e => e.Id).ToList();
        // An episode without a parent maps to Guid.Empty, which finds no show, so its show title
        // is empty.
        var showIds = episodes.Select(e => e.ParentId ?? Guid.Empty).Distinct().ToList();
        var shows = await db.Items.AsNoTracking().Where(s => showIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Title, ct);
        var progress = await db.Progress.AsNoTracking().Where(p => p.ProfileId == profileId && ids.Contains(p.ItemId))
            .ToDictionaryAsync(p => p.ItemId, ct);
        // Keyed by item, so more than one file row for an episode throws.
        var files = await db.Files.AsNoTracking().Where(f => ids.Contains(f.ItemId))
            .ToDictionaryAsync(f => f.ItemId, f => f.DurationSeconds, ct);

        return episodes.Select(e =>
        {
            progress.TryGetValue(e.Id, out var p);
            // hasFile is true even when the file's duration is null. In that case the runtime, or
            // 0, stands in.
            var hasFile = files.TryGetValue(e.Id, out var duration);
            return new EpisodeDto(e.Id, e.ParentId ?? Guid.Empty, shows.GetValueOrDefault(e.ParentId ?? Guid.Empty) ?? ""
                , e.Title, e.Overview, e.TakenAtUtc,
                duration ?? e.RuntimeMinutes * 60d ?? 0, e.Poster,
                p is { Watched: false } ? p.PositionSeconds : 0, p?.Watched == true, hasFile, !hasFile && podcasts.IsQueued(e.Id));
        }).ToList();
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

    // ---- podcast audio ------------------------------------------------------------------------

    /// <summary>Relays an episode's audio from its remote URL, passing the client's range request through.</summary>
    private static async Task RelayAsync(IHttpClientFactory http, string url, HttpContext context, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The range is passed through as sent, so the remote host parses it.
        if (context.Request.Headers.Range.ToString() is { Length: > 0 } range)
            request.Headers.TryAddWithoutValidation("Range", range);

        try
        {
            // Only headers are awaited, so the episode streams rather than being buffered whole.
            using var response = await http.CreateClient("podcasts").SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // Every remote failure, a refused range included, reaches the client as 502.
            if (!response.IsSuccessStatusCode)
            {
                context.Response.StatusCode = StatusCodes.Status502BadGateway;
                return;
            }

            // This mirrors 200 or 206, and the Content-Range below describes a partial slice.
            context.Response.StatusCode = (int)response.StatusCode;
            var type = response.Content.Headers.ContentType?.MediaType;
            // Only audio types and octet-stream pass through. Anything else is sent as audio/mpeg.
            context.Response.ContentType = type is not null && (type.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) || type == "application/octet-stream")
                ? type : "audio/mpeg";
            if (response.Content.Headers.ContentLength is { } length) context.Response.ContentLength = length;
            if (response.Content.Headers.ContentRange is { } range2) context.Response.Headers.ContentRange = range2.ToString();
            context.Response.Headers.AcceptRanges = "bytes";
            context.Response.Headers.CacheControl = "no-store";

            await using var body = await response.Content.ReadAsStreamAsync(ct);
            // Once copying starts, the headers are sent, and a later failure can only cut the body
            // short.
            await body.CopyToAsync(context.Response.Body, ct);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or HttpRequestException)
        {
            // The client moved on (a seek opens a new range) or the host timed out — either way there
            // is nothing to say; the next request carries on.
            if (!context.Response.HasStarted)
                context.Response.StatusCode = StatusCodes.Status502BadGateway;
        }
    }

    /// <summary>One audiobook as the shelf and the player see it.</summary>
    public sealed record BookDto(Guid Id, string Title, string Author, string Narrator, int? Year, string? Poster,
        List<string> Genres, double Duration, double Position, bool Finished, DateTime AddedAtUtc);

    /// <summary>One part of a book — a track, a file, or a whole m4b.</summary>
    public sealed partial record PartDto(Guid Id, string Title, double Duration, double Offset, bool Direct);
}
