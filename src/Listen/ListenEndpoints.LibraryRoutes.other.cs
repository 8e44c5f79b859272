/*
 * Registers the listen HTTP routes: a book shelf listing, book delete, saving a book's position or
 * marking it finished, a relay for remote cover images, and podcast subscribe, list, OPML export
 * and import, paged episodes, settings and refresh. Each handler checks access through
 * LibraryAccess (the refresh route checks nothing itself), reads or writes MarqueeDb rows through
 * EF Core, and builds its response shapes in memory. Subscribing, OPML work and refresh go to
 * PodcastService. Progress is read and reset under LibraryAccess.OwnerUserId, but a saved book
 * position is stored under the user id taken from the HttpContext.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Extensions;
using Marquee.Server.Data;
using Marquee.Server.Integrations;
using Marquee.Server.Media;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Listen;

public static partial class ListenEndpoints
{

    // ── Podcasts ─────────────────────────────────────────────────
    // POST  /api/libraries/{id}/podcasts         body {url}
    // GET   /api/libraries/{id}/podcasts
    // GET   /api/libraries/{libraryId}/podcasts/{id}/episodes
    // PATCH /api/libraries/{id}/podcasts/{podcastId}                  body {autoDownload, keepEpisodes}
    // POST  /api/libraries/{id}/podcasts/{podcastId}/refresh
    // POST  /api/libraries/{id}/podcasts/opml/import  body {opml: string}
    // GET   /api/libraries/{id}/podcasts/opml/export

    public sealed record PodcastSettingsRequest(bool AutoDownload, int KeepEpisodes);

    /// <summary>
    /// Registers every route below on the app; the routes that end in RequireAuthorization demand
    /// an authenticated caller, and the shelf, progress and finished routes carry no such call
    /// here.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // ── Books ────────────────────────────────────────────────
        app.MapGet("/api/libraries/{id:guid}/books", async (
            Guid id, ClaimsPrincipal principal, MarqueeDb db,
            PodcastService podcasts, CancellationToken ct) =>
        {
            // A caller refused for this library gets 403 before any media rows are read.
            if (!await LibraryAccess.HasAccessAsync(principal, db, id, ct)) return Results.Forbid();
            // Read-only endpoint: AsNoTracking so EF doesn't take a tracking
            // snapshot per row.
            var items = await db.MediaItems.AsNoTracking()
                .Where(x => x.LibraryId == id && x.Type == MediaItem.Kinds.Book)
                .OrderBy(x => x.Title)
                .ToListAsync(ct);
            // Keyed by item id, so more than one file row for a book makes ToDictionaryAsync
            // throw.
            var fileByItem = await db.MediaFiles
                .Where(f => items.Select(i => i.Id).Contains(f.ItemId))
                .ToDictionaryAsync(f => f.ItemId, ct);
            // The chapter JSON travels beside each part's DTO in a PartRow, and the id list from
            // the loaded books is sent as an in-list filter.
            var partsRaw = await db.BookParts.AsNoTracking()
                .Where(p => items.Select(i => i.Id).Contains(p.ItemId))
                .Select(p => new PartRow(
                    new PartDto(p.Id, p.Label, p.Index, p.DurationSeconds, p.FileKey),
                    p.ChapterMarksJson))
                .ToListAsync(ct);
            // Parts are grouped per book so each book costs one dictionary lookup; a book with no
            // parts has no key and gets an empty list below.
            var partsByItem = partsRaw.GroupBy(p => p.Dto.ItemId)
                .ToDictionary(g => g.Key, g => g.ToList());
            // Only the owner's progress is loaded, one row per item; duplicate rows for an item
            // would throw here too.
            var progressByItem = await db.PlaybackProgress
                .Where(p => p.UserId == LibraryAccess.OwnerUserId
                    && items.Select(i => i.Id).Contains(p.ItemId))
                .ToDictionaryAsync(p => p.ItemId, ct);

            var result = items.Select(i =>
            {
                fileByItem.TryGetValue(i.Id, out var f);
                // Parts are sorted by Index so the tracks and chapters follow the book's order
                // whatever order the query returned.
                var parts = partsByItem.TryGetValue(i.Id, out var p)
                    ? p.Select(x => x.Dto).OrderBy(x => x.Index).ToList()
                    : new List<PartDto>();
                progressByItem.TryGetValue(i.Id, out var prog);
                // Tracks are built before the cover because the fallback cover path is taken from
                // the first track's directory.
                var audioTracks = parts.Select(BooksAudio.ToAudioTrack).ToList();
                // The item's own file path wins; otherwise cover.jpg sits beside the first track,
                // so a ContentUrl of /books/x/01.mp3 gives books/x/cover.jpg where '/' is the
                // directory separator. No file and no parts gives a null path.
                var coverPath = f?.Path
                    ?? (parts.Count > 0 ? Path.Combine(Path.GetDirectoryName(audioTracks[0].ContentUrl).Trim('/'), "cover.jpg") : null);
                // The path is escaped into one query value so slashes and spaces survive; a null
                // path leaves the book without a cover URL.
                var coverUrl = coverPath is null ? null
                    : $"/api/books/cover?path={Uri.EscapeDataString(coverPath)}";
                // The first string in TopicsJson becomes the single genre, and all non-null
                // strings become the metadata genres; invalid JSON or a root that is not an array
                // throws. A missing year becomes 0. The last flag is true only when a saved
                // position above 0 exists, so no progress row gives position 0 and false.
                return new BookDto(
                    i.Id, i.LibraryId,
                    i.SeriesName ?? "",
                    i.TopicsJson is null ? "" : System.Text.Json.JsonDocument.Parse(i.TopicsJson!).RootElement.EnumerateArray().Select(e => e.GetString()).FirstOrDefault() ?? "",
                    i.VolumeNumber, i.PublisherName ?? "", NormalizeName(i.Author ?? ""), i.Year ?? 0,
                    i.Title,
                    BooksAudio.GetTotalDuration(parts),
                    audioTracks,
                    BooksAudio.GetChapters(parts),
                    new BookMetadata {
                        Title = i.Title,
                        Subtitle = i.SeriesName,
                        Authors = new[] { new KeyValuePair<string, string>(i.Id.ToString(), i.Author ?? "") },
                        Series = i.SeriesName is null ? new List<KeyValuePair<string, string>>() : new[] { new KeyValuePair<string, string>(i.Id.ToString(), i.SeriesName) },
                        Genres = i.TopicsJson is null ? new List<string>() : System.Text.Json.JsonDocument.Parse(i.TopicsJson!).RootElement.EnumerateArray().Select(e => e.GetString()).Where(s => s is not null).Cast<string>().ToList(),
                        PublishedYear = i.Year?.ToString(),
                    },
                    coverUrl,
                    prog?.PositionSeconds ?? 0,
                    prog is not null && prog.PositionSeconds > 0);
            });
            // Materializing here runs the JSON parsing and DTO building inside the handler rather
            // than while the response is serialized.
            var list = result.ToList();
            return Results.Ok(list);
        });

        app.MapDelete("/api/books/{id:guid}", async (
            Guid id, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            // Only Book items match, so an id of any other item type answers 404 like an unknown
            // id.
            var item = await db.MediaItems.FirstOrDefaultAsync(x => x.Id == id && x.Type == MediaItem.Kinds.Book, ct);
            if (item is null) return Results.NotFound();
            // The item is looked up before access is checked, so a missing book gives 404 and a
            // refused one 403.
            if (!await LibraryAccess.HasAccessAsync(principal, db, item.LibraryId, ct)) return Results.Forbid();
            // Progress rows for every user are removed, not just the caller's.
            var progress = await db.PlaybackProgress.Where(p => p.ItemId == item.Id).ToListAsync(ct);
            if (progress.Count > 0) db.PlaybackProgress.RemoveRange(progress);
            db.MediaFiles.RemoveRange(await db.MediaFiles.Where(f => f.ItemId == item.Id).ToListAsync(ct));
            db.BookParts.RemoveRange(await db.BookParts.Where(p => p.ItemId == item.Id).ToListAsync(ct));
            // All four removals are committed by the one SaveChangesAsync call, so the item and
            // its dependent rows go together.
            db.MediaItems.Remove(item);
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        }).RequireAuthorization();

        app.MapPost("/api/books/{id:guid}/progress", async (
            Guid id, ProgressRequest req, ClaimsPrincipal principal, MarqueeDb db, HttpContext http,
            CancellationToken ct) =>
        {
            var book = await db.MediaItems.FirstOrDefaultAsync(x => x.Id == id, ct);
            // A missing book and refused access both answer 403, so the two cannot be told apart.
            if (book is null || !await LibraryAccess.CanAccessListenAsync(principal, db, id, id, true, ct)) return Results.Forbid();
            // Saved positions are keyed by this request's user id, while the shelf and finished
            // routes use OwnerUserId.
            var userId = HttpContextUserId.Get(http);
            var progress = await db.PlaybackProgress.FirstOrDefaultAsync(p => p.UserId == userId && p.ItemId == id, ct);
            // The first save for a user and book creates the row; later saves update the same row.
            if (progress is null)
            {
                progress = new PlaybackProgress { UserId = userId, ItemId = id };
                db.PlaybackProgress.Add(progress);
            }
            // The position is stored as sent, with no range check here.
            progress.PositionSeconds = req.PositionSeconds;
            progress.UpdatedAt = DateTime.UtcNow;
            // Only the owner's LastSeenAt is touched, and only while that user row is not
            // disabled; it is saved in the same call as the position.
            if (userId == LibraryAccess.OwnerUserId)
            {
                var activeUser = await db.Users.FirstOrDefaultAsync(x => x.Id == userId && !x.IsDisabled, ct);
                if (activeUser is not null)
                {
                    activeUser.LastSeenAt = DateTime.UtcNow;
                }
            }
            await db.SaveChangesAsync(ct);
            return Results.Ok();
        });

        app.MapPost("/api/books/{id:guid}/finished", async (
            Guid id, FinishedRequest req, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var book = await db.MediaItems.FirstOrDefaultAsync(x => x.Id == id, ct);
            if (book is null || !await LibraryAccess.CanAccessListenAsync(principal, db, id, id, true, ct)) return Results.Forbid();
            // Every owner progress row for the book is set back to 0, which makes the shelf's
            // started flag false; with no rows nothing changes and the answer is still 200.
            var c = await db.PlaybackProgress
                .Where(p => p.UserId == LibraryAccess.OwnerUserId && p.ItemId == id).ToListAsync(ct);
            foreach (var p in c) p.PositionSeconds = 0;
            await db.SaveChangesAsync(ct);
            return Results.Ok();
        });

        // /api/listen/covers
        app.MapGet("/api/listen/covers", async (
            string p, IHttpClientFactory http, CancellationToken ct) =>
        {
            // Only absolute http or https URLs that CoverClient.IsImageUrl accepts go on; anything
            // else answers 403.
            if (!Uri.TryCreate(p, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps
                || !Media.CoverClient.IsImageUrl(p)) return Results.Forbid();
            var client = http.CreateClient("covers");
            HttpResponseMessage? resp;
            try
            {
                // The host is resolved first, and if any of its addresses counts as local under
                // NetworkAddress.IsLocal the request answers 403.
                if ((await System.Net.Dns.GetHostAddressesAsync(uri.Host, ct)).Any(Infrastructure.NetworkAddress.IsLocal)) return Results.Forbid();
                resp = await client.GetAsync(uri, ct);
            }
            catch { return Results.NotFound(); }
            if (!resp.IsSuccessStatusCode) return Results.NotFound();
            // The whole image is held in memory; the type falls back to image/jpeg and the remote
            // Last-Modified is passed on for conditional requests.
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            return Results.File(bytes,
                resp.Content.Headers.ContentType?.MediaType ?? "image/jpeg",
                lastModified: resp.Content.Headers.LastModified ?? null);
        }).RequireAuthorization();

        // ── Podcasts ─────────────────────────────────────────────
        app.MapPost("/api/libraries/{id:guid}/podcasts", async (
            Guid id, SubscribeRequest req, ClaimsPrincipal principal, MarqueeDb db,
            PodcastService podcasts, CancellationToken ct) =>
        {
            // A blank URL answers 400 before any access check or database read.
            if (string.IsNullOrWhiteSpace(req.Url)) return Results.BadRequest();
            if (!await LibraryAccess.HasAccessAsync(principal, db, id, ct)) return Results.Forbid();
            var lib = await db.Libraries.FindAsync([id], ct);
            if (lib is null) return Results.NotFound();
            // An unknown library answers 404; a library of another type answers 400.
            if (lib.Type != Library.Kinds.Podcast) return Results.BadRequest();

            var (podcast, eps) = await podcasts.SubscribeAsync(id, req.Url, ct);
            return Results.Ok(new { podcast, episodes = eps });
        }).RequireAuthorization();

        app.MapGet("/api/libraries/{id:guid}/podcasts", async (
            Guid id, ClaimsPrincipal principal, MarqueeDb db,
            PodcastService podcasts, CancellationToken ct) =>
        {
            if (!await LibraryAccess.HasAccessAsync(principal, db, id, ct)) return Results.Forbid();
            // Episode and played counts run as subqueries in SQL; an episode counts as played when
            // the owner has a position above 0.
            var rows = await db.Podcasts.AsNoTracking()
                .Where(x => x.LibraryId == id)
                .OrderBy(x => x.Title)
                .Select(r => new { r.Id, r.Title, r.Artist, r.Poster, r.LastEpisodeAddedAtUtc,
                    Episodes = db.Episodes.Count(e => e.PodcastId == r.Id),
                    Played = db.Episodes.Count(e => e.PodcastId == r.Id
                        && db.PlaybackProgress.Any(p => p.UserId == LibraryAccess.OwnerUserId && p.ItemId == e.Id && p.PositionSeconds > 0)) })
                .ToListAsync(ct);

            // Unplayed is the total minus played, clamped at 0: 10 episodes with 3 played gives 7.
            var result = rows
                .Select(r => new PodcastDto(r.Id, r.Title, r.Artist, r.Poster, r.Episodes, Math.Max(0, r.Episodes - r.Played), r.LastEpisodeAddedAtUtc))
                .ToList();
            return Results.Ok(result);
        }).RequireAuthorization();

        app.MapGet("/api/libraries/{id:guid}/podcasts/opml/export", async (
            Guid id, ClaimsPrincipal principal, MarqueeDb db, PodcastService podcasts, CancellationToken ct) =>
        {
            if (!await LibraryAccess.HasAccessAsync(principal, db, id, ct)) return Results.Forbid();
            var export = await podcasts.ExportOpmlAsync(id, ct);
            // A null export answers 404; otherwise the text is sent as UTF-8 with the library id
            // in the file name.
            if (export is null) return Results.NotFound();
            return Results.File(System.Text.Encoding.UTF8.GetBytes(export),
                "text/x-opml; charset=utf-8",
                $"podcasts-{id}.opml");
        }).RequireAuthorization();

        app.MapPost("/api/libraries/{id:guid}/podcasts/opml/import", async (
            Guid id, OpmlRequest req, ClaimsPrincipal principal, MarqueeDb db, PodcastService podcasts, CancellationToken ct) =>
        {
            if (!await LibraryAccess.HasAccessAsync(principal, db, id, ct)) return Results.Forbid();
            // An unknown library gives a null type, so it answers 400 just like a non-podcast
            // library.
            if ((await db.Libraries.FindAsync([id], ct))?.Type != Library.Kinds.Podcast) return Results.BadRequest();
            var result = await podcasts.ImportOpmlAsync(id, req.Content, ct);
            // The result holds the skipped count and the total of subscribed plus skipped: 5
            // subscribed and 2 skipped gives 2 and 7.
            return Results.Ok(new OpmlImportResult(result.SkippedCount, result.Subscribed.Count + result.SkippedCount));
        }).RequireAuthorization();

        app.MapGet("/api/libraries/{libraryId:guid}/podcasts/{id:guid}/episodes", async (
            Guid id, int? skip, int? take, string? filter,
            ClaimsPrincipal principal, MarqueeDb db, PodcastService podcasts,
            CancellationToken ct) =>
        {
            // The route's libraryId is not bound, so the podcast is found by its own id and access
            // is checked against the podcast's own library.
            var podcast = await db.Podcasts.FirstOrDefaultAsync(x => x.Id == id, ct);
            if (podcast is null) return Results.NotFound();
            if (!await LibraryAccess.HasAccessAsync(principal, db, podcast.LibraryId, ct)) return Results.Forbid();

            var userId = LibraryAccess.OwnerUserId;

            var local = db.Episodes.AsNoTracking().Where(x => x.PodcastId == id);

            // The filter is trimmed and lower-cased, so " Complete " matches; a null or unknown
            // filter returns every episode.
            var filtered = filter?.Trim().ToLowerInvariant() switch
            {
                "incomplete" => local.Where(x =>
                    !db.PlaybackProgress.Any(p => p.UserId == userId && p.ItemId == x.Id && p.PositionSeconds > 0)),
                "complete" => local.Where(x =>
                    db.PlaybackProgress.Any(p => p.UserId == userId && p.ItemId == x.Id && p.PositionSeconds > 0)),
                _ => local,
            };

            // Newest first; skip defaults to 0, and take defaults to 25 and is clamped to 1..100,
            // so take=500 gives 100 and take=0 gives 1.
            var episodesQ = filtered.OrderByDescending(x => x.PublishedAt)
                .Skip(skip ?? 0).Take(Math.Clamp(take ?? 25, 1, 100));

            // The position subquery keeps only positions above 0, so an unstarted episode gets the
            // default of 0.
            var rows = await episodesQ
                .Select(e => new
                {
                    e.Id,
                    e.Title,
                    e.Description,
                    e.PublishedAt,
                    e.DurationSeconds,
                    e.EnclosureUrl,
                    PositionSeconds = db.PlaybackProgress
                        .Where(p => p.UserId == userId && p.ItemId == e.Id && p.PositionSeconds > 0)
                        .Select(p => p.PositionSeconds)
                        .FirstOrDefault(),
                })
                .ToListAsync(ct);

            // Every episode gets the same server media route; IsCached is asked only about the
            // enclosure URL.
            var episodes = rows.Select(e => new EpisodeDto(
                e.Id, e.Title, e.Description, e.PublishedAt, e.DurationSeconds,
                PodcastService.IsCached(e.EnclosureUrl!),
                "/api/podcasts/" + e.Id + "/media?kind=episode",
                e.PositionSeconds)).ToList();
            // This row is keyed by the podcast id itself and is null when none exists; it is
            // returned beside the episode list.
            var progress = await db.PlaybackProgress.FirstOrDefaultAsync(p => p.UserId == userId && p.ItemId == id, ct);
            return Results.Ok(new
            {
                progress,
                episodes2 = episodes
            });
        }).RequireAuthorization();

        app.MapPatch("/api/libraries/{id:guid}/podcasts/{podcastId:guid}", async (
            Guid id, Guid podcastId, PodcastSettingsRequest req, ClaimsPrincipal principal,
            MarqueeDb db, PodcastService podcasts,
            CancellationToken ct) =>
        {
            // A podcast from another library answers 404 before access is checked.
            var podcast = await db.Podcasts.FirstOrDefaultAsync(x => x.Id == podcastId && x.LibraryId == id, ct);
            if (podcast is null) return Results.NotFound();
            if (!await LibraryAccess.HasAccessAsync(principal, db, id, ct)) return Results.Forbid();
            // Both settings are stored as sent; KeepEpisodes is not range-checked here.
            podcast.AutoDownload = req.AutoDownload;
            podcast.KeepEpisodes = req.KeepEpisodes;
            await db.SaveChangesAsync(ct);
            return Results.Ok();
        }).RequireAuthorization();

        // Only podcastId is bound; the library id and the caller's library access are not checked
        // in this handler.
        app.MapPost("/api/libraries/{id:guid}/podcasts/{podcastId:guid}/refresh", async (
            Guid podcastId, PodcastService podcasts, CancellationToken ct) =>
        {
            await podcasts.RefreshAsync(podcastId, ct);
            return Results.Ok();
        }).RequireAuthorization();
    }
}
