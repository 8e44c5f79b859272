/*
 * Drives the server's update and native-client endpoints over HTTP, as an administrator and as an
 * anonymous caller, and asserts on the JSON and status codes each call returns. The first class
 * runs one update-settings sequence whose steps depend on each other. A token stored by one PUT is
 * what the following check sends, and later PUTs replace or clear it, so moving a step changes
 * what each assertion sees. The second class builds a FoundationApp that keeps its data folder,
 * queues a rollback and writes a pending-install record. It then starts a second host on that
 * folder to check that the next start applied and recorded both.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Updates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Foundation;

/// <summary>Server updates against the release stand-in, and the native-client downloads from the same release list.</summary>
[Collection("app")]
public sealed class UpdateClientTests(FoundationApp app) : IClassFixture<FoundationApp>
{
    /// <summary>
    /// Runs as one sequence because settings stored in the fixture's app persist from step to step.
    /// The last PUT clears the token, so hasToken ends false.
    /// </summary>
    [Fact]
    public async Task Update_settings_check_status_changelog_and_apply()
    {
        var admin = await app.Admin();
        var settings = await admin.GetFromJsonAsync<JsonElement>("/api/admin/updates/settings");
        // Before any PUT, the app reports the built-in default repository and no stored token.
        Assert.Equal(UpdateSettings.DefaultRepository, settings.GetProperty("settings").GetProperty("repository").GetString());
        Assert.False(settings.GetProperty("hasToken").GetBoolean());
        // A repository URL sent with the Stable channel is rejected with 400. The accepted PUTs
        // below send an empty repository instead.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/updates/settings",
            new { channel = "Stable", repository = "https://github.com/a/b", checkDaily = true })).StatusCode);
        // The stand-in refuses any token but its own, so a passing check proves the stored token is sent.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/updates/settings",
            new { channel = "Test", repository = "", checkDaily = false, gitHubToken = "test-token" })).StatusCode);
        settings = await admin.GetFromJsonAsync<JsonElement>("/api/admin/updates/settings");
        // Only a hasToken flag is read back here, not the token text.
        Assert.True(settings.GetProperty("hasToken").GetBoolean());
        Assert.Equal(("Test", false), (settings.GetProperty("settings").GetProperty("channel").GetString(), settings.GetProperty("settings").GetProperty("checkDaily").GetBoolean()));
        // Reads every stored setting value and looks for the raw token text, so the token must not
        // be persisted as plain text in the Settings table.
        Assert.DoesNotContain(await app.DbAsync(db => db.Settings.Select(s => s.Value).ToListAsync()), v => v.Contains("test-token"));

        // With the stored token the check succeeds: error is JSON null, and latest names the
        // newest release, 1.4.0.
        var check = await (await admin.PostAsync("/api/admin/updates/check", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(JsonValueKind.Null, check.GetProperty("error").ValueKind);
        Assert.Equal("1.4.0", check.GetProperty("latest").GetProperty("version").GetString());
        // The status endpoint reports the same latest version, so the check's result outlives the
        // POST that produced it.
        var status = await admin.GetFromJsonAsync<JsonElement>("/api/admin/updates/status");
        Assert.Equal("1.4.0", status.GetProperty("latest").GetProperty("version").GetString());

        // The bundled CHANGELOG's Unreleased section shows as the running version, merged with the release's notes.
        var changelog = await admin.GetFromJsonAsync<JsonElement>("/api/changelog");
        // Exactly one changelog entry is flagged current, and its version equals the top-level
        // running version.
        var entry = Assert.Single(changelog.GetProperty("entries").EnumerateArray(), e => e.GetProperty("current").GetBoolean());
        Assert.Equal(changelog.GetProperty("version").GetString(), entry.GetProperty("version").GetString());
        Assert.True(entry.GetProperty("languages").TryGetProperty("en", out _));
        // The fetched 1.4.0 release appears as its own entry beside the current one.
        Assert.Contains(changelog.GetProperty("entries").EnumerateArray(), e => e.GetProperty("version").GetString() == "1.4.0");

        // A wrong token is reported as a failed check, not an error page.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/updates/settings",
            new { channel = "Stable", repository = "", checkDaily = true, gitHubToken = "wrong" })).StatusCode);
        // The check still answers with parseable JSON, but now error is non-null.
        check = await (await admin.PostAsync("/api/admin/updates/check", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.NotEqual(JsonValueKind.Null, check.GetProperty("error").ValueKind);

        // Installing runs only on Windows.
        var apply = await admin.PostAsJsonAsync("/api/admin/updates/apply", new { });
        // Outside Windows the apply request is refused with 400; on Windows it is accepted with
        // 202.
        Assert.Equal(OperatingSystem.IsWindows() ? HttpStatusCode.Accepted : HttpStatusCode.BadRequest, apply.StatusCode);
        // The progress phase read straight after the apply must not be Downloading or Installing.
        Assert.False((await admin.GetFromJsonAsync<JsonElement>("/api/admin/updates/progress")).GetProperty("phase").GetString() is "Downloading" or "Installing");
        // The daily check runs as a hosted service (first check two minutes after start: not waited for here).
        Assert.Single(app.Services.GetServices<Microsoft.Extensions.Hosting.IHostedService>().OfType<UpdateCheckWorker>());
        // This PUT omits gitHubToken, and the next read shows the stored token is still there.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/updates/settings",
            new { channel = "Stable", repository = "", checkDaily = true })).StatusCode);
        Assert.True((await admin.GetFromJsonAsync<JsonElement>("/api/admin/updates/settings")).GetProperty("hasToken").GetBoolean()); // null keeps
        // An empty string, unlike an omitted value, removes the stored token.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/updates/settings",
            new { channel = "Stable", repository = "", checkDaily = true, gitHubToken = "" })).StatusCode);
        Assert.False((await admin.GetFromJsonAsync<JsonElement>("/api/admin/updates/settings")).GetProperty("hasToken").GetBoolean());
    }

    /// <summary>
    /// Covers client bootstrap, authenticated config, the release list, update checks by version,
    /// hash-checked downloads, and the admin client settings that control anonymous access.
    /// </summary>
    [Fact]
    public async Task Client_config_releases_update_and_verified_downloads()
    {
        var admin = await app.Admin();
        var anon = app.Client();
        var boot = await anon.GetFromJsonAsync<JsonElement>("/api/clients/bootstrap");
        Assert.True(boot.GetProperty("quickConnect").GetBoolean());
        // Config needs a signed-in caller, while bootstrap above answers anonymous ones.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/clients/config")).StatusCode);
        var config = await admin.GetFromJsonAsync<JsonElement>("/api/clients/config");
        // The config carries the same serverId that the public info endpoint reports.
        Assert.Equal((await anon.GetFromJsonAsync<JsonElement>("/api/info")).GetProperty("serverId").GetString(), config.GetProperty("serverId").GetString());

        var releases = await anon.GetFromJsonAsync<JsonElement>("/api/clients/releases");
        // Only a linux package is in the release, so the platform list has exactly one entry, at
        // 1.4.0.
        var linux = Assert.Single(releases.GetProperty("platforms").EnumerateArray());
        Assert.Equal(("linux", "1.4.0"), (linux.GetProperty("platform").GetString(), linux.GetProperty("version").GetString()));

        // current=1.3.0 is older than 1.4.0, so an update is offered. current=1.4.0 equals it, so
        // none is. An unknown platform gets 400.
        var update = await admin.GetFromJsonAsync<JsonElement>("/api/clients/update?platform=linux&current=1.3.0");
        Assert.True(update.GetProperty("updateAvailable").GetBoolean());
        Assert.False((await admin.GetFromJsonAsync<JsonElement>("/api/clients/update?platform=linux&current=1.4.0")).GetProperty("updateAvailable").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/api/clients/update?platform=amiga")).StatusCode);

        // The package is fetched, checked against its .sha256 and served with the same hash.
        var bytes = await anon.GetByteArrayAsync("/api/clients/download/linux");
        // Keeps the text before the first space, which covers a body made of a hash followed by a
        // file name.
        var sum = (await anon.GetStringAsync("/api/clients/download/linux/sha256")).Split(' ')[0];
        // The lowercase hex SHA-256 of the downloaded bytes must equal that text.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), sum);
        // After the download, the package file sits under the release service's folder, named with
        // the release version and platform.
        Assert.True(File.Exists(Path.Combine(app.Services.GetRequiredService<Marquee.Server.Clients.ClientReleaseService>().Folder, "Player-App-1.4.0-linux.tar.gz")));
        // A known platform with no package and an unknown platform both give 404 here, unlike the
        // 400 from the update check.
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync("/api/clients/download/windows")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync("/api/clients/download/amiga")).StatusCode);

        // Admin: settings validated and stored; with public downloads off, anonymous callers are turned away.
        var admReleases = await admin.GetFromJsonAsync<JsonElement>("/api/admin/clients/releases");
        Assert.Equal("linux", Assert.Single(admReleases.GetProperty("production").EnumerateArray()).GetProperty("platform").GetString());
        // Round-trips the settings as a dictionary, so only the keys changed below differ from
        // what the server sent.
        var cs = JsonSerializer.Deserialize<Dictionary<string, object?>>((await admin.GetFromJsonAsync<JsonElement>("/api/admin/clients/settings")).GetRawText())!;
        // A maxHeight of 100 is rejected with 400, and 1080 is accepted and then shows up in the
        // client config.
        cs["maxHeight"] = 100;
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/clients/settings", cs)).StatusCode);
        cs["maxHeight"] = 1080;
        cs["publicDownloads"] = false;
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/admin/clients/settings", cs)).StatusCode);
        Assert.Equal(1080, (await admin.GetFromJsonAsync<JsonElement>("/api/clients/config")).GetProperty("maxHeight").GetInt32());
        // With publicDownloads false, anonymous download and release-list calls get 401, while the
        // admin can still download.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/clients/download/linux")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/clients/releases")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/clients/download/linux")).StatusCode);
    }
}

/// <summary>Snapshots and the data-only rollback on their own data folders (two starts, no shared fixture: NOFLIX_DATA
/// is process-wide and a fixture's host starts lazily).</summary>
[Collection("app")]
public sealed class RollbackTests
{
    /// <summary>
    /// Uses two hosts in turn over one data folder. The first creates snapshots and queues a
    /// rollback; the second starts on the kept folder and must show the rollback applied and the
    /// pending install recorded.
    /// </summary>
    [Fact]
    public async Task Snapshots_are_listed_deleted_and_a_same_version_rollback_restores_the_data()
    {
        string folder;
        // KeepFolder lets the data folder outlive this host's disposal, so the second host can
        // start on it.
        using (var first = new FoundationApp { KeepFolder = true })
        {
            var admin = await first.AdminAsync();
            var paths = first.Services.GetRequiredService<AppPaths>();
            // The kept snapshot is labelled with the running version, cut at any '+' (for example
            // '1.2.3+abc' becomes '1.2.3'), which makes its rollback a same-version one. The other
            // snapshot is labelled 0.0.1.
            var keep = await UpdateSnapshots.CreateAsync(paths, AppVersion.Current.Split('+')[0], "9.9.9", CancellationToken.None);
            var drop = await UpdateSnapshots.CreateAsync(paths, "0.0.1", "9.9.9", CancellationToken.None);
            var list = await admin.GetFromJsonAsync<JsonElement>("/api/admin/updates/snapshots");
            Assert.Equal(2, list.GetProperty("snapshots").GetArrayLength());
            Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/updates/snapshots/{drop.Id}")).StatusCode);
            Assert.Equal(keep.Id, Assert.Single((await admin.GetFromJsonAsync<JsonElement>("/api/admin/updates/snapshots")).GetProperty("snapshots").EnumerateArray()).GetProperty("id").GetString());
            // An unknown snapshot id is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/admin/updates/snapshots/nope/rollback", null)).StatusCode);

            // Data written after the snapshot goes away with the rollback.
            await first.DbAsync(async db => { db.Users.Add(new User { Username = "late", NormalizedUsername = "LATE" }); return await db.SaveChangesAsync(); });
            // The user added just before this request is newer than the snapshot, so the rollback
            // must remove it.
            var rollback = await admin.PostAsync($"/api/admin/updates/snapshots/{keep.Id}/rollback", null);
            Assert.Equal(HttpStatusCode.Accepted, rollback.StatusCode);
            // Right after the 202 the rollback is only queued, so rollbackPending reads true.
            Assert.True((await admin.GetFromJsonAsync<JsonElement>("/api/admin/updates/snapshots")).GetProperty("rollbackPending").GetBoolean());
            // The folder path is kept so the second host can be started on it after this one is
            // disposed.
            folder = first.DataFolder;
            // The restart stops the host after 500 ms and the stopped host applies the rollback; whatever is
            // still pending is applied by the next start. Wait for the stop so the two don't race here.
            for (var i = 0; i < 100 && UpdateSnapshots.RollbackPending(paths); i++) await Task.Delay(100);
        }
        // An install handed over to the installer is recorded at the next start: now running the version it installed.
        var current = AppVersion.Current.Split('+')[0];
        // Writes the record an installer handoff leaves, with toVersion set to the running
        // version, so the next start reads it as a finished install from 0.9.0.
        await File.WriteAllTextAsync(Path.Combine(folder, "updates", "pending.json"),
            JsonSerializer.Serialize(new { fromVersion = "0.9.0", toVersion = current, startedAtUtc = DateTime.UtcNow.AddMinutes(-1) }));
        using var again = AppFactory.On(folder);
        var back = await again.AdminAsync();
        // No rollback is left pending after this start.
        Assert.False((await back.GetFromJsonAsync<JsonElement>("/api/admin/updates/snapshots")).GetProperty("rollbackPending").GetBoolean());
        using var scope = again.Services.CreateScope();
        // The user written after the snapshot is absent, so the data was restored from the
        // snapshot.
        Assert.False(await scope.ServiceProvider.GetRequiredService<MarqueeDb>().Users.AnyAsync(u => u.Username == "late"));
        var last = (await back.GetFromJsonAsync<JsonElement>("/api/admin/updates/progress")).GetProperty("last");
        // The last-update record reports the install from 0.9.0 to the current version as
        // succeeded, and the pending file has been consumed.
        Assert.Equal(("0.9.0", current, true), (last.GetProperty("fromVersion").GetString(), last.GetProperty("toVersion").GetString(), last.GetProperty("succeeded").GetBoolean()));
        Assert.False(File.Exists(Path.Combine(folder, "updates", "pending.json")));
        // Dismissing clears the last record, which then reads as JSON null.
        Assert.Equal(HttpStatusCode.NoContent, (await back.PostAsync("/api/admin/updates/progress/dismiss", null)).StatusCode);
        Assert.Equal(JsonValueKind.Null, (await back.GetFromJsonAsync<JsonElement>("/api/admin/updates/progress")).GetProperty("last").ValueKind);
    }
}
