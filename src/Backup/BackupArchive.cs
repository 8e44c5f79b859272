/*
 * Builds, names, reads and restores zip backups of the data folder. Scan records each file's size
 * and write time, Diff compares that against a previous scan to fill Included and Deleted, and
 * WriteAsync stores the database snapshot and those files under data/, then the manifest. Archive
 * names carry a UTC timestamp and full or incr, so ResolveChain can pick a full backup plus every
 * later incremental up to a target without opening any archive. Restoring reads the manifest
 * first, then ApplyTo extracts file entries and removes deleted paths.
 */
using System.IO.Compression;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;

namespace Marquee.Server.Backup;

/// <summary>
/// Stored as the manifest.json entry of each archive. WriteAsync writes it exactly as given, so
/// Kind, CreatedAtUtc and the path lists must be set before that call.
/// </summary>
public sealed class BackupManifest
{
    public int FormatVersion { get; set; } = 1;

    public string AppVersion { get; set; } = Infrastructure.AppVersion.Current;

    public BackupKind Kind { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    /// <summary>File name of the base backup — present on incrementals only.</summary>
    public string? BaseArchive { get; set; }

    /// <summary>Start of the chain on incrementals; matches another archive's CreatedAtUtc.</summary>
    public DateTime ChainStartedAtUtc { get; set; }

    public string ArchiveName { get; set; } = "";

    /// <summary>Relative path → state for every file the backup covers.</summary>
    public Dictionary<string, FileState> Files { get; set; } = [];

    /// <summary>Relative paths this backup writes (the database is stored separately).</summary>
    public List<string> Included { get; set; } = [];

    /// <summary>Relative paths that existed in the base but not anymore.</summary>
    public List<string> Deleted { get; set; } = [];
}

/// <summary>
/// Compared by value in Diff: a file counts as changed when its length or its last-write ticks
/// differ, whatever its content.
/// </summary>
public sealed record FileState(long Size, long ModifiedTicksUtc);

public static partial class BackupArchive
{
    public const string ManifestEntry = "manifest.json";

    /// <summary>
    /// Every data file, the database snapshot included, sits under this prefix. The manifest is the
    /// one root entry, so ApplyTo skips it by prefix alone.
    /// </summary>
    public const string DataPrefix = "data/";

    public const string DatabaseEntry = "marquee.db";

    /// <summary>
    /// Group 1 is the compact UTC timestamp and group 2 the kind. The anchors reject any other
    /// name, so unrelated files in a listing are ignored.
    /// </summary>
    [GeneratedRegex(@"^marquee_(\d{8}T\d{6}Z)_(full|incr)\.zip$")]
    private static partial Regex NamePattern();

    public static string CreateName(DateTime utc, BackupKind kind) =>
        $"marquee_{utc:yyyyMMdd'T'HHmmss'Z'}_{(kind == BackupKind.Full ? "full" : "incr")}.zip";

    /// <summary>
    /// On a non-matching name this returns false, with utc at default and kind Full. The two
    /// DateTimeStyles flags give a UTC DateTime rather than local time.
    /// </summary>
    public static bool TryParseName(string name, out DateTime utc, out BackupKind kind)
    {
        utc = default;
        kind = BackupKind.Full;
        var match = NamePattern().Match(name);
        if (!match.Success) return false;
        utc = DateTime.ParseExact(
            match.Groups[1].Value,
            "yyyyMMdd'T'HHmmss'Z'",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        kind = match.Groups[2].Value == "full" ? BackupKind.Full : BackupKind.Incremental;
        return true;
    }

    /// <summary>
    /// Oldest-first list of everything needed to restore <paramref name="archive"/>,
    /// read from the file names alone — no download required.
    /// </summary>
    public static IReadOnlyList<string> ResolveChain(IEnumerable<string> remoteNames, string archive)
    {
        // Names that fail to parse are dropped, and the rest are ordered by the timestamp in the
        // name, not by listing order.
        var valid = remoteNames
            .Select(n => (ok: TryParseName(n, out var utc, out var kind), n, utc, kind))
            .Where(x => x.ok)
            .OrderBy(x => x.utc)
            .ToList();

        var index = valid.FindIndex(x => x.n == archive);
        if (index < 0) throw new FileNotFoundException("Backup " + archive + " was not found on the remote location.");

        var chain = new List<string>();
        // Walks back from the target, collecting names until the first full one; if the target is
        // full, the chain is that name alone. Example: full t1, incr t2, incr t3 with target t3
        // collects t3, t2, t1 and reverses them to t1, t2, t3. Reaching the oldest name with no
        // full backup throws.
        for (var i = index; i >= 0; i--)
        {
            chain.Add(valid[i].n);
            if (valid[i].kind == BackupKind.Full) break;
            if (i == 0) throw new InvalidDataException("No full backup found before " + archive + "; it cannot be restored.");
        }
        chain.Reverse();
        return chain;
    }

    /// <summary>Scans the current state of the data folder.</summary>
    public static Dictionary<string, FileState> Scan(AppPaths paths, bool includeCache)
    {
        // Ordinal keys with forward slashes keep paths comparable between scans and usable as zip
        // entry names.
        var result = new Dictionary<string, FileState>(StringComparer.Ordinal);
        var root = paths.Data;
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            // Filtering looks only at the first path segment. Excluded folders, pre-restore-
            // folders and, unless includeCache is set, cache are skipped with all their contents.
            var top = relative.Split('/')[0];
            if (AppPaths.BackupExclusions.Contains(top, StringComparer.OrdinalIgnoreCase)) continue;
            if (top.StartsWith("pre-restore-", StringComparison.OrdinalIgnoreCase)) continue;
            if (!includeCache && top.Equals("cache", StringComparison.OrdinalIgnoreCase)) continue;
            var info = new FileInfo(file);
            result[relative] = new FileState(info.Length, info.LastWriteTimeUtc.Ticks);
        }
        return result;
    }

