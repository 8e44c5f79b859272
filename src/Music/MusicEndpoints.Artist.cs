/*
 * Builds an artist page with the artist, its albums (newest year first), up to ten top tracks and
 * a visible track count. Every read goes through Visible with the caller's access claims, and a
 * missing or hidden artist gives 404.
 */
using System.Security.Claims;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Music;

public static partial class MusicEndpoints
{
    public static async Task<IResult> Artist(Guid id, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct)
    {
        var access = Groups.AccessClaims.Access(principal);
        // Matching on Type as well as Id makes an album or track id answer 404.
        var artist = await Visible(db, access).FirstOrDefaultAsync(i => i.Id == id && i.Type == ItemType.Artist, ct);
        if (artist is null) return Results.NotFound();

        var albums = await Visible(db, access)
            .Where(a => a.ParentId == id && a.Type == ItemType.MusicAlbum)
            .OrderByDescending(a => a.Year)
            .ThenBy(a => a.SortTitle)
            .ToListAsync(ct);

        // Plays are counted per track under this artist for all users, without the visibility
        // filter, and only the ten highest counts are kept.
        var playCounts = await db.Plays.AsNoTracking()
            .Where(p => p.ShowId == id && p.ItemType == ItemType.Track)
            .GroupBy(p => p.ItemId)
            .Select(g => new { ItemId = g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count)
            .Take(10)
            .ToListAsync(ct);
        var popular = playCounts.Select(c => c.ItemId).ToList();
        // Loading through Visible drops popular tracks the caller may not see, so fewer than ten
        // can come back.
        var tracks = await TracksAsync(db, Visible(db, access).Where(t => popular.Contains(t.Id)), ct);
        // Puts the tracks back in play-count order, since the Contains query returns rows in no
        // set order.
        var topTracks = tracks.OrderBy(t => popular.IndexOf(t.Id)).ToList();

        // Tops the list up to five, skipping tracks already listed; for example, 2 popular tracks
        // lead to Take(3).
        if (topTracks.Count < 5)
        {
            var fallback = await TracksAsync(db, Visible(db, access)
                .Where(t => t.ShowId == id && t.Type == ItemType.Track && !popular.Contains(t.Id))
                .OrderByDescending(t => t.Year)
                .ThenBy(t => t.SeasonNumber)
                .ThenBy(t => t.EpisodeNumber)
                .Take(5 - topTracks.Count), ct);
            topTracks.AddRange(fallback);
        }

        var dto = new ArtistDto(artist.Id, artist.Title, artist.Poster, artist.Backdrop, albums.Count);
        var libraryId = artist.LibraryId;
        var albumDtos = albums.Select(Album);
        return Results.Ok(new
        {
            artist = dto,
            libraryId,
            albums = albumDtos,
            topTracks,
            trackCount = await Visible(db, access).CountAsync(t => t.ShowId == id && t.Type == ItemType.Track, ct)
        });
    }
}
