/*
 * Turns this server's library data into the JSON shapes a media-server client API expects: library
 * views, items, per-profile user data, media sources and stream lists. Context.LoadAsync gathers,
 * in a few queries, the progress, favorites, parent items, best file, episode counts and child
 * counts for a batch of items. Item then fills each item's dictionary from that Context alone, so
 * every item later passed to Item must be in the batch the Context was loaded for. Streams numbers
 * video, audio and subtitle entries so they don't collide, and SubtitleIndex and SubtitleByIndex
 * share that numbering so a requested subtitle index maps back to the same track.
 */
using Marquee.Server.Data;
using Marquee.Server.Media;
using Marquee.Server.Playback;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Marquee.Server.Jellyfin;

public static class JellyfinDtos
{
    public const string ApiVersion = "10.10.3";

    /// <summary>
    /// A null naming policy keeps property names exactly as written, in PascalCase. Null-valued
    /// properties of the anonymous objects are left out, and enums are written as their names
    /// rather than numbers.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Every response goes through these shared options, so naming and null handling match across
    /// endpoints.
    /// </summary>
    public static IResult Ok(object value) => Results.Json(value, Json);

    // clients expect the canonical N-form
    public static string Id(Guid id) => id.ToString("N");

    /// <summary>
    /// One tick is 100 ns, so there are 10,000,000 per second, and the result is rounded to the
    /// nearest tick: 90.25 s gives 902,500,000. Seconds is the inverse and is not rounded:
    /// 15,000,000 gives 1.5.
    /// </summary>
    public static long Ticks(double seconds) => (long)Math.Round(seconds * 10_000_000);
    public static double Seconds(long ticks) => ticks / 10_000_000.0;

