/*
 * Lists the tracks of an artist that the caller may see, sorted by newest year, then season,
 * episode and sort title, and returns 404 when the artist is missing or hidden.
 */
using System.Security.Claims;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Music;

public static partial class MusicEndpoints
{
    public static async Task<IResult> ArtistTracks(Guid id, ClaimsPrincipal principal, MarqueeDb db, int? take, CancellationToken ct)
    {
        var access = Groups.AccessClaims.Access(principal);
        var artist = await Visible(db, access).FirstOrDefaultAsync(i => i.Id == id && i.Type == ItemType.Artist, ct);
        if (artist is null) return Results.NotFound();
        // The page size defaults to 50 and is held to 1–100: null gives 50, 0 gives 1 and 500
        // gives 100.
        var takeValue = Math.Clamp(take ?? 50, 1, 100);
        var tracks = await TracksAsync(db, Visible(db, access)
            .Where(t => t.ShowId == id && t.Type == ItemType.Track)
            .OrderByDescending(t => t.Year)
            .ThenBy(t => t.SeasonNumber)
            .ThenBy(t => t.EpisodeNumber)
            .ThenBy(t => t.SortTitle)
            .Take(takeValue), ct);
        return Results.Ok(tracks);
    }
}
