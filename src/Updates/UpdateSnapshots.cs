using System.Text.Json;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;
using Microsoft.Data.Sqlite;

namespace Marquee.Server.Updates;

/// <summary>A database snapshot taken before an update, so it can be rolled back.</summary>
public sealed record UpdateSnapshot(
    string Id,
    string FromVersion,
    string ToVersion,
    DateTime CreatedAtUtc,
    long SizeBytes);

/// <summary>
/// Snapshots of the database (plus server.json) made before an update replaces the
/// program, so a release that went wrong can be rolled back.
/// </summary>
/// <remarks>
/// <para>
/// Rolling back later schema changes is a job for EF Core migrations — those exist once a
/// database has a history of them. Until then, restoring the file taken just before the
/// update is what keeps a bad release from being a one-way door.
/// </para>
/// <para>
/// The snapshot is taken while the server is still running: VACUUM INTO writes a
/// consistent copy through the ordinary connection, which is safer than pulling the file
/// out from under a running process. The restore happens at the next start, which goes
/// through the updater's handoff with the old program already gone.
/// </para>
/// </remarks>
public static class UpdateSnapshots
{
    /// <summary>How many snapshots are kept; the oldest is dropped.</summary>
    public const int Keep = 3;

    const string InfoFile = "snapshot.json";
    const string PendingFile = "rollback.json";

    public static string Folder(AppPaths paths) =>
        Path.Combine(paths.Updates, "snapshots");

    /// <summary>Take a snapshot now and prune the old ones.</summary>
    public static async Task<UpdateSnapshot> CreateAsync(
        AppPaths paths, string fromVersion, string toVersion, CancellationToken ct)
    {
        // The id starts with a UTC timestamp to the millisecond, so ids sort by age, and it ends
        // with the sanitised source version. For example, version "1.2.0+abc" gives
        // "20240101120000123-1.2.0_abc".
        var id = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Safe(fromVersion)}";
        var dir = Path.Combine(Folder(paths), id);
        Directory.CreateDirectory(dir);

        var target = Path.Combine(dir, "marquee.db");

        // The data source is the ordinary database — the one the server runs on.
        // VACUUM INTO writes a real, compacted, self-contained copy.
        await using (var conn = new SqliteConnection(
            "Data Source=" + paths.Database + ";Default Timeout=30;Pooling=False"))
        {
            // Pooling is off, so the connection's file handle is closed when this block ends
            // instead of being kept in the pool.
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            // The target path is bound as a parameter, so quotes or spaces in the data directory
            // need no escaping.
            cmd.CommandText = "VACUUM INTO $path";
            cmd.Parameters.AddWithValue("$path", target);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        if (File.Exists(paths.ServerConfig))
            File.Copy(paths.ServerConfig, Path.Combine(dir, "server.json"), overwrite: true);

        // SizeBytes is the size of the compacted copy, which can be smaller than the live file.
        var snapshot = new UpdateSnapshot(id, fromVersion, toVersion, DateTime.UtcNow,
            new FileInfo(target).Length);

        await File.WriteAllTextAsync(
            Path.Combine(dir, InfoFile),
            JsonSerializer.Serialize(snapshot, SettingsService.Json), ct);

        // List is newest first, so Skip(Keep) leaves the three newest, including this one. The
        // info file must exist before this runs, or the new snapshot is not listed and a fourth
        // survives. Folders that List ignores are never pruned here.
        foreach (var old in List(paths).Skip(Keep))
            Directory.Delete(Path.Combine(Folder(paths), old.Id), recursive: true);

        return snapshot;
    }

    /// <summary>Every snapshot, newest first.</summary>
    public static List<UpdateSnapshot> List(AppPaths paths)
    {
        var dir = Folder(paths);
        if (!Directory.Exists(dir)) return [];

        var found = new List<UpdateSnapshot>();
        foreach (var folder in Directory.EnumerateDirectories(dir))
        {
            try
            {
                var snap = JsonSerializer.Deserialize<UpdateSnapshot>(
                    File.ReadAllText(Path.Combine(folder, InfoFile)), SettingsService.Json);
                // A snapshot without its database is not a snapshot; ignore it rather
                // than offering a rollback that cannot complete.
                if (snap is not null && File.Exists(Path.Combine(folder, "marquee.db")))
                    found.Add(snap with { Id = Path.GetFileName(folder) });
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                // A damaged snapshot folder must not hide the good ones.
            }
        }
        // Ordering uses the recorded CreatedAtUtc, not the folder name.
        return found.OrderByDescending(s => s.CreatedAtUtc).ToList();
    }

