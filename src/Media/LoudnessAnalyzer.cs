/*
 * Runs a background loop that waits a minute after start, then repeatedly picks probed video files
 * with no loudness record and has ffmpeg measure one audio track of each. Each pass opens its own
 * service scope and reads the transcoding settings, which decide whether to work at all, the
 * target loudness and the ffmpeg folder. MeasureAsync runs the loudnorm filter over one stream,
 * and ParseLoudnorm pulls the input figures out of the JSON block ffmpeg prints to stderr. The
 * result is stored as JSON with the track index and a timestamp, and the delay each pass returns
 * sets when the next one starts.
 */
using System.Globalization;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Playback;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>
/// Measures the loudness of video files with ffmpeg's loudnorm in the background, one file at a time, so that
/// levelling can correct a whole file evenly. Works only while levelling is switched on, and steps aside while
/// anyone is watching or transcoding.
/// </summary>
public sealed class LoudnessAnalyzer : BackgroundService
{
    /// <summary>
    /// Web defaults give camelCase property names, so the stored measurement JSON uses that casing.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly ItemType[] Videos = [ItemType.Movie, ItemType.Episode, ItemType.MusicVideo, ItemType.Video];
    private readonly IServiceScopeFactory _scopes;
    private readonly FfmpegTools _tools;
    private readonly NetworkShareConnector _shares;
    private readonly StreamSessionManager _sessions;
    private readonly NowPlaying _nowPlaying;
    private readonly ILogger<LoudnessAnalyzer> _log;
    /// <summary>
    /// Written by the background loop and read through Current from request threads, hence
    /// volatile.
    /// </summary>
    private volatile string? _current;

    public LoudnessAnalyzer(IServiceScopeFactory scopes, FfmpegTools tools, NetworkShareConnector shares,
        StreamSessionManager sessions, NowPlaying nowPlaying, ILogger<LoudnessAnalyzer> log)
    {
        _scopes = scopes; _tools = tools; _shares = shares; _sessions = sessions; _nowPlaying = nowPlaying; _log = log;
    }

    /// <summary>Title being measured, or null when idle.</summary>
    public string? Current => _current;

    /// <summary>Video files that probed cleanly and have audio.</summary>
    public static IQueryable<MediaFile> Measurable(MarqueeDb db) => db.Files
        .Where(f => f.ProbedAtUtc != null && f.ProbeError == null && f.AudioJson != null && f.AudioJson != "" && f.AudioJson != "[]")
        .Where(f => db.Items.Any(i => i.Id == f.ItemId && Videos.Contains(i.Type)));

    /// <summary>
    /// Checked before a pass and again before each file, so a file already being measured runs to
    /// the end even if playback starts.
    /// </summary>
    private bool Busy => _sessions.ActiveTranscodes > 0 || _nowPlaying.Current().Count > 0;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            // Used only when the pass throws something other than a shutdown cancellation.
            var delay = TimeSpan.FromMinutes(10);
            try { delay = await RunOnceAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogWarning(ex, "Loudness measurement failed"); }
            finally { _current = null; }
            await Task.Delay(delay, stoppingToken);
        }
    }

    /// <summary>One pass: up to ten files not yet measured; returns the wait before the next pass.</summary>
    private async Task<TimeSpan> RunOnceAsync(CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        var ts = await scope.ServiceProvider.GetRequiredService<SettingsService>().GetAsync<TranscodingSettings>(ct);
        // The waits are 30 minutes when levelling is off, 2 minutes while busy, an hour with
        // nothing pending, and 5 seconds after a batch, so the next ten follow soon.
        if (ts.Levelling == VolumeLevelling.Off) return TimeSpan.FromMinutes(30);
        if (Busy) return TimeSpan.FromMinutes(2);
        _tools.Configure(ts.FfmpegFolder);

        // A failed measurement still gets LoudnessAtUtc, with a null Loudness, so it drops out of
        // this query and is not retried.
        var pending = await Measurable(db).Where(f => f.LoudnessAtUtc == null).Take(10).ToListAsync(ct);
        if (pending.Count == 0) return TimeSpan.FromHours(1);
        foreach (var file in pending)
        {
            if (Busy) break;
            _current = Path.GetFileNameWithoutExtension(file.Path);
            var audio = PlaybackEndpoints.Audio(file);
            // The track playback would pick by default; the figure only applies to it.
            var track = audio.FirstOrDefault(a => a.Default) ?? audio.FirstOrDefault();
            // A file with no audio track gets no timestamp, so it stays in the pending set of
            // later passes.
            if (track is null) continue;
            file.Loudness = await MeasureAsync(file, track.Index, ts.TargetLoudness, ct);
            file.LoudnessAudioIndex = track.Index;
            file.LoudnessAtUtc = DateTime.UtcNow;
            // Saving after each file keeps finished work if a later file throws or the service
            // stops.
            await db.SaveChangesAsync(ct);
        }
        return TimeSpan.FromSeconds(5);
    }

    /// <summary>The loudnorm measurement of one audio stream as JSON, or null when ffmpeg could not measure it.</summary>
    private async Task<string?> MeasureAsync(MediaFile f, int index, int target, CancellationToken ct)
    {
        try
        {
            await _shares.EnsureConnectedAsync(f.Path, ct);
            // The timeout in minutes equals the duration in minutes, with a floor of 10: a
            // 7200-second film gets 120 minutes, a 300-second clip or an unknown duration gets 10.
            var timeout = TimeSpan.FromMinutes(Math.Max(10, f.DurationSeconds.GetValueOrDefault() / 60));
            // The index is the absolute stream index, so "0:index" selects exactly that track;
            // output goes to the null muxer because only the stderr report is used.
            var run = await FfmpegTools.RunAsync(_tools.FfmpegPath,
                ["-hide_banner", "-nostats", "-i", f.Path, "-map", "0:" + index.ToString(CultureInfo.InvariantCulture),
                 "-vn", "-sn", "-dn", "-af", $"loudnorm=I={target.ToString(CultureInfo.InvariantCulture)}:TP=-1.5:LRA=11:print_format=json",
                 "-f", "null", "-"],
                timeout, ct);
            // A non-zero exit and an unparsable report both give null.
            var m = run.ExitCode == 0 ? ParseLoudnorm(run.StdErr) : null;
            if (m is null) _log.LogInformation("No loudness for {Path}: {Error}", f.Path, FfmpegTools.LastLine(run.StdErr));
            return m is null ? null : JsonSerializer.Serialize(m, Json);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Loudness measurement failed for {Path}", f.Path);
            return null;
        }
    }

    /// <summary>The input figures of loudnorm's closing JSON block on stderr.</summary>
    internal static AudioLevelling.Measurement? ParseLoudnorm(string stderr)
    {
        // The last brace pair is taken because loudnorm prints its block at the end, after other
        // output.
        var start = stderr.LastIndexOf('{');
        var end = stderr.LastIndexOf('}');
        if (start < 0 || end < start) return null;
        try
        {
            using var doc = JsonDocument.Parse(stderr[start..(end + 1)]);
            var root = doc.RootElement;
            // A missing or unparsable figure becomes NaN.
            double Get(string name) => root.TryGetProperty(name, out var v)
                && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;
            var m = new AudioLevelling.Measurement(Get("input_i"), Get("input_tp"), Get("input_lra"), Get("input_thresh"));
            // One NaN or infinite figure rejects the whole measurement.
            return double.IsFinite(m.I) && double.IsFinite(m.Tp) && double.IsFinite(m.Lra) && double.IsFinite(m.Thresh) ? m : null;
        }
        catch (JsonException) { return null; }
    }
}
