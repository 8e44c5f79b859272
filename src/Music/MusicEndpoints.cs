using System.Security.Claims;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Marquee.Server.Transcode;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Music;

public static partial class MusicEndpoints
{
    public sealed record ArtistDto(Guid Id, string Name, string? Poster, string? Backdrop, int Albums);

    public sealed record AlbumDto(Guid Id, string Title, Guid? ArtistId, string? Artist, int? Year, string? Poster,
        List<string> Genres, DateTime AddedAtUtc);

    public sealed record PlayedRequest(double Seconds, bool Completed, string? Device);

    public static void MapMusicEndpoints(this IEndpointRouteBuilder routes)
    {
        var music = routes.MapGroup("/api/music").RequireAuthorization();

        // Albums library: all albums (optionally genre-filtered), with a sort control and pagination.
        // Sorts: recentlyAdded · title · year · artist.
        music.MapGet("/albums", async (Guid libraryId, string? sort, string? genre, int? skip, int? take,
            ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            if (await LibraryAsync(db, principal, libraryId, ct) is null) return Results.NotFound();
            var q = Visible(db, principal.Access())
                .Where(i => i.LibraryId == libraryId && i.Type == Marquee.Server.Data.ItemType.MusicAlbum);
            if (!string.IsNullOrWhiteSpace(genre)) q = q.Where(i => i.Genres.Contains(genre));
            // Any sort value not listed falls through to recently added. That order uses the
            // last-added time when present, otherwise the album's own added time.
            q = sort switch
            {
                "title" => q.OrderBy(i => i.SortTitle),
                "year" => q.OrderByDescending(i => i.Year).ThenBy(i => i.SortTitle),
                "artist" => q.OrderBy(i => i.Artist).ThenBy(i => i.Year),
                _ => q.OrderByDescending(i => i.LastEpisodeAddedAtUtc ?? i.AddedAtUtc)
            };
            var total = await q.CountAsync(ct);
            // Total is counted before paging. Negative skip becomes 0, and take defaults to 60
            // within 1–200.
            var rows = await q.Skip(Math.Max(0, skip ?? 0)).Take(Math.Clamp(take ?? 60, 1, 200)).ToListAsync(ct);
            return Results.Ok(new { total, items = rows.Select(Album) });
        });

        // Albums by artist (grouped by artist string within a library).
        music.MapGet("/albums/by-artist", async (Guid libraryId, int? skip, int? take, ClaimsPrincipal principal,
            MarqueeDb db, CancellationToken ct) =>
        {
            if (await LibraryAsync(db, principal, libraryId, ct) is null) return Results.NotFound();
            var artists = await Visible(db, principal.Access())
                .Where(i => i.LibraryId == libraryId && i.Type == Marquee.Server.Data.ItemType.MusicAlbum &&
                            i.Artist != null)
                .GroupBy(i => i.Artist!)
                .Select(g => new { Id = g.Min(x => x.Id), Title = g.Key, Poster = g.Select(x => x.Poster).FirstOrDefault(),
                    Backdrop = g.Select(x => x.Backdrop).FirstOrDefault(), Albums = g.Count() })
                .OrderBy(x => x.Title)
                .ToListAsync(ct);
            var total = artists.Count;
            // Grouping runs in the database, but paging runs in memory over every artist, so total
            // counts distinct artist strings. Id is the smallest album id in each group, not an
            // artist item.
            var page = artists.Skip(Math.Max(0, skip ?? 0)).Take(Math.Clamp(take ?? 48, 1, 200))
                              .Select(a => new ArtistDto(a.Id, a.Title, a.Poster, a.Backdrop, a.Albums));
            return Results.Ok(new { total, items = page });
        });

        // One album: its tracks grouped by disc (client renders tracklist).
        music.MapGet("/albums/{id:guid}", async (Guid id, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var access = principal.Access();
            var album = await Visible(db, access)
                .FirstOrDefaultAsync(i => i.Id == id && i.Type == Marquee.Server.Data.ItemType.MusicAlbum, ct);
            if (album is null) return Results.NotFound();
            Marquee.Server.Data.MediaItem? artist = album.ParentId is { } aid
                ? await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == aid, ct) : null;
            var tracks = await TracksAsync(db,
                Visible(db, access).Where(t => t.ParentId == album.Id && t.Type == Marquee.Server.Data.ItemType.Track), ct);
            var more = artist is null ? new List<Marquee.Server.Data.MediaItem>()
                : await Visible(db, access).Where(a => a.ParentId == artist.Id && a.Type == Marquee.Server.Data.ItemType.MusicAlbum && a.Id != album.Id)
                    .OrderByDescending(a => a.Year).Take(24).ToListAsync(ct);
            // Tracks with no disc sort as disc 1, and unnumbered tracks go after numbered ones.
            // The artist's album count is the other albums plus this one, so the Take(24) cap
            // limits it to 25.
            return Results.Ok(new
            {
                album = Album(album),
                artist = artist is null ? null : new ArtistDto(artist.Id, artist.Title, artist.Poster, artist.Backdrop, more.Count + 1),
                tracks = tracks.OrderBy(t => t.Disc ?? 1).ThenBy(t => t.Number ?? int.MaxValue).ThenBy(t => t.Title),
                runtime = tracks.Sum(t => t.Duration ?? 0),
                more = more.Select(Album)
            });
        }).RequireAuthorization();

