/*
 * Serves client apps their connection settings, release catalogue, update checks and installer
 * downloads under /api/clients, plus admin routes to read and save client settings and view
 * releases. Every handler reads settings fresh from SettingsService, then asks
 * ClientReleaseService for the package list and narrows it with PickLatest to one channel and,
 * where needed, one normalized platform name. The file and checksum downloads share ResolveAsync,
 * which returns either a package or a ready-made error result, so both routes apply the same
 * access, platform and channel rules. If the release list cannot be fetched, the client routes
 * answer 503; if a file or checksum cannot be fetched, they answer 502.
 */
using Marquee.Server.Infrastructure;
using Marquee.Server.Jellyfin;
using Marquee.Server.Settings;
using Marquee.Server.Updates;

namespace Marquee.Server.Clients;

using System.Net.Http;
using System.Security.Claims;

/// <summary>
/// Client distribution: version info, the catalogue of release assets and
/// the streamed download itself.
/// </summary>
public static class ClientEndpoints
{
    /// <summary>
    /// Registers the client routes on one group, so every path below is relative to /api/clients.
    /// </summary>
    public static void MapClientEndpoints(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api/clients");

        // Only signed-in clients get this full picture, including home-network addresses and
        // stream caps.
        api.MapGet("/config", async (SettingsService settings, ClaimsPrincipal principal,
                                     ListenPlan plan, ServerConfig running, CancellationToken ct) =>
        {
            var clients = await settings.GetAsync<ClientSettings>(ct);
            var general = await settings.GetAsync<GeneralSettings>(ct);
            var home = await settings.GetAsync<HomeNetworkSettings>(ct);
            var id = await JellyfinEndpoints.ServerIdAsync(settings, ct);

            return Results.Ok(new
            {
                serverId      = id,
                serverName    = general.ServerName,
                serverVersion = AppVersion.Current,
                publicUrl     = general.PublicUrl,
                directAtHome  = home.DirectAtHome,
                homeUrls      = home.DirectAtHome
                                    ? HomeNetwork.EffectiveUrls(home, plan, running.Port)
                                    : new List<string>(),
                homeNetworks  = HomeNetwork.Networks.Select(n => n.ToString()),
                maxHeight     = clients.MaxHeight,
                maxBitrate    = clients.MaxBitrateMbps,
                quality       = clients.DefaultQuality,
                policy        = clients.ConnectionPolicy,
                defaultChannel = clients.DefaultChannel,
                lockChannel    = clients.LockChannel,
                quickConnect  = clients.QuickConnect,
                heartbeat     = 60
            });
        }).RequireAuthorization();

        // No secrets in this response: it has to be readable before password
        // login and Quick Connect have entered their codes.
        api.MapGet("/bootstrap", async (SettingsService settings, CancellationToken ct) =>
        {
            var clients = await settings.GetAsync<ClientSettings>(ct);
            var general = await settings.GetAsync<GeneralSettings>(ct);

            return Results.Ok(new
            {
                serverName  = general.ServerName,
                version     = AppVersion.Current,
                quickConnect = clients.QuickConnect,
                policy      = clients.ConnectionPolicy,
                publicDownloads = clients.PublicDownloads,
                publicUrl   = general.PublicUrl
            });
        });

        // Public only while downloads are.
        api.MapGet("/releases", async (string? channel, HttpContext http, SettingsService settings,
                                       ClientReleaseService releases, CancellationToken ct) =>
        {
            var clients = await settings.GetAsync<ClientSettings>(ct);
            // The check uses != true so that a missing identity counts as signed out, the same as
            // an unauthenticated one.
            if (!clients.PublicDownloads && http.User.Identity?.IsAuthenticated != true)
                return Results.Unauthorized();

            // An absent or unrecognised channel falls back to the admin default rather than
            // failing the request.
            var ch = ParseChannel(channel) ?? clients.DefaultChannel;
            try
            {
                // The download URLs below carry the chosen channel, so a later download resolves
                // the same channel's asset that this list showed.
                var list = ClientReleaseService.PickLatest(await releases.GetPackagesAsync(false, ct), ch);
                return Results.Ok(new
                {
                    channel = ch,
                    platforms = list.Select(p => new
                    {
                        platform = p.Platform,
                        version = p.Version,
                        preRelease = p.PreRelease,
                        publishedAt = p.PublishedAtUtc,
                        notes = p.Notes,
                        fileName = p.FileName,
                        size = p.Size,
                        downloadUrl = $"/api/clients/download/{p.Platform}?channel={ch}",
                        sha256Url   = $"/api/clients/download/{p.Platform}/sha256?channel={ch}"
                    })
                });
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // A timeout or failed fetch of the release list becomes a 503 with a fixed error
                // code instead of an unhandled exception.
                return Results.Json(new { error = "releases_unavailable" }, statusCode: 503);
            }
        });

        // Apps on the admin's configured channel: what to fetch, and whether
        // the running version is out of date. A client's own choice never
        // changes what it is sent while the channel is locked.
        api.MapGet("/update", async (string? platform, string? channel, string? current,
                                     SettingsService settings, ClientReleaseService releases,
                                     CancellationToken ct) =>
        {
            var clients = await settings.GetAsync<ClientSettings>(ct);
            // While the channel is locked, the query value is ignored entirely, even when it names
            // a valid channel.
            var ch = clients.LockChannel
                ? clients.DefaultChannel
                : ParseChannel(channel) ?? clients.DefaultChannel;

            var key = NormalizePlatform(platform);
            // An unknown platform is a 400 here, whereas ResolveAsync answers 404 for the same
            // input.
            if (key is null) return Results.BadRequest(new { error = "unknown_platform" });

            try
            {
                var all = await releases.GetPackagesAsync(false, ct);
                var latest = ClientReleaseService.PickLatest(all, ch)
                              .FirstOrDefault(p => p.Platform == key);

                // The parse result is ignored: if current is missing or unparsable, have holds
                // whatever TryParse leaves and is still compared below.
                SemVer.TryParse(current ?? "", out var have);
                // updateAvailable is true only when a latest package exists, its version parses
                // and it is strictly greater than the running one.
                var newer = latest is not null && SemVer.TryParse(latest.Version, out var got)
                            ? got > have : false;
                // The configured channel replaces what was running; an older
                // build counts as an update the same as a newer one.
                var changed = latest is not null && !newer
                           && current is not null && latest.Version != have.ToString();

                return Results.Ok(new
                {
                    channel       = ch,
                    locked        = clients.LockChannel,
                    current,
                    latest        = latest?.Version,
                    updateAvailable = newer,
                    changedVersion  = changed,
                    notes         = latest?.Notes,
                    size          = latest?.Size,
                    downloadUrl   = latest is null ? null : $"/api/clients/download/{key}?channel={ch}",
                    sha256Url     = latest is null ? null : $"/api/clients/download/{key}/sha256?channel={ch}"
                });
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return Results.Json(new { error = "releases_unavailable" }, statusCode: 503);
            }
        }).RequireAuthorization();

        api.MapGet("/download/{platform}", async (string platform, string? channel,
                                                   HttpContext http, SettingsService settings,
                                                   ClientReleaseService releases, CancellationToken ct) =>
        {
            // Every path in ResolveAsync that returns a null package also returns a non-null
            // failure, so the forgiving operator holds.
            var (package, failure) = await ResolveAsync(platform, channel, http, settings, releases, ct);
            if (package is null) return failure!;

            try
            {
                var file = await releases.GetFileAsync(package, ct);
                // Platforms with no specific type, such as windows, are sent as generic binary
                // data.
                var mime = package.Platform switch
                {
                    "android" => "application/vnd.android.package-archive",
                    "macos" or "kodi" => "application/zip",
                    "linux" => "application/gzip",
                    _ => "application/octet-stream"
                };
                // Range processing lets a client resume an interrupted download or fetch only part
                // of the file.
                return Results.File(file, mime, package.FileName, enableRangeProcessing: true);
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidDataException)
            {
                return Results.Json(new { error = "download_failed" }, statusCode: 502);
            }
        });

        // The one that matters for the updater: a binary should never be
        // replaced without something verifying it.
        api.MapGet("/download/{platform}/sha256", async (string platform, string? channel,
                                                          HttpContext http, SettingsService settings,
                                                          ClientReleaseService releases, CancellationToken ct) =>
        {
            var (package, failure) = await ResolveAsync(platform, channel, http, settings, releases, ct);
            if (package is null) return failure!;

            try
            {
                var hash = await releases.GetChecksumAsync(package, ct);
                // The line has the hash, two spaces, the file name and a newline, which is the
                // layout the sha256sum tool reads and writes.
                return Results.Text($"{hash}  {package.FileName}\n");
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidDataException)
            {
                return Results.Json(new { error = "download_failed" }, statusCode: 502);
            }
        });
    }