    /// <summary>Paths that appeared, changed or disappeared since <paramref name="previous"/>.</summary>
    public static (List<string> Included, List<string> Deleted) Diff(
        Dictionary<string, FileState> current,
        Dictionary<string, FileState>? previous)
    {
        if (previous is null)
            return ([.. current.Keys.Order(StringComparer.Ordinal)], []);

        // A path is included when it is new or its FileState differs. Both lists are sorted
        // ordinally, so manifests come out the same for the same input.
        var included = current
            .Where(kv => !previous.TryGetValue(kv.Key, out var old) || old != kv.Value)
            .Select(kv => kv.Key)
            .Order(StringComparer.Ordinal)
            .ToList();
        var deleted = previous.Keys
            .Where(k => !current.ContainsKey(k))
            .Order(StringComparer.Ordinal)
            .ToList();
        return (included, deleted);
    }

    public static async Task<(long Size, int Entries)> WriteAsync(
        string zipPath, AppPaths paths, BackupManifest manifest, string databaseSnapshot, CancellationToken ct)
    {
        // Disposing the zip and the stream at the end of this block writes the central directory.
        // The size is read afterwards, so it reflects the finished file.
        await using (var stream = File.Create(zipPath))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(databaseSnapshot, DataPrefix + DatabaseEntry, CompressionLevel.Optimal);
            foreach (var relative in manifest.Included)
            {
                ct.ThrowIfCancellationRequested();
                var source = Path.Combine(paths.Data, relative);
                // Files that vanished since the scan are skipped rather than failing the whole
                // backup.
                if (!File.Exists(source)) continue;
                // Already-compressed formats are stored as they are; no point spending CPU on them.
                var level = IsCompressed(relative) ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
                zip.CreateEntryFromFile(source, DataPrefix + relative, level);
            }
            var entry = zip.CreateEntry(ManifestEntry, CompressionLevel.Optimal);
            await using var metaStream = entry.Open();
            await JsonSerializer.SerializeAsync(metaStream, manifest, SettingsService.Json, ct);
        }
        // The count is Included plus one for the database entry.
        return (new FileInfo(zipPath).Length, manifest.Included.Count + 1);
    }

    public static async Task<BackupManifest> ReadManifestAsync(string zipPath, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // A zip without manifest.json is rejected, and JSON that deserializes to null throws as
        // well.
        var entry = zip.GetEntry(ManifestEntry)
            ?? throw new InvalidDataException(Path.GetFileName(zipPath) + " is not a NO-Flix backup.");
        await using var stream = entry.Open();
        return await JsonSerializer.DeserializeAsync<BackupManifest>(stream, SettingsService.Json, ct)
               ?? throw new InvalidDataException("Empty manifest.");
    }

    /// <summary>
    /// Extracts the data entries into <paramref name="targetDir"/> and removes what
    /// the archive lists as deleted. The database is handled by the caller.
    /// </summary>
    public static void ApplyTo(string zipPath, string targetDir, BackupManifest manifest)
    {
        // The trailing separator stops the prefix check from accepting a sibling folder whose name
        // merely starts with the target's name.
        var root = Path.GetFullPath(targetDir) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            if (!entry.FullName.StartsWith(DataPrefix, StringComparison.Ordinal)) continue;
            if (entry.FullName.EndsWith('/')) continue;
            var relative = entry.FullName[DataPrefix.Length..];
            // Normalizing resolves .. segments, so an entry that would land outside the target
            // throws before it is written; entries extracted earlier stay in place.
            var target = Path.GetFullPath(Path.Combine(targetDir, relative));
            if (!target.StartsWith(root, StringComparison.Ordinal))
                throw new InvalidDataException("Unsafe path in backup: " + entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
        // Deletions run after extraction. Listed paths that resolve outside the target or no
        // longer exist are skipped without error.
        foreach (var relative in manifest.Deleted)
        {
            var target = Path.GetFullPath(Path.Combine(targetDir, relative));
            if (target.StartsWith(root, StringComparison.Ordinal) && File.Exists(target)) File.Delete(target);
        }
    }

    private static bool IsCompressed(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".jpg" or ".png" or ".zip" or ".mp4" or ".mkv" or ".jpeg" or ".webp" or ".avif" or ".gz";
    }
}
