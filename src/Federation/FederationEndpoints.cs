/*
 * Maps every federation HTTP route onto the app: the anonymous handshake group, the /api/peer
 * group that linked servers call with their key, the administrator group, the user browse and
 * search group, and the catch-all proxy. Most handlers look up a LinkedServer row and hand the
 * real work to FederationService, PeerBackupStore or FederationProxy. Peer handlers never query
 * the link themselves: a group filter authenticates the visitor, loads its active link and leaves
 * it in HttpContext.Items, where CurrentLink reads it back. User-facing browse calls fan out to
 * every visible link at once and build each answer from the servers that answer in time.
 */
using System.Security.Claims;
using System.Text.Json;
using Marquee.Server.Backup;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Net.Http.Headers;

namespace Marquee.Server.Federation;

/// <summary>
/// Every federation surface: anonymous server-to-server endpoints under
/// <c>/api/federation/handshake</c> (the remote half of a pairing presents a
/// key, not a session), visiting peers' endpoints, the authenticated browse
/// proxy for users, and administrator management.
/// </summary>
public static class FederationEndpoints
{
    /// <summary>The remote half of an unanswered link request long-polls here.</summary>
    public static void MapFederationHandshake(this IEndpointRouteBuilder app)
    {
        // Anonymous because the remote half proves itself with the key in the request body, not
        // with a session; each route below applies its own rate-limit policy instead.
        var group = app.MapGroup("/api/federation/handshake").AllowAnonymous();

        // Answers a pairing attempt; the "auth" rate limit applies because each call tries a key.
        group.MapPost("", async Task<IResult> (HandshakeRequest req, FederationService federation, CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(await federation.AnswerHandshakeAsync(req, ct));
            }
            catch (FederationException ex)
            {
                // A FederationException becomes a 400 carrying its code; any other exception
                // propagates.
                return Error(ex);
            }
        }).RequireRateLimiting("auth");

        // Status polls are frequent and cheap, so they use the separate "poll" limiter.
        group.MapPost("/status", async Task<IResult> (HandshakeStatusRequest req, FederationService federation, CancellationToken ct) =>
            Results.Ok(await federation.AnswerStatusAsync(req, ct))).RequireRateLimiting("poll");

