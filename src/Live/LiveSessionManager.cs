using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;
using Marquee.Server.Playback;

namespace Marquee.Server.Live;

public sealed class LiveSessionManager : IHostedService, IDisposable
{
    public sealed record JoinRequest(
        Guid ChannelId,
        string ChannelName,
        Guid SourceId,
        string Url,
        string? UserAgent,
        bool EncodeVideo,
        bool EncodeAudio,
        int? SourceHeight,
        EncoderOptions? Encoder,
        int MaxStreams,
        int MaxTranscodes,
        int VodTranscodes,
        string? AudioFilter = null,
        string? AudioCodec = null);

    public sealed record JoinResult(LiveSession? Session, string? Viewer, string? Error);

    public const double SegmentSeconds = 4d;
    internal static readonly TimeSpan ViewerTimeout = TimeSpan.FromSeconds(30);
    private readonly AppPaths _paths;
    private readonly FfmpegTools _tools;
    private readonly NowPlaying _nowPlaying;
    private readonly RecorderRegistry _recorders;
    private readonly ILogger<LiveSessionManager> _log;
    private readonly ConcurrentDictionary<Guid, LiveSession> _sessions = new();
    private readonly ConcurrentDictionary<Guid, (LiveStreamInfo Info, DateTime Probed)> _probes = new();
    private static readonly TimeSpan ProbeCacheTime = TimeSpan.FromHours(6);
    private readonly SemaphoreSlim _startLock = new(1, 1);
    private Timer? _timer;

    public LiveSessionManager(AppPaths paths, FfmpegTools tools, NowPlaying nowPlaying,
        RecorderRegistry recorders, ILogger<LiveSessionManager> log)
    {
        _paths = paths; _tools = tools; _nowPlaying = nowPlaying; _recorders = recorders; _log = log;
    }

    /// <summary>
    /// Returns a snapshot, so callers can enumerate it while sessions come and go.
    /// </summary>
    public IReadOnlyCollection<LiveSession> Sessions => _sessions.Values.ToList();
    public int ActiveTranscodes => _sessions.Values.Count(s => s.EncodeVideo && !s.Exited);

