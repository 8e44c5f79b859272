/*
 * Exposes a Jellyfin-compatible HTTP API under /jellyfin and maps Jellyfin's requests onto this
 * server's users, devices, libraries and settings. A group-wide filter checks the module switch on
 * every request before anything else runs. Public routes such as server info, ping and login sit
 * directly on the group, and everything else sits in an authorized sub-group. Login checks the
 * connection policy, the lockout and the password, then creates a device with a token. The server
 * id is cached in one static field and shared by every route that reports it.
 */
using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Clients;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Jellyfin;

public static class JellyfinEndpoints
{
    /// <summary>
    /// Process-wide cache for the server id. Once it is set, the stored settings are not read
    /// again, so a change to the stored id is not seen until the process restarts.
    /// </summary>
    private static Guid? _serverId;

    public static async Task<Guid> ServerIdAsync(SettingsService settings, CancellationToken ct)
    {
        // Fast path: after the first call every route gets the same id without touching settings.
        if (_serverId is { } cached)
            return cached;
        var s = await settings.GetAsync<JellyfinApiSettings>(ct);
        // The settings just read are written back before the id is cached, so the id handed out to
        // clients is the one that is stored.
        await settings.SaveAsync(s, ct);
        _serverId = s.ServerId;
        return s.ServerId;
    }

    public static void MapJellyfinEndpoints(this IEndpointRouteBuilder app)
    {
        var jf = app.MapGroup("/jellyfin");

        // The whole surface follows the *Jellyfin API* module switch, decided per request: consent
        // required, otherwise the incoming call 404s. Installing a third-party app and granting it
        // this is a different decision from NO-Flix being on — the two should never be coupled.
        jf.AddEndpointFilter(async (ctx, next) =>
        {
            // ModuleSettings is read on every request rather than once at startup, so switching
            // the module off takes effect at once. The filter sits on the outer group, so it also
            // covers the nested groups and the catch-all route.
            var m = await ctx.HttpContext.RequestServices.GetRequiredService<SettingsService>()
                .GetAsync<ModuleSettings>(ctx.HttpContext.RequestAborted);
            return m.JellyfinApi ? await next(ctx) : Results.NotFound();
        });

        MapPublic(jf);

        // An empty-prefix sub-group carries the authorization requirement. The routes in MapPublic
        // are registered on the outer group so that they stay reachable without a token.
        var api = jf.MapGroup("").RequireAuthorization();
        MapUsers(api);
        MapBrowse(api);
        JellyfinPlayback.Map(api);
        MapStubs(api);
        // Anything not mapped above is logged and answered with 404.
        jf.Map("/{**rest}", async (HttpContext http, ILoggerFactory logs) =>
        {
            // The catch-all is on the outer group, not the authorized one. Unmapped paths
            // therefore get a logged, bodiless 404 whether or not the caller is signed in. The
            // specific routes above take precedence over the {**rest} pattern.
            logs.CreateLogger("Marquee.Server.Jellyfin").LogInformation(
                "Jellyfin API: not supported {Method} {Path}", http.Request.Method, http.Request.Path);
            http.Response.StatusCode = StatusCodes.Status404NotFound;
            await Task.CompletedTask;
        });
    }

    /// <summary>
    /// LocalAddress is built from the scheme and host of the incoming request, so it reflects
    /// whatever address the client used to reach the server.
    /// </summary>
    internal static object PublicInfo(HttpContext http, string name, Guid serverId) => new
    {
        LocalAddress = $"{http.Request.Scheme}://{http.Request.Host}/jellyfin",
        ServerName = name,
        Version = "10.10.3",
        ProductName = "Jellyfin Server",
        OperatingSystem = "",
        Id = JellyfinDtos.Id(serverId),
        StartupWizardCompleted = true
    };

