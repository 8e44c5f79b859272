using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static Marquee.Server.Tests.Jobs.Fed.PairingJobTests;

namespace Marquee.Server.Tests.Jobs.Fed;

/// <summary>Backups to a local folder through /api/admin/backup: settings, password, targets, runs, restore, schedule.</summary>
[Collection("app")]
public sealed class BackupJobTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("marquee-backups-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Settings_and_archive_password_are_checked_and_kept()
    {
        using var app = new AppFactory();
        var admin = await app.AdminAsync();
        var defaults = await Json(await admin.GetAsync("/api/admin/backup/settings"));
        Assert.Equal("03:00", defaults.GetProperty("runAt").GetString());

        var bad = await admin.PutAsJsonAsync("/api/admin/backup/settings", new { runAt = "3:00", fullEveryDays = 7, keepFullBackups = 4 });
        Assert.Equal("invalid_time", (await Json(bad, HttpStatusCode.BadRequest)).GetProperty("error").GetString());
        var noTarget = await admin.PutAsJsonAsync("/api/admin/backup/settings", new { scheduleEnabled = true, runAt = "04:15", fullEveryDays = 7, keepFullBackups = 4 });
        Assert.Equal("target_required", (await Json(noTarget, HttpStatusCode.BadRequest)).GetProperty("error").GetString());
        var ok = await admin.PutAsJsonAsync("/api/admin/backup/settings", new { runAt = "04:15", fullEveryDays = 3, keepFullBackups = 2, includeCache = false });
        Assert.Equal(HttpStatusCode.NoContent, ok.StatusCode);
        var saved = await Json(await admin.GetAsync("/api/admin/backup/settings"));
        Assert.Equal(("04:15", 3, false), (saved.GetProperty("runAt").GetString(), saved.GetProperty("fullEveryDays").GetInt32(), saved.GetProperty("includeCache").GetBoolean()));

        Assert.False((await Json(await admin.GetAsync("/api/admin/backup/encryption"))).GetProperty("isSet").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/backup/encryption", new { password = "short" })).StatusCode);
        Assert.True((await Json(await admin.PutAsJsonAsync("/api/admin/backup/encryption", new { password = "long enough secret" }))).GetProperty("isSet").GetBoolean());
        Assert.True((await Json(await admin.GetAsync("/api/admin/backup/encryption"))).GetProperty("isSet").GetBoolean());
    }

    [Fact]
    public async Task Targets_are_created_tested_edited_and_deleted()
    {
        using var app = new AppFactory();
        var admin = await app.AdminAsync();
        var inside = await admin.PostAsJsonAsync("/api/admin/backup/targets", Folder("Inside", Path.Combine(app.DataFolder, "x")));
        Assert.Equal("inside_data_folder", (await Json(inside, HttpStatusCode.BadRequest)).GetProperty("error").GetString());
        var ssh = await admin.PostAsJsonAsync("/api/admin/backup/targets", new { name = "Box", protocol = "Scp", host = "127.0.0.1", username = "u", remotePath = "" });
        Assert.Equal("password_or_key_required", (await Json(ssh, HttpStatusCode.BadRequest)).GetProperty("error").GetString());

        var created = await Json(await admin.PostAsJsonAsync("/api/admin/backup/targets", Folder("Disk", folder + "/")));
        var id = created.GetProperty("id").GetGuid();
        Assert.Equal(folder, created.GetProperty("remotePath").GetString());

        var test = await Json(await admin.PostAsync($"/api/admin/backup/targets/{id}/test", null));
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        Assert.Empty(Directory.GetFiles(folder));   // the probe was removed again

        var renamed = await Json(await admin.PutAsJsonAsync($"/api/admin/backup/targets/{id}", Folder("Second disk", folder)));
        Assert.Equal("Second disk", renamed.GetProperty("name").GetString());
        var list = await Json(await admin.GetAsync("/api/admin/backup/targets"));
        Assert.Equal("Second disk", Assert.Single(list.EnumerateArray()).GetProperty("name").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/backup/targets/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/admin/backup/targets/{id}")).StatusCode);
    }

    [Fact]
    public async Task Run_now_writes_an_encrypted_archive_that_a_staged_restore_brings_back_at_the_next_start()
    {
        string data;
        string archive;
        using (var app = new AppFactory { KeepFolder = true })
        {
            data = app.DataFolder;
            var admin = await app.AdminAsync();
            await AddLibraryAsync(app, "Before");
            var target = (await Json(await admin.PostAsJsonAsync("/api/admin/backup/targets", Folder("Disk", folder)))).GetProperty("id").GetGuid();
            await admin.PutAsJsonAsync("/api/admin/backup/encryption", new { password = "long enough secret" });

            Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsJsonAsync("/api/admin/backup/run", new { targetId = target, kind = "Full" })).StatusCode);
            var run = await FinishedRunAsync(admin);
            Assert.Equal(("Succeeded", "Full", false), (run.GetProperty("status").GetString(), run.GetProperty("kind").GetString(), run.GetProperty("scheduled").GetBoolean()));
            archive = run.GetProperty("archiveName").GetString()!;
            Assert.StartsWith("NFXBAK01", File.ReadAllText(Path.Combine(folder, archive))[..8]);

            var remote = await Json(await admin.GetAsync($"/api/admin/backup/targets/{target}/remote"));
            Assert.Equal(archive, Assert.Single(remote.EnumerateArray()).GetProperty("name").GetString());

            await AddLibraryAsync(app, "After");
            var staged = await admin.PostAsJsonAsync("/api/admin/backup/restore", new { targetId = target, archive, restartNow = false });
            Assert.True((await Json(staged)).GetProperty("staged").GetBoolean());
            Assert.True(File.Exists(Path.Combine(data, "restore-pending", "plan.json")));
        }

        // The next start on the same folder applies it before the database opens. A real restart
        // is a new process; here the pooled connections of the first host must go first.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        using var again = new AppFactory(data);
        _ = again.Server;
        var names = await again.Services.CreateScope().ServiceProvider.GetRequiredService<MarqueeDb>().Libraries.Select(l => l.Name).ToListAsync();
        Assert.Equal(["Before"], names);
        Assert.False(Directory.Exists(Path.Combine(data, "restore-pending")));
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
        using var again = new AppFactory(data);
        var admin2 = await again.AdminAsync();
        var run = await FinishedRunAsync(admin2);
        Assert.Equal(("Succeeded", true), (run.GetProperty("status").GetString(), run.GetProperty("scheduled").GetBoolean()));
        Assert.Single(Directory.GetFiles(folder, "marquee_*_full.zip"));
    }

    internal static object Folder(string name, string path) => new { name, protocol = "LocalFolder", host = "", username = "", remotePath = path };

    /// <summary>Waits for the newest run to finish and returns it.</summary>
    internal static async Task<JsonElement> FinishedRunAsync(HttpClient admin)
    {
        for (var i = 0; i < 100; i++)
        {
            var runs = await Json(await admin.GetAsync("/api/admin/backup/runs"));
            var newest = runs.GetProperty("runs").EnumerateArray().FirstOrDefault();
            if (!runs.GetProperty("running").GetBoolean() && newest.ValueKind == JsonValueKind.Object && newest.GetProperty("finishedAtUtc").ValueKind != JsonValueKind.Null)
                return newest;
            await Task.Delay(100);
        }
        throw new TimeoutException("no backup run finished");
    }

    private static async Task AddLibraryAsync(AppFactory app, string name)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        db.Libraries.Add(new Library { Name = name, Kind = LibraryKind.Movies });
        await db.SaveChangesAsync();
    }
}