    public int StreamsFor(Guid sourceId) =>
        _sessions.Values.Count(s => s.SourceId == sourceId && !s.Exited) + _recorders.CountFor(sourceId);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The first run comes 5 s after start, then one every 5 s.
        _timer = new Timer(_ => Maintain(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _timer?.Dispose();
        foreach (var id in _sessions.Keys)
        {
            Stop(id);
        }
        return Task.CompletedTask;
    }

    public async Task<LiveStreamInfo> ProbeAsync(Guid channelId, string url, string? userAgent, CancellationToken ct)
    {
        // Probe results are cached per channel for 6 hours. A failed probe throws before anything
        // is cached, so the next call probes again.
        if (_probes.TryGetValue(channelId, out var hit) && DateTime.UtcNow - hit.Probed < ProbeCacheTime)
        {
            return hit.Info;
        }
        var args = new List<string> { "-v", "error", "-print_format", "json", "-show_format", "-show_streams",
            "-protocol_whitelist", ProtocolWhitelist };
        if (IsHttp(url))
        {
            // The value is in microseconds: 10000000 is 10 s.
            args.AddRange(["-rw_timeout", "10000000"]);
            if (!string.IsNullOrWhiteSpace(userAgent))
            {
                args.AddRange(["-user_agent", userAgent]);
            }
        }
        // The analyze duration is 3 s (3000000 µs), and the probe size is 5000000 bytes.
        args.AddRange(["-analyzeduration", "3000000", "-probesize", "5000000", url]);

        var run = await FfmpegTools.RunAsync(_tools.FfprobePath, args, TimeSpan.FromSeconds(20), ct);
        if (run.ExitCode != 0)
        {
            throw new InvalidDataException(FfmpegTools.LastLine(run.StdErr));
        }
        // Only codec and geometry matter for a live stream.
        var media = MediaProbe.Parse(run.StdOut);
        var info = new LiveStreamInfo(
            media.VideoCodec,
            media.Width,
            media.Height,
            media.Audio.FirstOrDefault()?.Codec,
            media.VideoCodec is not null,
            media.Audio.Count > 0);
        _probes[channelId] = (info, DateTime.UtcNow);
        return info;
    }

    public void ForgetProbe(Guid channelId) => _probes.TryRemove(channelId, out _);

    public async Task<JoinResult> JoinAsync(JoinRequest r, LiveViewer viewer, CancellationToken ct)
    {
        // One lock around the check and the start, so two joins cannot each start an ffmpeg for
        // the same channel or both slip under a limit. An encoding session can serve a viewer who
        // only needs copy, but a copy session never serves one who needs encoding.
        await _startLock.WaitAsync(ct);
        try
        {
            // Tuners are the scarce resource, so anyone already pulling the channel
            // joins the same ffmpeg that is running.
            var existing = _sessions.Values.FirstOrDefault(s => s.ChannelId == r.ChannelId
                && !s.Exited
                && s.Error is null
                && (s.EncodeVideo || !r.EncodeVideo)
                && (s.EncodeAudio || !r.EncodeAudio));
            if (existing is null)
            {
                // A MaxStreams of 0 or less means no tuner limit. Exited sessions are not counted,
                // but recordings on the source are.
                if (r.MaxStreams > 0 && StreamsFor(r.SourceId) >= r.MaxStreams)
                {
                    return new JoinResult(null, null, "live_busy");
                }
                // On-demand transcodes count against the same budget, so live and on-demand video
                // share one encoder limit. Audio-only encoding is not counted.
                if (r.EncodeVideo && ActiveTranscodes + r.VodTranscodes >= r.MaxTranscodes)
                {
                    return new JoinResult(null, null, "server_busy");
                }
                existing = Start(r);
            }
            var key = Guid.NewGuid().ToString("N");
            existing.Viewers[key] = viewer;
            Touch(existing, viewer);
            return new JoinResult(existing, key, null);
        }
        finally
        {
            _startLock.Release();
        }
    }

    public LiveSession? Get(Guid id) => _sessions.TryGetValue(id, out var s) ? s : null;

    /// <summary>
    /// An ffmpeg that is already keeping this channel alive, borrowed for a
    /// recording. A copy channel is preferred so the recording does not ask for
    /// encoder capacity the viewers are not using; an encoded session will serve.
    /// The recording holds a viewer key like any other, so the stream stays up
    /// while that key is kept alive.
    /// </summary>
    public (Guid SessionId, string ViewerKey, string PlaylistPath)? Borrow(Guid channelId, bool copyOnly)
    {
        // Sorting on EncodeVideo puts copy sessions (false) first.
        var session = _sessions.Values
            .Where(s => s.ChannelId == channelId && !s.Exited && s.Error is null && (!copyOnly || !s.EncodeVideo))
            .OrderBy(s => s.EncodeVideo)
            .FirstOrDefault();
        if (session is null)
        {
            return null;
        }
        var key = "rec-" + Guid.NewGuid().ToString("N");
        // The recording's viewer is never passed to Touch, so it adds no now-playing entry.
        session.Viewers[key] = new LiveViewer(Guid.Empty, "Recording", "NO-Flix");
        return (session.Id, key, Path.Combine(session.Directory, "index.m3u8"));
    }

    public bool KeepAlive(Guid sessionId, string key)
    {
        var session = Get(sessionId);
        // Returns false once ffmpeg has exited, even if the key is still held, so a recording can
        // tell the stream is gone.
        if (session is null || session.Exited || !session.Viewers.TryGetValue(key, out var viewer))
        {
            return false;
        }
        viewer.LastSeenUtc = DateTime.UtcNow;
        return true;
    }

    public void Release(Guid sessionId, string key)
    {
        var session = Get(sessionId);
        if (session is not null)
        {
            Leave(session, key);
        }
    }

    /// <summary>True while an ffmpeg is already keeping this channel alive.</summary>
    public bool HasSession(Guid channelId) =>
        _sessions.Values.Any(s => s.ChannelId == channelId && !s.Exited && s.Error is null);

    public void Touch(LiveSession session, LiveViewer viewer)
    {
        viewer.LastSeenUtc = DateTime.UtcNow;
        _nowPlaying.Update(new NowPlayingEntry(
            viewer.UserId, viewer.Name,
            session.ChannelId, session.ChannelName,
            session.EncodeVideo ? PlaybackMethod.Transcode : PlaybackMethod.Remux,
            0, 0, "playing", viewer.Device, "live", DateTime.UtcNow, Live: true));
    }

    public void Leave(LiveSession session, string viewerKey)
    {
        if (session.Viewers.TryRemove(viewerKey, out var viewer))
        {
            _nowPlaying.Remove(viewer.UserId, session.ChannelId);
        }
        // The last viewer to leave stops ffmpeg at once rather than waiting for Maintain.
        if (session.Viewers.IsEmpty)
        {
            Stop(session.Id);
        }
    }

    private LiveSession Start(JoinRequest r)
    {
        var id = Guid.NewGuid();
        var dir = Path.Combine(_paths.Transcode, "live-" + id.ToString("N"));
        Directory.CreateDirectory(dir);

        var psi = new ProcessStartInfo(_tools.FfmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            WorkingDirectory = dir
        };
        foreach (var a in BuildArguments(r, dir))
        {
            psi.ArgumentList.Add(a);
        }
        var process = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg did not start");
        var session = new LiveSession
        {
            Id = id,
            ChannelId = r.ChannelId,
            ChannelName = r.ChannelName,
            SourceId = r.SourceId,
            EncodeVideo = r.EncodeVideo,
            EncodeAudio = r.EncodeAudio,
            AudioCodec = r.AudioCodec,
            Directory = dir,
            Process = process
        };

        var tail = new ConcurrentQueue<string>();
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }
            tail.Enqueue(e.Data);
            // Trims the queue back to 20 lines. Lines arrive on another thread, so the check and
            // the dequeue are done in a loop.
            while (tail.Count > 20 && tail.TryDequeue(out var _))
            {
            }
        };
        process.EnableRaisingEvents = true;
        // This runs on a thread-pool thread once ffmpeg has exited, whoever ended it.
        process.Exited += (_, _) =>
        {
            // A Stop that killed this process has already removed the session,
            // so a death we did not ask for is a session that is still registered.
            if (!_sessions.ContainsKey(id))
            {
                return;
            }
            // Only the last 20 stderr lines are kept. The error shows the last 3, or the exit code
            // when ffmpeg wrote nothing.
            session.Error = tail.IsEmpty ? $"ffmpeg exit code {process.ExitCode}" : string.Join(" | ", tail.TakeLast(3));
            _log.LogWarning("Live {Channel} ended: {Error}", r.ChannelName, session.Error);
            // A hardware encoder that died before the first playlist was written
            // is taken to be unusable.
            if (r.Encoder is { IsHardware: true } && r.EncodeVideo
                && !File.Exists(Path.Combine(dir, "index.m3u8")))
            {
                _tools.MarkFailed(r.Encoder.Kind, string.Join(" | ", tail));
            }
        };
        // Must come after the handlers are attached, so no early stderr line is lost.
        process.BeginErrorReadLine();

