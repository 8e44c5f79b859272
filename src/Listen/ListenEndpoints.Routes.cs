using System.Security.Claims;
using System.Text.Json;
using System.Xml;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Media;
using Marquee.Server.Music;
using Marquee.Server.Playback;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Listen;

/// <summary>Audiobooks and podcasts. Rooted at the client's selected library, so —
/// like Music — a server can hold every kind side by side and each phone sees its own.
/// Everything is group-scoped: the visible set is the groups' folder access.</summary>
public static partial class ListenEndpoints
{
    public static void MapListenEndpoints(this RouteGroupBuilder api)
    {
        var group = api.MapGroup("/listen");

        // Visibility of the library and its items is decided by the caller's group access, both
        // here and in every route below.
        group.MapGet("/{libraryId:guid}/overview",
            (Guid libraryId, ClaimsPrincipal principal, MarqueeDb db, PodcastService podcasts,
             CancellationToken ct) => Overview(libraryId, principal, db, podcasts, ct));

        group.MapGet("/{libraryId:guid}/books", async (Guid libraryId, string? sort, string? author,
            string? genre, int? skip, int? take, ClaimsPrincipal principal, MarqueeDb db,
            CancellationToken ct) =>
        {
            // A library of another kind answers 404 exactly like a missing one.
            if (await LibraryAsync(db, principal, libraryId, ct) is not { Kind: LibraryKind.Audiobooks })
                return Results.NotFound();

            var query = Visible(db, AccessClaims.Access(principal))
                .Where(i => i.LibraryId == libraryId && i.Type == ItemType.Audiobook);

            if (!string.IsNullOrWhiteSpace(author))
                query = query.Where(i => i.Artist == author);
            if (!string.IsNullOrWhiteSpace(genre))
                query = query.Where(i => i.Genres.Contains(genre));

            query = (sort ?? "") switch
            {
                "title" => query.OrderBy(i => i.SortTitle),
                "author" => query.OrderBy(i => i.Artist).ThenBy(i => i.Year).ThenBy(i => i.SortTitle),
                "year" => query.OrderByDescending(i => i.Year).ThenBy(i => i.SortTitle),
                _ => query.OrderByDescending(i => i.LastEpisodeAddedAtUtc ?? i.AddedAtUtc),
            };

            var total = await query.CountAsync(ct);
            // A negative skip becomes 0. Take defaults to 60 and is held to 1..200, so 0 gives 1
            // and 1000 gives 200.
            var books = await query.Skip(Math.Max(0, skip ?? 0))
                .Take(Math.Clamp(take ?? 60, 1, 200)).ToListAsync(ct);
            var profileId = AuthHelpers.ProfileId(principal)!.Value;
            return Results.Ok(new { total, items = await BooksAsync(db, profileId, books, ct) });
        });

        group.MapGet("/books/{id:guid}", async (Guid id, ClaimsPrincipal principal, MarqueeDb db,
            CancellationToken ct) =>
        {
            var access = AccessClaims.Access(principal);
            var book = await Visible(db, access)
                .FirstOrDefaultAsync(i => i.Id == id && i.Type == ItemType.Audiobook, ct);
            if (book is null) return Results.NotFound();

            var profileId = AuthHelpers.ProfileId(principal)!.Value;
            var parts = await PartsAsync(db, id, ct);
            var chapters = AudiobookOrganizer.BookChapters(parts.Select(p => (p.Dto.Title, p.Dto.Duration, p.ChaptersJson)).ToList());

            // Other books are matched by exact author. There are none when the author is null, at
            // most 24, and never this book itself.
            var more = book.Artist is null ? new List<MediaItem>()
                : await Visible(db, access)
                    .Where(b => b.LibraryId == book.LibraryId && b.Type == ItemType.Audiobook
                                && b.Artist == book.Artist && b.Id != id)
                    .OrderBy(b => b.Year).ThenBy(b => b.SortTitle)
                    .Take(24).ToListAsync(ct);

            return Results.Ok(new
            {
                book = (await BooksAsync(db, profileId, [book], ct))[0],
                overview = book.Overview,
                libraryId = book.LibraryId,
                parts = parts.Select(p => p.Dto),
                chapters,
                more = await BooksAsync(db, profileId, more, ct),
            });
        });

        group.MapGet("/{libraryId:guid}/podcasts", async (Guid libraryId, ClaimsPrincipal principal,
            MarqueeDb db, CancellationToken ct) =>
        {
            if (await LibraryAsync(db, principal, libraryId, ct) is not { Kind: LibraryKind.Podcasts })
                return Results.NotFound();

            var shows = Visible(db, AccessClaims.Access(principal))
                .Where(i => i.LibraryId == libraryId && i.Type == ItemType.Podcast)
                .OrderBy(s => s.SortTitle);
            var profileId = AuthHelpers.ProfileId(principal)!.Value;
            return Results.Ok(await PodcastsAsync(db, profileId, shows, ct));
        });

        group.MapGet("/podcasts/{id:guid}", async (Guid id, int? skip, int? take, string? filter,
            ClaimsPrincipal principal, MarqueeDb db, PodcastService podcasts, CancellationToken ct) =>
        {
            var podcast = await Visible(db, AccessClaims.Access(principal))
                .FirstOrDefaultAsync(i => i.Id == id && i.Type == ItemType.Podcast, ct);
            if (podcast is null) return Results.NotFound();

            var profileId = AuthHelpers.ProfileId(principal)!.Value;
            var feed = await db.PodcastFeeds.AsNoTracking().FirstOrDefaultAsync(f => f.ItemId == id, ct);

            var episodes = Visible(db, AccessClaims.Access(principal))
                .Where(i => i.Type == ItemType.PodcastEpisode && i.ParentId == id);
            // Show filters — mirroring the server, so short bonus clips don't bury the
            // weekly show.
            if (feed?.MinMinutes is > 0)
                episodes = episodes.Where(e => e.RuntimeMinutes == null || e.RuntimeMinutes >= feed.MinMinutes);
            // Only DefaultSort 1 means oldest first; every other value, and a missing feed row,
            // sorts newest first.
            episodes = (feed?.DefaultSort ?? 0) == 1
                ? // Oldest first — with skip/take, deep backlogs stay client-paged.
                    episodes.OrderBy(e => e.EpisodeNumber ?? 0).ThenBy(e => e.AddedAtUtc)
                : // A wrongly-dated feed item (publisher clock error) must not jump the
                  // queue, so numbered episodes order by their number first and the
                  // rest by date.
                    episodes.OrderByDescending(e => e.EpisodeNumber ?? 0)
                        .ThenByDescending(e => e.TakenAtUtc ?? e.AddedAtUtc);
            // Narrowing by progress must count and page the narrowed set, so the
            // join runs inside the query — a post-filter would break paging.
            episodes = filter switch
            {
                "unplayed" => episodes.Where(e => !db.Progress.Any(p =>
                    p.ProfileId == profileId && p.ItemId == e.Id && p.Watched)),
                "downloaded" => episodes.Where(e => db.Files.Any(f => f.ItemId == e.Id)),
                _ => episodes,
            };
            // The total is counted after the filters, so it matches what paging walks through.
            var total = await episodes.CountAsync(ct);
            var list = await episodes.Skip(Math.Max(0, skip ?? 0))
                .Take(Math.Clamp(take ?? 100, 1, 500)).ToListAsync(ct);

            return Results.Ok(new
            {
                podcast = await PodcastAsync(db, profileId, podcast, ct),
                episodes = await EpisodesAsync(db, profileId, podcasts, list, ct),
                total,
            });
        });

        group.MapGet("/episodes/{id:guid}", async (Guid id, ClaimsPrincipal principal, MarqueeDb db,
            PodcastService podcasts, CancellationToken ct) =>
        {
            var ep = await Visible(db, AccessClaims.Access(principal))
                .FirstOrDefaultAsync(i => i.Id == id && i.Type == ItemType.PodcastEpisode, ct);
            if (ep is null) return Results.NotFound();
            var profileId = AuthHelpers.ProfileId(principal)!.Value;
            return Results.Ok((await EpisodesAsync(db, profileId, podcasts, [ep], ct))[0]);
        });

        // Save for offline: download the episode's file into the cache so it plays
        // with no network. Idempotent, and far faster than the progressive
        // buffer-while-playing fallback.
        group.MapPost("/episodes/{id:guid}/download", async (Guid id, ClaimsPrincipal principal,
            MarqueeDb db, PodcastService podcasts, CancellationToken ct) =>
        {
            var ep = await Visible(db, AccessClaims.Access(principal))
                .FirstOrDefaultAsync(i => i.Id == id && i.Type == ItemType.PodcastEpisode, ct);
            if (ep is null) return Results.NotFound();
            // Visibility is checked before queueing. 202 only means queued; the file appears
            // later.
            podcasts.QueueDownload(id);
            return Results.Accepted();
        });

        group.MapGet("/stream/{id:guid}", async (Guid id, double? t, bool? original,
            ClaimsPrincipal principal, MarqueeDb db, NetworkShareConnector shares, FfmpegTools tools,
            IHttpClientFactory http, HttpContext context, CancellationToken ct) =>
        {
            var item = await Visible(db, AccessClaims.Access(principal))
                .FirstOrDefaultAsync(i => i.Id == id
                    && (i.Type == ItemType.BookPart || i.Type == ItemType.PodcastEpisode), ct);
            if (item is null) return Results.NotFound();

            var file = await db.Files.AsNoTracking().FirstOrDefaultAsync(f => f.ItemId == id, ct);
            if (file is not null) await shares.EnsureConnectedAsync(file.Path, ct);
            // EnsureConnectedAsync runs first so a path on a network share can resolve before
            // File.Exists checks it.
            if (file is not null && File.Exists(file.Path))
            {
                // Players can ask for the original bytes (offline cache, Direct mode).
                if ((original ?? false) || MusicEndpoints.PlaysDirectly(file))
                    return Results.File(file.Path, MusicEndpoints.MimeOf(file.Path), enableRangeProcessing: true);
                // A negative or missing start time is treated as 0. The transcoder writes the
                // response itself, so Results.Empty adds nothing more.
                await MusicEndpoints.TranscodeAsync(tools, file.Path, Math.Max(0, t ?? 0), context, ct);
                return Results.Empty;
            }

            // Podcast episode not downloaded yet: relay the feed's audio through the
            // server. The player caches this progressively; "Save for offline" (or
            // auto-download) turns it into a real file next time.
            if (item.Type != ItemType.PodcastEpisode || item.SourceUrl is null)
                return Results.NotFound();
            await RelayAsync(http, item.SourceUrl, context, ct);
            return Results.Empty;
        });

        group.MapPut("/{id:guid}/progress", async (Guid id, ProgressRequest req, ClaimsPrincipal principal,
            MarqueeDb db, HttpContext http, CancellationToken ct) =>
        {
            // Progress is kept on the book or the episode, never on a BookPart, even though the
            // stream accepts parts.
            var item = await Visible(db, AccessClaims.Access(principal))
                .FirstOrDefaultAsync(i => i.Id == id
                    && (i.Type == ItemType.Audiobook || i.Type == ItemType.PodcastEpisode), ct);
            if (item is null) return Results.NotFound();
            await SaveProgressAsync(db, principal, item, req, http, ct);
            return Results.NoContent();
        });

        group.MapPost("/{id:guid}/finished", async (Guid id, FinishedRequest req, ClaimsPrincipal principal,
            MarqueeDb db, CancellationToken ct) =>
        {
            var item = await Visible(db, AccessClaims.Access(principal))
                .FirstOrDefaultAsync(i => i.Id == id
                    && (i.Type == ItemType.Audiobook || i.Type == ItemType.PodcastEpisode), ct);
            if (item is null) return Results.NotFound();

            var profileId = AuthHelpers.ProfileId(principal)!.Value;
            var progress = await db.Progress.FirstOrDefaultAsync(p =>
                p.ProfileId == profileId && p.ItemId == id, ct);
            if (progress is null)
            {
                // The first mark on an item creates the progress row, so this works even when
                // nothing was played.
                progress = new PlaybackProgress { ProfileId = profileId, ItemId = id };
                db.Progress.Add(progress);
            }
            // Finishing and un-finishing both reset the position to 0, so a reopened item starts
            // from the beginning. The duration is recomputed each time.
            progress.Watched = req.Finished;
            progress.PositionSeconds = 0;
            progress.DurationSeconds = await DurationAsync(db, item, ct);
            progress.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });

        // Subscribe, folder import, feed search, per-show settings, force
        // refresh, and dropping a downloaded file. Admin-only: these change the
        // library itself rather than a listener's shelf.
        var admin = group.MapGroup("").RequireAuthorization("admin")
            .AddEndpointFilter(SecurityGuard.AdminFromAwayFilter);

        // Itunes Search is free and keyless; podcast apps have used it forever.
        admin.MapGet("/podcasts/search", async (string q,
            IHttpClientFactory http, CancellationToken ct) =>
        {
            q = (q ?? "").Trim();
            // Queries under 2 characters return an empty list without calling the directory.
            if (q.Length < 2) return Results.Ok(Array.Empty<object>());
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                var url = "https://itunes.apple.com/search?media=podcast&entity=podcast&limit=24&term="
                    + Uri.EscapeDataString(q);
                var json = await http.CreateClient("podcasts").GetStringAsync(url, timeout.Token);
                using var doc = JsonDocument.Parse(json);
                // Entries without a string feedUrl are dropped here, so the "!" on feedUrl below
                // always sees a string.
                var results = doc.RootElement.GetProperty("results").EnumerateArray()
                    .Where(r => r.TryGetProperty("feedUrl", out var u) && u.ValueKind == JsonValueKind.String)
                    .Select(r =>
                    {
                        string? Str(string name) => r.TryGetProperty(name, out var p)
                            && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
                        return new
                        {
                            name = Str("collectionName") ?? "",
                            artist = Str("artistName"),
                            feedUrl = Str("feedUrl")!,
                            artwork = Str("artworkUrl600") ?? Str("artworkUrl100"),
                            genre = Str("primaryGenreName"),
                            episodes = r.TryGetProperty("trackCount", out var tc)
                                && tc.ValueKind == JsonValueKind.Number ? tc.GetInt32() : (int?)null,
                        };
                    }).ToList();
                return Results.Ok(results);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException
                                       or TaskCanceledException && !ct.IsCancellationRequested)
            {
                return Results.Problem("searchFailed", statusCode: 502);
            }
        });

