using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Dlna;
using Marquee.Server.Infrastructure;
using Marquee.Server.Live;
using Marquee.Server.Media;
using Marquee.Server.Playback;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Cast;

/// <summary>
/// REST surface for casting to DLNA renderers and Chromecast. The server plans
/// a playback session as for any other client (capabilities fitted to the
/// device), then tells the device which URL to pull. That URL lives under
/// /cast/{token} — a capability token, outside /api because the device has
/// no cookie.
///
/// A seek during a transcode replaces the stream session: the previous
/// session is stopped, a new one starts at the target and the renderer's URL
/// is reloaded.
/// </summary>
public static class CastEndpoints
{
    // ---- capabilities ----

    /// <summary>
    /// Google Cast: H.264 up to 1080p, AAC/MP3/Opus/FLAC audio, MP4/WebM.
    /// </summary>
    internal static readonly ClientCapabilities Chromecast = new(
        new[] { "h264" },
        new[] { "aac", "mp3", "opus", "flac" },
        new[] { "mp4", "webm" },
        false, null, false, false, false, 1080);

    /// <summary>
    /// Capabilities derived from what a DLNA device's own GetProtocolInfo says
    /// it can play: containers are translated from DLNA/MIME names to the
    /// server's container names; codecs are a fixed common set.
    /// </summary>
    internal static ClientCapabilities ForRenderer(List<string> sink)
    {
        List<string> containers;
        // An empty sink list means the device advertised nothing, not that it plays nothing.
        if (sink.Count == 0)
        {
            // No advertisement: the containers most renderers handle.
            containers = new List<string> { "mp4", "mkv", "ts" };
        }
        else
        {
            // A container is offered when any of its MIME names is in the
            // device's sink list.
            containers = new List<string>();
            foreach (var kv in ContainerMimes)
                if (kv.Value.Any(sink.Contains))
                    containers.Add(kv.Key);
        }

        return new ClientCapabilities(
            new[] { "h264", "hevc", "mpeg2video" },
            new[] { "aac", "ac3", "eac3", "mp3" },
            containers,
            false, null, false, false, false, null);
    }

    static readonly Dictionary<string, string[]> ContainerMimes = new()
    {
        ["mp4"] = new[] { "video/mp4" },
        ["mkv"] = new[] { "video/x-matroska", "video/x-mkv", "video/mkv", "video/matroska" },
        ["ts"] = new[] { "video/mpeg", "video/mp2t", "video/vnd.dlna.mpeg-tts", "video/mpeg2" },
        ["avi"] = new[] { "video/avi", "video/x-msvideo", "video/msvideo" },
        ["webm"] = new[] { "video/webm" },
    };

    static readonly string[] HlsMimes =
        ["application/vnd.apple.mpegurl", "application/x-mpegurl", "audio/mpegurl", "audio/x-mpegurl"];

    /// <summary>
    /// An empty sink list counts as HLS-capable, matching the fallback in ForRenderer.
    /// </summary>
    internal static bool RendererPlaysHls(List<string> sink) =>
        sink.Count == 0 || HlsMimes.Any(sink.Contains);

    // ---- user API ----

