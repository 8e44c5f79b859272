/*
 * Exercises profiles, screen time and watchlists through the HTTP API of a shared running program,
 * checking responses and then the stored rows through Seed.DbAsync. NewKidAsync creates a kids
 * profile with avatar 2 and a maximum age of 9 and returns its id. A POST to a profile's switch
 * route sets a cookie on the admin client, so every later call on that client acts as the chosen
 * profile; the tests that switch end by switching back to the main profile. The lockout test runs
 * on its own AppFactory so its failed attempts do not use up the shared program's request limit.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Jobs.People;

/// <summary>Profiles, screen time and watchlists through the running program.</summary>
[Collection("app")]
public sealed class ProfileJobsTests(AppFactory app) : IClassFixture<AppFactory>
{
    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        // On failure the assertion message carries the numeric status and the response body.
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    private async Task<Guid> NewKidAsync(HttpClient admin, string name)
    {
        // The new profile's id is read from the response body.
        var kid = await Json(await admin.PostAsJsonAsync("/api/profiles", new { name, avatar = 2, isKids = true, maxAge = 9 }));
        return kid.GetProperty("id").GetGuid();
    }

    [Fact]
    public async Task Profiles_list_create_edit_pin_switch_delete()
    {
        var admin = await app.AdminAsync();
        var list = await Json(await admin.GetAsync("/api/profiles"));
        // The main profile is picked by its isMain flag, not its position, because other tests add
        // profiles to the same admin.
        var main = list.GetProperty("profiles").EnumerateArray().First(p => p.GetProperty("isMain").GetBoolean());
        Assert.True(main.GetProperty("isMain").GetBoolean());
        var mainId = main.GetProperty("id").GetGuid();

        var kidId = await NewKidAsync(admin, "Kid");
        // The name is sent with surrounding spaces and comes back trimmed.
        var edited = await Json(await admin.PutAsJsonAsync($"/api/profiles/{kidId}", new { name = " Kiddo ", avatar = 3, isKids = true, maxAge = 12 }));
        Assert.Equal("Kiddo", edited.GetProperty("name").GetString());
        var pin = await Json(await admin.PutAsJsonAsync($"/api/profiles/{kidId}/pin", new { pin = "1234" }));
        Assert.True(pin.GetProperty("locked").GetBoolean());
        // A PIN containing a letter is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/profiles/{kidId}/pin", new { pin = "12a" })).StatusCode);
        var row = await Seed.DbAsync(app, db => db.Profiles.AsNoTracking().SingleAsync(p => p.Id == kidId));
        // The row confirms the edit and the PIN: max age 12, avatar 3 and a stored PinHash.
        Assert.Equal((12, 3, true), (row.MaxAge!.Value, row.Avatar, row.PinHash is not null));

        // A wrong PIN gives 403 and no switch.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsJsonAsync($"/api/profiles/{kidId}/switch", new { pin = "9999" })).StatusCode);
        var switched = await admin.PostAsJsonAsync($"/api/profiles/{kidId}/switch", new { pin = "1234" });
        // The switch travels in a cookie kept by the client, so the /api/auth/me call below
        // reports the kid profile.
        Assert.Contains(switched.Headers, h => h.Key == "Set-Cookie");
        Assert.Equal(kidId, (await Json(switched)).GetProperty("profile").GetProperty("id").GetGuid());
        var me = await Json(await admin.GetAsync("/api/auth/me"));
        Assert.Equal(kidId, me.GetProperty("profile").GetProperty("id").GetGuid());
        // A kids profile may not manage profiles.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsJsonAsync("/api/profiles", new { name = "X", avatar = 0, isKids = false })).StatusCode);

        // The main profile has no PIN at this point, so a null pin is accepted; back on the main
        // profile, managing profiles is allowed again.
        await Json(await admin.PostAsJsonAsync($"/api/profiles/{mainId}/switch", new { pin = (string?)null }));
        Assert.Equal(mainId, (await Json(await admin.GetAsync("/api/auth/me"))).GetProperty("profile").GetProperty("id").GetGuid());
        // The main profile cannot be deleted, while the kid profile can, and its row is then gone.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.DeleteAsync($"/api/profiles/{mainId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/profiles/{kidId}")).StatusCode);
        Assert.False(await Seed.DbAsync(app, db => db.Profiles.AnyAsync(p => p.Id == kidId)));
    }

    [Fact]
    public async Task Switching_to_a_pin_profile_is_guarded_by_lockout_and_the_auth_limit()
    {
        // Its own program: this test spends the "auth" limit of 10 a minute. The class's program
        // starts first, as NOFLIX_DATA is read at start.
        _ = app.Services;
        // A second program with its own request limit, disposed at the end of the test.
        using var own = new AppFactory();
        _ = own.Services;
        // Own has already read NOFLIX_DATA at start, so setting it back to the shared program's
        // folder leaves own unchanged.
        Environment.SetEnvironmentVariable("NOFLIX_DATA", app.DataFolder);
        var admin = await own.AdminAsync();
        var kid = await Json(await admin.PostAsJsonAsync("/api/profiles", new { name = "Locked", avatar = 1, isKids = true, maxAge = 6 }));
        var kidId = kid.GetProperty("id").GetGuid();
        await Json(await admin.PutAsJsonAsync($"/api/profiles/{kidId}/pin", new { pin = "2468" }));

        // Five wrong PINs in a row are each refused with 403.
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsJsonAsync($"/api/profiles/{kidId}/switch", new { pin = "0000" })).StatusCode);
        // After those five failures the profile is locked, so even the right PIN gets 429 with a
        // too_many_attempts code.
        var locked = await admin.PostAsJsonAsync($"/api/profiles/{kidId}/switch", new { pin = "2468" });
        Assert.Equal(HttpStatusCode.TooManyRequests, locked.StatusCode);
        Assert.Contains("too_many_attempts", await locked.Content.ReadAsStringAsync());

        // With six switch calls already made, the limit of 10 a minute runs out within these five,
        // so the last call gets 429 while earlier ones, on profile ids that do not exist, get 404.
        var statuses = new List<HttpStatusCode>();
        for (var i = 0; i < 5; i++)
            statuses.Add((await admin.PostAsJsonAsync($"/api/profiles/{Guid.NewGuid()}/switch", new { pin = "2468" })).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, statuses.Last());
        Assert.Contains(HttpStatusCode.NotFound, statuses);
    }

    [Fact]
    public async Task Screen_time_form_extra_bedtime_and_childs_request()
    {
        var admin = await app.AdminAsync();
        var kidId = await NewKidAsync(admin, "Screen");
        var mainId = (await Json(await admin.GetAsync("/api/auth/me"))).GetProperty("profile").GetProperty("id").GetGuid();

        // A weekday limit of 2 minutes is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/profiles/{kidId}/screen-time",
            new { weekdayLimitMinutes = 2 })).StatusCode);
        // The bedtime window runs from 21:00 to 07:00, across midnight.
        var form = await Json(await admin.PutAsJsonAsync($"/api/profiles/{kidId}/screen-time",
            new { weekdayLimitMinutes = 60, weekendLimitMinutes = 90, bedtimeFrom = "21:00", bedtimeUntil = "07:00" }));
        Assert.Equal("21:00", form.GetProperty("settings").GetProperty("bedtimeFrom").GetString());
        // Once a limit is set, the returned status reports the profile as limited.
        Assert.True(form.GetProperty("status").GetProperty("limited").GetBoolean());
        var read = await Json(await admin.GetAsync($"/api/profiles/{kidId}/screen-time"));
        Assert.Equal(60, read.GetProperty("settings").GetProperty("weekdayLimitMinutes").GetInt32());

        // 30 extra minutes are accepted; a request for 45 is refused with 400.
        var extra = await Json(await admin.PostAsJsonAsync($"/api/profiles/{kidId}/screen-time/extra", new { minutes = 30 }));
        Assert.Equal(30, extra.GetProperty("status").GetProperty("extraMinutes").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/profiles/{kidId}/screen-time/extra", new { minutes = 45 })).StatusCode);
        // bedtime = true lifts tonight's bedtime instead of adding minutes, so the row gains a
        // BedtimeLiftedDate while ExtraMinutes stays 30.
        await Json(await admin.PostAsJsonAsync($"/api/profiles/{kidId}/screen-time/extra", new { bedtime = true }));
        var row = await Seed.DbAsync(app, db => db.Profiles.AsNoTracking().SingleAsync(p => p.Id == kidId));
        Assert.NotNull(row.BedtimeLiftedDate);
        Assert.Equal(30, row.ExtraMinutes);

        // The child asks for more; the parent's (main profile's) PIN approves it.
        await Json(await admin.PutAsJsonAsync($"/api/profiles/{mainId}/pin", new { pin = "4321" }));
        // The kid profile has no PIN, so an empty body switches to it.
        await Json(await admin.PostAsJsonAsync($"/api/profiles/{kidId}/switch", new { }));
        var status = await Json(await admin.GetAsync("/api/screen-time"));
        Assert.True(status.GetProperty("limited").GetBoolean());
        // A wrong parent PIN is refused; the right one adds 15 to the 30 already granted, giving
        // 45.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsJsonAsync("/api/screen-time/extra", new { minutes = 15, pin = "0000" })).StatusCode);
        var granted = await Json(await admin.PostAsJsonAsync("/api/screen-time/extra", new { minutes = 15, pin = "4321" }));
        Assert.Equal(45, granted.GetProperty("extraMinutes").GetInt32());

        // Past the limit plus extras (bedtime is lifted tonight), the child is blocked and playback refused.
        var movie = await Seed.MovieAsync(app, "Long Film");
        var me = await Json(await admin.GetAsync("/api/auth/me"));
        await Seed.DbAsync(app, db =>
        {
            // StartedAtUtc one minute ago puts the play in today's total.
            db.Plays.Add(new PlayRecord { UserId = me.GetProperty("id").GetGuid(), ProfileId = kidId, ItemId = movie.Id, ItemType = ItemType.Movie,
                Title = "Long Film", WatchedSeconds = 200 * 60, DurationSeconds = 300 * 60, StartedAtUtc = DateTime.UtcNow.AddMinutes(-1) });
            return Task.CompletedTask;
        });
        var blocked = await Json(await admin.GetAsync("/api/screen-time"));
        // The block reason is limit rather than bedtime, because bedtime was lifted for tonight.
        Assert.Equal(("limit", 0), (blocked.GetProperty("blocked").GetString(), blocked.GetProperty("remainingMinutes").GetInt32()));
        // Reporting playback progress while blocked is refused with 403 and a screen_time code.
        var play = await admin.PostAsJsonAsync("/api/progress", new { itemId = movie.Id, positionSeconds = 60.0, durationSeconds = 18000.0, state = "playing" });
        Assert.Equal(HttpStatusCode.Forbidden, play.StatusCode);
        Assert.Contains("screen_time", await play.Content.ReadAsStringAsync());
        // Back on the main profile with its PIN; the empty PIN then clears it, so other tests can
        // switch to main without one.
        await Json(await admin.PostAsJsonAsync($"/api/profiles/{mainId}/switch", new { pin = "4321" }));
        await Json(await admin.PutAsJsonAsync($"/api/profiles/{mainId}/pin", new { pin = "" }));
    }

    [Fact]
    public async Task Watchlists_lists_items_sharing_and_legacy_routes()
    {
        var admin = await app.AdminAsync();
        var movie = await Seed.MovieAsync(app, "Listed");
        var lists = await Json(await admin.GetAsync("/api/watchlists"));
        // The first list returned is the default one.
        Assert.True(lists.EnumerateArray().First().GetProperty("isDefault").GetBoolean());

        // A second list; items are added with PUT on the list's item route and read back as
        // objects carrying the item id.
        var later = (await Json(await admin.PostAsJsonAsync("/api/watchlists", new { name = "Later" }))).GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsync($"/api/watchlists/{later}/items/{movie.Id}", null)).StatusCode);
        var one = await Json(await admin.GetAsync($"/api/watchlists/{later}"));
        Assert.Equal(movie.Id, one.GetProperty("items").EnumerateArray().Single().GetProperty("id").GetGuid());
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/watchlists/{later}", new { name = "Soon" })).StatusCode);

        // Enabling sharing returns a token, and the shared route looks the list up by that token,
        // returning its new name and its one item.
        var token = (await Json(await admin.PostAsJsonAsync($"/api/watchlists/{later}/share", new { enabled = true }))).GetProperty("token").GetString();
        var shared = await Json(await admin.GetAsync($"/api/watchlists/shared/{token}"));
        Assert.Equal("Soon", shared.GetProperty("name").GetString());
        Assert.Single(shared.GetProperty("items").EnumerateArray());
        // The same shared route does not answer 200 for a client that is not signed in.
        Assert.NotEqual(HttpStatusCode.OK, (await app.Client().GetAsync($"/api/watchlists/shared/{token}")).StatusCode);

        // The older single-list routes work on the default list.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsync($"/api/watchlist/{movie.Id}", null)).StatusCode);
        var legacy = await Json(await admin.GetAsync("/api/watchlist"));
        Assert.Single(legacy.GetProperty("items").EnumerateArray());
        var legacyToken = (await Json(await admin.PostAsJsonAsync("/api/watchlist/share", new { enabled = true }))).GetProperty("token").GetString();
        Assert.True((await Json(await admin.GetAsync($"/api/watchlist/shared/{legacyToken}"))).GetProperty("isDefault").GetBoolean());
        // Removing the movie from the default list leaves Soon's copy, which is removed separately
        // below.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/watchlist/{movie.Id}")).StatusCode);
        Assert.Empty((await Json(await admin.GetAsync("/api/watchlist"))).GetProperty("items").EnumerateArray());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/watchlists/{later}/items/{movie.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/watchlists/{later}")).StatusCode);
        // Deleting the list removes its row from the database.
        Assert.False(await Seed.DbAsync(app, db => db.Watchlists.AnyAsync(l => l.Id == later)));
    }
}
