/*
 * Lists visible audio items in one library whose genre text contains the given genre, newest year
 * first and then by sort title, limited to a clamped page size.
 */
using System.Security.Claims;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Music;

public static partial class MusicEndpoints
{
    public static async Task<IResult> GenreTracks(Guid libraryId, string genre, ClaimsPrincipal principal, MarqueeDb db, int? take, CancellationToken ct)
    {
        var access = Groups.AccessClaims.Access(principal);
        // When access is enforced, the library is looked up through the caller's claims; otherwise
        // it is looked up by key alone. A null result from either gives 404.
        var library = access.Enforced ? await Groups.AccessClaims.Library(db, principal, libraryId) : await db.Libraries.FindAsync(new object[] { libraryId }, ct);
        if (library is null) return Results.NotFound();
        var takeValue = Math.Clamp(take ?? 50, 1, 100);
        var tracks = await TracksAsync(db, Visible(db, access)
            .Where(t => t.LibraryId == libraryId && t.Type == (int)ItemType.Audio && t.Genres != null && t.Genres.Contains(genre))
            .OrderByDescending(t => t.Year)
            .ThenBy(t => t.SortTitle)
            .Take(takeValue), ct);
        return Results.Ok(tracks);
    }
}
