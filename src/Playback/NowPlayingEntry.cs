namespace Marquee.Server.Playback;

/// <summary>
/// One player's latest heartbeat: who watches what, how far in, how it is delivered and from where.
/// StartedAtUtc is kept from the first heartbeat by <see cref="NowPlaying"/>.
/// </summary>
public sealed record NowPlayingEntry(Guid UserId, string Username, Guid ItemId, string Title, PlaybackMethod Method,
    double Position, double Duration, string State, string Device, string? Reason, DateTime UpdatedAtUtc,
    string? Address = null, bool Remote = false, string? Quality = null, bool Subtitles = false, string? Client = null,
    bool Live = false, DateTime? StartedAtUtc = null);
