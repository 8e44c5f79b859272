using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using Marquee.Server.Auth;
using Marquee.Server.Clients;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Infrastructure;
using Marquee.Server.Live;
using Marquee.Server.Media;
using Marquee.Server.Profiles;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Playback;

public static class PlaybackEndpoints
{
    public static void MapPlaybackEndpoints(this RouteGroupBuilder api)
    {
        // How this item can be played on this device.
        api.MapGet("/items/{id:guid}/playback-info", PlaybackInfo);

        api.MapPost("/playback/start", Start);
        api.MapDelete("/playback/sessions/{id:guid}", (Guid id, StreamSessionManager sessions, ClaimsPrincipal user) =>
        {
            // Another user must not be able to stop someone else's stream.
            var s = sessions.Get(id);
            // The answer is 204 whether or not the session exists or belongs to the caller.
            if (s is not null && s.UserId == user.UserId()) sessions.Stop(id);
            return Results.NoContent();
        });

        api.MapGet("/playback/stats", StreamStatsEndpoints.Get);

        api.MapGet("/playback/sessions/{id:guid}/{file}", SessionFile);

        // Direct play. The browser loads this exactly like a stream URL, so
        // permission is checked here rather than trusted to match the item.
        api.MapGet("/files/{id:guid}/stream", DirectFile);

        api.MapGet("/files/{id:guid}/subtitles/{key}.vtt", Subtitle);

        // Resume position, written as playback goes and stops.
        api.MapPost("/progress", ReportProgress);

        // The player bar's chapter markers and hover preview, both read from
        // what the scan already stored.
        api.MapGet("/files/{id:guid}/timeline", Timeline);
        api.MapGet("/files/{id:guid}/trickplay/{sheet:int}.jpg", TrickplaySheet);
    }

