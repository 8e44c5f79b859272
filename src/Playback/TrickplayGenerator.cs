/*
 * Runs in the background, picking video files that were probed without error but have no previews
 * yet, reading their chapter markers with ffprobe and rendering evenly spaced frames into tiled
 * JPEG sheets with ffmpeg. ExecuteAsync loops over RunOnceAsync, which returns how long to sleep
 * before the next pass, and it backs off while anything is transcoding or playing. Sheets are
 * built in a sibling ".tmp" folder and only moved into Folder(fileId) once complete. The resulting
 * TrickplayInfo is stored as JSON on the file row, and CleanUpAsync deletes cache folders that no
 * such row references.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Playback;

/// <summary>
/// Interval is seconds between frames, Width and Height are the tile size in pixels, Count is the
/// number of usable frames, and Sheets is the number of JPEG images.
/// </summary>
public sealed record TrickplayInfo(int Interval, int Width, int Height, int Columns, int Rows, int Count, int Sheets);

/// <summary>
/// Scrub-bar hover thumbnails: ffmpeg pulls one frame every N seconds out of
/// the file and tiles them 10x10 into JPEG sheets. Runs in the background.
/// Chapter markers are read here too.
/// </summary>
public sealed partial class TrickplayGenerator : BackgroundService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Only files whose item has one of these types are queued.
    /// </summary>
    private static readonly ItemType[] Videos = [ItemType.Movie, ItemType.Episode, ItemType.MusicVideo, ItemType.Video];
    private readonly IServiceScopeFactory scopes;
    private readonly FfmpegTools tools;
    private readonly NetworkShareConnector shares;
    private readonly StreamSessionManager sessions;
    private readonly NowPlaying nowPlaying;
    private readonly AppPaths paths;
    private readonly ILogger<TrickplayGenerator> log;
    /// <summary>Tile width in pixels. The height keeps each file's aspect ratio.</summary>
    public const int Width = 320;
    public const int Columns = 10;
    public const int Rows = 10;
    /// <summary>
    /// Written by the background loop and read through Current from other threads, so it is
    /// volatile to make the latest title visible.
    /// </summary>
    private volatile string? _current;

    public TrickplayGenerator(IServiceScopeFactory scopes, FfmpegTools tools, NetworkShareConnector shares,
        StreamSessionManager sessions, NowPlaying nowPlaying, AppPaths paths, ILogger<TrickplayGenerator> log)
    {
        this.scopes = scopes;
        this.tools = tools;
        this.shares = shares;
        this.sessions = sessions;
        this.nowPlaying = nowPlaying;
        this.paths = paths;
        this.log = log;
    }

    /// <summary>Title being worked on, or null when idle.</summary>
    public string? Current => _current;

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, which is the same form CleanUpAsync
    /// compares folder names against.
    /// </summary>
    public string Folder(Guid fileId) => Path.Combine(paths.Cache, "trickplay", fileId.ToString("N"));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            var delay = TimeSpan.FromMinutes(10);
            // Ten minutes stays the wait if the pass throws anything other than shutdown
            // cancellation.
            try { delay = await RunOnceAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { log.LogWarning(ex, "Timeline previews failed"); }
            finally { _current = null; }
            await Task.Delay(delay, stoppingToken);
        }
    }

    /// <summary>
    /// Any running transcode or any current playback counts as busy.
    /// </summary>
    private bool Busy => sessions.ActiveTranscodes > 0 || nowPlaying.Current().Count > 0;

    /// <summary>
    /// One pass: up to five video files without previews get their chapters read and their sheets built;
    /// returns the wait before the next pass.
    /// </summary>
    private async Task<TimeSpan> RunOnceAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        var settings = await scope.ServiceProvider.GetRequiredService<SettingsService>()
            .GetAsync<PlaybackBehaviourSettings>(ct);
        // With the feature off, the settings are checked again every 30 minutes; when busy, every
        // 2 minutes.
        if (!settings.Trickplay) return TimeSpan.FromMinutes(30);
        if (Busy) return TimeSpan.FromMinutes(2);
        await CleanUpAsync(db, ct);

        // Take(5) limits the batch size. Because TrickplayAtUtc is stamped even when generation
        // fails, a failed file is not picked up again by this query.
        var pending = await db.Files
            .Where(f => f.TrickplayAtUtc == null && f.ProbedAtUtc != null && f.ProbeError == null)
            .Where(f => db.Items.Any(i => i.Id == f.ItemId && Videos.Contains(i.Type)))
            .Take(5)
            .ToListAsync(ct);
        if (pending.Count == 0) return TimeSpan.FromHours(1);
        // A value of at least 1 keeps the fps=1/interval filter and the positions division in
        // GenerateAsync from using zero.
        var interval = Math.Max(1, settings.TrickplayIntervalSeconds);
        foreach (var file in pending)
        {
            // Checked again before each file, so a batch stops as soon as playback starts.
            if (Busy) break;
            _current = Path.GetFileNameWithoutExtension(file.Path);
            if (file.ChaptersReadAtUtc is null)
            {
                // Chapters are read only once per file, and an empty result is stored as null.
                file.ChaptersJson = await ReadChaptersAsync(file, ct) is { Count: > 0 } c ? JsonSerializer.Serialize(c, Json) : null;
                file.ChaptersReadAtUtc = DateTime.UtcNow;
            }
            var info = await GenerateAsync(file, interval, ct);
            file.TrickplayJson = info is null ? null : JsonSerializer.Serialize(info, Json);
            file.TrickplayAtUtc = DateTime.UtcNow;
            // Saving after each file keeps earlier results if a later file throws or the pass is
            // cancelled.
            await db.SaveChangesAsync(ct);
        }
        // A short wait lets the backlog drain quickly while the server is idle.
        return TimeSpan.FromSeconds(2);
    }

    public async Task<List<Chapter>> ReadChaptersAsync(MediaFile f, CancellationToken ct)
    {
        try
        {
            await shares.EnsureConnectedAsync(f.Path, ct);
            var probe = await FfmpegTools.RunAsync(tools.FfprobePath,
                ["-v", "error", "-print_format", "json",
                 "-show_chapters", f.Path],
                TimeSpan.FromMinutes(1), ct);
            // A nonzero ffprobe exit means no chapters. Cancellation is not caught and propagates
            // to the loop.
            return probe.ExitCode == 0 ? ParseChapters(probe.StdOut, f.DurationSeconds) : [];
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogDebug(ex, "No chapters for {Path}", f.Path);
            return [];
        }
    }

    internal static List<Chapter> ParseChapters(string json, double? duration)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("chapters", out var chapters)) return [];
        var list = new List<Chapter>();
        foreach (var ch in chapters.EnumerateArray())
        {
            // ffprobe reports the times as strings, so they are parsed with the invariant culture.
            // Chapters with unparsable times or zero or negative length are skipped.
            if (!double.TryParse(ch.GetProperty("start_time").GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var start)) continue;
            if (!double.TryParse(ch.GetProperty("end_time").GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var end)) continue;
            if (end <= start) continue;
            var title = ch.TryGetProperty("tags", out var tags) && tags.TryGetProperty("title", out var t)
                ? t.GetString()?.Trim() : null;
            if (string.IsNullOrEmpty(title) || IsGenerated(title)) title = null;
            // Ends are clamped to the file's duration and rounded to milliseconds. For example,
            // with a duration of 100 and a lone chapter from 0 to 95, the span of 95 exceeds 90,
            // so the method returns nothing.
            list.Add(new Chapter(Math.Round(start, 3), Math.Round(Math.Min(end, duration ?? end), 3), title));
        }
        // One chapter covering (almost) the whole file is not a real cut.
        if (list.Count == 1 && duration.HasValue && list[0].End - list[0].Start > duration.Value * 0.9)
            return [];
        return list;
    }

    /// <summary>"Chapter 03"-style names, plus bare timecodes.</summary>
    static bool IsGenerated(string title) =>
        Regex.IsMatch(title, @"^(chapter|chapitre|kapitel|hoofdstuk|capitulo|capítulo)?\s*\d+$|^\d{1,2}:\d{2}(:\d{2})?([.,]\d+)?$",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// The fps filter keeps one frame per interval and the tile filter packs 100 of them into each
    /// image. The %03d output pattern numbers the sheets, -skip_frame nokey decodes only keyframes,
    /// and only the first video stream is mapped.
    /// </summary>
    internal static List<string> Args(string input, string output, int interval, int width, int height, bool hdr)
    {
        var filter = $"fps=1/{interval},scale={width}:{height}";
        if (hdr)
            // Tonemap before dropping to 8 bits, otherwise HDR sources come out
            // as washed-out grey tiles.
            filter += ",zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,tonemap=tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv";
        // yuvj420p is full-range YUV, the pixel format the JPEG encoder takes.
        filter += $",format=yuvj420p,tile={Columns}x{Rows}";
        return ["-hide_banner", "-v", "error",
                "-threads", "2", "-skip_frame", "nokey",
                "-i", input, "-map", "0:v:0", "-an", "-sn", "-dn",
                "-vf", filter,
                "-fps_mode", "vfr", "-q:v", "5",
                "-f", "image2", output];
    }

    public static (int Width, int Height) TileSize(int? videoWidth, int? videoHeight)
    {
        var w = videoWidth is > 0 ? videoWidth.Value : 16;
        var h = videoHeight is > 0 ? videoHeight.Value : 9;
        // Missing dimensions fall back to 16:9, and the height is rounded to an even number. For
        // example, 1920x1080 gives 320*1080/1920 = 180, so tiles are 320x180; the result is
        // clamped to 40..400.
        var height = (int)Math.Round(Width * h / (double)w / 2) * 2;
        return (Width, Math.Clamp(height, 40, 400));
    }

    private async Task<TrickplayInfo?> GenerateAsync(MediaFile f, int interval, CancellationToken ct)
    {
        var dir = Folder(f.Id);
        var temp = dir + ".tmp";
        try
        {
            await shares.EnsureConnectedAsync(f.Path, ct);

            // Clears leftovers from an interrupted earlier run.
            if (Directory.Exists(temp)) Directory.Delete(temp, recursive: true);
            Directory.CreateDirectory(temp);

            // At least ten minutes, or the file's running time if longer, so a
            // slow disk doesn't get abandoned.
            var (w, h) = TileSize(f.Width, f.Height);
            // Any dynamic range value other than null or "SDR" turns on the tonemapping chain.
            var hdr = f.DynamicRange is not null and not "SDR";
            // For example, a file of 7200 seconds gets 120 minutes.
            var timeout = TimeSpan.FromMinutes(Math.Max(10, f.DurationSeconds.GetValueOrDefault() / 60));
            var result = await FfmpegTools.RunAsync(tools.FfmpegPath,
                Args(f.Path, Path.Combine(temp, "%03d.jpg"), interval, w, h, hdr), timeout, ct);
            // If the tonemapping run fails, it is retried once as plain SDR.
            if (result.ExitCode != 0 && hdr)
            {
                result = await FfmpegTools.RunAsync(tools.FfmpegPath,
                    Args(f.Path, Path.Combine(temp, "%03d.jpg"), interval, w, h, false), timeout, ct);
            }

            var sheets = Directory.GetFiles(temp, "*.jpg").Length;
            if (result.ExitCode != 0 || sheets == 0)
            {
                log.LogInformation("No timeline previews for {Path}: {Error}", f.Path,
                    result.StdErr.Trim().Split('\n').LastOrDefault());
                Directory.Delete(temp, recursive: true);
                return null;
            }

            // Any old folder is replaced, so new sheets appear under Folder only once they are
            // complete.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            Directory.Move(temp, dir);
            // For example, 3605 seconds at a 10-second interval gives 361 positions, capped by the
            // frames the sheets can hold. A null duration gives 0.
            var positions = (int)Math.Ceiling((f.DurationSeconds ?? 0) / interval);
            return new TrickplayInfo(interval, w, h,
                Columns, Rows, Math.Min(positions, sheets * Columns * Rows), sheets);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning(ex, "Timeline previews failed for {Path}", f.Path);
            return null;
        }
    }

    /// <summary>Drops cache folders that no file points at any more.</summary>
    private async Task CleanUpAsync(MarqueeDb db, CancellationToken ct)
    {
        var root = Path.Combine(paths.Cache, "trickplay");
        if (!Directory.Exists(root)) return;
        // Folders are kept only for files that have TrickplayJson. Failed files and any ".tmp"
        // folder never match a name in the set, so they are removed too.
        var keep = await db.Files
            .Where(f => f.TrickplayJson != null)
            .Select(f => f.Id).ToListAsync(ct);
        var fromIds = keep.Select(id => id.ToString("N")).ToHashSet();
        foreach (var d in Directory.GetDirectories(root))
        {
            if (fromIds.Contains(Path.GetFileName(d))) continue;
            // Folders that are in use are skipped and tried again on the next pass.
            try { Directory.Delete(d, recursive: true); }
            catch (IOException) { /* in use; goes next pass */ }
        }
    }
}
