/*
 * Covers backups from archive names to restore. Archive file names carry a time and a kind, and
 * ResolveChain walks back through them to the nearest full archive. DecideKind chooses between
 * full and incremental from the saved chain state. BackupEncryption protects archives with a
 * password. A full run and an incremental run go to a local folder target, and the later archive
 * is staged and then applied by RestoreApplier. FolderStorage's upload, list and delete rules are
 * tested on their own.
 */
using Marquee.Server.Backup;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Microsoft.Extensions.Logging.Abstractions;

namespace Marquee.Server.Tests.Fed;

/// <summary>Everything that takes BackupService's one process-wide gate lives in this class, so its tests never run side by side.</summary>
public sealed class BackupRulesTests
{
    [Fact]
    public void Chains_walk_back_to_the_nearest_full_backup()
    {
        // Builds archive names at 03:00 UTC on a given day. The listing is shuffled and holds a
        // stray file, so ResolveChain must order by the time in the name and skip names it cannot
        // parse.
        string Name(int day, BackupKind kind) => BackupArchive.CreateName(new DateTime(2026, 1, day, 3, 0, 0, DateTimeKind.Utc), kind);
        var f1 = Name(1, BackupKind.Full); var i2 = Name(2, BackupKind.Incremental);
        var f3 = Name(3, BackupKind.Full); var i4 = Name(4, BackupKind.Incremental); var i5 = Name(5, BackupKind.Incremental);
        string[] listing = [i5, "notes.txt", f3, i2, i4, f1];

        // From i5 the walk passes i4 and stops at f3; f1 and i2 belong to the older chain.
        Assert.Equal([f3, i4, i5], BackupArchive.ResolveChain(listing, i5));
        Assert.Equal([f1, i2], BackupArchive.ResolveChain(listing, i2));
        Assert.Equal([f3], BackupArchive.ResolveChain(listing, f3));
        // A chain with no full archive gives InvalidDataException; a name that is not an archive
        // gives FileNotFoundException.
        Assert.Throws<InvalidDataException>(() => BackupArchive.ResolveChain([i2, i4], i4));
        Assert.Throws<FileNotFoundException>(() => BackupArchive.ResolveChain(listing, "notes.txt"));

        Assert.True(BackupArchive.TryParseName(i4, out var at, out var kind));
        // The parsed time comes back marked as UTC.
        Assert.Equal((new DateTime(2026, 1, 4, 3, 0, 0, DateTimeKind.Utc), BackupKind.Incremental, DateTimeKind.Utc), (at, kind, at.Kind));

        var options = new BackupSettings { FullEveryDays = 7 };
        // No chain state means full. A chain started six days ago stays incremental, while one
        // started 6 days and 23.5 hours ago already switches to full.
        Assert.Equal(BackupKind.Full, BackupService.DecideKind(null, options));
        Assert.Equal(BackupKind.Incremental, BackupService.DecideKind(new() { ChainStartedAtUtc = DateTime.UtcNow.AddDays(-6) }, options));
        Assert.Equal(BackupKind.Full, BackupService.DecideKind(new() { ChainStartedAtUtc = DateTime.UtcNow.AddDays(-7).AddMinutes(30) }, options));
    }

