using System.Text.Json;
using System.Text.RegularExpressions;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Marquee.Server.Music;

/// <summary>The music step, run after the filesystem scan. Takes every song that has been probed but not yet
/// placed, reads its tags, derives the artist and album from what is there (tags first, the folder layout when
/// a file has none), and builds the artist/album/song tree. Afterwards it picks album covers and artist
/// pictures from the images lying beside the songs.</summary>
public sealed partial class MusicOrganizer
{
    public const string VariousArtists = "Various Artists";
    public const string UnknownArtist = "Unknown artist";
    public const string UnknownAlbum = "Unknown album";

    private readonly MarqueeDb db;
    private readonly LocalArtwork artwork;
    private readonly ILogger<MusicOrganizer> log;

    public MusicOrganizer(MarqueeDb db, LocalArtwork artwork, ILogger<MusicOrganizer> log)
    {
        this.db = db;
        this.artwork = artwork;
        this.log = log;
    }

    /// <summary>Read the song out of a path whose file carries no tags.
    /// "01 - Title.flac", "Artist/2000 - Album/Title.flac". A leading number is the track; the folders, from the
    /// file upwards, are album and artist, with a "CD 2" folder taken as the disc and a year around the album
    /// name taken out of it.
    ///
    /// The year found on the album folder is returned with the guess; a song only falls back on it where its
    /// own tags have none.</summary>
    public static Guess GuessFromPath(string path, string root)
    {
        string file = Path.GetFileNameWithoutExtension(path).Trim();
        int? track = null;

        // The number must be followed by a separator and then a non-digit, so "01 - Title" gives
        // track 1 and title "Title".
        Match m = LeadingNumber().Match(file);
        if (m.Success)
        {
            string digits = m.Groups[1].Value;
            // A three-digit "101 - ..." carries the disc in front; only the last two digits are the track.
            track = int.Parse(digits.Length == 3 ? digits[1..] : digits);
            // The match ends before the first non-digit, so the separator is dropped with the
            // number.
            file = file[m.Length..].Trim();
        }

        // "Artist - Title" in the file name: the part before the first " - " is the artist.
        string title = file;
        string? filenameArtist = null;
        int dash = title.IndexOf(" - ", StringComparison.Ordinal);
        if (dash > 0)
        {
            filenameArtist = title[..dash].Trim();
            title = title[(dash + 3)..].Trim();
        }

        // A file directly in the root gives ".", leaving no folders, so album and artist stay
        // unknown.
        string relative = Path.GetRelativePath(root, Path.GetDirectoryName(path) ?? root);
        List<string> parts = relative == "."
            ? []
            : relative.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).ToList();

        // A disc folder is the innermost one; strip it before looking at what is left, or "Album/CD 2"
        // would name an album "CD 2".
        int? disc = null;
        if (parts.Count > 0)
        {
            Match d = DiscFolder().Match(parts[^1]);
            if (d is { Success: true })
            {
                disc = int.Parse(d.Groups[1].Value);
                parts.RemoveAt(parts.Count - 1);
            }
        }

        string? album = parts.Count >= 1 ? StripYear(parts[^1]) : null;
        // Only 19xx and 20xx count as a year, while StripYear removes any four digits. "Album
        // (1974)" gives year 1974, and "1974 - Album" is matched by the second group.
        int? year = parts.Count >= 1 && FolderYear().Match(parts[^1]) is { Success: true } y
            ? int.Parse(y.Groups[1].Success ? y.Groups[1].Value : y.Groups[2].Value)
            : null;

        string? artist = parts.Count >= 2 ? parts[^2] : null;

        // One folder holding everything, "Artist - Album": split it the same way the file name splits,
        // so the artist is known rather than being "Unknown artist".
        if (parts.Count == 1 && album is not null)
        {
            int sep = album.IndexOf(" - ", StringComparison.Ordinal);
            if (sep > 0)
            {
                artist = album[..sep].Trim();
                album = StripYear(album[(sep + 3)..]);
            }
        }

