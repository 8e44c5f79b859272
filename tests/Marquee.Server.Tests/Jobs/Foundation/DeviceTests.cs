/*
 * Integration tests for how an app or TV signs in with a device token instead of a browser cookie,
 * run against the shared FoundationApp host. The tests use the class-wide admin client from
 * app.Admin(), anonymous clients from app.Client(), and a bearer client that Bearer builds from a
 * token. Sending FoundationApp.RemoteHeader makes a request look as if it comes from outside the
 * home network; without it the caller is loopback. Poll reads the state of a Quick Connect request
 * by its secret, so a device can wait for an admin to approve it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Jobs.Foundation;

/// <summary>App sign-in with a device token: password login, Quick Connect, own and admin device lists.</summary>
[Collection("app")]
public sealed class DeviceTests(FoundationApp app) : IClassFixture<FoundationApp>
{
    [Fact]
    public async Task Device_login_gives_a_token_the_device_list_and_logout_honour()
    {
        // The shared admin client is created first; the device logins below use the same admin
        // name and password.
        await app.Admin();
        var tv = app.Client();
        var away = new HttpRequestMessage(HttpMethod.Post, "/api/auth/device/login")
        {
            Content = JsonContent.Create(new { username = "admin", password = AppFactory.Password, device = new { name = "TV", platform = "androidTv" } }),
        };
        // RemoteAddressFilter sets the caller address from this header, so the request counts as
        // coming from away over plain http and is refused before any token is issued.
        away.Headers.Add(FoundationApp.RemoteHeader, "203.0.113.9");
        Assert.Equal(HttpStatusCode.Forbidden, (await tv.SendAsync(away)).StatusCode); // plain http from outside the home network

        // The name holds a newline, the platform is cased differently, and the version is padded
        // with spaces; the device list below reads back "Livingroom" and "2.1.0", so the server
        // drops the newline and trims the version.
        var login = await tv.PostAsJsonAsync("/api/auth/device/login",
            new { username = "admin", password = AppFactory.Password, device = new { name = "Living\nroom", platform = "AndroidTv", appVersion = " 2.1.0 ", installId = "install-0001" } });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        var body = await login.Content.ReadFromJsonAsync<JsonElement>();
        var token = body.GetProperty("accessToken").GetString()!;
        var deviceId = body.GetProperty("id").GetGuid();
        // Device tokens carry the "nfd_" prefix.
        Assert.StartsWith("nfd_", token);
        Assert.Equal("admin", body.GetProperty("user").GetProperty("username").GetString());

        // A new client is used, so the token alone has to identify the caller.
        var bearer = Bearer(token);
        Assert.Equal("admin", (await bearer.GetFromJsonAsync<JsonElement>("/api/auth/me")).GetProperty("username").GetString());
        // "current" marks the device whose token made this call.
        var mine = Assert.Single((await bearer.GetFromJsonAsync<JsonElement>("/api/devices")).EnumerateArray());
        Assert.Equal(("Livingroom", "2.1.0", true), (mine.GetProperty("name").GetString(), mine.GetProperty("appVersion").GetString(), mine.GetProperty("current").GetBoolean()));

        Assert.Equal(HttpStatusCode.OK, (await bearer.PutAsJsonAsync($"/api/devices/{deviceId}", new { name = "Den" })).StatusCode);
        // The database row is read directly, so the rename is shown to be stored and not only
        // echoed back.
        Assert.Equal("Den", await app.DbAsync(db => db.Devices.Where(d => d.Id == deviceId).Select(d => d.Name).SingleAsync()));
        // A name that is only a newline is empty once the newline is dropped, as in the login
        // above, and is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await bearer.PutAsJsonAsync($"/api/devices/{deviceId}", new { name = "\n" })).StatusCode);

        // The token itself is refused over plain http from outside the home network, but the device stays.
        var fromAway = new HttpRequestMessage(HttpMethod.Get, "/api/auth/me");
        fromAway.Headers.Add(FoundationApp.RemoteHeader, "203.0.113.9");
        // From away the token is refused with 401, but the device record is kept; the next check
        // confirms this.
        Assert.Equal(HttpStatusCode.Unauthorized, (await bearer.SendAsync(fromAway)).StatusCode);
        Assert.True(await app.DbAsync(db => db.Devices.AnyAsync(d => d.Id == deviceId)));

        // Logout is different from a refusal: it ends the token, and the device row is deleted as
        // well.
        Assert.Equal(HttpStatusCode.NoContent, (await bearer.PostAsync("/api/auth/device/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await bearer.GetAsync("/api/auth/me")).StatusCode);
        Assert.False(await app.DbAsync(db => db.Devices.AnyAsync(d => d.Id == deviceId)));
    }

    [Fact]
    public async Task Quick_connect_pairs_a_device_the_admin_then_revokes()
    {
        // Quick Connect start needs no sign-in; it returns a short code for the admin to enter and
        // a secret that only the device uses to poll.
        var admin = await app.Admin();
        var tv = app.Client();
        var start = await (await tv.PostAsJsonAsync("/api/auth/quick-connect/start", new { device = new { name = "Kodi box", platform = "Kodi" } }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var code = start.GetProperty("code").GetString()!;
        var secret = start.GetProperty("secret").GetString()!;
        // Before approval a poll reports "pending" and gives no token.
        Assert.Equal("pending", (await Poll(tv, secret)).GetProperty("status").GetString());

        var seen = await admin.GetFromJsonAsync<JsonElement>($"/api/quick-connect/{code}");
        Assert.Equal("Kodi box", seen.GetProperty("deviceName").GetString());
        // An unknown code is answered with 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/quick-connect/000000x")).StatusCode);
        // Approving by code creates the device for the approving admin and returns its id.
        var approved = await admin.PostAsJsonAsync("/api/quick-connect/approve", new { code });
        Assert.Equal(HttpStatusCode.OK, approved.StatusCode);
        var deviceId = (await approved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();

        // After approval the same poll with the secret returns the access token.
        var done = await Poll(tv, secret);
        Assert.Equal("approved", done.GetProperty("status").GetString());
        var bearer = Bearer(done.GetProperty("accessToken").GetString()!);
        Assert.Equal(HttpStatusCode.OK, (await bearer.GetAsync("/api/auth/me")).StatusCode);

        // The admin sees every device with its owner and can revoke it.
        var all = await admin.GetFromJsonAsync<JsonElement>("/api/admin/devices");
        // Each row of the admin list nests the device under "device" and names its owner in
        // "username".
        var row = all.EnumerateArray().Single(d => d.GetProperty("device").GetProperty("id").GetGuid() == deviceId);
        Assert.Equal("admin", row.GetProperty("username").GetString());
        Assert.Equal("quick-connect", row.GetProperty("device").GetProperty("method").GetString());
        // Deleting the device revokes its token at once, as the next 401 shows.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/devices/{deviceId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await bearer.GetAsync("/api/auth/me")).StatusCode);

        // A cancelled request no longer reads as pending with an expiry.
        var again = await (await tv.PostAsJsonAsync("/api/auth/quick-connect/start", new { device = new { name = "Phone" } })).Content.ReadFromJsonAsync<JsonElement>();
        // The device cancels with its secret, and the admin can then no longer look up the code.
        Assert.Equal(HttpStatusCode.NoContent, (await tv.PostAsJsonAsync("/api/auth/quick-connect/cancel", new { secret = again.GetProperty("secret").GetString() })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/quick-connect/{again.GetProperty("code").GetString()}")).StatusCode);

        // Switched off in the client settings, a start is refused.
        var cs = JsonSerializer.Deserialize<Dictionary<string, object?>>((await admin.GetFromJsonAsync<JsonElement>("/api/admin/clients/settings")).GetRawText())!;
        cs["quickConnect"] = false;
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/admin/clients/settings", cs)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await tv.PostAsJsonAsync("/api/auth/quick-connect/start", new { device = new { name = "Phone" } })).StatusCode);
        // Quick Connect is switched back on because the fixture and its settings are shared with
        // the other tests in the class.
        cs["quickConnect"] = true;
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/admin/clients/settings", cs)).StatusCode);
    }

    /// <summary>
    /// Returns the parsed body whatever the status code; callers read "status" and, once approved,
    /// "accessToken".
    /// </summary>
    private static async Task<JsonElement> Poll(HttpClient client, string secret) =>
        await (await client.PostAsJsonAsync("/api/auth/quick-connect/poll", new { secret })).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// The ApiRequestGuard header is the one a signed-in mutation needs to get past the guard, so
    /// the rename and logout with the token reach their handlers.
    /// </summary>
    private HttpClient Bearer(string token)
    {
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Add(ApiRequestGuard.HeaderName, "1");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}
