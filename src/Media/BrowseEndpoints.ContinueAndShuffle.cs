using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

public static partial class BrowseEndpoints
{
  /// <summary>
  /// Resolves the card a "Continue Watching" entry for a show should play. This is the episode the user most recently
  /// progressed in (at least 60s in). Failing that, it is the first unwatched episode of a numbered season, in
  /// season/episode order. Returns null when there is no such episode.
  /// </summary>
  private static async Task<Card?> ResolveContinueItemAsync(
    MarqueeDb db, Guid userId, MediaItem show, CancellationToken ct)
  {
    var showEpisodes = db
      .Items.AsNoTracking()
      .Where(e => e.ShowId == show.Id && e.Type == ItemType.Episode);

    var startedProgress = db
      .Progress
      .Where(p => p.ProfileId == userId && p.PositionSeconds >= 60);

    var lastStartedEpisode = await showEpisodes
        .Join(startedProgress, e => e.Id, p => p.ItemId, (e, p) => new { e, p })
        .OrderByDescending(x => x.p.UpdatedAtUtc)
        .Select(x => x.e)
        .FirstOrDefaultAsync(ct);

    // Runs only when no episode has progress of 60s or more. Seasons 0 and below are skipped, and
    // an episode stays unwatched unless this profile has a Watched row for it.
    var row = lastStartedEpisode ?? await showEpisodes
        .Where(e => e.SeasonNumber > 0 && !db.Progress.Any(p => p.ProfileId == userId && p.ItemId == e.Id && p.Watched))
        .OrderBy(e => e.SeasonNumber)
        .ThenBy(e => e.EpisodeNumber)
        .FirstOrDefaultAsync(ct);

    if (row is null) return null;
    return (await ToCardsAsync(db, userId, new List<MediaItem> { row }, ct, false))[0];
  }

  /// <summary>
  /// Returns the ids of up to 500 of a library's tracks that have a successfully probed file, in random order.
  /// The list can optionally be limited to one artist.
  /// </summary>
  private static async Task<IResult> ShuffleLibraryAsync(
    Guid id, MarqueeDb db, string? artist, ClaimsPrincipal principal, CancellationToken ct)
  {
    var items = AgeFilter
      .AllowedFor(db.Items.AsNoTracking(), db, AccessClaims.Access(principal))
      .Where(i => i.LibraryId == id && i.Type == ItemType.Track
        && db.Files.Any(f => f.ItemId == i.Id && f.ProbeError == null));

    // An empty artist means no artist filter, same as null.
    if (!string.IsNullOrEmpty(artist))
      items = items.Where(i => i.Artist == artist);

    var ids = await items.Select(i => i.Id).ToListAsync(ct);
    // Shuffling every match before taking 500 lets any match be returned, not just the first 500
    // the query yields. The span points into the list's own buffer, so ids must not grow while it
    // is in use.
    Random.Shared.Shuffle(CollectionsMarshal.AsSpan(ids));
    return Results.Ok(ids.Take(500));
  }
}
