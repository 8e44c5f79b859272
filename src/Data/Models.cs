namespace Marquee.Server.Data;

/// <summary>A series a profile follows.</summary>
public sealed class SeriesFollow
{
    /// <summary>
    /// A profile follows a show through this ProfileId and ShowId pair. Both timestamps default to
    /// construction time, so a new follow counts every episode already present as history.
    /// </summary>
    public Guid ProfileId { get; set; }
    public Guid ShowId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Episodes added up to this point count as history; only episodes added after it count
    /// as new.</summary>
    public DateTime NotifiedUpToUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>An in-app message for a profile ("X new episodes of Y" and the like).</summary>
public sealed class Notification
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>The profile whose inbox holds the message.</summary>
    public Guid ProfileId { get; set; }
    public required string Kind { get; set; }
    public Guid? ItemId { get; set; }
    public required string Title { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object rather than null, so readers can always parse it.
    /// </summary>
    public string DataJson { get; set; } = "{}";
    public DateTime? ReadAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>A person watching under an account.</summary>
public sealed class Profile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public required string Name { get; set; }
    public int Avatar { get; set; }
    public bool IsKids { get; set; }
    public int? MaxAge { get; set; }
    /// <summary>Hashed per-profile PIN ("who's watching?"). Null = no PIN.</summary>
    public string? PinHash { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>The look preset's key; null when there's no override.</summary>
    public string? Theme { get; set; }

    /// <summary>Daily viewing limits; null = no limit.</summary>
    public int? WeekdayLimitMinutes { get; set; }
    public int? WeekendLimitMinutes { get; set; }

    /// <summary>Start of the bedtime window; null = no bedtime.</summary>
    public TimeOnly? BedtimeFrom { get; set; }
    /// <summary>End of the bedtime window.</summary>
    public TimeOnly? BedtimeUntil { get; set; }
    /// <summary>Separate start of the bedtime window for weekend nights.</summary>
    public TimeOnly? WeekendBedtimeFrom { get; set; }

    /// <summary>One-off extra minutes, only for the matching <c>ExtraDate</c>.</summary>
    public DateOnly? ExtraDate { get; set; }
    public int ExtraMinutes { get; set; }

    /// <summary>The date on which bedtime is lifted.</summary>
    public DateOnly? BedtimeLiftedDate { get; set; }

    /// <summary>The web app's own translation ("en", "fr", …).</summary>
    public string UiLanguage { get; set; } = "en";
    /// <summary>
    /// Besides language codes, the audio preferences accept "original", which is the default for
    /// both.
    /// </summary>
    public string PreferredAudioLanguage { get; set; } = "original";
    public string FallbackAudioLanguage { get; set; } = "original";
    public bool AskAudioLanguage { get; set; }
    public string PreferredSubtitleLanguage { get; set; } = "en";
    /// <summary>
    /// "none" is a valid fallback, and it is the default here.
    /// </summary>
    public string FallbackSubtitleLanguage { get; set; } = "none";
    public SubtitleMode SubtitleMode { get; set; } = SubtitleMode.ForeignAudioOnly;
    public bool AutoplayNext { get; set; } = true;
    /// <summary>Skip detected intros automatically.</summary>
    public bool AutoSkipIntro { get; set; }
    public bool NotifyInApp { get; set; } = true;
    public bool NotifyEmail { get; set; } = true;

    /// <summary>
    /// The main profile is the one whose Id equals its account's UserId. Id defaults to a fresh
    /// Guid, so a main profile must have Id set to UserId explicitly.
    /// </summary>
    public bool IsMain => Id == UserId;

    /// <summary>True when a daily limit or a bedtime applies to this profile.</summary>
    public bool HasScreenTime => WeekdayLimitMinutes is not null || WeekendLimitMinutes is not null || BedtimeFrom is not null;
}

/// <summary>One of a profile's lists.</summary>
public sealed class Watchlist
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>The profile that owns this list.</summary>
    public Guid ProfileId { get; set; }
    public string? Name { get; set; }
    public bool IsDefault { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>A capability token for the shared view — null until someone asks for a link.</summary>
    public string? ShareToken { get; set; }
}

public sealed class WatchlistEntry
{
    public Guid ListId { get; set; }
    public Guid ProfileId { get; set; }
    public Guid ItemId { get; set; }
    public DateTime AddedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// A marked span of one file, such as an intro or credits, given as positions in seconds.
/// </summary>
public sealed class MediaSegment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid FileId { get; set; }
    public SegmentKind Kind { get; set; }
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    /// <summary>
    /// Defaults to "audio", so code that creates a manual or provider span must set this itself.
    /// </summary>
    public string Source { get; set; } = "audio"; // audio | manual | provider
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// One TV recording, tracked from scheduling through to the finished file and its library item.
/// </summary>
public sealed class Recording
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The tuner channel's id.</summary>
    public Guid ChannelId { get; set; }
    public required string ChannelName { get; set; }    // shown even if the channel later drops off
    public Guid? RuleId { get; set; }

    public required string Title { get; set; }
    public string? SubTitle { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }

    /// <summary>What the guide said, without padding.</summary>
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    /// <summary>
    /// Padding widens the recorded window but leaves the guide times alone. For example, StartUtc
    /// 20:00 with 2 minutes before and EndUtc 21:00 with 5 after records 19:58 to 21:05.
    /// </summary>
    public int PaddingBeforeMinutes { get; set; }
    public int PaddingAfterMinutes { get; set; }

    /// <summary>
    /// Every new recording starts out as Scheduled.
    /// </summary>
    public RecordingState State { get; set; } = RecordingState.Scheduled;
    public string CreatedByName { get; set; } = "";
    public Guid CreatedByUserId { get; set; }
    public string? FilePath { get; set; }                // relative to the recordings directory
    public long SizeBytes { get; set; }
    public string? Error { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? FinishedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>The library item after the scan. Null until the recording has been scanned.</summary>
    public Guid? ItemId { get; set; }

    /// <summary>Exempt from "only the newest N of this rule".</summary>
    public bool Keep { get; set; }

    /// <summary>Start of the recorded window — the guide's start minus
    /// <see cref="PaddingBeforeMinutes"/>. Not stored.</summary>
    public DateTime RecordFromUtc => StartUtc.AddMinutes(-PaddingBeforeMinutes);

    /// <summary>End of the recorded window — the guide's end plus <see cref="PaddingAfterMinutes"/>.</summary>
    public DateTime RecordUntilUtc => EndUtc.AddMinutes(PaddingAfterMinutes);
}

/// <summary>"Record the episodes of this show" — a series recording rule.</summary>
public sealed class RecordingRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public required string Title { get; set; }            // the EPG's own series name
    public Guid? ChannelId { get; set; }
    public string? ChannelName { get; set; }
    /// <summary>
    /// On by default.
    /// </summary>
    public bool NewOnly { get; set; } = true;
    /// <summary>
    /// This is the N in "only the newest N of this rule". Recordings with Keep set are exempt from
    /// it.
    /// </summary>
    public int KeepLatest { get; set; }
    public bool Enabled { get; set; } = true;
    public string CreatedByName { get; set; } = "";
    public Guid CreatedByUserId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>What got asked for, who asked, and how the request was answered.</summary>
public sealed class MediaRequest
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }                     // who asked
    public Guid ProfileId { get; set; }                  // which kids' setting applies
    public required string MediaType { get; set; }       // "movie" | "series"
    public int TmdbId { get; set; }
    public int? TvdbId { get; set; }                     // series only
    public required string Title { get; set; }
    public int? Year { get; set; }
    public string? Poster { get; set; }                  // the TMDB file_path
    public string? Backdrop { get; set; }
    public string? Overview { get; set; }
    /// <summary>
    /// Every new request starts as Pending.
    /// </summary>
    public RequestStatus Status { get; set; } = RequestStatus.Pending;
    public string? AdminNote { get; set; }
    public string? Error { get; set; }
    public string? SentTo { get; set; }                  // which instance — recorded on success
    /// <summary>
    /// An id assigned on the receiving side, kept apart from TmdbId; the two are not
    /// interchangeable.
    /// </summary>
    public int? ExternalId { get; set; }                 // movieId / seriesId — distinct from TmdbId
    public string? OriginalLanguage { get; set; }
    /// <summary>
    /// Other users who want the same title. Starts as an empty list, never null on construction.
    /// </summary>
    public List<Guid> AlsoWantedBy { get; set; } = new();
    public Guid? ItemId { get; set; }                    // filled when scan finds it
    public string? DecidedBy { get; set; }
    public DateTime? DecidedAtUtc { get; set; }
    public DateTime? AvailableAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
