using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using Marquee.Server.Data;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Live;

/// <summary>Recording output location, per-user quota and retention. Lives in the existing
/// "recordings" settings section rather than a table of its own.</summary>
public sealed class RecordingSettings : ISettingsSection
{
    public static string Key => "recordings";
    // Empty means the directory layout is the single place that can define the default path.
    public string? Folder { get; set; }
    public int MaxGb { get; set; }    // 0 = unlimited
    public int PaddingBeforeMinutes { get; set; } = 1;
    public int PaddingAfterMinutes { get; set; } = 5;
    public int KeepDays { get; set; } // 0 = forever
    /// <summary>The Live TV library that scheduled airings are published into. Null while
    /// that library does not exist — recordings are kept on disk regardless, so one can be
    /// created (or chosen) later without losing anything.</summary>
    public Guid? LibraryId { get; set; }
    /// <summary>Lets viewers keep their own recordings. ACL-denied channels are always off
    /// limits; this only decides whether those who CAN watch a channel can also record it.</summary>
    public bool ViewersCanRecord { get; set; } = true;
}

/// <summary>Which sources currently have a recorder running, so a configured tuner cap can be
/// honoured. Recordings are owned by a background service, never by any client.</summary>
public sealed class RecorderRegistry
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Guid> _sources = new();

    /// <summary>
    /// Overwriting by recording id means adding the same recording twice still counts once.
    /// </summary>
    public void Add(Guid recordingId, Guid sourceId) => _sources[recordingId] = sourceId;

    public void Remove(Guid recordingId) => _sources.TryRemove(recordingId, out _);

    public int CountFor(Guid sourceId) => _sources.Values.Count(s => s == sourceId);

    public bool IsRunning(Guid recordingId) => _sources.ContainsKey(recordingId);
}

/// <summary>File names for recordings. Pure, so it is tested directly.</summary>
public static partial class RecordingNames
{
    /// <summary>Make a title safe as a path segment on any filesystem Marquee runs on.</summary>
    public static string Safe(string name)
    {
        // The Windows-reserved characters are added explicitly so names stay portable when the
        // host's own invalid set is smaller.
        var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        var cleaned = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? ' ' : c).ToArray());
        cleaned = Spaces().Replace(cleaned, " ").Trim().TrimEnd('.');
        // Trim again, since the cut can leave a trailing space.
        if (cleaned.Length > 80) cleaned = cleaned[..80].Trim();
        return cleaned.Length == 0 ? "Recording" : cleaned;
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"S\d{4}E(?<e>\d{1,4})", RegexOptions.IgnoreCase)]
    private static partial Regex Episode();

    /// <summary>Next free episode number for this show and year, by scanning what is already on
    /// disk — so a rescheduled recording cannot reuse a number, and the file plus the indexed
    /// item always agree on it.</summary>
    public static string FilePath(string root, string title, DateTime localStart, string extension = ".mkv")
    {
        var show = Safe(title);
        var folder = Path.Combine(root, show, $"Season {localStart.Year}");
        var number = 1;
        if (Directory.Exists(folder))
        {
            foreach (var existing in Directory.EnumerateFiles(folder))
            {
                var match = Episode().Match(Path.GetFileName(existing));
                // The next number is always one past the highest on disk, and gaps are never
                // refilled. With E01 and E05 present, the result is E06.
                if (match.Success && int.TryParse(match.Groups["e"].Value, out var e) && e >= number) number = e + 1;
            }
        }

        // D2 pads to at least two digits, so 7 becomes "07" while 123 stays "123".
        var file = $"{show} - S{localStart.Year}E{number:D2} ({localStart.ToString("yyyy-MM-dd HH.mm",
            System.Globalization.CultureInfo.InvariantCulture)}){extension}";
        return Path.Combine(folder, file);
    }
}

/// <summary>Recording-rule matching. Pure, so it is tested directly.</summary>
public static class RecordingRules
{
    /// <summary>Folds case and collapses spaces, so "EastEnders " still matches the feed's
    /// "EastEnders".</summary>
    public static string Normalize(string title) =>
        string.Join(' ', title.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    /// <summary>
    /// A rule with no channel matches the title on any channel.
    /// </summary>
    public static bool Matches(RecordingRule rule, EpgProgramme p)
        => (rule.ChannelId is null || rule.ChannelId == p.ChannelId)
           && Normalize(rule.Title) == Normalize(p.Title);

    /// <summary>A repeat of something already recorded or already scheduled. A title alone is
    /// not enough — The One Show and The One Show 2 share one.</summary>
    public static bool IsRepeat(EpgProgramme p, IEnumerable<Recording> existing)
    {
        // Nothing to compare on means there is nothing to call a repeat of.
        if (string.IsNullOrWhiteSpace(p.SubTitle) && string.IsNullOrWhiteSpace(p.Description)) return false;
        // Failed or cancelled recordings do not block a later airing. Subtitles compare without
        // case, but descriptions must match exactly.
        return existing.Any(r => r.State is not (RecordingState.Failed or RecordingState.Cancelled)
            && string.Equals(r.SubTitle ?? "", p.SubTitle ?? "", StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.Description ?? "", p.Description ?? "", StringComparison.Ordinal));
    }

    /// <summary>Recordings to delete now: anything past retention, then the oldest episode of a
    /// series while it holds more than the rule keeps, then oldest-first until the total is
    /// under the cap. Rules run independently — a recording can cease to be the latest without
    /// ceasing to be within its quota.</summary>
    public static List<Recording> ToRemove(
        IReadOnlyList<Recording> completed, IReadOnlyDictionary<Guid, int> keepLatest,
        int keepDays, long maxBytes, DateTime now)
    {
        var remove = new HashSet<Recording>();
        var candidates = completed.Where(r => !r.Keep).ToList();

        // Recordings with no finish time age from their scheduled end instead.
        if (keepDays > 0) remove.UnionWith(candidates.Where(r =>
            (r.FinishedAtUtc ?? r.EndUtc) < now.AddDays(-keepDays)));

        foreach (var series in candidates.Where(r => r.RuleId is not null).GroupBy(r => r.RuleId!.Value))
        {
            if (!keepLatest.TryGetValue(series.Key, out var keep) || keep <= 0) continue;
            // Newest first, so the first keep episodes survive. With keep 3 and five episodes, the
            // two earliest starts are removed. Pinned episodes were filtered out earlier and do
            // not use up any of the keep count.
            remove.UnionWith(series.OrderByDescending(r => r.StartUtc).Skip(keep));
        }

        if (maxBytes > 0)
        {
            // Pinned recordings count towards this total but are never removed, so the loop can
            // finish still over the cap.
            var total = completed.Where(r => !remove.Contains(r)).Sum(r => r.SizeBytes);
            foreach (var r in candidates.Where(r => !remove.Contains(r)).OrderBy(r => r.StartUtc))
            {
                // This is checked before each removal, so deletion stops as soon as the total
                // reaches the cap. With a 100 GB cap and 130 GB held, 20 GB and 15 GB files go
                // oldest-first.
                if (total <= maxBytes) break;
                remove.Add(r);
                total -= r.SizeBytes;
            }
        }

        return remove.ToList();
    }
}
