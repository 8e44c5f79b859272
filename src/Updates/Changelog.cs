using System.Reflection;
using System.Text.RegularExpressions;
using Marquee.Server.Infrastructure;

namespace Marquee.Server.Updates;

/// <summary>One labelled group inside a release's language section — e.g.
/// <c>Added</c>, <c>Fixed</c> or <c>null</c> for items that precede any group title.</summary>
public sealed record ChangelogGroup(string? Title, List<string> Items);

/// <summary>One release's section of the changelog.</summary>
/// <param name="Date">The release date, when known.</param>
/// <param name="AppVersion">The app version named by an <c>App:</c> line in the section, if any.</param>
/// <param name="Languages">Localised body copy, keyed by language code.</param>
public sealed record ChangelogEntry(
    string Version,
    DateOnly? Date,
    string? AppVersion,
    Dictionary<string, List<ChangelogGroup>> Languages);

/// <summary>Reads the project CHANGELOG (bundled) and merges in GitHub release notes, so the in-app
/// changelog always reflects what is released — even between endpoint rebuilds.</summary>
public static partial class Changelog
{
    public const string Unreleased = "Unreleased";

    private static readonly Dictionary<string, string> LanguageNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["English"] = "en",
        ["Nederlands"] = "nl",
        ["Dutch"] = "nl",
    };

    public static List<ChangelogEntry> Bundled { get; } = LoadBundled();

    /// <summary>
    /// The leading "v" is optional, so "## v1.2.0" yields "1.2.0". Without a date, the date group
    /// is empty and the date becomes null.
    /// </summary>
    [GeneratedRegex(@"^##\s+v?(?<version>\S+)(?:\s+[—–-]\s+(?<date>\d{4}-\d{2}-\d{2}))?\s*$")]
    private static partial Regex VersionHeading();

    [GeneratedRegex(@"^\*\*(?<title>.+?)\*\*\s*:?\s*$")]
    private static partial Regex GroupTitle();

    [GeneratedRegex(@"^App:\s*(?<app>\S+)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex AppLine();

    /// <summary>Parses a CHANGELOG.md document into entries, in the order they are written.</summary>
    public static List<ChangelogEntry> Parse(string markdown)
    {
        var entries = new List<ChangelogEntry>();
        string? version = null;
        DateOnly? date = null;
        var body = new List<string>();

        void Flush()
        {
            // A body that comes before the first version heading, or after a "# " title, has no
            // version and is discarded.
            if (version is not null && ParseBody(body, version, date) is { } entry)
                entries.Add(entry);
            body.Clear();
        }

        foreach (var line in Lines(markdown))
        {
            var heading = VersionHeading().Match(line);
            if (heading.Success)
            {
                Flush();
                version = heading.Groups["version"].Value;
                date = DateOnly.TryParse(heading.Groups["date"].Value, out var d) ? d : null;
            }
            else if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                Flush();          // file title, nothing to accumulate
                version = null;   // resume only at the next ## heading
            }
            else
            {
                body.Add(line);
            }
        }
        // The final section has no heading after it to trigger a flush, so it is flushed here.
        Flush();
        return entries;
    }

    /// <summary>Parses a release body written in the changelog format. Returns <c>null</c> when
    /// no per-language section is found.</summary>
    public static ChangelogEntry? ParseBody(IEnumerable<string> lines, string version, DateOnly? date)
    {
        string? appVersion = null;
        Dictionary<string, List<ChangelogGroup>> languages = new();
        List<ChangelogGroup>? groups = null;

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;

            // An App: line is honoured anywhere in the body, even outside a language section. The
            // last one wins.
            var app = AppLine().Match(line);
            if (app.Success)
            {
                appVersion = app.Groups["app"].Value;
                continue;
            }

            if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                // An unrecognised language heading sets groups to null, so its lines are skipped
                // until the next known heading. A repeated language heading discards that
                // language's earlier groups.
                groups = LanguageNames.TryGetValue(line[4..].Trim(), out var lang)
                    ? languages[lang] = []
                    : null;
                continue;
            }

            // Lines before the first recognised language heading are ignored.
            if (groups is null)
                continue;

            var title = GroupTitle().Match(line);
            switch (title.Success)
            {
                case true:
                    groups.Add(new ChangelogGroup(title.Groups["title"].Value.Trim(), []));
                    break;
                // Bullets that come before any group title go into an untitled group. Lines that
                // are neither a title nor a bullet are dropped.
                case false when line.StartsWith("- ", StringComparison.Ordinal)
                             || line.StartsWith("* ", StringComparison.Ordinal):
                    if (groups.Count == 0)
                        groups.Add(new ChangelogGroup(null, []));
                    groups[^1].Items.Add(line[2..].Trim());
                    break;
            }
        }

        // The keys are copied first because the loop replaces and removes dictionary entries.
        foreach (var lang in languages.Keys.ToList())
        {
            // Groups without items are removed, and so are languages left without groups. An entry
            // with no languages becomes null.
            languages[lang] = [.. languages[lang].Where(g => g.Items.Count > 0)];
            if (languages[lang].Count == 0)
                languages.Remove(lang);
        }
        return languages.Count == 0 ? null : new ChangelogEntry(version, date, appVersion, languages);
    }

    /// <summary>Parses a release body given as a single text, split into lines.</summary>
    public static ChangelogEntry? ParseBody(string body, string version, DateOnly? date) =>
        ParseBody(Lines(body), version, date);

    private static List<ChangelogEntry> LoadBundled()
    {
        // A missing resource yields an empty bundled list rather than an error.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CHANGELOG.md");
        if (stream is null)
            return [];

        using var reader = new StreamReader(stream);
        var entries = Parse(reader.ReadToEnd());

        // An Unreleased section is shown as the version this build carries.
        var current = AppVersion.Current.Split('+')[0];
        // When the Unreleased section maps to a version that is also written further down, the
        // first occurrence in file order wins. This grouping is case-sensitive, unlike the lookup
        // in Merge.
        return entries
            .Select(e => e.Version.Equals(Unreleased, StringComparison.OrdinalIgnoreCase)
                ? e with { Version = current }
                : e)
            .GroupBy(e => e.Version)
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>Merges GitHub releases with the bundled entries: bundled entries win for
    /// versions they cover, release notes fill the rest. Releases whose notes aren't in
    /// changelog format are ignored. The test channel lists every known release; the stable
    /// channel only shows non-prereleases.</summary>
    public static List<ChangelogEntry> Merge(
        IEnumerable<ChangelogEntry> bundled, IEnumerable<ReleaseInfo> releases, UpdateChannel channel)
    {
        var byVersion = new Dictionary<string, ChangelogEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var release in releases)
        {
            var entry = ParseBody(
                release.Notes,
                release.Version,
                release.PublishedAtUtc is { } published ? DateOnly.FromDateTime(published) : null);
            if (entry is not null)
                byVersion[entry.Version] = entry;
        }
        // Bundled entries are applied after release notes, so they replace a release with the same
        // version, compared case-insensitively.
        foreach (var entry in bundled)
            byVersion[entry.Version] = entry;

        // Versions that SemVer cannot parse are dropped on both channels. The remaining entries
        // are sorted by SemVer, newest first.
        return byVersion.Values
            .Select(e => (Ok: SemVer.TryParse(e.Version, out var semVer), Version: semVer, Entry: e))
            .Where(x => x.Ok && (channel == UpdateChannel.Test || !x.Version.IsPreRelease))
            .OrderByDescending(x => x.Version)
            .Select(x => x.Entry)
            .ToList();
    }

    private static IEnumerable<string> Lines(string text) => text.Replace("\r\n", "\n").Split('\n');
}
