/*
 * Registers the admin settings routes on a route group. Each GET returns a stored settings object,
 * often with live diagnostics, and each PUT validates the request, answers 400 with an error code
 * at the first failed check, and only then saves. Home, general, security, performance and
 * home-network settings go through SettingsService. Network settings are read from and written to
 * a config file under AppPaths, and the PUT reports that a restart is needed, which the restart
 * route can start. The home-network GET checks each effective URL with ReachesThisServerAsync, and
 * its PUT pushes the new values into HomeNetwork so they apply at once.
 */
using Marquee.Server.Data;
using Marquee.Server.Media;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Settings;

public static class SettingsEndpoints
{
    /// <summary>
    /// Online-by-routing: true when the URL answers as this very server,
    /// judged by its reported ServerId rather than by string comparison,
    /// so an equivalent address spelled differently still matches. Each
    /// probe waits two seconds at most.
    /// </summary>
    private static async Task<bool> ReachesThisServerAsync(
        IHttpClientFactory clients, string url, Guid serverId, CancellationToken ct)
    {
        try
        {
            // Linking to the caller's token lets either a cancelled request or the two-second
            // timeout stop the probe.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(2));
            // The path is appended directly to the URL, so the callers pass URLs without a
            // trailing slash.
            using var res = await clients.CreateClient().GetAsync(url + "/api/info", cts.Token);
            if (!res.IsSuccessStatusCode) return false;
            var body = await res.Content.ReadAsStringAsync(cts.Token);
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            // A missing serverId property, a value that is not a GUID, or a different GUID all
            // give false.
            return doc.RootElement.TryGetProperty("serverId", out var id)
                && id.TryGetGuid(out var theirs) && theirs == serverId;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            // A timeout arrives as TaskCanceledException, and a JSON root that is not an object
            // makes TryGetProperty throw InvalidOperationException. Both count as not reaching
            // this server, and other exception types propagate.
            return false;
        }
    }

