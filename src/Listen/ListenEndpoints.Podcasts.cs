/*
 * Builds podcast summaries for one profile: a single database query counts each show's episodes
 * and the ones this profile has watched, and those counts become unplayed totals.
 */
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Listen;

public static partial class ListenEndpoints
{
    private static async Task<List<PodcastDto>> PodcastsAsync(MarqueeDb db, Guid profileId, IQueryable<MediaItem> shows, CancellationToken ct)
    {
        // Both counts are subqueries in one projection, so all shows load in one round trip. An
        // episode counts as played only if this profile's Progress row marks it Watched.
        var roots = await shows
            .Select(s => new
            {
                s.Id,
                s.Title,
                s.Artist,
                s.Poster,
                s.LastEpisodeAddedAtUtc,
                Episodes = db.Items.Count(e => e.ParentId == s.Id && e.Type == ItemType.PodcastEpisode),
                Played = db.Items.Count(e => e.ParentId == s.Id && e.Type == ItemType.PodcastEpisode
                    && db.Progress.Any(p => p.ProfileId == profileId && p.ItemId == e.Id && p.Watched))
            })
            .ToListAsync(ct);
        // Unplayed is episodes minus played, floored at zero: 12 episodes with 5 played gives 7.
        return roots.Select(static r => new PodcastDto(r.Id, r.Title, r.Artist, r.Poster, r.Episodes, Math.Max(0, r.Episodes - r.Played), r.LastEpisodeAddedAtUtc)).ToList();
    }

    /// <summary>One show as <see cref="PodcastsAsync"/> gives it.</summary>
    private static async Task<PodcastDto> PodcastAsync(MarqueeDb db, Guid profileId, MediaItem show, CancellationToken ct) =>
        (await PodcastsAsync(db, profileId, db.Items.AsNoTracking().Where(i => i.Id == show.Id), ct))[0];
}