        group.MapPost("/nudge", async Task<IResult> (
            NudgeRequest req, MarqueeDb db, IServiceScopeFactory scopes, CancellationToken ct) =>
        {
            // Only a link we are still waiting on can be nudged, and it is matched by the remote
            // server's own id, not by our row id.
            var link = await db.LinkedServers.AsNoTracking().FirstOrDefaultAsync(
                l => l.RemoteServerId == req.ServerId && l.State == LinkState.WaitingForThem, ct);

            if (link != null)
            {
                // Only the id is captured, because the untracked entity and the request's
                // MarqueeDb both belong to a scope that ends with the response.
                var id = link.Id;
                // Fire-and-forget, so the caller gets its reply without waiting for our check of
                // the remote side.
                _ = Task.Run(async () =>
                {
                    // A fresh scope supplies its own MarqueeDb and FederationService, which remain
                    // usable after the request scope is disposed.
                    await using var scope = scopes.CreateAsyncScope();
                    var scoped = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
                    // Reloaded as a tracked entity so whatever CheckRequestAsync changes on it can
                    // be saved through the scoped context.
                    var current = await scoped.LinkedServers.FirstOrDefaultAsync(l => l.Id == id);
                    // The row may have been deleted between the request and this background run.
                    if (current != null)
                        await scope.ServiceProvider.GetRequiredService<FederationService>()
                            .CheckRequestAsync(current, CancellationToken.None);
                });
            }

            // The reply is the same whether or not a waiting link matched.
            return Results.NoContent();
        }).RequireRateLimiting("poll");
    }

    /// <summary>Visiting peers call in here with an API key of their linked server.</summary>
    public static void MapPeerEndpoints(this IEndpointRouteBuilder app)
    {
        // Needs an authenticated principal; the filter below further requires that principal to be
        // a linked server with an active link.
        var group = app.MapGroup("/api/peer").RequireAuthorization();

        // What every endpoint below needs about the visitor, so each handler
        // isn't parsing and looking the server up again.
        group.AddEndpointFilter(async (ctx, next) =>
        {
            // A null id means the principal is not a linked-server key, such as an ordinary user
            // session, so it is forbidden.
            var id = LinkClaims.LinkedServerId(ctx.HttpContext.User);
            if (id == null) return Results.Forbid();

            var db = ctx.HttpContext.RequestServices.GetRequiredService<MarqueeDb>();
            // Loaded with tracking, and from the request-scoped MarqueeDb that handlers also
            // receive, so a handler can change the link and save it.
            var link = await db.LinkedServers.FirstOrDefaultAsync(
                l => l.Id == id && l.State == LinkState.Active, ctx.HttpContext.RequestAborted);
            // Links that are pending, rejected or unlinked can no longer act as visitors.
            if (link == null) return Results.Forbid();

            // Keyed by the type so CurrentLink can find it without a string key.
            ctx.HttpContext.Items[typeof(LinkedServer)] = link;
            return await next(ctx);
        });

        group.MapGet("/hello", async (HttpContext http, MarqueeDb db,
            FederationService federation, CancellationToken ct) =>
        {
            var link = CurrentLink(http);
            // Marks the link as recently heard from and clears any stored error.
            link.LastContactUtc = DateTime.UtcNow;
            link.LastError = null;
            await db.SaveChangesAsync(ct);

            // Answers with this server's own hello, built for the calling link.
            return Results.Ok(await federation.OwnHelloAsync(link, ct));
        });

        group.MapPost("/unlink", async (HttpContext http, FederationService federation, CancellationToken ct) =>
        {
            // notify is false because the peer asking to unlink is the one that would be notified.
            await federation.UnlinkAsync(CurrentLink(http), notify: false, ct);
            return Results.NoContent();
        });

        group.MapGet("/backups", (HttpContext http, AppPaths paths) =>
        {
            var link = CurrentLink(http);
            // Every backup route refuses a link whose AcceptBackups flag is off, even if files
            // from earlier remain in its folder.
            if (!link.AcceptBackups) return Results.Forbid();
            return Results.Ok(PeerBackupStore.List(paths, link.Id));
        });

        group.MapGet("/backups/{name}", (string name, HttpContext http, AppPaths paths) =>
        {
            var link = CurrentLink(http);
            // Each link has its own folder, so a name only reaches that visitor's own backups.
            var file = Path.Combine(PeerBackupStore.Folder(paths, link.Id), name);
            if (!link.AcceptBackups || !PeerBackupStore.IsValidName(name)) return Results.Forbid();
            // Range processing lets a large archive download resume from an offset.
            return File.Exists(file)
                ? Results.File(file, "application/zip", enableRangeProcessing: true)
                : Results.NotFound();
        });

        // The quota is the guarantee that one linked server can't fill the disk:
        // admission is by announced Content-Length, and the stream is counted as
        // written too for anyone ignoring what they announced.
        group.MapPut("/backups/{name}", async Task<IResult> (string name, HttpContext http, AppPaths paths, ILoggerFactory logs) =>
        {
            // Name validation and the AcceptBackups check run before anything is written to disk.
            var link = CurrentLink(http);
            if (!link.AcceptBackups || !PeerBackupStore.IsValidName(name)) return Results.Forbid();

            // An archive routinely runs larger than the general request cap,
            // and the quota is the operator's accounting.
            if (http.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
                limit.MaxRequestBodySize = null;

            // The quota is stored in gibibytes. Example: BackupQuotaGb 5 gives 5 × 1024³ =
            // 5,368,709,120 bytes.
            var quota = link.BackupQuotaGb * 1024L * 1024 * 1024;
            // Counts what this link already stores, so the limit covers all of its files together.
            var used = PeerBackupStore.UsedBytes(paths, link.Id);

            // Early refusal using the announced size. Example: with 5,000,000,000 bytes used and
            // 400,000,000 announced, the total of 5,400,000,000 exceeds the 5 GiB quota and the
            // reply is 507 before any byte is read. A request with no Content-Length skips this
            // check and relies on the count below.
            if (http.Request.ContentLength is { } announced && used + announced > quota)
                return Results.StatusCode(StatusCodes.Status507InsufficientStorage);

            var dir = PeerBackupStore.Folder(paths, link.Id);
            Directory.CreateDirectory(dir);
            // The upload is written to a .partial file so a half-received archive never takes the
            // real name.
            var temp = Path.Combine(dir, name + ".partial");

            try
            {
                await using (var file = File.Create(temp))
                {
                    // Reads the body in 1 MiB chunks.
                    var buffer = new byte[1024 * 1024];
                    long written = 0;
                    int read;
                    while ((read = await http.Request.Body.ReadAsync(buffer, http.RequestAborted)) > 0)
                    {
                        written += read;
                        // The running total is checked before each chunk is written, so the file
                        // never grows past the quota; the exception only signals the quota case to
                        // the catch below.
                        if (used + written > quota) throw new InvalidDataException("quota");
                        // The request's abort token also stops the write if the client
                        // disconnects.
                        await file.WriteAsync(buffer.AsMemory(0, read), http.RequestAborted);
                    }
                }

                // The rename happens only after a complete read, and overwrite replaces an earlier
                // archive with the same name.
                File.Move(temp, Path.Combine(dir, name), overwrite: true);
                logs.CreateLogger("Federation").LogInformation(
                    "Stored backup {Name} for linked server {Server}", name, link.Name);
                return Results.NoContent();
            }
            catch (InvalidDataException)
            {
                // Exceeding the quota discards the partial file and answers 507, the same as the
                // early refusal.
                File.Delete(temp);
                return Results.StatusCode(StatusCodes.Status507InsufficientStorage);
            }
            catch
            {
                // Any other failure, such as a client abort, also removes the partial file, and
                // the exception is rethrown to the host.
                File.Delete(temp);
                throw;
            }
        });

        group.MapDelete("/backups/{name}", (string name, HttpContext http, AppPaths paths) =>
        {
            var link = CurrentLink(http);
            var file = Path.Combine(PeerBackupStore.Folder(paths, link.Id), name);
            // Uses the same checks as download, so a link can only delete inside its own folder
            // and only while it accepts backups.
            if (!link.AcceptBackups || !PeerBackupStore.IsValidName(name)) return Results.Forbid();
            if (!File.Exists(file)) return Results.NotFound();

            File.Delete(file);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Registered on the administrator group passed in, so each route sits under its prefix
    /// followed by /federation.
    /// </summary>
    public static void MapFederationAdminEndpoints(this RouteGroupBuilder admin)
    {
        var group = admin.MapGroup("/federation");
        group.MapGet("", async Task<IResult> (
            MarqueeDb db, FederationService federation, SettingsService settings, AppPaths paths,
            HttpContext http, CancellationToken ct) =>
        {
            // Builds the whole management view in one response: this server's identity, the
            // operator's accept setting, local libraries to share, and every link with its disk
            // usage.
            var config = await settings.GetAsync<FederationSettings>(ct);
            var links = await db.LinkedServers.AsNoTracking().OrderBy(l => l.Name).ToListAsync(ct);
            // Loaded once and matched to each link in memory, rather than queried once per link.
            var targets = await db.BackupTargets.AsNoTracking()
                .Where(t => t.LinkedServerId != null)
                .Select(t => new { t.Id, t.LinkedServerId })
                .ToListAsync(ct);
            var libraries = await db.Libraries.AsNoTracking()
                .OrderBy(l => l.SortOrder)
                .ThenBy(l => l.Name)
                .Select(l => new { l.Id, l.Name, l.Kind })
                .ToListAsync(ct);

            return Results.Ok(new
            {
                serverId = await federation.ServerIdAsync(ct),
                serverName = await federation.OwnNameAsync(ct),
                ownUrl = await OwnUrlAsync(settings, http, ct),
                acceptRequests = config.AcceptRequests,
                libraries,
                links = links.Select(l => new
                {
                    l.Id,
                    l.Name,
                    l.Url,
                    l.State,
                    l.VerifyCode,
                    shared = l.SharedLibraryIds,
                    l.ShowToEveryone,
                    l.AcceptBackups,
                    l.BackupQuotaGb,
                    remoteVersion = l.RemoteVersion,
                    remoteLibraryCount = l.RemoteLibraryCount,
                    remoteAcceptsBackups = l.RemoteAcceptsBackups,
                    l.CreatedAtUtc,
                    l.LastContactUtc,
                    l.LastError,
                    receivedBackups = PeerBackupStore.List(paths, l.Id)
                        .Count(f => !PeerBackupStore.IsProbe(f.Name)),
                    receivedBytes = PeerBackupStore.UsedBytes(paths, l.Id),
                    backupTargetId = targets.FirstOrDefault(t => t.LinkedServerId == l.Id)?.Id
                })
            });
        });

        // Accepting a link request does not open the server; only the operator
        // may switch that on.
        group.MapPut("/settings", async Task<IResult> (
            SettingsRequest req, SettingsService settings, CancellationToken ct) =>
        {
            // Only AcceptRequests is changed; other stored federation settings are read back and
            // saved as they were.
            var config = await settings.GetAsync<FederationSettings>(ct);
            config.AcceptRequests = req.AcceptRequests;
            await settings.SaveAsync(config, ct);
            return Results.NoContent();
        });

        group.MapPost("/invites", async Task<IResult> (
            LinkInvites invites, FederationService federation, SettingsService settings,
            HttpContext http, CancellationToken ct) =>
        {
            // The invite code and its expiry come from LinkInvites; the expiry is returned as UTC.
            var (code, expires) = invites.Create();
            var ownUrl = await OwnUrlAsync(settings, http, ct);
            return Results.Ok(new
            {
                code,
                expires = expires.UtcDateTime,
                ownUrl,
                key = FederationService.CreateKey(ownUrl, code, await federation.OwnNameAsync(ct))
            });
        });

        group.MapGet("/discover", async Task<IResult> (
            FederationService federation, MarqueeDb db, CancellationToken ct) =>
        {
            // Our own id is passed to the scan so that this server does not list itself.
            var own = await federation.ServerIdAsync(ct);
            var linked = await db.LinkedServers.AsNoTracking()
                .Select(l => l.RemoteServerId)
                .ToListAsync(ct);

            // Discovery listens for two seconds; the request waits at least that long.
            var found = await LinkDiscovery.ScanAsync(own, TimeSpan.FromSeconds(2), ct);
            // Each found server is flagged as linked when its id matches the RemoteServerId of any
            // existing link, whatever the link's state.
            return Results.Ok(found.Select(f => new
            {
                id = f.Id,
                name = f.Name,
                address = f.Address,
                version = f.Version,
                linked = linked.Contains(f.Id)
            }));
        });

        group.MapPost("/links", async Task<IResult> (
            LinkRequest req, FederationService federation, SettingsService settings,
            HttpContext http, CancellationToken ct) =>
        {
            // Sent explicitly: the remote half records this to call us back, and
            // deriving it there would route every loopback link (e.g. a second
            // server on the same machine) to that server's own service worker.
            var ownUrl = FederationService.NormalizeUrl(req.OwnUrl)
                ?? await OwnUrlAsync(settings, http, ct);

            try
            {
                // A missing share list counts as sharing nothing.
                var link = await federation.RequestAsync(
                    req.Address, req.Code, ownUrl, req.Share ?? [], req.AcceptBackups, ct);

                // An accepting peer is live already: confirm both directions
                // now, so neither server read as permanently half-linked until
                // one of them polls.
                if (link.State == LinkState.Active)
                    await federation.HelloAsync(link, ct);

                // VerifyCode is returned so both operators can compare it.
                return Results.Ok(new { link.Id, link.Name, link.State, link.VerifyCode });
            }
            catch (FederationException ex)
            {
                return Error(ex);
            }
        });

        // Outbound links sit WaitingForThem until the other operator approves;
        // they watch for that here rather than waiting for the next request.
        group.MapPost("/links/{id:guid}/check", async Task<IResult> (
            Guid id, MarqueeDb db, FederationService federation, CancellationToken ct) =>
        {
            // Loaded with tracking because CheckRequestAsync and HelloAsync work on this entity.
            var link = await db.LinkedServers.FirstOrDefaultAsync(l => l.Id == id, ct);
            if (link == null) return Results.NotFound();

            // Only a link still waiting on the other side is polled remotely; any other state is
            // reported as stored.
            var state = link.State == LinkState.WaitingForThem
                ? await federation.CheckRequestAsync(link, ct)
                : link.State;

            // A null state from CheckRequestAsync is reported as a rejection.
            if (state == null) return Results.Ok(new { state = "Rejected" });

            // The poll that notices approval is the first chance either side has to
            // exchange each other's inventories.
            if (state == LinkState.Active)
                await federation.HelloAsync(link, ct);

            // Reports the state together with any error stored on the link.
            return Results.Ok(new { state = state.ToString(), link.LastError });
        });

        group.MapPost("/links/{id:guid}/approve", async Task<IResult> (
            Guid id, ApproveRequest req, MarqueeDb db, FederationService federation, CancellationToken ct) =>
        {
            // Only a request waiting on us can be approved; any other state answers 404.
            var link = await db.LinkedServers.FirstOrDefaultAsync(
                l => l.Id == id && l.State == LinkState.WaitingForUs, ct);
            if (link == null) return Results.NotFound();

            await federation.ApproveAsync(link, req.Share ?? [], req.AcceptBackups, ct);
            return Results.NoContent();
        });

        group.MapPut("/links/{id:guid}", async Task<IResult> (
            Guid id, UpdateLinkRequest req, MarqueeDb db, FederationService federation, CancellationToken ct) =>
        {
            var link = await db.LinkedServers.FirstOrDefaultAsync(l => l.Id == id, ct);
            if (link == null) return Results.NotFound();

            // A URL that fails normalization leaves the old one in place rather than clearing it.
            if (req.Url != null) link.Url = FederationService.NormalizeUrl(req.Url) ?? link.Url;
            // The share list is always replaced, with whatever ValidLibrariesAsync returns for the
            // given ids.
            link.SharedLibraryIds = await federation.ValidLibrariesAsync(req.Share, ct);
            link.ShowToEveryone = req.ShowToEveryone;
            link.AcceptBackups = req.AcceptBackups;
            // The quota is kept between 1 and 10000 GiB: 0 becomes 1 and 20000 becomes 10000.
            link.BackupQuotaGb = Math.Clamp(req.BackupQuotaGb, 1, 10000);
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });

        group.MapDelete("/links/{id:guid}", async Task<IResult> (
            Guid id, MarqueeDb db, FederationService federation, CancellationToken ct) =>
        {
            var link = await db.LinkedServers.FirstOrDefaultAsync(l => l.Id == id, ct);
            if (link == null) return Results.NotFound();

            // notify is true, unlike the peer-initiated unlink, because the other server still has
            // to learn of it.
            await federation.UnlinkAsync(link, notify: true, ct);
            return Results.NoContent();
        });

        // Backing up *to* a peer is the same job as backing up anywhere: it
        // becomes an ordinary destination, and all the retention rules, the run
        // history and the restore flow apply unchanged.
        group.MapPost("/links/{id:guid}/backup-target", async Task<IResult> (
            Guid id, MarqueeDb db, CancellationToken ct) =>
        {
            // Only an active link can become a backup destination.
            var link = await db.LinkedServers.AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == id && l.State == LinkState.Active, ct);
            if (link == null) return Results.NotFound();

            // Idempotent: a second call returns the destination already made for this link instead
            // of adding another.
            var existing = await db.BackupTargets.FirstOrDefaultAsync(t => t.LinkedServerId == id, ct);
            if (existing == null)
            {
                existing = LinkedTarget(link);
                db.BackupTargets.Add(existing);
                await db.SaveChangesAsync(ct);
            }

            return Results.Ok(new { existing.Id });
        });

        // A link's backups all belong to it; moving one run moves the lot, since
        // a history split across two names can't be restored from either.
        group.MapPost("/links/{id:guid}/move-backups", async Task<IResult> (
            Guid id, MoveBackupsRequest req, MarqueeDb db, AppPaths paths, CancellationToken ct) =>
        {
            // Moving onto itself, or from or to a link that does not exist, answers 404 before any
            // file is touched.
            if (id == req.To
                || !await db.LinkedServers.AnyAsync(l => l.Id == id, ct)
                || !await db.LinkedServers.AnyAsync(l => l.Id == req.To, ct))
            {
                return Results.NotFound();
            }

            // Returns what PeerBackupStore.Move reports as moved.
            return Results.Ok(new { moved = PeerBackupStore.Move(paths, id, req.To) });
        });
    }

    /// <summary>
    /// The destination that backs up to a linked server: named after the server
    /// itself, with no endpoint of its own because the link supplies both the
    /// address and the credential.
    /// </summary>
    public static BackupTarget LinkedTarget(LinkedServer link) => new()
    {
        Name = link.Name,
        Protocol = RemoteProtocol.LinkedServer,
        Host = link.Name,
        Port = 0,
        Username = "",
        RemotePath = "",
        LinkedServerId = link.Id
    };

    /// <summary>
    /// Our address as peers should reach it: the configured public URL when it normalizes,
    /// otherwise one built from the current request.
    /// </summary>
    private static async Task<string> OwnUrlAsync(
        SettingsService settings, HttpContext http, CancellationToken ct)
    {
        var config = await settings.GetAsync<GeneralSettings>(ct);
        return FederationService.NormalizeUrl(config.PublicUrl)
            ?? $"{http.Request.Scheme}://{http.Request.Host}{http.Request.PathBase}".TrimEnd('/');
    }

    /// <summary>
    /// Users browsing across servers. The endpoint is visible to everyone, but
    /// only servers the user can access are queried: openly visible to
    /// everyone, or private to administrators.
    /// </summary>
    public static void MapFederationUserEndpoints(this RouteGroupBuilder api)
    {
        // Registered on the user API group passed in, under its prefix followed by /federation.
        var group = api.MapGroup("/federation");

        // A principal that is a linked server is forbidden here, so a visiting peer cannot browse
        // onward through us to our other links.
        group.AddEndpointFilter(async (ctx, next) =>
            LinkClaims.LinkedServerId(ctx.HttpContext.User) is null
                ? await next(ctx)
                : Results.Forbid());

        group.MapGet("/servers", async Task<IResult> (
            ClaimsPrincipal principal, MarqueeDb db, FederationService federation, IMemoryCache cache, CancellationToken ct) =>
        {
            // Only links this user may see are queried; see VisibleAsync.
            var links = await VisibleAsync(db, principal, ct);
            var profile = await RemoteProfile.FromPrincipalAsync(db, principal, ct);

            // All links are queried at once, so the reply takes about as long as the slowest
            // server, up to the 5-second timeout.
            var result = await Task.WhenAll(links.Select(async link =>
            {
                // The key includes the profile's MaxAge, so users with different age limits never
                // share a cached library list. A successful answer is reused for 60 seconds.
                var libraries = await cache.GetOrCreateAsync(
                    $"federation:libraries:{link.Id:N}:{profile.MaxAge}",
                    async entry =>
                    {
                        entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(60);
                        return await FetchJsonAsync(federation, link, "/api/libraries", profile, TimeSpan.FromSeconds(5), ct);
                    });

                // A server that could not be reached once is retried on the
                // next request rather than marked unreachable for a minute.
                if (libraries == null) cache.Remove($"federation:libraries:{link.Id:N}:{profile.MaxAge}");

                // An unreachable server stays in the list, flagged false and with an empty library
                // array, so the UI can still show it.
                return new { serverId = link.Id, serverName = link.Name, reachable = libraries != null, libraries = libraries ?? JsonDocument.Parse("[]").RootElement };
            }));

            return Results.Ok(result);
        });

        group.MapGet("/search", async Task<IResult> (
            string q, ClaimsPrincipal principal, MarqueeDb db, FederationService federation, CancellationToken ct) =>
        {
            // A missing query is treated as empty.
            q = (q ?? "").Trim();
            // Queries shorter than two characters after trimming return an empty list without
            // contacting any server.
            if (q.Length < 2) return Results.Ok(Array.Empty<object>());

            var links = await VisibleAsync(db, principal, ct);

            var profile = await RemoteProfile.FromPrincipalAsync(db, principal, ct);
            // Searches every visible server at once, each with a 6-second limit.
            var results = await Task.WhenAll(links.Select(async link =>
                new
                {
                    serverId = link.Id,
                    serverName = link.Name,
                    result = await FetchJsonAsync(federation, link,
                        "/api/search?q=" + Uri.EscapeDataString(q), profile, TimeSpan.FromSeconds(6), ct)
                }));

            // Unlike the server list, a server that failed or timed out is simply absent from
            // search results.
            return Results.Ok(results.Where(r => r.result != null));
        });
    }

    /// <summary>Active links this user may browse: their own admin's private ones included.</summary>
    private static async Task<List<LinkedServer>> VisibleAsync(
        MarqueeDb db, ClaimsPrincipal principal, CancellationToken ct)
    {
        // Administrators also see links not shown to everyone.
        var admin = principal.IsInRole(UserRole.Admin.ToString());

        // Links whose remote side reported no libraries are left out, since there is nothing to
        // browse.
        return await db.LinkedServers.AsNoTracking()
            .Where(l => l.State == LinkState.Active && (l.ShowToEveryone || admin) && l.RemoteLibraryCount > 0)
            .OrderBy(l => l.Name)
            .ToListAsync(ct);
    }

    /// <summary>The catch-all that forwards to one linked server's own API.</summary>
    public static void MapFederationProxy(this IEndpointRouteBuilder app)
    {
        // Map matches every HTTP method, and {**rest} captures the remaining path, slashes
        // included, to be forwarded to the link's own /api.
        app.Map("/api/federation/{link:guid}/api/{**rest}", (Guid link, string rest,
            HttpContext http, MarqueeDb db, FederationService federation) =>
                FederationProxy.ForwardAsync(link, rest, http, db, federation)).RequireAuthorization();
    }

    /// <summary>A remote browse call: every failure simply drops that server from the answer.</summary>
    private static async Task<JsonElement?> FetchJsonAsync(
        FederationService federation, LinkedServer link, string path, RemoteProfile? profile,
        TimeSpan timeout, CancellationToken ct)
    {
        // Returns null for any failure the shown catch covers, so callers treat failures the same
        // as a non-success reply.
        try
        {
            // The linked source cancels when either the caller's token fires or the timeout
            // passes.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);

            // ResponseContentRead buffers the whole body, so the timeout also covers the download.
            using var res = await federation.SendAsync(link, HttpMethod.Get, path, null, profile, cts.Token, HttpCompletionOption.ResponseContentRead);
            if (!res.IsSuccessStatusCode) return null;

            // The body is passed through FederationProxy.Rewrite with this link's id before it is
            // parsed.
            var json = FederationProxy.Rewrite(await res.Content.ReadAsStringAsync(cts.Token), link.Id, false);
            using var doc = JsonDocument.Parse(json);
            // Cloned because the element would otherwise depend on the JsonDocument disposed when
            // this method returns.
            return doc.RootElement.Clone();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or FederationException)
        {
            return null;
        }
    }

    /// <summary>The link the request was authenticated as, whichever filter did it.</summary>
    internal static LinkedServer CurrentLink(HttpContext http) => (LinkedServer)http.Items[typeof(LinkedServer)]!;

    /// <summary>
    /// OwnUrl is optional; see the link creation route for its fallback.
    /// </summary>
    public sealed record LinkRequest(
        string Address, string Code, List<Guid>? Share, bool AcceptBackups, string? OwnUrl);
    public sealed record ApproveRequest(List<Guid>? Share, bool AcceptBackups);
    /// <summary>
    /// Share is passed to ValidLibrariesAsync, and BackupQuotaGb is clamped to 1 to 10000 when
    /// applied.
    /// </summary>
    public sealed record UpdateLinkRequest(
        string? Url, List<Guid>? Share, bool ShowToEveryone, bool AcceptBackups, int BackupQuotaGb);
    public sealed record SettingsRequest(bool AcceptRequests);
    public sealed record MoveBackupsRequest(Guid To);
    /// <summary>
    /// ServerId is matched against a link's RemoteServerId, not its row id.
    /// </summary>
    public sealed record NudgeRequest(Guid ServerId);

    /// <summary>
    /// Only the exception's Code reaches the client, as the error field of a 400.
    /// </summary>
    private static IResult Error(FederationException ex) => Results.BadRequest(new { error = ex.Code });
}