    public static void MapSettingsEndpoints(this RouteGroupBuilder admin)
    {
        // Home screen settings
        admin.MapGet("/settings/home", async (SettingsService s) =>
            Results.Ok(await s.GetAsync<HomeScreenSettings>()));

        admin.MapPut("/settings/home", async (HomeScreenSettings req, SettingsService s) =>
        {
            // The normalized copy is what gets stored, not the request exactly as sent.
            await s.SaveAsync(req.Normalized());
            return Results.NoContent();
        });

        // Memory and artwork-cache tuning
        admin.MapGet("/settings/performance",
            (Infrastructure.MemoryTuning tuning, Infrastructure.AppPaths paths) =>
                Results.Ok(tuning.Status(paths)));

        admin.MapPut("/settings/performance",
            async (Infrastructure.PerformanceSettings req, SettingsService s,
                   Infrastructure.MemoryTuning tuning, Infrastructure.AppPaths paths) =>
            {
                // An invalid request is rejected before anything is saved or applied.
                if (!req.IsValid()) return Results.BadRequest(new { error = "invalid_cache_size" });
                await s.SaveAsync(req);
                // Applying after the save keeps the running tuning in line with what is persisted.
                // The status is then read fresh so the response reflects the new values.
                tuning.Apply(req);
                return Results.Ok(tuning.Status(paths));
            });

        admin.MapPost("/settings/performance/clear", (
            Infrastructure.MemoryTuning tuning, Infrastructure.AppPaths paths) =>
        {
            // Only what can be worked out again from the library: downscaled images.
            tuning.Artwork.Clear();
            // The returned status lets the page show the cache after clearing.
            return Results.Ok(tuning.Status(paths));
        });

        // Security, rate limiting and login tracking
        admin.MapGet("/settings/security", async (
            SettingsService s, MarqueeDb db, HttpContext http, CancellationToken ct) =>
        {
            // The window is the last 24 hours in UTC, matched against the UTC login timestamps.
            var since = DateTime.UtcNow.AddDays(-1);
            var settings = await s.GetAsync<Auth.SecuritySettings>(ct);
            // The count is read-only, so tracking is switched off.
            var failed = await db.Logins.AsNoTracking().CountAsync(l => !l.Success && l.AtUtc >= since, ct);
            return Results.Ok(new
            {
                settings,
                failedLast24h = failed,
                // So the page can say when the rule applies to its own viewer.
                self = new { address = Auth.LoginLog.Address(http), remote = Auth.LoginLog.IsRemote(http) },
            });
        });

        admin.MapPut("/settings/security", async (
            Auth.SecuritySettings req, SettingsService s, HttpContext http, CancellationToken ct) =>
        {
            // Validate returns null when the settings are acceptable, or an error code otherwise.
            var error = req.Validate();
            if (error is not null) return Results.BadRequest(new { error });
            // Refuse up front rather than relying on the middleware to catch you out afterwards.
            if (!req.AdminFromAway && Auth.LoginLog.IsRemote(http))
                return Results.BadRequest(new { error = "admin_lockout_self" });

            // On success the accepted settings are echoed back to the caller.
            await s.SaveAsync(req, ct);
            return Results.Ok(req);
        });

        // General server settings
        admin.MapGet("/settings/general", async (SettingsService s) =>
            Results.Ok(await s.GetAsync<GeneralSettings>()));

        admin.MapPut("/settings/general", async (GeneralSettings req, SettingsService s) =>
        {
            // The name must be non-blank and at most 60 characters, so an all-space name or a
            // 61-character name is rejected.
            if (string.IsNullOrWhiteSpace(req.ServerName) || req.ServerName.Length > 60)
                return Results.BadRequest(new { error = "invalid_server_name" });
            // A blank public URL is allowed and is stored as null further down.
            if (!string.IsNullOrWhiteSpace(req.PublicUrl))
            {
                // Only absolute http or https URLs pass. A relative path or another scheme such as
                // ftp fails here.
                if (!Uri.TryCreate(req.PublicUrl, UriKind.Absolute, out var uri)
                    || uri.Scheme is not ("http" or "https"))
                    return Results.BadRequest(new { error = "invalid_public_url" });
            }
            if (!Themes.IsKnown(req.DefaultTheme))
                return Results.BadRequest(new { error = "unknown_theme" });
            // Only the two language codes en and nl are accepted.
            if (req.DefaultLanguage is not ("en" or "nl"))
                return Results.BadRequest(new { error = "unsupported_language" });

            // Surrounding whitespace and any trailing slashes are removed, so a URL entered with a
            // final slash is stored without it.
            req.PublicUrl = string.IsNullOrWhiteSpace(req.PublicUrl)
                ? null : req.PublicUrl.Trim().TrimEnd('/');
            await s.SaveAsync(req);
            return Results.NoContent();
        });

        // Network
        admin.MapGet("/settings/network", (Infrastructure.AppPaths paths, HttpContext http,
                                           Infrastructure.ListenPlan plan, Infrastructure.ServerConfig running) =>
        {
            // The values come from the saved file, not the running config. After a PUT and before
            // a restart, this shows the pending values while activeUrls still uses the running
            // port.
            var saved = Infrastructure.ServerConfig.Load(paths);
            // A dual-mode socket reports IPv4 clients as IPv4-mapped IPv6, so the local address
            // below is converted back to plain IPv4 for display.
            var local = http.Connection.LocalIpAddress;
            return Results.Ok(new
            {
                port = saved.Port,
                trustedProxies = saved.TrustedProxies,
                listenAddresses = saved.ListenAddresses,
                enableIpv6 = saved.EnableIpv6,
                defaultProxies = Infrastructure.ServerConfig.DefaultTrustedNetworks,
                proxyWatch = Infrastructure.ProxyWatch.Recent(),
                // What this host's network adapters carry, and what the listen is
                // actually doing about it.
                adapters = Infrastructure.ListenPlan.Detect(),
                systemIpv6 = System.Net.Sockets.Socket.OSSupportsIPv6,
                activeUrls = plan.Describe(running.Port).ToList(),
                warnings = plan.Warnings,
                // What the current client looks like to the server, after any proxy
                // headers have been applied. If this shows the proxy's own address
                // rather than your own, the forwarded client IP isn't being honored.
                current = new
                {
                    scheme = http.Request.Scheme,
                    host = http.Request.Host.ToString(),
                    remoteIp = http.Connection.RemoteIpAddress?.ToString(),
                    localIp = local is null
                        ? null : (local.IsIPv4MappedToIPv6 ? local.MapToIPv4() : local).ToString(),
                }
            });
        });

        admin.MapPut("/settings/network",
            (NetworkSettingsDto req, Infrastructure.AppPaths paths) =>
            {
                // Ports outside 1 to 65535 are rejected, for example 0 or 65536.
                if (req.Port is < 1 or > 65535)
                    return Results.BadRequest(new { error = "invalid_port" });

                // The file is loaded first so that fields this request does not set keep their
                // stored values.
                var saved = Infrastructure.ServerConfig.Load(paths);
                saved.Port = req.Port;
                // Blank entries are dropped and the rest are trimmed before they are checked.
                saved.TrustedProxies = req.TrustedProxies
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .ToList();
                // With entries given, every one must yield a network. With none, the defaults are
                // expected. If 3 entries give only 2 networks, the request is rejected as having a
                // bad proxy address.
                var expected = saved.TrustedProxies.Count > 0
                    ? saved.TrustedProxies.Count
                    : Infrastructure.ServerConfig.DefaultTrustedNetworks.Length;
                if (saved.GetTrustedNetworks().Count() != expected)
                    return Results.BadRequest(new { error = "invalid_proxy_address" });

                // A listen address must be one of this host's detected adapter addresses, compared
                // as canonical strings.
                var local = Infrastructure.ListenPlan.Detect()
                    .Select(a => a.Address).ToHashSet();
                var pinned = new List<string>();
                foreach (var raw in req.ListenAddresses ?? [])
                {
                    // An address is rejected if it does not parse, is loopback, or does not belong
                    // to this host.
                    if (!System.Net.IPAddress.TryParse(raw.Trim(), out var ip)
                        || System.Net.IPAddress.IsLoopback(ip) || !local.Contains(ip.ToString()))
                        return Results.BadRequest(new { error = "invalid_listen_address" });
                    // Pinning an IPv6 address while turning IPv6 off is refused.
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !req.EnableIpv6)
                        return Results.BadRequest(new { error = "listen_address_needs_ipv6" });
                    // The canonical form is stored, so different spellings of one address become
                    // the same string.
                    pinned.Add(ip.ToString());
                }
                // Duplicates collapse here. A null address list is saved as empty.
                saved.ListenAddresses = pinned.Distinct().ToList();
                saved.EnableIpv6 = req.EnableIpv6;

                saved.Save(paths);
                // Nothing changes in the running listener, so the client is told a restart is
                // required.
                return Results.Ok(new { restartRequired = true });
            });