    [Fact]
    public async Task Encrypted_archives_open_only_with_their_password_and_refuse_tampering()
    {
        var dir = Directory.CreateTempSubdirectory("marquee-enc-").FullName;
        try
        {
            var plain = Path.Combine(dir, "a.zip");
            // 2 MiB plus 17 bytes of random data, so the file is not a whole number of MiB.
            var data = new byte[(1 << 20) * 2 + 17];
            Random.Shared.NextBytes(data);
            await File.WriteAllBytesAsync(plain, data);
            var enc = Path.Combine(dir, "a.enc");
            await BackupEncryption.EncryptAsync(plain, enc, "correct horse", default);
            Assert.True(BackupEncryption.IsEncrypted(enc));
            Assert.False(BackupEncryption.IsEncrypted(plain));

            var back = Path.Combine(dir, "b.zip");
            await BackupEncryption.DecryptAsync(enc, back, "correct horse", default);
            Assert.Equal(data, await File.ReadAllBytesAsync(back));

            var wrong = await Assert.ThrowsAsync<BackupPasswordException>(() => BackupEncryption.DecryptAsync(enc, back, "wrong horse", default));
            // A wrong password is reported with a code other than "damaged", which keeps it apart
            // from corruption.
            Assert.NotEqual("damaged", wrong.Code);

            var bytes = await File.ReadAllBytesAsync(enc);
            // Flipping one bit near the end makes the right password fail with "damaged".
            bytes[^5] ^= 1;
            await File.WriteAllBytesAsync(enc, bytes);
            var damaged = await Assert.ThrowsAsync<BackupPasswordException>(() => BackupEncryption.DecryptAsync(enc, back, "correct horse", default));
            Assert.Equal("damaged", damaged.Code);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Full_then_incremental_to_a_folder_restores_the_latest_state()
    {
        using var host = new FedHost();
        // The connector gets null!, since a local folder target should not need it.
        var backups = new BackupService(host.Db, host.Paths, host.Settings, host.Federation,
            new NetworkShareConnector(null!, NullLogger<NetworkShareConnector>.Instance), NullLogger<BackupService>.Instance);
        var remote = Path.Combine(host.Folder, "remote");
        var target = new BackupTarget { Name = "Folder", Protocol = RemoteProtocol.LocalFolder, RemotePath = remote };
        host.Db.BackupTargets.Add(target);
        await host.Db.SaveChangesAsync();

        var data = host.Paths.Data;
        await File.WriteAllTextAsync(Path.Combine(data, "subtitles", "keep.srt"), "one");
        await File.WriteAllTextAsync(Path.Combine(data, "subtitles", "gone.srt"), "two");
        // The password is set before the runs, so both archives come out encrypted, as checked
        // after the incremental.
        await backups.SetPasswordAsync("correct horse", default);
        // A null kind lets the service decide; with no chain yet it chooses full.
        var full = await backups.RunAsync(target.Id, null, scheduled: false, default);
        Assert.Equal((BackupStatus.Succeeded, BackupKind.Full), (full.Status, full.Kind));

        // The incremental carries the change and the deletion; both archives are encrypted.
        // Archive names tell time to the second, and a chain is ordered by them.
        await Task.Delay(1100);
        File.Delete(Path.Combine(data, "subtitles", "gone.srt"));
        await File.WriteAllTextAsync(Path.Combine(data, "subtitles", "keep.srt"), "changed");
        var incr = await backups.RunAsync(target.Id, BackupKind.Incremental, scheduled: false, default);
        Assert.Equal((BackupStatus.Succeeded, BackupKind.Incremental, null), (incr.Status, incr.Kind, incr.Message));
        // The remote folder now holds exactly the full and the incremental archive.
        Assert.Equal(2, (await backups.ListRemoteAsync(target.Id, default)).Count);
        Assert.True(BackupEncryption.IsEncrypted(Path.Combine(remote, incr.ArchiveName!)));
        // The gate is released once a run has finished.
        Assert.False(BackupService.IsRunning);

        // A corrupt chain state fails the run before it starts, and the gate must open again.
        await File.WriteAllTextAsync(Path.Combine(host.Paths.BackupState, $"{target.Id:N}.json"), "{ not json");
        // The chain state file is named by the target id in N format; garbage there makes the run
        // throw.
        await Assert.ThrowsAnyAsync<Exception>(() => backups.RunAsync(target.Id, null, scheduled: false, default));
        Assert.False(BackupService.IsRunning);

        // Restore: staged from the remote chain, applied at the next start; partners' backups stay.
        await backups.StageRestoreAsync(target.Id, incr.ArchiveName!, null, default);
        // A partner's stored backup under linked-backups, which the restore must leave in place.
        var peer = Path.Combine(data, "linked-backups", "x");
        Directory.CreateDirectory(peer);
        await File.WriteAllTextAsync(Path.Combine(peer, "p.zip"), "partner");
        // An earlier attempt that stopped while moving the data out left the only copy of what it moved.
        var earlier = Path.Combine(data, "pre-restore-20260101000000");
        Directory.CreateDirectory(earlier);
        await File.WriteAllTextAsync(Path.Combine(earlier, "moved.txt"), "only copy");
        // pre-restore.txt in RestorePending holds the earlier folder's path; the restore must keep
        // that folder and its content.
        await File.WriteAllTextAsync(Path.Combine(host.Paths.RestorePending, "pre-restore.txt"), earlier);
        // Closing the context and clearing SQLite's pools releases the database file before the
        // restore moves the data folder.
        host.Db.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        // Returns the applied archive name; the callback does nothing.
        Assert.Equal(incr.ArchiveName, RestoreApplier.ApplyIfPending(host.Paths, _ => { }));
        // The restored state is the incremental's: the changed text, the deleted file gone, the
        // partner's file and the database present, and the earlier copy untouched.
        Assert.Equal("changed", await File.ReadAllTextAsync(Path.Combine(data, "subtitles", "keep.srt")));
        Assert.False(File.Exists(Path.Combine(data, "subtitles", "gone.srt")));
        Assert.True(File.Exists(Path.Combine(peer, "p.zip")));
        Assert.True(File.Exists(host.Paths.Database));
        Assert.Equal("only copy", await File.ReadAllTextAsync(Path.Combine(earlier, "moved.txt")));
    }

    [Fact]
    public async Task Folder_storage_lists_plain_names_and_forgives_a_second_delete()
    {
        var dir = Directory.CreateTempSubdirectory("marquee-folder-").FullName;
        try
        {
            var source = Path.Combine(dir, "src.zip");
            await File.WriteAllTextAsync(source, "zip");
            // The target folder is two levels down and does not exist yet.
            await using var storage = new FolderStorage(Path.Combine(dir, "remote", "deep"), null);
            await storage.ConnectAsync(default);
            await storage.UploadAsync(source, "marquee_20260101T000000Z_full.zip", default);
            // Listing gives the bare archive name and its size, 3 bytes for "zip".
            Assert.Equal([("marquee_20260101T000000Z_full.zip", 3L)], (await storage.ListAsync(default)).Select(f => (f.Name, f.Size)));
            // A name with a path segment is refused.
            await Assert.ThrowsAsync<ArgumentException>(() => storage.UploadAsync(source, "../escape.zip", default));

            await storage.DeleteAsync("marquee_20260101T000000Z_full.zip", default);
            // Deleting a file that is already gone does not throw.
            await storage.DeleteAsync("marquee_20260101T000000Z_full.zip", default);
            Assert.Empty(await storage.ListAsync(default));
        }
        finally { Directory.Delete(dir, true); }
    }
}
