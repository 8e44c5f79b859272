/*
 * Searches music items the caller may see, running three LIKE queries for artists, albums and
 * tracks, each sorted by sort title and capped at 12, 24 and 30 rows. Artists also carry a count
 * of their child albums, while albums and tracks are shaped by Album and TracksAsync.
 */
using System.Security.Claims;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Music;

public static partial class MusicEndpoints
{
  public static async Task<IResult> Search(
    MarqueeDb db,
    string q,
    ClaimsPrincipal principal,
    CancellationToken ct)
  {
    // A null query becomes empty, so missing input falls through to the empty response below.
    q = (q ?? "").Trim();
    // A one-character query such as "a" gets three empty lists rather than matching nearly
    // everything.
    if (q.Length < 2)
      return Results.Ok(new { artists = Array.Empty<ArtistDto>(), albums = Array.Empty<AlbumDto>(), tracks = Array.Empty<TrackDto>() });

    // Escape LIKE wildcards so user input doesn't get weird.
    var pattern = "%" + q.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
    // Read once and reused by all three Visible queries.
    var access = AccessClaims.Access(principal);

    // Artists from existing Artist rows whose name matches.
    var artists = await Visible(db, access)
      .Where(i => i.Type == ItemType.Artist && EF.Functions.Like(i.Title, pattern, "\\"))
      .OrderBy(i => i.SortTitle)
      .Take(12)
      .Select(a => new ArtistDto(
        a.Id,
        a.Title,
        a.Poster,
        a.Backdrop,
        db.Items.Count(x => x.ParentId == a.Id && x.Type == ItemType.MusicAlbum)))
      .ToListAsync(ct);

    // Albums whose title matches.
    var albums = await Visible(db, access)
      .Where(i => i.Type == ItemType.MusicAlbum && EF.Functions.Like(i.Title, pattern, "\\"))
      .OrderBy(i => i.SortTitle)
      .Take(24)
      .ToListAsync(ct);

    // Tracks whose title matches.
    var tracks = await TracksAsync(db, Visible(db, access)
      .Where(i => i.Type == ItemType.Track && EF.Functions.Like(i.Title, pattern, "\\"))
      .OrderBy(i => i.SortTitle)
      .Take(30), ct);

    // Album runs in memory here, since albums were loaded as entities.
    return Results.Ok(new { artists, albums = albums.Select(Album), tracks });
  }
}