    // md5(path)[..16] as lowercase hex
    public static string? Tag(string? file) =>
        string.IsNullOrEmpty(file) ? null :
            Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(file)))[..16];

    /// <summary>
    /// Server-minted id for the pseudo-items that never had one of their own (genres, studios).
    /// Derived from kind and normalized name, so it is stable across calls.
    /// </summary>
    public static Guid NameId(string kind, string name) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes(kind + ":" + name.Trim().ToLowerInvariant())));

    /// <summary>
    /// Show becomes "Series", Album becomes "PhotoAlbum" and Track becomes "Audio". Any type not
    /// listed, including Video and Extra, falls back to "Video".
    /// </summary>
    public static string TypeName(ItemType type) => type switch
    {
        ItemType.Movie => "Movie",
        ItemType.Show => "Series",
        ItemType.Season => "Season",
        ItemType.Episode => "Episode",
        ItemType.MusicVideo => "MusicVideo",
        ItemType.Album => "PhotoAlbum",
        ItemType.Photo => "Photo",
        ItemType.Artist => "MusicArtist",
        ItemType.MusicAlbum => "MusicAlbum",
        ItemType.Track => "Audio",
        _ => "Video",
    };

    /// <summary>
    /// Reverse lookup for one client type name, ignoring case and surrounding spaces: " Series "
    /// gives [Show]. An unknown name returns null, so a caller can tell it apart from a known type.
    /// "video" maps back only to ItemType.Video, even though TypeName also emits "Video" for
    /// unlisted types.
    /// </summary>
    public static ItemType[]? TypesFor(string name) => name.Trim().ToLowerInvariant() switch
    {
        "movie" => [ItemType.Movie],
        "series" => [ItemType.Show],
        "season" => [ItemType.Season],
        "episode" => [ItemType.Episode],
        "musicvideo" => [ItemType.MusicVideo],
        "photoalbum" => [ItemType.Album],
        "photo" => [ItemType.Photo],
        "musicartist" => [ItemType.Artist],
        "musicalbum" => [ItemType.MusicAlbum],
        "audio" => [ItemType.Track],
        "video" => [ItemType.Video],
        _ => null,
    };

    /// <summary>
    /// Photos and OtherVideos both report "homevideos", and any kind not listed reports "movies".
    /// </summary>
    public static string CollectionType(LibraryKind kind) => kind switch
    {
        LibraryKind.Shows => "tvshows",
        LibraryKind.MusicVideos => "musicvideos",
        LibraryKind.Photos or LibraryKind.OtherVideos => "homevideos",
        LibraryKind.Music => "music",
        _ => "movies",
    };

    /// <summary>
    /// These are the types that have children, and they decide the ChildCount and episode-count
    /// handling in Item.
    /// </summary>
    public static bool IsFolder(ItemType type) =>
        type is ItemType.Show or ItemType.Season or ItemType.Album or ItemType.Artist or ItemType.MusicAlbum;

    /// <summary>
    /// Folders get null, which Item writes as "Unknown". Every other non-photo, non-track type,
    /// such as Movie, Episode or Extra, reports "Video".
    /// </summary>
    public static string? MediaType(ItemType type) => type switch
    {
        ItemType.Photo => "Photo",
        ItemType.Track => "Audio",
        _ when IsFolder(type) => null,
        _ => "Video",
    };

    /// <summary>
    /// Only these types get a file looked up in LoadAsync, a CanDownload of true and the playback
    /// fields in Item. Photo and Extra are not playable.
    /// </summary>
    public static bool IsPlayable(ItemType type) => type is
        ItemType.Movie or ItemType.Episode or ItemType.MusicVideo or ItemType.Video or ItemType.Track;

    /// <summary>
    /// Describes a library as a top-level CollectionFolder. Items with no parent use the library id
    /// as their ParentId, which links them to this view. The Etag hashes id plus name, so it
    /// changes when the library is renamed. User data is zeroed because libraries keep no progress.
    /// </summary>
    public static object View(Library lib, Guid serverId, int count) => new
    {
        Name = lib.Name,
        ServerId = Id(serverId),
        Id = Id(lib.Id),
        Etag = Tag(lib.Id + lib.Name),
        DateCreated = lib.CreatedAtUtc,
        CanDelete = false, CanDownload = false,
        SortName = lib.Name.ToLowerInvariant(),
        ExternalUrls = Array.Empty<object>(),
        Path = (string?)null,
        Type = "CollectionFolder",
        CollectionType = CollectionType(lib.Kind),
        IsFolder = true, ParentId = (string?)null,
        ChildCount = count,
        LocationType = "FileSystem",
        ImageTags = new Dictionary<string, string>(),
        BackdropImageTags = Array.Empty<string>(),
        UserData = new
        {
            PlaybackPositionTicks = 0, PlayCount = 0, IsFavorite = false, Played = false,
            Key = Id(lib.Id), ItemId = Id(lib.Id),
        },
        PrimaryImageAspectRatio = 16.0 / 9,
    };

    /// <summary>
    /// The position is reported only while an item is unwatched, so a watched item shows 0 and is
    /// not offered a resume. When unplayed is given (folders), Played means no unplayed children
    /// left; otherwise it follows the progress row. PlayedPercentage prefers the caller's value;
    /// otherwise 1800 s of 5400 s gives 33.33, and it is null when watched or the duration is 0.
    /// With no progress row, counts are 0 and LastPlayedDate is omitted.
    /// </summary>
    public static object UserData(
        Guid itemId, PlaybackProgress? p, bool favorite, int? unplayed = null, double? playedPercentage = null) => new
    {
        PlaybackPositionTicks = p is { Watched: false } ? Ticks(p.PositionSeconds) : 0L,
        PlayCount = p?.PlayCount ?? 0,
        IsFavorite = favorite,
        Played = unplayed is { } left ? left == 0 : (p?.Watched ?? false),
        PlayedPercentage = playedPercentage ?? (p is { Watched: false, DurationSeconds: > 0 }
            ? Math.Round(p.PositionSeconds / p.DurationSeconds * 100, 2) : (double?)null),
        UnplayedItemCount = unplayed,
        LastPlayedDate = p?.UpdatedAtUtc,
        ItemId = Id(itemId), Key = Id(itemId),
    };

    /// <summary>
    /// Per-request snapshot keyed by item id, holding everything Item needs so describing a batch
    /// costs no query per item.
    /// </summary>
    public sealed class Context
    {
        public required Guid ServerId { get; init; }
        /// <summary>
        /// The requesting profile's progress row for each batch item, with no entry when it has
        /// none.
        /// </summary>
        public required Dictionary<Guid, PlaybackProgress> Progress { get; init; }
        /// <summary>
        /// Ids of batch items on the profile's watchlist, reported as IsFavorite.
        /// </summary>
        public required HashSet<Guid> Favorites { get; init; }
        /// <summary>
        /// Shows and parents referenced by the batch, plus the batch items themselves.
        /// </summary>
        public required Dictionary<Guid, MediaItem> Parents { get; init; }
        /// <summary>
        /// One file per playable item: the tallest one.
        /// </summary>
        public required Dictionary<Guid, MediaFile> Files { get; init; }
        /// <summary>
        /// For each show or season in the batch that has episodes: total episodes and how many this
        /// profile has watched.
        /// </summary>
        public required Dictionary<Guid, (int total, int played)> EpisodeCounts { get; init; }
        /// <summary>
        /// Number of direct children per folder item. Folders with no children have no entry.
        /// </summary>
        public required Dictionary<Guid, int> ChildCounts { get; init; }

        /// <summary>Resolve everything needed to describe a batch of items in a few queries.</summary>
        public static async Task<Context> LoadAsync(
            MarqueeDb db, Guid serverId, Guid profileId,
            IReadOnlyCollection<MediaItem> items, CancellationToken ct)
        {
            // Progress and favorites below are fetched for all these ids, folders included.
            var ids = items.Select(i => i.Id).ToList();
            // OfType drops null ShowId and ParentId values, and Except skips parents already in
            // the batch so they aren't queried again.
            var parentIds = items.SelectMany(i => new[] { i.ShowId, i.ParentId })
                .OfType<Guid>().Distinct().Except(ids).ToList();

            var parents = await db.Items.AsNoTracking().Where(i => parentIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
            // Batch items are added after the query so that an episode whose season or show is in
            // the same batch still finds it.
            foreach (var i in items) parents[i.Id] = i;

            // Only playable items carry files worth describing, so the file query is limited to
            // them.
            var playable = items.Where(i => IsPlayable(i.Type)).Select(i => i.Id).ToList();
            // highest-resolution file per item, picked in C#
            var files = await db.Files.AsNoTracking().Where(f => playable.Contains(f.ItemId)).ToListAsync(ct);
            // A null Height counts as 0, so a 2160 file beats a 1080 one. Files of equal height
            // keep whichever the query returned first.
            var filesByItem = files.GroupBy(f => f.ItemId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(f => f.Height ?? 0).First());

            var shows = items.Where(i => i.Type == ItemType.Show).Select(i => i.Id).ToList();
            var seasons = items.Where(i => i.Type == ItemType.Season).Select(i => i.Id).ToList();

            // Stays empty when the batch has no shows or seasons, which skips both queries below.
            var counts = new Dictionary<Guid, (int, int)>();
            if (shows.Count + seasons.Count > 0)
            {
                // A single query finds episodes of any requested show, matched by ShowId, or of
                // any requested season, matched by ParentId. Only ids are projected.
                var episodes = await db.Items.AsNoTracking()
                    .Where(e => e.Type == ItemType.Episode
                        && ((e.ShowId != null && shows.Contains(e.ShowId.Value))
                            || (e.ParentId != null && seasons.Contains(e.ParentId.Value))))
                    .Select(e => new { e.Id, e.ShowId, e.ParentId })
                    .ToListAsync(ct);
                var episodeIds = episodes.Select(e => e.Id).ToList();

                // Only this profile's rows marked Watched count toward the played totals.
                var watched = (await db.Progress.AsNoTracking()
                    .Where(p => p.ProfileId == profileId && p.Watched && episodeIds.Contains(p.ItemId))
                    .Select(p => p.ItemId)
                    .ToListAsync(ct)).ToHashSet();

                // Shows are grouped by ShowId and seasons by ParentId: a show with 10 episodes, 4
                // of them watched, gets (10, 4). A show or season with no episodes gets no entry,
                // so Item takes its plain-folder branch.
                foreach (var g in episodes.Where(e => e.ShowId != null && shows.Contains(e.ShowId.Value)).GroupBy(e => e.ShowId!.Value))
                    counts[g.Key] = (g.Count(), g.Count(e => watched.Contains(e.Id)));
                foreach (var g in episodes.Where(e => e.ParentId != null && seasons.Contains(e.ParentId.Value)).GroupBy(e => e.ParentId!.Value))
                    counts[g.Key] = (g.Count(), g.Count(e => watched.Contains(e.Id)));
            }

            var folders = items.Where(i => IsFolder(i.Type)).Select(i => i.Id).ToList();
            // Counts direct children only, grouped in the database. When the batch has no folders
            // the query is skipped.
            var childCounts = folders.Count == 0 ? new Dictionary<Guid, int>() :
                await db.Items.AsNoTracking().Where(c => c.ParentId != null && folders.Contains(c.ParentId.Value))
                    .GroupBy(c => c.ParentId!.Value)
                    .Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count, ct);

            return new Context
            {
                ServerId = serverId,
                Progress = await db.Progress.AsNoTracking()
                    .Where(p => p.ProfileId == profileId && ids.Contains(p.ItemId))
                    .ToDictionaryAsync(p => p.ItemId, ct),
                Favorites = (await db.WatchlistItems.AsNoTracking()
                    .Where(w => w.ProfileId == profileId && ids.Contains(w.ItemId))
                    .Select(w => w.ItemId)
                    .ToListAsync(ct)).ToHashSet(),
                Parents = parents,
                Files = filesByItem,
                EpisodeCounts = counts,
                ChildCounts = childCounts,
            };
        }
    }

    /// <summary>
    /// Builds one item's response from the item and the Context. Later blocks add fields or
    /// overwrite base entries by item type. When sources are given, MediaSources and MediaStreams
    /// are added, and admin decides whether full file paths are exposed.
    /// </summary>
    public static Dictionary<string, object?> Item(
        MediaItem i, Context ctx, IReadOnlyList<MediaFile>? sources = null, bool admin = false)
    {
        // A season is looked up only for episodes, because for other types ParentId points at an
        // album, a show or another parent.
        var show = i.ShowId is { } sid ? ctx.Parents.GetValueOrDefault(sid) : null;
        var season = i.Type == ItemType.Episode && i.ParentId is { } pid ? ctx.Parents.GetValueOrDefault(pid) : null;
        var file = ctx.Files.GetValueOrDefault(i.Id);
        // The file's measured duration wins over RuntimeMinutes. With no file and 95 minutes,
        // runtime is 5700 s, which is 57,000,000,000 ticks.
        double? runtime = file?.DurationSeconds ?? (i.RuntimeMinutes is { } m ? m * 60.0 : null);
        ctx.Progress.TryGetValue(i.Id, out var p);

        // Tag returns null for a missing path, so an image with no file gets no ImageTags entry.
        // Thumb uses the backdrop, or else the still.
        var poster = PrimaryImage(i);
        var images = new Dictionary<string, string>();
        if (Tag(poster) is { } pt) images["Primary"] = pt;
        if (Tag(i.Logo) is { } lt) images["Logo"] = lt;
        if (Tag(i.Backdrop ?? i.Still) is { } bt) images["Thumb"] = bt;

        // Dictionary entries are written even when null. PremiereDate is the release date at
        // midnight UTC, or else the time a photo was taken. Genre and studio ids come from NameId,
        // so the same name gets the same id on every item. CommunityRating is rounded to one
        // place, so 7.46 becomes 7.5. The aspect ratio is 16:9 for still-based video types, 1:1
        // for music and 2:3 for posters.
        var dto = new Dictionary<string, object?>
        {
            ["Name"] = i.Title,
            ["OriginalTitle"] = i.OriginalTitle,
            ["ServerId"] = Id(ctx.ServerId),
            ["Id"] = Id(i.Id),
            ["Etag"] = Tag(i.Id + "" + i.UpdatedAtUtc.Ticks), // md5, hex
            ["DateCreated"] = i.AddedAtUtc,
            ["CanDelete"] = false,
            ["CanDownload"] = IsPlayable(i.Type),
            ["SortName"] = string.IsNullOrEmpty(i.SortTitle) ? i.Title : i.SortTitle,
            ["PremiereDate"] = i.ReleaseDate?.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc) ?? i.TakenAtUtc,
            ["ProductionYear"] = i.Year,
            ["Overview"] = i.Overview,
            ["Taglines"] = string.IsNullOrEmpty(i.Tagline) ? Array.Empty<string>() : new[] { i.Tagline },
            ["Genres"] = i.Genres,
            ["GenreItems"] = i.Genres.Select(g => new { Name = g, Id = Id(NameId("genre", g)) }),
            ["Studios"] = string.IsNullOrEmpty(i.Studio) ? Array.Empty<object>()
                : new object[] { new { Name = i.Studio, Id = Id(NameId("studio", i.Studio)) } },
            ["OfficialRating"] = i.ContentRating,
            ["CommunityRating"] = i.TmdbRating is { } r ? Math.Round(r, 1) : null,
            ["CriticRating"] = i.RottenTomatoes,
            ["RunTimeTicks"] = runtime is { } t ? Ticks(t) : null,
            ["ProviderIds"] = Providers(i),
            ["ExternalUrls"] = Array.Empty<object>(),
            ["Type"] = TypeName(i.Type),
            ["IsFolder"] = IsFolder(i.Type),
            ["MediaType"] = MediaType(i.Type) ?? "Unknown",
            ["LocationType"] = "FileSystem",
            ["ImageTags"] = images,
            ["BackdropImageTags"] = Tag(i.Backdrop) is { } bdt ? new[] { bdt } : Array.Empty<string>(),
            ["PrimaryImageAspectRatio"] = i.Type is ItemType.Episode or ItemType.MusicVideo or ItemType.Video ? 16.0 / 9
                : i.Type is ItemType.Artist or ItemType.MusicAlbum or ItemType.Track ? 1.0 : 2.0 / 3,
            ["People"] = Array.Empty<object>(),
            ["Chapters"] = Array.Empty<object>(),
            ["LockedFields"] = Array.Empty<string>(),
            ["LockData"] = false,
        };

        // Tracks get a null VideoType. HasSubtitles is true only when the stored subtitle JSON is
        // longer than two characters, so an empty list such as [] counts as none.
        if (IsPlayable(i.Type))
        {
            dto["VideoType"] = i.Type == ItemType.Track ? null : "VideoFile";
            dto["Container"] = file is null ? null : PlaybackPlanner.ContainerFamily(file.Container);
            dto["HasSubtitles"] = file?.SubtitlesJson is { Length: > 2 };
            dto["Width"] = file?.Width;
            dto["Height"] = file?.Height;
            dto["MediaSourceCount"] = 1;
            dto["LocationType"] = "FileSystem";
        }

        // Applies to anything with a ShowId, seasons and episodes alike. The show's backdrop also
        // serves as its thumb, and ParentLogoItemId is set only when the show has a logo.
        if (show is not null)
        {
            dto["SeriesId"] = Id(show.Id);
            dto["SeriesName"] = show.Title;
            dto["SeriesPrimaryImageTag"] = Tag(show.Poster);
            dto["ParentBackdropItemId"] = Id(show.Id);
            dto["ParentBackdropImageTags"] = Tag(show.Backdrop) is { } sbt ? new[] { sbt } : Array.Empty<string>();
            dto["ParentLogoItemId"] = show.Logo is null ? null : Id(show.Id);
            dto["ParentLogoImageTag"] = Tag(show.Logo);
            dto["ParentThumbItemId"] = Id(show.Id);
            dto["ParentThumbImageTag"] = Tag(show.Backdrop);
        }

        // A season's parent is its show, while an episode's parent is its season. SeasonName falls
        // back to, for example, "Season 3" when the season isn't loaded.
        if (i.Type == ItemType.Season)
        {
            dto["IndexNumber"] = i.SeasonNumber;
            dto["ParentId"] = i.ShowId is { } ssid ? Id(ssid) : null;
        }
        else if (i.Type == ItemType.Episode)
        {
            dto["IndexNumber"] = i.EpisodeNumber;
            dto["IndexNumberEnd"] = i.EpisodeNumberEnd;
            dto["ParentIndexNumber"] = i.SeasonNumber;
            dto["SeasonId"] = i.ParentId is { } epid ? Id(epid) : null;
            dto["SeasonName"] = season?.Title ?? (i.SeasonNumber is { } s ? $"Season {s}" : null);
            dto["ParentId"] = i.ParentId is { } spId ? Id(spId) : null;
        }
        else
        {
            // Items with no parent point at their library, matching the Id that View gives the
            // library.
            dto["ParentId"] = i.ParentId is { } parId ? Id(parId) : Id(i.LibraryId);
        }

        // The album title is found only if the album is in Context.Parents, which holds the batch
        // and its referenced parents.
        if (i.Type == ItemType.Track)
        {
            dto["Album"] = i.ParentId is { } al ? ctx.Parents.GetValueOrDefault(al)?.Title : null;
            dto["AlbumId"] = i.ParentId is { } aid ? Id(aid) : null;
            dto["Artists"] = i.Artist is null ? Array.Empty<string>() : new[] { i.Artist };
            dto["AlbumArtist"] = i.Artist;
            dto["IndexNumber"] = i.EpisodeNumber; // track number
        }
        else if (i.Type is ItemType.MusicVideo or ItemType.MusicAlbum)
        {
            dto["Artists"] = i.Artist is null ? Array.Empty<string>() : new[] { i.Artist };
            dto["AlbumArtist"] = i.Artist;
        }

        // Shows and seasons with episodes report every episode as RecursiveItemCount. ChildCount
        // prefers the number of direct children, such as a show's seasons, and falls back to the
        // episode total. With 8 episodes and 3 watched, unplayed is 5 and PlayedPercentage is
        // 37.5.
        if (IsFolder(i.Type))
        {
            if (ctx.EpisodeCounts.TryGetValue(i.Id, out var c))
            {
                dto["RecursiveItemCount"] = c.total;
                dto["ChildCount"] = ctx.ChildCounts.GetValueOrDefault(i.Id, c.total);
                dto["UserData"] = UserData(i.Id, p, ctx.Favorites.Contains(i.Id),
                    unplayed: c.total - c.played,
                    playedPercentage: c.total == 0 ? 0 : Math.Round(c.played * 100.0 / c.total, 2));
            }
            else
            {
                // Other folders report 0 children when they have no entry.
                dto["ChildCount"] = ctx.ChildCounts.GetValueOrDefault(i.Id);
                dto["UserData"] = UserData(i.Id, p, ctx.Favorites.Contains(i.Id));
            }
        }
        else dto["UserData"] = UserData(i.Id, p, ctx.Favorites.Contains(i.Id));

        if (sources is not null)
        {
            // Every file is a version of the title.
            dto["MediaSources"] = sources.Select(f => MediaSource(f, i, admin)).ToList();
            // Top-level MediaStreams describe only the first source. The per-source streams sit
            // inside each MediaSource.
            dto["MediaStreams"] = sources.Count > 0 ? Streams(sources[0]) : new List<Dictionary<string, object?>>();
        }
        return dto;
    }

    /// <summary>
    /// Episodes, videos and extras prefer a still frame, while everything else prefers its poster,
    /// each falling back to the other.
    /// </summary>
    public static string? PrimaryImage(MediaItem i) =>
        i.Type is ItemType.Episode or ItemType.Video or ItemType.Extra
            ? i.Still ?? i.Poster
            : i.Poster ?? i.Still;

    /// <summary>
    /// Only ids the item actually has are included, and they are formatted with the invariant
    /// culture so digits are never localized.
    /// </summary>
    private static Dictionary<string, string> Providers(MediaItem i)
    {
        var ids = new Dictionary<string, string>();
        if (i.TmdbId is { } tmdb) ids["Tmdb"] = tmdb.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(i.ImdbId)) ids["Imdb"] = i.ImdbId;
        if (i.TvdbId is { } tvdb) ids["Tvdb"] = tvdb.ToString(CultureInfo.InvariantCulture);
        return ids;
    }

    /// <summary>
    /// The default audio stream is the one flagged Default, or else the first, or null when there
    /// is no audio. The ETag changes whenever the file's modification time does. The source name is
    /// the resolution label, falling back to the item title.
    /// </summary>
    public static Dictionary<string, object?> MediaSource(MediaFile f, MediaItem item, bool admin)
    {
        var streams = Streams(f);
        var audio = PlaybackEndpoints.Audio(f);
        var defAudio = audio.FirstOrDefault(a => a.Default) ?? audio.FirstOrDefault();

        return new Dictionary<string, object?>
        {
            ["Protocol"] = "File", ["Id"] = Id(f.Id),
            // only admins see the full path
            ["Path"] = admin ? f.Path : Path.GetFileName(f.Path),
            ["Type"] = "Default", ["Container"] = PlaybackPlanner.ContainerFamily(f.Container),
            ["Size"] = f.Size, ["Name"] = VersionName(f) ?? item.Title,
            ["IsRemote"] = false,
            ["ETag"] = Tag(f.Id + "" + f.ModifiedAtUtc.Ticks),
            ["RunTimeTicks"] = f.DurationSeconds is { } d ? Ticks(d) : null,
            ["ReadAtNativeFramerate"] = false, ["IgnoreDts"] = false, ["IgnoreIndex"] = false, ["GenPtsInput"] = false,
            ["SupportsTranscoding"] = true, ["SupportsDirectStream"] = true, ["SupportsDirectPlay"] = true,
            ["IsInfiniteStream"] = false, ["UseMostCompatibleTranscodingProfile"] = false,
            ["RequiresOpening"] = false, ["RequiresClosing"] = false, ["RequiresLooping"] = false, ["SupportsProbing"] = true,
            ["VideoType"] = item.Type == ItemType.Track ? null : "VideoFile",
            ["MediaStreams"] = streams,
            ["MediaAttachments"] = Array.Empty<object>(), ["Formats"] = Array.Empty<string>(),
            ["Bitrate"] = f.Bitrate,
            ["RequiredHttpHeaders"] = new Dictionary<string, string>(),
            ["TranscodingSubProtocol"] = "http",
            ["DefaultAudioStreamIndex"] = defAudio?.Index,
            ["DefaultSubtitleStreamIndex"] = -1,
            ["HasSegments"] = false,
        };
    }

    /// <summary>
    /// Matched from the top: 2160 gives "4K", 1440 gives "1080p", 720 gives "720p" and 480 gives
    /// "SD". A null or 0 height gives null.
    /// </summary>
    private static string? VersionName(MediaFile f) => f.Height switch
    {
        >= 2000 => "4K", >= 1000 => "1080p", >= 700 => "720p", > 0 => "SD", _ => null,
    };

    // Embedded subtitles keep their stream index; external or unindexed ones get 1000 + their position.
    public static int SubtitleIndex(SubtitleStream s, IReadOnlyList<SubtitleStream> all)
        => s.ExternalPath is null && s.Index >= 0 ? s.Index : 1000 + all.ToList().IndexOf(s);

    /// <summary>
    /// Recomputes indices over the same deserialized list that Streams uses, so the index in a
    /// subtitle DeliveryUrl resolves back to the same track. Returns null when no index matches.
    /// </summary>
    public static SubtitleStream? SubtitleByIndex(MediaFile f, int index)
    {
        var subs = LibraryScanner.Deserialize(f.SubtitlesJson);
        return subs.FirstOrDefault(s => SubtitleIndex(s, subs) == index);
    }

    /// <summary>
    /// Lists video first, then audio, then subtitles. Audio and embedded subtitles keep their own
    /// indices, and the video entry takes a free one.
    /// </summary>
    public static List<Dictionary<string, object?>> Streams(MediaFile f)
    {
        var audio = PlaybackEndpoints.Audio(f);
        var subs = LibraryScanner.Deserialize(f.SubtitlesJson);
        // External subtitles are left out because they are numbered from 1000 and can't collide
        // here.
        var used = audio.Select(a => a.Index)
            .Concat(subs.Where(s => s.ExternalPath is null).Select(s => s.Index)).ToHashSet();
        // With audio at 1 and a subtitle at 2, video gets 0. With audio at 0 and 1, video gets 2.
        int next = Enumerable.Range(0, 100).First(n => !used.Contains(n)); // first index not taken by audio or embedded subtitles

        var list = new List<Dictionary<string, object?>>();

        // Files with no video codec, such as audio-only files, get no video entry.
        if (f.VideoCodec is { } vc)
        {
            // Any non-empty range other than "SDR" counts as HDR. The range type is decided by the
            // first match: "DV HDR10" gives DOVI and "HDR10+" gives HDR10Plus. Trim removes the
            // leading space when VersionName is null, so a 2160 hevc HDR10 file shows "4K HEVC
            // HDR10".
            var hdr = f.DynamicRange is { Length: > 0 } dr && !dr.Equals("SDR", StringComparison.OrdinalIgnoreCase);
            list.Add(new()
            {
                ["Type"] = "Video", ["Index"] = next, ["Codec"] = vc, ["Profile"] = f.VideoProfile,
                ["Width"] = f.Width, ["Height"] = f.Height, ["BitDepth"] = f.BitDepth, ["BitRate"] = f.Bitrate,
                ["IsDefault"] = true, ["IsForced"] = false, ["IsExternal"] = false, ["IsInterlaced"] = false,
                ["IsAVC"] = vc == "h264",
                ["VideoRange"] = hdr ? "HDR" : "SDR",
                ["VideoRangeType"] = f.DynamicRange switch
                {
                    var x when x?.Contains("Dolby", StringComparison.OrdinalIgnoreCase) == true
                        || x?.Contains("DV", StringComparison.Ordinal) == true => "DOVI",
                    var x when x?.Contains("HLG", StringComparison.OrdinalIgnoreCase) == true => "HLG",
                    var x when x?.Contains("10+", StringComparison.Ordinal) == true => "HDR10Plus",
                    _ when hdr => "HDR10",
                    _ => "SDR",
                },
                ["DisplayTitle"] = (VersionName(f) + " " + vc.ToUpperInvariant() + (hdr ? " " + f.DynamicRange : "")).Trim(),
                ["SupportsExternalStream"] = false,
            });
        }

        // The display title joins only non-empty parts. An aac track with 6 channels and no
        // language shows "AAC - 5.1".
        foreach (var a in audio)
        {
            list.Add(new()
            {
                ["Type"] = "Audio", ["Index"] = a.Index, ["Codec"] = a.Codec, ["Profile"] = a.Profile,
                ["Language"] = a.Language, ["Title"] = a.Title, ["Channels"] = a.Channels,
                ["ChannelLayout"] = a.ChannelLayout, ["BitRate"] = a.Bitrate,
                ["IsDefault"] = a.Default, ["IsForced"] = false, ["IsExternal"] = false,
                ["DisplayTitle"] = string.Join(" - ", new[]
                {
                    LanguageName(a.Language), a.Codec.ToUpperInvariant(), ChannelName(a.Channels),
                }.Where(x => !string.IsNullOrEmpty(x))),
                ["SupportsExternalStream"] = false,
            });
        }

        // The same idx goes into Index and the DeliveryUrl, which keeps it in step with
        // SubtitleByIndex. Subrip is reported as srt, both in Codec and in the display title.
        foreach (var s in subs)
        {
            var idx = SubtitleIndex(s, subs);
            list.Add(new()
            {
                ["Type"] = "Subtitle", ["Index"] = idx,
                ["Codec"] = s.Codec == "subrip" ? "srt" : s.Codec,
                ["Language"] = s.Language, ["Title"] = s.Title,
                ["IsDefault"] = s.Default, ["IsForced"] = s.Forced, ["IsHearingImpaired"] = s.HearingImpaired,
                ["IsExternal"] = s.ExternalPath is not null,
                ["IsTextSubtitleStream"] = s.IsText,
                ["SupportsExternalStream"] = s.IsText,
                // text subtitles are served separately; image subtitles stay embedded
                ["DeliveryMethod"] = s.IsText ? "External" : "Embed",
                ["DeliveryUrl"] = s.IsText ? $"/Videos/{Id(f.ItemId)}/{Id(f.Id)}/Subtitles/{idx}/0/Stream.srt" : null,
                ["IsExternalUrl"] = false,
                ["DisplayTitle"] = string.Join(" - ", new[]
                {
                    LanguageName(s.Language), s.Forced ? "Forced" : null , s.HearingImpaired ? "SDH" : null,
                    (s.Codec == "subrip" ? "srt" : s.Codec).ToUpperInvariant(),
                }.Where(x => !string.IsNullOrEmpty(x))),
            });
        }

        return list;
    }

    /// <summary>ffmpeg-style three-letter code to something a human can read, or null to show the track by its title</summary>
    private static string? LanguageName(string? code)
    {
        // A missing or "und" code returns null so the language drops out of display titles. A code
        // with no matching culture is shown as it is.
        if (string.IsNullOrEmpty(code) || code == "und") return null;
        try { return CultureInfo.GetCultureInfo(LanguageCodes.Normalize(code) ?? code).EnglishName; }
        catch (CultureNotFoundException) { return code; }
    }

    /// <summary>
    /// Common layouts are named, and other positive counts read like "4 ch". Zero or a negative
    /// count gives null and is left out of the title.
    /// </summary>
    private static string? ChannelName(int channels) => channels switch
    {
        1 => "Mono", 2 => "Stereo", 6 => "5.1", 8 => "7.1", > 0 => $"{channels} ch", _ => null,
    };

    /// <summary>
    /// The total is the full match count, not the size of this page, and start is the offset the
    /// page begins at.
    /// </summary>
    public static object Page(IEnumerable<object> items, int total, int start) =>
        new { Items = items, TotalRecordCount = total, StartIndex = start };
}
