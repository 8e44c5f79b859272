/*
 * Registers the admin HTTP routes for libraries, network shares, metadata sources, transcoding and
 * a live activity view, all on the admin route group the caller passes in. Library writes first
 * pass through Validate and CleanFolders. They then commit the database row, write the per-library
 * entries kept in SettingsService (folder views, recommendation rows), refresh LibraryLocks, and
 * finally queue a scan and refresh the watcher so the running services see the change. Deleting a
 * library removes dependent rows with one bulk delete per table before the library row itself.
 * Metadata and transcoding settings are clamped or normalised before saving, and saving them
 * resets cached logins or tool checks. TestKeysAsync reports each provider as null when its check
 * passed, or a short error string.
 */
using System.Net;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Playback;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>Library administration, admin-gated.</summary>
public static class MediaAdminEndpoints
{
    // The folder view for list, details and save alike.
    private static async Task SaveViewAsync(SettingsService settings, Library lib, FolderView? view, CancellationToken ct)
    {
        // Nothing is written when the request has no view, so an omitted field leaves any saved
        // view as it was; kinds not browsed by folder never get an entry.
        if (view == null || !LibraryKinds.ByFolder(lib.Kind))
            return;
        // Read-modify-write of the whole FolderViewSettings object: fetch it, replace one
        // library's entry, save it all back.
        var config = await settings.GetAsync<FolderViewSettings>(ct);
        // Replaces any earlier entry for this library, and stores the Normalized form so later
        // reads get the same values the save produced.
        config.Libraries[lib.Id] = view.Normalized();
        await settings.SaveAsync(config, ct);
    }