        // Genres of a library's albums, most common first.
        music.MapGet("/genres/by-album-group", async (Guid libraryId, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            if (await LibraryAsync(db, principal, libraryId, ct) is null) return Results.NotFound();
            var rows = await Visible(db, principal.Access())
                .Where(i => i.LibraryId == libraryId && i.Type == Marquee.Server.Data.ItemType.MusicAlbum)
                .Select(i => i.Genres).ToListAsync(ct);
            var counts = new Dictionary<string,int>();
            // A genre is counted once for each album that lists it. Only the 60 most common are
            // returned, and the order among ties is not fixed.
            foreach (var g in rows.SelectMany(x => x)) counts[g] = counts.GetValueOrDefault(g) + 1;
            return Results.Ok(new[] { new { group = "All genres", genres = counts.OrderByDescending(c => c.Value)
                .Select(c => c.Key).Take(60) } });
        }).RequireAuthorization();

        // Smart mix / radio feed: all tracks in a library (optionally filtered by artist/genre),
        // shuffled, for a continuous-play queue.
        music.MapGet("/mix", async (Guid libraryId, Guid? artistId, string? genre, int? take,
            ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            if (await LibraryAsync(db, principal, libraryId, ct) is null) return Results.NotFound();
            var q = Visible(db, principal.Access())
                .Where(t => t.LibraryId == libraryId && t.Type == Marquee.Server.Data.ItemType.Track);
            // Matches tracks filed directly under the artist and tracks under any of that artist's
            // albums.
            if (artistId is Guid a) q = q.Where(t => t.ParentId == a || (t.Parent != null && t.Parent.ParentId == a));
            if (!string.IsNullOrWhiteSpace(genre)) q = q.Where(t => t.Genres.Contains(genre));
            // The 2000-row cap is applied before TracksAsync adds its ordering, so the database
            // decides which tracks enter the pool. The shuffle then only draws from those rows.
            var pool = await TracksAsync(db, q.Take(2000), ct);
            var rnd = Random.Shared;
            // OrderBy computes each random key once per element, so the shuffle stays consistent
            // while sorting. The result size defaults to 80 and is clamped to 1–200.
            return Results.Ok(pool.OrderBy(_ => rnd.Next()).Take(Math.Clamp(take ?? 80, 1, 200)));
        }).RequireAuthorization();

