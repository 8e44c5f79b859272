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
    public sealed record PartDto(Guid Id, string Title, double Duration, double Offset, bool Direct);
}
