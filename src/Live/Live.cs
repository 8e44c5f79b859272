/*
 * Describes live sessions: a viewer whose last-seen time can be refreshed, a session owning its
 * process, directory and a concurrent viewer map, and stream format info.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Marquee.Server.Live;

public sealed record LiveViewer(Guid UserId, string Name, string Device)
{
    /// <summary>
    /// Set at construction; record equality includes this property, so viewers differing only in
    /// LastSeenUtc compare unequal.
    /// </summary>
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
}

public sealed class LiveSession
{
    public required Guid Id { get; init; }
    public required Guid ChannelId { get; init; }
    public required string ChannelName { get; init; }
    public required Guid SourceId { get; init; }
    public required bool EncodeVideo { get; init; }
    public bool EncodeAudio { get; init; } = true;
    public string? AudioCodec { get; init; }
    public required string Directory { get; init; }
    public required Process Process { get; init; }
    public string? Error { get; set; }
    public DateTime CreatedAtUtc { get; } = DateTime.UtcNow;
    /// <summary>
    /// Queries the process on every read rather than caching the result.
    /// </summary>
    public bool Exited => Process.HasExited;
    public ConcurrentDictionary<string, LiveViewer> Viewers { get; } = new();
}

public sealed record LiveStreamInfo(
    string VideoCodec,
    int? Width,
    int? Height,
    string AudioCodec,
    bool HasVideo,
    bool HasAudio);
