/*
 * Data classes with no behaviour of their own, only settable properties and their defaults. Most
 * carry a Guid Id made fresh when the object is constructed and a UTC time stamped at that moment.
 * List properties start empty, not null. Links between records are Guid properties such as
 * LibraryId, ItemId, ProfileId or ParentId; there are no object references. BackupTarget is read
 * by the SSH backup storage, whose connection is shaped by its Host, Port, Username, RemotePath
 * and HostKeyFingerprint.
 */
namespace Marquee.Server.Data;

/// <summary>An account that signs in.</summary>
public sealed class User
{
    /// <summary>
    /// A new Guid on every construction; a value assigned afterwards replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Username { get; set; } = "";
    /// <summary>
    /// Kept apart from Username. Setting one does not update the other.
    /// </summary>
    public string NormalizedUsername { get; set; } = "";
    public string? Email { get; set; }
    /// <summary>
    /// Empty on a new user until a hash is assigned.
    /// </summary>
    public string PasswordHash { get; set; } = "";
    public UserRole Role { get; set; }
    /// <summary>
    /// A new stamp per instance. Format "N" gives 32 hex digits with no hyphens.
    /// </summary>
    public string SecurityStamp { get; set; } = Guid.NewGuid().ToString("N");
    public string UiLanguage { get; set; } = "en";
    public bool Disabled { get; set; }
    /// <summary>
    /// Starts empty on a new user.
    /// </summary>
    public List<Guid> GroupIds { get; set; } = new();
    public string? ImportedFrom { get; set; }
    public string? ImportedId { get; set; }
    /// <summary>
    /// Taken from the clock in UTC when the object is constructed.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// The last-login and last-seen fields stay null until something sets them.
    /// </summary>
    public DateTime? LastLoginAtUtc { get; set; }
    public DateTime? LastSeenAtUtc { get; set; }
    public string? LastSeenAddress { get; set; }
    public string? LastSeenClient { get; set; }
    public Guid? LinkedServerId { get; set; }
    public bool NewsletterOptOut { get; set; }
    public int? RemoteMaxMbps { get; set; }
}

/// <summary>An invitation to create an account, or to activate an imported one.</summary>
public sealed class Invite
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string TokenHash { get; set; } = "";
    public string? Email { get; set; }
    public UserRole Role { get; set; }
    public List<Guid> GroupIds { get; set; } = new();
    public Guid? UserId { get; set; }
    public Guid CreatedById { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Has no initializer, so it stays DateTime.MinValue until set.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
    /// <summary>
    /// UsedAtUtc and UsedById stay null until set.
    /// </summary>
    public DateTime? UsedAtUtc { get; set; }
    public Guid? UsedById { get; set; }
    public DateTime? LastMailedAtUtc { get; set; }
    public string? MailError { get; set; }
}

/// <summary>One settings section or secret, stored as JSON under its key.</summary>
public sealed class SettingEntry
{
    public string Key { get; set; } = "";
    /// <summary>
    /// Defaults to an empty string, which is not a JSON document on its own.
    /// </summary>
    public string Value { get; set; } = "";
}

/// <summary>A place backups are written to.</summary>
public sealed class BackupTarget
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>
    /// RemoteStorageFactory.Create opens only Scp targets and throws NotSupportedException for any
    /// other value.
    /// </summary>
    public RemoteProtocol Protocol { get; set; }
    public string Host { get; set; } = "";
    /// <summary>
    /// Zero or less makes SshStorage use DefaultPort(Scp), which is 22.
    /// </summary>
    public int Port { get; set; }
    /// <summary>
    /// The same user name serves both the private-key login and the password login.
    /// </summary>
    public string Username { get; set; } = "";
    /// <summary>
    /// Protected forms of the secrets. RemoteCredentials carries them unprotected for one
    /// connection. SshStorage adds a login method only for a non-empty key or password. The
    /// passphrase is used only together with a key.
    /// </summary>
    public string? ProtectedPassword { get; set; }
    public string? ProtectedPrivateKey { get; set; }
    public string? ProtectedPrivateKeyPassphrase { get; set; }
    /// <summary>
    /// When null, the first SSH connection trusts the presented key and reports it through
    /// pinHostKey as "SHA256:" plus the fingerprint. Once set, it must match exactly (ordinal
    /// comparison), or ConnectAsync throws an IOException.
    /// </summary>
    public string? HostKeyFingerprint { get; set; }
    /// <summary>
    /// Blank means "." on the server. Trailing slashes are trimmed, so "/backups/" gives
    /// "/backups", and "/" stays "/". Missing folders are created level by level when the storage
    /// connects.
    /// </summary>
    public string RemotePath { get; set; } = "";
    /// <summary>
    /// On by default for a new target.
    /// </summary>
    public bool ValidateCertificate { get; set; } = true;
    public Guid? LinkedServerId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>One backup written, or tried, to a target.</summary>