    private static void MapPublic(RouteGroupBuilder root)
    {
        // Unauthenticated by design: this is the very first call a client makes, before it can hold a
        // token.
        root.MapGet("/System/Info/Public", async (HttpContext http, SettingsService settings, CancellationToken ct) =>
        {
            // The server name comes from the general settings, and the id comes from the shared
            // cache.
            var g = await settings.GetAsync<GeneralSettings>(ct);
            var id = await ServerIdAsync(settings, ct);
            return JellyfinDtos.Ok(PublicInfo(http, g.ServerName, id));
        });

        root.MapMethods("/System/Ping", ["GET", "POST"], () => JellyfinDtos.Ok("Jellyfin Server"));

        // The branding endpoints power Jellyfin Web's splash screen. Empty disclaimer + stylesheet so
        // nothing extra is rendered/downloaded over the Jellyfin API path.
        root.MapGet("/Branding/Configuration", () => JellyfinDtos.Ok(new { LoginDisclaimer = "", CustomCss = "", SplashscreenEnabled = false }));
        root.MapGet("/Branding/Css", () => Results.Text("", "text/css"));
        root.MapGet("/Branding/Css.css", () => Results.Text("", "text/css"));
        // An empty public user list means there are no accounts to pick from on the login screen,
        // so the user must type a name.
        root.MapGet("/Users/Public", () => JellyfinDtos.Ok(Array.Empty<object>()));
        root.MapGet("/QuickConnect/Enabled", () => JellyfinDtos.Ok(false));

        // The root of the /jellyfin group redirects to the site root.
        root.MapGet("/", () => Results.Redirect("/"));

        // The rate limiter policy named "auth" also applies to this route. The checks run in a
        // fixed order: connection policy, then lockout, then password. A blocked or locked-out
        // caller never reaches the password check.
        root.MapPost("/Users/AuthenticateByName", async (AuthenticateRequest req, MarqueeDb db,
            SettingsService settings, HttpContext http, CancellationToken ct) =>
        {
            var policy = (await settings.GetAsync<ClientSettings>(ct)).ConnectionPolicy;
            // A connection that the configured policy refuses gets a 403 before any account is
            // looked at.
            if (!DeviceAuthHandler.IsConnectionAllowed(http, policy))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            // While the account is locked, the answer is 429 and the password is never tested.
            if (await SecurityGuard.LockedMinutesAsync(db, settings, http, req.Username, ct) is { } wait)
                return Results.StatusCode(StatusCodes.Status429TooManyRequests);

            // A missing username becomes "". The password is taken from Pw first, then from
            // Password, and becomes "" if both are null.
            var (user, error) = await DeviceEndpoints.CheckPasswordAsync(db, req.Username ?? "", req.Pw ?? req.Password ?? "", ct);
            if (user is null)
            {
                // Failed attempts are logged with the app's name, platform and version as read
                // from the request's client info. The platform falls back to Other.
                var deviceInfo = DeviceInfoFor(JellyfinAuthHandler.Read(http.Request));
                await LoginLog.FailedAsync(db, http, req.Username, error, "jellyfin",
                    LoginLog.AppClient(deviceInfo.Platform ?? ClientPlatform.Other, deviceInfo.AppVersion, "jellyfin"), deviceInfo.Name, ct);
                // A disabled account gets 403, and every other failure (for example a wrong
                // password) gets 401.
                return Results.StatusCode(error == "account_disabled"
                    ? StatusCodes.Status403Forbidden : StatusCodes.Status401Unauthorized);
            }

            var client = JellyfinAuthHandler.Read(http.Request);
            // This is set on the user before the device is created, so the User block in the
            // response already carries this login's time.
            user.LastLoginAtUtc = DateTime.UtcNow;

            // The device row and its token come from the shared device code, with the source
            // tagged "jellyfin". The token is sent back as AccessToken.
            var (device, token) = await DeviceEndpoints.CreateDeviceAsync(
                db, user, DeviceInfoFor(client), "jellyfin", http, ct);
            var serverId = await ServerIdAsync(settings, ct);

            return JellyfinDtos.Ok(new
            {
                User = User(user, serverId),
                SessionInfo = Session(user, device, client, serverId),
                AccessToken = token,
                ServerId = JellyfinDtos.Id(serverId),
            });
        }).RequireRateLimiting("auth");
    }

