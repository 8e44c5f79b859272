/*
 * Registers the authenticated music routes under /music and implements the album listing, artist
 * grouping, single-album, genre and shuffled-mix handlers inline. Each library-scoped handler
 * first calls LibraryAsync, which only resolves music libraries the caller's access allows, and
 * returns NotFound when that fails. All item reads then start from Visible, which passes untracked
 * items through the age filter for the caller. Results are shaped through Album and ArtistDto, so
 * album and artist payloads stay the same across routes.
 */
using System.Security.Claims;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Marquee.Server.Groups;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Music;

public static partial class MusicEndpoints
{
    /// <summary>
    /// Albums is a count of albums; in the by-artist listing Id is the smallest album id in the
    /// artist's group, not an artist item's id.
    /// </summary>
    public sealed record ArtistDto(Guid Id, string Name, string? Poster, string? Backdrop, int Albums);

    /// <summary>
    /// ArtistId is filled from the album's ParentId by Album.
    /// </summary>
    public sealed record AlbumDto(Guid Id, string Title, Guid? ArtistId, string? Artist, int? Year, string? Poster,
        List<string> Genres, DateTime AddedAtUtc);

    public sealed record PlayedRequest(double Seconds, bool Completed, string? Device);

    public static void MapMusicEndpoints(this RouteGroupBuilder api)
    {
        // Authorization on the group applies to every route mapped below it.
        var music = api.MapGroup("/music").RequireAuthorization();

        music.MapGet("/{libraryId:guid}", Overview);
        music.MapGet("/artists", Artists);
        music.MapGet("/artists/{id:guid}", Artist);
        music.MapGet("/artists/{id:guid}/tracks", ArtistTracks);
        music.MapGet("/tracks", Tracks);
        music.MapGet("/search", Search);
        // Per-track stream (plays audio) + play reporting.
        music.MapGet("/tracks/{id:guid}/stream", StreamAsync);
        music.MapPost("/tracks/{id:guid}/played", MarkPlayed);

        // Albums library: all albums (optionally genre-filtered), with a sort control and pagination.
        // Sorts: recentlyAdded · title · year · artist.
        music.MapGet("/albums", async (Guid libraryId, string? sort, string? genre, int? skip, int? take,
            ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            // A library that exists but is not a visible music library gives the same NotFound as
            // an unknown id.
            if (await LibraryAsync(db, principal, libraryId, ct) is null) return Results.NotFound();
            var q = Visible(db, principal.Access())
                .Where(i => i.LibraryId == libraryId && i.Type == Marquee.Server.Data.ItemType.MusicAlbum);
            // Matches albums whose genre list contains this exact string.
            if (!string.IsNullOrWhiteSpace(genre)) q = q.Where(i => i.Genres.Contains(genre));
            // A null or unrecognised sort falls back to recently added, which uses
            // LastEpisodeAddedAtUtc when set and AddedAtUtc otherwise.
            q = sort switch
            {
                "title" => q.OrderBy(i => i.SortTitle),
                "year" => q.OrderByDescending(i => i.Year).ThenBy(i => i.SortTitle),
                "artist" => q.OrderBy(i => i.Artist).ThenBy(i => i.Year),
                _ => q.OrderByDescending(i => i.LastEpisodeAddedAtUtc ?? i.AddedAtUtc)
            };
            // Counted before paging so total covers the whole filtered set, not one page.
            var total = await q.CountAsync(ct);
            // A negative skip becomes 0 and take defaults to 60 within 1 to 200; for example
            // take=500 gives 200 and take=0 gives 1.
            var rows = await q.Skip(Math.Max(0, skip ?? 0)).Take(Math.Clamp(take ?? 60, 1, 200)).ToListAsync(ct);
            return Results.Ok(new { total, items = rows.Select(Album) });
        });

        // Albums by artist (grouped by artist string within a library).
        music.MapGet("/albums/by-artist", async (Guid libraryId, int? skip, int? take, ClaimsPrincipal principal,
            MarqueeDb db, CancellationToken ct) =>
        {
            if (await LibraryAsync(db, principal, libraryId, ct) is null) return Results.NotFound();
            // Albums with no artist string are left out; each distinct string becomes one entry,
            // and the full grouped list is loaded before paging.
            var artists = await Visible(db, principal.Access())
                .Where(i => i.LibraryId == libraryId && i.Type == Marquee.Server.Data.ItemType.MusicAlbum &&
                            i.Artist != null)
                .GroupBy(i => i.Artist!)
                .Select(g => new { Id = g.Min(x => x.Id), Title = g.Key, Poster = g.Select(x => x.Poster).FirstOrDefault(),
                    Backdrop = g.Select(x => x.Backdrop).FirstOrDefault(), Albums = g.Count() })
                .OrderBy(x => x.Title)
                .ToListAsync(ct);
            var total = artists.Count;
            // Paging runs in memory over the loaded list, defaulting to 48 per page within 1 to
            // 200.
            var page = artists.Skip(Math.Max(0, skip ?? 0)).Take(Math.Clamp(take ?? 48, 1, 200))
                              .Select(a => new ArtistDto(a.Id, a.Title, a.Poster, a.Backdrop, a.Albums));
            return Results.Ok(new { total, items = page });
        });

        // One album: its tracks grouped by disc (client renders tracklist).
        music.MapGet("/albums/{id:guid}", async (Guid id, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            // The same access is reused for the album, its tracks and the artist's other albums.
            var access = principal.Access();
            var album = await Visible(db, access)
                .FirstOrDefaultAsync(i => i.Id == id && i.Type == Marquee.Server.Data.ItemType.MusicAlbum, ct);
            if (album is null) return Results.NotFound();
            // The album's parent item, when it has one, is used as the artist.
            Marquee.Server.Data.MediaItem? artist = album.ParentId is { } aid
                ? await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == aid, ct) : null;
            var tracks = await TracksAsync(db,
                Visible(db, access).Where(t => t.ParentId == album.Id && t.Type == Marquee.Server.Data.ItemType.Track), ct);
            // Up to 24 other albums of the same artist, newest year first, excluding the album
            // being shown.
            var more = artist is null ? new List<Marquee.Server.Data.MediaItem>()
                : await Visible(db, access).Where(a => a.ParentId == artist.Id && a.Type == Marquee.Server.Data.ItemType.MusicAlbum && a.Id != album.Id)
                    .OrderByDescending(a => a.Year).Take(24).ToListAsync(ct);
            // The artist's album count is the other albums plus this one, so it tops out at 25.
            // Tracks with no disc sort as disc 1, tracks with no number sort last on their disc,
            // and runtime treats missing durations as 0.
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
            // Each album adds one to every genre it lists, so a genre on 3 albums scores 3.
            foreach (var g in rows.SelectMany(x => x)) counts[g] = counts.GetValueOrDefault(g) + 1;
            // Returns a single group holding the 60 most common genres.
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
            // Keeps tracks whose parent is the artist itself or an album whose parent is the
            // artist.
            if (artistId is Guid a) q = q.Where(t => t.ParentId == a || db.Items.Any(al => al.Id == t.ParentId && al.ParentId == a));
            if (!string.IsNullOrWhiteSpace(genre)) q = q.Where(t => t.Genres.Contains(genre));
            // At most 2000 tracks are loaded, with no ordering, so the shuffle draws only from
            // those.
            var pool = await TracksAsync(db, q.Take(2000), ct);
            // Sorting by a random key shuffles the pool; take defaults to 80 within 1 to 200.
            return Results.Ok(pool.OrderBy(_ => Random.Shared.Next()).Take(Math.Clamp(take ?? 80, 1, 200)));
        }).RequireAuthorization();
    }

    /// <summary>
    /// Loads every music library, then keeps only those the caller's access allows before choosing
    /// one.
    /// </summary>
    private static async Task<Marquee.Server.Data.Library?> LibraryAsync(MarqueeDb db, ClaimsPrincipal principal, Guid? lid, CancellationToken ct)
    {
        var access = principal.Access();
        var all = (await db.Libraries.AsNoTracking().Where(l => l.Kind == Marquee.Server.Data.LibraryKind.Music).ToListAsync(ct))
            .Where(l => access.AllowsLibrary(l.Id)).ToList();
        if (lid is Guid id) return all.FirstOrDefault(l => l.Id == id);
        // With an id, the music library with that id is returned when the caller may see it.
        // Without one, the first music library the caller may see. Null means none matched.
        return all.FirstOrDefault();
    }
    /// <summary>
    /// Every item query in these handlers starts here, untracked and already narrowed by the age
    /// filter for the caller's access.
    /// </summary>
    private static IQueryable<Marquee.Server.Data.MediaItem> Visible(MarqueeDb db, Marquee.Server.Groups.Access access) =>
        AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, access);

    private static AlbumDto Album(Marquee.Server.Data.MediaItem i) =>
        new(i.Id, i.Title, i.ParentId, i.Artist, i.Year, i.Poster, i.Genres, i.AddedAtUtc);
}