        music.MapGet("/search", async (string q, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(q)) return Results.BadRequest();
            // Backslash is escaped first so the escapes added for % and _ are not doubled, and
            // "\\" is passed as the escape character to every Like call. For example, 50%_off
            // becomes %50\%\_off%, which matches those characters literally.
            var like = "%" + q.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            // LIKE is case-insensitive for ASCII in SQLite.
            var raw = await Visible(db, principal.Access())
                .Where(i => EF.Functions.Like(i.Title, like, "\\") || (i.Artist != null && EF.Functions.Like(i.Artist, like, "\\")) ||
                            i.Album != null && EF.Functions.Like(i.Album, like, "\\"))
                .Select(i => new { i.LibraryId, i.Id, i.Title, i.Artist, i.Album, i.AddedAtUtc })
                .Take(48).ToListAsync(ct);
            // The 48-row cap applies across all libraries before grouping. Hits with no library
            // are dropped.
            var tracks = raw.Where(i => i.LibraryId is Guid).GroupBy(i => i.LibraryId!.Value)
                .ToDictionary(g => g.Key, g => g.Select(x => new { x.Id, x.Title, x.Artist, x.Album, x.AddedAtUtc }).ToList());
            // Only enabled music libraries are kept, so matching rows from other library kinds
            // never appear in the response.
            var libs = await db.Libraries.AsNoTracking().Where(l => l.Kind == Marquee.Server.Data.LibraryKind.Music && l.Enabled && tracks.Keys.Contains(l.Id)).ToListAsync(ct);
            return Results.Ok(libs.Select(l => new { L = l.Id, pages = tracks.GetValueOrDefault(l.Id, new()) }));
        }).RequireAuthorization();

        // Per-track stream (plays audio) + play-count reporting.
        music.MapGet("/tracks/{id:guid}/stream", async (Guid id, double? start, bool? transcode,
            ClaimsPrincipal principal, MarqueeDb db, NetworkShareConnector connector, FfmpegTools ffmpeg, Microsoft.AspNetCore.Http.HttpContext http, CancellationToken ct) =>
        {
            var track = await Visible(db, principal.Access())
                .FirstOrDefaultAsync(t => t.Id == id && t.Type == Marquee.Server.Data.ItemType.Track, ct);
            if (track is null || track.FilePath is null) return Results.NotFound();
            var lib = track.LibraryId is Guid lid ? await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == lid, ct) : null;
            if (lib is null || !connector.TryProbe(lib.Path, track.FilePath, out var size)) return Results.NotFound();
            var wantMp3 = transcode is true;
            var output = wantMp3 ? MediaTranscoder.Mp3Output : MediaTranscoder.TranscodeOutput;
            // Audio is transcoded only when ffmpeg is present and either MP3 was requested or the
            // file name needs transcoding. Everything else is sent as the raw file.
            if (ffmpeg.IsAvailable && (wantMp3 || MediaTranscoder.IsTranscodeName(track.FilePath)))
            {
                return MediaTranscoder.ServeTranscoded(http, ffmpeg, track.LibraryId!.Value, track.FilePath, size, output, ct, MediaTranscoder.Bitrate, start: start ?? 0);
            }
            // Track file — read it directly.
            if (!new FileExtensionContentTypeProvider().TryGetContentType(track.FilePath, out var contentType))
                contentType = "application/octet-stream";
            // Range processing lets players seek within the file. If the track cannot be probed, a
            // stub response is sent instead of the file.
            return connector.TryProbeTrack(track.LibraryId!.Value, track.FilePath)
                ? Results.File(connector.OpenReadTrack(track.LibraryId!.Value, track.FilePath), contentType, enableRangeProcessing: true)
                : Marquee.Server.Media.Stubs.Ok(http);
        }).RequireAuthorization();

        music.MapPost("/tracks/{id:guid}/played", async (Guid id, PlayedRequest req, ClaimsPrincipal principal,
            MarqueeDb db, Microsoft.AspNetCore.Http.HttpContext http, CancellationToken ct) =>
        {
            // The current-user item must already be set before this handler runs. If it is
            // missing, the unboxing cast fails the request.
            var userId = (Guid)http.Items[Marquee.Server.Auth.CurrentUserItemsKey]!;
            var track = await Visible(db, principal.Access())
                .FirstOrDefaultAsync(t => t.Id == id && t.Type == Marquee.Server.Data.ItemType.Track, ct);
            if (track is null) return Results.NotFound();
            await Marquee.Server.Playback.PlaybackReporter.RecordPlaybackAsync(db, userId, track, req.Seconds, req.Completed, req.Device, ct);
            return Results.NoContent();
        });
    }

    private static async Task<Marquee.Server.Data.Library?> LibraryAsync(MarqueeDb db, ClaimsPrincipal principal, Guid? lid, CancellationToken ct)
    {
        var all = await db.Libraries.AsNoTracking().Where(l => l.Kind == Marquee.Server.Data.LibraryKind.Music && l.Enabled).ToListAsync(ct);
        if (lid is Guid id) return all.FirstOrDefault(l => l.Id == id);
        var mine = principal.MusicLibraries().ToHashSet();
        // With an id, any enabled music library with that id is returned. Without one, the first
        // library in the user's list wins, an empty list allows any library, and the first enabled
        // library is the fallback. Null means no enabled music library matched.
        return all.FirstOrDefault(l => mine.Count == 0 || mine.Contains(l.Id)) ?? all.FirstOrDefault();
    }

    private static Marquee.Server.Media.Tools.MediaCredits? ParseCredits(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Malformed credits JSON yields null, so one bad row does not fail the whole track list.
        try { return System.Text.Json.JsonSerializer.Deserialize<Marquee.Server.Media.Tools.MediaCredits>(s); }
        catch { return null; }
    }

    private static IQueryable<Marquee.Server.Data.MediaItem> Visible(MarqueeDb db, Marquee.Server.Groups.Access access)
    {
        // Episodes never appear in music results, and adult items are hidden unless the access
        // allows them.
        var q = db.ReadableItems(access).AsNoTracking().Where(i => i.Type != Marquee.Server.Data.ItemType.Episode);
        return access.CanSeeAdult ? q : q.Where(i => !i.IsAdult);
    }

    private static AlbumDto Album(Marquee.Server.Data.MediaItem i) =>
        new(i.Id, i.Title, i.ParentId, i.Artist, i.Year, i.Poster, i.Genres, i.AddedAtUtc);

    private static async Task<List<TrackDto>> TracksAsync(MarqueeDb db, IQueryable<Marquee.Server.Data.MediaItem> q, CancellationToken ct)
    {
        var rows = await q.OrderBy(t => t.Disc).ThenBy(t => t.Number).ThenBy(t => t.Title)
            .Select(t => new
            {
                t.Id, t.ParentId, t.LibraryId, t.Title, t.Year, t.Duration, t.Number, t.Disc, t.Artist, t.Album, t.Poster, t.Credits
            }).ToListAsync(ct);
        var stats = rows.Select(r => r.Id).ToList();
        // Stats are loaded only for tracks played at least once. Any other track gets a play count
        // of 0 and no position or last-played time.
        var played = await db.Items.AsNoTracking().Where(i => stats.Contains(i.Id) && i.PlayCount > 0)
            .ToDictionaryAsync(i => i.Id, ct);
        return rows.Select(t =>
        {
            played.TryGetValue(t.Id, out var st);
            return new TrackDto(t.Id, t.ParentId, t.Title, t.Year, t.Duration, t.Number, t.Disc, t.Artist, t.Album, t.Poster, t.LibraryId,
                st?.PlayCount ?? 0, st?.WatchedPosition, st?.LastPlayedAtUtc, st?.IsFavorite == true,
                InfoLine: TrackDto.ComposeInfo(t.Artist, t.Album, t.Year, t.Duration),
                Credits: ParseCredits(t.Credits));
        }).ToList();
    }
}
