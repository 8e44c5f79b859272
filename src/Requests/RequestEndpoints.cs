/*
 * Maps the media-request routes for members and for admins onto route groups passed in by the
 * caller. Member routes sit behind a filter that reads the module settings before every handler
 * and answers 404 when requests are switched off. Calls into RequestService go through Guard,
 * which turns its known exceptions into status codes carrying an error word. Listing and
 * withdrawing work on MarqueeDb directly. Every request returned is shaped by View, and the
 * settings routes normalize connection details and store the Radarr and Sonarr keys as secrets,
 * apart from the settings object.
 */
using System.Text.Json.Serialization;
using Marquee.Server.Auth;
using Marquee.Server.Groups;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Requests;

public static class RequestEndpoints
{
    /* Every failure still says what happened as a word. */
    private static async Task<IResult> Guard(Func<Task<IResult>> action)
    {
        // Only these three exception types are turned into responses; any other exception leaves
        // Guard unchanged.
        try { return await action(); }
        catch (RequestService.RequestError failure)
        {
            // The "not_found" code becomes a bare 404, and every other code becomes a 400 whose
            // body is { error: code }.
            return failure.Code == "not_found" ? Results.NotFound() : Results.BadRequest(new { error = failure.Code });
        }
        catch (MetadataKeyException) { return Results.BadRequest(new { error = "tmdb_required" }); }
        /* TMDB is somebody else's service and it goes away for minutes at a time. Say so,
           instead of a 500 that makes the request page look broken when the server is fine. */
        catch (HttpRequestException) { return Results.Json(new { error = "tmdb_unreachable" }, statusCode: 502); }
    }