    /// <summary>
    /// An extension on the caller's group, so every route here inherits that group's authorisation;
    /// "/libraries" and "/shares" are sub-groups, and the other routes hang directly on admin.
    /// </summary>
    public static void MapMediaAdminEndpoints(this RouteGroupBuilder admin)
    {
        var libs = admin.MapGroup("/libraries");

        // Builds the admin library list with a fixed number of queries rather than one per
        // library: counts are loaded already grouped and then matched to each library in memory.
        libs.MapGet("", async (MarqueeDb db, LibraryScanner scanner, SettingsService settings, CancellationToken ct) =>
        {
            // Loaded once, so views.For(l) below does not re-read settings for every library.
            var views = await settings.GetAsync<FolderViewSettings>(ct);
            // Same ordering the reorder route writes: SortOrder first, with Name breaking ties.
            var libraries = await db.Libraries.AsNoTracking().OrderBy(l => l.SortOrder).ThenBy(l => l.Name).ToListAsync(ct);

            // One row per (library, item type) pair that has items; a pair with no items has no
            // row, which is why each per-type figure below falls back to 0.
            var counts = await db.Items.AsNoTracking()
                .GroupBy(i => new { i.LibraryId, i.Type })
                .Select(g => new { g.Key.LibraryId, g.Key.Type, Count = g.Count() })
                .ToListAsync(ct);

            // Per-library file count and the sum of the files' Size column; libraries with no
            // files get no row and report 0 for both.
            var files = await db.Files.AsNoTracking()
                .GroupBy(f => f.LibraryId)
                .Select(g => new { Key = g.Key, Count = g.Count(), Size = g.Sum(f => f.Size), Unmatched = 0 })
                .ToListAsync(ct);

            // Only movies and shows whose lookup ended NotFound or Failed count as unmatched; the
            // /unmatched route uses the same filter, so its list matches this count up to its
            // 500-row cap.
            var unmatched = await db.Items.AsNoTracking()
                .Where(i => (i.Type == ItemType.Movie || i.Type == ItemType.Show) && (i.MetadataState == MetadataState.NotFound || i.MetadataState == MetadataState.Failed))
                .GroupBy(i => i.LibraryId)
                .Select(g => new { Key = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count, ct);

            // Who can see a library (every account, or a list of groups) and whether a
            // PIN already covers it — so an admin can read both things off the library.
            var groups = await db.Groups.AsNoTracking().OrderBy(g => g.SortOrder).ThenBy(g => g.Name).ToListAsync(ct);

            // passwordProtected exposes only whether a PIN hash exists, never the hash; view is
            // null for kinds not browsed by folder; unmatched is 0 for libraries absent from the
            // dictionary; scan comes from the scanner's in-memory status.
            return Results.Ok(libraries.Select(l => new
            {
                l.Id,
                l.Name,
                l.Kind,
                l.Folders,
                l.FetchMetadata,
                l.FetchSubtitles,
                l.MinAge,
                l.ShowInContinue,
                passwordProtected = l.PinHash != null,
                view = LibraryKinds.ByFolder(l.Kind) ? views.For(l) : null,
                // Every group that reaches the library, including those that reach all libraries.
                groups = groups.Where(g => g.AllLibraries || g.Libraries.Contains(l.Id)).Select(g => new { g.Id, g.Name, allLibraries = g.AllLibraries }),
                lastScanAtUtc = l.LastScanAtUtc,
                movies = counts.Where(c => c.LibraryId == l.Id && c.Type == ItemType.Movie).Sum(c => (int?)c.Count) ?? 0,
                shows = counts.Where(c => c.LibraryId == l.Id && c.Type == ItemType.Show).Sum(c => (int?)c.Count) ?? 0,
                episodes = counts.Where(c => c.LibraryId == l.Id && c.Type == ItemType.Episode).Sum(c => (int?)c.Count) ?? 0,
                musicVideos = counts.Where(c => c.LibraryId == l.Id && c.Type == ItemType.MusicVideo).Sum(c => (int?)c.Count) ?? 0,
                albums = counts.Where(c => c.LibraryId == l.Id && c.Type == ItemType.Album).Sum(c => (int?)c.Count) ?? 0,
                photos = counts.Where(c => c.LibraryId == l.Id && c.Type == ItemType.Photo).Sum(c => (int?)c.Count) ?? 0,
                videos = counts.Where(c => c.LibraryId == l.Id && c.Type == ItemType.Video).Sum(c => (int?)c.Count) ?? 0,
                artists = counts.Where(c => c.LibraryId == l.Id && c.Type == ItemType.Artist).Sum(c => (int?)c.Count) ?? 0,
                musicAlbums = counts.Where(c => c.LibraryId == l.Id && c.Type == ItemType.MusicAlbum).Sum(c => (int?)c.Count) ?? 0,
                tracks = counts.Where(c => c.LibraryId == l.Id && c.Type == ItemType.Track).Sum(c => (int?)c.Count) ?? 0,
                audiobooks = counts.Where(c => c.LibraryId == l.Id && c.Type == ItemType.Audiobook).Sum(c => (int?)c.Count) ?? 0,
                podcasts = counts.Where(c => c.LibraryId == l.Id && c.Type == ItemType.Podcast).Sum(c => (int?)c.Count) ?? 0,
                podcastEpisodes = counts.Where(c => c.LibraryId == l.Id && c.Type == ItemType.PodcastEpisode).Sum(c => (int?)c.Count) ?? 0,
                files = files.FirstOrDefault(f => f.Key == l.Id)?.Count ?? 0,
                size = files.FirstOrDefault(f => f.Key == l.Id)?.Size ?? 0,
                unmatched = unmatched.GetValueOrDefault(l.Id),
                scan = scanner.GetStatus(l.Id)
            }));
        });

        // SortOrder is the current number of libraries, so a new one goes last: with three
        // libraries numbered 0, 1 and 2 it gets 3, since the reorder route renumbers from 0
        // without gaps.
        libs.MapPost("", async (LibraryRequest req, MarqueeDb db, LibraryScanner scanner, LibraryWatcher watcher, SettingsService settings, CancellationToken ct) =>
        {
            // Validate cleans the folders itself, and the same CleanFolders call below stores
            // exactly the list that was checked.
            var invalid = Validate(req);
            if (invalid != null)
                return Results.BadRequest(new { error = invalid });
            // MinAge is kept only for kinds where ByMetadata holds; for any other kind it is
            // stored as null whatever the request sent.
            var lib = new Library
            {
                Name = req.Name.Trim(),
                Kind = req.Kind,
                Folders = CleanFolders(req.Folders),
                FetchMetadata = req.FetchMetadata,
                FetchSubtitles = req.FetchSubtitles,
                MinAge = LibraryKinds.ByMetadata(req.Kind) ? req.MinAge : null,
                ShowInContinue = req.ShowInContinue,
                SortOrder = await db.Libraries.CountAsync(ct)
            };
            // On create, a null Pin and an empty Pin both mean no PIN. Hash takes the library
            // object, so the library is built first.
            if (!string.IsNullOrEmpty(req.Pin))
                lib.PinHash = LibraryLocks.Hash(lib, req.Pin);
            db.Libraries.Add(lib);
            // A null GroupIds leaves group membership alone. ApplyAsync runs before
            // SaveChangesAsync, so any tracked changes it makes are saved together with the new
            // library.
            if (req.GroupIds != null)
                await LibraryGroups.ApplyAsync(db, lib.Id, req.GroupIds, ct);
            await db.SaveChangesAsync(ct);
            // The folder view lives in settings rather than on the library row, so it is written
            // after the row is committed.
            await SaveViewAsync(settings, lib, req.View, ct);
            // Lock state is reloaded only after the PIN and groups are committed, so the refresh
            // reads the new values.
            await LibraryLocks.RefreshAsync(db, ct);
            // Queues the new library's first scan; the watcher refresh comes after the folders are
            // saved.
            scanner.Enqueue(lib.Id);
            watcher.Refresh();
            return Results.Ok(new { id = lib.Id });
        });

        // The id is looked up before the body is validated, so an unknown id returns NotFound even
        // when the body is invalid.
        libs.MapPut("/{id:guid}", async (Guid id, LibraryRequest req, MarqueeDb db, LibraryScanner scanner, LibraryWatcher watcher, SettingsService settings, CancellationToken ct) =>
        {
            var lib = await db.Libraries.FirstOrDefaultAsync(l => l.Id == id, ct);
            if (lib == null)
                return Results.NotFound();
            var invalid = Validate(req);
            if (invalid != null)
                return Results.BadRequest(new { error = invalid });
            // Kind can change only while the library has no items; once any item exists the
            // request is refused with kind_locked.
            if (lib.Kind != req.Kind && await db.Items.AnyAsync(i => i.LibraryId == id, ct))
                return Results.BadRequest(new { error = "kind_locked" });
            lib.Name = req.Name.Trim();
            lib.Kind = req.Kind;
            lib.Folders = CleanFolders(req.Folders);
            lib.FetchMetadata = req.FetchMetadata;
            lib.FetchSubtitles = req.FetchSubtitles;
            lib.ShowInContinue = req.ShowInContinue;
            // A changed MinAge is copied onto every item of the library. ExecuteUpdateAsync runs
            // against the database at once, separately from the SaveChangesAsync below. For kinds
            // without metadata the stored MinAge is left as it was.
            if (LibraryKinds.ByMetadata(lib.Kind) && lib.MinAge != req.MinAge)
            {
                lib.MinAge = req.MinAge;
                await db.Items.Where(i => i.LibraryId == id)
                    .ExecuteUpdateAsync(u => u.SetProperty(i => i.MinAge, req.MinAge), ct);
            }
            // Unlike create, a null Pin keeps the current PIN, an empty string clears it, and any
            // other value is hashed as the new PIN.
            if (req.Pin != null)
                lib.PinHash = req.Pin.Length == 0 ? null : LibraryLocks.Hash(lib, req.Pin);
            // A null GroupIds keeps membership; any list, even an empty one, is handed to
            // ApplyAsync.
            if (req.GroupIds != null)
                await LibraryGroups.ApplyAsync(db, id, req.GroupIds, ct);
            await db.SaveChangesAsync(ct);
            await SaveViewAsync(settings, lib, req.View, ct);
            await LibraryLocks.RefreshAsync(db, ct);
            // Every edit queues a rescan and refreshes the watcher, whether or not the folders
            // changed.
            scanner.Enqueue(id);
            watcher.Refresh();
            return Results.NoContent();
        });

        // Changes only ShowInContinue: no validation, no rescan and no watcher refresh.
        libs.MapPut("/{id:guid}/continue", async (Guid id, ContinueRequest req, MarqueeDb db, CancellationToken ct) =>
        {
            var lib = await db.Libraries.FirstOrDefaultAsync(l => l.Id == id, ct);
            if (lib == null)
                return Results.NotFound();
            lib.ShowInContinue = req.Show;
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });

        // Dependent rows go first: progress and watchlist entries tied to the library's items,
        // then collections, files, podcast feeds and items, and the library row last. Each
        // ExecuteDeleteAsync is its own statement that runs immediately.
        libs.MapDelete("/{id:guid}", async (Guid id, MarqueeDb db, LibraryWatcher watcher, SettingsService settings, CancellationToken ct) =>
        {
            // itemIds is a deferred query, not a list. It is inlined as a subquery into the two
            // deletes below, so those deletes must run before the items are removed; afterwards it
            // would match nothing.
            var itemIds = db.Items.Where(i => i.LibraryId == id).Select(i => i.Id);
            await db.Progress.Where(p => itemIds.Contains(p.ItemId)).ExecuteDeleteAsync(ct);
            await db.WatchlistItems.Where(w => itemIds.Contains(w.ItemId)).ExecuteDeleteAsync(ct);
            await db.Collections.Where(c => c.LibraryId == id).ExecuteDeleteAsync(ct);
            await db.Files.Where(f => f.LibraryId == id).ExecuteDeleteAsync(ct);
            await db.PodcastFeeds.Where(f => f.LibraryId == id).ExecuteDeleteAsync(ct);
            await db.Items.Where(i => i.LibraryId == id).ExecuteDeleteAsync(ct);
            // For an unknown id every delete affects zero rows and the route still returns
            // NoContent.
            await db.Libraries.Where(l => l.Id == id).ExecuteDeleteAsync(ct);
            var views = await settings.GetAsync<FolderViewSettings>(ct);
            // Settings are saved only when a folder view entry was actually removed.
            if (views.Libraries.Remove(id))
                await settings.SaveAsync(views, ct);
            // Lock state and the watcher are refreshed only once all of the library's rows are
            // gone.
            await LibraryLocks.RefreshAsync(db, ct);
            watcher.Refresh();
            return Results.NoContent();
        });

        // Listed ids come first, in the given order. Duplicates are dropped by Distinct, and
        // unknown ids are dropped by OfType because FirstOrDefault returns null for them. Unlisted
        // libraries follow in their previous order. Example: A(0), B(1), C(2) with ids [C, X, C]
        // gives C=0, A=1, B=2.
        libs.MapPut("/order", async (List<Guid> ids, MarqueeDb db, CancellationToken ct) =>
        {
            var all = await db.Libraries.ToListAsync(ct);
            var ordered = ids.Distinct().Select(i => all.FirstOrDefault(l => l.Id == i)).OfType<Library>()
                .Concat(all.Where(l => !ids.Contains(l.Id)).OrderBy(l => l.SortOrder).ThenBy(l => l.Name)).ToList();
            // Renumbers every library from 0 with no gaps, which keeps create's count-based
            // SortOrder at the end.
            for (var i = 0; i < ordered.Count; i++)
                ordered[i].SortOrder = i;
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });

        // A library's recommendation rows. The effective rows (saved or built in) always
        // come back, so there is never an empty state to explain.
        libs.MapGet("/{id:guid}/recommendations", async (Guid id, MarqueeDb db, SettingsService settings, CancellationToken ct) =>
        {
            // Returns the rows For gives for this library, so an unknown id is the only case
            // without rows.
            var lib = await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id, ct);
            return lib == null
                ? Results.NotFound()
                : Results.Ok((await settings.GetAsync<RecommendationSettings>(ct)).For(lib));
        });

        // Rows are normalised against the library's kind before storing, and the stored result is
        // returned so the client sees what was kept.
        libs.MapPut("/{id:guid}/recommendations", async (Guid id, List<RecommendationRow> rows, MarqueeDb db, SettingsService settings, CancellationToken ct) =>
        {
            var lib = await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id, ct);
            if (lib == null)
                return Results.NotFound();
            var config = await settings.GetAsync<RecommendationSettings>(ct);
            config.Libraries[id] = RecommendationSettings.Normalize(lib.Kind, rows);
            await settings.SaveAsync(config, ct);
            return Results.Ok(config.Libraries[id]);
        });

