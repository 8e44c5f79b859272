using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Listen;

public static partial class ListenEndpoints
{

    public record ProgressRequest(Guid ItemId, double Position, double Future, ProgressState State, string? Event);
    /// <summary>
    /// UnplayedCount is EpisodeCount minus the episodes the owner has started, never below zero.
    /// </summary>
    public record PodcastDto(Guid Id, string Title, string Artist, string Poster, int EpisodeCount, int UnplayedCount, DateTime? LastEpisodeAddedAtUtc);
}
