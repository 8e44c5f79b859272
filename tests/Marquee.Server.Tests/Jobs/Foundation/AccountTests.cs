/*
 * Exercises account features through the HTTP API of one FoundationApp shared by every test in the
 * class, and checks the results in its database through DbAsync. Tests that need plain members or
 * imported accounts insert them directly with AddUserAsync instead of going through invites.
 * Because the app is shared, tests use new names or Guid-based mail addresses so they cannot see
 * each other's data. The password test restores the admin password at its end. Mail tests point
 * the mail settings at FoundationApp's sink and read the delivered text back with MailForAsync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Jobs.Foundation;

/// <summary>Own account, invites, user and group administration, imported accounts.</summary>
[Collection("app")]
public sealed class AccountTests(FoundationApp app) : IClassFixture<FoundationApp>
{
    [Fact]
    public async Task Own_account_preferences_and_password()
    {
        var admin = await app.Admin();
        // The audio language is sent padded and in mixed case; it comes back trimmed and
        // lower-cased as "en-us", which shows the server normalises it.
        var res = await admin.PutAsJsonAsync("/api/auth/me/preferences",
            new { uiLanguage = "nl", preferredAudioLanguage = " EN-us ", autoplayNext = false, theme = "default" });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var me = await admin.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal("nl", me.GetProperty("uiLanguage").GetString());
        Assert.Equal("en-us", me.GetProperty("preferredAudioLanguage").GetString());
        Assert.False(me.GetProperty("autoplayNext").GetBoolean());
        // The language is read from the database as well, so the check covers what was stored and
        // not only what was returned.
        Assert.Equal("nl", await app.DbAsync(db => db.Users.Where(u => u.Username == "admin").Select(u => u.UiLanguage).SingleAsync()));
        // A body carrying only an unknown UI language is refused as a whole with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/auth/me/preferences", new { uiLanguage = "xx" })).StatusCode);

        // The password changes only with the current one; the old one stops working, this session stays.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await admin.PostAsJsonAsync("/api/auth/me/password", new { currentPassword = "nope", newPassword = "another horse 2" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent,
            (await admin.PostAsJsonAsync("/api/auth/me/password", new { currentPassword = AppFactory.Password, newPassword = "another horse 2" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/auth/me")).StatusCode);
        // A new client without the admin's cookie shows that logins use the new password while the
        // session that made the change keeps working.
        var other = app.Client();
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await other.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = AppFactory.Password })).StatusCode);
        Assert.Equal(HttpStatusCode.OK,
            (await other.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "another horse 2" })).StatusCode);
        // The original password is put back, because later sign-ins in this shared app use
        // AppFactory.Password.
        Assert.Equal(HttpStatusCode.NoContent,
            (await admin.PostAsJsonAsync("/api/auth/me/password", new { currentPassword = "another horse 2", newPassword = AppFactory.Password })).StatusCode);
    }

    [Fact]
    public async Task Invites_are_made_mailed_resent_accepted_and_deleted()
    {
        var admin = await app.Admin();
        // Mail goes to the test sink, so MailForAsync can read what the invite sent.
        Assert.Equal(HttpStatusCode.NoContent,
            (await admin.PutAsJsonAsync("/api/admin/settings/mail", new { settings = FoundationApp.SinkSettings() })).StatusCode);
        var group = (await (await admin.PostAsJsonAsync("/api/admin/groups",
            new { name = "Family", allLibraries = true, libraries = Array.Empty<Guid>(), maxProfiles = 3, liveTv = false })).Content
            .ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();

        // A Guid in the address keeps this test's mail apart from any other mail in the sink.
        var mailTo = $"guest-{Guid.NewGuid():N}@example.test";
        var made = await (await admin.PostAsJsonAsync("/api/admin/invites", new { email = mailTo, groups = new[] { group } }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(made.GetProperty("mailSent").GetBoolean(), made.ToString());
        var link = made.GetProperty("link").GetString()!;
        // Removing "=\r\n" undoes quoted-printable soft line breaks, so a long link split across
        // lines can be found whole.
        var mail = (await FoundationApp.MailForAsync(mailTo)).Replace("=\r\n", "");
        Assert.Contains(link, mail);
        Assert.Contains("/api/clients/download/linux", mail); // the app links from the release list
        var id = made.GetProperty("id").GetGuid();
        Assert.Contains((await admin.GetFromJsonAsync<JsonElement>("/api/admin/invites")).EnumerateArray(), i => i.GetProperty("id").GetGuid() == id);

        // Resend rotates the link: the old token is dead, the new one works once.
        var resent = await (await admin.PostAsJsonAsync($"/api/admin/invites/{id}/resend", new { })).Content.ReadFromJsonAsync<JsonElement>();
        var newLink = resent.GetProperty("link").GetString()!;
        Assert.NotEqual(link, newLink);
        var guest = app.Client();
        // The token is the last path segment of the link; the pre-resend token now gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await guest.PostAsJsonAsync($"/api/invites/{link.Split('/')[^1]}/accept",
            new { username = "guest", password = "guest password 1" })).StatusCode);
        // Accepting with the new token also signs the guest client in, which the /api/auth/me call
        // below relies on.
        var accepted = await guest.PostAsJsonAsync($"/api/invites/{newLink.Split('/')[^1]}/accept",
            new { username = "guest", password = "guest password 1" });
        Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
        var me = await guest.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal("guest", me.GetProperty("username").GetString());
        Assert.Equal("User", me.GetProperty("role").GetString());
        var user = await app.DbAsync(db => db.Users.AsNoTracking().SingleAsync(u => u.Username == "guest"));
        Assert.Equal(mailTo, user.Email);
        // The invite's group list is copied onto the new account, and the accepted invite then
        // drops out of the admin list.
        Assert.Equal([group], user.GroupIds);
        Assert.DoesNotContain((await admin.GetFromJsonAsync<JsonElement>("/api/admin/invites")).EnumerateArray(), i => i.GetProperty("id").GetGuid() == id);

        // An unmailed invite is deleted once; the second delete finds nothing.
        var plain = (await (await admin.PostAsJsonAsync("/api/admin/invites", new { sendMail = false })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/invites/{plain}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/admin/invites/{plain}")).StatusCode);
    }

    [Fact]
    public async Task Users_are_listed_changed_and_deleted_but_the_last_admin_stays()
    {
        var admin = await app.Admin();
        var adminId = (await admin.GetFromJsonAsync<JsonElement>("/api/auth/me")).GetProperty("id").GetGuid();
        var member = await AddUserAsync("member");

        var users = await admin.GetFromJsonAsync<JsonElement>("/api/admin/users");
        Assert.Contains(users.EnumerateArray(), u => u.GetProperty("id").GetGuid() == member);

        // PATCH changes only the fields sent; the nested remote.mbps lands in RemoteMaxMbps.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PatchAsJsonAsync($"/api/admin/users/{member}",
            new { email = "member@example.test", disabled = true, remote = new { mbps = 20 } })).StatusCode);
        var stored = await app.DbAsync(db => db.Users.AsNoTracking().SingleAsync(u => u.Id == member));
        Assert.Equal(("member@example.test", true, (int?)20), (stored.Email, stored.Disabled, stored.RemoteMaxMbps));
        // An address without a valid mail form is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PatchAsJsonAsync($"/api/admin/users/{member}", new { email = "not-a-mail" })).StatusCode);

        // The only active admin can't demote, disable or delete itself.
        foreach (var body in new object[] { new { role = "User" }, new { disabled = true } })
        {
            var r = await admin.PatchAsJsonAsync($"/api/admin/users/{adminId}", body);
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Equal("last_admin", (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        }
        // Deleting itself is refused as well; only the status is checked here, not the error code.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync($"/api/admin/users/{adminId}")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/users/{member}")).StatusCode);
        Assert.False(await app.DbAsync(db => db.Users.AnyAsync(u => u.Id == member)));
        // The main profile that AddUserAsync created is removed together with the user.
        Assert.False(await app.DbAsync(db => db.Profiles.AnyAsync(p => p.UserId == member)));
        // A second delete finds nothing and gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/admin/users/{member}")).StatusCode);
    }

    [Fact]
    public async Task Groups_are_created_listed_changed_and_deleted()
    {
        var admin = await app.Admin();
        // A name made only of whitespace is refused.
        var bad = await admin.PostAsJsonAsync("/api/admin/groups", new { name = " ", allLibraries = true, libraries = Array.Empty<Guid>(), maxProfiles = 1, liveTv = true });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // The padded name " Kids " is stored trimmed, and the random library id is not kept.
        var id = (await (await admin.PostAsJsonAsync("/api/admin/groups",
            new { name = " Kids ", allLibraries = false, libraries = new[] { Guid.NewGuid() }, maxAge = 12, maxProfiles = 2, liveTv = false }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        var member = await AddUserAsync("kid", [id]);

        var list = await admin.GetFromJsonAsync<JsonElement>("/api/admin/groups");
        var g = list.GetProperty("groups").EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == id);
        Assert.Equal("Kids", g.GetProperty("name").GetString());
        Assert.Empty(g.GetProperty("libraries").EnumerateArray()); // unknown library ids are dropped
        Assert.Equal("kid", Assert.Single(g.GetProperty("members").EnumerateArray()).GetProperty("username").GetString());

        // PUT replaces the whole group; the stored row then shows the new name, age limit, live TV
        // flag and stream cap.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/admin/groups/{id}",
            new { name = "Teens", allLibraries = true, libraries = Array.Empty<Guid>(), maxAge = 16, maxProfiles = 4, liveTv = true, maxStreams = 2 })).StatusCode);
        var row = await app.DbAsync(db => db.Groups.AsNoTracking().SingleAsync(x => x.Id == id));
        Assert.Equal(("Teens", (int?)16, true, (int?)2), (row.Name, row.MaxAge, row.LiveTv, row.MaxStreams));

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/groups/{id}")).StatusCode);
        Assert.False(await app.DbAsync(db => db.Groups.AnyAsync(x => x.Id == id)));
        // Deleting the group also removes its id from the member's GroupIds, which leaves that
        // list empty.
        Assert.Empty(await app.DbAsync(db => db.Users.Where(u => u.Id == member).Select(u => u.GroupIds).SingleAsync()));
        // Once the group is gone, editing it gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync($"/api/admin/groups/{id}",
            new { name = "x", allLibraries = true, libraries = Array.Empty<Guid>(), maxProfiles = 1, liveTv = true })).StatusCode);
    }

    [Fact]
    public async Task Imported_accounts_get_an_address_an_activation_mail_and_can_be_removed()
    {
        var admin = await app.Admin();
        Assert.Equal(HttpStatusCode.NoContent,
            (await admin.PutAsJsonAsync("/api/admin/settings/mail", new { settings = FoundationApp.SinkSettings() })).StatusCode);
        // Both imported accounts are inserted without a password or an address.
        var ghost = await AddUserAsync("plexfriend", imported: true);
        var spare = await AddUserAsync("plexspare", imported: true);

        var list = await admin.GetFromJsonAsync<JsonElement>("/api/admin/imported-users");
        // Within this class only this test creates imported accounts, so the list holds exactly
        // these two.
        Assert.Equal(2, list.GetArrayLength());
        Assert.False(list[0].GetProperty("activated").GetBoolean());

        var mailTo = $"friend-{Guid.NewGuid():N}@example.test";
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/admin/imported-users/{ghost}/email", new { email = "bad" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/admin/imported-users/{ghost}/email", new { email = mailTo })).StatusCode);

        // Activation is asked for both accounts; the one without a mail address gets a per-user
        // no_email error, while the other one succeeds.
        var sent = await admin.PostAsJsonAsync("/api/admin/imported-users/activation", new { userIds = new[] { ghost, spare } });
        var results = await sent.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(results.EnumerateArray().Single(r => r.GetProperty("userId").GetGuid() == ghost).GetProperty("ok").GetBoolean(), results.ToString());
        Assert.Equal("no_email", results.EnumerateArray().Single(r => r.GetProperty("userId").GetGuid() == spare).GetProperty("error").GetString());
        var mail = await FoundationApp.MailForAsync(mailTo);
        // The activation token is taken from the /invite/ link in the mail after its soft line
        // breaks are removed.
        var token = System.Text.RegularExpressions.Regex.Match(mail.Replace("=\r\n", ""), @"/invite/([A-Za-z0-9_\-]+)").Groups[1].Value;

        // Claiming the account through the activation link keeps the same user.
        var friend = app.Client();
        Assert.Equal(HttpStatusCode.OK, (await friend.PostAsJsonAsync($"/api/invites/{token}/accept",
            new { username = "plexfriend", password = "friend password 1" })).StatusCode);
        // Claiming through the activation link keeps the imported user's id instead of creating a
        // new account.
        Assert.Equal(ghost, (await friend.GetFromJsonAsync<JsonElement>("/api/auth/me")).GetProperty("id").GetGuid());

        // The claimed account is refused with 400, while the unclaimed one is removed.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync($"/api/admin/imported-users/{ghost}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/imported-users/{spare}")).StatusCode);
        Assert.False(await app.DbAsync(db => db.Users.AnyAsync(u => u.Id == spare)));
    }

    [Fact]
    public async Task Group_limits_and_disabling_reach_the_members_session()
    {
        var admin = await app.Admin();
        // Two libraries are inserted directly; the group below sees only the first one.
        var (seen, hidden) = await app.DbAsync(async db =>
        {
            var a = new Library { Name = "Cartoons", Kind = LibraryKind.Movies };
            var b = new Library { Name = "Late night", Kind = LibraryKind.Movies };
            db.AddRange(a, b);
            await db.SaveChangesAsync();
            return (a.Id, b.Id);
        });
        var group = (await (await admin.PostAsJsonAsync("/api/admin/groups",
            new { name = "Little ones", allLibraries = false, libraries = new[] { seen }, maxProfiles = 1, liveTv = false }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        var member = await AddUserAsync("limited", [group]);

        var client = app.Client();
        // The member signs in with the password that AddUserAsync sets for every account that is
        // not imported.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/auth/login", new { username = "limited", password = "member password 1" })).StatusCode);
        // The library list is filtered by the member's group, so only the allowed library appears.
        var libraries = (await client.GetFromJsonAsync<JsonElement>("/api/libraries")).EnumerateArray().Select(l => l.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(seen, libraries);
        Assert.DoesNotContain(hidden, libraries);
        var me = await client.GetFromJsonAsync<JsonElement>("/api/auth/me");
        // The group's profile limit and live TV flag are reported on the member's own account.
        Assert.Equal((1, false), (me.GetProperty("maxProfiles").GetInt32(), me.GetProperty("liveTv").GetBoolean()));

        // Disabling the account ends its open session; the password then gets account_disabled.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PatchAsJsonAsync($"/api/admin/users/{member}", new { disabled = true })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/me")).StatusCode);
        var refused = await app.Client().PostAsJsonAsync("/api/auth/login", new { username = "limited", password = "member password 1" });
        // The refused login answers 403, unlike the 401 of the session that was ended.
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }

    /// <summary>
    /// Inserts a user and its main profile straight into the database. The normalised name is the
    /// name upper-cased with the invariant culture. Imported accounts get an import source and id
    /// but no password hash, so they can only be taken over through an activation link. Every other
    /// account gets the password "member password 1".
    /// </summary>
    private Task<Guid> AddUserAsync(string name, List<Guid>? groups = null, bool imported = false) => app.DbAsync(async db =>
    {
        var user = new User
        {
            Username = name, NormalizedUsername = name.ToUpperInvariant(), Role = UserRole.User, GroupIds = groups ?? [],
            ImportedFrom = imported ? "plex" : null, ImportedId = imported ? name : null,
        };
        if (!imported) user.PasswordHash = Marquee.Server.Auth.AuthHelpers.Hasher.HashPassword(user, "member password 1");
        db.Users.Add(user);
        db.Profiles.Add(Marquee.Server.Auth.AuthHelpers.NewMainProfile(user));
        await db.SaveChangesAsync();
        return user.Id;
    });
}
