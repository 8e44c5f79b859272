namespace Marquee.Server.Data;

/// <summary>One playback problem a device reported.</summary>
public sealed class PlaybackProblem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime AtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// The profile is optional here, but the user is always recorded.
    /// </summary>
    public Guid? ProfileId { get; set; }
    public Guid UserId { get; set; }
    public Guid? ItemId { get; set; }
    public Guid? FileId { get; set; }

    /// <summary>
    /// These default to empty strings, never null, so they can be shown or grouped without null
    /// checks.
    /// </summary>
    public string Title { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Device { get; set; } = "";
    public string Platform { get; set; } = "";

    /// <summary>Client version — "Marquee 1.4.69 (web)", "Marquee iOS 1.0.2 (3)", …</summary>
    public string? AppVersion { get; set; }

    /// <summary>Direct Play / HLS Remux / HLS Transcode, or the native client's own vocabulary.</summary>
    public string? Method { get; set; }

    /// <summary>The video codec in play — e.g. h264, hevc, ...</summary>
    public string? VideoCodec { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public string? Decoder { get; set; }

    public int? DroppedFrames { get; set; }
    /// <summary>
    /// Drop rate is DroppedFrames / TotalFrames; for example, 45 of 9000 is 0.5%. Either value may
    /// be null, and TotalFrames may be 0.
    /// </summary>
    public int? TotalFrames { get; set; }

    /// <summary>The repair the device chose, e.g. "Quality → 1080p". Null = nothing left to change.</summary>
    public string? Action { get; set; }

    /// <summary>Human-readable why — the player's own strings.</summary>
    public string? Detail { get; set; }
}