    public static void MapRequestEndpoints(this RouteGroupBuilder api)
    {
        /* Asking for things is a member's business, so it can be switched off as a whole. */
        var group = api.MapGroup("/requests").AddEndpointFilter(async (context, next) =>
        {
            // Settings are read on each call, before the handler runs, so a disabled module makes
            // every route under /requests look absent to members.
            var settings = context.HttpContext.RequestServices.GetRequiredService<SettingsService>();
            var modules = await settings.GetAsync<ModuleSettings>(context.HttpContext.RequestAborted);
            return modules.Requests ? await next(context) : Results.NotFound();
        });

        // A missing or blank q shows trending titles instead. Otherwise the query is trimmed and
        // cut to 100 characters, so a 150-character query searches on its first 100.
        group.MapGet("/search", async (string? q, System.Security.Claims.ClaimsPrincipal principal, RequestService requests, CancellationToken ct) =>
            await Guard(async () => Results.Ok(await (string.IsNullOrWhiteSpace(q)
                ? requests.TrendingAsync(AccessClaims.Access(principal), ct)
                : requests.SearchAsync(q!.Trim()[..Math.Min(q!.Trim().Length, 100)], AccessClaims.Access(principal), ct)))));

        /* The shelves on the request page: the owner's own ones if he set them, or the
           default lists otherwise. */
        group.MapGet("/discover", async (SettingsService s, CancellationToken ct) =>
            Results.Ok(((await s.GetAsync<RequestSettings>(ct)).Discover ?? DiscoverCategory.Defaults()).Where(c => c.Enabled)
                .Select(c => new { c.Id, c.Name, c.NameNl, c.MediaType, c.Source })));

        // A missing page becomes 1 and a missing shown becomes 0 before they reach DiscoverAsync.
        group.MapGet("/discover/{id}", async (string id, int? page, int? shown, System.Security.Claims.ClaimsPrincipal principal, RequestService requests, CancellationToken ct) =>
            await Guard(async () => Results.Ok(await requests.DiscoverAsync(id, page ?? 1, shown ?? 0, AccessClaims.Access(principal), ct))));

        /* Mine first, then what I wanted more. Everyone else's requests are nobody's list but theirs. */
        group.MapGet("", async (System.Security.Claims.ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            // .Value throws InvalidOperationException when the principal carries no profile id.
            var profileId = principal.ProfileId()!.Value;
            // The caller's own requests are capped at the 200 newest.
            var mine = await db.Requests.AsNoTracking().Where(r => r.ProfileId == profileId)
                .OrderByDescending(r => r.CreatedAtUtc).Take(200).ToListAsync(ct);
            // Only the 500 newest requests of other profiles are loaded, and the AlsoWantedBy
            // filter runs in memory on those.
            var also = (await db.Requests.AsNoTracking().Where(r => r.ProfileId != profileId)
                .OrderByDescending(r => r.CreatedAtUtc).Take(500).ToListAsync(ct))
                .Where(r => r.AlsoWantedBy.Contains(profileId));
            // The two lists are merged and sorted newest first again. requestedBy stays null for
            // members, and own marks the caller's own requests.
            return Results.Ok(mine.Concat(also).OrderByDescending(r => r.CreatedAtUtc)
                .Select(r => View(r, null, r.ProfileId == profileId)));
        });

        group.MapPost("", async (CreateRequest req, System.Security.Claims.ClaimsPrincipal principal, RequestService requests, CancellationToken ct) =>
            await Guard(async () =>
            {
                // The Admin role and the access claims travel with the caller into CreateAsync.
                var who = new RequestService.Who(principal.UserId()!.Value, principal.ProfileId()!.Value, principal.IsInRole("Admin"), AccessClaims.Access(principal));
                var created = await requests.CreateAsync(who, req.MediaType, req.TmdbId, ct);
                return Results.Ok(View(created, null, created.ProfileId == who.ProfileId));
            }));

        /* Taking your want back. One of several wanters leaves the others wanting. */
        group.MapDelete("/{id:guid}", async (Guid id, System.Security.Claims.ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            // As in the listing, a principal without a profile id throws here.
            var profileId = principal.ProfileId()!.Value;
            var r = await db.Requests.FirstOrDefaultAsync(x => x.Id == id, ct);
            if (r is null) return Results.NotFound();
            // A co-wanter withdraws at any status and only leaves the list. The call still answers
            // 204 if they were not on it.
            if (r.ProfileId != profileId) r.AlsoWantedBy = r.AlsoWantedBy.Where(p => p != profileId).ToList();
            else if (r.Status == RequestStatus.Pending)
            {
                // The owner of a pending request hands it to the first co-wanter. For example,
                // AlsoWantedBy [B, C] becomes owner B with [C] left.
                if (r.AlsoWantedBy.Count > 0)
                {
                    var next = r.AlsoWantedBy[0];
                    r.ProfileId = next;
                    // The new owner's user id comes from their profile. A missing profile leaves
                    // the default value.
                    r.UserId = await db.Profiles.Where(p => p.Id == next).Select(p => p.UserId).FirstOrDefaultAsync(ct);
                    r.AlsoWantedBy = r.AlsoWantedBy.Skip(1).ToList();
                }
                else db.Requests.Remove(r);
            }
            else return Results.Conflict(new { error = "request_decided" });
            // Reached only by the three branches that change something; a decided request owned by
            // the caller returned 409 above.
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });
    }