    public static UpdateSnapshot? Find(AppPaths paths, string id)
        => List(paths).FirstOrDefault(s => s.Id == id);

    public static void Delete(AppPaths paths, string id)
    {
        // GetFileName keeps only the last segment, so "../x" becomes "x" and the delete stays
        // inside the snapshots folder.
        var dir = Path.Combine(Folder(paths), Path.GetFileName(id));
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    // --- rollback staging ---

    /// <summary>
    /// Ask that the named snapshot be restored at the next start. The restore is
    /// deferred because the database is open while the server runs.
    /// </summary>
    public static void StageRollback(AppPaths paths, string id)
        => File.WriteAllText(
            Path.Combine(paths.Updates, PendingFile),
            JsonSerializer.Serialize(new { id }, SettingsService.Json));

    /// <summary>True when a restore has been requested.</summary>
    public static bool RollbackPending(AppPaths paths)
        => File.Exists(Path.Combine(paths.Updates, PendingFile));

    /// <summary>
    /// Restore the requested snapshot. Called from Program.Main before the host is
    /// built, so nothing has the database open.
    /// </summary>
    /// <returns>The version restored to, or null when nothing was done.</returns>
    public static string? ApplyPendingRollback(AppPaths paths, Action<string> log)
    {
        var pending = Path.Combine(paths.Updates, PendingFile);
        if (!File.Exists(pending)) return null;

        string? id = null;
        try
        {
            // This expects {"id": "..."} as written by StageRollback. A non-string id throws
            // InvalidOperationException, and a JSON null yields null; both end in the skip below.
            id = JsonDocument.Parse(File.ReadAllText(pending)).RootElement
                .GetProperty("id").GetString();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // An unreadable request is no request.
        }

        var source = id is null ? null : Path.Combine(Folder(paths), Path.GetFileName(id));
        if (source is null || !File.Exists(Path.Combine(source, "marquee.db")))
        {
            log("Rollback skipped: the snapshot is gone.");
            // The request is removed even when skipped, so a missing snapshot is not retried at
            // every start.
            File.Delete(pending);
            return null;
        }

        // Nothing else should be writing this, but the handle is likely still in
        // the pool; release it before the file is replaced under it.
        SqliteConnection.ClearAllPools();

        // Keep the database being replaced. Kept rather than deleted, because a
        // rollback that cannot be undone is a bad default — and because the data
        // written since the update is worth keeping for a decision about it.
        // One folder at a time: an unattended updater repeating a rollback should
        // not be able to fill the data directory.
        foreach (var old in Directory.EnumerateDirectories(paths.Data, "pre-rollback-*"))
            Directory.Delete(old, recursive: true);
        // The timestamp is only to the second. That is enough, because older pre-rollback folders
        // were just removed.
        var keepDir = Path.Combine(paths.Data,
            $"pre-rollback-{DateTime.UtcNow:yyyyMMddHHmmss}");
        Directory.CreateDirectory(keepDir);

        // The WAL and shared-memory files go with the database, so no journal of the newer
        // database is left beside the restored file.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var live = paths.Database + suffix;
            if (File.Exists(live))
                File.Move(live, Path.Combine(keepDir, Path.GetFileName(live)));
        }
        if (File.Exists(paths.ServerConfig))
            File.Copy(paths.ServerConfig, Path.Combine(keepDir, "server.json"), overwrite: true);

        // The snapshot's database is moved, not copied; the snapshot is used up by the restore.
        File.Move(Path.Combine(source, "marquee.db"), paths.Database);
        var sourceSettings = Path.Combine(source, "server.json");
        if (File.Exists(sourceSettings))
            File.Copy(sourceSettings, paths.ServerConfig, overwrite: true);

        Directory.Delete(source, recursive: true);
        File.Delete(pending);

        log($"Rolled back to the database from before the update ({id}); " +
            $"the newer one is kept in {keepDir}");
        // The value returned is the snapshot id, not a bare version.
        return id;
    }

    /// <summary>
    /// Anything but letters, digits, '-' and '.' becomes '_', so a version with '/' or '\' cannot
    /// add a path segment to the id.
    /// </summary>
    static string Safe(string version) => new(version.Select(c =>
        char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_').ToArray());
}