        // Drops any saved rows and returns what For now gives for the library; the settings object
        // is saved even when there was no entry to remove.
        libs.MapDelete("/{id:guid}/recommendations", async (Guid id, MarqueeDb db, SettingsService settings, CancellationToken ct) =>
        {
            var lib = await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id, ct);
            if (lib == null)
                return Results.NotFound();
            var config = await settings.GetAsync<RecommendationSettings>(ct);
            config.Libraries.Remove(id);
            await settings.SaveAsync(config, ct);
            return Results.Ok(config.For(lib));
        });

        // Queues the id without checking that a library exists; 202 Accepted because the scan runs
        // later.
        libs.MapPost("/{id:guid}/scan", (Guid id, LibraryScanner scanner) =>
        {
            scanner.Enqueue(id);
            return Results.Accepted();
        });

        // Queues every library, whatever its kind or metadata setting.
        libs.MapPost("/scan-all", async (MarqueeDb db, LibraryScanner scanner, CancellationToken ct) =>
        {
            var ids = await db.Libraries.Select(l => l.Id).ToListAsync(ct);
            foreach (var id in ids)
                scanner.Enqueue(id);
            return Results.Accepted();
        });

        // Sorted by SortTitle and capped at 500 rows, so a large library can show fewer entries
        // here than its unmatched count.
        libs.MapGet("/{id:guid}/unmatched", async (Guid id, MarqueeDb db, CancellationToken ct) =>
        {
            var items = await db.Items.AsNoTracking()
                .Where(i => i.LibraryId == id && (i.Type == ItemType.Movie || i.Type == ItemType.Show) && (i.MetadataState == MetadataState.NotFound || i.MetadataState == MetadataState.Failed))
                .OrderBy(i => i.SortTitle)
                .Take(500)
                .Select(i => new { i.Id, i.Type, i.Title, i.Year, i.FolderPath, i.MetadataState })
                .ToListAsync(ct);
            return Results.Ok(items);
        });

        // Checks that a folder (with an optional share account) can be reached.
        // Admin only and never a scan — quick enough for the request thread.
        admin.MapPost("/folders/test", (FolderTestRequest req) =>
        {
            // The path is trimmed and a blank username becomes null; the password is passed
            // through untrimmed. A null result from Test means success, and it is reported both as
            // ok and as error.
            var error = NetworkShareConnector.Test(
                req.Path.Trim(),
                string.IsNullOrWhiteSpace(req.Username) ? null : req.Username.Trim(),
                req.Password);
            return Results.Ok(new { ok = error == null, error });
        });

        // Network shares.
        var shares = admin.MapGroup("/shares");

        // Stored passwords never leave the server; only hasPassword tells whether one exists.
        shares.MapGet("", async (MarqueeDb db, CancellationToken ct) =>
            Results.Ok(await db.NetworkShares.AsNoTracking().OrderBy(s => s.Root)
                .Select(s => new { s.Id, s.Root, s.Username, hasPassword = s.ProtectedPassword != null })
                .ToListAsync(ct)));

        shares.MapPost("", async (ShareRequest req, MarqueeDb db, SettingsService settings, CancellationToken ct) =>
        {
            // ShareRoot reduces the input to a share root, or null when it is not one. The
            // duplicate check compares reduced roots, so two spellings of the same share collide
            // as share_exists.
            var root = NetworkShareConnector.ShareRoot(req.Root.Trim());
            if (root == null)
                return Results.BadRequest(new { error = "invalid_share" });
            if (await db.NetworkShares.AnyAsync(s => s.Root == root, ct))
                return Results.BadRequest(new { error = "share_exists" });
            // The password is stored only in its Protect form; an empty or null password stores
            // null.
            var share = new NetworkShare
            {
                Root = root,
                Username = string.IsNullOrWhiteSpace(req.Username) ? null : req.Username.Trim(),
                ProtectedPassword = string.IsNullOrEmpty(req.Password) ? null : settings.Protect(req.Password)
            };
            db.NetworkShares.Add(share);
            await db.SaveChangesAsync(ct);
            return Results.Ok(new { id = share.Id });
        });

        // The root cannot be changed here and req.Root is ignored. A null Password keeps the
        // stored one, an empty string clears it, and anything else replaces it. Forget is called
        // after the save, so the connector drops whatever it holds for this root.
        shares.MapPut("/{id:guid}", async (Guid id, ShareRequest req, MarqueeDb db, SettingsService settings, NetworkShareConnector connector, CancellationToken ct) =>
        {
            var share = await db.NetworkShares.FirstOrDefaultAsync(s => s.Id == id, ct);
            if (share == null)
                return Results.NotFound();
            share.Username = string.IsNullOrWhiteSpace(req.Username) ? null : req.Username.Trim();
            if (req.Password != null)
                share.ProtectedPassword = req.Password.Length == 0 ? null : settings.Protect(req.Password);
            await db.SaveChangesAsync(ct);
            connector.Forget(share.Root);
            return Results.NoContent();
        });

        // An unknown id still returns NoContent, because the delete simply affects no rows.
        shares.MapDelete("/{id:guid}", async (Guid id, MarqueeDb db, CancellationToken ct) =>
        {
            await db.NetworkShares.Where(s => s.Id == id).ExecuteDeleteAsync(ct);
            return Results.NoContent();
        });

        // Tests the stored credentials; Unprotect turns the stored form back into the password for
        // the connection attempt.
        shares.MapPost("/{id:guid}/test", async (Guid id, MarqueeDb db, SettingsService settings, CancellationToken ct) =>
        {
            var share = await db.NetworkShares.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id, ct);
            if (share == null)
                return Results.NotFound();
            var error = NetworkShareConnector.Test(share.Root, share.Username, settings.Unprotect(share.ProtectedPassword));
            return Results.Ok(new { ok = error == null, error });
        });

        // Metadata management — what matching is doing, and which sources are configured.
        admin.MapGet("/metadata/status", async (SettingsService s, MetadataHealth health, MarqueeDb db, CancellationToken ct) =>
        {
            // Grouped by MetadataState for movies and shows only. total is the sum of these
            // groups, and a state with no items yields 0 through CountOf.
            var counts = await db.Items.AsNoTracking()
                .Where(i => i.Type == ItemType.Movie || i.Type == ItemType.Show)
                .GroupBy(i => i.MetadataState)
                .Select(g => new { state = g.Key, count = g.Count() })
                .ToListAsync(ct);
            var poster = await db.Items.AsNoTracking().CountAsync(i => (i.Type == ItemType.Movie || i.Type == ItemType.Show) && i.Poster != null, ct);
            var logo = await db.Items.AsNoTracking().CountAsync(i => (i.Type == ItemType.Movie || i.Type == ItemType.Show) && i.Logo != null, ct);
            // Snapshot gives the last success times plus the latest error and failing entries,
            // which are returned whole along with their AtUtc.
            var (apiOkAt, error, imagesOkAt, failing) = health.Snapshot();
            int CountOf(MetadataState state) => counts.FirstOrDefault(c => c.state == state)?.count ?? 0;
            // keyConfigured reads the TMDB secret and rejects whitespace, while the Fanart flag
            // only asks HasSecretAsync whether a secret exists.
            return Results.Ok(new
            {
                keyConfigured = !string.IsNullOrWhiteSpace(await s.GetSecretAsync("metadata.tmdbKey", ct)),
                total = counts.Sum(c => c.count),
                pending = CountOf(MetadataState.Pending),
                matched = CountOf(MetadataState.Matched),
                notFound = CountOf(MetadataState.NotFound),
                failed = CountOf(MetadataState.Failed),
                posters = poster,
                fanartKeyConfigured = await s.HasSecretAsync("metadata.fanartKey", ct),
                logos = logo,
                errorAtUtc = error?.AtUtc,
                error,
                failingAtUtc = failing?.AtUtc,
                failing,
                // The last successes stay, so the banner can say when TMDB last worked.
                apiOkAtUtc = apiOkAt,
                imagesOkAtUtc = imagesOkAt
            });
        });

        // Reports only whether each secret exists; secret values are never returned.
        admin.MapGet("/settings/metadata", async (SettingsService s, CancellationToken ct) => Results.Ok(new
        {
            settings = await s.GetAsync<MetadataSettings>(ct),
            tmdbKeyConfigured = await s.HasSecretAsync("metadata.tmdbKey", ct),
            omdbKeyConfigured = await s.HasSecretAsync("metadata.omdbKey", ct),
            fanartKeyConfigured = await s.HasSecretAsync("metadata.fanartKey", ct),
            openSubtitlesKeyConfigured = await s.HasSecretAsync("subtitles.osApiKey", ct),
            openSubtitlesPasswordConfigured = await s.HasSecretAsync("subtitles.osPassword", ct)
        }));

        // The previous settings are read before anything is saved, so a change of FanartArtwork
        // can still be detected after the save.
        admin.MapPut("/settings/metadata", async (MetadataRequest req, SettingsService s, MarqueeDb db, LibraryScanner scanner, CancellationToken ct) =>
        {
            // m is the request's own object; it is modified in place and then saved. Examples:
            // language "it" becomes "en", country " be " becomes "BE", and "BEL" or null becomes
            // "NL".
            var m = req.Settings;
            var before = await s.GetAsync<MetadataSettings>(ct);
            // Language comes from a fixed list and country must be a two-letter code.
            m.Language = m.Language is "nl" or "en" or "de" or "fr" or "es" ? m.Language : "en";
            m.Country = ((m.Country ?? "NL").Trim().ToUpperInvariant()) is { Length: 2 } c ? c : "NL";
            // Subtitle languages are normalised, deduplicated and capped at six.
            m.SubtitleLanguages = m.SubtitleLanguages.Select(LanguageCodes.Normalize).OfType<string>().Distinct().Take(6).ToList();
            // Scan interval is kept between 0 and 168 hours.
            m.ScanIntervalHours = Math.Clamp(m.ScanIntervalHours, 0, 168);
            m.OpenSubtitlesUsername = string.IsNullOrWhiteSpace(m.OpenSubtitlesUsername) ? null : m.OpenSubtitlesUsername.Trim();
            await s.SaveAsync(m, ct);
            // Every secret is passed on each save, trimmed except the OpenSubtitles password; what
            // a null value does is up to SetSecretAsync.
            await s.SetSecretAsync("metadata.tmdbKey", req.TmdbKey?.Trim(), ct);
            await s.SetSecretAsync("metadata.omdbKey", req.OmdbKey?.Trim(), ct);
            await s.SetSecretAsync("metadata.fanartKey", req.FanartKey?.Trim(), ct);
            await s.SetSecretAsync("subtitles.osApiKey", req.OpenSubtitlesKey?.Trim(), ct);
            await s.SetSecretAsync("subtitles.osPassword", req.OpenSubtitlesPassword, ct);
            // Called on every save, whether or not any OpenSubtitles field changed.
            SubtitleService.ResetLogin();
            // A new Fanart key or a changed artwork choice clears the Fanart check on movies
            // and shows (all of them when the choice changed, otherwise those without a logo)
            // and rescans every library that fetches metadata.
            var becameUsable = !string.IsNullOrWhiteSpace(req.FanartKey) || before.FanartArtwork != m.FanartArtwork;
            // Runs only when the request sent a non-blank Fanart key or the artwork choice
            // changed, and a Fanart key is stored. Example: unchanged artwork with a new key
            // resets only movies and shows that have no logo.
            if (becameUsable && await s.HasSecretAsync("metadata.fanartKey", ct))
            {
                // The artwork comparison is a fixed value within the query: when it is true, every
                // movie and show matches regardless of its logo.
                await db.Items.Where(i => (i.Type == ItemType.Movie || i.Type == ItemType.Show)
                        && (before.FanartArtwork != m.FanartArtwork || i.Logo == null))
                    .ExecuteUpdateAsync(u => u.SetProperty(i => i.FanartCheckedAtUtc, (DateTime?)null), ct);
                // Only Movies and Shows libraries with FetchMetadata enabled are rescanned.
                var metadataLibraryIds = await db.Libraries.AsNoTracking()
                    .Where(l => (l.Kind == LibraryKind.Movies || l.Kind == LibraryKind.Shows) && l.FetchMetadata)
                    .Select(l => l.Id)
                    .ToListAsync(ct);
                foreach (var id in metadataLibraryIds)
                    scanner.Enqueue(id);
            }
            return Results.NoContent();
        });

        // Runs the same checks as TestKeysAsync and returns its four results, each null when that
        // provider passed.
        admin.MapPost("/settings/metadata/test", async (SettingsService s, MetadataService metadata, SubtitleService subtitles, IHttpClientFactory httpFactory, CancellationToken ct) =>
        {
            var (tmdb, omdb, fanart, openSubtitles) = await TestKeysAsync(s, metadata, subtitles, httpFactory, ct);
            return Results.Ok(new { tmdb, omdb, fanart, openSubtitles });
        });

        // Re-fetch metadata for one item: manual match, wrong image, etc.
        admin.MapPost("/items/{id:guid}/refresh", async (Guid id, MetadataService metadata, CancellationToken ct) =>
        {
            // A false result from RefreshItemAsync means no such item and becomes 404; a
            // MetadataKeyException becomes 400 with tmdb_key.
            try
            {
                var found = await metadata.RefreshItemAsync(id, ct: ct);
                return found ? Results.NoContent() : Results.NotFound();
            }
            catch (MetadataKeyException)
            {
                return Results.BadRequest(new { error = "tmdb_key" });
            }
        });

        // Same as refresh, but passes the chosen TmdbId so the item is fetched against that entry.
        admin.MapPost("/items/{id:guid}/match", async (Guid id, MatchRequest req, MetadataService metadata, CancellationToken ct) =>
        {
            try
            {
                var found = await metadata.RefreshItemAsync(id, req.TmdbId, ct);
                return found ? Results.NoContent() : Results.NotFound();
            }
            catch (MetadataKeyException)
            {
                return Results.BadRequest(new { error = "tmdb_key" });
            }
        });

        // q and year come from the query string; a key problem becomes tmdb_key, as in the refresh
        // routes.
        admin.MapGet("/metadata/search", async (ItemType type, string q, int? year, MetadataService metadata, CancellationToken ct) =>
        {
            try
            {
                var candidates = await metadata.SearchAsync(type, q, year, ct);
                return Results.Ok(candidates);
            }
            catch (MetadataKeyException)
            {
                return Results.BadRequest(new { error = "tmdb_key" });
            }
        });

        // Playback & transcoding settings, admin only.
        admin.MapGet("/settings/transcoding", async (SettingsService s, CancellationToken ct) =>
            Results.Ok(await s.GetAsync<TranscodingSettings>(ct)));

        // MaxTranscodes is kept between 1 and 20, and a blank folder becomes null.
        admin.MapPut("/settings/transcoding", async (TranscodingSettings req, SettingsService s, FfmpegTools tools, CancellationToken ct) =>
        {
            req.MaxTranscodes = Math.Clamp(req.MaxTranscodes, 1, 20);
            req.FfmpegFolder = string.IsNullOrWhiteSpace(req.FfmpegFolder) ? null : req.FfmpegFolder.Trim();
            await s.SaveAsync(req, ct);
            // Re-pointing ffmpeg must take effect at once — reconfigure and drop the
            // cached checks.
            tools.Configure(req.FfmpegFolder);
            tools.ResetChecks();
            return Results.NoContent();
        });

        // Audio-levelling analysis status — how many files can be measured, how many are,
        // and what the analyzer is working on.
        admin.MapGet("/transcoding/levelling", async (MarqueeDb db, LoudnessAnalyzer analyzer, CancellationToken ct) =>
        {
            // Measurable returns a query that is counted twice: once for all measurable files and
            // once for those whose Loudness is set.
            var measurable = LoudnessAnalyzer.Measurable(db);
            var total = await measurable.CountAsync(ct);
            var measured = await measurable.CountAsync(f => f.Loudness != null, ct);
            return Results.Ok(new { total, measured, state = analyzer.Current });
        });

        // The encoders compiled into the resolved build, each checked for an error before
        // it is reported as working. Admin only, so it takes no per-user settings.
        admin.MapPost("/transcoding/detect", async (FfmpegTools tools, SettingsService s, CancellationToken ct) =>
        {
            // Live paths first: a folder saved with a missing ffmpeg.exe must fail here
            // rather than validate a build that nothing will ever run.
            var saved = await s.GetAsync<TranscodingSettings>(ct);
            tools.Configure(saved.FfmpegFolder);
            tools.ResetChecks();
            // version is null when ffmpeg cannot run. inBuild lists the hardware encoders the
            // build contains, and placebo tells whether the GPU tone-map filter is available.
            var (version, inBuild, placebo, error) = await tools.DescribeAsync(ct);
            var encoders = new List<object>();
            // A hardware encoder counts as present only when ffmpeg runs and the build lists it;
            // only present encoders are probed, and working means present with no probe error.
            foreach (var kind in VideoEncoders.HardwareOrder)
            {
                var present = version != null && inBuild.Contains(kind);
                var encoderError = present ? await tools.EncoderErrorAsync(kind) : null;
                encoders.Add(new { kind, available = present, working = present && encoderError == null, error = encoderError });
            }
            // The software encoder is reported as available whenever ffmpeg runs.
            encoders.Add(new { kind = VideoEncoderKind.Software, available = version != null, working = version != null, error = (string?)null });
            // The GPU tone-map filter chain gets its own probe.
            var gpuToneMapError = version != null && placebo ? await tools.GpuToneMapErrorAsync() : null;
            // autoChoice is what Auto mode resolves to with otherwise default settings, or null
            // when ffmpeg does not run.
            var (active, fallback) = version == null
                ? ((EncoderOptions?)null, (string?)null)
                : await tools.ResolveAsync(new TranscodingSettings { Mode = TranscodeMode.Auto }, false);
            // The placebo error is reported only when the filter is available; otherwise it is
            // null.
            return Results.Ok(new
            {
                ffmpegPath = tools.FfmpegPath,
                version,
                error,
                encoders,
                autoChoice = active?.Kind,
                placebo = new { available = placebo, working = placebo && gpuToneMapError == null, error = placebo ? gpuToneMapError : null }
            });
        });

        // What the server is doing right now: current playback, the open streams, and
        // the transcode slots in use.
        admin.MapGet("/now-playing", (NowPlaying nowPlaying, StreamSessionManager sessions) => Results.Ok(new
        {
            playback = nowPlaying.Current(),
            streams = sessions.Sessions.Select(s => new
            {
                sessionId = s.Id,
                method = s.Method,
                client = s.Device,
                startSeconds = s.StartSeconds,
                suspended = s.Suspended,
                error = s.Error,
                createdAtUtc = s.CreatedAtUtc
            }),
            transcodesInUse = sessions.ActiveTranscodes
        }));
    }

    // What a configured key actually buys. A missing key says "missing_key".
    public static async Task<KeyTests> TestKeysAsync(SettingsService s, MetadataService metadata, SubtitleService subtitles, IHttpClientFactory httpFactory, CancellationToken ct)
    {
        // Stays "missing_key" when CreateTmdbAsync returns no client; null means the request
        // succeeded.
        string? tmdb = "missing_key";
        try
        {
            // Through CreateTmdbAsync so the test uses the configured client.
            var client = await metadata.CreateTmdbAsync(ct);
            // A fixed movie is requested, and a null response counts as unexpected_response.
            if (client != null)
                tmdb = await client.GetAsync<TmdbClient.Movie>("movie/603", ct) == null ? "unexpected_response" : null;
        }
        catch (MetadataKeyException) { tmdb = "invalid_key"; }
        catch (HttpRequestException e) { tmdb = e.Message; }

        // OMDb is only tested when a key is stored.
        string? omdb = "missing_key";
        // Only a stored, non-blank OMDb key gets a live request; otherwise omdb stays
        // "missing_key".
        var omdbKey = await s.GetSecretAsync("metadata.omdbKey", ct);
        if (!string.IsNullOrWhiteSpace(omdbKey))
        {
            try
            {
                var http = httpFactory.CreateClient("metadata");
                // The trimmed key is URL-escaped before it goes into the query string.
                using var resp = await http.GetAsync($"https://www.omdbapi.com/?apikey={Uri.EscapeDataString(omdbKey.Trim())}&i=tt0133093", ct);
                // Success gives null, 401 gives invalid_key, and any other status becomes "HTTP "
                // plus its number, for example "HTTP 503".
                omdb = resp.IsSuccessStatusCode ? null : resp.StatusCode == HttpStatusCode.Unauthorized ? "invalid_key" : $"HTTP {(int)resp.StatusCode}";
            }
            catch (HttpRequestException e) { omdb = e.Message; }
        }

        // Fanart is only tested when a client can be created.
        string? fanart = "missing_key";
        // The filter treats a TaskCanceledException as a failed test only while the caller's token
        // is not cancelled, so a real cancellation still propagates.
        try
        {
            var client = await metadata.CreateFanartAsync(ct);
            if (client != null)
                fanart = await client.GetAsync(false, 603, ct) == null ? "unexpected_response" : null;
        }
        catch (MetadataKeyException) { fanart = "invalid_key"; }
        catch (Exception e) when ((e is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException) && !ct.IsCancellationRequested)
        { fanart = e.Message; }

        // The subtitle service runs its own check, and its result is returned as it is.
        var openSubtitles = await subtitles.TestAsync(ct);
        return new KeyTests(tmdb, omdb, fanart, openSubtitles);
    }

    // Add and edit are the same form, so both go through the one check.
    private static string? Validate(LibraryRequest req)
    {
        // Checks run in a fixed order, so the first failing rule decides the error. The name
        // length is measured before trimming, so surrounding spaces count towards the 100.
        if (string.IsNullOrWhiteSpace(req.Name) || req.Name.Length > 100)
            return "invalid_name";
        // Checks the cleaned list, so a list holding only blanks fails with no_folders.
        var folders = CleanFolders(req.Folders);
        if (folders.Count == 0)
            return "no_folders";
        // A null MinAge passes; otherwise only 0 to 18 inclusive is allowed.
        if (req.MinAge is < 0 or > 18)
            return "invalid_value";
        // Only the folder view has choices, and they must be ones the field offers.
        if (req.View is { } view && (!Enum.IsDefined(view.Layout) || !Enum.IsDefined(view.Sort)))
            return "invalid_value";
        // Empty clears the PIN; anything else has to be a valid PIN.
        if (!string.IsNullOrEmpty(req.Pin) && !LibraryLocks.IsValidPin(req.Pin))
            return "invalid_pin";
        // Folders must be fully qualified or network shares — "Videos" must not name a
        // folder in whatever working directory the service happens to have.
        return folders.Any(f => !Path.IsPathFullyQualified(f) && !NetworkShareConnector.IsUnc(f))
            ? "folder_not_absolute"
            : null;
    }

    // Trimmed, trailing separator off, no blanks, no duplicates, at most twenty. The
    // separator is not cosmetic: a folder stored as "E:\" must match the "E:" it is
    // compared with later.
    private static List<string> CleanFolders(IEnumerable<string>? folders) =>
        (folders ?? Array.Empty<string>()).Select(f => f.Trim())
            .Where(f => f.Length > 0)
            .Select(f => f.Length > 3 ? f.TrimEnd('\\', '/') : f)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(20).ToList();

    /// <summary>
    /// The fields after FetchSubtitles have defaults and can be omitted. Pin and GroupIds treat
    /// null as "not given", which create and edit handle differently for Pin.
    /// </summary>
    public sealed record LibraryRequest(string Name, LibraryKind Kind, List<string> Folders, bool FetchMetadata, bool FetchSubtitles, int? MinAge = null, string? Pin = null, List<Guid>? GroupIds = null, FolderView? View = null, bool ShowInContinue = true);
    public sealed record ContinueRequest(bool Show);
    public sealed record ShareRequest(string Root, string? Username, string? Password);
    // Path and account for a folder or share that is not saved yet.
    public sealed record FolderTestRequest(string Path, string? Username, string? Password);
    /// <summary>
    /// FanartKey defaults to null, so a request without it does not trigger the Fanart reset.
    /// </summary>
    public sealed record MetadataRequest(MetadataSettings Settings, string? TmdbKey, string? OmdbKey, string? OpenSubtitlesKey, string? OpenSubtitlesPassword, string? FanartKey = null);
    public sealed record MatchRequest(int TmdbId);
    /// <summary>
    /// Each field is null when that provider passed, or else an error string such as missing_key or
    /// invalid_key.
    /// </summary>
    public sealed record KeyTests(string? Tmdb, string? Omdb, string? Fanart, string? OpenSubtitles);
}