    public static void MapCastEndpoints(this RouteGroupBuilder api)
    {
        // The renderers offered are the ones the admin has chosen.
        api.MapGet("/cast/devices", async (bool? refresh, DlnaRenderers dlna,
            SettingsService settings, CancellationToken ct) =>
        {
            var picks = await settings.GetAsync<CastSettings>(ct);
            var found = await dlna.FindAsync(refresh == true, picks.Renderers, ct);
            return Results.Ok(new
            {
                devices = found.Select(r => new
                {
                    id = r.Id, name = r.Name,
                    manufacturer = r.Manufacturer, model = r.Model,
                }),
            });
        });

        api.MapPost("/cast/start", async (StartCastRequest req,
            HttpContext http, ClaimsPrincipal principal, MarqueeDb db,
            SettingsService settings, StreamSessionManager streams,
            NetworkShareConnector shares, FfmpegTools tools,
            LiveSessionManager live, DlnaRenderers dlna,
            CastSessions casts, CancellationToken ct) =>
        {
            // A scrub on a running cast replaces the grant outright: the old
            // grant's session goes first.
            if (req.PreviousCastId is { } prevId)
            {
                var prev = casts.ById(prevId);
                // A previous cast is only stopped when it belongs to the caller; an unknown or
                // foreign id is ignored and the start goes ahead.
                if (prev != null && prev.UserId == AuthHelpers.UserId(principal))
                    Stop(prev, streams, casts);
            }

            DlnaRenderer? renderer = null;
            List<string>? sink = null;
            if (req.Target == "dlna")
            {
                // A missing DeviceId ends up as device_not_found, like an unknown one. The fresh
                // discovery pass only covers the admin-chosen addresses.
                renderer = req.DeviceId == null
                    ? null
                    // A known renderer, or one found among the admin-chosen
                    // addresses.
                    : dlna.Known(req.DeviceId)
                        ?? (await dlna.FindAsync(true, (await settings.GetAsync<CastSettings>(ct)).Renderers, ct))
                            .FirstOrDefault(r => r.Id == req.DeviceId);
                if (renderer == null)
                    return Results.NotFound(new { error = "device_not_found" });
                sink = await dlna.SinkTypesAsync(renderer, ct);
            }

            // sink is non-null on the dlna branch because it was filled above; any other target
            // but chromecast yields no capabilities.
            var caps = req.Target == "dlna"
                ? ForRenderer(sink!)
                : req.Target == "chromecast"
                    ? Chromecast
                    : null;
            if (caps == null)
                return Results.BadRequest(new { error = "invalid_target" });

            var startReq = new PlaybackEndpoints.StartRequest(
                req.ItemId, req.FileId, req.AudioIndex,
                // DLNA renderers get no subtitle track ("" means none; null would let the server choose).
                renderer != null ? "" : req.SubtitleKey,
                Math.Max(0, req.StartSeconds),
                req.MaxHeight, caps, renderer?.Name ?? "Chromecast",
                null, req.MaxBitrateKbps);

            var (fail, started) = await PlaybackEndpoints.PrepareAsync(
                startReq, principal, db, settings, streams, shares, tools, live, http, ct);
            if (fail != null) return fail;

            // A stream session is served as HLS; a renderer that doesn't
            // advertise HLS can't play it.
            if (renderer != null && started.SessionId != null && !RendererPlaysHls(sink!))
            {
                // The conflict comes after planning because only planning tells whether a stream
                // session is needed.
                streams.Stop(started.SessionId.Value);
                return Results.Conflict(new { error = "device_cannot_play" });
            }

            var item = await db.Items.AsNoTracking().FirstAsync(i => i.Id == req.ItemId, ct);
            MediaItem? show = null;
            if (item.ShowId is { } sid)
                show = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == sid, ct);
            // The grant only keeps a subtitle key when planning produced a subtitle URL; that key
            // gates both subtitleUrl in the reply and the /subtitles.vtt route.
            var grant = new CastGrant
            {
                UserId = AuthHelpers.UserId(principal)!.Value,
                ProfileId = AuthHelpers.ProfileId(principal)!.Value,
                Target = req.Target,
                RendererId = renderer?.Id,
                Title = show == null ? item.Title : $"{show.Title} · {item.Title}",
                Request = startReq,
                Started = started,
                FileId = started.FileId,
                SubtitleKey = started.SubtitleUrl != null ? started.SubtitleKey : null,
            };
            // The grant must be registered before the renderer is told the URL, since the token
            // routes find it only through casts.ByToken and the device may request it at once.
            casts.Add(grant);

            var baseUrl = BaseUrl(http, renderer?.LocalAddress);
            var (mediaUrl, mime) = Urls(grant, baseUrl);
            if (renderer != null)
            {
                try
                {
                    // Direct play starts at the requested position; a stream
                    // session already begins there.
                    await dlna.LoadAsync(renderer, mediaUrl, mime, grant.Title,
                        true,
                        started.SessionId == null ? req.StartSeconds : 0,
                        ct);
                }
                catch (DlnaException e)
                {
                    // A failed load removes the grant and any stream session it started, leaving
                    // nothing behind for an unplayed cast.
                    Stop(grant, streams, casts);
                    return Results.Json(new { code = e.Code, message = e.Message }, statusCode: 502);
                }
            }

            return Results.Ok(Describe(grant, baseUrl));
        });