    /// <summary>
    /// Turns a Jellyfin client header into device info. The label joins the non-blank parts, so
    /// Client "Web" and Device "Phone" give "Web · Phone". When both are blank, the label falls
    /// back to "Jellyfin app".
    /// </summary>
    internal static DeviceEndpoints.DeviceInfo DeviceInfoFor(JellyfinClientInfo client)
    {
        var name = string.Join(" · ", new[] { client.Client, client.Device }.Where(x => !string.IsNullOrWhiteSpace(x)));
        string? device = null;
        // The label alone is too easy to fake and too prone to colliding; mix in the application's
        // own device id, which Jellyfin clients set once and keep.
        if (client.DeviceId is { Length: > 0 } id)
            device = "jf-" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(id)))[..40];
        return new(name.Length > 0 ? name : "Jellyfin app", ClientPlatform.Other, client.Version, device);
    }

    /// <summary>
    /// Builds a Jellyfin user object. Only the name, ids, login time, admin flag and disabled flag
    /// come from the user row; every other field is fixed.
    /// </summary>
    internal static object User(Data.User user, Guid serverId) => new
    {
        Name = user.Username,
        ServerId = JellyfinDtos.Id(serverId),
        Id = JellyfinDtos.Id(user.Id),
        HasPassword = true,
        HasConfiguredPassword = true,
        HasConfiguredEasyPassword = false,
        EnableAutoLogin = false,
        LastLoginDate = user.LastLoginAtUtc,
        LastActivityDate = user.LastLoginAtUtc,
        Configuration = new
        {
            PlayDefaultAudioTrack = true,
            SubtitleLanguagePreference = "",
            DisplayMissingEpisodes = false,
            GroupedFolders = Array.Empty<string>(),
            SubtitleMode = "Default",
            DisplayCollectionsView = false,
            EnableLocalPassword = false,
            OrderedViews = Array.Empty<string>(),
            LatestItemsExcludes = Array.Empty<string>(),
            MyMediaExcludes = Array.Empty<string>(),
            HidePlayedInLatest = true,
            RememberAudioSelections = true,
            RememberSubtitleSelections = true,
            EnableNextEpisodeAutoPlay = true
        },
        Policy = new
        {
            IsAdministrator = user.Role == UserRole.Admin,
            IsHidden = true,
            IsDisabled = user.Disabled,
            EnableUserPreferenceAccess = true,
            EnableRemoteControlOfOtherUsers = false,
            EnableSharedDeviceControl = false,
            EnableRemoteAccess = true,
            EnableLiveTvManagement = false,
            EnableLiveTvAccess = false,
            EnableMediaPlayback = true,
            EnableAudioPlaybackTranscoding = true,
            EnableVideoPlaybackTranscoding = true,
            EnablePlaybackRemuxing = true,
            ForceRemoteSourceTranscoding = false,
            EnableContentDownloading = true,
            EnableContentDeletion = false,
            EnableSyncTranscoding = false,
            EnableAllDevices = true,
            EnableAllChannels = false,
            EnableAllFolders = true,
            EnablePublicSharing = false,
            InvalidLoginAttemptCount = 0,
            LoginAttemptsBeforeLockout = -1,
            MaxActiveSessions = 0,
            RemoteClientBitrateLimit = 0,
            AuthenticationProviderId = "Jellyfin.Server.Implementations.Users.DefaultAuthenticationProvider",
            PasswordResetProviderId = "Jellyfin.Server.Implementations.Users.DefaultPasswordResetProvider",
            SyncPlayAccess = "None"
        }
    };

    /// <summary>
    /// Builds the session returned at login. The device name falls back to the stored device name,
    /// and the device id falls back to the device row's id, when the client sent none.
    /// </summary>
    private static object Session(Data.User user, Device device, JellyfinClientInfo client, Guid serverId) => new
    {
        Id = JellyfinDtos.Id(device.Id),
        UserId = JellyfinDtos.Id(user.Id),
        UserName = user.Username,
        Client = client.Client ?? "",
        DeviceName = client.Device ?? device.Name,
        DeviceId = client.DeviceId ?? JellyfinDtos.Id(device.Id),
        ApplicationVersion = client.Version ?? "",
        ServerId = JellyfinDtos.Id(serverId),
        LastActivityDate = DateTime.UtcNow,
        IsActive = true,
        SupportsMediaControl = false,
        SupportsRemoteControl = false,
        PlayableMediaTypes = new[] { "Audio", "Video" },
        SupportedCommands = Array.Empty<string>(),
        AdditionalUsers = Array.Empty<object>(),
        NowPlayingQueue = Array.Empty<object>(),
        HasCustomDeviceName = false
    };

    private static void MapUsers(RouteGroupBuilder api)
    {
        api.MapGet("/System/Info", async (HttpContext http, SettingsService settings, CancellationToken ct) =>
        {
            // The same fields as PublicInfo, plus extra fields that are only given to signed-in
            // callers. WebSocketPortNumber is the local port this request arrived on.
            var id = await ServerIdAsync(settings, ct);
            var g = await settings.GetAsync<GeneralSettings>(ct);
            return JellyfinDtos.Ok(new
            {
                LocalAddress = $"{http.Request.Scheme}://{http.Request.Host}/jellyfin",
                ServerName = g.ServerName,
                Version = "10.10.3",
                ProductName = "Jellyfin Server",
                OperatingSystem = "",
                Id = JellyfinDtos.Id(id),
                StartupWizardCompleted = true,
                PackageName = "",
                OperatingSystemDisplayName = "NO-Flix",
                HasPendingRestart = false,
                IsShuttingDown = false,
                SupportsLibraryMonitor = true,
                WebSocketPortNumber = http.Connection.LocalPort,
                CompletedInstallations = Array.Empty<object>(),
                CanSelfRestart = false,
                CanLaunchWebBrowser = false,
                HasUpdateAvailable = false,
                ProgramDataPath = "",
                CastReceiverApplications = Array.Empty<object>()
            });
        });

        // Tells the client whether it is talking to the server from the local network.
        api.MapGet("/System/Endpoint", (HttpContext http) =>
        {
            var ip = http.Connection.RemoteIpAddress;
            var local = ip is not null && NetworkAddress.IsLocal(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip);
            return JellyfinDtos.Ok(new { IsLocal = local, IsInNetwork = local });
        });

        api.MapGet("/Users/Me", GetUser);

        api.MapGet("/Users/{userId:guid}", async (Guid userId, ClaimsPrincipal principal, MarqueeDb db,
            SettingsService settings, CancellationToken ct) =>
        {
            // A non-admin asking for another user's id gets the same 404 as an unknown id, so the
            // answer does not reveal whether that account exists.
            if (userId != principal.UserId() && !principal.IsInRole("Admin"))
                return Results.NotFound();
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct);
            return user is null ? Results.NotFound() : JellyfinDtos.Ok(User(user, await ServerIdAsync(settings, ct)));
        });

        // Listing users is an admin tool; returning it to everyone would hand out the roster, so
        // anyone else only sees themselves.
        api.MapGet("/Users", async (ClaimsPrincipal principal, MarqueeDb db,
            SettingsService settings, CancellationToken ct) =>
        {
            var serverId = await ServerIdAsync(settings, ct);
            // Admins get all enabled users whose LinkedServerId is null, ordered by name. Anyone
            // else gets a list holding only their own row, or an empty list if that row is gone.
            var users = principal.IsInRole("Admin")
                ? await db.Users.AsNoTracking()
                    .Where(u => !u.Disabled && u.LinkedServerId == null)
                    .OrderBy(u => u.Username).ToListAsync(ct)
                : await db.Users.AsNoTracking()
                    .Where(u => u.Id == principal.UserId()).ToListAsync(ct);
            return JellyfinDtos.Ok(users.Select(u => User(u, serverId)));
        });

        // User configuration posts are accepted with 204 and nothing is stored.
        api.MapPost("/Users/Configuration", () => Results.NoContent());
        api.MapPost("/Users/{userId:guid}/Configuration", () => Results.NoContent());
        api.MapPost("/Sessions/Logout", async (ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            // Logging out deletes the device row behind the caller's token directly in the
            // database. A principal without a device id is answered 204 with nothing deleted.
            if (principal.DeviceId() is { } device)
                await db.Devices.Where(d => d.Id == device).ExecuteDeleteAsync(ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Shared handler for /Users/Me. The user is looked up from the caller's claims, and the answer
    /// is 404 if the row no longer exists.
    /// </summary>
    internal static async Task<IResult> GetUser(ClaimsPrincipal principal, MarqueeDb db,
        SettingsService settings, CancellationToken ct)
    {
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == principal.UserId(), ct);
        return user is null ? Results.NotFound() : JellyfinDtos.Ok(User(user, await ServerIdAsync(settings, ct)));
    }

    private static void MapBrowse(RouteGroupBuilder api)
    {
        // Libraries as views; only the user's own access decides which are there.
        api.MapGet("/UserViews", Views);
        // The userId in the path is never bound; the views always come from the caller's own
        // access.
        api.MapGet("/Users/{userId}/Views", Views);
        // /Library/MediaFolders asks the same question ("which libraries does this server have?"),
        // so it is answered by Views() too.
        api.MapGet("/Library/MediaFolders", Views);

        api.MapGet("/Users/{userId}/GroupingOptions", () => JellyfinDtos.Ok(Array.Empty<object>()));
        api.MapGet("/UserViews/GroupingOptions", () => JellyfinDtos.Ok(Array.Empty<object>()));

        // Each item route is mapped both with and without /Users/{userId}, and both forms go to
        // the same handler.
        api.MapGet("/Items", JellyfinItems.Query);
        api.MapGet("/Users/{userId}/Items", JellyfinItems.Query);
        api.MapGet("/Items/{id:guid}", JellyfinItems.Single);
        api.MapGet("/Users/{userId}/Items/{id:guid}", JellyfinItems.Single);
        api.MapGet("/UserItems/Resume", JellyfinItems.Resume);
        api.MapGet("/Users/{userId}/Items/Resume", JellyfinItems.Resume);
        api.MapGet("/Items/Latest", JellyfinItems.Latest);
        api.MapGet("/Users/{userId}/Items/Latest", JellyfinItems.Latest);
        api.MapGet("/Shows/NextUp", JellyfinItems.NextUp);
        api.MapGet("/Shows/{id:guid}/Seasons", JellyfinItems.Seasons);
        api.MapGet("/Shows/{id:guid}/Episodes", JellyfinItems.Episodes);
        api.MapGet("/Items/{id:guid}/Similar", JellyfinItems.Similar);
        api.MapGet("/Shows/{id:guid}/Similar", JellyfinItems.Similar);
        api.MapGet("/Movies/{id:guid}/Similar", JellyfinItems.Similar);
        api.MapGet("/Search/Hints", JellyfinItems.SearchHints);
        api.MapGet("/Genres", JellyfinItems.Genres);
        api.MapGet("/Items/{id:guid}/Ancestors", JellyfinItems.Ancestors);
        // Both filter routes Jellyfin itself uses get the same answer.
        api.MapGet("/Items/Filters", JellyfinItems.Filters);
        api.MapGet("/Items/Filters2", JellyfinItems.Filters);
        // Intros, trailers, special features and theme media always come back empty. Paged routes
        // get an empty page, and list routes get an empty array.
        api.MapGet("/Items/{id:guid}/Intros", () => JellyfinDtos.Ok(JellyfinDtos.Page(Array.Empty<object>(), 0, 0)));
        api.MapGet("/Users/{userId}/Items/{id:guid}/Intros", () => JellyfinDtos.Ok(JellyfinDtos.Page(Array.Empty<object>(), 0, 0)));
        api.MapGet("/Items/{id:guid}/LocalTrailers", () => JellyfinDtos.Ok(Array.Empty<object>()));
        api.MapGet("/Users/{userId}/Items/{id:guid}/LocalTrailers", () => JellyfinDtos.Ok(Array.Empty<object>()));
        api.MapGet("/Items/{id:guid}/SpecialFeatures", () => JellyfinDtos.Ok(Array.Empty<object>()));
        api.MapGet("/Users/{userId}/Items/{id:guid}/SpecialFeatures", () => JellyfinDtos.Ok(Array.Empty<object>()));
        api.MapGet("/Items/{id:guid}/ThemeMedia", () => JellyfinDtos.Ok(new { ThemeVideosResult = JellyfinDtos.Page(Array.Empty<object>(), 0, 0),
            ThemeSongsResult = JellyfinDtos.Page(Array.Empty<object>(), 0, 0), SoundtrackSongsResult = JellyfinDtos.Page(Array.Empty<object>(), 0, 0) }));
        api.MapGet("/Items/{id:guid}/ThemeSongs", () => JellyfinDtos.Ok(JellyfinDtos.Page(Array.Empty<object>(), 0, 0)));
        api.MapGet("/Items/{id:guid}/ThemeVideos", () => JellyfinDtos.Ok(JellyfinDtos.Page(Array.Empty<object>(), 0, 0)));

        // Artwork only: <img> carries no Authorization header, so these are open.
        var open = api.MapGroup("").AllowAnonymous();
        open.MapGet("/Items/{id:guid}/Images/{type}", JellyfinItems.Image);
        open.MapGet("/Items/{id:guid}/Images/{type}/{index:int}", JellyfinItems.Image);

        // Favourites and played state, under both the route with the user in the path and the one
        // without it.
        api.MapPost("/Users/{userId}/FavoriteItems/{id:guid}", (Guid id, ClaimsPrincipal p, MarqueeDb db, CancellationToken ct)
            => JellyfinItems.SetFavorite(id, true, p, db, ct));
        api.MapDelete("/Users/{userId}/FavoriteItems/{id:guid}", (Guid id, ClaimsPrincipal p, MarqueeDb db, CancellationToken ct)
            => JellyfinItems.SetFavorite(id, false, p, db, ct));
        api.MapPost("/UserFavoriteItems/{id:guid}", (Guid id, ClaimsPrincipal p, MarqueeDb db, CancellationToken ct)
            => JellyfinItems.SetFavorite(id, true, p, db, ct));
        api.MapDelete("/UserFavoriteItems/{id:guid}", (Guid id, ClaimsPrincipal p, MarqueeDb db, CancellationToken ct)
            => JellyfinItems.SetFavorite(id, false, p, db, ct));

        // Played state follows the same pattern: POST marks the item as played and DELETE clears
        // it, for the caller rather than for the user in the path.
        api.MapPost("/Users/{userId}/PlayedItems/{id:guid}", (Guid id, ClaimsPrincipal p, MarqueeDb db, CancellationToken ct)
            => JellyfinItems.SetPlayed(id, true, p, db, ct));
        api.MapDelete("/Users/{userId}/PlayedItems/{id:guid}", (Guid id, ClaimsPrincipal p, MarqueeDb db, CancellationToken ct)
            => JellyfinItems.SetPlayed(id, false, p, db, ct));
        api.MapPost("/UserPlayedItems/{id:guid}", (Guid id, ClaimsPrincipal p, MarqueeDb db, CancellationToken ct)
            => JellyfinItems.SetPlayed(id, true, p, db, ct));
        api.MapDelete("/UserPlayedItems/{id:guid}", (Guid id, ClaimsPrincipal p, MarqueeDb db, CancellationToken ct)
            => JellyfinItems.SetPlayed(id, false, p, db, ct));
    }

    /// <summary>
    /// Libraries are ordered by SortOrder, then by Name. They are filtered by the caller's library
    /// access, and each one is paired with its count of age-allowed items.
    /// </summary>
    private static async Task<IResult> Views(ClaimsPrincipal principal, MarqueeDb db,
        SettingsService settings, CancellationToken ct)
    {
        var access = principal.Access();
        var serverId = await ServerIdAsync(settings, ct);
        var libraries = await db.Libraries.AsNoTracking().OrderBy(l => l.SortOrder).ThenBy(l => l.Name).ToListAsync(ct);

        // A library's age rating is carried by its items, not by the library itself — a group whose
        // ceiling is U must not count an adult library's items merely because the library row exists.
        var counts = (await Media.AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, access)
                .Where(i => i.Type == ItemType.Movie || i.Type == ItemType.Show || i.Type == ItemType.MusicVideo
                         || (i.Type == ItemType.Album && i.ParentId == null) || i.Type == ItemType.MusicAlbum)
                .GroupBy(i => i.LibraryId)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count, ct));

        var visible = libraries
            .Where(l => access.AllowsLibrary(l.Id))
            .Select(l => JellyfinDtos.View(l, serverId, counts.GetValueOrDefault(l.Id)))
            .ToList();
        // Every visible library is returned at once, as a single page whose total equals the list
        // length.
        return JellyfinDtos.Ok(JellyfinDtos.Page(visible, visible.Count, 0));
    }
    private static void MapStubs(RouteGroupBuilder api)
    {
        // Capability reports are accepted with 204 and nothing is stored.
        api.MapPost("/Sessions/Capabilities", () => Results.NoContent());
        api.MapPost("/Sessions/Capabilities/Full", () => Results.NoContent());
        api.MapGet("/Sessions", () => JellyfinDtos.Ok(Array.Empty<object>()));

        // Display preferences are not stored. The GET echoes the requested id and client around
        // fixed defaults, and the POST below discards whatever is sent.
        api.MapGet("/DisplayPreferences/{id}", (string id, string? client) => JellyfinDtos.Ok(new
        {
            Id = id, SortBy = "SortName", SortOrder = "Ascending", RememberIndexing = false,
            PrimaryImageHeight = 250, PrimaryImageWidth = 250,
            CustomPrefs = new Dictionary<string, string>(), ScrollDirection = "Horizontal",
            ShowBackdrop = true, RememberSorting = false, ShowSidebar = false,
            Client = client ?? ""
        }));
        api.MapPost("/DisplayPreferences/{id}", () => Results.NoContent());

        api.MapGet("/Plugins", () => JellyfinDtos.Ok(Array.Empty<object>()));
        api.MapGet("/Packages", () => JellyfinDtos.Ok(Array.Empty<object>()));
        // An empty list rather than a 404: `[]` reads as "nothing to show".
        api.MapGet("/ScheduledTasks", () => JellyfinDtos.Ok(Array.Empty<object>()));

        api.MapGet("/Localization/Cultures", () => JellyfinDtos.Ok(Array.Empty<object>()));
        api.MapGet("/Localization/Countries", () => JellyfinDtos.Ok(Array.Empty<object>()));
        api.MapGet("/Localization/ParentalRatings", () => JellyfinDtos.Ok(Array.Empty<object>()));
        // Only two interface languages are offered: English and Dutch.
        api.MapGet("/Localization/Options", () => JellyfinDtos.Ok(
            new[] { new { Name = "English", Value = "en-US" }, new { Name = "Nederlands", Value = "nl" } }));

        // Live TV, studios, people, artists, playlists and collections always answer with an empty
        // page.
        api.MapGet("/LiveTv/Programs/Recommended", () => JellyfinDtos.Ok(JellyfinDtos.Page(Array.Empty<object>(), 0, 0)));
        api.MapGet("/LiveTv/Channels", () => JellyfinDtos.Ok(JellyfinDtos.Page(Array.Empty<object>(), 0, 0)));
        api.MapGet("/Studios", () => JellyfinDtos.Ok(JellyfinDtos.Page(Array.Empty<object>(), 0, 0)));
        api.MapGet("/Persons", () => JellyfinDtos.Ok(JellyfinDtos.Page(Array.Empty<object>(), 0, 0)));
        api.MapGet("/Artists", () => JellyfinDtos.Ok(JellyfinDtos.Page(Array.Empty<object>(), 0, 0)));
        api.MapGet("/Artists/AlbumArtists", () => JellyfinDtos.Ok(JellyfinDtos.Page(Array.Empty<object>(), 0, 0)));
        api.MapGet("/Playlists", () => JellyfinDtos.Ok(JellyfinDtos.Page(Array.Empty<object>(), 0, 0)));
        api.MapGet("/Collections", () => JellyfinDtos.Ok(JellyfinDtos.Page(Array.Empty<object>(), 0, 0)));
        api.MapGet("/SyncPlay/List", () => JellyfinDtos.Ok(Array.Empty<object>()));

        api.MapGet("/Devices/Options", () => JellyfinDtos.Ok(new { CustomName = (string?)null }));

        // Streaming bandwidth test: a zero-filled payload of the requested size.
        api.MapGet("/Playback/BitrateTest", (int? size) =>
        {
            // A missing size gives 102400 bytes. The size is clamped to between 1 and 10,000,000
            // bytes, so 0 gives 1 and 20,000,000 gives 10,000,000.
            return Results.Bytes(new byte[Math.Clamp(size ?? 102400, 1, 10_000_000)]);
        });

        api.MapGet("/Auth/Providers", () => JellyfinDtos.Ok(Array.Empty<object>()));
        api.MapGet("/Auth/PasswordResetProviders", () => JellyfinDtos.Ok(Array.Empty<object>()));
        api.MapGet("/Notifications/{userId}", () => JellyfinDtos.Ok(JellyfinDtos.Page(Array.Empty<object>(), 0, 0)));
        api.MapGet("/Notifications/{userId}/Summary", () => JellyfinDtos.Ok(new { UnreadCount = 0, MaxUnreadNotificationLevel = "Normal" }));
    }

    /// <summary>
    /// Login body. Pw and Password are both accepted because the handler reads either one, Pw
    /// first.
    /// </summary>
    public sealed record AuthenticateRequest(string? Username, string? Pw, string? Password);
}