        // The session is registered only after ffmpeg has started. A start that throws leaves
        // nothing in the table, but its directory stays behind.
        _sessions[id] = session;
        _log.LogInformation("Live {Channel} started ({Mode})", r.ChannelName,
            r.EncodeVideo ? "transcode" : "copy");
        return session;
    }

    public void Stop(Guid id)
    {
        // Removing first makes Stop safe to call twice. It also tells the Exited handler that this
        // death was asked for.
        if (!_sessions.TryRemove(id, out var session))
        {
            return;
        }
        foreach (var viewer in session.Viewers.Values)
        {
            _nowPlaying.Remove(viewer.UserId, session.ChannelId);
        }
        try
        {
            if (!session.Process.HasExited)
            {
                // Kills the whole tree so no child process keeps holding the source.
                session.Process.Kill(true);
                // Waits at most 5 s. The delete below then retries in case the files are still
                // held.
                session.Process.WaitForExit(5000);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // It was already gone; only the directory is left to clean up.
        }
        // ffmpeg may still hold its files for a moment, so the delete is retried.
        _ = Task.Run(async () =>
        {
            // Five tries, 1 s apart. After that the directory is left in place.
            for (var i = 0; i < 5; i++)
            {
                try
                {
                    Directory.Delete(session.Directory, true);
                    break;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    await Task.Delay(1000);
                }
            }
        });
        _log.LogInformation("Live {Channel} stopped", session.ChannelName);
    }

    /// <summary>
    /// The playlist and segments are written by a separate process, so anything
    /// that asks for them has to wait for that first write to land.
    /// </summary>
    public static async Task<string?> WaitForFileAsync(LiveSession s, string file, CancellationToken ct)
    {
        var path = StreamSessionManager.ChildPath(s.Directory, file);
        // A null path ends the request without waiting.
        if (path is null)
        {
            return null;
        }
        // 200 tries of 100 ms give up after about 20 s. A session that has exited ends the wait at
        // once.
        for (var i = 0; i < 200; i++)
        {
            if (File.Exists(path))
            {
                return path;
            }
            if (s.Exited)
            {
                return null;
            }
            await Task.Delay(100, ct);
        }
        return null;
    }

    private void Maintain()
    {
        // Runs every 5 s. A viewer unseen for 30 s is dropped. A session left with no viewers is
        // stopped, but only after 10 s, so a session that has just started is not stopped before
        // its first viewer is added.
        var now = DateTime.UtcNow;
        foreach (var session in _sessions.Values)
        {
            foreach (var (key, viewer) in session.Viewers)
            {
                if (now - viewer.LastSeenUtc > ViewerTimeout && session.Viewers.TryRemove(key, out _))
                {
                    _nowPlaying.Remove(viewer.UserId, session.ChannelId);
                }
            }
            // Nobody has asked for this tuner since it was filled, or nobody
            // watches any more: either way it is holding the device for nothing.
            if (session.Viewers.IsEmpty && now - session.CreatedAtUtc > TimeSpan.FromSeconds(10))
            {
                Stop(session.Id);
            }
            // A dead ffmpeg is cleaned up once it has been gone for a while.
            else if (session.Exited && now - session.Process.ExitTime.ToUniversalTime() > ViewerTimeout)
            {
                Stop(session.Id);
            }
        }
    }

    private static bool IsHttp(string url) =>
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    // Limits which protocols a source URL can make ffmpeg open.
    private const string ProtocolWhitelist = "file,http,https,tcp,tls,crypto,hls,applehttp,rtmp,rtsp,rtp,udp";

    internal static List<string> BuildArguments(JoinRequest r, string dir)
    {
        var args = new List<string> { "-hide_banner", "-nostats", "-loglevel", "error", "-y" };

        // Copy mode needs no decoder flags.
        var encoder = r.EncodeVideo ? r.Encoder ?? EncoderOptions.Software : null;
        if (encoder is not null)
        {
            args.AddRange(VideoEncoders.DecodeArgs(encoder, false));
        }

        args.AddRange(["-protocol_whitelist", ProtocolWhitelist, "-fflags", "+genpts+discardcorrupt"]);

        // HTTP sources reconnect on their own, and -rw_timeout ends a read that hangs.
        if (IsHttp(r.Url))
        {
            args.AddRange(["-reconnect", "1", "-reconnect_streamed", "1",
                "-reconnect_on_network_error", "1", "-reconnect_delay_max", "5",
                "-rw_timeout", "15000000"]);   // microseconds: ffmpeg has no read timeout by default
            if (!string.IsNullOrWhiteSpace(r.UserAgent))
            {
                args.AddRange(["-user_agent", r.UserAgent]);
            }
        }

        // The trailing "?" makes each map optional, so a source with no video or no audio still
        // starts.
        args.AddRange(["-i", r.Url,
            "-map", "0:v:0?", "-map", "0:a:0?", "-sn", "-dn",
            "-map_metadata", "-1"]);

        if (r.EncodeVideo)
        {
            // deint=interlaced only changes frames flagged as interlaced, so progressive sources
            // pass through unchanged.
            var filters = new List<string>();
            // A tuner carries whatever its mux declares: interlaced video is
            // the norm over cable and satellite, where it shows as combing.
            filters.Add("yadif=deint=interlaced");
            if (r.SourceHeight is > 1080)
            {
                // A width of -2 keeps the aspect ratio and rounds the width to an even number, as
                // most encoders require.
                filters.Add("scale=-2:1080");
            }
            // Last, so the frames reach the encoder in the format it expects.
            filters.Add("format=" + VideoEncoders.InputFormat(encoder!.Kind));
            args.AddRange(["-vf", string.Join(",", filters)]);
            // The bitrate is sized for at most 1080 lines. An unknown height is treated as 1080.
            var bitrate = StreamSessionManager.VideoBitrate(null, Math.Min(r.SourceHeight ?? 1080, 1080));
            // The key-frame expression below forces one at t = 0, 4, 8 s and so on, so each 4 s
            // segment can begin on a key frame.
            args.AddRange(VideoEncoders.EncodeArgs(encoder, bitrate, live: true));
            // Key frames follow the output clock so every segment can start on one.
            args.AddRange(["-force_key_frames",
                $"expr:gte(t,n_forced*{SegmentSeconds.ToString(CultureInfo.InvariantCulture)})"]);
        }
        else
        {
            args.AddRange(["-c:v", "copy"]);
        }

        if (r.EncodeAudio)
        {
            // The optional filter shapes the audio before it is encoded to stereo AAC.
            if (r.AudioFilter is { } af)
            {
                args.AddRange(["-filter:a", af]);
            }
            // Audio is always re-encoded to stereo AAC at 160 kb/s, whatever the source layout.
            args.AddRange(["-c:a", "aac", "-ac", "2", "-b:a", "160k"]);
        }
        else
        {
            args.AddRange(["-c:a", "copy"]);
            // Copied AAC, or audio whose codec is unknown, gets the ADTS-to-ASC bitstream filter.
            // Other copied codecs are passed without it.
            if (r.AudioCodec is null || r.AudioCodec.Equals("aac", StringComparison.OrdinalIgnoreCase))
            {
                args.AddRange(["-bsf:a", "aac_adtstoasc"]);
            }
        }

        // No EXT-X-PLAYLIST-TYPE: a listing that could never shrink would leave
        // the segments of past programmes taking space for ever.
        args.AddRange(["-max_muxing_queue_size", "2048",
            "-f", "hls", "-hls_time", SegmentSeconds.ToString(CultureInfo.InvariantCulture),
            "-hls_list_size", "6", "-hls_delete_threshold", "3",
            "-hls_segment_type", "fmp4", "-hls_fmp4_init_filename", "init.mp4",
            "-hls_flags", "delete_segments+independent_segments+temp_file+program_date_time",
            "-hls_segment_filename", Path.Combine(dir, "seg%05d.m4s"),
            Path.Combine(dir, "index.m3u8")]);
        // The window above holds 6 segments of 4 s, so 24 s of live time. Three more segments stay
        // on disk after they leave the list, for slow readers. With temp_file, each file is
        // written under a temporary name and renamed when done, so a reader never gets half a
        // segment.
        return args;
    }

    public void Dispose() => _timer?.Dispose();
}
