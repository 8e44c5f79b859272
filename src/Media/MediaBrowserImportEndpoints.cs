/*
 * Admin endpoints under /import/{kind} for copying users and watch history from an Emby or
 * Jellyfin server: saving its URL and API key, listing its users beside local profiles, and
 * running or previewing an import. A route filter rejects unknown kinds with 404 before any
 * handler runs. ClientAsync builds a MediaBrowserClient from the saved URL and key, and handlers
 * answer import_no_key when it returns null. The import filters the mappings, applies each remote
 * user's history in turn, records per-user failures in the results, and clears the change tracker
 * between users.
 */
using Marquee.Server.Data;
using Marquee.Server.Settings;
using Marquee.Server.Users;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

// Bring-over from an Emby or Jellyfin server, reading its users and watch history over its
// API with a key minted in its own admin panel. A copy, not a migration: nothing is written
// back.

public static class MediaBrowserImportEndpoints
{
    /// <summary>One per-server mapping from the wizard: which of its accounts, into which profile,
    /// creating the profile's account or naming an existing one by email.</summary>
    public sealed record Mapping(
        string AccountId, Guid? ProfileId, bool CreateAccount = false, string? Email = null);

    /// <summary>
    /// With DryRun true, no account is created and ApplyAsync is told to preview rather than write.
    /// </summary>
    public sealed record ImportRequest(List<Mapping> Mappings, bool DryRun);

    /// <summary>
    /// Both fields are optional: a null ServerUrl keeps the stored URL, while ApiKey is trimmed and
    /// passed to SetSecretAsync as sent, null included.
    /// </summary>
    public sealed record ConnectionRequest(string? ServerUrl, string? ApiKey);

    /// <summary>
    /// Returns null when the kind's secret key is empty or whitespace, so callers can report a
    /// missing key before any request is made; the client uses the "plex" named HttpClient.
    /// </summary>
    private static async Task<MediaBrowserClient?> ClientAsync(
        string kind, SettingsService s, IHttpClientFactory factory, CancellationToken ct)
    {
        var settings = await s.GetAsync<MediaBrowserImportSettings>(ct);
        var key = await s.GetSecretAsync(MediaBrowserImportSettings.KeySecret(kind), ct);
        return string.IsNullOrWhiteSpace(key) ? null : new MediaBrowserClient(
            factory.CreateClient("plex"), kind, settings.UrlFor(kind), key);
    }

    /// <summary>Maps a client failure onto a stable code for the import page.</summary>
    private static IResult Problem(PlexException ex) =>
        Results.BadRequest(new { error = "import_" + ex.Code, detail = ex.Message });

