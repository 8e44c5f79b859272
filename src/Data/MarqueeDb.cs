/*
 * Sets up the Entity Framework Core context for the server. It exposes one set per stored entity
 * and builds the schema when the model is created: keys, indexes, column lengths and delete rules.
 * It also hooks every save so that BeforeSave can derive MinAge from ContentRating before the base
 * save runs. OnModelCreating runs the four grouped Configure helpers first and then the inline
 * per-entity blocks. Partway through, it installs a converter that makes DateTime columns
 * round-trip as UTC. The change tracker is the only state that BeforeSave and the base save share.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.Linq;
using Marquee.Server.Media;

namespace Marquee.Server.Data;

public sealed class MarqueeDb : DbContext
{
    /// <summary>
    /// Provider and connection settings come entirely from the injected options, and the context
    /// keeps no fields of its own.
    /// </summary>
    public MarqueeDb(DbContextOptions<MarqueeDb> options) : base(options) { }

    /// <summary>
    /// Each set is an expression-bodied call to Set&lt;T&gt;() rather than a stored field. By EF
    /// Core convention the property name also becomes the default table name for that entity.
    /// </summary>
    public DbSet<User> Users => Set<User>();
    public DbSet<Invite> Invites => Set<Invite>();
    public DbSet<SettingEntry> Settings => Set<SettingEntry>();
    public DbSet<BackupTarget> BackupTargets => Set<BackupTarget>();
    public DbSet<BackupRun> BackupRuns => Set<BackupRun>();
    public DbSet<Library> Libraries => Set<Library>();
    public DbSet<NetworkShare> NetworkShares => Set<NetworkShare>();
    public DbSet<MediaItem> Items => Set<MediaItem>();
    public DbSet<MediaFile> Files => Set<MediaFile>();
    public DbSet<PlaybackProgress> Progress => Set<PlaybackProgress>();
    public DbSet<UserHomeLayout> HomeLayouts => Set<UserHomeLayout>();
    public DbSet<PlayRecord> Plays => Set<PlayRecord>();
    public DbSet<LoginEvent> Logins => Set<LoginEvent>();
    public DbSet<ServerSample> Samples => Set<ServerSample>();
    public DbSet<Profile> Profiles => Set<Profile>();
    public DbSet<Watchlist> Watchlists => Set<Watchlist>();
    public DbSet<WatchlistEntry> WatchlistItems => Set<WatchlistEntry>();
    public DbSet<MediaSegment> Segments => Set<MediaSegment>();
    public DbSet<IptvSource> IptvSources => Set<IptvSource>();
    public DbSet<LiveChannel> Channels => Set<LiveChannel>();
    public DbSet<EpgProgramme> Programmes => Set<EpgProgramme>();
    public DbSet<MaintenanceRun> MaintenanceRuns => Set<MaintenanceRun>();
    public DbSet<UserGroup> Groups => Set<UserGroup>();
    public DbSet<NewsletterRun> NewsletterRuns => Set<NewsletterRun>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<PlaybackProblem> PlaybackProblems => Set<PlaybackProblem>();
    public DbSet<SeriesFollow> Follows => Set<SeriesFollow>();
    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<MediaRequest> Requests => Set<MediaRequest>();
    public DbSet<Collection> Collections => Set<Collection>();
    public DbSet<CollectionItem> CollectionItems => Set<CollectionItem>();
    public DbSet<LinkedServer> LinkedServers => Set<LinkedServer>();
    public DbSet<Recording> Recordings => Set<Recording>();
    public DbSet<RecordingRule> RecordingRules => Set<RecordingRule>();
    public DbSet<PodcastFeed> PodcastFeeds => Set<PodcastFeed>();

    /// <summary>
    /// EF Core's parameterless SaveChanges forwards here with acceptAllChangesOnSuccess set to
    /// true, so the synchronous save paths all run BeforeSave before anything is written.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        BeforeSave();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <summary>
    /// This is the same hook for the async path; SaveChangesAsync(CancellationToken) also forwards
    /// here. BeforeSave only edits tracked entities in memory, so it does no I/O before the base
    /// call.
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        BeforeSave();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// Recomputes MinAge for Movie, Show, Season and Episode rows being added or modified. Other
    /// item types keep whatever MinAge they were given, and Unchanged rows are not revisited. This
    /// runs before the base save, so the derived value is written in the same statement as the
    /// rating.
    /// </summary>
    private void BeforeSave()
    {
        // Entries<T>() runs change detection first when automatic detection is on. A MediaItem
        // whose rating was edited in place, without calling Update, is therefore already Modified
        // here.
        foreach (var e in ChangeTracker.Entries<MediaItem>())
        {
            // The is-pattern binds the or chain to Type alone, so the test reads as (Added or
            // Modified) and Type is one of the four kinds. Deleted, Detached and Unchanged entries
            // are skipped.
            if ((e.State is EntityState.Added or EntityState.Modified) &&
                e.Entity.Type is ItemType.Movie or ItemType.Show or ItemType.Season or ItemType.Episode)
            {
                // This assignment overwrites any MinAge a caller put on these four types, so for
                // them the field always follows ContentRating. The base save detects the new value
                // and writes it with the row.
                e.Entity.MinAge = ContentRatings.MinAge(e.Entity.ContentRating);
            }
        }
    }

    /// <summary>
    /// EF Core accumulates configuration per entity, so the order of these blocks does not change
    /// the keys and indexes they declare. The DateTime loop acts on the model as it stands when the
    /// loop runs.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        ConfigureLibrary(b);
        ConfigureStats(b);
        ConfigureProfiles(b);
        ConfigureLive(b);
        b.Entity<Device>(e =>
        {
            // A second Device row with the same TokenHash is rejected by the unique index. The
            // UserId index serves lookups of devices by user.
            e.HasIndex(x => x.TokenHash).IsUnique();
            e.HasIndex(x => x.UserId);
            e.Property(x => x.Name).HasMaxLength(64);
            e.Property(x => x.AppVersion).HasMaxLength(32);
            e.Property(x => x.InstallId).HasMaxLength(64);
            e.Property(x => x.LastAddress).HasMaxLength(64);
            // Neither side has a navigation property, so the relation exists only as the UserId
            // foreign key. Deleting a User also deletes that user's Device rows.
            e.HasOne<User>().WithMany().HasForeignKey(x => x.UserId)
             .OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<MaintenanceRun>(e =>
        {
            e.HasIndex(x => x.StartedAtUtc);
        });
        b.Entity<Recording>(e =>
        {
            // Composite indexes serve filters on their leading column. (State, StartUtc) fits
            // recordings in one state bounded or ordered by start time, and (ChannelId, StartUtc)
            // does the same for a single channel.
            e.HasIndex(x => new { x.State, x.StartUtc });
            e.HasIndex(x => new { x.ChannelId, x.StartUtc });
            e.Property(x => x.ChannelName).HasMaxLength(200);
            e.Property(x => x.Title).HasMaxLength(300);
            e.Property(x => x.SubTitle).HasMaxLength(300);
            e.Property(x => x.Category).HasMaxLength(100);
            e.Property(x => x.CreatedByName).HasMaxLength(100);
        });
        b.Entity<RecordingRule>(e =>
        {
            e.Property(x => x.Title).HasMaxLength(300);
            e.Property(x => x.ChannelName).HasMaxLength(200);
            e.Property(x => x.CreatedByName).HasMaxLength(100);
        });

        b.Entity<LinkedServer>(e =>
        {
            // Only one LinkedServer row may exist per RemoteServerId, so adding the same remote
            // server twice fails at save with a unique-constraint error.
            e.HasIndex(x => x.RemoteServerId).IsUnique();
            e.Property(x => x.Name).HasMaxLength(100);
            e.Property(x => x.Url).HasMaxLength(300);
            e.Property(x => x.VerifyCode).HasMaxLength(16);
            e.Property(x => x.RemoteVersion).HasMaxLength(32);
        });
        b.Entity<Collection>(e =>
        {
            e.HasIndex(x => new { x.LibraryId, x.SortTitle });
            e.HasIndex(x => x.TmdbCollectionId);
            e.Property(x => x.Name).HasMaxLength(120);
            e.Property(x => x.SortTitle).HasMaxLength(120);
            e.Property(x => x.Overview).HasMaxLength(4000);
            e.Property(x => x.Sort).HasMaxLength(16);
            e.Property(x => x.RulesJson).HasMaxLength(4000);
        });
        b.Entity<CollectionItem>(e =>
        {
            // The composite key lets an item appear at most once per collection. Because the key
            // leads with CollectionId, the separate ItemId index covers lookups from the item
            // side.
            e.HasKey(x => new { x.CollectionId, x.ItemId });
            e.HasIndex(x => x.ItemId);
            // Deleting a Collection row also deletes its CollectionItem membership rows.
            e.HasOne<Collection>().WithMany().HasForeignKey(x => x.CollectionId)
             .OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<NewsletterRun>(e =>
        {
            e.HasIndex(x => x.SentAtUtc);
            e.Property(x => x.Error).HasMaxLength(1000);
        });
        // Rows are stored as UTC; reads restore DateTimeKind.Utc.
        var utcDates = new ValueConverter<DateTime, DateTime>(
            v => v.Kind == DateTimeKind.Utc ? v : v.ToUniversalTime(),
            v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
        // This applies utcDates to every DateTime and DateTime? property in the model at this
        // point. On write, Utc values pass through unchanged, while Local or Unspecified values go
        // through ToUniversalTime, which treats Unspecified as local time. For example, at UTC+2 a
        // 14:00 Local value is stored as 12:00. On read, the stored 12:00 is only relabelled as
        // Utc and not shifted.
        foreach (var p in b.Model.GetEntityTypes().SelectMany(t => t.GetProperties()))
        {
            // Both types must be checked because a DateTime? property reports Nullable<DateTime>
            // as its ClrType. EF Core does not pass nulls through the converter.
            if (p.ClrType == typeof(DateTime) || p.ClrType == typeof(DateTime?))
                p.SetValueConverter(utcDates);
        }
        b.Entity<User>(e =>
        {
            // Uniqueness is enforced on NormalizedUsername rather than Username. Two users whose
            // names normalize to the same value cannot both be saved.
            e.HasIndex(x => x.NormalizedUsername).IsUnique();
            e.Property(x => x.Username).HasMaxLength(64);
            e.Property(x => x.NormalizedUsername).HasMaxLength(64);
            e.Property(x => x.Email).HasMaxLength(254);
            e.Property(x => x.UiLanguage).HasMaxLength(8);
            e.Property(x => x.LastSeenAddress).HasMaxLength(64);
            e.Property(x => x.LastSeenClient).HasMaxLength(120);
        });
        b.Entity<Invite>(e =>
        {
            // The unique index on TokenHash means each invite token hash matches at most one
            // Invite row.
            e.HasIndex(x => x.TokenHash).IsUnique();
        });
        b.Entity<SettingEntry>(e =>
        {
            // Settings are keyed by their string Key, so each key holds a single row. Adding an
            // entry for a key that already exists fails; the existing row must be updated instead.
            e.HasKey(x => x.Key);
        });
        b.Entity<BackupTarget>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(100);
        });
        b.Entity<BackupRun>(e =>
        {
            // This index serves reading one target's runs bounded or ordered by start time.
            e.HasIndex(x => new { x.TargetId, x.StartedAtUtc });
        });
    }

    private static void ConfigureStats(ModelBuilder b)
    {
        b.Entity<PlaybackProblem>(e =>
        {
            e.HasIndex(x => x.AtUtc);
            e.Property(x => x.Title).HasMaxLength(400);
            e.Property(x => x.Kind).HasMaxLength(32);
            e.Property(x => x.Device).HasMaxLength(100);
            e.Property(x => x.Platform).HasMaxLength(32);
            e.Property(x => x.AppVersion).HasMaxLength(32);
            e.Property(x => x.Method).HasMaxLength(16);
            e.Property(x => x.VideoCodec).HasMaxLength(32);
            e.Property(x => x.Decoder).HasMaxLength(32);
            e.Property(x => x.Action).HasMaxLength(32);
            e.Property(x => x.Detail).HasMaxLength(1000);
        });
        // Runs are indexed by user and by profile over StartedAtUtc, and by StartedAtUtc alone for
        // server-wide time ranges. The (ProfileId, ItemId, LastSeenUtc) index serves one profile's
        // records for one item ordered by LastSeenUtc.
        b.Entity<PlayRecord>(e =>
        {
            e.Property(x => x.Title).HasMaxLength(400);
            e.Property(x => x.ShowTitle).HasMaxLength(400);
            e.Property(x => x.Device).HasMaxLength(100);
            e.HasIndex(x => new { x.UserId, x.StartedAtUtc });
            e.HasIndex(x => x.StartedAtUtc);
            e.HasIndex(x => new { x.ProfileId, x.ItemId, x.LastSeenUtc });
            e.HasIndex(x => new { x.ProfileId, x.StartedAtUtc });
        });
        b.Entity<ServerSample>(e =>
        {
            // The composite key allows one sample per bucket per instant. Adding a second sample
            // with the same Bucket and AtUtc fails instead of replacing the first.
            e.HasKey(x => new { x.Bucket, x.AtUtc });
        });
        b.Entity<LoginEvent>(e =>
        {
            e.Property(x => x.Username).HasMaxLength(100);
            e.Property(x => x.Failure).HasMaxLength(40);
            e.Property(x => x.Kind).HasMaxLength(20);
            e.Property(x => x.Client).HasMaxLength(120);
            e.Property(x => x.Device).HasMaxLength(100);
            e.Property(x => x.IpAddress).HasMaxLength(64);
            // The (UserId, AtUtc) index serves one user's login history by time, and the AtUtc
            // index serves time ranges across all users.
            e.HasIndex(x => new { x.UserId, x.AtUtc });
            e.HasIndex(x => x.AtUtc);
        });
    }

    private static void ConfigureProfiles(ModelBuilder b)
    {
        b.Entity<Profile>(e =>
        {
            e.HasIndex(x => new { x.UserId, x.SortOrder });
            e.Property(x => x.Name).HasMaxLength(40);
            e.Property(x => x.UiLanguage).HasMaxLength(8);
            e.Property(x => x.PreferredAudioLanguage).HasMaxLength(16);
            e.Property(x => x.FallbackAudioLanguage).HasMaxLength(16);
            e.Property(x => x.PreferredSubtitleLanguage).HasMaxLength(16);
            e.Property(x => x.FallbackSubtitleLanguage).HasMaxLength(16);
            // IsMain and HasScreenTime get no columns. Their values are never stored, and LINQ
            // queries that filter on them cannot be translated to SQL.
            e.Ignore(x => x.IsMain);
            e.Ignore(x => x.HasScreenTime);
        });
        b.Entity<Watchlist>(e =>
        {
            e.HasIndex(x => x.ProfileId);
            // The unique index on ShareToken means a share token resolves to at most one
            // watchlist.
            e.HasIndex(x => x.ShareToken).IsUnique();
            e.Property(x => x.Name).HasMaxLength(60);
            e.Property(x => x.ShareToken).HasMaxLength(64);
        });
        b.Entity<WatchlistEntry>(e =>
        {
            // The table name is pinned to WatchlistItems. The key lets an item appear once per
            // list, and the (ProfileId, ItemId) index serves checks across all of a profile's
            // lists.
            e.ToTable("WatchlistItems");
            e.HasKey(x => new { x.ListId, x.ItemId });
            e.HasIndex(x => new { x.ListId, x.AddedAtUtc });
            e.HasIndex(x => new { x.ProfileId, x.ItemId });
            e.HasIndex(x => x.ItemId);
        });
        b.Entity<MediaSegment>(e =>
        {
            e.HasIndex(x => x.FileId);
            e.Property(x => x.Source).HasMaxLength(16);
        });
    }

    private static void ConfigureLive(ModelBuilder b)
    {
        b.Entity<IptvSource>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(100);
            e.Property(x => x.M3uUrl).HasMaxLength(2000);
            e.Property(x => x.XmltvUrl).HasMaxLength(2000);
            e.Property(x => x.UserAgent).HasMaxLength(300);
        });
        b.Entity<LiveChannel>(e =>
        {
            // (SourceId, Position) serves reading one source's channels in position order, and the
            // separate TvgId index serves lookups by that id.
            e.HasIndex(x => new { x.SourceId, x.Position });
            e.HasIndex(x => x.TvgId);
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.Group).HasMaxLength(200);
            e.Property(x => x.LogoUrl).HasMaxLength(2000);
            e.Property(x => x.TvgId).HasMaxLength(200);
            e.Property(x => x.StreamUrl).HasMaxLength(2000);
        });
        b.Entity<EpgProgramme>(e =>
        {
            e.HasIndex(x => new { x.ChannelId, x.StartUtc });
            // EndUtc is indexed on its own, so programmes can be found by end time across all
            // channels, for example those that ended before a cutoff.
            e.HasIndex(x => x.EndUtc);
            e.Property(x => x.Title).HasMaxLength(400);
            e.Property(x => x.SubTitle).HasMaxLength(400);
            e.Property(x => x.Category).HasMaxLength(100);
        });
    }

    private static void ConfigureLibrary(ModelBuilder b)
    {
        b.Entity<Library>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(100);
        });
        b.Entity<NetworkShare>(e =>
        {
            // Two shares cannot be stored with the same Root string.
            e.HasIndex(x => x.Root).IsUnique();
            e.Property(x => x.Root).HasMaxLength(260);
        });
        b.Entity<UserGroup>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(60);
            e.Property(x => x.Description).HasMaxLength(300);
        });
        b.Entity<MediaItem>(e =>
        {
            e.Property(x => x.Title).HasMaxLength(400);
            e.Property(x => x.SortTitle).HasMaxLength(400);
            // Each composite index serves filters on its leading columns. For example, (LibraryId,
            // Type, SortTitle) fits one library's items of one type in title order, and (ParentId,
            // SeasonNumber, EpisodeNumber) fits a parent's children in numbered order.
            e.HasIndex(x => new { x.LibraryId, x.Type, x.SortTitle });
            e.HasIndex(x => new { x.LibraryId, x.Type, x.AddedAtUtc });
            e.HasIndex(x => new { x.ParentId, x.SeasonNumber, x.EpisodeNumber });
            e.HasIndex(x => x.ShowId);
            e.HasIndex(x => new { x.Type, x.MetadataState });
            e.HasIndex(x => x.TmdbId);
            e.HasIndex(x => x.FolderPath);
            e.HasIndex(x => new { x.ParentId, x.TakenAtUtc });
            e.Property(x => x.Artist).HasMaxLength(300);
            e.Property(x => x.Place).HasMaxLength(300);
            e.Property(x => x.Camera).HasMaxLength(200);
            e.Property(x => x.SourceUrl).HasMaxLength(2000);
            e.Property(x => x.ExternalId).HasMaxLength(500);
            e.HasIndex(x => new { x.ParentId, x.ExternalId });
        });
        b.Entity<PodcastFeed>(e =>
        {
            // PodcastFeed is keyed by ItemId, so an item has at most one feed row and that row is
            // found by the item's id.
            e.HasKey(x => x.ItemId);
            e.HasIndex(x => x.LibraryId);
            e.Property(x => x.FeedUrl).HasMaxLength(2000);
            e.Property(x => x.LastError).HasMaxLength(500);
            e.Property(x => x.ETag).HasMaxLength(200);
            e.Property(x => x.LastModified).HasMaxLength(100);
        });
        b.Entity<MediaFile>(e =>
        {
            // The unique index on Path maps a file path to one MediaFile row, so saving a second
            // row with the same Path fails.
            e.HasIndex(x => x.Path).IsUnique();
            e.HasIndex(x => x.ItemId);
            e.HasIndex(x => new { x.LibraryId, x.ProbedAtUtc });
        });
        b.Entity<PlaybackProgress>(e =>
        {
            // There is one progress row per profile and item, and the key itself finds it. The
            // UpdatedAtUtc index serves a profile's rows ordered by recency.
            e.HasKey(x => new { x.ProfileId, x.ItemId });
            e.HasIndex(x => new { x.ProfileId, x.UpdatedAtUtc });
        });
        b.Entity<UserHomeLayout>(e =>
        {
            // Keying by ProfileId allows at most one home layout row per profile.
            e.HasKey(x => x.ProfileId);
        });
        b.Entity<SeriesFollow>(e =>
        {
            // The composite key allows one follow row per profile and show, and the ShowId index
            // serves finding every profile that follows a show.
            e.HasKey(x => new { x.ProfileId, x.ShowId });
            e.HasIndex(x => x.ShowId);
        });
        b.Entity<Notification>(e =>
        {
            e.HasIndex(x => new { x.ProfileId, x.CreatedAtUtc });
            e.Property(x => x.Kind).HasMaxLength(32);
            e.Property(x => x.Title).HasMaxLength(300);
        });
        b.Entity<MediaRequest>(e =>
        {
            // The (MediaType, TmdbId) index is not unique, so several requests for the same title
            // can be stored side by side.
            e.HasIndex(x => new { x.MediaType, x.TmdbId });
            e.HasIndex(x => new { x.Status, x.CreatedAtUtc });
            e.HasIndex(x => x.ProfileId);
            e.Property(x => x.MediaType).HasMaxLength(8);
            e.Property(x => x.Title).HasMaxLength(300);
            e.Property(x => x.Overview).HasMaxLength(2000);
            e.Property(x => x.AdminNote).HasMaxLength(500);
            e.Property(x => x.Error).HasMaxLength(500);
            e.Property(x => x.SentTo).HasMaxLength(16);
            e.Property(x => x.DecidedBy).HasMaxLength(64);
        });
    }
}
