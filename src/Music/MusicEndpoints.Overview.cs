/*
 * Builds the music library home payload for the signed-in profile. After confirming the library
 * resolves, it limits every album, artist and track query to items visible under the caller's
 * access, then combines newest albums, the albums this profile played most recently, item counts
 * and the most common album genres into one anonymous object.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;

namespace Marquee.Server.Music;

public static partial class MusicEndpoints
{
    /// <summary>The music library home: recent and recently played albums, counts and genres.</summary>
    public static async Task<IResult> Overview(Guid libraryId, MarqueeDb db, ClaimsPrincipal principal, CancellationToken ct)
    {
        {
            var library = await LibraryAsync(db, principal, libraryId, ct);
            if (library is null) return Results.NotFound();
            var access = principal.Access();
            // Assumes the principal carries a profile id; calling Value on a null Guid? throws
            // InvalidOperationException.
            Guid profileId = principal.ProfileId()!.Value;
            var items = Visible(db, access).Where(i => i.LibraryId == libraryId && i.Type == ItemType.MusicAlbum);

            // Newest albums first, by the time their latest track arrived.
            var recent = await items
                .OrderByDescending(a => a.LastEpisodeAddedAtUtc ?? a.AddedAtUtc)
                .Take(18).ToListAsync(ct);

            // Albums this profile played most recently, via their tracks.
            var history = await db.Plays.AsNoTracking()
                .Where(p => p.ProfileId == profileId && p.LibraryId == libraryId && p.ItemType == ItemType.Track)
                .Join(db.Items.AsNoTracking(), p => p.ItemId, t => t.Id, (p, t) => new { t.ParentId, p.LastSeenUtc })
                .Where(x => x.ParentId != null)
                .GroupBy(x => x.ParentId)
                .Select(g => new { Id = g.Key!.Value, Last = g.Max(x => x.LastSeenUtc) })
                .OrderByDescending(x => x.Last).Take(18).ToListAsync(ct);
            var ids = history.Select(p => p.Id).ToList();
            // Dropping played albums the caller cannot see means RecentlyPlayed can hold fewer
            // than 18 entries.
            var visiblePlayed = await items.Where(a => ids.Contains(a.Id)).ToListAsync(ct);
            // The filtered query loses the play-history order, so results are re-sorted by
            // position in ids: with ids [B, A] and a fetch returning [A, B], B gets index 0 and
            // comes first.
            var albumsPlayed = visiblePlayed.OrderBy(a => ids.IndexOf(a.Id)).ToList();

            var total = await items.CountAsync(ct);
            // Artists and tracks are counted from Visible directly, because items is already
            // narrowed to albums.
            var artistCount = await Visible(db, access).CountAsync(i => i.LibraryId == libraryId && i.Type == ItemType.Artist, ct);
            var trackCount = await Visible(db, access).CountAsync(i => i.LibraryId == libraryId && i.Type == ItemType.Track, ct);
            var recentAlbums = recent.Select(Album);
            var playedAlbums = albumsPlayed.Select(Album);
            // Genres are flattened and grouped case-insensitively, then ranked by how many albums
            // carry each: "Jazz", "jazz", "Rock" counts Jazz twice, keyed by the first spelling
            // seen.
            var genres = await items.Select(a => a.Genres).ToListAsync(ct);
            return Results.Ok(new
            {
                Total = total, ArtistTotal = artistCount, TrackTotal = trackCount,
                RecentlyAdded = recentAlbums, RecentlyPlayed = playedAlbums,
                Genres = genres.SelectMany(g => g).GroupBy(g => g, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).Take(24).Select(g => g.Key),
            });
        }
    }
}