public sealed class BackupRun
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TargetId { get; set; }
    public BackupKind Kind { get; set; }
    public bool Scheduled { get; set; }
    public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Null until set. StartedAtUtc defaults to the moment of construction.
    /// </summary>
    public DateTime? FinishedAtUtc { get; set; }
    public BackupStatus Status { get; set; }
    public string? ArchiveName { get; set; }
    public long SizeBytes { get; set; }
    public int FileCount { get; set; }
    public string? Message { get; set; }
}

/// <summary>A set of folders scanned as one kind of media.</summary>
public sealed class Library
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public LibraryKind Kind { get; set; }
    /// <summary>
    /// Starts empty on a new library.
    /// </summary>
    public List<string> Folders { get; set; } = new();
    /// <summary>
    /// FetchMetadata, FetchSubtitles and ShowInContinue all default to true on a new library.
    /// </summary>
    public bool FetchMetadata { get; set; } = true;
    public bool FetchSubtitles { get; set; } = true;
    public int? MinAge { get; set; }
    public string? PinHash { get; set; }
    public bool ShowInContinue { get; set; } = true;
    /// <summary>A protected library: the server never deletes files from its folders.</summary>
    public bool ReadOnly { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastScanAtUtc { get; set; }
}

/// <summary>Credentials for a network share that library folders live on.</summary>
public sealed class NetworkShare
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Root { get; set; } = "";
    public string? Username { get; set; }
    /// <summary>
    /// Protected form of the share's password.
    /// </summary>
    public string? ProtectedPassword { get; set; }
}

/// <summary>A movie, show, season, episode, track, photo or any other entry in a library.</summary>
public sealed class MediaItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid LibraryId { get; set; }
    public ItemType Type { get; set; }
    /// <summary>
    /// ParentId and ShowId are nullable, so an entry can stand with neither set.
    /// </summary>
    public Guid? ParentId { get; set; }
    public Guid? ShowId { get; set; }
    public string Title { get; set; } = "";
    public string SortTitle { get; set; } = "";
    public string? OriginalTitle { get; set; }
    public int? Year { get; set; }
    public string? Overview { get; set; }
    public string? Tagline { get; set; }
    public string? Poster { get; set; }
    public string? Backdrop { get; set; }
    public string? Logo { get; set; }
    public string? Still { get; set; }
    /// <summary>
    /// Genres and RelatedTmdbIds start empty, not null.
    /// </summary>
    public List<string> Genres { get; set; } = new();
    public string? Studio { get; set; }
    public string? ContentRating { get; set; }
    public int? MinAge { get; set; }
    public bool IsAdult { get; set; }
    public string? ImdbId { get; set; }
    public int? TmdbId { get; set; }
    public int? TvdbId { get; set; }
    public int? TmdbCollectionId { get; set; }
    public double? ImdbRating { get; set; }
    public int? ImdbVotes { get; set; }
    public double? TmdbRating { get; set; }
    public int? RottenTomatoes { get; set; }
    public int? Metacritic { get; set; }
    public int? RuntimeMinutes { get; set; }
    public DateOnly? ReleaseDate { get; set; }
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    public int? EpisodeNumberEnd { get; set; }
    /// <summary>
    /// AddedAtUtc and UpdatedAtUtc come from two separate clock reads at construction, so on a new
    /// item they are close but need not be equal.
    /// </summary>
    public DateTime AddedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastEpisodeAddedAtUtc { get; set; }
    /// <summary>
    /// Defaults to the enum's zero value until set.
    /// </summary>
    public MetadataState MetadataState { get; set; }
    public DateTime? MetadataUpdatedAtUtc { get; set; }
    public DateTime? RatingsUpdatedAtUtc { get; set; }
    public DateTime? FanartCheckedAtUtc { get; set; }
    public DateTime? ExtrasCheckedAtUtc { get; set; }
    public string? TrailerKey { get; set; }
    public DateTime? SagaCheckedAtUtc { get; set; }
    public string? FolderPath { get; set; }
    public string? Artist { get; set; }
    public string? Album { get; set; }
    public int? Disc { get; set; }
    public int? Number { get; set; }
    public string? Place { get; set; }
    public string? Camera { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public DateTime? TakenAtUtc { get; set; }
    public string? SourceUrl { get; set; }
    public string? ExternalId { get; set; }
    public ExtraKind? ExtraKind { get; set; }
    public string? CastJson { get; set; }
    public string? OriginalLanguage { get; set; }
    public List<int> RelatedTmdbIds { get; set; } = new();
    /// <summary>
    /// PlaybackProgress keeps its own PlayCount per profile; nothing here ties the two together.
    /// </summary>
    public int PlayCount { get; set; }
}

