using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Marquee.Server.Data;
using Marquee.Server.Playback;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>
/// Works out where an episode's intro and its credits sit in the file so the client
/// can offer "Skip intro" and "Next episode".
///
/// 1) Named chapters (<c>Intro</c>/<c>Credits</c> written into the file by a tagger) are
///    trusted first.
/// 2) Episodes of one season often share the same theme, so the opening and the closing
///    minutes of neighbouring episodes are compared by their audio (<see cref="AudioFingerprint"/>):
///    the longest stretch they have in common is the intro, and the longest common run in
///    the ending is the credits roll. Audio results never overwrite a chapter.
///
/// Each file is analysed once (stamp on the row). The service holds off while a transcode
/// runs or someone is watching, and stops between episodes the moment one starts.
/// </summary>
public sealed partial class SegmentDetector : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly FfmpegTools _tools;
    private readonly NetworkShareConnector _shares;
    private readonly StreamSessionManager _sessions;
    private readonly NowPlaying _nowPlaying;
    private readonly ILogger<SegmentDetector> _log;

    /// <summary>
    /// An intro sits in an episode's first few minutes. Only that window — not the whole
    /// file — is fingerprinted.
    /// </summary>
    private const double MaxIntroWindow = 8 * 60.0;

    /// <summary>
    /// Share of the episode fingerprinted for the intro; the window is at least 90 seconds
    /// and at most <see cref="MaxIntroWindow"/>.
    /// </summary>
    private const double IntroWindowFraction = 0.35;

    /// <summary>Credits roll in the last few minutes; the window is clipped to the end of the file.</summary>
    private const double MaxCreditsWindow = 5 * 60.0;
    private const double CreditsWindowFraction = 0.25;

    /// <summary>Shortest common run worth calling an intro.</summary>
    private const double MinIntro = 12.0;

    /// <summary>Longest common run still taken as an intro.</summary>
    private const double MaxIntro = 150.0;

    /// <summary>Shortest common run in the ending worth calling credits.</summary>
    private const double MinCredits = 15.0;

    private readonly SemaphoreSlim _wake = new(0);

    public SegmentDetector(
        IServiceScopeFactory scopes,
        FfmpegTools tools,
        NetworkShareConnector shares,
        StreamSessionManager sessions,
        NowPlaying nowPlaying,
        ILogger<SegmentDetector> log)
    {
        _scopes = scopes;
        _tools = tools;
        _shares = shares;
        _sessions = sessions;
        _nowPlaying = nowPlaying;
        _log = log;
    }

    /// <summary>What it is looking at, for the activity page; <c>null</c> when idle.</summary>
    public string? Current => _current;
    private volatile string? _current;

    /// <summary>Re-check as soon as a scan has added files, instead of waiting out the idle pass.</summary>
    public void Wake()
    {
        // Releasing only at zero keeps the count at one, so several Wake calls before the loop
        // waits cause a single early pass.
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            // Used when the pass throws: after a failure the next try comes in 10 minutes.
            var delay = TimeSpan.FromMinutes(10);
            try
            {
                delay = await RunOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Intro and credits detection failed");
            }
            finally
            {
                _current = null;
            }
            await _wake.WaitAsync(delay, stoppingToken);
        }
    }

    /// <summary>Stop between episodes when a viewer comes along; pick up where it left off.</summary>
    private bool Busy => _sessions.ActiveTranscodes > 0 || _nowPlaying.Current().Count > 0;

    /// <summary>
    /// One pass: the next season with episode files not yet analysed; when there is none,
    /// up to 25 movies, which only get their chapters read.
    /// </summary>
    private async Task<TimeSpan> RunOnceAsync(CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();

        var settings = await scope.ServiceProvider.GetRequiredService<SettingsService>()
            .GetAsync<PlaybackBehaviourSettings>(ct);
        // 30 minutes when detection is switched off, 2 minutes while someone is watching or a
        // transcode runs.
        if (!settings.DetectSegments) return TimeSpan.FromMinutes(30);
        if (Busy) return TimeSpan.FromMinutes(2);

        // Segments whose file no longer exists.
        await db.Segments.Where(s => !db.Files.Any(f => f.Id == s.FileId)).ExecuteDeleteAsync(ct);

        // Files that failed probing never pick a season. Within the chosen season, though, every
        // unstamped file gets stamped.
        var seasonId = await db.Files.AsNoTracking()
            .Where(f => f.SegmentsAnalyzedAtUtc == null && f.ProbedAtUtc != null && f.ProbeError == null)
            .Join(db.Items.Where(i => i.Type == ItemType.Episode && i.ParentId != null),
                f => f.ItemId, i => i.Id, (f, i) => i.ParentId)
            .FirstOrDefaultAsync(ct);

        if (seasonId is { } id)
        {
            await AnalyseSeasonAsync(db, id, ct);
            // A short pause, so the next season follows almost at once.
            return TimeSpan.FromSeconds(2);
        }

        // Then the movies: one file per item, so no comparison — only the chapters carry it.
        var pending = await db.Files
            .Where(f => f.SegmentsAnalyzedAtUtc == null && f.ProbedAtUtc != null)
            .Where(f => db.Items.Any(i => i.Id == f.ItemId && i.Type == ItemType.Movie))
            .Take(25)
            .ToListAsync(ct);
        if (pending.Count > 0)
        {
            _current = "movies";
            foreach (var file in pending)
            {
                var chapters = await ChapterSegmentsAsync(file, ct);
                await ReplaceSegmentsAsync(db, file.Id, chapters, null, null);
                file.SegmentsAnalyzedAtUtc = DateTime.UtcNow;
            }
            await db.SaveChangesAsync(ct);
            return TimeSpan.FromSeconds(2);
        }
        // Nothing left to analyse: check again in an hour unless Wake comes first.
        return TimeSpan.FromHours(1);
    }

    /// <summary>
    /// Analyses one season: the file's <c>Intro</c>/<c>Credits</c> chapters come first; where
    /// either is missing, the episode's audio is compared with the four episodes nearest to it
    /// by episode number.
    /// </summary>
    private async Task AnalyseSeasonAsync(MarqueeDb db, Guid seasonId, CancellationToken ct)
    {
        var episodes = await db.Items.AsNoTracking()
            .Where(i => i.ParentId == seasonId && i.Type == ItemType.Episode)
            .OrderBy(i => i.EpisodeNumber)
            .ToListAsync(ct);
        var ids = episodes.Select(e => e.Id).ToList();
        var files = await db.Files.Where(f => ids.Contains(f.ItemId)).ToListAsync(ct);
        var season = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == seasonId, ct);
        var show = season?.ShowId is { } sid
            ? await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == sid, ct)
            : null;
        _current = show?.Title + " · " + season?.Title;

        // Per episode the tallest rendition that probed cleanly and runs longer than a minute.
        var primary = episodes.Select(e => new
        {
            e,
            f = files.Where(f => f.ItemId == e.Id && f.ProbeError == null && f.DurationSeconds > 60)
                .OrderByDescending(f => f.Height)
                .FirstOrDefault()
        })
        .Where(p => p.f is not null)
        .Select(p => new EpisodeAudio { File = p.f!, Episode = p.e })
        .ToList();

        // Only unstamped files are analysed, but episodes stamped earlier stay in primary and
        // still serve as comparison partners.
        foreach (var ep in primary.Where(p => p.File.SegmentsAnalyzedAtUtc is null))
        {
            // Returning here skips the chapters-only pass below, so the files left unstamped bring
            // this same season back on a later pass.
            if (Busy) return;

            // First the file's own chapters.
            var chapters = await ChapterSegmentsAsync(ep.File, ct);
            var intro = chapters.FirstOrDefault(c => c.Kind == SegmentKind.Intro);
            var credits = chapters.FirstOrDefault(c => c.Kind == SegmentKind.Credits);
            if (intro is null || credits is null)
            {
                // Compare against the four episodes nearest by number.
                var partners = primary
                    .Where(o => !ReferenceEquals(o, ep))
                    .OrderBy(o => Math.Abs((o.Episode.EpisodeNumber ?? 0) - (ep.Episode.EpisodeNumber ?? 0)))
                    .Take(4)
                    .ToList();
                foreach (var other in partners)
                {
                    // If this episode's own audio cannot be read, comparing stops and only its
                    // chapters count. A partner that cannot be read is just skipped.
                    if (!await LoadAsync(ep, ct)) break;
                    if (!await LoadAsync(other, ct)) continue;
                    // Only an audio result can be replaced here, so a chapter intro always stands.
                    // A later partner replaces an audio intro only if its run is more than a
                    // second longer: against an 80 s intro, a candidate must exceed 81 s.
                    if (intro is null or { Source: "audio" })
                    {
                        var match = AudioFingerprint.LongestCommon(ep.Head!, other.Head!, MinIntro);
                        // A common run longer than MaxIntro is not taken as an intro.
                        if (match is { } hit && hit.Duration <= MaxIntro
                            && (intro is null || hit.Duration > intro.End - intro.Start + 1))
                            intro = new Segment(SegmentKind.Intro, hit.SecondsA, hit.SecondsA + hit.Duration, "audio");
                    }
                    if (credits is null or { Source: "audio" })
                    {
                        var match = AudioFingerprint.LongestCommon(ep.Tail!, other.Tail!, MinCredits);
                        if (match is { } hit)
                        {
                            // SecondsA is an offset into the tail window, and TailStart turns it
                            // into file time. For a 1500 s episode the tail is 300 s and TailStart
                            // is 1200, so a run found at 40 s starts at 1240.
                            var start = ep.TailStart + hit.SecondsA;
                            var end = ep.TailStart + hit.SecondsA + hit.Duration;
                            var fileEnd = ep.File.DurationSeconds ?? end;
                            // A credits run ending within 20 s of the file's end is stretched to
                            // the end: 1485 of 1500 becomes 1500. With no known duration, fileEnd
                            // equals end and nothing moves.
                            if (fileEnd - end < 20) end = fileEnd;
                            // Across partners, the credits that start earliest win.
                            if (credits is null || start < credits.Start)
                                credits = new Segment(SegmentKind.Credits, start, end, "audio");
                        }
                    }
                }
            }

            // An intro that starts within the first three seconds is taken to start at zero.
            if (intro is not null && intro.Start < 3.0) intro = intro with { Start = 0.0 };
            await ReplaceSegmentsAsync(db, ep.File.Id, chapters, intro, credits);
            ep.File.SegmentsAnalyzedAtUtc = DateTime.UtcNow;
            // Saving after each episode keeps finished work when Busy stops the loop before the
            // next one.
            await db.SaveChangesAsync(ct);
        }

        // Files that are not an episode's primary rendition: chapters only. Their stamp says
        // "analysed" so only a change seen by a new scan brings them back.
        foreach (var f in files.Where(f => f.SegmentsAnalyzedAtUtc is null))
        {
            await ReplaceSegmentsAsync(db, f.Id, await ChapterSegmentsAsync(f, ct), null, null);
            f.SegmentsAnalyzedAtUtc = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(ct);

        var fileIds = files.Select(f => f.Id).ToList();
        // This counts every segment of the season's files, including ones saved on earlier passes.
        var found = await db.Segments.CountAsync(s => fileIds.Contains(s.FileId), ct);
        _log.LogInformation("Intro/credits detection: {Season} done, {Count} segments", _current, found);
    }

    /// <summary>
    /// Fingerprints the head and tail audio of one episode, once, on first use.
    /// Returns <c>false</c> when the audio could not be read.
    /// </summary>
    private async Task<bool> LoadAsync(EpisodeAudio ep, CancellationToken ct)
    {
        // The result is cached both ways: loaded audio is reused, and a failure is never retried
        // within this pass.
        if (ep.Head is not null || ep.Failed) return !ep.Failed;
        try
        {
            await _shares.EnsureConnectedAsync(ep.File.Path, ct);
            var duration = ep.File.DurationSeconds ?? 0;
            // At 0.35 of the duration, a 2700 s episode gives 945 s, capped to 480. A 1320 s
            // episode gives 462. A 200 s file, or an unknown duration, gets the 90 s floor.
            var window = Math.Min(MaxIntroWindow, Math.Max(90, duration * IntroWindowFraction));
            var tailLength = Math.Min(MaxCreditsWindow, Math.Max(60, duration * CreditsWindowFraction));
            ep.Head = await AudioFingerprint.FromFileAsync(_tools.FfmpegPath, ep.File.Path, 0, window, ct);
            ep.Tail = await AudioFingerprint.FromFileAsync(_tools.FfmpegPath, ep.File.Path, -tailLength, tailLength, ct);
            // Assumes the tail covers the last tailLength seconds of the file; it is floored at
            // zero for short or unknown durations.
            ep.TailStart = Math.Max(0, duration - tailLength);
            // Video-only file, damaged audio track: fall back onto the chapters only.
            ep.Failed = ep.Head.Length == 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug(ex, "Could not read audio of {File}", ep.File.Path);
            ep.Failed = true;
        }
        return !ep.Failed;
    }

    /// <summary>Replaces a file's segments: one intro, one credits, at most.</summary>
    private static async Task ReplaceSegmentsAsync(
        MarqueeDb db, Guid fileId, List<Segment> chapters, Segment? intro, Segment? credits)
    {
        // This delete runs at once and is not part of the caller's SaveChangesAsync.
        await db.Segments.Where(s => s.FileId == fileId).ExecuteDeleteAsync();
        intro ??= chapters.FirstOrDefault(c => c.Kind == SegmentKind.Intro);
        credits ??= chapters.FirstOrDefault(c => c.Kind == SegmentKind.Credits);
        foreach (var seg in new[] { intro, credits }.OfType<Segment>())
            db.Segments.Add(new MediaSegment
            {
                FileId = fileId,
                Kind = seg.Kind,
                StartSeconds = Math.Round(seg.Start, 2),
                EndSeconds = Math.Round(seg.End, 2),
                Source = seg.Source
            });
        // No SaveChangesAsync: the caller saves the new segments together with the stamp.
    }

    /// <summary>
    /// Segments read from the file's named chapters:
    /// <c>Intro</c>/<c>Opening</c>, <c>Credits</c>/<c>Ending</c>/<c>Outro</c> and some
    /// local equivalents.
    /// Other chapters — a recap, a bumper — are ignored.
    /// </summary>
    private async Task<List<Segment>> ChapterSegmentsAsync(MediaFile f, CancellationToken ct)
    {
        try
        {
            await _shares.EnsureConnectedAsync(f.Path, ct);
            var result = await FfmpegTools.RunAsync(_tools.FfprobePath,
                ["-v", "error", "-print_format", "json", "-show_chapters", f.Path],
                TimeSpan.FromMinutes(1), ct);
            // A failed ffprobe or a thrown error gives no chapters, yet the caller still stamps
            // the file, so it is not retried.
            return result.ExitCode == 0
                ? ParseChapters(result.StdOut, f.DurationSeconds)
                : [];
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return [];
        }
    }

    internal static List<Segment> ParseChapters(string json, double? duration)
    {
        var result = new List<Segment>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("chapters", out var chapters)) return result;
        foreach (var c in chapters.EnumerateArray())
        {
            var title = c.TryGetProperty("tags", out var tags) && tags.TryGetProperty("title", out var t)
                ? t.GetString() ?? "" : "";
            // Times are parsed with the invariant culture, so "12.5" reads the same on any server
            // locale. A chapter whose times do not parse is skipped.
            if (!double.TryParse(c.GetProperty("start_time").GetString(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var start)) continue;
            if (!double.TryParse(c.GetProperty("end_time").GetString(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var end)) continue;

            if (IntroChapter().IsMatch(title))
            {
                // An intro chapter must last 5 to 300 s, and only the first matching one is kept.
                if (end - start is >= 5 and <= MaxCreditsWindow && result.All(r => r.Kind != SegmentKind.Intro))
                    result.Add(new Segment(SegmentKind.Intro, start, end, "chapter"));
            }
            else if (CreditsChapter().IsMatch(title) && end - start >= 10)
            {
                // Only trusted in the second half of the episode: a chapter whose title reads
                // like a credits roll somewhere earlier would otherwise end the video there.
                if (duration is not null && start <= duration * 0.5) continue;
                // Only the first qualifying credits chapter is kept. Its end snaps to the file's
                // end when within 20 s.
                if (result.All(r => r.Kind != SegmentKind.Credits))
                    result.Add(new Segment(SegmentKind.Credits, start, duration is { } d && d - end < 20 ? d : end,
                        "chapter"));
            }
        }
        return result;
    }

    /// <summary>
    /// The whole title must match, ignoring case and surrounding spaces, so "op" counts only on its
    /// own.
    /// </summary>
    [GeneratedRegex(@"^\s*(intro|introduction|opening|opening credits|opening titles|main titles?|op|title sequence|generique|générique|begin(titels|tune))\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex IntroChapter();

    [GeneratedRegex(@"^\s*(credits|end credits|closing credits|ending|ending credits|outro|ed|eindtitels|aftiteling|end titles?)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex CreditsChapter();

    /// <summary>One episode's audio; head and tail are filled in only when a comparison needs them.</summary>
    private sealed class EpisodeAudio
    {
        public required MediaFile File { get; init; }
        public required MediaItem Episode { get; init; }
        public uint[]? Head { get; set; }
        public uint[]? Tail { get; set; }
        public double TailStart { get; set; }
        /// <summary>The audio could not be read; chapters only for this one.</summary>
        public bool Failed { get; set; }
    }

    /// <summary>
    /// Source is "chapter" or "audio"; only "audio" segments may be replaced during comparison.
    /// </summary>
    public sealed record Segment(SegmentKind Kind, double Start, double End, string Source);
}
