/*
 * Integration tests for cookie sign-in and logout, the sign-in notice for a new address away from
 * home, the adminFromAway rule and the lockout after wrong passwords. FoundationApp.RemoteHeader
 * sets the caller address, so one host can play callers at home and away. Notices reach the admin
 * inbox at /api/notifications, and the tests poll it for up to about five seconds. LockoutTests
 * has a fixture of its own because it leaves the admin name locked, which would break the other
 * tests in a shared fixture.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Marquee.Server.Tests.Jobs.Foundation;

/// <summary>Sign-in with the lockout (SecurityGuard), logout, the admin-from-away rule and the inbox it fills.</summary>
[Collection("app")]
public sealed class SignInTests(FoundationApp app) : IClassFixture<FoundationApp>
{
    [Fact]
    public async Task Logout_ends_the_cookie_session()
    {
        // AdminAsync gives a separate sign-in, so logging it out leaves the class-wide session
        // from Admin() intact.
        var admin = await app.AdminAsync();
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/auth/me")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync("/api/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await admin.GetAsync("/api/auth/me")).StatusCode);
    }

    [Fact]
    public async Task A_sign_in_from_a_new_address_away_from_home_is_reported_once()
    {
        var admin = await app.Admin();
        // Without the header the caller is loopback, which counts as home, so no notice is raised.
        Assert.Equal(HttpStatusCode.OK, (await Login(null)).StatusCode);          // at home: no notice
        Assert.Equal(HttpStatusCode.OK, (await Login("198.51.100.20")).StatusCode); // new address away
        // The repeat from the same address must not raise a second notice; the single-notice check
        // below depends on this.
        Assert.Equal(HttpStatusCode.OK, (await Login("198.51.100.20")).StatusCode); // seen before
        JsonElement inbox = default;
        // The inbox is read up to 50 times, 100 ms apart, until it shows an unread item.
        for (var i = 0; i < 50 && (inbox.ValueKind == JsonValueKind.Undefined || inbox.GetProperty("unread").GetInt32() == 0); i++)
        {
            if (i > 0) await Task.Delay(100);
            inbox = await admin.GetFromJsonAsync<JsonElement>("/api/notifications");
        }
        // The predicate picks out security_sign_in notices, and Single proves there is exactly one
        // despite the two logins from away.
        var notice = Assert.Single(inbox.GetProperty("items").EnumerateArray(), n => n.GetProperty("kind").GetString() == "security_sign_in");
        // The address sits two levels down, under data.data.ip.
        Assert.Equal("198.51.100.20", notice.GetProperty("data").GetProperty("data").GetProperty("ip").GetString());
    }

    /// <summary>
    /// Each login uses a fresh anonymous client, so the logins never share a cookie.
    /// </summary>
    private Task<HttpResponseMessage> Login(string? from)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/auth/login") { Content = JsonContent.Create(new { username = "admin", password = AppFactory.Password }) };
        if (from is not null) req.Headers.Add(FoundationApp.RemoteHeader, from);
        return app.Client().SendAsync(req);
    }

    [Fact]
    public async Task Admin_calls_from_away_are_refused_when_the_setting_is_off()
    {
        var admin = await app.Admin();
        var security = (await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/security")).GetProperty("settings");
        var off = JsonSerializer.Deserialize<Dictionary<string, object>>(security.GetRawText())!;
        off["adminFromAway"] = false;

        // Turning it off from away would lock out the caller itself.
        var away = new HttpRequestMessage(HttpMethod.Put, "/api/admin/settings/security") { Content = JsonContent.Create(off) };
        // The caller is from away, so switching adminFromAway off would also shut the caller out;
        // the server refuses with admin_lockout_self.
        away.Headers.Add(FoundationApp.RemoteHeader, "203.0.113.7");
        var self = await admin.SendAsync(away);
        Assert.Equal(HttpStatusCode.BadRequest, self.StatusCode);
        Assert.Equal("admin_lockout_self", (await self.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // The same change from home (loopback) is accepted.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/admin/settings/security", off)).StatusCode);
        var fromAway = new HttpRequestMessage(HttpMethod.Get, "/api/admin/users");
        fromAway.Headers.Add(FoundationApp.RemoteHeader, "203.0.113.7");
        var refused = await admin.SendAsync(fromAway);
        // Once the switch is off, the same admin session is refused from away with admin_from_away
        // but still works from home.
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("admin_from_away", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/admin/users")).StatusCode);
        var infoAway = new HttpRequestMessage(HttpMethod.Get, "/api/admin/info"); // mapped outside the admin group
        infoAway.Headers.Add(FoundationApp.RemoteHeader, "203.0.113.7");
        // /api/admin/info sits outside the admin group but is refused from away as well.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.SendAsync(infoAway)).StatusCode);

        // The switch is turned back on because the settings are shared with the other tests in the
        // class.
        off["adminFromAway"] = true;
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/admin/settings/security", off)).StatusCode);
    }
}

/// <summary>The lockout on its own data folder: it leaves the admin's name locked for the rest of the class.</summary>
[Collection("app")]
public sealed class LockoutTests(FoundationApp own) : IClassFixture<FoundationApp>
{
    [Fact]
    public async Task Wrong_passwords_lock_the_name_and_tell_the_admins()
    {
        // This class has its own FoundationApp, so the lockout cannot affect the admin name in
        // other classes.
        var admin = await own.AdminAsync();
        var other = own.Client();
        // Five wrong passwords in a row lock the name.
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized,
                (await other.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "wrong" })).StatusCode);

        // Locked now: even the right password is refused, with the minutes left.
        var locked = await other.PostAsJsonAsync("/api/auth/login", new { username = "Admin", password = AppFactory.Password });
        Assert.Equal(HttpStatusCode.TooManyRequests, locked.StatusCode);
        var body = await locked.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("account_locked", body.GetProperty("error").GetString());
        // The lockout reports the minutes left, expected at 14 or 15.
        Assert.InRange(body.GetProperty("minutes").GetInt32(), 14, 15);
        // The locked attempt leaves the client with no session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync("/api/auth/me")).StatusCode);

        // The failures are counted on the security page, and the admin's inbox gets the lockout notice.
        var security = await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/security");
        // At least the five failures are counted; more are allowed.
        Assert.True(security.GetProperty("failedLast24h").GetInt32() >= 5);
        JsonElement inbox = default;
        // The lockout notice is polled for up to 50 times, 100 ms apart, until an unread item
        // shows.
        for (var i = 0; i < 50; i++)
        {
            inbox = await admin.GetFromJsonAsync<JsonElement>("/api/notifications");
            if (inbox.GetProperty("unread").GetInt32() > 0) break;
            await Task.Delay(100);
        }
        // The inbox of this fixture holds just the one notice, and it is unread.
        var notice = Assert.Single(inbox.GetProperty("items").EnumerateArray());
        Assert.Equal("security_lockout", notice.GetProperty("kind").GetString());
        Assert.False(notice.GetProperty("read").GetBoolean());

        // Read, then clear.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync("/api/notifications/read", new { ids = new[] { notice.GetProperty("id").GetGuid() } })).StatusCode);
        inbox = await admin.GetFromJsonAsync<JsonElement>("/api/notifications");
        Assert.Equal(0, inbox.GetProperty("unread").GetInt32());
        Assert.True(inbox.GetProperty("items")[0].GetProperty("read").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/api/notifications")).StatusCode);
        Assert.Empty((await admin.GetFromJsonAsync<JsonElement>("/api/notifications")).GetProperty("items").EnumerateArray());
    }
}