        return new Guess(
            Title: title.Length > 0 ? title : Path.GetFileNameWithoutExtension(path),
            Artist: filenameArtist ?? artist,
            Album: album,
            Track: track,
            Disc: disc,
            Year: year);
    }

    /// <summary>Drops a trailing "(1974)" or a leading "1974 - " from a folder name; where nothing else would be
    /// left, the name stays as it was.</summary>
    private static string StripYear(string folder) =>
        YearSuffix().Replace(folder, "").Trim() is { Length: > 0 } clean ? clean : folder;

    /// <summary>The key albums and artists are compared by: trimmed, runs of spaces collapsed, lower case.</summary>
    public static string Key(string name) => Spaces().Replace(name.Trim(), " ").ToLowerInvariant();

    public async Task OrganizeAsync(Library library, Action<int, int> report, CancellationToken ct)
    {
        await GroupAsync(library, ct);
        await LibraryScanner.RemoveEmptyItemsAsync(db, library.Id, ct);
        // Covers run last, on the albums that grouping and the removal step leave behind.
        await CoversAsync(library, report, ct);
    }

    /// <summary>Places every probed, not yet placed song of the library under an album and an artist, creating
    /// those that do not exist yet. Returns the number of songs placed.</summary>
    internal async Task<int> GroupAsync(Library library, CancellationToken ct)
    {
        var rows = await db.Items
            .Where(i => i.LibraryId == library.Id && i.Type == ItemType.Track && i.MetadataState == MetadataState.Pending)
            .Join(db.Files.Where(f => f.ProbedAtUtc != null), i => i.Id, f => f.ItemId,
                  (i, f) => new { Item = i, f.Path, f.TagsJson, f.DurationSeconds, f.ModifiedAtUtc })
            .ToListAsync(ct);
        if (rows.Count == 0)
            return 0;

        // Longest first, so a nested library folder wins over the one around it.
        List<string> roots = library.Folders.OrderByDescending(f => f.Length).ToList();
        List<Song> songs = rows.Select(r =>
        {
            // Where no library folder is a prefix, the file's own folder becomes the root, so no
            // album or artist comes from the folders.
            string root = roots.FirstOrDefault(f => r.Path.StartsWith(f, StringComparison.OrdinalIgnoreCase))
                          ?? Path.GetDirectoryName(r.Path)!;
            MusicTags? tags = null;
            // Tags that cannot be read count as no tags, and the song falls back on its path
            // guess.
            try
            {
                tags = r.TagsJson == null ? null : JsonSerializer.Deserialize<MusicTags>(r.TagsJson, Json);
            }
            catch (JsonException)
            {
            }
            return new Song(r.Item, r.Path, tags, GuessFromPath(r.Path, root), r.DurationSeconds, r.ModifiedAtUtc);
        }).ToList();

        List<MediaItem> existing = await db.Items
            .Where(i => i.LibraryId == library.Id && (i.Type == ItemType.Artist || i.Type == ItemType.MusicAlbum))
            .ToListAsync(ct);
        // Grouping first keeps duplicate titles from making ToDictionary throw; the first item
        // with a key is reused.
        Dictionary<string, MediaItem> artists = existing
            .Where(i => i.Type == ItemType.Artist)
            .GroupBy(i => Key(i.Title))
            .ToDictionary(g => g.Key, g => g.First());
        Dictionary<(Guid, string), MediaItem> albums = existing
            .Where(i => i.Type == ItemType.MusicAlbum && i.ParentId != null)
            .GroupBy(i => (i.ParentId!.Value, Key(i.Title)))
            .ToDictionary(g => g.Key, g => g.First());

        // An album is one folder (disc folders folded into their parent) with one album name.
        var groups = songs.GroupBy(s => (
            DiscParent(Path.GetDirectoryName(s.Path) ?? ""),
            Key(s.Tags?.Album ?? s.Guess.Album ?? UnknownAlbum)));

        foreach (var group in groups)
        {
            List<Song> tracks = group.ToList();
            // The first track carrying an album tag names the album, so one untagged track cannot
            // rename it.
            string albumTitle = tracks.Select(s => s.Tags?.Album).FirstOrDefault(a => a != null)
                                ?? tracks[0].Guess.Album ?? UnknownAlbum;

            string? albumArtist = tracks.Select(s => s.Tags?.AlbumArtist).FirstOrDefault(a => a != null);
            if (albumArtist == null)
            {
                int artistCount = tracks
                    .Select(s => s.Tags?.Artist ?? s.Guess.Artist)
                    .Where(a => a != null)
                    .Select(a => Key(a!))
                    .Distinct()
                    .Count();
                // Without an album-artist tag, one distinct artist key across the tracks names the
                // album after that artist, and none at all gives "Unknown artist". Two or more
                // keys, or any track flagged as a compilation, make it "Various Artists"; e.g.
                // "Abba", "abba " and "Queen" give two keys.
                albumArtist = !tracks.Any(s => s.Tags?.Compilation ?? false) && artistCount <= 1
                    ? tracks.Select(s => s.Tags?.Artist ?? s.Guess.Artist).FirstOrDefault(a => a != null) ?? UnknownArtist
                    : VariousArtists;
            }

            // New artists and albums go into the lookups at once, so later groups in this pass
            // reuse them.
            if (!artists.TryGetValue(Key(albumArtist), out MediaItem? artist))
            {
                artist = new MediaItem
                {
                    LibraryId = library.Id,
                    Type = ItemType.Artist,
                    Title = albumArtist,
                    SortTitle = FilenameParser.SortTitle(albumArtist),
                    MinAge = library.MinAge,
                    MetadataState = MetadataState.Locked
                };
                db.Items.Add(artist);
                artists[Key(albumArtist)] = artist;
            }

            if (!albums.TryGetValue((artist.Id, Key(albumTitle)), out MediaItem? album))
            {
                album = new MediaItem
                {
                    LibraryId = library.Id,
                    Type = ItemType.MusicAlbum,
                    ParentId = artist.Id,
                    ShowId = artist.Id,
                    Title = albumTitle,
                    SortTitle = FilenameParser.SortTitle(albumTitle),
                    Artist = artist.Title,
                    MinAge = library.MinAge,
                    MetadataState = MetadataState.Locked,
                    FolderPath = group.Key.Item1,
                    AddedAtUtc = tracks.Min(s => s.Item.AddedAtUtc)
                };
                db.Items.Add(album);
                albums[(artist.Id, Key(albumTitle))] = album;
            }
            else if (album.Poster == null)
            {
                // New songs may have brought a cover with them: look again.
                album.MetadataUpdatedAtUtc = null;
            }

            foreach (Song song in tracks)
            {
                MediaItem item = song.Item;
                item.Title = song.Tags?.Title ?? song.Guess.Title;
                item.SortTitle = FilenameParser.SortTitle(item.Title);
                item.Artist = song.Tags?.Artist ?? song.Guess.Artist ?? artist.Title;
                // A song with no disc number from tags or path is put on disc 1.
                item.SeasonNumber = song.Tags?.Disc ?? song.Guess.Disc ?? 1;
                item.EpisodeNumber = song.Tags?.Track ?? song.Guess.Track;
                item.Year = song.Tags?.Year ?? song.Guess.Year;
                item.Genres = song.Tags?.Genres ?? new List<string>();
                // Rounded up: 61 seconds gives 2 minutes, and an unknown duration stays null.
                item.RuntimeMinutes = song.Duration is double seconds ? (int)Math.Ceiling(seconds / 60d) : null;
                item.ParentId = album.Id;
                item.ShowId = artist.Id;
                item.MinAge = library.MinAge;
                item.MetadataState = MetadataState.Locked;
                item.UpdatedAtUtc = DateTime.UtcNow;
            }

            // The newest year among the tracks; with none, the album keeps the year it had.
            album.Year = tracks.Select(s => s.Tags?.Year ?? s.Guess.Year).Where(y => y.HasValue).Max() ?? album.Year;
            // Existing genres come first, so they survive the cap of five distinct names compared
            // case-insensitively.
            album.Genres = album.Genres
                .Concat(tracks.SelectMany(s => s.Tags?.Genres ?? new List<string>()))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToList();
            // DateTime.MinValue stands in for no date, so the newer of the two always wins.
            album.LastEpisodeAddedAtUtc = new[]
            {
                album.LastEpisodeAddedAtUtc ?? DateTime.MinValue,
                tracks.Max(s => s.Item.AddedAtUtc)
            }.Max();
            album.UpdatedAtUtc = DateTime.UtcNow;
            artist.LastEpisodeAddedAtUtc = new[]
            {
                artist.LastEpisodeAddedAtUtc ?? DateTime.MinValue,
                album.LastEpisodeAddedAtUtc.Value
            }.Max();
        }

        await db.SaveChangesAsync(ct);
        // Later steps then read the saved rows from the database rather than the instances tracked
        // here.
        db.ChangeTracker.Clear();
        log.LogInformation("Music: {Count} songs sorted into albums in {Library}", songs.Count, library.Name);
        return songs.Count;
    }

    /// <summary>The folder a "CD 2" folder sits in; any other folder as it is.</summary>
    private static string DiscParent(string folder) =>
        DiscFolder().IsMatch(Path.GetFileName(folder)) ? Path.GetDirectoryName(folder) ?? folder : folder;

    /// <summary>Covers for albums that have none yet, from an image beside the songs or the art embedded in
    /// a song; then artist pictures and backdrops from the artist's folder, falling back on an album cover.</summary>
    internal async Task CoversAsync(Library library, Action<int, int> report, CancellationToken ct)
    {
        List<MediaItem> albums = await db.Items
            .Where(i => i.LibraryId == library.Id && i.Type == ItemType.MusicAlbum
                        && i.Poster == null && i.MetadataUpdatedAtUtc == null)
            .ToListAsync(ct);

        int done = 0;
        foreach (MediaItem album in albums)
        {
            ct.ThrowIfCancellationRequested();
            var files = await db.Items.AsNoTracking()
                .Where(t => t.ParentId == album.Id)
                .Join(db.Files.AsNoTracking(), t => t.Id, f => f.ItemId, (t, f) => new { f.Path, f.TagsJson })
                .ToListAsync(ct);

            // The album's own folder is added so a cover lying above disc folders is found too.
            var folders = files
                .Select(s => Path.GetDirectoryName(s.Path))
                .Append(album.FolderPath)
                .Where(f => f != null)
                .Distinct()
                .ToList();
            // An image file beside the songs wins. Failing that, the song file whose tags report
            // embedded art is handed over as the source.
            string? cover = folders.Select(f => FindImage(f!, CoverNames, true)).FirstOrDefault(f => f != null)
                            ?? files.FirstOrDefault(s => s.TagsJson?.Contains("\"hasCover\":true", StringComparison.Ordinal) ?? false)?.Path;

            // The poster is set only when the thumbnail was made.
            if (cover != null && await artwork.MakePhotoThumbAsync(album.Id, cover, ct))
                album.Poster = "/" + LocalArtwork.FileName(album.Id);
            // Marked as looked at even when no cover was found, so the album is not searched again
            // on every run until grouping clears this.
            album.MetadataUpdatedAtUtc = DateTime.UtcNow;

            report(++done, albums.Count);
            // Saving every 20 albums keeps finished work if the run is cancelled.
            if (done % 20 == 0)
                await db.SaveChangesAsync(ct);
        }
        await db.SaveChangesAsync(ct);

        // Tracks show their album's cover once it has one.
        foreach (MediaItem album in albums.Where(a => a.Poster != null))
        {
            await db.Items
                .Where(t => t.ParentId == album.Id && t.Type == ItemType.Track && t.Poster != album.Poster)
                .ExecuteUpdateAsync(u => u.SetProperty(t => t.Poster, album.Poster), ct);
        }

        List<MediaItem> artists = await db.Items
            .Where(i => i.LibraryId == library.Id && i.Type == ItemType.Artist
                        && (i.Poster == null || i.MetadataUpdatedAtUtc == null))
            .ToListAsync(ct);

        foreach (MediaItem artist in artists)
        {
            // Newest album first, so the fallback picture is the newest album cover.
            var artistAlbums = await db.Items.AsNoTracking()
                .Where(a => a.ParentId == artist.Id && a.Type == ItemType.MusicAlbum)
                .OrderByDescending(a => a.Year)
                .ThenByDescending(a => a.AddedAtUtc)
                .Select(a => new { a.Poster, a.FolderPath })
                .ToListAsync(ct);

            // The folder search runs only once per artist. The two shared placeholder artists are
            // skipped because their albums' parent folders do not belong to them.
            if (artist.MetadataUpdatedAtUtc == null && artist.Title != VariousArtists && artist.Title != UnknownArtist)
            {
                // The folder above an album folder, unless that is a library root itself.
                string? folder = artistAlbums
                    .Select(a => a.FolderPath != null ? Path.GetDirectoryName(a.FolderPath) : null)
                    .FirstOrDefault(f => f != null && !library.Folders.Any(root =>
                        string.Equals(Path.TrimEndingDirectorySeparator(root), Path.TrimEndingDirectorySeparator(f),
                                      StringComparison.OrdinalIgnoreCase)));

                string? photo = folder != null ? FindImage(folder, ArtistNames, false) : null;
                if (photo != null && await artwork.MakePhotoThumbAsync(artist.Id, photo, ct))
                    artist.Poster = "/" + LocalArtwork.FileName(artist.Id);

                // No single-image fallback here, so an arbitrary picture in the folder is never
                // taken as a backdrop.
                string? fanart = folder != null ? FindImage(folder, ["fanart", "backdrop", "background"], false) : null;
                if (fanart != null && await artwork.MakePhotoThumbAsync(Backdrop(artist.Id), fanart, ct))
                    artist.Backdrop = "/" + LocalArtwork.FileName(Backdrop(artist.Id));
            }

            // A picture found in the folder is kept; otherwise the newest album cover is used.
            artist.Poster ??= artistAlbums.Select(a => a.Poster).FirstOrDefault(p => p != null);
            artist.MetadataUpdatedAtUtc = DateTime.UtcNow;
        }

        await db.SaveChangesAsync(ct);
        db.ChangeTracker.Clear();
    }

    /// <summary>The artwork id an artist's backdrop is stored under, derived from the artist's own.</summary>
    private static Guid Backdrop(Guid artistId)
    {
        // Flipping bits of the first byte gives a different, stable id, so the backdrop never
        // overwrites the artist's poster thumbnail.
        byte[] bytes = artistId.ToByteArray();
        bytes[0] ^= 0xBD;
        return new Guid(bytes);
    }

    /// <summary>The first image in the folder named like one of <paramref name="names"/>, in their order; with
    /// <paramref name="anyImage"/>, a folder's only image otherwise.</summary>
    private static string? FindImage(string folder, string[] names, bool anyImage)
    {
        try
        {
            List<string> images = Directory.EnumerateFiles(folder)
                .Where(f => ImageExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                .ToList();
            // The order of the names sets the priority, not the order of the files on disk.
            foreach (string name in names)
            {
                string? match = images.FirstOrDefault(f =>
                    Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }
            // A lone image counts as the cover only when it is the folder's only image.
            return anyImage && images.Count == 1 ? images[0] : null;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return null;
        }
    }

    [GeneratedRegex(@"^(\d{1,3})(?:\s*[-.)_]\s*|\s+)(?=\D)")]
    private static partial Regex LeadingNumber();

    /// <summary>
    /// The whole folder name must match, as in "CD2", "Disc 1" or "disk 03".
    /// </summary>
    [GeneratedRegex(@"^(?:cd|disc|disk)\s*(\d{1,2})$", RegexOptions.IgnoreCase)]
    private static partial Regex DiscFolder();

    [GeneratedRegex(@"\s*[\(\[]\d{4}[\)\]]\s*$|^\d{4}\s*-\s*")]
    private static partial Regex YearSuffix();

    [GeneratedRegex(@"[\(\[]((?:19|20)\d{2})[\)\]]\s*$|^((?:19|20)\d{2})\s*-\s*")]
    private static partial Regex FolderYear();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// Web defaults read camelCase property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string[] CoverNames = ["cover", "folder", "front", "album", "albumart", "albumartlarge", "thumb"];
    private static readonly string[] ArtistNames = ["artist", "folder", "poster"];
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".webp"];

    public sealed record Guess(string Title, string? Artist, string? Album, int? Track, int? Disc, int? Year = null);

    private sealed record Song(MediaItem Item, string Path, MusicTags? Tags, Guess Guess, double? Duration, DateTime Modified);
}
