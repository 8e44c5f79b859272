using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Requests;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Jobs.People;

/// <summary>A member's request: pending, the admins told, the quota, a title already here, a second wanter.</summary>
[Collection("app")]
public sealed class RequestMemberJobsTests(PeopleApp app) : IClassFixture<PeopleApp>
{
    [Fact]
    public async Task A_members_request_waits_tells_the_admins_and_keeps_the_quota()
    {
        var admin = await app.AdminAsync();
        var me = await admin.GetFromJsonAsync<JsonElement>("/api/auth/me");
        var adminId = me.GetProperty("id").GetGuid();
        var address = $"people-{Guid.NewGuid():N}@example.test";
        await Seed.DbAsync(app, async db => { (await db.Users.SingleAsync(u => u.Id == adminId)).Email = address; });
        await Seed.MailAsync(app);
        await Seed.SettingsAsync<ModuleSettings>(app, m => m.Requests = true);
        await Seed.SecretAsync(app, "metadata.tmdbKey", "test-key");
        await Seed.SettingsAsync<RequestSettings>(app, r => { r.MaxOpenPerUser = 1; r.MailAdmins = true; });
        await Seed.MovieAsync(app, "The Matrix Reloaded", tmdbId: 604);
        var (member, _) = await Seed.MemberAsync(app, admin);
        var since = DateTime.UtcNow;

        var asked = await member.PostAsJsonAsync("/api/requests", new { mediaType = "movie", tmdbId = 999001 });
        Assert.True(asked.IsSuccessStatusCode, await asked.Content.ReadAsStringAsync());
        var request = await asked.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Pending", request.GetProperty("status").GetString());
        var id = request.GetProperty("id").GetGuid();
        Assert.True(await Seed.DbAsync(app, db => db.Notifications.AnyAsync(n => n.ProfileId == adminId && n.Kind == "request_new")));
        Assert.Contains("De Stille Rivier", Assert.Single(await Seed.MailsToAsync(address, since)));

        var quota = await member.PostAsJsonAsync("/api/requests", new { mediaType = "movie", tmdbId = 27205 });
        Assert.Equal(HttpStatusCode.BadRequest, quota.StatusCode);
        Assert.Contains("quota_reached", await quota.Content.ReadAsStringAsync());
        var here = await admin.PostAsJsonAsync("/api/requests", new { mediaType = "movie", tmdbId = 604 });
        Assert.Contains("already_available", await here.Content.ReadAsStringAsync());

        // The admin wants it too; when the member withdraws, the request passes to the admin.
        var joined = await admin.PostAsJsonAsync("/api/requests", new { mediaType = "movie", tmdbId = 999001 });
        Assert.Equal(id, (await joined.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid());
        Assert.Equal(HttpStatusCode.NoContent, (await member.DeleteAsync($"/api/requests/{id}")).StatusCode);
        var row = await Seed.DbAsync(app, db => db.Requests.AsNoTracking().SingleAsync(r => r.Id == id));
        Assert.Equal((adminId, adminId, 0), (row.ProfileId, row.UserId, row.AlsoWantedBy.Count));
    }
}
