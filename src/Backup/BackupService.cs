using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Federation;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Backup;

/// <summary>
/// Backup settings, kept under the <c>backup</c> key of the settings section table.
/// </summary>
/// <param name="ScheduleEnabled">Whether to run a backup every day at <see cref="RunAt"/>.</param>
/// <param name="RunAt">Local time of day for the scheduled run, "HH:mm".</param>
/// <param name="ScheduledTargetId">The target the scheduled run uses.</param>
/// <param name="FullEveryDays">Start a fresh full backup once a chain is this many days old.</param>
/// <param name="KeepFullBackups">How many full backups (with their increments) to keep on the remote.</param>
/// <param name="IncludeCache">Back up metadata, images, thumbnails and diagnostics; off saves space at the
/// cost of re-downloading them after a restore.</param>
public sealed class BackupSettings : ISettingsSection
{
    public static string Key => "backup";
    public bool ScheduleEnabled { get; set; }
    public string RunAt { get; set; } = "03:00";
    public Guid? ScheduledTargetId { get; set; }
    public int FullEveryDays { get; set; } = 7;
    public int KeepFullBackups { get; set; } = 4;
    public bool IncludeCache { get; set; } = true;
}

/// <summary>
/// Backs the install folder up to a remote target as one archive per run: a full backup of
/// everything, then smaller incrementals of what changed since, with the file list remembered
/// between runs so the increments can find deletions too. One run at a time.
/// </summary>
public sealed class BackupService(
    MarqueeDb db,
    AppPaths paths,
    SettingsService settings,
    FederationService federation,
    NetworkShareConnector shares,
    ILogger<BackupService> logger)
{
    /// <summary>
    /// Static, so every instance shares one gate, and backups and restores exclude each other.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>True while a backup or restore is running.</summary>
    public static bool IsRunning => Gate.CurrentCount == 0;

    public RemoteCredentials GetCredentials(BackupTarget t) => new(
        settings.Unprotect(t.ProtectedPassword),
        settings.Unprotect(t.ProtectedPrivateKey),
        settings.Unprotect(t.ProtectedPrivateKeyPassphrase));

    /// <summary>
    /// Builds the configured target's storage and connects it. SSH targets opened for the first
    /// time pin the server's host key on the target row, which is then saved.
    /// </summary>
    public async Task<IRemoteStorage> OpenAsync(BackupTarget target, CancellationToken ct)
    {
        if (target.Protocol == RemoteProtocol.LinkedServer)
        {
            // The target names the linked server, which must still be actively linked.
            var server = await db.LinkedServers.FirstOrDefaultAsync(
                             l => l.Id == target.LinkedServerId && l.State == LinkState.Active, ct)
                         ?? throw new IOException("The linked server of this backup location is no longer linked.");
            var peer = new PeerRemoteStorage(federation, server);
            await peer.ConnectAsync(ct);
            return peer;
        }

        if (target.Protocol is RemoteProtocol.NetworkShare or RemoteProtocol.LocalFolder)
        {
            var folder = new FolderStorage(target.RemotePath,
                target.Protocol == RemoteProtocol.NetworkShare ? (c => ConnectShareAsync(target, c)) : null);
            await folder.ConnectAsync(ct);
            return folder;
        }
        IRemoteStorage storage = RemoteStorageFactory.Create(target, GetCredentials(target),
            fingerprint =>
            {
                target.HostKeyFingerprint = fingerprint;
                logger.LogInformation("Pinned SSH host key {Fingerprint} for backup target {Target}", fingerprint, target.Name);
            });
        // If the connection fails, the storage is disposed here because the caller never receives
        // it.
        try
        {
            await storage.ConnectAsync(ct);
        }
        catch
        {
            await storage.DisposeAsync();
            throw;
        }
        // The host-key callback only sets a property on the tracked entity, so it is saved only
        // when a first connection pinned a key.
        if (db.Entry(target).State == EntityState.Modified) await db.SaveChangesAsync(ct);
        return storage;
    }

    /// <summary>
    /// Connects a network share. A share with a username is attached with that username and
    /// the stored password; a share without one falls back to the ordinary share connection.
    /// </summary>
    private async Task ConnectShareAsync(BackupTarget target, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(target.Username))
        {
            await shares.EnsureConnectedAsync(target.RemotePath, ct);
            return;
        }
        var error = await Task.Run(() => shares.ConnectWith(
            target.RemotePath, target.Username!, settings.Unprotect(target.ProtectedPassword)), ct);
        if (error != null)
            throw new IOException(error);
    }

    /// <summary>Runs a backup to the given target. Throws if one is already running or the target is missing.</summary>
    /// <param name="requested">Forces that kind; incremental still falls back to full when there is nothing to build on.</param>
    public async Task<BackupRun> RunAsync(Guid targetId, BackupKind? requested, bool scheduled, CancellationToken ct)
    {
        // Zero timeout: a second request fails at once instead of queueing.
        if (!await Gate.WaitAsync(0, ct))
            throw new InvalidOperationException("A backup or restore is already running.");
        BackupTarget target;
        BackupRun run;
        BackupKind kind;
        BackupManifest? previous;
        BackupSettings options;
        string statePath;
        // Everything up to the try/finally below can throw too (a missing target, a corrupt state
        // file, a failed save), so the gate is released here on any such failure.
        try
        {
            target = await db.BackupTargets.FirstOrDefaultAsync(t => t.Id == targetId, ct)
                     ?? throw new KeyNotFoundException("Backup target not found.");
            options = await settings.GetAsync<BackupSettings>(ct);

            statePath = Path.Combine(paths.BackupState, $"{target.Id:N}.json");
            previous = File.Exists(statePath)
                ? JsonSerializer.Deserialize<BackupManifest>(await File.ReadAllTextAsync(statePath, ct), SettingsService.Json)
                : null;

            // Default: full once the configured number of days is up on the current chain, otherwise
            // top it up with an incremental. A chain needs a base, so the first run is always full,
            // as is any run after the state file was lost.
            kind = requested ?? DecideKind(previous, options);
            if (kind == BackupKind.Incremental && previous == null) kind = BackupKind.Full;

            // The row is saved before any work, so a failed or cancelled run is still recorded and the
            // scheduler's once-a-day check sees it.
            run = new BackupRun { TargetId = target.Id, Kind = kind, Scheduled = scheduled };
            db.BackupRuns.Add(run);
            await db.SaveChangesAsync(ct);
        }
        catch
        {
            Gate.Release();
            throw;
        }

        var createdAt = DateTime.UtcNow;
        var name = BackupArchive.CreateName(createdAt, kind);
        var zipPath = Path.Combine(paths.BackupStaging, name);
        // A unique name keeps a snapshot left behind by an earlier run from colliding with this
        // one.
        var snapshot = Path.Combine(paths.BackupStaging, $"db-{Guid.NewGuid():N}.sqlite");
        string? encryptedPath = null;
        try
        {
            // Taken before the archive is built, so the database inside it is a complete,
            // consistent moment even though the server keeps running.
            SnapshotDatabase(snapshot);
            var current = BackupArchive.Scan(paths, options.IncludeCache);
            // A full run diffs against no previous list; an incremental diffs against the file
            // list of the last successful run to this target.
            var (included, deleted) = BackupArchive.Diff(current, kind == BackupKind.Full ? null : previous!.Files);
            var manifest = new BackupManifest
            {
                Kind = kind,
                CreatedAtUtc = createdAt,
                ArchiveName = name,
                BaseArchive = kind == BackupKind.Full ? null : previous!.ArchiveName,
                ChainStartedAtUtc = kind == BackupKind.Full ? createdAt : previous!.ChainStartedAtUtc,
                Files = current,
                Included = included,
                Deleted = deleted
            };

            var (size, files) = await BackupArchive.WriteAsync(zipPath, paths, manifest, snapshot, ct);
            var upload = zipPath;
            // Only a non-empty saved password encrypts, and then the reported size is that of the
            // encrypted file.
            if (await settings.GetSecretAsync("backup-password", ct) is { Length: > 0 } password)
            {
                encryptedPath = zipPath + ".enc";
                await BackupEncryption.EncryptAsync(zipPath, encryptedPath, password, ct);
                upload = encryptedPath;
                size = new FileInfo(encryptedPath).Length;
            }

            await using (var remote = await OpenAsync(target, ct))
            {
                await remote.UploadAsync(upload, name, ct);
                // Retention runs only after a new full is uploaded, so old chains are removed only
                // once a newer base exists.
                if (kind == BackupKind.Full)
                    await ApplyRetentionAsync(remote, options.KeepFullBackups, ct);
            }

            // Written only after the upload, so a failed run leaves the previous manifest and the
            // next incremental builds on the last uploaded archive.
            await File.WriteAllTextAsync(statePath, JsonSerializer.Serialize(manifest, SettingsService.Json), ct);
            run.Status = BackupStatus.Succeeded;
            run.ArchiveName = name;
            run.SizeBytes = size;
            run.FileCount = files;
            logger.LogInformation("{Kind} backup {Name} uploaded to {Target} ({Size} bytes, {Encrypted})",
                kind, name, target.Name, size, encryptedPath == null ? "not encrypted" : "encrypted");
        }
        catch (Exception ex)
        {
            run.Status = BackupStatus.Failed;
            run.Message = ex.Message;
            logger.LogError(ex, "Backup to {Target} failed", target.Name);
        }
        finally
        {
            run.FinishedAtUtc = DateTime.UtcNow;
            // CancellationToken.None, so the outcome is saved even when the run was cancelled. A
            // cancellation is caught above and recorded as Failed.
            try { await db.SaveChangesAsync(CancellationToken.None); }
            finally
            {
                TryDelete(zipPath);
                TryDelete(snapshot);
                if (encryptedPath != null) TryDelete(encryptedPath);
                // Released last, after the staging files are gone, so the next run starts with them
                // cleared.
                Gate.Release();
            }
        }
        return run;
    }

    /// <summary>Lists what the remote target holds that looks like one of our archives.</summary>
    public async Task<IReadOnlyList<RemoteFile>> ListRemoteAsync(Guid targetId, CancellationToken ct)
    {
        var target = await db.BackupTargets.FirstOrDefaultAsync(t => t.Id == targetId, ct)
                     ?? throw new KeyNotFoundException("Backup target not found.");
        IRemoteStorage remote = await OpenAsync(target, ct);
        try
        {
            var files = await remote.ListAsync(ct);
            // Ordinal ordering does not depend on the server's culture.
            return files.Where(f => BackupArchive.TryParseName(f.Name, out _, out _))
                .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                .ToList();
        }
        finally { await remote.DisposeAsync(); }
    }

    /// <summary>
    /// Downloads the chain a restore of <paramref name="archive"/> needs and stages it under
    /// <c>state/restore-pending</c>. Nothing on the install folder changes until the server
    /// restarts. Throws if a backup or restore is already running.
    /// </summary>
    public async Task StageRestoreAsync(Guid targetId, string archive, string? password, CancellationToken ct)
    {
        if (!await Gate.WaitAsync(0, ct))
            throw new InvalidOperationException("A backup or restore is already running.");
        try
        {
            var target = await db.BackupTargets.FirstOrDefaultAsync(t => t.Id == targetId, ct)
                         ?? throw new KeyNotFoundException("Backup target not found.");
            // Anything left from an earlier staged restore is cleared, so archives from two chains
            // never mix.
            if (Directory.Exists(paths.RestorePending))
                Directory.Delete(paths.RestorePending, recursive: true);
            var archivesDir = Path.Combine(paths.RestorePending, "archives");
            Directory.CreateDirectory(archivesDir);

            await using var remote = await OpenAsync(target, ct);
            var listing = await remote.ListAsync(ct);
            var chain = BackupArchive.ResolveChain(listing.Select(f => f.Name), archive);
            string? expectedBase = null;
            // expectedBase starts null, so the first archive must be a full one or the check below
            // throws. Each archive must then build on the one before it.
            foreach (var name in chain)
            {
                var local = Path.Combine(archivesDir, name);
                await remote.DownloadAsync(name, local, ct);

                // Each archive is checked on its own, so a chain can mix encrypted and plain
                // archives.
                if (BackupEncryption.IsEncrypted(local))
                    await DecryptInPlaceAsync(local, password, ct);

                var manifest = await BackupArchive.ReadManifestAsync(local, ct);
                if (manifest.Kind == BackupKind.Incremental && manifest.BaseArchive != expectedBase)
                    throw new InvalidDataException(name + " does not build on " + expectedBase +
                                                   "; the chain on the remote location is incomplete.");
                expectedBase = name;
            }

            var plan = new RestorePlan(archive, chain.ToList(), DateTime.UtcNow);
            await File.WriteAllTextAsync(Path.Combine(paths.RestorePending, "plan.json"),
                System.Text.Json.JsonSerializer.Serialize(plan, SettingsService.Json), ct);
            logger.LogWarning("Restore of {Archive} staged ({Count} archives); it is applied on restart",
                archive, chain.Count);
        }
        catch
        {
            // On any failure the partial download is removed, so an incomplete chain is never left
            // staged.
            if (Directory.Exists(paths.RestorePending)) Directory.Delete(paths.RestorePending, recursive: true);
            throw;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Decrypts one downloaded archive in place with whichever key decrypts it: the typed one,
    /// else the one the server saved. Fails with a classified password exception when no key works.
    /// </summary>
    private async Task DecryptInPlaceAsync(string local, string? typed, CancellationToken ct)
    {
        var saved = await settings.GetSecretAsync("backup-password", ct);
        // The typed password is tried first. Distinct avoids running the same key twice when both
        // are equal.
        var candidates = new[] { typed, saved }
            .Where(p => !string.IsNullOrEmpty(p)).Distinct().ToList();
        if (candidates.Count == 0)
            throw new BackupPasswordException("password_needed");
        var plain = local + ".plain";
        BackupPasswordException? failure = null;
        foreach (var candidate in candidates)
            try
            {
                await BackupEncryption.DecryptAsync(local, plain, candidate!, ct);
                // The decrypted file replaces the download under the same name, which the manifest
                // read and the restore plan refer to.
                File.Move(plain, local, overwrite: true);
                return;
            }
            catch (BackupPasswordException ex)
            {
                // A damaged archive is the reason reported; otherwise the first failure is.
                failure = ex.Code == "damaged" ? ex : failure ?? ex;
            }
        // Never null here: the list is non-empty, and each attempt either returns or records its
        // password exception.
        throw failure!;
    }

    /// <summary>
    /// Saves the backup password and drops the recorded manifests, so the next backup is a
    /// full one: an incremental must not be encrypted with a different password than the
    /// archives it builds on.
    /// </summary>
    public async Task SetPasswordAsync(string? password, CancellationToken ct)
    {
        // Null is stored as an empty string, which turns encryption off because only a non-empty
        // password encrypts.
        await settings.SetSecretAsync("backup-password", password ?? "", ct);
        if (Directory.Exists(paths.BackupState))
            foreach (var f in Directory.EnumerateFiles(paths.BackupState, "*.json")) TryDelete(f);
    }

    /// <summary>
    /// Applies the chain rule: chains restart every <see cref="BackupSettings.FullEveryDays"/>
    /// days (an hour of slack so a daily run is not made full on a small drift).
    /// </summary>
    public static BackupKind DecideKind(BackupManifest? previous, BackupSettings options)
    {
        if (previous == null) return BackupKind.Full;
        var age = DateTime.UtcNow - previous.ChainStartedAtUtc;
        // Example: FullEveryDays 7 turns a chain full once it is 6 days 23 hours old, so a daily
        // run that drifts a few minutes early still restarts the chain on day 7. A value of 0 or
        // less acts as 1, giving a full backup roughly daily.
        return age >= TimeSpan.FromDays(Math.Max(1, options.FullEveryDays)) - TimeSpan.FromHours(1)
            ? BackupKind.Full
            : BackupKind.Incremental;
    }

    /// <summary>
    /// Keeps the newest <paramref name="keepFull"/> full backups (their increments included) and
    /// removes the rest. Errs on the side of keeping: an archive with an unreadable name stays.
    /// </summary>
    private async Task ApplyRetentionAsync(IRemoteStorage remote, int keepFull, CancellationToken ct)
    {
        var listing = await remote.ListAsync(ct);
        // Names that do not parse are dropped here, so they are never deleted.
        var ours = listing
            .Select(f => (Ours: BackupArchive.TryParseName(f.Name, out var at, out var kind), f.Name, At: at, Kind: kind))
            .Where(x => x.Ours).OrderBy(x => x.At).ToList();
        var fulls = ours.Where(x => x.Kind == BackupKind.Full).ToList();
        // A keep count of 0 or less acts as 1, so the newest full is never removed.
        if (fulls.Count <= Math.Max(1, keepFull))
            return;
        // Example: fulls from days 1, 8, 15, 22 and 29 with keepFull 4 give day 8 as the oldest
        // kept. The day-1 full and its increments, all older than that, are deleted.
        var oldestKept = fulls[^Math.Max(1, keepFull)].At;
        foreach (var old in ours.Where(x => x.At < oldestKept))
        {
            await remote.DeleteAsync(old.Name, ct);
            logger.LogInformation("Retention: removed old backup {Name}", old.Name);
        }
    }

    /// <summary>
    /// Copies the live database into a standalone file with the SQLite backup API, which gives a
    /// consistent snapshot even with writers active.
    /// </summary>
    private void SnapshotDatabase(string destination)
    {
        // With pooling off, disposing really closes the files, so the snapshot can be zipped and
        // deleted right after.
        using var source = new SqliteConnection($"Data Source={paths.Database};Pooling=False");
        using var sink = new SqliteConnection($"Data Source={destination};Pooling=False");
        source.Open();
        sink.Open();
        source.BackupDatabase(sink);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        // A leftover temp file is not worth failing the backup over; the next run overwrites it.
        catch (IOException) { }
    }
}
