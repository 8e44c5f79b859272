using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;

namespace Marquee.Server.Backup;

/// <summary>
/// At startup consumes a staged restore: backs up the current data directory, then replays
/// the archive chain over the data directory (paths in the archives are relative to it).
/// </summary>
public static class RestoreApplier
{
    public const string PlanFile = "plan.json";

    /// <summary>Returns the restored archive's file name, or null when nothing is pending.</summary>
    public static string? ApplyIfPending(AppPaths paths, Action<string> log)
    {
        var planPath = Path.Combine(paths.RestorePending, PlanFile);
        if (!File.Exists(planPath)) return null;

        var plan = System.Text.Json.JsonSerializer.Deserialize<RestorePlan>(File.ReadAllText(planPath), SettingsService.Json)
            ?? throw new InvalidDataException("Invalid restore plan.");
        log($"Applying restore of {plan.Archive} ({plan.Chain.Count} archives)");

        // Replay the chain into a staging area so a failure midway leaves the data untouched.
        string staging = Path.Combine(paths.RestorePending, "staged");
        // A staged folder left by an earlier interrupted attempt is wiped, so the chain always
        // replays onto an empty directory.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        // Archives are applied in plan order, each on top of what the earlier ones left in
        // staging.
        foreach (var file in plan.Chain)
        {
            var path = Path.Combine(paths.RestorePending, "archives", file);
            var manifest = BackupArchive.ReadManifestAsync(path, CancellationToken.None).GetAwaiter().GetResult();
            BackupArchive.ApplyTo(path, staging, manifest);
        }

        // Keep a pre-restore copy of the outgoing data, then swap it out for the restored set.
        // An interrupted earlier attempt recorded its pre-restore folder; that one is kept and reused.
        string preRestoreMarker = Path.Combine(paths.RestorePending, "pre-restore.txt");
        string? resumed = File.Exists(preRestoreMarker) ? File.ReadAllText(preRestoreMarker) : null;
        foreach (var old in Directory.EnumerateDirectories(paths.Data, "pre-restore-*"))
            if (old != resumed) Directory.Delete(old, true);
        // Older pre-restore-* copies were just deleted, so only this one copy remains.
        string preRestore = resumed ?? Path.Combine(paths.Data, "pre-restore-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
        if (resumed == null) File.WriteAllText(preRestoreMarker, preRestore);
        Directory.CreateDirectory(preRestore);
        foreach (var entry in Directory.EnumerateFileSystemEntries(paths.Data))
        {
            var name = Path.GetFileName(entry);
            // The pre-restore folder itself sits in the data directory and is skipped, since it
            // cannot be moved into itself.
            if (KeepInPlace.Contains(name, StringComparer.OrdinalIgnoreCase) || entry == preRestore) continue;
            Move(entry, Path.Combine(preRestore, name));
        }
        foreach (var entry in Directory.EnumerateFileSystemEntries(staging))
            Move(entry, Path.Combine(paths.Data, Path.GetFileName(entry)));

        // Clear the restore staging area.
        Directory.Delete(paths.RestorePending, true);
        _ = new AppPaths(paths.Data); // recreate the generic working folders for the fresh data dir

        log($"Restore of {plan.Archive} applied; previous data kept in {preRestore}");
        return plan.Archive;
    }

    /// <summary>Entries of the data directory that are left in place and not moved to the pre-restore copy; with them
    /// stay the folders no backup holds (partners' backups, recordings), which a restore could not bring back.</summary>
    private static readonly string[] KeepInPlace = ["restore-pending", "logs", "updates", "backup-staging", "linked-backups", "recordings"];

    private static void Move(string from, string to)
    {
        // File.Move is told to overwrite an existing target, while Directory.Move needs the target
        // path to be absent.
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to, true);
    }
}
