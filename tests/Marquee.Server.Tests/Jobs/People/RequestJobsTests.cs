/*
 * Tests title requests end to end against the shared program. ArrangeAsync turns the requests
 * module on or off, stores a metadata key and connections to two download services on local ports
 * 9113 and 9114 with their keys, and returns the admin client with its main profile and user ids.
 * PendingAsync writes a request row straight to the database, so admin actions can be tried on it
 * without going through the request endpoint, and RowAsync reads a row back without tracking. The
 * tests cover search and discover, asking and withdrawing, approve, decline and delete by the
 * admin, the settings form and connection test, marking an arrived title available, and a member's
 * request with its quota and shared interest.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Requests;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Jobs.People;

/// <summary>Title requests with the module on, the movie database and Radarr/Sonarr stand-ins.</summary>
[Collection("app")]
public sealed class RequestJobsTests(AppFactory app) : IClassFixture<AppFactory>
{
    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        // On failure the assertion message carries the numeric status and the response body.
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Admin client, requests on, TMDB key, Radarr/Sonarr stand-ins; returns the admin's main profile id.</summary>
    private async Task<(HttpClient admin, Guid profileId, Guid userId)> ArrangeAsync(bool module = true)
    {
        var admin = await app.AdminAsync();
        await Seed.SettingsAsync<ModuleSettings>(app, m => m.Requests = module);
        // The metadata key is stored as a secret, apart from the request settings.
        await Seed.SecretAsync(app, "metadata.tmdbKey", "test-key");
        await Seed.SettingsAsync<RequestSettings>(app, r =>
        {
            // The two connections differ by port, 9113 and 9114; the connection test below relies
            // on that to point the Sonarr test at the wrong service.
            r.Radarr = new ArrConnection { Url = "http://127.0.0.1:9113", QualityProfileId = 1, RootFolder = "/data/movies" };
            r.Sonarr = new ArrConnection { Url = "http://127.0.0.1:9114", QualityProfileId = 1, RootFolder = "/data/tv", LanguageProfileId = 1 };
        });
        await Seed.SecretAsync(app, RequestSettings.RadarrKeySecret, "test-key");
        await Seed.SecretAsync(app, RequestSettings.SonarrKeySecret, "test-key");
        var me = await Json(await admin.GetAsync("/api/auth/me"));
        // Both ids come from the same /api/auth/me response: the profile id from its profile
        // object, the user id from the top level.
        return (admin, me.GetProperty("profile").GetProperty("id").GetGuid(), me.GetProperty("id").GetGuid());
    }

    private async Task<Guid> PendingAsync(Guid userId, Guid profileId, int tmdbId, string title, string mediaType = "movie")
    {
        // No status is set, so the row keeps MediaRequest's default, which these tests handle as a
        // pending request.
        var r = new MediaRequest { UserId = userId, ProfileId = profileId, MediaType = mediaType, TmdbId = tmdbId, Title = title };
        await Seed.DbAsync(app, db => { db.Requests.Add(r); return Task.CompletedTask; });
        return r.Id;
    }

    /// <summary>
    /// Rows are read without tracking and looked up by id with SingleAsync, so a missing row
    /// throws.
    /// </summary>
    private Task<MediaRequest> RowAsync(Guid id) => Seed.DbAsync(app, db => db.Requests.AsNoTracking().SingleAsync(r => r.Id == id));

    [Fact]
    public async Task Search_and_discover_through_the_movie_database_only_with_the_module_on()
    {
        var (admin, _, _) = await ArrangeAsync(module: false);
        // With the module off, the search route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/requests/search?q=matrix")).StatusCode);
        await Seed.SettingsAsync<ModuleSettings>(app, m => m.Requests = true);

        var found = await Json(await admin.GetAsync("/api/requests/search?q=matrix"));
        Assert.Contains(found.EnumerateArray(), c => c.GetProperty("tmdbId").GetInt32() == 603);
        // Search without a query still returns a non-empty list.
        var trending = await Json(await admin.GetAsync("/api/requests/search"));
        Assert.NotEmpty(trending.EnumerateArray());
        var shelves = await Json(await admin.GetAsync("/api/requests/discover"));
        // Each discover shelf has an id, and the first id opens a page with items.
        var first = shelves.EnumerateArray().First().GetProperty("id").GetString();
        var page = await Json(await admin.GetAsync($"/api/requests/discover/{first}"));
        Assert.NotEmpty(page.GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task Ask_own_list_and_withdraw()
    {
        var (admin, profileId, userId) = await ArrangeAsync();
        // An admin's own request is approved at once and handed to Radarr / Sonarr.
        var movie = await Json(await admin.PostAsJsonAsync("/api/requests", new { mediaType = "movie", tmdbId = 603 }));
        Assert.Equal(("Approved", "radarr"), (movie.GetProperty("status").GetString(), movie.GetProperty("sentTo").GetString()));
        var show = await Json(await admin.PostAsJsonAsync("/api/requests", new { mediaType = "tv", tmdbId = 1396 }));
        Assert.Equal(("Approved", "sonarr"), (show.GetProperty("status").GetString(), show.GetProperty("sentTo").GetString()));
        // The stored show row gains a TvdbId and title from the lookup, plus an ExternalId from
        // the handover.
        var row = await RowAsync(show.GetProperty("id").GetGuid());
        Assert.Equal((81189, "Breaking Bad"), (row.TvdbId!.Value, row.Title));
        Assert.NotNull(row.ExternalId);

        // The own flag marks the caller's requests in the list.
        var mine = (await Json(await admin.GetAsync("/api/requests"))).EnumerateArray()
            .Where(r => r.GetProperty("own").GetBoolean()).Select(r => r.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(show.GetProperty("id").GetGuid(), mine);
        Assert.Contains(movie.GetProperty("id").GetGuid(), mine);

        var pending = await PendingAsync(userId, profileId, 604, "The Matrix Reloaded");
        // A pending request can be withdrawn: 204, and the row is gone.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/requests/{pending}")).StatusCode);
        Assert.False(await Seed.DbAsync(app, db => db.Requests.AnyAsync(r => r.Id == pending)));
        // An approved request cannot be withdrawn and gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.DeleteAsync($"/api/requests/{movie.GetProperty("id").GetGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Admin_lists_approves_declines_and_deletes()
    {
        var (admin, profileId, userId) = await ArrangeAsync();
        var approve = await PendingAsync(userId, profileId, 27205, "Inception");
        var decline = await PendingAsync(userId, profileId, 604, "The Matrix Reloaded");

        var open = await Json(await admin.GetAsync("/api/admin/requests?status=open"));
        // At least two, because open requests from other tests may remain in the shared database.
        Assert.True(open.GetProperty("attention").GetInt32() >= 2);
        Assert.Contains(open.GetProperty("items").EnumerateArray(), r => r.GetProperty("id").GetGuid() == approve);

        var approved = await Json(await admin.PostAsJsonAsync($"/api/admin/requests/{approve}/approve", new { note = "ok" }));
        Assert.Equal("Approved", approved.GetProperty("status").GetString());
        var row = await RowAsync(approve);
        // The approved row records SentTo radarr, ExternalId 7 and the note sent with the
        // approval.
        Assert.Equal(("radarr", 7, "ok"), (row.SentTo, row.ExternalId!.Value, row.AdminNote));

        // A title Radarr does not know fails the handover and stays open.
        var unknown = await PendingAsync(userId, profileId, 604, "The Matrix Reloaded");
        Assert.Equal("Failed", (await Json(await admin.PostAsJsonAsync($"/api/admin/requests/{unknown}/approve", new { note = "" }))).GetProperty("status").GetString());
        var failedRow = await RowAsync(unknown);
        // Error holds a message and SentTo stays null, so the request is not counted as handed
        // over.
        Assert.False(string.IsNullOrEmpty(failedRow.Error));
        Assert.Null(failedRow.SentTo);
        Assert.Contains((await Json(await admin.GetAsync("/api/admin/requests?status=open"))).GetProperty("items").EnumerateArray(),
            r => r.GetProperty("id").GetGuid() == unknown);
        // Deleted so the failed request does not stay in the shared database.
        await admin.DeleteAsync($"/api/admin/requests/{unknown}");

        var declined = await Json(await admin.PostAsJsonAsync($"/api/admin/requests/{decline}/decline", new { note = "no" }));
        Assert.Equal("Declined", declined.GetProperty("status").GetString());
        Assert.Equal(RequestStatus.Declined, (await RowAsync(decline)).Status);
        // Declining leaves a request_declined notification for the requesting profile.
        Assert.True(await Seed.DbAsync(app, db => db.Notifications.AnyAsync(n => n.ProfileId == profileId && n.Kind == "request_declined")));

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/admin/requests/{decline}")).StatusCode);
        Assert.False(await Seed.DbAsync(app, db => db.Requests.AnyAsync(r => r.Id == decline)));
    }

    [Fact]
    public async Task Settings_and_connection_test()
    {
        var (admin, _, _) = await ArrangeAsync();
        var put = await admin.PutAsJsonAsync("/api/admin/settings/requests", new
        {
            settings = new { maxOpenPerUser = 3, radarr = new { url = "127.0.0.1:9113", qualityProfileId = 4, rootFolder = " /data/movies " },
                sonarr = new { url = "http://127.0.0.1:9114" } },
            radarrKey = "test-key", sonarrKey = "test-key",
        });
        Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
        var got = await Json(await admin.GetAsync("/api/admin/settings/requests"));
        var radarr = got.GetProperty("settings").GetProperty("radarr");
        Assert.Equal(("http://127.0.0.1:9113", "/data/movies"), (radarr.GetProperty("url").GetString(), radarr.GetProperty("rootFolder").GetString()));
        // hasRadarrKey reports that a key is stored.
        Assert.True(got.GetProperty("hasRadarrKey").GetBoolean());
        Assert.Equal(3, got.GetProperty("settings").GetProperty("maxOpenPerUser").GetInt32());

        // Testing radarr with the saved settings returns ok, the service's version string and its
        // root folders.
        var test = await Json(await admin.PostAsJsonAsync("/api/admin/settings/requests/test", new { service = "radarr" }));
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        Assert.Equal("5.8.3.8933", test.GetProperty("version").GetString());
        Assert.Contains(test.GetProperty("folders").EnumerateArray(), f => f.ToString().Contains("/data/movies"));
        var sonarr = await Json(await admin.PostAsJsonAsync("/api/admin/settings/requests/test", new { service = "sonarr" }));
        Assert.True(sonarr.GetProperty("ok").GetBoolean(), sonarr.ToString());
        // The url and key in the body are used instead of the saved ones: pointing the sonarr test
        // at port 9113 fails, although the saved sonarr settings passed just above.
        var wrong = await Json(await admin.PostAsJsonAsync("/api/admin/settings/requests/test",
            new { service = "sonarr", url = "http://127.0.0.1:9113", apiKey = "test-key" }));
        Assert.False(wrong.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task A_request_that_arrives_is_marked_available_and_mailed()
    {
        var (admin, profileId, userId) = await ArrangeAsync();
        var address = $"people-{Guid.NewGuid():N}@example.test";
        // A fresh address so the availability mail can be picked out alone.
        await Seed.DbAsync(app, async db => { (await db.Users.SingleAsync(u => u.Id == userId)).Email = address; });
        await Seed.MailAsync(app);
        var since = DateTime.UtcNow;
        var id = await PendingAsync(userId, profileId, 605, "The Matrix Revolutions");
        // A movie with the same tmdb id, 605, arrives after the request was made.
        var movie = await Seed.MovieAsync(app, "The Matrix Revolutions", tmdbId: 605);

        // After the admin list is fetched, the row is Available and linked to the new movie's id,
        // and exactly one mail mentioning the title went to the requester.
        await Json(await admin.GetAsync("/api/admin/requests"));
        var row = await RowAsync(id);
        Assert.Equal((RequestStatus.Available, movie.Id), (row.Status, row.ItemId!.Value));
        var mail = Assert.Single(await Seed.MailsToAsync(address, since));
        Assert.Contains("Matrix Revolutions", mail);
    }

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
        // A quota of one open request per user, and mail to admins for new requests.
        await Seed.SettingsAsync<RequestSettings>(app, r => { r.MaxOpenPerUser = 1; r.MailAdmins = true; });
        // A title with tmdb id 999002 is already in the library, for the already_available check
        // below.
        await Seed.MovieAsync(app, "De Stille Rivier", tmdbId: 999002);
        var (member, _) = await Seed.MemberAsync(app, admin);
        var since = DateTime.UtcNow;

        // 999001 is not in the library; the member's request stays Pending, notifies the admin and
        // sends one mail to the admin's address.
        var asked = await member.PostAsJsonAsync("/api/requests", new { mediaType = "movie", tmdbId = 999001 });
        Assert.True(asked.IsSuccessStatusCode, await asked.Content.ReadAsStringAsync());
        var request = await asked.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Pending", request.GetProperty("status").GetString());
        var id = request.GetProperty("id").GetGuid();
        Assert.True(await Seed.DbAsync(app, db => db.Notifications.AnyAsync(n => n.ProfileId == adminId && n.Kind == "request_new")));
        Assert.Contains("De Stille Rivier", Assert.Single(await Seed.MailsToAsync(address, since)));

        // A second open request exceeds the quota of 1 and is refused with 400 and quota_reached.
        var quota = await member.PostAsJsonAsync("/api/requests", new { mediaType = "movie", tmdbId = 27205 });
        Assert.Equal(HttpStatusCode.BadRequest, quota.StatusCode);
        Assert.Contains("quota_reached", await quota.Content.ReadAsStringAsync());
        // Asking for a title already in the library gets already_available.
        var here = await admin.PostAsJsonAsync("/api/requests", new { mediaType = "movie", tmdbId = 999002 });
        Assert.Contains("already_available", await here.Content.ReadAsStringAsync());

        // The admin wants it too; when the member withdraws, the request passes to the admin.
        var joined = await admin.PostAsJsonAsync("/api/requests", new { mediaType = "movie", tmdbId = 999001 });
        // The admin's request for the same title joins the existing request, so the same id comes
        // back.
        Assert.Equal(id, (await joined.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid());
        Assert.Equal(HttpStatusCode.NoContent, (await member.DeleteAsync($"/api/requests/{id}")).StatusCode);
        var row = await Seed.DbAsync(app, db => db.Requests.AsNoTracking().SingleAsync(r => r.Id == id));
        // After the member withdraws, the row remains with the admin as both ProfileId and UserId,
        // and AlsoWantedBy is empty.
        Assert.Equal((adminId, adminId, 0), (row.ProfileId, row.UserId, row.AlsoWantedBy.Count));
    }
}
