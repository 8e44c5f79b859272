using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Foundation;

/// <summary>Settings pages, mail, server info and health, follows, and the request middlewares.</summary>
[Collection("app")]
public sealed class ServerTests(FoundationApp app) : IClassFixture<FoundationApp>
{
    [Fact]
    public async Task Settings_pages_store_what_they_accept()
    {
        var admin = await app.Admin();
        // Out-of-range values are not refused here: the PUT succeeds, and the read-back below
        // shows continueItems 500 stored as 100 and recentItems 0 read back as 4.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/settings/home", new { continueItems = 500, continueDays = 30, showHero = true, recentItems = 0 })).StatusCode);
        var home = await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/home");
        Assert.Equal((100, 30, 4), (home.GetProperty("continueItems").GetInt32(), home.GetProperty("continueDays").GetInt32(), home.GetProperty("recentItems").GetInt32()));

        // A negative image cache size is refused outright, unlike the home values, which are
        // adjusted.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/settings/performance", new { imageCacheMb = -1, databaseCacheMb = 64 })).StatusCode);
        // The performance PUT returns the stored settings under "settings".
        var perf = await (await admin.PutAsJsonAsync("/api/admin/settings/performance", new { imageCacheMb = 256, databaseCacheMb = 64, memoryMappedDatabase = false })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(256, perf.GetProperty("settings").GetProperty("imageCacheMb").GetInt32());
        Assert.Equal(64, (await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/performance")).GetProperty("settings").GetProperty("databaseCacheMb").GetInt32());
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/admin/settings/performance/clear", null)).StatusCode);

        var sec = (await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/security")).GetProperty("settings");
        // The settings are round-tripped as a dictionary, so only lockoutAttempts changes between
        // the two PUTs.
        var changed = JsonSerializer.Deserialize<Dictionary<string, object>>(sec.GetRawText())!;
        changed["lockoutAttempts"] = 7;
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/admin/settings/security", changed)).StatusCode);
        changed["lockoutAttempts"] = 1;
        // A lockout after a single attempt is refused, and the read-back shows the stored value is
        // still 7.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/settings/security", changed)).StatusCode);
        Assert.Equal(7, (await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/security")).GetProperty("settings").GetProperty("lockoutAttempts").GetInt32());

        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/settings/general", new { serverName = "Den", publicUrl = "ftp://x", defaultLanguage = "en", defaultTheme = "noflix" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/settings/general", new { serverName = "Den", publicUrl = "http://127.0.0.1:1/", defaultLanguage = "nl", defaultTheme = "noflix" })).StatusCode);
        var info = await app.Client().GetFromJsonAsync<JsonElement>("/api/info");
        // The anonymous /api/info reflects the new server name and default language.
        Assert.Equal(("Den", "nl"), (info.GetProperty("serverName").GetString(), info.GetProperty("defaultLanguage").GetString()));
        // The stored public URL loses its trailing slash.
        Assert.Equal("http://127.0.0.1:1", (await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/general")).GetProperty("publicUrl").GetString());

        // Network: saved to server.json for the next start; loopback can't be pinned.
        var net = await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/network");
        // The current port is read back and reused, so only the field under test differs in each
        // PUT.
        var port = net.GetProperty("port").GetInt32();
        // A listen address pinned to loopback is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/settings/network", new { port, trustedProxies = Array.Empty<string>(), listenAddresses = new[] { "127.0.0.1" } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/settings/network", new { port, trustedProxies = new[] { "not-an-ip" } })).StatusCode);
        // The next check reads server.json in the data folder, so the new port is shown to be
        // written to disk.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/admin/settings/network", new { port = port + 1, trustedProxies = new[] { "10.0.0.0/8" } })).StatusCode);
        var saved = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(app.DataFolder, "server.json"))).RootElement;
        Assert.Equal(port + 1, saved.GetProperty("port").GetInt32());
        Assert.Equal(port + 1, (await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/network")).GetProperty("port").GetInt32());

        // Home network: bad entries refused, good ones stored and read back.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/settings/home-network", new { directAtHome = true, internalNetworks = new[] { "10.0.0.0/99" }, internalUrls = Array.Empty<string>() })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/settings/home-network", new { directAtHome = true, internalNetworks = new[] { "192.168.50.0/24" }, internalUrls = new[] { "http://127.0.0.1:1" } })).StatusCode);
        var homeNet = await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/home-network");
        Assert.Equal("192.168.50.0/24", Assert.Single(homeNet.GetProperty("internalNetworks").EnumerateArray()).GetString());
        // effectiveNetworks may hold more than the configured ranges, so only containment is
        // checked.
        Assert.Contains(homeNet.GetProperty("effectiveNetworks").EnumerateArray(), n => n.GetString() == "192.168.50.0/24");
        var probe = Assert.Single(homeNet.GetProperty("urlTests").EnumerateArray());
        Assert.False(probe.GetProperty("thisServer").GetBoolean());
    }

    [Fact]
    public async Task Mail_settings_keep_the_password_secret_and_test_mail_reaches_the_sink()
    {
        var admin = await app.Admin();
        // An enabled mail setup with an empty host is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/settings/mail", new { settings = new { enabled = true, host = "", port = 25, fromAddress = "x" } })).StatusCode);
        // The password is sent beside the settings, not inside them.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/settings/mail", new { settings = FoundationApp.SinkSettings(), password = "smtp-secret" })).StatusCode);
        var got = await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/mail");
        Assert.True(got.GetProperty("hasPassword").GetBoolean());
        Assert.Equal(9125, got.GetProperty("settings").GetProperty("port").GetInt32());
        // The GET reports only whether a password is set and never returns its text.
        Assert.DoesNotContain("smtp-secret", got.GetRawText());
        // Every stored setting value is joined and searched, so the password is shown not to sit
        // in plain text in the settings table.
        Assert.DoesNotContain("smtp-secret", await app.DbAsync(db => db.Settings.Select(s => s.Value).ToListAsync()) is var values ? string.Join("|", values) : "");

        var to = $"test-{Guid.NewGuid():N}@example.test";
        // The test mail uses the settings sent with the request and goes out even though they say
        // enabled: false.
        var sent = await (await admin.PostAsJsonAsync("/api/admin/settings/mail/test", new { to, settings = FoundationApp.SinkSettings(enabled: false) })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(sent.GetProperty("ok").GetBoolean(), sent.ToString());
        // The From header is built from fromName and fromAddress.
        Assert.Contains("From: Cinema <marquee@example.test>", await FoundationApp.MailForAsync(to));
        // Nothing listens on port 9, so the send fails and is reported as ok: false in the body
        // rather than by status code.
        var refused = await (await admin.PostAsJsonAsync("/api/admin/settings/mail/test", new { to, settings = new { enabled = true, host = "127.0.0.1", port = 9, security = "None", requireAuthentication = false, fromAddress = "a@example.test", timeoutSeconds = 5 } })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(refused.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Info_admin_info_and_health_answer()
    {
        var admin = await app.Admin();
        var anon = app.Client();
        var info = await anon.GetFromJsonAsync<JsonElement>("/api/info");
        // The public info carries a server id but hides the data directory, which only the admin
        // info reports.
        Assert.True(info.GetProperty("serverId").TryGetGuid(out _));
        Assert.False(info.TryGetProperty("dataDirectory", out _));
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/admin/info")).StatusCode);
        var adminInfo = await admin.GetFromJsonAsync<JsonElement>("/api/admin/info");
        Assert.Equal(app.DataFolder, adminInfo.GetProperty("dataDirectory").GetString());
        Assert.Equal(info.GetProperty("version").GetString(), adminInfo.GetProperty("version").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/settings/mail", new { settings = FoundationApp.SinkSettings() })).StatusCode);
        // The metadata keys are tried against the stand-ins: good ones pass, a wrong one is named.
        using (var scope = app.Services.CreateScope())
        {
            // The metadata secrets are written straight through SettingsService in their own
            // scope; "wrong-key" is the one expected to be reported invalid.
            var store = scope.ServiceProvider.GetRequiredService<Marquee.Server.Settings.SettingsService>();
            await store.SetSecretAsync(Marquee.Server.Settings.MetadataSettings.TmdbSecret, "test-key");
            await store.SetSecretAsync(Marquee.Server.Settings.MetadataSettings.FanartSecret, "test-key");
            await store.SetSecretAsync(Marquee.Server.Settings.MetadataSettings.OmdbSecret, "wrong-key");
        }
        // The public address is pinged back (kept on loopback here: a closed port).
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/settings/general", new { serverName = "Den", publicUrl = "http://127.0.0.1:1", defaultLanguage = "en", defaultTheme = "noflix" })).StatusCode);
        var health = (await admin.GetFromJsonAsync<JsonElement>("/api/admin/health")).EnumerateArray().ToList();
        // Every check returns its own result code; none is allowed to fail outright with
        // check_failed.
        Assert.DoesNotContain(health, h => h.GetProperty("code").GetString() == "check_failed");
        Assert.Equal("mail_ok", health.Single(h => h.GetProperty("id").GetString() == "smtp").GetProperty("code").GetString());
        Assert.Equal(("key_ok", "key_ok", "key_invalid"), (Code("tmdb"), Code("fanart"), Code("omdb")));
        Assert.Equal("public_url_unreachable", health.Single(h => h.GetProperty("id").GetString() == "public_url").GetProperty("code").GetString());
        Assert.Contains(health, h => h.GetProperty("group").GetString() == "transcoding");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/admin/health")).StatusCode);
        // Looks up the result code of the single health entry with the given id.
        string? Code(string id) => health.Single(h => h.GetProperty("id").GetString() == id).GetProperty("code").GetString();
    }

    [Fact]
    public async Task Following_an_episode_follows_its_show()
    {
        var admin = await app.Admin();
        // The library, show and episode are seeded directly; their ids are read before
        // SaveChangesAsync, so each one is set when the object is created.
        var (show, episode) = await app.DbAsync(async db =>
        {
            var lib = new Library { Name = "Shows", Kind = LibraryKind.Shows };
            var s = new MediaItem { LibraryId = lib.Id, Type = ItemType.Show, Title = "Show", SortTitle = "show" };
            var e = new MediaItem { LibraryId = lib.Id, Type = ItemType.Episode, Title = "Pilot", SortTitle = "pilot", ShowId = s.Id, ParentId = s.Id };
            db.AddRange(lib, s, e);
            await db.SaveChangesAsync();
            return (s.Id, e.Id);
        });
        // Following an episode follows its show; following the show again does not add a second
        // entry.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsync($"/api/items/{episode}/follow", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsync($"/api/items/{show}/follow", null)).StatusCode);
        var follows = await admin.GetFromJsonAsync<JsonElement>("/api/follows");
        // Exactly one follow is listed, and it is the show, not the episode.
        Assert.Equal(show, Assert.Single(follows.EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsync($"/api/items/{Guid.NewGuid()}/follow", null)).StatusCode);
        // Unfollowing through the episode removes the follow on its show, so the list ends up
        // empty.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/items/{episode}/follow")).StatusCode);
        Assert.Empty((await admin.GetFromJsonAsync<JsonElement>("/api/follows")).EnumerateArray());
    }

    [Fact]
    public async Task Middlewares_set_headers_guard_mutations_and_open_pin_locked_libraries()
    {
        var admin = await app.Admin();
        // Even an anonymous request gets the security headers.
        var res = await app.Client().GetAsync("/api/info");
        Assert.Equal("nosniff", res.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Equal("DENY", res.Headers.GetValues("X-Frame-Options").Single());
        Assert.Contains("frame-ancestors 'none'", res.Headers.GetValues("Content-Security-Policy").Single());

        // ApiRequestGuard: a signed-in mutation without the header is stopped before the handler.
        var noHeader = app.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { HandleCookies = true });
        var login = new HttpRequestMessage(HttpMethod.Post, "/api/auth/login") { Content = JsonContent.Create(new { username = "admin", password = AppFactory.Password }) };
        login.Headers.Add(Infrastructure.ApiRequestGuard.HeaderName, "1");
        Assert.Equal(HttpStatusCode.OK, (await noHeader.SendAsync(login)).StatusCode);
        var bare = new HttpRequestMessage(HttpMethod.Put, "/api/admin/settings/home") { Content = JsonContent.Create(new { continueItems = 1 }) };
        var guarded = await noHeader.SendAsync(bare);
        // The guard rejects the request with its own error code before the settings handler runs.
        Assert.Equal(HttpStatusCode.BadRequest, guarded.StatusCode);
        Assert.Equal("missing_request_header", (await guarded.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // LibraryUnlockMiddleware: a PIN-locked library opens for this browser after the PIN, and closes again.
        var folder = Directory.CreateTempSubdirectory("marquee-lib-").FullName;
        // The library is created with the PIN "4321" over an empty temporary folder.
        var created = await admin.PostAsJsonAsync("/api/admin/libraries", new { name = "Private", kind = "Movies", folders = new[] { folder }, fetchMetadata = false, fetchSubtitles = false, pin = "4321" });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var lib = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        // The PIN lock applies even to the admin until the library is unlocked.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.GetAsync($"/api/libraries/{lib}/items?skip=0&take=10")).StatusCode);
        // A wrong PIN is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsJsonAsync($"/api/libraries/{lib}/unlock", new { pin = "0000" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"/api/libraries/{lib}/unlock", new { pin = "4321" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/libraries/{lib}/items?skip=0&take=10")).StatusCode);
        // Locking again closes the library for this client, as the next 403 shows.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync($"/api/libraries/{lib}/lock", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.GetAsync($"/api/libraries/{lib}/items?skip=0&take=10")).StatusCode);
        Directory.Delete(folder, true);
    }
}