    /// <summary>
    /// Admin routes hang off the group the caller passes in, so their full paths and access rules
    /// come from that group.
    /// </summary>
    public static void MapClientAdminEndpoints(this RouteGroupBuilder admin)
    {
        // Returns the stored settings object as it is, with no reshaping.
        admin.MapGet("/clients/settings", (SettingsService s, CancellationToken ct)
            => s.GetAsync<ClientSettings>(ct));

        admin.MapPut("/clients/settings", async (ClientSettings body, SettingsService s, CancellationToken ct) =>
        {
            // Validate returns an error message or null, and nothing is saved unless it returned
            // null.
            var error = ClientSettings.Validate(body);
            if (error is not null) return Results.BadRequest(new { error });

            await s.SaveAsync(body, ct);
            // The body is echoed back as it was saved.
            return Results.Ok(body);
        });

        // What the download buttons serve on each channel, for the admin's
        // reference.
        admin.MapGet("/clients/releases", async (ClientReleaseService releases, CancellationToken ct) =>
        {
            try
            {
                // Passes true where the client routes pass false, then shows both channels side by
                // side from the one list.
                var packages = await releases.GetPackagesAsync(true, ct);
                return Results.Ok(new
                {
                    production = ClientReleaseService.PickLatest(packages, UpdateChannel.Stable),
                    test = ClientReleaseService.PickLatest(packages, UpdateChannel.Test),
                    error = (string?)null
                });
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // A failed fetch still answers 200, with empty lists and the exception message, so
                // the admin view can display the error.
                return Results.Ok(new
                {
                    production = Array.Empty<ClientPackage>(),
                    test = Array.Empty<ClientPackage>(),
                    error = ex.Message
                });
            }
        });
    }