    public static void MapMediaBrowserImportEndpoints(this RouteGroupBuilder admin)
    {
        // A missing route value becomes "" before the IsKind check, so every handler below
        // receives a kind that IsKind accepted.
        var group = admin.MapGroup("/import/{kind}")
            .AddEndpointFilter(async (ctx, next) => MediaBrowserClient.IsKind(
                ctx.HttpContext.GetRouteValue("kind") as string ?? "")
                ? await next(ctx) : Results.NotFound());

        // Whether the kind has a key — and a URL worth defaulting the box to.
        group.MapGet("", async (string kind, SettingsService s, CancellationToken ct) =>
        {
            // Reports only whether a key exists, never the key itself.
            var settings = await s.GetAsync<MediaBrowserImportSettings>(ct);
            var url = settings.UrlFor(kind);
            var hasKey = await s.HasSecretAsync(MediaBrowserImportSettings.KeySecret(kind), ct);
            return Results.Ok(new { url, hasKey });
        });

        // Save the connection: the server's URL (stored on MediaBrowserImportSettings) and
        // its API key (as a secret).
        group.MapPut("", async (
            string kind, ConnectionRequest req, SettingsService s, CancellationToken ct) =>
        {
            var settings = await s.GetAsync<MediaBrowserImportSettings>(ct);
            if (req.ServerUrl is not null)
            {
                // Only clean a URL that was actually sent: null means "leave it alone".
                if (!Uri.TryCreate(req.ServerUrl.Trim(), UriKind.Absolute, out var uri)
                    || (uri.Scheme != "http" && uri.Scheme != "https"))
                    return Results.BadRequest(new { error = "import_invalid_url" });
                var url = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
                // Any accepted kind other than "emby" writes the Jellyfin URL.
                if (kind == "emby") settings.EmbyUrl = url;
                else settings.JellyfinUrl = url;
            }
            // Settings are saved and the key is set on every PUT, even when ServerUrl was null.
            await s.SaveAsync(settings, ct);
            await s.SetSecretAsync(
                MediaBrowserImportSettings.KeySecret(kind), req.ApiKey?.Trim(), ct);
            return Results.NoContent();
        });

        // The server's users, and which of ours each already maps to.
        group.MapGet("/users", async (
            string kind, SettingsService s, IHttpClientFactory factory,
            MarqueeDb db, CancellationToken ct) =>
        {
            var client = await ClientAsync(kind, s, factory, ct);
            if (client is null)
                return Results.BadRequest(new { error = "import_no_key" });
            try
            {
                // A PlexException from either remote call is turned into a 400 by Problem.
                var info = await client.InfoAsync(ct);
                var users = await client.UsersAsync(ct);
                // Maps each remote user id to the local user already imported from this kind;
                // ToDictionaryAsync throws if two local users share an ImportedId.
                var imported = await db.Users.AsNoTracking()
                    .Where(u => u.ImportedFrom == kind)
                    .ToDictionaryAsync(u => u.ImportedId!, u => u.Id, ct);
                // Looks up owner usernames for the profile list; a profile whose owner is missing
                // shows an empty name.
                var names = await db.Users.AsNoTracking()
                    .ToDictionaryAsync(u => u.Id, u => u.Username, ct);
                var profiles = await db.Profiles.AsNoTracking()
                    .OrderBy(p => p.SortOrder)
                    .ThenBy(p => p.CreatedAtUtc)
                    .ToListAsync(ct);
                // Email is always null and role is "owner" only for remote admins; profiles end up
                // sorted by owner then name, and because LINQ's OrderBy is stable, ties keep the
                // SortOrder and creation order from the query.
                return Results.Ok(new
                {
                    info,
                    users = users.Select(u => new
                    {
                        id = u.Id,
                        name = u.Name,
                        role = u.IsAdmin ? "owner" : "user",
                        isEnabled = !u.IsDisabled,
                        disabledReason = u.IsDisabled ? "disabled" : null as string,
                        email = null as string,
                        lastActive = u.LastActivityUtc,
                        imported = imported.TryGetValue(u.Id, out var id) ? id : (Guid?)null,
                    }),
                    profiles = profiles.Select(p => new
                    {
                        id = p.Id,
                        name = p.Name,
                        user = names.GetValueOrDefault(p.UserId) ?? "",
                        isKids = p.IsKids,
                    }).OrderBy(p => p.user).ThenBy(p => p.name),
                });
            }
            catch (PlexException ex) { return Problem(ex); }
        });

        // Run the mapping, or simulate it with dryRun: true. Never writes back to the other
        // server; mappings into a profile that doesn't exist are skipped.
        group.MapPost("/import", async (
            string kind, ImportRequest req, SettingsService s, IHttpClientFactory factory,
            MarqueeDb db, ILogger<MediaBrowserClient> log, CancellationToken ct) =>
        {
            var client = await ClientAsync(kind, s, factory, ct);
            if (client is null)
                return Results.BadRequest(new { error = "import_no_key" });
            // The default language is passed to EnsureAsync for any account created by this
            // import.
            var lang = (await s.GetAsync<GeneralSettings>(ct)).DefaultLanguage;
            // Collects the profile ids of mappings into existing profiles so one query can find
            // which of them exist.
            var profileIds = req.Mappings
                .Where(m => !m.CreateAccount && m.ProfileId is not null)
                .Select(m => m.ProfileId!.Value).ToList();
            var known = await db.Profiles.AsNoTracking()
                .Where(p => profileIds.Contains(p.Id))
                .Select(p => p.Id)
                .ToListAsync(ct);
            // Display name used in the log line and passed to ApplyAsync.
            var service = kind == "emby" ? "Emby" : "Jellyfin";
            try
            {
                // A failure fetching the user list aborts the whole request through the outer
                // catch, unlike per-user failures below.
                var users = await client.UsersAsync(ct);
                var results = new List<PlexImportResult>();
                // Mappings that create an account always pass; others need a profile found above;
                // at most 100 passing mappings are processed.
                foreach (var m in req.Mappings
                             .Where(m => m.CreateAccount
                                         || (m.ProfileId is not null
                                             && known.Contains(m.ProfileId.Value)))
                             .Take(100))
                {
                    var user = users.FirstOrDefault(u => u.Id == m.AccountId);
                    // An AccountId not among the remote users is skipped and gets no result entry.
                    if (user is null) continue;
                    // Guid.Empty stands for no target when neither a profile id nor an account is
                    // available.
                    var profile = m.ProfileId ?? Guid.Empty;
                    try
                    {
                        // The dry run creates no account; it only looks for one already
                        // imported from this server.
                        if (m.CreateAccount)
                        {
                            // Finds a user already imported for this remote id; in a dry run its
                            // Id is the target, or Guid.Empty when none exists.
                            var existing = await db.Users.AsNoTracking().FirstOrDefaultAsync(
                                u => u.ImportedFrom == kind && u.ImportedId == user.Id, ct);
                            profile = existing?.Id ?? Guid.Empty;
                            if (!req.DryRun)
                                profile = (await ImportedAccounts.EnsureAsync(
                                    db, kind, user.Id, user.Name, m.Email, lang, ct)).Id;
                        }
                        // Fetching or applying history can throw PlexException; the catch below
                        // records a result with zero counts and the error code, and the loop moves
                        // on to the next mapping.
                        var history = await client.HistoryAsync(user.Id, ct);
                        var r = await WatchHistoryImport.ApplyAsync(
                            db, profile, history, req.DryRun, service, ct);
                        log.LogInformation(
                            "{Kind} import {Mode} for {User}: {Watched} watched, {InProgress} in progress, {Missing} not found",
                            service, req.DryRun ? "preview" : "run", user.Name,
                            r.Watched, r.InProgress, r.NotFound);
                        results.Add(new PlexImportResult(
                            user.Id, user.Name, profile,
                            r.Watched, r.InProgress, r.Unchanged, r.NotFound, r.NotFoundTitles, null));
                    }
                    catch (PlexException ex)
                    {
                        results.Add(new PlexImportResult(user.Id, user.Name, profile, 0, 0, 0, 0, [], ex.Code));
                    }
                    // Detaches everything tracked during this user's pass so the next mapping
                    // starts with an empty change tracker.
                    db.ChangeTracker.Clear();
                }
                // Results are listed in mapping order and include only mappings that matched a
                // remote user.
                return Results.Ok(results);
            }
            catch (PlexException ex) { return Problem(ex); }
        });
    }
}
