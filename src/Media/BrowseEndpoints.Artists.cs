/*
 * Lists the artists of one library's music videos that the caller may see, with a video count and
 * a poster for each. The age filter uses the caller's access claims and runs before grouping.
 */
using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>Browse-self API: libraries → items → item detail.</summary>
public static partial class BrowseEndpoints
{
    /// <summary>
    /// The route id is matched against LibraryId, not an item id. The query drops null artists
    /// before grouping by artist and uses the greatest Poster value in each group. It returns at
    /// most 60 artists, sorted by count descending with ties broken alphabetically.
    /// </summary>
    [HttpGet("/internal/browse/items/{id:guid}/artists"), Authorize]
    public static async Task<IResult> Artists(Guid id, MarqueeDb db,
        ClaimsPrincipal principal, CancellationToken ct) =>
        Results.Ok(await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, AccessClaims.Access(principal))
            .Where(i => i.LibraryId == id && i.Type == ItemType.MusicVideo
                && i.Artist != null)
            .GroupBy(i => i.Artist!)
            .Select(g => new {
                artist = g.Key,
                count = g.Count(),
                poster = g.Max(i => i.Poster)})
            .OrderByDescending(x => x.count).ThenBy(x => x.artist)
            .Take(60)
            .ToListAsync(ct));
}
