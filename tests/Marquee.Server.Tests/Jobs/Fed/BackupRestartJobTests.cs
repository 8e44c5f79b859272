/*
 * Backup tests that need a second start of the app on the same data folder. Each test starts an
 * AppFactory with KeepFolder set, sets things up through the API, disposes it, and then starts
 * AppFactory.On on that folder to check what the start itself did. In the first test, that start
 * applies a staged restore; in the second, it runs a due scheduled backup. Apps are created inside
 * each test rather than shared, and a per-instance temp folder serves as the local backup target
 * and is removed in Dispose.
 */
using System.Net;
using System.Net.Http.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static Marquee.Server.Tests.Jobs.Fed.BackupJobTests;
using static Marquee.Server.Tests.Jobs.Fed.PairingJobTests;

namespace Marquee.Server.Tests.Jobs.Fed;

/// <summary>Backup jobs that end in a second start on the same data folder: run and restore, the daily schedule.</summary>
[Collection("app")]
public sealed class BackupRestartJobTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("marquee-backups-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Run_now_writes_an_encrypted_archive_that_a_staged_restore_brings_back_at_the_next_start()
    {
        string data;
        string archive;
        // KeepFolder lets the data folder outlive this app, so the second start can open it.
        using (var app = new AppFactory { KeepFolder = true })
        {
            data = app.DataFolder;
            var admin = await app.AdminAsync();
            // "Before" exists when the archive is written and "After" is added only later, so the
            // restore is proven by "After" disappearing.
            await AddLibraryAsync(app, "Before");
            var target = (await Json(await admin.PostAsJsonAsync("/api/admin/backup/targets", Folder("Disk", folder)))).GetProperty("id").GetGuid();
            await admin.PutAsJsonAsync("/api/admin/backup/encryption", new { password = "long enough secret" });

            Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsJsonAsync("/api/admin/backup/run", new { targetId = target, kind = "Full" })).StatusCode);
            var run = await FinishedRunAsync(admin);
            Assert.Equal(("Succeeded", "Full", false), (run.GetProperty("status").GetString(), run.GetProperty("kind").GetString(), run.GetProperty("scheduled").GetBoolean()));
            archive = run.GetProperty("archiveName").GetString()!;
            // The archive file must begin with this eight-character marker, which is what the test
            // expects once a password is set.
            Assert.StartsWith("NFXBAK01", File.ReadAllText(Path.Combine(folder, archive))[..8]);

            var remote = await Json(await admin.GetAsync($"/api/admin/backup/targets/{target}/remote"));
            Assert.Equal(archive, Assert.Single(remote.EnumerateArray()).GetProperty("name").GetString());

            await AddLibraryAsync(app, "After");
            // With restartNow false, the restore is only staged: plan.json is written under
            // restore-pending and this app keeps running.
            var staged = await admin.PostAsJsonAsync("/api/admin/backup/restore", new { targetId = target, archive, restartNow = false });
            Assert.True((await Json(staged)).GetProperty("staged").GetBoolean());
            Assert.True(File.Exists(Path.Combine(data, "restore-pending", "plan.json")));
        }

        // The next start on the same folder applies it before the database opens. A real restart
        // is a new process; here the pooled connections of the first host must go first.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        using var again = AppFactory.On(data);
        // Touching Server starts the host, and with it the pending restore, before the database is
        // queried.
        _ = again.Server;
        var names = await again.Services.CreateScope().ServiceProvider.GetRequiredService<MarqueeDb>().Libraries.Select(l => l.Name).ToListAsync();
        // Only "Before" remains, so the database was replaced by the archived one.
        Assert.Equal(["Before"], names);
        Assert.False(Directory.Exists(Path.Combine(data, "restore-pending")));
        // Once applied, the pending folder is gone and exactly one pre-restore-* folder holds the
        // data that was there before.
        Assert.Single(Directory.GetDirectories(data, "pre-restore-*"));
    }

    [Fact]
    public async Task The_scheduler_runs_a_due_daily_backup_once()
    {
        string data;
        using (var app = new AppFactory { KeepFolder = true })
        {
            data = app.DataFolder;
            var admin = await app.AdminAsync();
            var target = (await Json(await admin.PostAsJsonAsync("/api/admin/backup/targets", Folder("Disk", folder)))).GetProperty("id").GetGuid();
            var put = await admin.PutAsJsonAsync("/api/admin/backup/settings",
                new { scheduleEnabled = true, runAt = "00:00", scheduledTargetId = target, fullEveryDays = 7, keepFullBackups = 4 });
            Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
        }

        // The scheduler checks at start: the day's run is due (00:00 has passed) and none ran yet.
        using var again = AppFactory.On(data);
        var admin2 = await again.AdminAsync();
        // No run is requested here; the run found must be the one the scheduler started at launch.
        var run = await FinishedRunAsync(admin2);
        Assert.Equal(("Succeeded", true), (run.GetProperty("status").GetString(), run.GetProperty("scheduled").GetBoolean()));
        // Exactly one full archive in the folder shows that the due run happened once and not
        // more.
        Assert.Single(Directory.GetFiles(folder, "marquee_*_full.zip"));
    }

    /// <summary>
    /// The library is saved right away in its own scope, outside any request.
    /// </summary>
    private static async Task AddLibraryAsync(AppFactory app, string name)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        db.Libraries.Add(new Library { Name = name, Kind = LibraryKind.Movies });
        await db.SaveChangesAsync();
    }
}
