/*
 * Serves a podcast page with one page of its episodes, and builds book summaries with total
 * durations and listening progress. EpisodePageAsync checks that the podcast is visible under the
 * caller's access claims. It then filters and pages the podcast's episodes newest first and merges
 * them with the podcast summary from PodcastsAsync and the episode data from EpisodesAsync.
 * BooksAsync loads the profile's progress for the given books and totals the file durations found
 * on each book's parts.
 */
using Marquee.Server.Data;
using Marquee.Server.Auth;
using Marquee.Server.Groups;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace Marquee.Server.Listen;

public static partial class ListenEndpoints
{
    public static async Task<IResult> EpisodePageAsync(
        Guid id,
        MarqueeDb db,
        ClaimsPrincipal principal,
        CancellationToken ct,
        string? filter,
        int? skip,
        int? take,
        PodcastService podcasts)
    {
        var access = AccessClaims.Access(principal);
        // Returns 404 when the item is missing, is not a Podcast, or is hidden by the caller's
        // access.
        var item = await Visible(db, access).FirstOrDefaultAsync(i => i.Id == id && i.Type == ItemType.Podcast, ct);
        if (item is null)
            return Results.NotFound();
        // The profile id must be present on the principal, because the null-forgiving Value throws
        // otherwise.
        var profileId = AuthHelpers.ProfileId(principal)!.Value;
        var query = Visible(db, access).Where(e => e.ParentId == id && e.Type == ItemType.PodcastEpisode);
        if (filter == "unplayed")
            query = query.Where(e => !db.Progress.Any(p => p.ProfileId == profileId && p.ItemId == e.Id && p.Watched));
        else if (filter == "downloaded")
            query = query.Where(e => db.Files.Any(f => f.ItemId == e.Id));
        // Total counts all filtered episodes before paging, so it can exceed the returned page.
        var total = await query.CountAsync(ct);
        var episodes = await query
            .OrderByDescending(e => e.TakenAtUtc)
            .Skip(Math.Max(0, skip ?? 0)).Take(Math.Clamp(take ?? 50, 1, 200))
            .ToListAsync(ct);
        var feed = await db.PodcastFeeds.AsNoTracking().FirstOrDefaultAsync(f => f.ItemId == id, ct);
        var isAdmin = principal.IsInRole("Admin");
        var dtos = await PodcastsAsync(db, profileId, db.Items.AsNoTracking().Where(i => i.Id == id), ct);
        return Results.Ok(new
        {
            Podcast = dtos[0],
            item.Overview,
            item.SourceUrl,
            item.Genres,
            item.LibraryId,
            Total = total,
            Episodes = await EpisodesAsync(db, profileId, podcasts, episodes, ct),
            Feed = feed is null || !isAdmin ? null : new { feed.FeedUrl, feed.AutoDownload, feed.KeepEpisodes, feed.LastCheckedAtUtc, feed.LastError }
        });
    }

    public static async Task<List<BookDto>> BooksAsync(MarqueeDb db, Guid profileId, List<MediaItem> books, CancellationToken ct)
    {
        var ids = books.Select(i => i.Id).ToList();
        var progress = await db.Progress.AsNoTracking().Where(p => p.ProfileId == profileId && ids.Contains(p.ItemId)).ToDictionaryAsync(p => p.ItemId, ct);
        var durations = new Dictionary<Guid, double>();
        // Ids are split into chunks of 900, so each query's Contains list holds at most 900 ids.
        foreach (var chunk in ids.Chunk(900))
        {
            // A book's files lie on its parts, so their durations are summed per book.
            var rows = await db.Items.AsNoTracking()
                .Where(p => p.ParentId != null && chunk.Contains(p.ParentId.Value) && p.Type == ItemType.BookPart)
                .Join(db.Files.AsNoTracking().Where(f => f.DurationSeconds > 0), p => p.Id, f => f.ItemId,
                    (p, f) => new { ItemId = p.ParentId!.Value, f.DurationSeconds }).ToListAsync(ct);
            foreach (var r in rows)
                durations[r.ItemId] = durations.GetValueOrDefault(r.ItemId) + r.DurationSeconds!.Value;
        }
        return books.Select(b =>
        {
            var p = progress.GetValueOrDefault(b.Id);
            return new BookDto(b.Id, b.Title, b.Artist ?? "", b.Studio ?? "", b.Year, b.Poster, b.Genres,
                durations.GetValueOrDefault(b.Id, (b.RuntimeMinutes ?? 0) * 60),
                p is { Watched: false } ? p.PositionSeconds : 0, p?.Watched ?? false, b.AddedAtUtc);
        }).ToList();
    }
}