        api.MapPost("/cast/{id:guid}/control", async (Guid id, ControlRequest req,
            HttpContext http, ClaimsPrincipal principal, MarqueeDb db,
            SettingsService settings, StreamSessionManager streams,
            NetworkShareConnector shares, FfmpegTools tools,
            LiveSessionManager live, DlnaRenderers dlna,
            CastSessions casts, CancellationToken ct) =>
        {
            var grant = casts.ById(id);
            // Control needs a renderer the server still knows, so Chromecast grants and grants
            // whose device has dropped out get 404.
            var renderer = grant?.RendererId == null ? null : dlna.Known(grant.RendererId);
            if (grant == null || grant.UserId != AuthHelpers.UserId(principal) || renderer == null)
                return Results.NotFound();

            try
            {
                switch (req.Action)
                {
                    case "play": await dlna.PlayAsync(renderer, ct); break;
                    case "pause": await dlna.PauseAsync(renderer, ct); break;
                    case "seek" when req.Position is { } target:
                        if (grant.Started.SessionId == null)
                        {
                            await dlna.SeekAsync(renderer, target, ct);
                        }
                        else
                        {
                            // A stream session can't seek in place — restart
                            // it at the target, replacing the old one, and
                            // repoint the device.
                            var sreq = grant.Request with
                            {
                                StartSeconds = Math.Max(0, target),
                                PreviousSessionId = grant.Started.SessionId,
                            };
                            // PreviousSessionId hands the old session to PrepareAsync for
                            // replacement; on failure the grant keeps its old request and session
                            // untouched.
                            var (fail, started) = await PlaybackEndpoints.PrepareAsync(
                                sreq, principal, db, settings, streams, shares, tools, live, http, ct);
                            if (fail != null) return fail;
                            grant.Request = sreq;
                            // Updating the grant is what repoints the token: the /hls route
                            // resolves its session through grant.Started.SessionId, so the same
                            // index.m3u8 URL now serves the new session.
                            grant.Started = started;
                            var (mediaUrl, mime) = Urls(grant, BaseUrl(http, renderer.LocalAddress));
                            // Position 0, because the new session already begins at the seek
                            // target.
                            await dlna.LoadAsync(renderer, mediaUrl, mime, grant.Title,
                                true, 0, ct);
                        }
                        break;
                    case "stop": await dlna.StopAsync(renderer, ct); break;
                    default: return Results.BadRequest(new { error = "invalid_action" });
                }
            }
            catch (DlnaException e)
            {
                return Results.Json(new { code = e.Code, message = e.Message }, statusCode: 502);
            }
            // A direct-play seek moves the device itself, so the target is where it now stands.
            return Results.Ok(new { currentTime = req.Action == "seek" && grant.Started.SessionId == null ? req.Position : grant.Started.OffsetSeconds });
        });