/// <summary>A file on disk that belongs to an item, with what the probe found in it.</summary>
public sealed class MediaFile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ItemId { get; set; }
    public Guid LibraryId { get; set; }
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public DateTime ModifiedAtUtc { get; set; }
    public string? Container { get; set; }
    /// <summary>
    /// The probed fields, such as duration, size in pixels, bitrate and codecs, stay null until
    /// set, alongside ProbedAtUtc and ProbeError.
    /// </summary>
    public double? DurationSeconds { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public long? Bitrate { get; set; }
    public int? BitDepth { get; set; }
    public string? VideoCodec { get; set; }
    public string? VideoProfile { get; set; }
    public string? DynamicRange { get; set; }
    public string? AudioJson { get; set; }
    public string? SubtitlesJson { get; set; }
    /// <summary>
    /// Starts empty, not null.
    /// </summary>
    public List<string> AudioTags { get; set; } = new();
    public DateTime? ProbedAtUtc { get; set; }
    public string? ProbeError { get; set; }
    public string? OsHash { get; set; }
    public DateTime? SubtitlesSearchedAtUtc { get; set; }
    public DateTime? SegmentsAnalyzedAtUtc { get; set; }
    public DateTime? TrickplayAtUtc { get; set; }
    public string? TrickplayJson { get; set; }
    public string? ChaptersJson { get; set; }
    public DateTime? ChaptersReadAtUtc { get; set; }
    public string? TagsJson { get; set; }
    public string? Loudness { get; set; }
    public int? LoudnessAudioIndex { get; set; }
    public DateTime? LoudnessAtUtc { get; set; }
    public DateTime AddedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>How far a profile got in an item.</summary>
public sealed class PlaybackProgress
{
    /// <summary>
    /// Has no Id of its own; ProfileId and ItemId are the only identifiers it carries.
    /// </summary>
    public Guid ProfileId { get; set; }
    public Guid ItemId { get; set; }
    /// <summary>
    /// Both values are in seconds as doubles, so fractional positions are kept.
    /// </summary>
    public double PositionSeconds { get; set; }
    public double DurationSeconds { get; set; }
    public bool Watched { get; set; }
    public int PlayCount { get; set; }
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public bool HiddenFromContinue { get; set; }
    public string? Device { get; set; }
}

/// <summary>A profile's own home screen layout.</summary>
public sealed class UserHomeLayout
{
    public Guid ProfileId { get; set; }
    /// <summary>
    /// Starts empty. SectionsJson stays null until a layout is saved.
    /// </summary>
    public List<Guid> HiddenLibraries { get; set; } = new();
    public string? SectionsJson { get; set; }
}

/// <summary>An IPTV playlist with its optional guide.</summary>
public sealed class IptvSource
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string M3uUrl { get; set; } = "";
    public string? XmltvUrl { get; set; }
    public string? UserAgent { get; set; }
    /// <summary>
    /// Enabled and RefreshHours default to true and 24. MaxStreams starts at 0.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public int MaxStreams { get; set; }
    public int RefreshHours { get; set; } = 24;
    public int SortOrder { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastRefreshAtUtc { get; set; }
    public DateTime? LastSuccessAtUtc { get; set; }
    public string? LastError { get; set; }
    public int ChannelCount { get; set; }
    public int ProgrammeCount { get; set; }
}

/// <summary>A channel read from an IPTV playlist.</summary>
public sealed class LiveChannel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SourceId { get; set; }
    public string Name { get; set; } = "";
    public string StreamUrl { get; set; } = "";
    public string? Group { get; set; }
    public string? LogoUrl { get; set; }
    public string? TvgId { get; set; }
    public int? Number { get; set; }
    /// <summary>
    /// Position is always present, while Number may be null.
    /// </summary>
    public int Position { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>A guide entry for a channel.</summary>
public sealed class EpgProgramme
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ChannelId { get; set; }
    /// <summary>
    /// StartUtc and EndUtc have no initializers and stay DateTime.MinValue until set.
    /// </summary>
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string Title { get; set; } = "";
    public string? SubTitle { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
}

/// <summary>One run of the maintenance tasks.</summary>
public sealed class MaintenanceRun
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FinishedAtUtc { get; set; }
    public bool Scheduled { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// Starts as an empty JSON array, so it parses as a list even before any results are written.
    /// </summary>
    public string ResultsJson { get; set; } = "[]";
}

/// <summary>A group of users sharing library and viewing limits.</summary>
public sealed class UserGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>
    /// AllLibraries starts false and Libraries starts empty. MaxProfiles defaults to 5.
    /// </summary>
    public bool AllLibraries { get; set; }
    public List<Guid> Libraries { get; set; } = new();
    public int? MaxAge { get; set; }
    public int MaxProfiles { get; set; } = 5;
    public bool LiveTv { get; set; }
    public int? MaxStreams { get; set; }
    public int? RemoteMaxMbps { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>One newsletter sent, or skipped.</summary>
public sealed class NewsletterRun
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Stamped at construction, skipped runs included.
    /// </summary>
    public DateTime SentAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime PeriodFromUtc { get; set; }
    public DateTime PeriodToUtc { get; set; }
    public bool Scheduled { get; set; }
    public int Movies { get; set; }
    public int Episodes { get; set; }
    public int Recipients { get; set; }
    public int Failed { get; set; }
    public bool Skipped { get; set; }
    public string? Error { get; set; }
}

/// <summary>A signed-in native app holding a device token.</summary>
public sealed class Device
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public Guid ProfileId { get; set; }
    /// <summary>
    /// TokenHash, SecurityStamp and Method start empty until assigned.
    /// </summary>
    public string TokenHash { get; set; } = "";
    public string SecurityStamp { get; set; } = "";
    public string Name { get; set; } = "";
    public ClientPlatform Platform { get; set; }
    public string? AppVersion { get; set; }
    public string? InstallId { get; set; }
    public string Method { get; set; } = "";
    public string? LastAddress { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Defaults to the moment of construction, so a new device reads as seen when it was created.
    /// </summary>
    public DateTime LastSeenAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>A manual, smart or saga collection of items.</summary>
public sealed class Collection
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid LibraryId { get; set; }
    public CollectionKind Kind { get; set; }
    public string Name { get; set; } = "";
    public string SortTitle { get; set; } = "";
    public string? Overview { get; set; }
    public string? Poster { get; set; }
    public string? Backdrop { get; set; }
    public string Sort { get; set; } = "";
    public string? RulesJson { get; set; }
    public bool OnHome { get; set; }
    public bool Dismissed { get; set; }
    /// <summary>
    /// Same name and type as MediaItem.TmdbCollectionId.
    /// </summary>
    public int? TmdbCollectionId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>An item in a collection.</summary>
public sealed class CollectionItem
{
    /// <summary>
    /// Has no Id of its own. Order is a plain int that defaults to 0.
    /// </summary>
    public Guid CollectionId { get; set; }
    public Guid ItemId { get; set; }
    public int Order { get; set; }
}

/// <summary>Another server this one is paired with.</summary>
public sealed class LinkedServer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Kept apart from Id, which is made fresh locally.
    /// </summary>
    public Guid RemoteServerId { get; set; }
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string? VerifyCode { get; set; }
    public string? RemoteVersion { get; set; }
    /// <summary>
    /// Defaults to the enum's zero value until set.
    /// </summary>
    public LinkState State { get; set; }
    public bool AcceptBackups { get; set; }
    public int BackupQuotaGb { get; set; }
    public bool ShowToEveryone { get; set; }
    public int RemoteLibraryCount { get; set; }
    public DateTime? LastContactUtc { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Starts empty, not null.
    /// </summary>
    public List<Guid> SharedLibraryIds { get; set; } = new();
    public bool RemoteAcceptsBackups { get; set; }
    /// <summary>The token the other server handed us for our calls to it, protected. While our own
    /// request waits for them, it holds the token we handed them, which the status check presents.</summary>
    public string? ProtectedToken { get; set; }
}

/// <summary>The feed behind a podcast show item.</summary>
public sealed class PodcastFeed
{
    /// <summary>
    /// Has no Id of its own; ItemId and LibraryId are the identifiers it carries.
    /// </summary>
    public Guid ItemId { get; set; }
    public Guid LibraryId { get; set; }
    public string FeedUrl { get; set; } = "";
    public string? ETag { get; set; }
    public string? LastModified { get; set; }
    public string? LastError { get; set; }
    public bool AutoDownload { get; set; }
    /// <summary>
    /// KeepEpisodes and DefaultSort default to 0, and MinMinutes to null.
    /// </summary>
    public int KeepEpisodes { get; set; }
    public int? MinMinutes { get; set; }
    public int DefaultSort { get; set; }
    public DateTime? LastCheckedAtUtc { get; set; }
}