        admin.MapPost("/{libraryId:guid}/podcasts", async (Guid libraryId, SubscribeRequest req,
            MarqueeDb db, PodcastService podcasts, CancellationToken ct) =>
        {
            var lib = await db.Libraries.AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == libraryId && l.Kind == LibraryKind.Podcasts, ct);
            if (lib is null) return Results.NotFound();
            try
            {
                var show = await podcasts.SubscribeAsync(lib, req.Url, ct);
                return Results.Ok(new { id = show.Id, name = show.Title });
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidDataException
                                       or XmlException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Only the exact message "invalidUrl" keeps its own code; every other failure
                // reports as feedFailed, with the message as detail.
                var why = ex.Message == "invalidUrl" ? "invalidUrl" : "feedFailed";
                return Results.BadRequest(new { error = why, detail = ex.Message });
            }
        });

        // Bulk import — an OPML file listing many feeds. Platforms and podcast
        // migration tools export this.
        admin.MapPost("/{libraryId:guid}/opml", async (Guid libraryId, OpmlRequest req,
            MarqueeDb db, PodcastService podcasts, CancellationToken ct) =>
        {
            var lib = await db.Libraries.AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == libraryId && l.Kind == LibraryKind.Podcasts, ct);
            if (lib is null) return Results.NotFound();
            List<string> urls;
            try { urls = PodcastFeedParser.ParseOpml(req.Opml); }
            catch (XmlException) { return Results.BadRequest(new { error = "invalidOpml" }); }

            int added = 0;
            var failed = new List<string>();
            // URLs are subscribed one at a time. One bad feed is recorded and the loop moves on.
            foreach (var url in urls.Take(300)) // cap per request; run it again for more
            {
                try { await podcasts.SubscribeAsync(lib, url, ct); added++; }
                catch (Exception ex) when (ex is HttpRequestException or InvalidDataException
                                           or XmlException or TaskCanceledException && !ct.IsCancellationRequested)
                {
                    failed.Add(url); // dead links are the norm in old OPML files
                }
            }
            return Results.Ok(new { added, failed });
        });

        // The export, for moving the library's subscriptions to another app.
        admin.MapGet("/{libraryId:guid}/opml", async (Guid libraryId, PodcastService podcasts, CancellationToken ct) =>
            await podcasts.ExportOpmlAsync(libraryId, ct) is { } export
                ? Results.File(System.Text.Encoding.UTF8.GetBytes(export), "text/x-opml; charset=utf-8", $"podcasts-{libraryId}.opml")
                : Results.NotFound());

        admin.MapPut("/podcasts/{id:guid}/settings", async (Guid id, PodcastSettingsRequest req,
            MarqueeDb db, PodcastService podcasts, CancellationToken ct) =>
        {
            var feed = await db.PodcastFeeds.FirstOrDefaultAsync(f => f.ItemId == id, ct);
            if (feed is null) return Results.NotFound();
            feed.AutoDownload = req.AutoDownload;
            // The keep count is held to 0..1000.
            feed.KeepEpisodes = Math.Clamp(req.KeepEpisodes, 0, 1000);
            // Settings are committed before cleanup, so they stay saved even if cleanup throws.
            await db.SaveChangesAsync(ct);
            await podcasts.CleanUpAsync(db, feed, ct); // applies a lowered keep immediately
            return Results.NoContent();
        });

        admin.MapPost("/podcasts/{id:guid}/refresh", async (Guid id,
            PodcastService podcasts, CancellationToken ct) =>
        {
            var (added, error) = await podcasts.RefreshAsync(id, ct, force: true);
            return Results.Ok(new { added, error });
        });

        admin.MapDelete("/episodes/{id:guid}/download", async (Guid id, MarqueeDb db, CancellationToken ct) =>
        {
            var ep = await db.Items.FirstOrDefaultAsync(
                i => i.Id == id && i.Type == ItemType.PodcastEpisode, ct);
            // A 404 is returned unless the episode has a feed URL; RemoveFile answers 404 when
            // there is no downloaded file to remove.
            if (ep?.SourceUrl is null) return Results.NotFound();
            // Only the downloaded copy goes; the episode row stays and streams from its feed again.
            return await RemoveFile(id, db, ct);
        });

        admin.MapDelete("/podcasts/{id:guid}", async (Guid id, bool? deleteFile, MarqueeDb db,
            LocalArtwork artwork, CancellationToken ct) =>
        {
            var podcast = await db.Items.FirstOrDefaultAsync(i => i.Id == id && i.Type == ItemType.Podcast, ct);
            if (podcast is null) return Results.NotFound();

            var episodes = await db.Items.Where(i => i.ParentId == id).ToListAsync(ct);
            var episodeIds = episodes.Select(e => e.Id).ToList();

            // Episodes are cache rows (and downloaded audio); never touch their local
            // copies in the show's own library. The show folder stays on disk even
            // when its feed is forgotten — it is the user's files — UNLESS the
            // owner presses "Delete episode file" on a podcast whose library is not
            // protected (then the one episode file is removed: the last one removes
            // the whole downloaded show folder). Protected folders — imported local
            // shows you own — stay untouched; those cannot be downloaded programs
            // anyway. Done BEFORE the rows go, while the paths still resolve.
            if (deleteFile == true && await db.Libraries.AsNoTracking()
                .AnyAsync(l => l.Id == podcast.LibraryId && !l.ReadOnly, ct))
            {
                var files = await db.Files.Where(f => episodeIds.Contains(f.ItemId)).ToListAsync(ct);
                var folders = new List<string>();
                foreach (var file in files)
                {
                    if (System.IO.File.Exists(file.Path)) System.IO.File.Delete(file.Path);
                    // A download lies in <show folder>/episodes/, so the show folder is two levels up.
                    var dir = Path.GetDirectoryName(Path.GetDirectoryName(file.Path));
                    if (!string.IsNullOrEmpty(dir)) folders.Add(dir);
                }

                // Only our layout's leftovers: feed.json, image files, and the
                // episodes/ folder when nothing is left in it.
                foreach (var dir in folders.Distinct(StringComparer.Ordinal).ToList())
                {
                    if (!PodcastService.IsShowFolder(dir)) continue;
                    var episodesFolder = PodcastService.EpisodesFolder(dir);
                    // This starts true so an episodes folder that can't be listed counts as
                    // holding media, and the show folder's leftovers are kept.
                    bool hasMedia = true;
                    try
                    {
                        hasMedia = Directory.EnumerateFiles(episodesFolder)
                            .Any(p => MediaExtensions.Audio.Contains(Path.GetExtension(p)) || MediaExtensions.Video.Contains(Path.GetExtension(p)));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    if (hasMedia) continue;
                    // Sidecars go only once no audio or video remains, and only inside a folder
                    // IsShowFolder accepted.
                    foreach (var path in PodcastService.SidecarPaths(dir)) TryDelete(path);
                    if (Directory.Exists(episodesFolder)
                        && !Directory.EnumerateFileSystemEntries(episodesFolder).Any())
                    {
                        // Directory.Delete is non-recursive here, so a folder that gained an entry
                        // meanwhile throws and is left as is.
                        try { Directory.Delete(episodesFolder); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    }
                    // The show folder is removed only when it is already gone or empty. Exists is
                    // checked again because the folder may vanish between the two checks.
                    if (!Directory.Exists(dir) || !Directory.EnumerateFileSystemEntries(dir).Any())
                    {
                        try { if (Directory.Exists(dir)) Directory.Delete(dir); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    }
                }
            }

            // Every child row goes explicitly; the items' parent cascade would do
            // it, but not deterministically.
            if (episodeIds.Count > 0)
            {
                // Children are deleted before the MediaItems rows that own them, and episode rows
                // before the show, so no delete hits a row that is still referenced.
                await db.Progress.Where(x => episodeIds.Contains(x.ItemId)).ExecuteDeleteAsync(ct);
                await db.Plays.Where(x => episodeIds.Contains(x.ItemId)).ExecuteDeleteAsync(ct);
                // File rows go only after the disk files above were deleted, since those deletes
                // read their paths from these rows.
                await db.Files.Where(x => episodeIds.Contains(x.ItemId)).ExecuteDeleteAsync(ct);
                await db.Items.Where(x => episodeIds.Contains(x.Id)).ExecuteDeleteAsync(ct);
            }
            await db.PodcastFeeds.Where(x => x.ItemId == id).ExecuteDeleteAsync(ct);
            await db.Progress.Where(x => x.ItemId == id).ExecuteDeleteAsync(ct);

            // The show's own thumbnail goes with the row.
            db.Items.Remove(podcast);
            await db.SaveChangesAsync(ct);
            artwork.Delete(podcast.Id);
            return Results.NoContent();
        });
    }

    /// <summary>Deletes a file, leaving it be when it is gone or locked.</summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