    /// <summary>
    /// Resolves platform + channel (query, else the configured default) to an
    /// asset, or a ready-made result for the request. Downloads honour
    /// public_downloads.
    /// </summary>
    private static async Task<(ClientPackage? Package, IResult? Failure)> ResolveAsync(
        string platform, string? channel, HttpContext http,
        SettingsService settings, ClientReleaseService releases, CancellationToken ct)
    {
        // Access is checked before the platform, so an unauthenticated request gets 401 even when
        // the platform is invalid.
        var clients = await settings.GetAsync<ClientSettings>(ct);
        if (!clients.PublicDownloads && http.User.Identity?.IsAuthenticated != true)
            return (null, Results.Unauthorized());

        var key = NormalizePlatform(platform);
        if (key is null) return (null, Results.NotFound());

        try
        {
            var ch = ParseChannel(channel) ?? clients.DefaultChannel;
            var list = await releases.GetPackagesAsync(false, ct);
            var package = ClientReleaseService.PickLatest(list, ch).FirstOrDefault(p => p.Platform == key);

            // A known platform with no asset on the chosen channel gets a 404 carrying no_release,
            // which is distinct from the bare 404 for an unknown platform.
            return package is null
                ? (null, Results.NotFound(new { error = "no_release" }))
                : (package, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (null, Results.Json(new { error = "releases_unavailable" }, statusCode: 503));
        }
    }

    /// <summary>
    /// Matching is case-insensitive; a numeric string parses but is rejected by IsDefined unless it
    /// names a member, and null or empty input yields null.
    /// </summary>
    internal static UpdateChannel? ParseChannel(string? value)
        => Enum.TryParse<UpdateChannel>(value, true, out var c) && Enum.IsDefined(c) ? c : null;

    /// <summary>
    /// Input is lowercased first, so "OSX" becomes "osx" and maps to "macos"; null input passes
    /// through ?. and falls to the default arm, returning null.
    /// </summary>
    internal static string? NormalizePlatform(string? platform)
        => platform?.ToLowerInvariant() switch
        {
            "windows" => "windows",
            "macos" or "mac" or "osx" => "macos",
            "linux" => "linux",
            "kodi" => "kodi",
            "android" or "androidtv" or "android-tv" => "android",
            _ => null
        };
}