    private static async Task<IResult> PlaybackInfo(
        Guid id, ClaimsPrincipal principal, MarqueeDb db, SettingsService settings, CancellationToken ct)
    {
        // FirstAsync throws when the signed-in profile has no row.
        var profile = await db.Profiles.AsNoTracking()
            .Where(p => p.Id == principal.ProfileId()).FirstAsync(ct);
        var item = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, principal.Access())
            .FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null
            || item.Type is not (ItemType.Movie or ItemType.Episode or ItemType.Extra or ItemType.Video))
            return Results.NotFound();

        // An episode takes its show's title, and the show's original language
        // when it has none of its own.
        var show = item.ShowId is { } sid
            ? await db.Items.AsNoTracking().Where(i => i.Id == sid)
                .Select(i => new { i.Title, i.OriginalLanguage }).FirstOrDefaultAsync(ct)
            : null;
        var original = item.OriginalLanguage ?? show?.OriginalLanguage;

        // Files are tallest first, so files[0] is the same default version that start picks.
        var files = await db.Files.AsNoTracking().Where(f => f.ItemId == id)
            .OrderByDescending(f => f.Height).ToListAsync(ct);

        var progress = await db.Progress.AsNoTracking()
            .Where(p => p.ProfileId == profile.Id && p.ItemId == id).FirstOrDefaultAsync(ct);

        var prefs = TrackPreferences.From(profile);

        // "none"/"off" mean no subtitles; "original" follows the item's
        // original language.
        string? Pref(string? pref) => pref is "none" or "off"
            ? null
            : pref == "original"
                ? LanguageCodes.Normalize(original)
                : LanguageCodes.Normalize(pref);
        var transcoding = await settings.GetAsync<TranscodingSettings>(ct);
        var fileIds = files.Select(f => f.Id).ToList();
        var segments = (await db.Segments.AsNoTracking()
            .Where(x => fileIds.Contains(x.FileId)).ToListAsync(ct))
            .ToLookup(x => x.FileId);
        var behaviour = await settings.GetAsync<PlaybackBehaviourSettings>(ct);
        bool maySearch = await SubtitleEndpoints.MaySearchAsync(principal, settings, ct);
        // The list holds the preferred and fallback languages, then the languages from settings.
        // Nulls are dropped and duplicates removed, keeping the first position. It is empty when
        // searching isn't allowed.
        var external = maySearch
            ? new[] { Pref(profile.PreferredSubtitleLanguage), Pref(profile.FallbackSubtitleLanguage) }
                .Concat((await settings.GetAsync<MetadataSettings>(ct)).SubtitleLanguages
                    .Select(LanguageCodes.Normalize))
                .OfType<string>().Distinct().ToList()
            : [];

        return Results.Ok(new
        {
            Id = id,
            item.Title,
            Type = item.Type.ToString(),
            showTitle = show?.Title,
            item.SeasonNumber,
            item.EpisodeNumber,
            item.Artist,
            item.Year,
            resumeSeconds = progress is { PositionSeconds: >= 60 } ? progress.PositionSeconds : 0,
            mode = transcoding.Mode,
            capped = transcoding.Mode != TranscodeMode.Off && transcoding.AllowQualityReduction,
            profile.AutoplayNext, profile.AutoSkipIntro,
            behaviour.StillWatchingAfterEpisodes,
            maySearchSubtitles = maySearch, external,
            // Only worth asking when the first version offers more than one
            // audio language.
            subtitlePicked = profile.AskAudioLanguage
                && files.Count > 0
                && PlaybackEndpoints.Audio(files[0]).Select(a => a.Language ?? "und")
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1,
            files = files.Select(f => new
            {
                f.Id, FileName = principal.IsInRole("Admin") ? Path.GetFileName(f.Path) : null,
                f.Size, f.DurationSeconds,
                Usable = PlaybackPlanner.ContainerFamily(f.Container), f.VideoCodec, f.VideoProfile, f.BitDepth, f.Width, f.Height, f.DynamicRange,
                audio = PlaybackEndpoints.Audio(f).Select(a => new { a.Index, a.Codec, a.Language, a.Title, a.Channels }),
                subtitles = Marquee.Server.Media.LibraryScanner.Deserialize(f.SubtitlesJson)
                    .Select(s => new { s.Key, s.Codec, s.Language, s.Title, s.Forced, s.HearingImpaired, s.IsText, s.Source }),
                // Served as the title plays so a person can jump, or skip.
                segments = segments[f.Id].OrderBy(x => x.StartSeconds)
                    .Select(x => new { Kind = x.Kind, x.StartSeconds, x.EndSeconds }),
                // What the server will choose by itself.
                defaultAudio = TrackSelector.PickAudio(PlaybackEndpoints.Audio(f), original, prefs)?.Index,
                defaultSubtitle = TrackSelector.PickSubtitle(
                    Marquee.Server.Media.LibraryScanner.Deserialize(f.SubtitlesJson),
                    TrackSelector.PickAudio(PlaybackEndpoints.Audio(f), original, prefs), original, prefs)?.Key,
                // A scan that failed stays on record: "why didn't this play"
                // should not require the admin dialog to have been open.
                f.ProbeError
            })
        });
    }

    public sealed record StartRequest(
        Guid ItemId,
        Guid? FileId,
        int? AudioIndex,
        string? SubtitleKey,
        double StartSeconds,
        int? MaxHeight,
        ClientCapabilities Capabilities,
        string? Device,
        Guid? PreviousSessionId,
        // A bitrate cap from the player; null or zero means none.
        int? MaxBitrateKbps = null);

    // Plans playback and starts a stream session when the plan needs one.
    private static async Task<IResult> Start(
        StartRequest req, ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        StreamSessionManager sessions, NetworkShareConnector shares, FfmpegTools tools,
        LiveSessionManager live, HttpContext http, CancellationToken ct)
    {
        var (error, started) = await PrepareAsync(
            req, principal, db, settings, sessions, shares, tools, live, http, ct);
        // An error result wins. Otherwise the Started payload is returned.
        return error ?? Results.Ok(started);
    }

    internal static async Task<(IResult? Error, Started? Started)> PrepareAsync(
        StartRequest req, ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
        StreamSessionManager sessions, NetworkShareConnector shares, FfmpegTools tools,
        LiveSessionManager live, HttpContext http, CancellationToken ct)
    {
        var userId = principal.UserId()!.Value;
        var profile = await db.Profiles.AsNoTracking()
            .Where(p => p.Id == principal.ProfileId()).FirstAsync(ct);
        var item = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, principal.Access())
            .FirstOrDefaultAsync(i => i.Id == req.ItemId, ct);
        // The checks run in this order: the age filter, screen time, then the stream cap. All
        // three come before any file lookup or share connection.
        if (item is null) return (Results.NotFound(), null);
        var status = await new ScreenTimeService(db).StatusAsync(profile, ct);
        if (status?.Blocked is not null)
            return (ScreenTimeEndpoints.BlockedResult(status), null);
        var limited = await PlaybackEndpoints.StreamLimitAsync(
            db, settings, sessions, http, userId, item.Id, ct);
        if (limited is not null) return (limited, null);

        // FileId is explicit when the client picked a version, otherwise the
        // tallest version.
        var file = await db.Files.AsNoTracking()
            .Where(f => f.ItemId == item.Id
                && (req.FileId == null || f.Id == req.FileId))
            .OrderByDescending(f => f.Height).FirstOrDefaultAsync(ct);
        if (file is null) return (Results.NotFound(), null);

        // The earlier session is stopped only when it belongs to the caller. Another user's
        // session id is ignored.
        if (req.PreviousSessionId is { } prior)
        {
            var s = sessions.Get(prior);
            if (s is not null && s.UserId == userId) sessions.Stop(prior);
        }

        await shares.EnsureConnectedAsync(file.Path, ct);
        // A file that is recorded but missing on disk answers 409, not 404, so the client can tell
        // it apart from an unknown item.
        if (!System.IO.File.Exists(file.Path)) return (Results.Conflict(new { error = "file_unavailable" }), null);

        var ts = await settings.GetAsync<TranscodingSettings>(ct);
        tools.Configure(ts.FfmpegFolder);

        // The item's own original language first, the show's otherwise.
        var show = item.ShowId is { } sid
            ? await db.Items.AsNoTracking().Where(i => i.Id == sid)
                .Select(i => new { i.OriginalLanguage, i.Title }).FirstOrDefaultAsync(ct)
            : null;
        var original = item.OriginalLanguage ?? show?.OriginalLanguage;

        var prefs = TrackPreferences.From(profile);
        var audio = Audio(file);
        var subtitles = Marquee.Server.Media.LibraryScanner.Deserialize(file.SubtitlesJson);
        var ai = req.AudioIndex is { } chosen
            ? audio.FirstOrDefault(a => a.Index == chosen)
            : TrackSelector.PickAudio(audio, original, prefs);
        // An AudioIndex that matches no track, or a picker that found none, falls back to the
        // first track. The result is null only when the file has no audio.
        ai ??= audio.FirstOrDefault();
        // A null SubtitleKey lets the server choose. An empty string means no subtitles. A key
        // matching no track also gives none.
        var sub = req.SubtitleKey is null ? TrackSelector.PickSubtitle(subtitles, ai, original, prefs)
            : req.SubtitleKey == "" ? null
            : subtitles.FirstOrDefault(s => s.Key == req.SubtitleKey);
        var defaultAudio = audio.FirstOrDefault(a => a.Default) ?? audio.FirstOrDefault();

        // A signed-in device gets the client limits from settings; a remote
        // client also gets its account's speed cap.
        int? maxHeight = req.MaxHeight;
        // Settings limits apply only to requests that carry a device id. Others keep the requested
        // height.
        if (principal.DeviceId() is not null)
            maxHeight = ClientLimits.MaxHeight(
                req.MaxHeight, file.Bitrate, file.Height,
                await settings.GetAsync<ClientSettings>(ct));

        bool limitedRemote = false;
        var remote = http.Connection.RemoteIpAddress;
        // An IPv4-mapped IPv6 address is unwrapped so the local-network test sees the plain IPv4
        // form.
        if (remote is not null && !NetworkAddress.IsLocal(
            remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote))
        {
            var who = await db.Users.AsNoTracking()
                .Where(u => u.Id == userId).FirstOrDefaultAsync(ct);
            if (who is not null &&
                await GroupAccess.RemoteMaxMbpsAsync(db, who, ct) is int remoteMaxMbps)
            {
                var fittedHeight = ClientLimits.FitBitrate(
                    maxHeight, file.Bitrate, file.Height,
                    remoteMaxMbps);
                // The warning is raised only when the account cap actually changed the height
                // limit.
                limitedRemote = fittedHeight != maxHeight;
                maxHeight = fittedHeight;
            }
        }

        PlaybackPlan plan;
        try
        {
            plan = PlaybackPlanner.Plan(
                file.Container, file.VideoCodec, file.Height, file.DynamicRange,
                ai, sub, req.Capabilities, ts,
                new PlaybackRequestOptions(
                    maxHeight,
                    ai is null || ai.Index == defaultAudio?.Index,
                    req.MaxBitrateKbps is > 0 ? (long)req.MaxBitrateKbps * 1000 : null,
                    file.Bitrate));
        }
        catch (PlaybackNotPossibleException e)
        {
            return (Results.Conflict(new { error = e.Code, detail = e.Detail }), null);
        }

        var warnings = plan.Warnings.ToList();
        if (limitedRemote && plan.TargetHeight is not null) warnings.Add("remote_limit");

        EncoderOptions? encoder = null;
        if (plan.EncodeVideo)
        {
            var (tuned, note) = await tools.ResolveAsync(ts, plan.ToneMap);
            encoder = tuned;
            if (note is not null) warnings.Add(note);
        }
        // The transcode cap counts stream sessions and live sessions together. This runs after
        // encoder resolution, so a busy server still answers 409 here.
        if (plan.Method == PlaybackMethod.Transcode
            && sessions.ActiveTranscodes + live.ActiveTranscodes >= ts.MaxTranscodes)
            return (Results.Conflict(new { error = "server_busy" }), null);

        // Levelling the player applies itself; the loudness figure only holds
        // for the track it was measured on.
        var clientLevelling = plan.LevelOnClient && ai is not null
            ? AudioLevelling.Filter(ts, file.LoudnessAudioIndex == ai.Index ? file.Loudness : null, false)
            : null;

        // Direct play hands the browser the file itself; anything else runs
        // through a stream session.
        Guid? sessionId = default;
        double offset = default;
        string url;
        if (plan.Method != PlaybackMethod.DirectPlay)
        {
            // A negative start offset is clamped to 0.
            offset = Math.Max(0, req.StartSeconds);
            var levelling = plan.LevelAudio && ai is not null
                ? AudioLevelling.Filter(ts, file.LoudnessAudioIndex == ai.Index ? file.Loudness : null, false)
                : null;
            var keepChannels = plan.KeepAudioChannels && ai is not null
                ? Math.Clamp(Math.Min(ai.Channels, req.Capabilities.MaxAudioChannels ?? 6), 1, 6) : 2;
            var session = sessions.Start(userId, item.Id, file.Id, req.Device ?? "Browser", new StreamRequest(
                file.Path, ai?.Index, plan.BurnSubtitle ? sub : null, offset, file.Width, file.Height, file.Bitrate, plan, encoder,
                file.VideoCodec,
                levelling,
                keepChannels));
            sessionId = session.Id;
            url = $"/api/playback/sessions/{session.Id}/index.m3u8";
        }
        else url = $"/api/files/{file.Id}/stream";

        return (null, new Started(
            plan.Method,
            url,
            sessionId, offset, file.DurationSeconds, file.Id,
            ai?.Index, sub?.Key,
            // Text subtitles are served as WebVTT, shifted by the stream's
            // start offset.
            (sub is not null && sub.IsText) ? $"/api/files/{file.Id}/subtitles/{sub.Key}.vtt?offset={
                offset.ToString(CultureInfo.InvariantCulture)}" : null,
            plan.BurnSubtitle,
            plan.Reasons, warnings, file.Container ?? "", clientLevelling?.Filter, clientLevelling?.Label,
            plan.SubtitleOnClient ? sub?.Index : null,
            !plan.EncodeVideo ? file.Bitrate : StreamSessionManager.VideoBitrate(file.Bitrate, plan) + (ai is null ? 0 : StreamSessionManager.AudioBitrate(2)),
            plan.EncodeVideo && plan.TargetHeight is { } tgt && file.Height is { } hgt
                ? Math.Min(tgt, hgt) : file.Height));
    }

    private static async Task<IResult> SessionFile(Guid id, string file, ClaimsPrincipal principal, StreamSessionManager sessions, CancellationToken ct)
    {
        var s = sessions.Get(id);
        // Any path separator or ".." is refused, so only files directly in the session folder are
        // served.
        if (s is null || s.UserId != principal.UserId()
            // Only plain file names inside the session's folder.
            || file.Contains('/') || file.Contains('\\') || file.Contains(".."))
            return Results.NotFound();
        // Screen time is checked on every segment request, so a block takes effect mid-stream.
        if (ScreenTimeService.IsBlocked(principal.ProfileId()))
            return ScreenTimeEndpoints.BlockedResult(null);

        var path = await sessions.WaitForFileAsync(s, file, ct);
        if (path is null)
            return s.Error is null ? Results.NotFound() : Results.Json(new { error = "stream_failed", detail = s.Error }, statusCode: 502);

        // Manifests are read whole while ffmpeg may still be rewriting them.
        if (file.EndsWith(".m3u8", StringComparison.Ordinal))
        {
            // FileShare.ReadWrite | Delete lets the writer keep updating or replacing the manifest
            // while it is read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            return Results.Text(await reader.ReadToEndAsync(ct), "application/vnd.apple.mpegurl");
        }
        return Results.File(path,
            file.EndsWith(".mp4", StringComparison.Ordinal) ? "video/mp4" : "video/iso.segment",
            // Segments are fetched whole, one request each.
            enableRangeProcessing: false);
    }

    // --- Timeline ---------------------------------------------------------

    private static async Task<IResult> Timeline(Guid id, MarqueeDb db, ClaimsPrincipal principal, CancellationToken ct)
    {
        // The same age rule that guards the file guards its chapters and
        // trickplay too.
        var file = await db.Files.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id, ct);
        if (file is null || !await MaySeeAsync(db, principal, file, ct)) return Results.NotFound();
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var chapters = file.ChaptersJson is null
            ? new List<Chapter>()
            : JsonSerializer.Deserialize<List<Chapter>>(file.ChaptersJson, json) ?? new();
        return Results.Ok(new
        {
            chapters,
            trickplay = file.TrickplayJson is null
                ? null
                : JsonSerializer.Deserialize<TrickplayInfo>(file.TrickplayJson, json)
        });
    }

    private static async Task<IResult> TrickplaySheet(
        Guid id, int sheet, MarqueeDb db, ClaimsPrincipal principal, TrickplayGenerator trickplay, HttpContext http, CancellationToken ct)
    {
        var file = await db.Files.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id, ct);
        if (file is null || sheet < 0 || !await MaySeeAsync(db, principal, file, ct)) return Results.NotFound();
        // Sheet numbers are zero-based in the URL and one-based, three digits, on disk: sheet 0
        // reads "001.jpg". Negative numbers are refused above.
        var path = Path.Combine(trickplay.Folder(id), $"{sheet + 1:000}.jpg");
        if (!System.IO.File.Exists(path)) return Results.NotFound();
        // Sheets don't change once generated, so the browser keeps them.
        http.Response.Headers.CacheControl = "private, max-age=604800";
        return Results.File(path, "image/jpeg");
    }

    // The item's classification decides; an episode inherits its show's.
    private static async Task<bool> MaySeeAsync(MarqueeDb db, ClaimsPrincipal principal, MediaFile file, CancellationToken ct)
    {
        var item = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == file.ItemId, ct);
        if (item is null) return false;
        MediaItem? show = item.ShowId is { } showId
            ? await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == showId, ct)
            : null;
        return AgeFilter.Allows(principal.Access(), item, show);
    }

    // --- File stream ------------------------------------------------------

    /// <summary>
    /// The file itself, served with byte ranges, for direct play.
    /// </summary>
    private static async Task<IResult> DirectFile(
        Guid id, MarqueeDb db, NetworkShareConnector shares, ClaimsPrincipal principal, CancellationToken ct)
    {
        // Same classification gate as every other file read — without it a
        // browser that never sees a film still has its bytes.
        var file = await db.Files.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id, ct);
        if (file is null || !await MaySeeAsync(db, principal, file, ct)) return Results.NotFound();
        if (ScreenTimeService.IsBlocked(principal.ProfileId()))
            return ScreenTimeEndpoints.BlockedResult(null);

        // Connects the share on demand. A local path costs nothing.
        await shares.EnsureConnectedAsync(file.Path, ct);
        if (!System.IO.File.Exists(file.Path)) return Results.NotFound();

        // The browser's media element picks the demuxer from this type.
        var ext = Path.GetExtension(file.Path).ToLowerInvariant();
        var type = ext switch
        {
            ".mp4" or ".m4v" => "video/mp4",
            ".webm" => "video/webm",
            ".mov" => "video/quicktime",
            ".mkv" => "video/x-matroska",
            _ => "application/octet-stream"
        };

        return Results.File(file.Path, type, enableRangeProcessing: true);
    }

    private static async Task<IResult> Subtitle(
        Guid id, string key, double? offset, MarqueeDb db, SubtitleConverter converter, NetworkShareConnector shares, ClaimsPrincipal principal, CancellationToken ct)
    {
        var file = await db.Files.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id, ct);
        // A file the caller may not see is treated as missing, so both cases answer the same 404.
        if (file is not null && !await MaySeeAsync(db, principal, file, ct)) file = null;
        var sub = file is null ? null
            : LibraryScanner.Deserialize(file.SubtitlesJson).FirstOrDefault(s => s.Key == key);
        if (file is null || sub is null || !sub.IsText) return Results.NotFound();

        // An external subtitle is a file next to the video; either may sit on
        // a share, so connect it first.
        await shares.EnsureConnectedAsync(sub.ExternalPath ?? file.Path, ct);

        try
        {
            var path = await converter.GetVttAsync(file.Id, file.Path, sub, ct);
            var text = await System.IO.File.ReadAllTextAsync(path, ct);
            // Cue times are shifted by the stream's start offset, 0 when none is given.
            return Results.Text(SubtitleConverter.Shift(text, offset ?? 0), "text/vtt; charset=utf-8");
        }
        catch (InvalidDataException e)
        {
            // A subtitle that cannot be converted answers with a problem response, not an
            // unhandled error.
            return Results.Problem(e.Message);
        }
    }

    // --- Progress ---------------------------------------------------------

    /// <summary>
    /// Refuses a new stream once the account is at its stream cap. Streams
    /// reported by players and running stream sessions both count, each title
    /// once, leaving out the title being started.
    /// </summary>
    internal static async Task<IResult?> StreamLimitAsync(
        MarqueeDb db, SettingsService settings, StreamSessionManager sessions,
        HttpContext http, Guid userId, Guid itemId, CancellationToken ct)
    {
        var account = await db.Users.AsNoTracking()
            .Where(u => u.Id == userId).FirstOrDefaultAsync(ct);
        if (account is null)
            return null;
        var security = await settings.GetAsync<SecuritySettings>(ct);
        var max = await GroupAccess.MaxStreamsAsync(
            db, account, security.MaxStreamsPerAccount, ct);
        // With no account row or no cap, nothing is limited.
        if (max is not int cap)
            return null;
        var nowPlaying = http.RequestServices.GetRequiredService<NowPlaying>();
        // The count uses distinct item ids from both sources, leaving out the item being started.
        // With a cap of 2 and A and B running, starting A again counts 1 and is allowed. Starting
        // C counts 2 and gets 429.
        var current = nowPlaying.Current()
            .Where(e => e.UserId == userId && e.ItemId != itemId)
            .Select(e => e.ItemId)
            .Concat(sessions.Sessions
                .Where(s => s.UserId == userId && !s.Exited && s.ItemId != itemId)
                .Select(s => s.ItemId))
            .Distinct()
            .Count();
        if (current >= cap)
            return Results.Json(new { error = "too_many_streams", max = cap }, statusCode: 429);
        return null;
    }

    private static Task<IResult> ReportProgress(
        ProgressRequest req, ClaimsPrincipal principal, MarqueeDb db, NowPlaying nowPlaying, HttpContext http, CancellationToken ct)
        => ReportProgressAsync(req, principal, db, nowPlaying, http, ct);

    internal static async Task<IResult> ReportProgressAsync(
        ProgressRequest req, ClaimsPrincipal principal, MarqueeDb db, NowPlaying nowPlaying, HttpContext http, CancellationToken ct)
    {
        var userId = principal.UserId()!.Value;
        var profileId = principal.ProfileId()!.Value;
        // A "stopped" report skips this check so its final position is still recorded.
        if (req.State != "stopped" && nowPlaying.TakeStop(userId, req.ItemId, out var reason))
            return Results.Json(new { error = "stopped_by_admin", reason }, statusCode: 409);
        var item = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == req.ItemId, ct);
        // A zero or negative duration is turned away here, so the division in the finished check
        // never divides by zero.
        if (item is null || req.DurationSeconds <= 0) return Results.NotFound();

        // Extras keep no resume position, so their row is never stored.
        var progress = item.Type == ItemType.Extra
            ? new PlaybackProgress { ProfileId = profileId, ItemId = req.ItemId }
            : await db.Progress
                .FirstOrDefaultAsync(p => p.ProfileId == profileId && p.ItemId == req.ItemId, ct);
        if (progress is null) db.Progress.Add(progress = new() { ProfileId = profileId,
            ItemId = req.ItemId });

        // A view counts as finished at 90% of the duration. With a 5400 s title, a beat at 4860 s
        // or later finishes it, and the resume position resets to 0.
        var finished = req.PositionSeconds / req.DurationSeconds >= 0.9;
        if (finished)
        {
            // PlayCount goes up only if a resume position was kept or the title was not yet
            // watched. Once a finish has reset the position to 0, later finishing beats do not
            // count it again.
            if (progress.PositionSeconds > 0 || !progress.Watched) progress.PlayCount++;
            progress.Watched = true;
            progress.PositionSeconds = 0;
        }
        else progress.PositionSeconds = req.PositionSeconds;
        progress.DurationSeconds = req.DurationSeconds;
        progress.UpdatedAtUtc = DateTime.UtcNow;
        progress.Device = req.Device;
        progress.HiddenFromContinue = false;

        // The episode and its show: the history row and the now-playing title
        // both name the show.
        var show = item.ShowId is { } sid
            ? await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == sid, ct)
            : null;
        await RecordPlayAsync(db, userId, profileId, item, show, req, finished, http, ct);

        // Progress is saved before the screen-time check, so a profile that gets blocked still
        // keeps its position.
        await db.SaveChangesAsync(ct);

        // A profile that has run out of screen time is stopped on its next
        // heartbeat.
        if (req.State == "playing" && await new ScreenTimeService(db).StatusAsync(profileId, ct) is { Blocked: not null } blocked)
        {
            nowPlaying.Remove(userId, req.ItemId);
            return ScreenTimeEndpoints.BlockedResult(blocked);
        }

        // A stop or a finish clears the now-playing entry. Anything else refreshes it.
        if (req.State == "stopped" || finished)
        {
            nowPlaying.Remove(userId, req.ItemId);
        }
        else
        {
            var title = show is null ? item.Title
                : item.Type == ItemType.Extra ? $"{show.Title} · {item.Title}"
                : $"{show.Title} · S{item.SeasonNumber:00}E{item.EpisodeNumber:00} {item.Title}";
            nowPlaying.Update(new NowPlayingEntry(
                userId, principal.Identity?.Name + (principal.ProfileId() == userId ? "" : " · " + principal.ProfileName()),
                item.Id,
                title,
                req.Method.GetValueOrDefault(), req.PositionSeconds, req.DurationSeconds,
                req.State, req.Device ?? "Browser", req.Reason, DateTime.UtcNow,
                LoginLog.Address(http), LoginLog.IsRemote(http),
                req.Quality, req.Subtitles ?? false, LoginLog.Browser(http),
                false, null));
        }
        return Results.NoContent();
    }

    /// <summary>
    /// Keeps one history row per viewing: beats within 30 minutes of the last
    /// one extend the same row, while playing a finished viewing again from
    /// near the start opens a new one.
    /// </summary>
    private static async Task RecordPlayAsync(
        MarqueeDb db, Guid userId, Guid profileId, MediaItem item, MediaItem? show,
        ProgressRequest req, bool finished, HttpContext http, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var since = now.AddMinutes(-30);
        var current = await db.Plays
            .Where(x => x.ProfileId == profileId && x.ItemId == item.Id && x.LastSeenUtc >= since)
            .OrderByDescending(x => x.LastSeenUtc)
            .FirstOrDefaultAsync(ct);

        // The previous viewing finished and this one is back near the start:
        // that's a replay, not more of the same viewing.
        if (current is not null && current.Completed
            && req.PositionSeconds < req.DurationSeconds * 0.1)
            current = null;

        if (current is null)
        {
            // A stop with no open viewing records nothing, and no empty row is created.
            if (req.State == "stopped") return;
            current = new PlayRecord
            {
                UserId = userId, ProfileId = profileId, ItemId = item.Id, ShowId = item.ShowId,
                LibraryId = item.LibraryId, ItemType = item.Type,
                Title = item.Title, ShowTitle = show?.Title,
                SeasonNumber = item.SeasonNumber, EpisodeNumber = item.EpisodeNumber,
                StartedAtUtc = now, LastSeenUtc = now
            };
            db.Plays.Add(current);
        }
        else if (req.State == "playing") current.WatchedSeconds +=
            Math.Clamp((now - current.LastSeenUtc).TotalSeconds, 0, 30);
        current.LastSeenUtc = now;
        current.PositionSeconds = req.PositionSeconds;
        current.DurationSeconds = req.DurationSeconds;
        // Completed and Subtitles only ever turn on for a row. A later beat cannot clear them.
        current.Completed |= finished;
        // The device name is cut to at most 100 characters.
        current.Device = (req.Device ?? "Browser")[..Math.Min(100, (req.Device ?? "Browser").Length)];
        if (http.Connection.RemoteIpAddress is { } remote)
        {
            remote = remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote;
            current.IpAddress = remote.ToString();
            current.Remote = !NetworkAddress.IsLocal(remote);
        }
        // The client description is taken from the first beat that sets it, and is kept after
        // that.
        current.Client ??= UserAgent.Describe(http.Request.Headers.UserAgent.ToString());
        // A later beat never downgrades the recorded method.
        if (req.Method is { } method && method >= current.Method)
        {
            current.Method = method;
            current.Reason = Clip(req.Reason, 300) ?? current.Reason;
        }
        current.Quality = Clip(req.Quality, 20) ?? current.Quality;
        current.Subtitles |= req.Subtitles ?? false;
    }

    private static string? Clip(string? value, int max)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(max, value.Trim().Length)];

    // --- Helpers ----------------------------------------------------------

    /// <summary>An empty string and a missing column mean the same thing.</summary>
    internal static List<Marquee.Server.Media.AudioStream> Audio(MediaFile f)
        => string.IsNullOrEmpty(f.AudioJson)
            ? []
            : System.Text.Json.JsonSerializer.Deserialize<List<Marquee.Server.Media.AudioStream>>(
                    f.AudioJson, LibraryScanner.Json) ?? [];

    // Body of POST /progress, sent as the player plays, pauses and stops.
    public sealed record ProgressRequest(
        Guid ItemId, double PositionSeconds, double DurationSeconds,
        string State, PlaybackMethod? Method, string? Device,
        string? Reason, string? Quality = null, bool? Subtitles = null);

    // What /playback/start answers: where to load the stream from and how it
    // was planned.
    public sealed record Started(
        PlaybackMethod Method, string Url,
        Guid? SessionId, double OffsetSeconds, double? DurationSeconds,
        Guid FileId, int? AudioIndex, string? SubtitleKey,
        string? SubtitleUrl, bool SubtitleBurned, IReadOnlyList<string> Reasons,
        List<string> Warnings, string Container,
        // Loudness levelling for the player to apply itself.
        string? AudioFilter = null, string? AudioFilterLabel = null,
        // Set when the player shows the subtitle track itself.
        int? SubtitleStreamIndex = null,
        // Expected bitrate and height of what the player will receive.
        long? Bitrate = null,
        int? Height = null);
}
