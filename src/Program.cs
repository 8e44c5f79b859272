/*
 * Starts the media server. Before the host exists it applies any staged database restore or update
 * rollback and loads the server config, then builds a web host whose listen addresses come from
 * the resolved listen plan. It registers the services, then opens one scope to migrate the
 * database and backfill derived columns. Migration and backfill finish before app.Run, so hosted
 * services and requests start on the updated schema. The middleware runs in a fixed order, and
 * endpoints are mapped into three groups: open routes, an /api group for any signed-in user, and
 * an /api/admin group that needs the admin role plus an extra filter.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.RateLimiting;
using Marquee.Server.Auth;
using Marquee.Server.Backup;
using Marquee.Server.Data;
using Marquee.Server.Mail;
using Marquee.Server.Users;
using Marquee.Server.Settings;
using Marquee.Server.Collections;
using Marquee.Server.Clients;
using Marquee.Server.Maintenance;
using Marquee.Server.Newsletter;
using Marquee.Server.Updates;
using Marquee.Server.Dlna;
using Marquee.Server.Federation;
using Marquee.Server.Live;
using Marquee.Server.Music;
using Marquee.Server.Listen;
using Marquee.Server.Media;
using Marquee.Server.Playback;
using Marquee.Server.Party;
using Marquee.Server.Profiles;
using Marquee.Server.Requests;
using Marquee.Server.Cast;
using Marquee.Server.Infrastructure;
using Marquee.Server.Jellyfin;
using Marquee.Server.Notifications;
using Marquee.Server.Stats;
using Marquee.Server.SystemInfo;
using Marquee.Server.Groups;
using MimeKit.Cryptography;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.FileProviders;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;

public class Program
{
    static async Task Main(string[] args)
    {
        // Only declared here and assigned once the logging is set up. The same instance goes to
        // the SQLite interceptor and into DI, and it gets the stored performance settings after
        // migration.
        MemoryTuning memoryTuning = null!;
        CryptographyModule.Initialize();

        // Resolved early because the configuration and the database are wanted
        // in place before the host is built.
        AppPaths paths = AppPaths.Resolve();

        // A staged database replacement waits here, before anything opens the file.
        RestoreApplier.ApplyIfPending(paths, Console.WriteLine);
        // Runs after the restore and before the config is loaded. The ApplicationStopped callback
        // below calls it again when the host stops.
        UpdateSnapshots.ApplyPendingRollback(paths, Console.WriteLine);

        // Loaded once. Its Port is used both to probe bindability and to bind Kestrel, so a port
        // change takes effect only on restart.
        ServerConfig serverConfig = ServerConfig.Load(paths);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // A service starts in System32; content is resolved by full path throughout.
            ContentRootPath = AppContext.BaseDirectory,
        });
        // UseWindowsService has no effect unless the process is actually running as a Windows
        // service.
        builder.Host.UseWindowsService(o => o.ServiceName = "NOFlixServer");

        var listeners = new List<IPAddress>();
        // IPAddress.Parse throws on a malformed string, so one bad detected address stops startup.
        listeners.AddRange(ListenPlan.Detect().Select(a => IPAddress.Parse(a.Address)));
        var serverConfigForPlan = serverConfig;
        // Resolve receives a probe that tests whether one address can be bound on the configured
        // port. The plan it returns holds the choice of AllInterfaces, Ipv6 and Addresses, and
        // also the Warnings that are logged after Build.
        var listenPlan = ListenPlan.Resolve(serverConfig, listeners, ip => ListenPlan.CanBind(ip, serverConfigForPlan.Port));
        builder.WebHost.ConfigureKestrel(k =>
        {
            // On the addresses of the network adapters, or on all interfaces,
            // with IPv6 where it is available.
            if (listenPlan.AllInterfaces && listenPlan.Ipv6)
            {
                // ListenAnyIP binds the IPv6 any-address in dual mode, and falls back to the IPv4
                // any-address when IPv6 is unavailable.
                k.ListenAnyIP(serverConfigForPlan.Port);
            }
            else if (listenPlan.AllInterfaces)
            {
                // IPv4 only: IPv6 clients cannot connect on this path.
                k.Listen(IPAddress.Any, serverConfigForPlan.Port);
            }
            else
            {
                // Each address individually, because a socket bound only to the
                // IPv6 any-address is usually v6-only and skips IPv4 peers.
                foreach (var ip in listenPlan.Addresses) k.Listen(ip, serverConfigForPlan.Port);
            }
            // Applies to every listener: 50 × 1024 × 1024 = 52,428,800 bytes. Kestrel rejects a
            // larger request body.
            k.Limits.MaxRequestBodySize = 50 * 1024 * 1024;
        });

        // Paths, config, log book, database, and the dependency injection below.
        builder.Services.AddSingleton(paths);
        // This is the same instance the Kestrel lambda reads, so services see the config the
        // listeners were bound from.
        builder.Services.AddSingleton(serverConfigForPlan);
        builder.Services.AddSingleton(listenPlan);
        // Created before the host so it can serve both as a DI singleton and as a logging
        // provider. Detailed is read once, at startup.
        var logBook = new LogBook(paths.Logs) { Detailed = serverConfigForPlan.DetailedLog };
        builder.Services.AddSingleton(logBook);
        builder.Logging.AddProvider(logBook);

        memoryTuning = new MemoryTuning();
        builder.Services.AddSingleton(memoryTuning);
        // Holds the shared MemoryTuning, which receives the performance settings only after
        // migration.
        var sqliteTuning = new SqliteTuningInterceptor(memoryTuning);
        // The context is scoped, so each request or scope gets its own context. Default Timeout
        // sets the default command timeout to 30 seconds.
        builder.Services.AddDbContext<MarqueeDb>(o => o
            .UseSqlite($"Data Source={paths.Database};Default Timeout=30")
            .AddInterceptors(sqliteTuning));

        // The key folder and application name are fixed, so auth cookies issued before a restart
        // still decrypt after it. Changing either one signs everyone out.
        builder.Services.AddDataProtection()
            .SetApplicationName("Marquee")
            .PersistKeysToFileSystem(new DirectoryInfo(paths.Keys));
        // Minimal API JSON reads and writes enums by name, not by number.
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));

        // Forwarded headers are accepted only from the trusted networks in the server config.
        builder.Services.Configure<ForwardedHeadersOptions>(o =>
        {
            o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedHost | ForwardedHeaders.XForwardedProto;
            // The defaults trust loopback, and clearing them removes that. Even a proxy on the
            // same machine must fall inside a network listed in the config, or its headers are
            // ignored.
            o.KnownIPNetworks.Clear();
            o.KnownProxies.Clear();
            foreach (var net in serverConfigForPlan.GetTrustedNetworks()) o.KnownIPNetworks.Add(net);
            // The middleware walks X-Forwarded-For from the right while the current peer is
            // trusted, up to two entries. For example, with "a, b, c" arriving from a trusted
            // peer, the remote address becomes c, and then b if c is also trusted, but never a.
            o.ForwardLimit = 2;
        });

        // Cookie auth is the usual way in. Requests on the Jellyfin paths are
        // handed to the Jellyfin scheme, bearer tokens to Device, and everything
        // else goes to cookies.
        builder.Services.AddAuthentication("CookieOrDevice")
            .AddPolicyScheme("CookieOrDevice", null, o => o.ForwardDefaultSelector = ctx =>
                JellyfinAuthHandler.IsJellyfinPath(ctx) ? "Jellyfin"
                : DeviceAuthHandler.HasBearer(ctx) ? "Device"
                : CookieAuthenticationDefaults.AuthenticationScheme)
            .AddScheme<AuthenticationSchemeOptions, DeviceAuthHandler>("Device", null)
            .AddScheme<AuthenticationSchemeOptions, JellyfinAuthHandler>("Jellyfin", null)
            .AddCookie(o =>
            {
                // Renaming the cookie makes every existing sign-in invisible to the server.
                o.Cookie.Name = "marquee.auth";
                o.Cookie.HttpOnly = true;
                o.Cookie.SameSite = SameSiteMode.Lax;
                // The Secure flag is set only when the request came over HTTPS, so sign-in still
                // works on plain-HTTP local access.
                o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                o.ExpireTimeSpan = TimeSpan.FromDays(30);
                // With sliding expiration the cookie is reissued once more than half its lifetime
                // has passed. For example, a request on day 16 of a cookie issued on day 0 resets
                // it to expire 30 days from day 16.
                o.SlidingExpiration = true;
                // Runs on each request that authenticates with the cookie, so a principal can be
                // rejected after the cookie was issued.
                o.Events.OnValidatePrincipal = AuthHelpers.ValidatePrincipal;
                o.Events.OnRedirectToLogin = ctx =>
                {
                    // API and browser clients get a bare 401 here instead of a redirect to a login
                    // page.
                    ctx.Response.StatusCode = 401;
                    return Task.CompletedTask;
                };
                o.Events.OnRedirectToAccessDenied = ctx =>
                {
                    // A signed-in user lacking the required role gets a bare 403 with no redirect.
                    ctx.Response.StatusCode = 403;
                    return Task.CompletedTask;
                };
            });
        // The role claim must equal the enum name UserRole.Admin.ToString() exactly.
        builder.Services.AddAuthorizationBuilder()
            .AddPolicy("admin", p => p.RequireRole(UserRole.Admin.ToString()));

        builder.Services.AddResponseCompression(o =>
        {
            // Compression over HTTPS is off by default and is enabled here. Brotli is listed
            // first, so it is chosen when a client accepts both.
            o.EnableForHttps = true;
            o.Providers.Add<BrotliCompressionProvider>();
            o.Providers.Add<GzipCompressionProvider>();
        });
        // Fastest keeps CPU cost low on large responses, at the price of compression ratio.
        builder.Services.Configure<BrotliCompressionProviderOptions>(o => o.Level = CompressionLevel.Fastest);
        builder.Services.Configure<GzipCompressionProviderOptions>(o => o.Level = CompressionLevel.Fastest);

        builder.Services.AddRateLimiter(o =>
        {
            o.RejectionStatusCode = 429;
            // Partitioned by remote address, which is the client address because forwarded headers
            // are applied earlier in the pipeline. Requests with no remote address all share the
            // "unknown" bucket. In a fixed window, the 11th request within the minute gets 429.
            o.AddPolicy("auth", ctx => RateLimitPartition.GetFixedWindowLimiter(
                ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1) }));
            // 60 per minute per address, an average of one poll a second.
            o.AddPolicy("poll", ctx => RateLimitPartition.GetFixedWindowLimiter(
                ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                _ => new FixedWindowRateLimiterOptions { PermitLimit = 60, Window = TimeSpan.FromMinutes(1) }));
        });

        // Named clients are fetched through IHttpClientFactory by these exact names, so renaming
        // one breaks its users.
        builder.Services.AddHttpClient("github", c =>
        {
            c.BaseAddress = new Uri("https://api.github.com/");
            c.DefaultRequestHeaders.UserAgent.ParseAdd("NO-Flix-Media-Server");
            c.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
            c.DefaultRequestHeaders.Add("X-GitHub-Api-Version", "2022-11-28");
            c.Timeout = TimeSpan.FromMinutes(10);
        });

        builder.Services.AddHttpClient("metadata", c =>
        {
            c.DefaultRequestHeaders.UserAgent.ParseAdd("NO-Flix-Media-Server");
            c.Timeout = TimeSpan.FromSeconds(30);
        });
        // Two minutes per request.
        builder.Services.AddHttpClient("plex", c => c.Timeout = TimeSpan.FromMinutes(2));
        builder.Services.AddHttpClient("podcasts", c =>
        {
            c.DefaultRequestHeaders.UserAgent.ParseAdd("NO-Flix-Media-Server (podcast client)");
            // With an infinite timeout, a request ends only through its cancellation token or the
            // connection closing.
            c.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
        });
        builder.Services.AddHttpClient("arr", c =>
        {
            // Only the part before '+' is sent, so a version like "1.4.0+abc" becomes "1.4.0".
            // TryParseAdd skips an unparsable value instead of throwing.
            c.DefaultRequestHeaders.UserAgent.TryParseAdd("NO-Flix-Media-Server/" + AppVersion.Current.Split('+')[0]);
            c.Timeout = TimeSpan.FromSeconds(30);
        });
        builder.Services.AddHttpClient("opensubtitles", c => c.Timeout = TimeSpan.FromSeconds(60));

        // IPTV: a playlist or an electronic programme guide can be hundreds of megabytes.
        // Compression is negotiated because playlists are large text.
        builder.Services.AddHttpClient("iptv", c =>
        {
            c.DefaultRequestHeaders.UserAgent.ParseAdd("NO-Flix-Media-Server");
            // Ten minutes, because playlists and guides can be very large.
            // DecompressionMethods.All accepts every encoding the handler supports.
            c.Timeout = TimeSpan.FromMinutes(10);
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
        });

        // Scoped services may take MarqueeDb directly. Singletons cannot take scoped services
        // directly and must create a scope to reach the database.
        builder.Services.AddScoped<SettingsService>();
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<QuickConnect>();
        builder.Services.AddSingleton<ClientReleaseService>();
        builder.Services.AddScoped<MailService>();
        builder.Services.AddScoped<BackupService>();
        builder.Services.AddScoped<UpdateService>();
        builder.Services.AddSingleton<UpdateProgress>();
        builder.Services.AddSingleton<ServerRestarter>();
        // Plain AddHostedService<T> creates an instance owned by the host alone, which nothing
        // else receives.
        builder.Services.AddHostedService<BackupScheduler>();
        builder.Services.AddHostedService<UpdateCheckWorker>();
        builder.Services.AddSingleton<FfmpegTools>();
        builder.Services.AddSingleton<MediaProbe>();
        builder.Services.AddSingleton<NetworkShareConnector>();
        builder.Services.AddSingleton<SubtitleConverter>();
        builder.Services.AddSingleton<NowPlaying>();
        builder.Services.AddScoped<MetadataService>();
        builder.Services.AddScoped<ExtrasService>();
        builder.Services.AddScoped<PeopleService>();
        builder.Services.AddScoped<RequestService>();
        builder.Services.AddMemoryCache();
        builder.Services.AddScoped<PlexImporter>();
        builder.Services.AddScoped<HealthCheck>();
        builder.Services.AddHttpClient("health", c =>
        {
            // Each outbound health request gives up after eight seconds.
            c.Timeout = TimeSpan.FromSeconds(8);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("NO-Flix-Health");
        });

        builder.Services.AddScoped<NotificationService>();
        builder.Services.AddSingleton<MetadataHealth>();
        builder.Services.AddScoped<SubtitleService>();
        builder.Services.AddSingleton<WatchPartyManager>();
        builder.Services.AddSingleton<DlnaRenderers>();
        builder.Services.AddSingleton<CastSessions>();
        builder.Services.AddScoped<DlnaServer>();
        builder.Services.AddScoped<MusicOrganizer>();
        builder.Services.AddScoped<AudiobookOrganizer>();
        builder.Services.AddSingleton<PodcastService>();
        // The service is registered as a singleton first and the host resolves that same object,
        // so the background loop and injected callers share one instance and its state. The later
        // pairs follow the same pattern.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<PodcastService>());
        builder.Services.AddHostedService<SsdpAdvertiser>();
        builder.Services.AddHostedService<Marquee.Server.Jellyfin.JellyfinDiscovery>();
        builder.Services.AddScoped<CollectionService>();
        builder.Services.AddScoped<ScreenTimeService>();
        builder.Services.AddHostedService<CollectionSync>();

        builder.Services.AddHttpClient("dlna", c => c.Timeout = TimeSpan.FromSeconds(10));
        builder.Services.AddHttpClient("federation", c =>
        {
            c.DefaultRequestHeaders.UserAgent.ParseAdd("NO-Flix-Linked-Server");
            // No timeout, so calls between linked servers last until cancelled.
            c.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        });
        builder.Services.AddSingleton<LinkInvites>();
        builder.Services.AddScoped<FederationService>();
        builder.Services.AddHostedService<LinkDiscovery>();
        builder.Services.AddHostedService<LinkMonitor>();
        builder.Services.AddSingleton<LocalArtwork>();
        builder.Services.AddSingleton<FanartArtwork>();
        builder.Services.AddSingleton<PlaceLookup>();
        builder.Services.AddScoped<LocalMediaService>();
        builder.Services.AddSingleton<LibraryScanner>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<LibraryScanner>());
        builder.Services.AddSingleton<LibraryWatcher>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<LibraryWatcher>());
        builder.Services.AddSingleton<StreamSessionManager>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<StreamSessionManager>());

        builder.Services.AddSingleton<SystemMetrics>();
        builder.Services.AddSingleton<TrafficCounter>();
        builder.Services.AddSingleton<SlowRequests>();
        builder.Services.AddSingleton<StatsCollector>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<StatsCollector>());
        builder.Services.AddSingleton<SegmentDetector>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SegmentDetector>());
        builder.Services.AddSingleton<TrickplayGenerator>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TrickplayGenerator>());
        builder.Services.AddSingleton<LoudnessAnalyzer>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<LoudnessAnalyzer>());

        builder.Services.AddSingleton<IptvService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<IptvService>());
        builder.Services.AddSingleton<IngestErrorRecorder>();
        builder.Services.AddSingleton<RecorderRegistry>();
        builder.Services.AddSingleton<LiveSessionManager>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<LiveSessionManager>());
        builder.Services.AddSingleton<RecordingService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<RecordingService>());
        builder.Services.AddSingleton<MaintenanceService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MaintenanceService>());
        builder.Services.AddScoped<NewsletterService>();
        builder.Services.AddHostedService<NewsletterScheduler>();

        // Once built, the service collection is fixed. Any registration must come before this
        // line.
        var app = builder.Build();

        // Runs against the built provider, before logging and migration.
        app.Services.GetRequiredService<UpdateProgress>().CompletePendingAtStartup();

        // Log the addresses the service listens on, with any warnings from the listen plan.
        var events = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Network");
        // Warnings from the listen plan reach the log book only here, after the host exists.
        foreach (var warning in listenPlan.Warnings) events.LogWarning("{Warning}", warning.ToString());
        events.LogInformation("Listening on {Endpoints}", string.Join(", ", listenPlan.Describe(serverConfig.Port)));
        // Runs after the host has fully stopped. A failure is only printed, and the startup call
        // retries the rollback on the next start.
        app.Lifetime.ApplicationStopped.Register(() =>
        {
            try { UpdateSnapshots.ApplyPendingRollback(paths, Console.WriteLine); }
            catch (Exception ex) { Console.WriteLine($"Rollback failed, will retry at the next start: {ex.Message}"); }
        });

        // Database and on-disk tools are used from here on.
        await using (var scope = app.Services.CreateAsyncScope())
        {
            var dbContext = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
            var db = dbContext.Database;
            // Runs before app.Run, so neither hosted services nor requests ever see an older
            // schema.
            await db.MigrateAsync();
            // SQLite stores WAL mode in the database file itself, so readers can keep reading
            // while one writer writes.
            await db.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");

            var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
            // Applied to the same object the SQLite interceptor holds.
            memoryTuning.Apply(await settings.GetAsync<PerformanceSettings>());

            HomeNetwork.Configure(await settings.GetAsync<HomeNetworkSettings>());
            var transcodingSettings = await settings.GetAsync<Marquee.Server.Media.TranscodingSettings>();
            // Configured before any hosted service starts, so the first media work already uses
            // the configured folder.
            scope.ServiceProvider.GetRequiredService<FfmpegTools>().Configure(transcodingSettings.FfmpegFolder);

            // Backfill audio tags from stored AudioJson.
            var marqueeDbForTags = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
            // Selects files that have stored audio JSON but no derived tags. Files that already
            // have tags are left alone, so this step does nothing on later starts.
            var filesWithoutAudioTags = await marqueeDbForTags.Files
                .Where(f => f.AudioJson != null && f.AudioTags.Count == 0)
                .ToListAsync();
            foreach (var f in filesWithoutAudioTags)
            {
                // Tags are derived from the audio tracks that PlaybackEndpoints.Audio reads from
                // the stored file entry.
                f.AudioTags = MediaTags.Audio(PlaybackEndpoints.Audio(f));
            }

            // One save covers all files. An empty list writes nothing.
            await marqueeDbForTags.SaveChangesAsync();

            var ratingsDb = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
            var itemsMissingMinAge = await ratingsDb.Items
                .Where(i => i.ContentRating != null && i.MinAge == null)
                .ToListAsync();
            foreach (var item in itemsMissingMinAge)
            {
                // Setting the state to Modified makes SaveChangesAsync issue an UPDATE of every
                // mapped column for each item, even though no property was changed here.
                ratingsDb.Entry(item).State = EntityState.Modified;
            }

            await ratingsDb.SaveChangesAsync();
            // Refreshed after the item changes are saved, so it reads the saved state.
            await Marquee.Server.Groups.LibraryLocks.RefreshAsync(ratingsDb);

            // The libraries are only read, so they are not tracked.
            var allLibs = await ratingsDb.Libraries.AsNoTracking()
                .Where(l => l.MinAge != null)
                .ToListAsync();
            foreach (var lib in allLibs)
            {
                // One SQL UPDATE per library runs directly in the database and bypasses the change
                // tracker. It fills only items still without MinAge and skips movies, shows,
                // seasons and episodes. For example, with a library MinAge of 12, a music item
                // with null MinAge becomes 12, while an episode stays null.
                await ratingsDb.Items.Where(i =>
                        i.LibraryId == lib.Id && i.MinAge == null
                        && i.Type != ItemType.Movie && i.Type != ItemType.Show && i.Type != ItemType.Season && i.Type != ItemType.Episode)
                    .ExecuteUpdateAsync(u => u.SetProperty(i => i.MinAge, lib.MinAge));
            }
        }

        // Placed before UseForwardedHeaders, so it sees the raw connection values before any
        // forwarded header rewrites them.
        app.Use(ProxyWatch.Middleware);                       // reverse proxy
        app.UseForwardedHeaders();                            // reverse proxy
        app.UseMiddleware<SecurityHeaders>();
        // Placed before the static file middleware, so static assets are compressed too.
        app.UseResponseCompression();
        app.UseMiddleware<ConnectionRouteMiddleware>();
        app.UseMiddleware<Marquee.Server.Jellyfin.JellyfinCors>();
        app.UseMiddleware<TrafficMiddleware>();
        // Must come before UseStaticFiles: it rewrites a directory request to its default file,
        // which the static file middleware then serves.
        app.UseDefaultFiles();
        app.UseStaticFiles(WebAssets.Options());
        // Static files are answered earlier and never reach the rate limiter.
        app.UseRateLimiter();
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
        // Authentication and authorization run after static files, so the web app's assets load
        // without a sign-in.
        app.UseAuthentication();
        app.UseAuthorization();
        // These middlewares come after authentication, so they can read the signed-in user.
        app.UseMiddleware<LibraryUnlockMiddleware>();
        app.UseMiddleware<Marquee.Server.Federation.PeerAccessGuard>();
        app.UseMiddleware<ApiRequestGuard>();
        app.UseMiddleware<SlowRequestMiddleware>();

        // These routes are mapped on app rather than a group, so no group-level authorization
        // applies to them.
        app.MapAuthEndpoints();
        app.MapDeviceEndpoints();
        app.MapClientEndpoints();
        app.MapInfoEndpoints();
        app.MapFederationHandshake();
        app.MapPeerEndpoints();
        app.MapFederationProxy();

        // Every endpoint in this group requires an authenticated user unless it explicitly opts
        // out.
        var api = app.MapGroup("/api").RequireAuthorization();
        api.MapBrowseEndpoints();
        api.MapPeopleEndpoints();
        api.MapRequestEndpoints();
        api.MapNotificationEndpoints();
        api.MapPhotoEndpoints();
        api.MapPlaybackEndpoints();
        api.MapPlaybackProblemEndpoints();
        api.MapSubtitleEndpoints();
        api.MapPartyEndpoints();
        api.MapMusicEndpoints();
        api.MapListenEndpoints();
        api.MapCollectionEndpoints();
        api.MapCastEndpoints();
        // Mapped on app, outside the /api group, so the group's authorization requirement does not
        // apply to these routes.
        app.MapCastStreams();
        app.MapDlnaServerEndpoints();
        api.MapHistoryEndpoints();
        api.MapWrappedEndpoints();
        api.MapProfileEndpoints();
        api.MapScreenTimeEndpoints();
        api.MapWatchlistEndpoints();
        api.MapModuleEndpoints();
        api.MapLiveEndpoints();
        api.MapNewsletterUserEndpoints();
        api.MapChangelogEndpoints();
        api.MapFederationUserEndpoints();

        // Every endpoint in this group needs the admin policy, and each call also passes through
        // AdminFromAwayFilter.
        var admin = app.MapGroup("/api/admin").RequireAuthorization("admin")
            .AddEndpointFilter(SecurityGuard.AdminFromAwayFilter);
        admin.MapUserAdminEndpoints();
        admin.MapDeviceAdminEndpoints();
        admin.MapClientAdminEndpoints();
        admin.MapGroupEndpoints();
        admin.MapSettingsEndpoints();
        // Runs the full health check and returns its result, and stops when the request is
        // cancelled.
        admin.MapGet("/health", async (HealthCheck health, CancellationToken ct) =>
            Results.Ok(await health.RunAsync(ct)));
        // Anonymous on purpose: the clients use it to find which server instance
        // they are signed in to, before anyone holds credentials.
        app.MapGet("/api/health/ping", () => Results.Ok(new { id = HealthCheck.InstanceId })).AllowAnonymous();
        admin.MapMailEndpoints();
        admin.MapBackupEndpoints();
        admin.MapUpdateEndpoints();
        admin.MapMediaAdminEndpoints();
        admin.MapCollectionAdminEndpoints();
        admin.MapFolderBrowser();
        admin.MapPlexImportEndpoints();
        admin.MapMediaBrowserImportEndpoints();
        admin.MapImportedAccountEndpoints();
        admin.MapStatsEndpoints();
        admin.MapUserStatsEndpoints();
        admin.MapSlowRequestEndpoints();
        admin.MapPlaybackProblemAdminEndpoints();
        admin.MapMediaManagerEndpoints();
        admin.MapSegmentEndpoints();
        admin.MapModuleAdminEndpoints();
        admin.MapLiveAdminEndpoints();
        admin.MapMaintenanceEndpoints();
        admin.MapNewsletterAdminEndpoints();
        admin.MapRequestAdminEndpoints();
        admin.MapCastAdminEndpoints();
        admin.MapDlnaServerAdminEndpoints();
        admin.MapFederationAdminEndpoints();
        // Mapped on app. Authentication for these paths comes from the scheme selector choosing
        // the Jellyfin scheme.
        app.MapJellyfinEndpoints();
        app.MapNewsletterUnsubscribe();

        // No authorization is required here, so anyone who can reach the server can read its
        // version.
        app.MapGet("/healthz", () => Results.Ok(new { status = "ok", version = AppVersion.Current }));
        // Unmatched /api paths return 404 instead of falling through to index.html.
        app.MapFallback("/api/{**path}", () => Results.NotFound());
        // Any other unmatched path serves index.html, so routes the browser app handles itself
        // load the page.
        app.MapFallbackToFile("index.html", WebAssets.Options());

        // Hosted services start here, and the call blocks until the host shuts down.
        app.Run();
    }
}
