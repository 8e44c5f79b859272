namespace Marquee.Server.Data;

/// <summary>One play of one item by one user.</summary>
public sealed class PlayRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    /// <summary>Which profile the viewer had open — Guid.Empty when there was none or when unknown.</summary>
    public Guid ProfileId { get; set; }
    public Guid ItemId { get; set; }
    /// <summary>The series, when ItemId is an episode — so Continue watching is one row per show.</summary>
    public Guid? ShowId { get; set; }
    /// <summary>The library the item lives in, when known.</summary>
    public Guid? LibraryId { get; set; }
    public ItemType ItemType { get; set; }
    /// <summary>An episode's own name, or a movie's title.</summary>
    public required string Title { get; set; }
    /// <summary>The series' name.</summary>
    public string? ShowTitle { get; set; }
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    /// <summary>
    /// Playback time counted separately from the resume point. Ten minutes played after resuming at
    /// 40:00 gives 600 here and 3000 in PositionSeconds.
    /// </summary>
    public double WatchedSeconds { get; set; }
    /// <summary>Resume position — independent of <c>WatchedSeconds</c>.</summary>
    public double PositionSeconds { get; set; }
    public double DurationSeconds { get; set; }
    public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// A stored flag that is not recomputed from position and duration.
    /// </summary>
    public bool Completed { get; set; }

    /// <summary>How the file got to the player: direct, remux or transcode.</summary>
    public Marquee.Server.Playback.PlaybackMethod Method { get; set; }

    /// <summary>The address the play came from.</summary>
    public string? IpAddress { get; set; }

    public bool Remote { get; set; }

    /// <summary>The client that played the item.</summary>
    public string? Client { get; set; }

    /// <summary>Why the play started where it did, e.g. a resume.</summary>
    public string? Reason { get; set; }

    public string? Quality { get; set; }

    public bool Subtitles { get; set; }

    /// <summary>
    /// Empty rather than null when no device is known.
    /// </summary>
    public string Device { get; set; } = "";
}