        api.MapGet("/cast/{id:guid}/status", async (Guid id,
            ClaimsPrincipal principal, DlnaRenderers dlna, CastSessions casts,
            CancellationToken ct) =>
        {
            var grant = casts.ById(id);
            var renderer = grant?.RendererId == null ? null : dlna.Known(grant.RendererId);
            if (grant == null || grant.UserId != AuthHelpers.UserId(principal) || renderer == null)
                return Results.NotFound();

            try
            {
                var s = await dlna.StatusAsync(renderer, ct);
                // A renderer reports its position within the stream it was given, which begins at
                // OffsetSeconds; e.g. a session started at 600 s with the device at 30 s is 630 s
                // into the source. Direct-play positions are already absolute.
                var offset = grant.Started.SessionId == null ? 0 : grant.Started.OffsetSeconds;
                return Results.Ok(new
                {
                    state = s.State switch
                    {
                        "PLAYING" => "playing",
                        "PAUSED_PLAYBACK" or "PAUSED_RECORDING" => "paused",
                        "TRANSITIONING" => "loading",
                        "STOPPED" or "NO_MEDIA_PRESENT" => "stopped",
                        _ => "unknown",
                    },
                    currentTime = s.Position is { } p ? p + offset : (double?)null,
                    duration = grant.Started.DurationSeconds ?? s.Duration,
                });
            }
            catch (DlnaException e)
            {
                // Only the error code is returned here, without the message.
                return Results.Json(new { code = e.Code }, statusCode: 502);
            }
        });

