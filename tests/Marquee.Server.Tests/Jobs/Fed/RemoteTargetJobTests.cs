using System.Net.Http.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;
using static Marquee.Server.Tests.Jobs.Fed.PairingJobTests;

namespace Marquee.Server.Tests.Jobs.Fed;

/// <summary>Backups to the targets that are other machines: a linked server and an SSH server.</summary>
[Collection("app")]
public sealed class RemoteTargetJobTests
{
    [Fact]
    public async Task A_linked_server_keeps_the_archives_under_its_peer_routes()
    {
        using var a = new PeerApp("keep-a");
        using var b = new PeerApp("keep-b");
        var adminA = await a.AdminAsync();
        var adminB = await b.AdminAsync();
        var (onA, onB) = await Pair.LinkAsync(a, adminA, b, adminB);

        var target = (await Json(await adminB.PostAsync($"/api/admin/federation/links/{onB}/backup-target", null))).GetProperty("id").GetGuid();
        var test = await Json(await adminB.PostAsync($"/api/admin/backup/targets/{target}/test", null));
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());

        await adminB.PostAsJsonAsync("/api/admin/backup/run", new { targetId = target });
        var run = await BackupJobTests.FinishedRunAsync(adminB);
        Assert.Equal("Succeeded", run.GetProperty("status").GetString());
        var archive = run.GetProperty("archiveName").GetString()!;
        Assert.True(File.Exists(Path.Combine(a.DataFolder, "linked-backups", onA.ToString("N"), archive)));

        var remote = await Json(await adminB.GetAsync($"/api/admin/backup/targets/{target}/remote"));
        Assert.Equal(archive, Assert.Single(remote.EnumerateArray()).GetProperty("name").GetString());
        var rowA = Assert.Single((await Json(await adminA.GetAsync("/api/admin/federation"))).GetProperty("links").EnumerateArray());
        Assert.Equal(1, rowA.GetProperty("receivedBackups").GetInt32());
    }

    [Fact]
    public async Task An_ssh_server_takes_the_archives_and_its_host_key_is_pinned()
    {
        using var sshd = new SshServer();
        using var app = new AppFactory();
        var admin = await app.AdminAsync();
        var folder = Path.Combine(sshd.Folder, "backups", "marquee");
        var created = await Json(await admin.PostAsJsonAsync("/api/admin/backup/targets",
            new { name = "Box", protocol = "Scp", host = "127.0.0.1", port = sshd.Port, username = sshd.User, privateKey = sshd.PrivateKey, remotePath = folder }));
        var target = created.GetProperty("id").GetGuid();

        var test = await Json(await admin.PostAsync($"/api/admin/backup/targets/{target}/test", null));
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        Assert.StartsWith("SHA256:", test.GetProperty("hostKeyFingerprint").GetString());

        await admin.PostAsJsonAsync("/api/admin/backup/run", new { targetId = target });
        var run = await BackupJobTests.FinishedRunAsync(admin);
        Assert.Equal("Succeeded", run.GetProperty("status").GetString());
        Assert.True(File.Exists(Path.Combine(folder, run.GetProperty("archiveName").GetString()!)));

        // Another host key than the pinned one is refused.
        await app.DbAsync(async db => { (await db.BackupTargets.SingleAsync()).HostKeyFingerprint = "SHA256:other"; await db.SaveChangesAsync(); return 0; });
        var changed = await Json(await admin.PostAsync($"/api/admin/backup/targets/{target}/test", null));
        Assert.False(changed.GetProperty("ok").GetBoolean());
        Assert.Contains("host key", changed.GetProperty("error").GetString());
    }
}
