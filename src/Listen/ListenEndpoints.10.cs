using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Listen;

public static partial class ListenEndpoints
{
    private static async Task<List<PodcastDto>> GetPodcastsAsync(MarqueeDb db, Guid profileId, IQueryable<MediaItem> shows, CancellationToken ct)
    {
        // Both counts run as subqueries inside one database query, so there is no extra round trip
        // per show. Any counts an episode once, however many watched progress rows it has.
        var roots = await shows
            .Select(s => new
            {
                s.Id,
                s.Title,
                s.Artist,
                s.Poster,
                s.LastEpisodeAddedAtUtc,
                Episodes = db.Items.Count(e => e.ParentId == s.Id && e.Type == MediaItemType.PodcastEpisode),
                Played = db.Items.Count(e => e.ParentId == s.Id && e.Type == MediaItemType.PodcastEpisode
                    && db.Progress.Any(p => p.ProfileId == profileId && p.ItemId == e.Id && p.Watched))
            })
            .ToListAsync(ct);
        // For example, 10 episodes with 3 watched gives UnplayedCount 7, never below zero.
        return roots.Select(static r => new PodcastDto(r.Id, r.Title, r.Artist, r.Poster, r.Episodes, Math.Max(0, r.Episodes - r.Played), r.LastEpisodeAddedAtUtc)).ToList();
    }

    public record ProgressRequest(Guid ItemId, double Position, double Future, ProgressState State, string? Event);
    public record PodcastDto(Guid Id, string Title, string Artist, string Poster, int EpisodeCount, int UnplayedCount, DateTime? LastEpisodeAddedAtUtc);
}
