using System.Security.Claims;
using Marquee.Server.Groups;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Listen;

public static partial class ListenEndpoints
{

    public static async Task<IResult> DeleteMedia(
        Guid id, bool? deleteFiles, MarqueeDb db, LocalArtwork artwork, CancellationToken ct)
    {
        var item = await db.Items.FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return Results.NotFound();
        if (ListenEpisode.Supports(item.Type))
        {
            var files = await db.Files
                .Where(f => f.ItemId == id).ToListAsync(ct);
            foreach (var f in files) await PodcastService.DeleteFileAsync(db, f, ct);
        }
        if (deleteFiles == true) MediaDelete.RemoveFiles(item);
        var userIds = await db.Users.AsNoTracking()
            .Select(u => u.Id).ToListAsync(ct);
        await MediaDelete.DeleteAsync(db, [id], userIds, ct);
        return Results.NoContent();
    }

    public static async Task<IResult> UploadArtwork(
        Guid id, HttpRequest request,
        MarqueeDb db, CancellationToken ct)
    {
        var item = await db.Items.FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return Results.NotFound();
        var (bytes, mime) = await LocalArtwork.ReadBodyAsync(request.Body, ct);
        // With no image bytes, the icon is resolved only when the item has no icon data of any
        // kind.
        if (bytes is not null)
        {
            await LocalArtwork.Replace(db, id, bytes, mime!, ct);
            await IconResolver.Resolve(db, item);
            item.IconMime = mime;
            item.EmbeddedIconHash = LocalArtwork.Hash(bytes);
        }
        else if (string.IsNullOrWhiteSpace(item.IconMime) &&
                 string.IsNullOrWhiteSpace(item.IconBlurHash) &&
                 item.IconDominantColor is null &&
                 item.IconFile is null && item.IconUrl is null)
            await IconResolver.Resolve(db, item);
        item.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }

    public static async Task<IResult> DeleteArtwork(
        Guid id, MarqueeDb db, CancellationToken ct)
    {
        if (!await db.Items.AnyAsync(i => i.Id == id, ct))
            return Results.NotFound();
        await LocalArtwork.Remove(db, id, ct);
        return Results.NoContent();
    }

    public static async Task<IResult> GetPodcasts(
        MarqueeDb db, ClaimsPrincipal principal,
        HttpContext http, CancellationToken ct)
    {
        // Ids are limited to the caller's content scope before the cache check, so the stamps
        // reflect only what this user can see.
        var ids = await ReadItemIds(db, ListenEpisode.PodcastTypes,
            Access.ForUser(principal).ContentScope(), ct);
        var r = await ResponseCache.ImageAware(ListenEpisode.ItemStamps(db, ids))
            .ToResult(http, ct);
        if (r is not null) return r;
        return Results.Ok(await ListenEpisode.PodcastDtos(db, ids, ct));
    }

    public static async Task<IResult> GetEpisodes(
        MarqueeDb db, ClaimsPrincipal principal,
        string? filter, int? skip, int? take,
        HttpContext http, CancellationToken ct)
    {
        var q = ListenEpisode.Apply(
            ListenEpisode.Scoped(db, Access.ForUser(principal)),
            filter);
        // Counted before ordering and paging, so X-Total-Count reports the whole filtered set
        // rather than the page size.
        var total = await q.CountAsync(ct);
        q = ListenEpisode.Ordered(q);
        // Null, zero or negative skip and take are ignored. For example, take=0 returns every
        // remaining episode.
        if (skip is > 0) q = q.Skip(skip.Value);
        if (take is > 0) q = q.Take(take.Value);
        var items = await q.ToListAsync(ct);
        // Cache stamps cover only the items on this page, so a cached result is valid per page. It
        // returns before the DTOs are built.
        var r = await ResponseCache.ImageAware(
                ListenEpisode.ItemStamps(db, [.. items.Select(i => i.Id)]))
            .ToResult(http, ct);
        if (r is not null) return r;
        var dtos = await ListenEpisode.EpisodeDtos(db, items, ct);
        http.Response.Headers["X-Total-Count"] =
            total.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return Results.Ok(dtos);
    }

    public static async Task<IResult> RefreshFeed(
        Guid id, MarqueeDb db, PodcastService podcasts, CancellationToken ct)
    {
        var item = await db.Items.FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null || !ListenEpisode.Supports(item.Type)) return Results.NotFound();
        var feed = await db.PodcastFeeds.FirstOrDefaultAsync(f => f.ItemId == id, ct);
        // A missing feed row and a null FeedUrl both give 400.
        if (feed?.FeedUrl is not { } url)
            return Results.BadRequest("Not a podcast feed");
        var target = id;
        // The request token is deliberately not passed, so the refresh keeps running after 202 is
        // returned and the client disconnects. Only the id and URL are captured.
        _ = Task.Run(() => podcasts.RefreshFeedAsync(target, url), CancellationToken.None);
        return Results.Accepted();
    }
}
