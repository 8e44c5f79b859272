/*
 * Returns a random, size-limited sample of one library's tracks, optionally filtered by artist and
 * by the parent item's genre.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Microsoft.EntityFrameworkCore;
namespace Marquee.Server.Music;
public static partial class MusicEndpoints
{
    public static async Task<IResult> Tracks(
        Guid libraryId, MarqueeDb db, string? genre,
        ClaimsPrincipal principal, CancellationToken ct, Guid? artistId = null, int? take = null)
    {
        var lib = await LibraryAsync(db, principal, libraryId, ct);
        // If the library lookup returns null, the request ends with 404 before any track query
        // runs.
        if (lib == null) return Results.NotFound();
        var q = Visible(db, AccessClaims.Access(principal))
            .Where(t => t.LibraryId == libraryId && t.Type == ItemType.Track);
        if (artistId != null) q = q.Where(t => t.ShowId == artistId);
        // Genre is matched on the track's parent item, not on the track.
        if (!string.IsNullOrWhiteSpace(genre)) q = q.Where(t =>
            db.Items.Any(al => al.Id == t.ParentId && al.Genres.Contains(genre)));
        // Random order gives a different sample each call; take defaults to 100 and is clamped, so
        // 0 becomes 1 and 900 becomes 500.
        return Results.Ok(await TracksAsync(db,
            q.OrderBy(_ => EF.Functions.Random()).Take(Math.Clamp(take ?? 100, 1, 500)), ct));
    }
}
