/*
 * Integration tests of the admin backup API against one shared AppFactory. They check that
 * settings and the archive password are validated and kept, that a local folder target goes
 * through create, test, rename and delete, and that an SSH target receives an archive and has its
 * host key pinned. Each test instance gets its own temp folder, deleted in Dispose, and every test
 * in the class shares one admin client held in a static field. Folder and FinishedRunAsync are
 * also used by other test classes through using static.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static Marquee.Server.Tests.Jobs.Fed.PairingJobTests;

namespace Marquee.Server.Tests.Jobs.Fed;

/// <summary>/api/admin/backup: settings, archive password, targets (a local folder, an SSH server).</summary>
[Collection("app")]
public sealed class BackupJobTests(AppFactory app) : IClassFixture<AppFactory>, IDisposable
{
    /// <summary>
    /// xunit creates a new instance for each test, so each test gets a fresh, empty backup folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("marquee-backups-").FullName;
    /// <summary>
    /// The field is static so the sign-in survives across test instances and happens only once per
    /// run of the class.
    /// </summary>
    private static HttpClient? admin;

    public void Dispose()
    {
        // An IOException during cleanup is ignored so that a leftover lock cannot fail an
        // otherwise passing test.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private async Task<HttpClient> Admin() => admin ??= await app.AdminAsync();

    [Fact]
    public async Task Settings_and_archive_password_are_checked_and_kept()
    {
        var admin = await Admin();
        var defaults = await Json(await admin.GetAsync("/api/admin/backup/settings"));
        // Before anything is saved, the settings read back the default run time of 03:00.
        Assert.Equal("03:00", defaults.GetProperty("runAt").GetString());

        // An hour without a leading zero is refused with invalid_time.
        var bad = await admin.PutAsJsonAsync("/api/admin/backup/settings", new { runAt = "3:00", fullEveryDays = 7, keepFullBackups = 4 });
        Assert.Equal("invalid_time", (await Json(bad, HttpStatusCode.BadRequest)).GetProperty("error").GetString());
        // Turning the schedule on without a scheduled target is refused with target_required.
        var noTarget = await admin.PutAsJsonAsync("/api/admin/backup/settings", new { scheduleEnabled = true, runAt = "04:15", fullEveryDays = 7, keepFullBackups = 4 });
        Assert.Equal("target_required", (await Json(noTarget, HttpStatusCode.BadRequest)).GetProperty("error").GetString());
        // A valid save without the schedule returns 204; the read that follows proves that runAt,
        // fullEveryDays and includeCache were stored.
        var ok = await admin.PutAsJsonAsync("/api/admin/backup/settings", new { runAt = "04:15", fullEveryDays = 3, keepFullBackups = 2, includeCache = false });
        Assert.Equal(HttpStatusCode.NoContent, ok.StatusCode);
        var saved = await Json(await admin.GetAsync("/api/admin/backup/settings"));
        Assert.Equal(("04:15", 3, false), (saved.GetProperty("runAt").GetString(), saved.GetProperty("fullEveryDays").GetInt32(), saved.GetProperty("includeCache").GetBoolean()));

        Assert.False((await Json(await admin.GetAsync("/api/admin/backup/encryption"))).GetProperty("isSet").GetBoolean());
        // "short" is refused with 400, while "long enough secret" is accepted and reports isSet.
        // Only the flag comes back, never the password.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/backup/encryption", new { password = "short" })).StatusCode);
        Assert.True((await Json(await admin.PutAsJsonAsync("/api/admin/backup/encryption", new { password = "long enough secret" }))).GetProperty("isSet").GetBoolean());
        Assert.True((await Json(await admin.GetAsync("/api/admin/backup/encryption"))).GetProperty("isSet").GetBoolean());
    }

    [Fact]
    public async Task Targets_are_created_tested_edited_and_deleted()
    {
        var admin = await Admin();
        // A local folder inside the app's own data folder is refused with inside_data_folder.
        var inside = await admin.PostAsJsonAsync("/api/admin/backup/targets", Folder("Inside", Path.Combine(app.DataFolder, "x")));
        Assert.Equal("inside_data_folder", (await Json(inside, HttpStatusCode.BadRequest)).GetProperty("error").GetString());
        // An SCP target that has neither a password nor a private key is refused before anything
        // connects.
        var ssh = await admin.PostAsJsonAsync("/api/admin/backup/targets", new { name = "Box", protocol = "Scp", host = "127.0.0.1", username = "u", remotePath = "" });
        Assert.Equal("password_or_key_required", (await Json(ssh, HttpStatusCode.BadRequest)).GetProperty("error").GetString());

        var created = await Json(await admin.PostAsJsonAsync("/api/admin/backup/targets", Folder("Disk", folder + "/")));
        var id = created.GetProperty("id").GetGuid();
        // The path was sent with a trailing slash, and the stored remotePath comes back without
        // it.
        Assert.Equal(folder, created.GetProperty("remotePath").GetString());

        var test = await Json(await admin.PostAsync($"/api/admin/backup/targets/{id}/test", null));
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        // The test writes a probe file into the target and removes it, so the folder is empty
        // afterwards.
        Assert.Empty(Directory.GetFiles(folder));   // the probe was removed again

        var renamed = await Json(await admin.PutAsJsonAsync($"/api/admin/backup/targets/{id}", Folder("Second disk", folder)));
        Assert.Equal("Second disk", renamed.GetProperty("name").GetString());
        var list = await Json(await admin.GetAsync("/api/admin/backup/targets"));
        Assert.Equal("Second disk", list.EnumerateArray().Single(t => t.GetProperty("id").GetGuid() == id).GetProperty("name").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/backup/targets/{id}")).StatusCode);
        // A second delete of the same id gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/admin/backup/targets/{id}")).StatusCode);
    }

    [Fact]
    public async Task An_ssh_server_takes_the_archives_and_its_host_key_is_pinned()
    {
        using var sshd = new SshServer();
        var admin = await Admin();
        // The remote path points to nested folders that do not exist yet; the run below has to
        // create them for the file check to pass.
        var folder = Path.Combine(sshd.Folder, "backups", "marquee");
        var created = await Json(await admin.PostAsJsonAsync("/api/admin/backup/targets",
            new { name = "Box", protocol = "Scp", host = "127.0.0.1", port = sshd.Port, username = sshd.User, privateKey = sshd.PrivateKey, remotePath = folder }));
        var target = created.GetProperty("id").GetGuid();

        var test = await Json(await admin.PostAsync($"/api/admin/backup/targets/{target}/test", null));
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        // A successful test reports the server's SHA256 fingerprint, and this is the key the
        // target gets pinned to.
        Assert.StartsWith("SHA256:", test.GetProperty("hostKeyFingerprint").GetString());

        // No kind is given here, so the server picks the run kind itself.
        await admin.PostAsJsonAsync("/api/admin/backup/run", new { targetId = target });
        var run = await BackupJobTests.FinishedRunAsync(admin);
        Assert.Equal("Succeeded", run.GetProperty("status").GetString());
        Assert.True(File.Exists(Path.Combine(folder, run.GetProperty("archiveName").GetString()!)));

        // Another host key than the pinned one is refused.
        await app.DbAsync(async db => { (await db.BackupTargets.SingleAsync(t => t.Id == target)).HostKeyFingerprint = "SHA256:other"; await db.SaveChangesAsync(); return 0; });
        var changed = await Json(await admin.PostAsync($"/api/admin/backup/targets/{target}/test", null));
        Assert.False(changed.GetProperty("ok").GetBoolean());
        Assert.Contains("host key", changed.GetProperty("error").GetString());
    }

    /// <summary>
    /// A LocalFolder target is sent with an empty host and username, and the path goes in
    /// remotePath.
    /// </summary>
    internal static object Folder(string name, string path) => new { name, protocol = "LocalFolder", host = "", username = "", remotePath = path };

    /// <summary>Waits for the newest run to finish and returns it.</summary>
    internal static async Task<JsonElement> FinishedRunAsync(HttpClient admin)
    {
        // The loop polls up to 100 times, 100 ms apart, so a run has about 10 seconds to finish
        // before the TimeoutException.
        for (var i = 0; i < 100; i++)
        {
            var runs = await Json(await admin.GetAsync("/api/admin/backup/runs"));
            var newest = runs.GetProperty("runs").EnumerateArray().FirstOrDefault();
            // A run counts as done only when nothing is running, the first entry exists (on an
            // empty array, FirstOrDefault yields an Undefined element, which fails the Object
            // check), and finishedAtUtc is set.
            if (!runs.GetProperty("running").GetBoolean() && newest.ValueKind == JsonValueKind.Object && newest.GetProperty("finishedAtUtc").ValueKind != JsonValueKind.Null)
                return newest;
            await Task.Delay(100);
        }
        throw new TimeoutException("no backup run finished");
    }
}