    public static void MapRequestAdminEndpoints(this RouteGroupBuilder admin)
    {
        admin.MapGet("/requests", async (string? status, MarqueeDb db, RequestService requests, CancellationToken ct) =>
        {
            // Awaited before the query is built, on every admin listing.
            await requests.CheckAvailableAsync(ct);
            var q = db.Requests.AsNoTracking();
            // "open" means Pending or Failed, "done" means Available or Declined, and any other
            // value or no value lists every status.
            q = status switch
            {
                "open" => q.Where(r => r.Status == RequestStatus.Pending || r.Status == RequestStatus.Failed),
                "approved" => q.Where(r => r.Status == RequestStatus.Approved),
                "done" => q.Where(r => r.Status == RequestStatus.Available || r.Status == RequestStatus.Declined),
                _ => q,
            };
            // At most the 300 newest requests that match are returned.
            var items = await q.OrderByDescending(r => r.CreatedAtUtc).Take(300).ToListAsync(ct);
            /* Who wanted it, by name. */
            var profileIds = items.SelectMany(r => r.AlsoWantedBy.Prepend(r.ProfileId)).Distinct().ToList();
            // The label shows the profile name, with the username added when it differs, so
            // profile "Kids" under user "sam" reads "Kids (sam)". Profiles without a matching user
            // drop out of the join and later show as "?".
            var names = await db.Profiles.AsNoTracking().Where(p => profileIds.Contains(p.Id)).Join(db.Users.AsNoTracking(), p => p.UserId, u => u.Id,
                (p, u) => new { p.Id, Name = p.Name == u.Username ? p.Name : $"{p.Name} ({u.Username})" }).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
            /* Active and needs-looking, as the admin menu badge: one GROUP BY for both. */
            var counts = await db.Requests.GroupBy(r => r.Status).Select(g => new { Key = g.Key, Count = g.Count() }).ToListAsync(ct);
            // attention counts Pending and Failed over all requests, not only the filtered 300 in
            // items. requestedBy lists the owner first, then the co-wanters.
            return Results.Ok(new
            {
                attention = counts.Where(c => c.Key is RequestStatus.Pending or RequestStatus.Failed).Sum(c => c.Count),
                items = items.Select(r => View(r, r.AlsoWantedBy.Prepend(r.ProfileId).Select(p => names.GetValueOrDefault(p) ?? "?").ToList(), false)),
            });
        });

        // The decider is the identity name, or "admin" when there is none. Approval asks
        // RequestService to notify; decline does not pass that argument.
        admin.MapPost("/requests/{id:guid}/approve", async (Guid id, DecisionRequest req, System.Security.Claims.ClaimsPrincipal principal, RequestService requests, CancellationToken ct) =>
            await Guard(async () =>
            {
                var r = await requests.ApproveAsync(id, principal.Identity?.Name ?? "admin", req.Note, ct, notify: true);
                return Results.Ok(View(r, null, false));
            }));

        admin.MapPost("/requests/{id:guid}/decline", async (Guid id, DecisionRequest req, System.Security.Claims.ClaimsPrincipal principal, RequestService requests, CancellationToken ct) =>
            await Guard(async () =>
            {
                var r = await requests.DeclineAsync(id, principal.Identity?.Name ?? "admin", req.Note, ct);
                return Results.Ok(View(r, null, false));
            }));

        /* What was asked for is the admin's business to remove. */
        admin.MapDelete("/requests/{id:guid}", async (Guid id, MarqueeDb db, CancellationToken ct) =>
        {
            // Deletes in the database without loading the row and answers 204 whether or not any
            // row matched.
            await db.Requests.Where(r => r.Id == id).ExecuteDeleteAsync(ct);
            return Results.NoContent();
        });

        admin.MapGet("/settings/requests", async (SettingsService s, CancellationToken ct) =>
        {
            // The keys themselves are never sent back, only whether each is set.
            var settings = await WithCategoriesAsync(s, ct);
            return Results.Ok(new
            {
                settings,
                hasRadarrKey = await s.HasSecretAsync("requests.radarrKey", ct),
                hasSonarrKey = await s.HasSecretAsync("requests.sonarrKey", ct),
            });
        });

        admin.MapPut("/settings/requests", async (SettingsRequest req, SettingsService s, CancellationToken ct) =>
        {
            var settings = req.Settings;
            // MaxOpenPerUser is clamped, so -5 is stored as 0 and 5000 as 1000.
            settings.MaxOpenPerUser = Math.Clamp(settings.MaxOpenPerUser, 0, 1000);
            /* An empty list is kept: no shelves at all, rather than the defaults. */
            settings.Discover = settings.Discover is null ? null : DiscoverCategory.Sanitize(settings.Discover);
            // ??= writes new connections back into settings, so the saved object always has both
            // Radarr and Sonarr.
            foreach (var conn in new[] { settings.Radarr ??= new(), settings.Sonarr ??= new() })
            {
                /* "radarr.example.com:7878" goes in from memory far more often than with a
                   scheme, so we add one rather than saving an address nothing can reach. */
                conn.Url = string.IsNullOrWhiteSpace(conn.Url) ? null : ArrClient.Normalize(conn.Url);
                // A blank root folder is stored as null rather than as whitespace.
                conn.RootFolder = string.IsNullOrWhiteSpace(conn.RootFolder) ? null : conn.RootFolder.Trim();
                // Languages are trimmed, lowercased, kept only at two letters and made unique, so
                // [" EN", "en", "eng"] becomes ["en"]. Routes left with no language are dropped,
                // and at most 20 are kept.
                conn.LanguageRoutes = (conn.LanguageRoutes ?? [])
                    .Select(r => new ArrLanguageRoute
                    {
                        Languages = (r.Languages ?? []).Select(l => l.Trim().ToLowerInvariant()).Where(l => l.Length == 2).Distinct().ToList(),
                        RootFolder = string.IsNullOrWhiteSpace(r.RootFolder) ? null : r.RootFolder.Trim(),
                        QualityProfileId = r.QualityProfileId,
                    }).Where(r => r.Languages.Count > 0).Take(20).ToList();
            }
            // Settings are saved before the secrets. A key left out of the body reaches
            // SetSecretAsync as null.
            await s.SaveAsync(settings, ct);
            await s.SetSecretAsync("requests.radarrKey", req.RadarrKey?.Trim(), ct);
            await s.SetSecretAsync("requests.sonarrKey", req.SonarrKey?.Trim(), ct);
            return Results.NoContent();
        });

        /* From the settings page: a key and an address, and what they see. */
        admin.MapPost("/settings/requests/test", async (TestRequest req, SettingsService s, RequestService requests, CancellationToken ct) =>
        {
            // Any service value other than "radarr" is tested as Sonarr.
            var radarr = req.Service == "radarr";
            var current = await s.GetAsync<RequestSettings>(ct);
            var conn = (radarr ? current.Radarr : current.Sonarr) ?? new();
            // Address and key from the form take precedence; blank ones fall back to the saved
            // connection and the stored secret.
            var url = string.IsNullOrWhiteSpace(req.Url) ? conn.Url : req.Url;
            var key = string.IsNullOrWhiteSpace(req.ApiKey)
                ? await s.GetSecretAsync(radarr ? "requests.radarrKey" : "requests.sonarrKey", ct)
                : req.ApiKey.Trim();
            // A null client means no connection could be built from the address and key, and this
            // is reported as ok = false rather than as an error status.
            var client = requests.Client(new ArrConnection { Url = url }, key);
            if (client is null) return Results.Ok(new { ok = false, message = "Address and API key are needed." });
            try
            {
                var status = await client.StatusAsync(ct);
                /* The other service's address can answer too. Checking the name saves the
                   next admin the root-folder error. */
                var expected = radarr ? "Radarr" : "Sonarr";
                // A reply without an app name passes this check; only a name that differs fails
                // it.
                if (status?.AppName is { } name && !name.Equals(expected, StringComparison.OrdinalIgnoreCase))
                    return Results.Ok(new { ok = false, message = $"This is {name}, not {expected}." });
                var version = status?.Version;
                var qualities = await client.QualityProfilesAsync(ct);
                var folders = await client.RootFoldersAsync(ct);
                // Language profiles are fetched only from Sonarr.
                var languages = radarr ? [] : await client.LanguageProfilesAsync(ct);
                return Results.Ok(new { ok = true, version, qualities, folders, languages });
            }
            catch (ArrException failure) { return Results.Ok(new { ok = false, message = failure.Message }); }
        });
    }

