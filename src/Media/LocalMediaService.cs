using System.Collections.Concurrent;
using Marquee.Server.Data;
using Marquee.Server.Photos;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>
/// Media work for folders Marquee owns — home videos, personal music, pictures: thumbnails for
/// video and photos (the photo itself or a frame), picture details read from the files, place
/// names for pictures with a location, and album rows filled in from what they hold.
/// </summary>
public sealed class LocalMediaService
{
    private readonly MarqueeDb _db;
    private readonly LocalArtwork _artwork;
    private readonly PlaceLookup _places;
    private readonly SettingsService _settings;
    private readonly ILogger<LocalMediaService> _log;

    public LocalMediaService(MarqueeDb db, LocalArtwork artwork, PlaceLookup places
        , SettingsService settings, ILogger<LocalMediaService> log)
    {
        _db = db;
        _artwork = artwork;
        _places = places;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Runs after a scan of a local library: thumbnails the new media and fills in the picture
    /// details. Folder-backed kinds also get their places named and their album rows updated.
    /// </summary>
    public async Task ProcessAsync(Library library, Action<int, int> report, CancellationToken ct)
    {
        if (library.Kind is LibraryKind.Movies or LibraryKind.Shows)
        {
            await PicturesAsync(library, report, ct);
        }
        else if (library.Kind is LibraryKind.MusicVideos or LibraryKind.Photos or LibraryKind.OtherVideos)
        {
            await PicturesAsync(library, report, ct);

            // Folder-backed kinds get their places looked up and their album rows reconciled.
            if (LibraryKinds.ByFolder(library.Kind))
            {
                // Places go first so the album pass reads the names just saved.
                await PlacesAsync(library, ct);
                await UpdateAlbumsAsync(_db, library.Id, ct);
            }
        }
    }

    /// <summary>
    /// Thumbnails for media that don't have one. Photos get a scaled-down copy and have their
    /// details read; videos get a frame pulled from a point picked by their kind. Up to four
    /// items are in flight at a time.
    /// </summary>
    private async Task PicturesAsync(Library library, Action<int, int> report, CancellationToken ct)
    {
        // Everything this needs is stored: the path, the type, the probe's error (a file that
        // won't read needs no frame), and the duration, which picks the point to grab.
        var work = await _db.Items.AsNoTracking()
            .Where(i => i.LibraryId == library.Id && i.Poster == null && (i.Type == ItemType.Photo
                || i.Type == ItemType.Video
                || i.Type == ItemType.MusicVideo || i.Type == ItemType.Extra))
            .Join(_db.Files.AsNoTracking(), i => i.Id, f => f.ItemId, (i, f) => new
            {
                i.Id,
                i.Type,
                f.Path,
                f.DurationSeconds,
                f.ProbeError
            })
            .ToListAsync(ct);

        // Twenty at a time, saved and reported after each chunk.
        var done = 0;

        foreach (var work20 in work.Chunk(20))
        {
            // The four workers add results at the same time, hence a concurrent bag.
            var results = new ConcurrentBag<(Guid Id, bool SetPoster, PhotoMetadata? Meta)>();
            await Parallel.ForEachAsync(work20, new ParallelOptions
            {
                MaxDegreeOfParallelism = 4,
                CancellationToken = ct
            }, async (p, token) =>
            {
                if (p.Type == ItemType.Photo)
                {
                    // PhotoInfo.Read is synchronous, so it is moved onto a pool thread.
                    var meta = await Task.Run(
                        () => PhotoInfo.Read(p.Path), token);
                    // Details are kept even when the thumbnail fails.
                    results.Add((p.Id, await _artwork.MakePhotoThumbAsync(p.Id, p.Path, token), meta));
                }
                else if (p.ProbeError is null)
                {
                    // A missing duration frames at zero. For 240 s, a music video is framed at
                    // 79.2 s, an extra at 48 s and anything else at 5 s; a 30 s clip is framed at
                    // 3 s.
                    var duration = p.DurationSeconds ?? 0;
                    // A music video is framed a third of the way in, an extra a fifth of the
                    // way in; everything else at a tenth, but no later than five seconds.
                    var at = p.Type switch
                    {
                        ItemType.MusicVideo => duration * 0.33,
                        ItemType.Extra => duration * 0.2,
                        _ => Math.Min(duration * 0.1, 5)
                    };

                    var made = await _artwork.MakeVideoFrameAsync(p.Id, p.Path, Math.Max(0, at), token);
                    results.Add((p.Id, made, null));
                }
            });

            // The poster and details are set against fresh, tracked copies of the items.
            var ids = results.Select(r => r.Id).ToList();
            // An item with several file rows comes through once per file. Items are keyed by id,
            // so such an item is simply set again.
            var itemsById = await _db.Items.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
            var files = await _db.Files.Where(f => ids.Contains(f.ItemId)).ToListAsync(ct);

            foreach (var (id, made, meta) in results)
            {
                // The item was removed since the query, so there is nothing to set.
                if (!itemsById.TryGetValue(id, out var item))
                {
                    continue;
                }

                if (made)
                {
                    item.Poster = $"/{LocalArtwork.FileName(id)}";
                    // Only a music video reuses its frame as backdrop; any other type has its
                    // backdrop cleared.
                    item.Backdrop = item.Type == ItemType.MusicVideo ? item.Poster : null;
                }

                if (meta is not null)
                {
                    // A photo without a date keeps the one already stored.
                    item.TakenAtUtc = meta.TakenAtUtc ?? item.TakenAtUtc;
                    item.Latitude = meta.Latitude;
                    item.Longitude = meta.Longitude;
                    item.Camera = meta.Camera;

                    // Pixel size rides on the file row; it's filled, not set, so a value
                    // already there survives the next pass.
                    var file = files.FirstOrDefault(f => f.ItemId == id);
                    if (file is not null)
                    {
                        file.Width ??= meta.Width;
                        file.Height ??= meta.Height;
                        // The file's modified time is the last fallback, used only when no date is
                        // known.
                        item.TakenAtUtc ??= file.ModifiedAtUtc;
                    }
                }

                // Extras keep their year; other items take it from the date taken, if there is
                // one.
                item.Year = item.Type is ItemType.Extra ? item.Year : item.TakenAtUtc?.Year ?? item.Year;
                item.UpdatedAtUtc = DateTime.UtcNow;
            }

            await _db.SaveChangesAsync(ct);
            // Cleared so the next chunk loads fresh copies and the tracked set stays at one chunk.
            _db.ChangeTracker.Clear();
            done += work20.Length;
            // Counts every row handled, including ones that produced nothing.
            report(done, work.Count);
        }
    }

    /// <summary>
    /// Names the places pictures were taken, for items that have a location but no place yet,
    /// newest first and up to two thousand per pass. Skipped when place lookup is turned off.
    /// </summary>
    private async Task PlacesAsync(Library library, CancellationToken ct)
    {
        var metadata = await _settings.GetAsync<MetadataSettings>(ct);

        if (!metadata.LookupPlaces)
        {
            return;
        }

        var language = (await _settings.GetAsync<GeneralSettings>(ct)).DefaultLanguage;

        // In SQLite nulls sort last when descending, so undated pictures come after dated ones.
        var withGps = await _db.Items
            .Where(i => i.LibraryId == library.Id && i.Place == null && i.Latitude != null && i.Longitude != null)
            .OrderByDescending(i => i.TakenAtUtc)
            .Take(2000)
            .ToListAsync(ct);

        var misses = 0;

        // Misses are counted across the whole pass, not in a row.
        foreach (var p in withGps)
        {
            var name = await _places.LookupAsync(_db, p.Latitude!.Value, p.Longitude!.Value, language, ct);

            if (name is null)
            {
                // Place stays null so a later scan tries again; after three misses this pass
                // stops rather than making a failing request per picture.
                if (++misses >= 3)
                {
                    _log.LogInformation("Place lookup unavailable; will retry on the next scan");
                    break;
                }

                continue;
            }

            p.Place = name;
            // Saved one at a time so names already found survive a break or cancellation.
            await _db.SaveChangesAsync(ct);
        }

        _db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Albums hold no files of their own, so their cover, dates and place come from what the
    /// members already have: their direct items and their sub-albums. Deepest albums go first
    /// so a parent sees its sub-albums' values.
    /// </summary>
    internal static async Task UpdateAlbumsAsync(MarqueeDb db, Guid libraryId, CancellationToken ct)
    {
        var albums = await db.Items
            .Where(i => i.LibraryId == libraryId && i.Type == ItemType.Album)
            .ToListAsync(ct);

        // A sub-album's folder path is longer than its parent's, so it is updated first. Sub-album
        // values are read from this tracked list, so a parent sees them before anything is saved.
        foreach (var album in albums.OrderByDescending(a => a.FolderPath?.Length ?? 0))
        {
            var photos = await db.Items.AsNoTracking()
                .Where(i => i.ParentId == album.Id && i.Type != ItemType.Album)
                .Select(i => new { i.Poster, i.TakenAtUtc, i.AddedAtUtc, i.Place, i.Type })
                .ToListAsync(ct);

            var subAlbums = albums.Where(a => a.ParentId == album.Id).ToList();

            // An album with no members keeps whatever values it had.
            if (photos.Count == 0 && subAlbums.Count == 0) continue;

            // Undated members sort last. The cover comes from the earliest dated photo, then any
            // member's frame, then the earliest sub-album cover.
            var membersByDate = photos.OrderBy(p => p.TakenAtUtc ?? DateTime.MaxValue).ToList();
            album.Poster = membersByDate.FirstOrDefault(p => p.Type == ItemType.Photo && p.Poster != null)?.Poster
                ?? membersByDate.FirstOrDefault(p => p.Poster != null)?.Poster
                ?? subAlbums.OrderBy(m => m.TakenAtUtc ?? DateTime.MaxValue).FirstOrDefault(m => m.Poster != null)?.Poster;

            var dates = membersByDate.Where(p => p.TakenAtUtc is not null).Select(p => p.TakenAtUtc!.Value)
                .Concat(subAlbums.Where(m => m.TakenAtUtc is not null).Select(m => m.TakenAtUtc!.Value))
                .ToList();

            // Members give their own day and sub-albums give their latest day. So ReleaseDate is
            // the album's last day while TakenAtUtc is its first moment: photos from 3 and 9 June
            // give 3 June and 9 June.
            var days = membersByDate.Where(p => p.TakenAtUtc is not null).Select(p => DateOnly.FromDateTime(p.TakenAtUtc!.Value))
                .Concat(subAlbums.Where(m => m.ReleaseDate is not null).Select(m => m.ReleaseDate!.Value))
                .ToList();

            album.TakenAtUtc = dates.Count > 0 ? dates.Min() : null;
            album.ReleaseDate = days.Count > 0 ? days.Max() : null;
            album.Year = album.TakenAtUtc?.Year;

            album.LastEpisodeAddedAtUtc = photos.Select(p => (DateTime?)p.AddedAtUtc)
                .Concat(subAlbums.Select(m => m.LastEpisodeAddedAtUtc))
                .Max();

            // The most common place wins, and each sub-album counts once whatever its size. On a
            // tie the place seen first wins, direct items before sub-albums.
            album.Place = photos.Where(p => p.Place is not null).Select(p => p.Place)
                .Concat(subAlbums.Where(m => m.Place is not null).Select(m => m.Place))
                .GroupBy(p => p).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
        }

        // One save covers all albums, so a cancelled pass writes none of them.
        await db.SaveChangesAsync(ct);
        db.ChangeTracker.Clear();
    }
}