        admin.MapGet("/settings/home-network", async (
            SettingsService s, HttpContext http, Infrastructure.ListenPlan plan,
            Infrastructure.ServerConfig running, MarqueeDb db,
            IHttpClientFactory clients, CancellationToken ct) =>
        {
            var settings = await s.GetAsync<Infrastructure.HomeNetworkSettings>(ct);
            var settingsNow = await s.GetAsync<GeneralSettings>(ct);
            // Probed, not guessed: localhost holds a Marquee too often for an
            // address to say which server it reaches.
            var serverId = await Jellyfin.JellyfinEndpoints.ServerIdAsync(s, ct);
            // The URLs are built with the running port, not a saved one that may still be pending.
            var urls = Infrastructure.HomeNetwork.EffectiveUrls(settings, plan, running.Port);
            // All probes run concurrently, and Task.WhenAll keeps their results in the same order
            // as urls.
            var probes = urls.Select(async u => new { url = u, thisServer = await ReachesThisServerAsync(clients, u, serverId, ct) });
            var tested = await Task.WhenAll(probes);
            var route = Infrastructure.ConnectionRoute.Of(http);
            var peer = http.Connection.RemoteIpAddress;

            // Item1 holds a device id and Item2 holds how that device connected.
            var recent = Infrastructure.ConnectionRoutes.Recent(TimeSpan.FromMinutes(15));
            var ids = recent.Select(r => r.Item1).ToList();
            // A single query loads every recent device. Routes whose device is not in the database
            // are dropped from the recent list below.
            var devices = await db.Devices.AsNoTracking()
                .Where(d => ids.Contains(d.Id))
                .Select(d => new { d.Id, d.Name, d.Platform })
                .ToListAsync(ct);

            return Results.Ok(new
            {
                directAtHome = settings.DirectAtHome,
                internalNetworks = settings.InternalNetworks,
                internalUrls = settings.InternalUrls,
                // What "on this network" currently means and which address
                // this host would answer on.
                effectiveNetworks = Infrastructure.HomeNetwork.Networks
                    .Select(n => n.ToString()),
                defaultNetworks = Infrastructure.HomeNetwork.DefaultNetworks,
                detectedNetworks = Infrastructure.HomeNetwork.DetectNetworks(),
                effectiveUrls = urls,
                urlTests = tested,
                // The address this server currently advertises for itself.
                publicUrl = settingsNow.PublicUrl,
                trustedProxies = running.TrustedProxies,
                current = new
                {
                    remoteIp = peer is null
                        ? null : (peer.IsIPv4MappedToIPv6 ? peer.MapToIPv4() : peer).ToString(),
                    route = route.Name,
                    proxy = route.ProxyAddress,
                    host = http.Request.Host.ToString(),
                    candidateUrl = route.Home && route.ViaProxy && settings.DirectAtHome
                        ? urls.FirstOrDefault() : null
                },
                // Devices seen in the last fifteen minutes and how they reached the server.
                recent = recent
                    .Where(r => devices.Any(d => d.Id == r.Item1))
                    .Select(r =>
                    {
                        // First always finds a match here, because the Where above kept only ids
                        // that are present in devices.
                        var d = devices.First(x => x.Id == r.Item1);
                        return new
                        {
                            deviceName = d.Name,
                            platform = d.Platform,
                            client = r.Item2.ClientAddress,
                            route = r.Item2.Route,
                            host = r.Item2.Host,
                            at = r.Item2.SeenAtUtc,
                        };
                    }),
            });
        });

