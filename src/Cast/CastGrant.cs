using System.Security.Cryptography;

namespace Marquee.Server.Cast;

/// <summary>
/// One playback handed to a Cast receiver.
/// </summary>
public sealed class CastGrant
{
    /// <summary>
    /// Id and Token are fixed at construction and cannot be reassigned.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid UserId { get; init; }
    public required Guid ProfileId { get; init; }
    public required string Target { get; init; }
    /// <summary>Empty for the generic receiver; otherwise ties the grant to one device.</summary>
    public string? RendererId { get; init; }
    public required string Title { get; init; }

    public required Playback.PlaybackEndpoints.StartRequest Request { get; set; }
    public Playback.PlaybackEndpoints.Started? Started { get; set; }
    /// <summary>The file that was actually opened.</summary>
    public Guid FileId { get; set; }
    public string? SubtitleKey { get; set; }

    /// <summary>A random token for this grant.</summary>
    public string Token { get; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Twelve hours from creation. It is settable so the expiry can be moved.
    /// </summary>
    public DateTime ExpiresUtc { get; set; } = DateTime.UtcNow.AddHours(12);
}
