/*
 * Serves two read-only photo routes, the album page and one picture's full-size view, and both
 * first pass items through AgeFilter.AllowedFor with the caller's access claims. The album handler
 * runs separate age-filtered queries for pictures and nested albums, orders each by the library's
 * folder view sort, and then builds cards for the album and its children in one batch.
 */
using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>
/// Exploring photos - an album's page with its pictures and nested albums, and the full-size view of one picture.
/// </summary>
/// <remarks>
/// <para>
/// <c>GET /albums/{id}</c> returns the album's card, the cards of the albums nested inside it, its pictures (photos and
/// clips) with their size, place and camera, its parent album and its library. Both lists follow the folder view
/// settings of the album's library.
/// </para>
/// <para>
/// <c>GET /photos/{id}/view</c> serves a JPEG view of the picture. Only pictures the caller's profile may see under the
/// age classification are served, and the response may be cached privately for a day.
/// </para>
/// </remarks>
public static class PhotoEndpoints
{
    /// <summary>
    /// Routes are relative to the given group, so any prefix or endpoint conventions set on that
    /// group also apply here.
    /// </summary>
    public static void MapPhotoEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/albums/{id:guid}", (Guid id, ClaimsPrincipal principal, MarqueeDb db, SettingsService settings, CancellationToken ct) => GetAlbumAsync(id, principal, db, settings, ct));
        api.MapGet("/photos/{id:guid}/view", async (Guid id, ClaimsPrincipal principal, MarqueeDb db, LocalArtwork artwork, MemoryTuning tuning, HttpContext http, CancellationToken ct) =>
        {
            // A picture hidden by the age filter and one that does not exist both end in the same
            // 404, so the response does not show which case it was.
            bool allowed = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, AccessClaims.Access(principal))
                .AnyAsync(i => i.Id == id && i.Type == ItemType.Photo, ct);
            string? path = allowed ? await db.Files.AsNoTracking().Where(f => f.ItemId == id)
                .Select(f => f.Path).FirstOrDefaultAsync(ct) : null;
            // File.Exists covers a path that is still recorded but no longer on disk, and a null
            // result from PhotoViewAsync also ends in 404.
            string? view = path != null && File.Exists(path) ? await artwork.PhotoViewAsync(id, path, ct) : null;
            if (view == null)
            {
                return Results.NotFound();
            }

            // The header is set before ServeAsync writes the response, so it goes out with the
            // image.
            http.Response.Headers.CacheControl = "private, max-age=86400";
            return await tuning.Artwork.ServeAsync(view, "image/jpeg", ct);
        });
    }

    private static async Task<IResult> GetAlbumAsync(Guid id, ClaimsPrincipal principal, MarqueeDb db, SettingsService settings, CancellationToken ct)
    {
        var access = AccessClaims.Access(principal);
        var album = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, access)
            .FirstOrDefaultAsync(i => i.Id == id && i.Type == ItemType.Album, ct);
        if (album == null)
        {
            return Results.NotFound();
        }

        // FirstAsync throws if the album's library row is missing, and the for-each lookup of
        // folder view settings needs that library.
        var library = await db.Libraries.AsNoTracking().FirstAsync(l => l.Id == album.LibraryId, ct);
        FolderView view = (await settings.GetAsync<FolderViewSettings>(ct)).For(library);

        // Width, height and duration each come from a separate subquery on the item's first file
        // row, so an item with no file row gets default values.
        var pictures = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, access)
            .Where(i => i.ParentId == id && (i.Type == ItemType.Photo || i.Type == ItemType.Video)).Select(i => new
            {
                id = i.Id,
                type = i.Type,
                title = i.Title,
                poster = i.Poster,
                takenAtUtc = i.TakenAtUtc,
                addedAtUtc = i.AddedAtUtc,
                sortTitle = i.SortTitle,
                place = i.Place,
                camera = i.Camera,
                latitude = i.Latitude,
                longitude = i.Longitude,
                width = db.Files.Where(f => f.ItemId == i.Id).Select(f => f.Width).FirstOrDefault(),
                height = db.Files.Where(f => f.ItemId == i.Id).Select(f => f.Height).FirstOrDefault(),
                duration = db.Files.Where(f => f.ItemId == i.Id).Select(f => f.DurationSeconds).FirstOrDefault()
            }).ToListAsync(ct);
        // An empty sort title falls back to the plain title. The second projection drops
        // sortTitle, so the client gets only the display fields.
        var orderedPictures = FolderViewSettings.Order(pictures, view.Sort, i => i.takenAtUtc, i => i.addedAtUtc, i => i.sortTitle.Length > 0 ? i.sortTitle : i.title)
            .Select(i => new
            {
                i.id,
                i.type,
                i.title,
                i.poster,
                i.takenAtUtc,
                i.addedAtUtc,
                i.place,
                i.camera,
                i.latitude,
                i.longitude,
                i.width,
                i.height,
                i.duration
            }).ToList();

        // Nested albums are loaded as full MediaItem entities because ToCardsAsync takes that type
        // rather than a projection.
        var albums = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, access)
            .Where(i => i.ParentId == id && i.Type == ItemType.Album).ToListAsync(ct);
        List<MediaItem> children = FolderViewSettings.Order(albums, view.Sort, a => a.TakenAtUtc, a => a.AddedAtUtc, a => a.SortTitle.Length > 0 ? a.SortTitle : a.Title);

        // The parent lookup returns only its id and title, and it is null for a top-level album or
        // a missing parent row.
        var parent = album.ParentId is Guid pid
            ? await db.Items.AsNoTracking().Where(i => i.Id == pid)
                .Select(i => new { id = i.Id, title = i.Title }).FirstOrDefaultAsync(ct)
            : null;

        // The album goes first in the list, and the response reads cards[0] as the album and the
        // rest as its children. ProfileId must be present here, because .Value throws when it is
        // null.
        var cards = await BrowseEndpoints.ToCardsAsync(db, AuthHelpers.ProfileId(principal)!.Value, [album, .. children], ct, false);
        var libraryInfo = new { id = library.Id, name = library.Name, kind = library.Kind };
        return Results.Ok(new
        {
            album = cards[0],
            albums = cards.Skip(1),
            parent,
            library = libraryInfo,
            view = new { layout = view.Layout, sort = view.Sort },
            pictures = orderedPictures
        });
    }
}
