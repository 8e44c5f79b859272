using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;
using Marquee.Server.Playback;
using Marquee.Server.Profiles;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;

namespace Marquee.Server.Live;

public static class LiveEndpoints
{
    public static void MapModuleEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/modules", async (ClaimsPrincipal principal, SettingsService settings, CancellationToken ct) =>
        {
            var m = await settings.GetAsync<ModuleSettings>(ct);
            return Results.Ok(new
            {
                liveTv = m.LiveTv && AccessClaims.LiveTvAllowed(principal),
                requests = m.Requests && AuthHelpers.MaxAge(principal) is null
            });
        });
    }

    public static void MapLiveEndpoints(this RouteGroupBuilder api)
    {
        var group = api.MapGroup("/live").AddEndpointFilter(async (context, next) =>
        {
            var settings = context.HttpContext.RequestServices.GetRequiredService<SettingsService>();
            var m = await settings.GetAsync<ModuleSettings>(context.HttpContext.RequestAborted);
            // A disabled module answers 404 as if the routes didn't exist. A user without
            // permission gets a distinct 403.
            if (!m.LiveTv) return Results.NotFound();
            if (!AccessClaims.LiveTvAllowed(context.HttpContext.User))
                return Results.Json(new { error = "live_not_allowed" }, statusCode: 403);
            if (ScreenTimeService.IsBlocked(AuthHelpers.ProfileId(context.HttpContext.User)))
                return ScreenTimeEndpoints.BlockedResult(null);
            return await next(context);
        });

        group.MapGet("/channels", Channels);
        group.MapGet("/guide", Guide);
        group.MapGet("/channels/{id:guid}", Channel);
        group.MapPost("/channels/{id:guid}/watch", Watch);
        group.MapGet("/sessions/{id:guid}/{viewer}/{file}", SessionFile);

        group.MapDelete("/sessions/{id:guid}/{viewer}", (Guid id, string viewer, ClaimsPrincipal principal, LiveSessionManager sessions) =>
        {
            var session = sessions.Get(id);
            // Only the user who owns the viewer can end it. Anyone else still gets 204 and nothing
            // changes.
            if (session?.Viewers.TryGetValue(viewer, out var v) == true && v.UserId == AuthHelpers.UserId(principal))
                sessions.Leave(session, viewer);
            // 204 either way — the caller just issued a beacon and moved on
            return Results.NoContent();
        });

        group.MapGet("/logos/{id:guid}", Logo);

        // Scheduled recordings
        group.MapRecordingEndpoints();
    }

    public sealed record WatchRequest(ClientCapabilities Capabilities, string? Device);


    internal sealed record ChannelRow(Guid Id, Guid SourceId, string Name, int? Number, string? Group, bool HasLogo, int Order);

    /// <summary>
    /// Every playable channel across every enabled source, merged into one list in
    /// source order and numbered.
    /// </summary>
    internal static async Task<List<ChannelRow>> VisibleChannelsAsync(MarqueeDb db, CancellationToken ct)
    {
        // CreatedAtUtc breaks ties between sources with the same SortOrder, so the merged order is
        // stable.
        var sources = await db.IptvSources.AsNoTracking().Where(s => s.Enabled)
            .OrderBy(s => s.SortOrder).ThenBy(s => s.CreatedAtUtc).Select(s => s.Id).ToListAsync(ct);

        var raw = await db.Channels.AsNoTracking()
            .Where(c => c.Enabled && sources.Contains(c.SourceId))
            .Select(c => new { c.Id, c.SourceId, c.Name, c.Number, c.Group, HasLogo = c.LogoUrl != null, c.Position })
            .ToListAsync(ct);

        // Ordering by source position happens in memory because the index into the list can't be
        // part of the query. Channels follow their source's place, then their own Position within
        // it.
        var channels = raw.OrderBy(c => sources.IndexOf(c.SourceId)).ThenBy(c => c.Position).ToList();

        // Channels without explicit numbers get sequential ones — the TV metaphor is
        // numbered channels, so assign the free numbers in order.
        var taken = channels.Where(c => c.Number.HasValue).Select(c => c.Number!.Value).ToHashSet();
        var next = 1;
        var rows = new List<ChannelRow>(channels.Count);
        foreach (var c in channels)
        {
            var number = c.Number;
            if (number is null)
            {
                while (taken.Contains(next)) next++;
                number = next;
                taken.Add(next);
            }
            // Order is a placeholder here; it is assigned once every number is known.
            rows.Add(new ChannelRow(c.Id, c.SourceId, c.Name, number, c.Group, c.HasLogo, 0));
        }

        // Order is the position after sorting by number. OrderBy is stable, so channels sharing a
        // number keep source order between them.
        return rows.OrderBy(r => r.Number).Select((r, i) => r with { Order = i }).ToList();
    }

    /// <summary>Programme rows carry their own recording state — the grid paints REC badges straight off the guide fetch, no per-channel lookups.</summary>
    private static object Programme(EpgProgramme p, RecordingEndpoints.Marks marks)
    {
        var (status, id, series) = marks.For(p);
        return new
        {
            p.Id, p.StartUtc, p.EndUtc, p.Title, p.SubTitle, p.Description, p.Category,
            recording = status, recordingId = id, recordingIsSeries = series
        };
    }

    private static object ChannelJson(ChannelRow c) =>
        new { c.Id, c.Name, c.Number, group = c.Group, logoUrl = c.HasLogo ? $"/api/live/logos/{c.Id}" : null };

    private static async Task<IResult> Channels(string? group, MarqueeDb db, CancellationToken ct)
    {
        var all = await VisibleChannelsAsync(db, ct);
        var list = string.IsNullOrEmpty(group) ? all : all.Where(c => c.Group == group).ToList();
        var ids = list.Select(c => c.Id).ToList();
        var now = DateTime.UtcNow;

        // "What's on now" + up next, one query over the lot
        var progs = await db.Programmes.AsNoTracking()
            .Where(p => ids.Contains(p.ChannelId) && p.EndUtc > now && p.StartUtc < now.AddHours(6))
            .OrderBy(p => p.StartUtc).ToListAsync(ct);
        // Programmes are already sorted by start, so the first two per channel are the current one
        // and the one after.
        var byChannel = progs.GroupBy(p => p.ChannelId).ToDictionary(g => g.Key, g => g.Take(2).ToList());

        // Recording state for every programme in the same window, loaded once
        var marks = await RecordingEndpoints.Marks.LoadAsync(db, ids, now, now.AddHours(6), ct);

        return Results.Ok(new
        {
            groups = all.Where(c => c.Group is not null).GroupBy(c => c.Group!).Select(g => new { name = g.Key, count = g.Count() }),
            channels = list.Select(c =>
            {
                var queue = byChannel.GetValueOrDefault(c.Id) ?? [];
                // If a channel's first programme hasn't started yet, there is no current one and
                // that programme becomes next.
                var current = queue.FirstOrDefault(p => p.StartUtc <= now);
                var next = queue.FirstOrDefault(p => p != current);
                return new { channel = ChannelJson(c), current = current is null ? null : Programme(current, marks), next = next is null ? null : Programme(next, marks), recording = marks.RunningOn(c.Id)?.Id };
            })
        });
    }

    private static async Task<IResult> Guide(DateTime? from, int? hours, string? group, MarqueeDb db, CancellationToken ct)
    {
        // ToUniversalTime treats an unspecified-kind value as local time.
        var start = (from ?? DateTime.UtcNow).ToUniversalTime();
        // The window defaults to 6 hours and is held between 1 and 24.
        var end = start.AddHours(Math.Clamp(hours ?? 6, 1, 24));

        var all = await VisibleChannelsAsync(db, ct);
        var list = string.IsNullOrEmpty(group) ? all : all.Where(c => c.Group == group).ToList();
        var ids = list.Select(c => c.Id).ToList();

        var progs = await db.Programmes.AsNoTracking()
            .Where(p => ids.Contains(p.ChannelId) && p.EndUtc > start && p.StartUtc < end)
            .OrderBy(p => p.StartUtc).ToListAsync(ct);
        // A lookup yields an empty sequence for channels with no programmes in the window.
        var byChannel = progs.ToLookup(p => p.ChannelId);
        // The timetable knows what you've asked for — rows you're recording can say so
        var marks = await RecordingEndpoints.Marks.LoadAsync(db, ids, start, end, ct);

        return Results.Ok(new { from = start, to = end, channels = list.Select(c => new { channel = ChannelJson(c), programmes = byChannel[c.Id].Select(p => Programme(p, marks)) }) });
    }

    private static async Task<IResult> Channel(Guid id, MarqueeDb db, CancellationToken ct)
    {
        var all = await VisibleChannelsAsync(db, ct);
        var index = all.FindIndex(c => c.Id == id);
        if (index < 0) return Results.NotFound();

        var now = DateTime.UtcNow;
        var progs = await db.Programmes.AsNoTracking()
            .Where(p => p.ChannelId == id && p.EndUtc > now && p.StartUtc < now.AddHours(24))
            .OrderBy(p => p.StartUtc).ToListAsync(ct);
        var marks = await RecordingEndpoints.Marks.LoadAsync(db, [id], now, now.AddHours(24), ct);

        return Results.Ok(new
        {
            channel = ChannelJson(all[index]),
            // the recording running on this channel right now, if any
            recording = marks.RunningOn(id)?.Id,
            // neighbours let the player step through channels with the arrow keys without a guide round-trip
            previous = all.Count > 1 ? ChannelJson(all[(index - 1 + all.Count) % all.Count]) : null,
            next = all.Count > 1 ? ChannelJson(all[(index + 1) % all.Count]) : null,
            programmes = progs.Select(p => Programme(p, marks))
        });
    }

    /// <summary>
    /// Start watching. Direct-play when the browser can take the feed's video codec,
    /// otherwise transcode. Capabilities come with the request because there's no item
    /// record to decide against later.
    /// </summary>
    private static async Task<IResult> Watch(Guid id, WatchRequest req, ClaimsPrincipal principal,
        MarqueeDb db, SettingsService settings, LiveSessionManager live, StreamSessionManager vod, FfmpegTools tools,
        HttpContext http, CancellationToken ct)
    {
        // Screen-time limits apply to live viewing too
        var screenTime = new ScreenTimeService(db);
        // A profile claim is required here; .Value throws without one.
        var policy = await screenTime.StatusAsync(AuthHelpers.ProfileId(principal)!.Value, ct);
        if (policy?.Blocked is not null) return ScreenTimeEndpoints.BlockedResult(policy);

        var channel = await db.Channels.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id && c.Enabled, ct);
        var source = channel is not null
            ? await db.IptvSources.AsNoTracking().FirstOrDefaultAsync(s => s.Id == channel.SourceId && s.Enabled, ct)
            : null;
        if (channel is null || source is null) return Results.NotFound();

        var m = await settings.GetAsync<TranscodingSettings>(ct);
        tools.Configure(m.FfmpegFolder);

        // Already being watched → a session that is already transcoding stays that way
        // for every viewer, so there is nothing to probe
        var existing = live.Sessions.FirstOrDefault(s => s.ChannelId == id && !s.Exited && s.Error is null);
        LiveStreamInfo? info = null;
        bool needsTranscode;
        // An existing session that copies video is still probed, since this viewer's browser may
        // not take the codec.
        if (existing is not null && existing.EncodeVideo)
        {
            needsTranscode = true;
        }
        else
        {
            try { info = await live.ProbeAsync(id, channel.StreamUrl, source.UserAgent, ct); }
            catch (Exception ex) when (ex is InvalidDataException or OperationCanceledException && !ct.IsCancellationRequested)
            {
                return Results.Json(new { error = "live_unavailable", message = ex.Message }, statusCode: 502);
            }

            if (!info.HasVideo && !info.HasAudio)
                return Results.Json(new { error = "live_unavailable" }, statusCode: 502);
            // Transcoding turns on the probed video codec, not the container
            needsTranscode = info.HasVideo
                && !req.Capabilities.VideoCodecs.Contains(info.VideoCodec ?? "", StringComparer.OrdinalIgnoreCase);
        }

        // Audio is encoded unless the browser plays the feed's codec as it is
        var audioCodec = info?.AudioCodec ?? existing?.AudioCodec;
        // A codec that couldn't be determined always gets encoded. When the probe was skipped, the
        // codec comes from the running session instead.
        var encodeAudio = audioCodec is null || !LiveEndpoints.LiveAudioCopies(audioCodec, req.Capabilities);
        var level = m.Levelling == VolumeLevelling.Always || (m.Levelling == VolumeLevelling.WhenConverting && encodeAudio);
        // Copied audio can be levelled by a client that supports it, which spares an
        // audio encode; otherwise levelling forces one
        string? clientGainDb = null;
        // This must run before the merge below. Handing the gain to the client clears level, so
        // copied audio stays copied.
        if (level && !encodeAudio && req.Capabilities.LevelsVolume)
        {
            clientGainDb = AudioLevelling.Filter(m, null, true)?.Filter;
            level = false;
        }
        // Levelling on the server needs decoded audio, so it forces an audio encode.
        encodeAudio |= level;
        var audioFilter = !level ? null : AudioLevelling.Filter(m, null, true)?.Filter;
        // Only a video transcode is refused when transcoding is off. An audio-only encode still
        // goes ahead.
        if (needsTranscode && m.Mode == TranscodeMode.Off)
            return Results.Conflict(new { error = "live_needs_transcode" });

        List<string> warnings = new();
        EncoderOptions? videoEncoder = null;
        if (needsTranscode)
        {
            var (enc, warning) = await tools.ResolveAsync(m, false);
            videoEncoder = enc;
            if (warning is not null) warnings.Add(warning);
        }

        var userId = AuthHelpers.UserId(principal)!.Value;

        if (await PlaybackEndpoints.StreamLimitAsync(db, settings, vod, http, userId, channel.Id, ct) is { } deny) return deny;
        // A user watching as themselves shows just their name. Watching under another profile
        // appends that profile's name.
        var deviceLabel = AuthHelpers.ProfileId(principal) == userId
            ? principal.Identity?.Name ?? ""
            : $"{principal.Identity?.Name} · {AuthHelpers.ProfileName(principal)}";
        // The VOD transcode count is passed in so live and on-demand encodes count against the
        // same MaxTranscodes.
        var result = await live.JoinAsync(new LiveSessionManager.JoinRequest(channel.Id, channel.Name, source.Id, channel.StreamUrl, source.UserAgent, needsTranscode, encodeAudio, info?.Height,
            videoEncoder, source.MaxStreams, m.MaxTranscodes, vod.ActiveTranscodes, audioFilter, audioCodec),
            new LiveViewer(userId, deviceLabel, string.IsNullOrWhiteSpace(req.Device) ? "Browser" : M3uParser.Truncate(req.Device, 100)), ct);
        if (result.Error is not null) return Results.Conflict(new { error = result.Error });
        var s = result.Session;

        return Results.Ok(new
        {
            sessionId = s.Id,
            viewerId = result.Viewer,
            playbackUrl = $"/api/live/sessions/{s.Id}/{result.Viewer}/index.m3u8",
            method = s.EncodeVideo ? PlaybackMethod.Transcode : PlaybackMethod.Remux,
            videoCodec = info?.VideoCodec, videoHeight = info?.Height,
            transcodeReasons = warnings,
            // only when the audio goes out copied does the client apply the gain itself
            clientGainDb = s.EncodeAudio ? null : clientGainDb
        });
    }

    /// <summary>
    /// Segments and the playlist. Segments only live for a few seconds, so a 404 on one
    /// is a normal race, not an error — except when the encode died, which is the one
    /// chance to say something useful.
    /// </summary>
    private static async Task<IResult> SessionFile(Guid id, string viewer, string file, ClaimsPrincipal principal,
        LiveSessionManager live, HttpContext http, CancellationToken ct)
    {
        var s = live.Get(id);
        // A viewer id only works for the user who joined with it. The file name allows no path
        // separators and only the playlist, the init segment or .m4s segments.
        if (s is null || !s.Viewers.TryGetValue(viewer, out var v) || v.UserId != AuthHelpers.UserId(principal) ||
            file.Contains('/') || file.Contains('\\') || file.Contains("..") ||
            (file != "index.m3u8" && file != "init.mp4" && !file.EndsWith(".m4s", StringComparison.Ordinal)))
            return Results.NotFound();

        live.Touch(s, v);
        // A failed encode is reported on the playlist fetch only. Segment requests go on to wait
        // and 404 like a normal race.
        if (s.Error is not null && file == "index.m3u8")
            return Results.Json(new { error = "stream_failed", message = s.Error }, statusCode: 502);

        var path = await LiveSessionManager.WaitForFileAsync(s, file, ct);
        if (path is null)
            return s.Error is not null
                ? Results.Json(new { error = "stream_failed", message = s.Error }, statusCode: 502)
                : Results.NotFound();

        http.Response.Headers.CacheControl = "no-store";
        // FileShare.Write|Delete — ffmpeg overwrites the playlist in place and deletes
        // segments as they age out, and exclusive sharing would make those writes fail
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // The whole file is buffered so the handle is released when the method returns, not
            // held while the client reads.
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms, ct);
            if (file.EndsWith(".m3u8", StringComparison.Ordinal))
                return Results.Text(System.Text.Encoding.UTF8.GetString(ms.ToArray()), "application/vnd.apple.mpegurl");
            return Results.Bytes(ms.ToArray(), file.EndsWith(".mp4", StringComparison.Ordinal) ? "video/mp4" : "video/iso.segment");
        }
        catch (FileNotFoundException) { return Results.NotFound(); }
    }

    // Channel logos, fetched from the provider once and cached on disk
    private static async Task<IResult> Logo(Guid id, MarqueeDb db, AppPaths paths, IHttpClientFactory httpFactory,
        MemoryTuning tuning, HttpContext http, CancellationToken ct)
    {
        var logoUrl = await db.Channels.AsNoTracking().Where(c => c.Id == id).Select(c => c.LogoUrl).FirstOrDefaultAsync(ct);
        if (logoUrl is null) return Results.NotFound();

        var dir = Path.Combine(paths.Artwork, "logos");
        // The cache key is the first 32 hex characters (128 bits) of the URL's SHA-256. Channels
        // sharing a logo URL share one file, and a changed URL gets a new file.
        var name = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(logoUrl)))[..32];
        // The extension comes from the content type of the original fetch, so lookup matches on
        // any extension other than an in-progress or leftover temp file.
        var cached = Directory.Exists(dir) ? Directory.EnumerateFiles(dir, name + ".*").FirstOrDefault(f => !f.EndsWith(".tmp", StringComparison.Ordinal)) : null;
        if (cached is null)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The fetch is capped at 15 seconds on top of the request's own cancellation.
                cts.CancelAfter(TimeSpan.FromSeconds(15));

                // Fetched through the same named client as the channel streams
                using var resp = await httpFactory.CreateClient("iptv").GetAsync(logoUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                var ext = (resp.Content.Headers.ContentType?.MediaType) switch
                {
                    "image/png" => ".png",
                    "image/jpeg" or "image/jpg" => ".jpg",
                    "image/webp" => ".webp",
                    "image/gif" => ".gif",
                    "image/svg+xml" => ".svg",
                    _ => null
                };
                // Content-Length is checked before reading when it is sent. The length is checked
                // again after reading because the header may be missing.
                if (!resp.IsSuccessStatusCode || ext is null || resp.Content.Headers.ContentLength is > 2_000_000)
                    return Results.NotFound();

                Directory.CreateDirectory(dir);
                var bytes = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                if (bytes.Length > 2_000_000) return Results.NotFound();
                cached = Path.Combine(dir, name + ext);
                // Writing to a uniquely named temp file and then moving it means readers never see
                // a partial logo. Concurrent fetches of the same logo don't collide, and the last
                // move wins.
                var temp = cached + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
                await File.WriteAllBytesAsync(temp, bytes, ct);
                File.Move(temp, cached, overwrite: true);
            }
            catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException or IOException) && !ct.IsCancellationRequested)
            {
                return Results.NotFound();   // the source may have vanished; the client falls back to a placeholder
            }
        }

        http.Response.Headers.CacheControl = "private, max-age=86400";
        // A provider-hosted SVG can carry script. Serving it from Marquee's origin would let that script read the viewer cookie, so every logo response confines itself regardless of type
        http.Response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; sandbox";
        // Anything other than the four listed extensions is served as JPEG, which covers .jpg.
        var type = Path.GetExtension(cached) switch { ".png" => "image/png", ".webp" => "image/webp", ".gif" => "image/gif", ".svg" => "image/svg+xml", _ => "image/jpeg" };
        return await tuning.Artwork.ServeAsync(cached, type, ct);
    }

    /// <summary>Whether an embedded audio codec plays straight out of this browser.</summary>
    internal static bool LiveAudioCopies(string codec, ClientCapabilities caps)
    {
        var normalized = PlaybackPlanner.NormalizeAudio(codec);
        // Only these five normalized codecs can ever be copied, and only if the browser lists the
        // normalized name.
        return normalized is "aac" or "mp2" or "mp3" or "ac3" or "eac3" && caps.AudioCodecs.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }
}