        api.MapDelete("/cast/{id:guid}", async (Guid id,
            ClaimsPrincipal principal, DlnaRenderers dlna,
            StreamSessionManager streams, CastSessions casts,
            CancellationToken ct) =>
        {
            var grant = casts.ById(id);
            // Deleting is idempotent: an unknown or foreign grant also gets 204, so a repeated
            // stop never fails.
            if (grant == null || grant.UserId != AuthHelpers.UserId(principal))
                return Results.NoContent();

            var renderer = grant.RendererId == null ? null : dlna.Known(grant.RendererId);
            if (renderer != null)
            {
                // A device error doesn't block cleanup; the grant and its session are still
                // removed below.
                try { await dlna.StopAsync(renderer, ct); }
                catch (DlnaException) { /* device already gone */ }
            }
            Stop(grant, streams, casts);
            return Results.NoContent();
        });
    }

    public sealed record StartCastRequest(
        Guid ItemId, Guid? FileId, int? AudioIndex, string? SubtitleKey,
        double StartSeconds, string Target, string? DeviceId, Guid? PreviousCastId,
        int? MaxHeight = null, int? MaxBitrateKbps = null);

    public sealed record ControlRequest(string Action, double? Position);

    /// <summary>
    /// Admin settings for casting: the chosen renderer addresses.
    /// </summary>
    public static void MapCastAdminEndpoints(this RouteGroupBuilder admin)
    {
        admin.MapGet("/settings/cast", async (SettingsService settings, CancellationToken ct) =>
            Results.Ok(await settings.GetAsync<CastSettings>(ct)));

        // The admin's chosen renderers (addresses). Auth is the group filter.
        admin.MapPut("/settings/cast", async (CastSettings req,
            SettingsService settings, DlnaRenderers dlna, CancellationToken ct) =>
        {
            var addresses = req.Renderers.Select(r => r.Trim()).Where(r => r.Length > 0)
                .Distinct().ToList();
            // Only local IP addresses: the server sends UPnP requests to them.
            if (addresses.Any(a => !(System.Net.IPAddress.TryParse(a, out var ip) && NetworkAddress.IsLocal(ip))) || addresses.Count > 20)
                return Results.BadRequest(new { error = "invalid_address" });
            // Saving doesn't depend on the discovery pass; unreachable addresses are kept.
            await settings.SaveAsync(new CastSettings { Renderers = addresses }, ct);
            // A fresh discovery pass so the reply lists the saved renderers.
            var found = await dlna.FindAsync(true, addresses, ct);
            return Results.Ok(new
            {
                devices = found.Select(r => new
                {
                    id = r.Id, name = r.Name, manufacturer = r.Manufacturer, model = r.Model,
                }),
            });
        });
    }

    // ---- the renderer-facing stream surface (token only, no auth) ----

    public static void MapCastStreams(this WebApplication app)
    {
        var group = app.MapGroup("/cast/{token}")
            .AllowAnonymous() // the capability token in the path is the auth
            .AddEndpointFilter(async (ctx, next) =>
            {
                var http = ctx.HttpContext;
                if (!DlnaServerEndpoints.FromHomeNetwork(http))
                    return Results.NotFound(); // nothing is served off the home network
                // Any origin may read these responses, so a browser-based player on another origin
                // can fetch the stream, playlist and subtitles.
                http.Response.Headers.AccessControlAllowOrigin = "*";
                return await next(ctx);
            });

        // The file itself: byte seeks ride Range headers (206 +
        // Content-Range). HEAD is answered too, since renderers probe with it.
        group.MapMethods("/stream", new[] { "GET", "HEAD" }, async (string token, HttpContext http,
            CastSessions casts, MarqueeDb db, NetworkShareConnector shares, CancellationToken ct) =>
        {
            var grant = casts.ByToken(token);
            var file = grant == null ? null
                : await db.Files.AsNoTracking().FirstOrDefaultAsync(f => f.Id == grant.FileId, ct);
            if (file == null)
                return Results.NotFound();

            // The path may live on a network share, so the share is connected before the existence
            // check.
            await shares.EnsureConnectedAsync(file.Path, ct);
            if (!File.Exists(file.Path))
                return Results.NotFound();

            // DLNA protocol headers.
            http.Response.Headers["transferMode.dlna.org"] = "Streaming";
            http.Response.Headers["contentFeatures.dlna.org"] =
                "DLNA.ORG_OP=01;DLNA.ORG_CI=0;DLNA.ORG_FLAGS=01700000000000000000000000000000";
            return Results.File(file.Path, MimeOf(file.Path), enableRangeProcessing: true);
        });

        group.MapGet("/hls/{file}", async (string token, string file,
            CastSessions casts, StreamSessionManager streams, CancellationToken ct) =>
        {
            var grant = casts.ByToken(token);
            // A grant without a stream session (direct play) answers nothing
            // here.
            var session = grant?.Started.SessionId is { } sid ? streams.Get(sid) : null;
            // The name must be a bare file name with no separators or "..", so a request can't
            // reach outside the session's own files.
            if (session == null || file.Contains('/') || file.Contains('\\') || file.Contains(".."))
                return Results.NotFound();

            // null means the file never appeared for this session, answered as 404.
            var path = await streams.WaitForFileAsync(session, file, ct);
            if (path == null)
                return Results.NotFound();

            // The match is ordinal, so only a lowercase ".m3u8" is read as the playlist.
            if (file.EndsWith(".m3u8", StringComparison.Ordinal))
            {
                // The playlist is rewritten on every segment — read it with
                // sharing so ffmpeg can keep writing it.
                await using var stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                var text = await reader.ReadToEndAsync(ct);
                return Results.Text(text, "application/vnd.apple.mpegurl");
            }

            // Segments are served whole; range requests are not honoured here.
            return Results.File(path,
                file.EndsWith(".mp4", StringComparison.Ordinal) ? "video/mp4" : "video/iso.segment",
                enableRangeProcessing: false);
        });

        group.MapGet("/subtitles.vtt", async (string token, CastSessions casts,
            MarqueeDb db, SubtitleConverter converter, NetworkShareConnector shares,
            CancellationToken ct) =>
        {
            var grant = casts.ByToken(token);
            // A missing grant or a grant without a subtitle key both end as 404 below.
            var file = grant?.SubtitleKey == null ? null
                : await db.Files.AsNoTracking().FirstOrDefaultAsync(f => f.Id == grant.FileId, ct);
            var sub = file == null ? null
                : LibraryScanner.Deserialize(file.SubtitlesJson).FirstOrDefault(s => s.Key == grant.SubtitleKey);
            if (file == null || sub is not { IsText: true })
                return Results.NotFound();

            // An external subtitle may sit on a different share from the media file, so its own
            // path is connected.
            await shares.EnsureConnectedAsync(sub.ExternalPath ?? file.Path, ct);
            var vtt = await converter.GetVttAsync(file.Id, file.Path, sub, ct);
            // Cues are relative to the source file; a stream session starts at
            // its offset, so shift them by it.
            var body = Marquee.Server.Playback.SubtitleConverter.Shift(
                await File.ReadAllTextAsync(vtt, ct),
                grant!.Started.SessionId == null ? 0 : grant.Started.OffsetSeconds);
            return Results.Text(body, "text/vtt; charset=utf-8");
        });
    }

    // ---- shared ----

    static object Describe(CastGrant g, string baseUrl)
    {
        var (url, mime) = Urls(g, baseUrl);
        return new
        {
            id = g.Id,
            url,
            mimeType = mime,
            method = g.Started.Method,
            currentTime = g.Started.SessionId == null ? 0 : g.Started.OffsetSeconds,
            duration = g.Started.DurationSeconds,
            subtitleUrl = g.SubtitleKey != null ? baseUrl + $"/cast/{g.Token}/subtitles.vtt" : null,
            title = g.Title,
            warnings = g.Started.Warnings,
            bitrate = g.Started.Bitrate,
            height = g.Started.Height,
            reasons = g.Started.Reasons,
        };
    }

    /// <summary>The media URL the device should pull, plus its MIME type.</summary>
    static (string Url, string Mime) Urls(CastGrant grant, string baseUrl)
    {
        // The token stays the same; only the path and MIME type depend on whether a stream session
        // is running.
        return grant.Started.SessionId != null
            ? (baseUrl + $"/cast/{grant.Token}/hls/index.m3u8", "application/vnd.apple.mpegurl")
            : (baseUrl + $"/cast/{grant.Token}/stream", MimeOf(grant.Started.Container));
    }

    static void Stop(CastGrant grant, StreamSessionManager streams, CastSessions casts)
    {
        // The stream session is stopped before the grant is removed, so its token stops resolving
        // only after the session is gone.
        if (grant.Started.SessionId is { } sid)
            streams.Stop(sid);
        casts.Remove(grant);
    }

    /// <summary>
    /// The server's own address as the device would use it: the local address
    /// facing the renderer when known, otherwise the connection's local
    /// address if it is a non-loopback local IPv4 address, then the first
    /// local address, then loopback. The port is the one the request arrived
    /// on.
    /// </summary>
    internal static string BaseUrl(HttpContext http, System.Net.IPAddress? facing)
    {
        var port = http.Connection.LocalPort;
        var local = http.Connection.LocalIpAddress;
        if (local?.IsIPv4MappedToIPv6 == true) // dual-stack Kestrel
            local = local.MapToIPv4();

        // The connection's address is only used when it is IPv4, so it can be written into the URL
        // as it stands. Chromecast has no facing address and always falls through to these.
        var host = facing
            ?? (local is { } s && !System.Net.IPAddress.IsLoopback(s) && NetworkAddress.IsLocal(s)
                && s.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                ? s
                : null)
            ?? DlnaRenderers.LocalAddresses().FirstOrDefault()
            ?? System.Net.IPAddress.Loopback;

        // The port is the one the request arrived on, so the device is sent to the same listener.
        return $"http://{host}:{port}";
    }

    /// <summary>
    /// MIME type by file extension, or for a bare container name by its
    /// container family; anything unknown is application/octet-stream.
    /// </summary>
    internal static string MimeOf(string pathOrContainer)
    {
        var name = pathOrContainer.ToLowerInvariant();
        // Example: "/films/A.MKV" lowercases to ".mkv" and gives "video/x-matroska". A bare name
        // like "mp4" has no extension and goes through ContainerFamily instead.
        var ext = Path.GetExtension(name);
        // ext.Length > 1 also sends a name ending in a lone "." down the container-name path.
        var kind = ext.Length > 1 ? ext[1..] : (PlaybackPlanner.ContainerFamily(name) ?? name);
        return kind switch
        {
            "mp4" or "m4v" or "mov" => "video/mp4",
            "mkv" => "video/x-matroska",
            "webm" => "video/webm",
            "mts" or "m2ts" or "ts" => "video/mpeg",
            "avi" => "video/x-msvideo",
            _ => "application/octet-stream",
        };
    }
}
