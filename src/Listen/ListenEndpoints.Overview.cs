/*
 * Builds the home-screen summary for one library and returns 404 when the caller's library lookup
 * yields nothing. Audiobook libraries get a total, in-progress and recently updated books, and the
 * top artists. Every other library kind is treated as podcasts and gets its channels plus
 * in-progress and recent episodes. Both branches filter items through the caller's access claims
 * before joining them with this profile's progress rows.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Http.Features;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Listen;

public static partial class ListenEndpoints
{
    static async Task<IResult> Overview(Guid libraryId, System.Security.Claims.ClaimsPrincipal principal, MarqueeDb db, PodcastService podcasts, CancellationToken ct)
    {
        Library? library = await LibraryAsync(db, principal, libraryId, ct);
        if (library is null)
        {
            return Results.NotFound();
        }
        // The ! assumes the principal carries a profile id; if it is null, .Value throws.
        Guid profileId = AuthHelpers.ProfileId(principal)!.Value;
        var access = AccessClaims.Access(principal);
        if (library.Kind == LibraryKind.Audiobooks)
        {
            var items = Visible(db, access).Where(i => i.LibraryId == libraryId && i.Type == ItemType.Audiobook);
            // In progress means started but not marked watched. The join keeps only progress on
            // visible audiobooks in this library, newest update first, capped at 18.
            var inProgress = await db.Progress.AsNoTracking().Where(p => p.ProfileId == profileId && !p.Watched && p.PositionSeconds > 0)
                .Join(items, p => p.ItemId, b => b.Id, (p, b) => new { b, p.UpdatedAtUtc })
                .OrderByDescending(x => x.UpdatedAtUtc).Take(18).Select(x => x.b).ToListAsync(ct);
            // A book that gained an episode yesterday ranks above one added last week, even if the
            // first book was added long ago.
            var recent = await items.OrderByDescending(b => b.LastEpisodeAddedAtUtc ?? b.AddedAtUtc).Take(24).ToListAsync(ct);
            // Ties in book count are ordered by name, so the top-40 cut is stable.
            var artists = await items.Where(b => b.Artist != null).GroupBy(b => b.Artist!)
                .Select(g => new { Name = g.Key, Books = g.Count() }).OrderByDescending(a => a.Books).ThenBy(a => a.Name).Take(40).ToListAsync(ct);
            int total = await items.CountAsync(ct);
            return Results.Ok(new
            {
                Kind = "Audiobooks",
                Total = total,
                InProgress = await BooksAsync(db, profileId, inProgress, ct),
                Recent = await BooksAsync(db, profileId, recent, ct),
                Artists = artists,
            });
        }
        else
        {
            var channels = Visible(db, access).Where(i => i.LibraryId == libraryId && i.Type == ItemType.Podcast);
            var episodes = Visible(db, access).Where(i => i.LibraryId == libraryId && i.Type == ItemType.PodcastEpisode);
            var inProgress = await db.Progress.AsNoTracking().Where(p => p.ProfileId == profileId && !p.Watched && p.PositionSeconds > 0)
                .Join(episodes, p => p.ItemId, e => e.Id, (p, e) => new { e, p.UpdatedAtUtc })
                .OrderByDescending(x => x.UpdatedAtUtc).Take(12).Select(x => x.e).ToListAsync(ct);
            var recent = await episodes.OrderByDescending(e => e.TakenAtUtc).Take(20).ToListAsync(ct);
            // Channels are not capped; every visible one is returned in sort-title order.
            var shows = await PodcastsAsync(db, profileId, channels.OrderBy(s => s.SortTitle), ct);
            var inProgressEps = await EpisodesAsync(db, profileId, podcasts, inProgress, ct);
            var recentEps = await EpisodesAsync(db, profileId, podcasts, recent, ct);
            return Results.Ok(new { Kind = "Podcasts", Podcasts = shows, InProgress = inProgressEps, Recent = recentEps });
        }
    }
}