    /// <summary>
    /// The same shape serves members and admins. own and requestedBy differ per caller, and
    /// alsoWanted gives only the count of co-wanters.
    /// </summary>
    private static object View(MediaRequest r, List<string>? requestedBy, bool own) => new
    {
        r.Id, r.MediaType, r.TmdbId, r.Title, r.Year, r.Poster, r.Backdrop, r.Overview,
        status = r.Status.ToString(), r.AdminNote, r.Error, r.SentTo, itemId = r.ItemId,
        r.DecidedBy, r.CreatedAtUtc, r.DecidedAtUtc, r.AvailableAtUtc,

        /* On an admin's list: who else asked for it. */
        requestedBy, own,
        alsoWanted = r.AlsoWantedBy.Count,
    };

    /* Fetched fresh so an older settings row picks up the shelves. */
    private static async Task<RequestSettings> WithCategoriesAsync(SettingsService s, CancellationToken ct)
    {
        var settings = await s.GetAsync<RequestSettings>(ct);
        // Defaults fill in only a null list; an empty list stays empty.
        settings.Discover ??= DiscoverCategory.Defaults();
        return settings;
    }

    public sealed record CreateRequest(string MediaType, int TmdbId);
    public sealed record DecisionRequest(string? Note);
    /// <summary>
    /// The keys come beside the settings so they can be stored as secrets instead of inside the
    /// settings object.
    /// </summary>
    public sealed record SettingsRequest(RequestSettings Settings, string? RadarrKey, string? SonarrKey);
    public sealed record TestRequest(string Service, string? Url, string? ApiKey);
}