        admin.MapPut("/settings/home-network", async (
            HomeNetworkDto req, SettingsService s, CancellationToken ct) =>
        {
            // Entries are trimmed and blanks are removed, so an empty list is valid.
            var networks = req.InternalNetworks
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            Infrastructure.HomeNetwork.Parse(networks, out var invalid);
            // Only the first invalid entry is returned in the response.
            if (invalid.Count > 0)
                return Results.BadRequest(new { error = "invalid_network", value = invalid[0] });

            var urls = new List<string>();
            foreach (var raw in req.InternalUrls.Select(x => x.Trim()).Where(x => x.Length > 0))
            {
                // NormalizeUrl returns null for a URL it cannot use. The response then echoes the
                // trimmed input.
                var normalized = Infrastructure.HomeNetwork.NormalizeUrl(raw);
                if (normalized is null)
                    return Results.BadRequest(new { error = "invalid_internal_url", value = raw });
                urls.Add(normalized);
            }

            var settings = new Infrastructure.HomeNetworkSettings
            {
                DirectAtHome = req.DirectAtHome,
                InternalNetworks = networks,
                InternalUrls = urls.Distinct().ToList(),
            };
            // The settings are saved before they are applied, so the running values never get
            // ahead of the stored ones.
            await s.SaveAsync(settings, ct);
            // What is saved must be what is judged, without waiting on a
            // restart or on this host asking its own address.
            Infrastructure.HomeNetwork.Configure(settings);
            return Results.NoContent();
        });

        // Restart the server from the browser
        admin.MapPost("/server/restart", (Infrastructure.ServerRestarter restarter) =>
        {
            // The route answers 202 Accepted right after asking for the restart.
            restarter.Restart();
            return Results.Accepted();
        });
    }

    /// <summary>
    /// If ListenAddresses is omitted, it arrives as null and is treated as an empty list.
    /// EnableIpv6 defaults to true.
    /// </summary>
    public sealed record NetworkSettingsDto(
        int Port, List<string> TrustedProxies,
        List<string>? ListenAddresses = null, bool EnableIpv6 = true);

    /// <summary>
    /// The lists are trimmed, filtered and validated by the home-network PUT before they are
    /// stored.
    /// </summary>
    public sealed record HomeNetworkDto(
        bool DirectAtHome, List<string> InternalNetworks, List<string> InternalUrls);
}
