/*
 * Returns one page of a library's artists as JSON, after checking the library resolves for the
 * caller and filtering items by the caller's access.
 */
using System.Security.Claims;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Music;

public static partial class MusicEndpoints
{
    /// <summary>A library's artists, sorted and paged, each with its album
    /// count. Library access; not found if the library is not visible.</summary>
    public static async Task<IResult> Artists(Guid libraryId, MarqueeDb db, ClaimsPrincipal principal, CancellationToken ct, int? skip, int? take)
    {
        Library? library = await LibraryAsync(db, principal, libraryId, ct);
        if (library == null)
            return Results.NotFound();
        Access access = AccessClaims.Access(principal);
        // Ordering by SortTitle before Skip/Take keeps page boundaries consistent between
        // requests.
        IOrderedQueryable<MediaItem> query = Visible(db, access).Where(i => i.LibraryId == libraryId && i.Type == ItemType.Artist).OrderBy(i => i.SortTitle);
        // Counted before paging, so total covers every matching artist, not just this page.
        int total = await query.CountAsync(ct);
        // Negative skip becomes 0; take defaults to 120 and is clamped, so 0 gives 1 and 1000
        // gives 300.
        var artists = await query.Skip(Math.Max(0, skip ?? 0)).Take(Math.Clamp(take ?? 120, 1, 300)).Select(a => new
        {
            a.Id,
            a.Title,
            a.Poster,
            a.Backdrop,
            Albums = db.Items.Count(x => x.ParentId == a.Id && x.Type == ItemType.MusicAlbum)
        }).ToListAsync(ct);
        // The total lets clients compute how many pages remain.
        return Results.Ok(new
        {
            total,
            artists = artists.Select(a => new ArtistDto(a.Id, a.Title, a.Poster, a.Backdrop, a.Albums))
        });
    }
}
