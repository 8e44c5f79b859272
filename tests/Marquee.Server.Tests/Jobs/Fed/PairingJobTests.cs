/*
 * Drives two in-process servers, A and B, from one shared fixture through their admin HTTP APIs,
 * then reads both databases to confirm what each side stored. The first test pairs them with an
 * invite key, edits what A shares, checks from B and unlinks from B. The second pairs them by
 * request and approval and unlinks from A. Both tests reuse the same two servers and assert a
 * single link row, so each ends by deleting its link. Each also sets the acceptRequests switch it
 * depends on rather than relying on what the other left behind.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Fed;

/// <summary>Two servers pair through the admin API: with an invite code, and without one after approval.</summary>
[Collection("app")]
public sealed class PairingJobTests(TwoServers servers) : IClassFixture<TwoServers>
{
    private PeerApp a => servers.A;
    private PeerApp b => servers.B;

    [Fact]
    public async Task Invite_code_links_both_sides_shares_are_edited_and_unlink_tells_the_other()
    {
        var (adminA, adminB) = (servers.AdminA, servers.AdminB);
        // A's public address is saved first so that the invite below reports it as ownUrl; the
        // settings service comes from a scope that is disposed once the value is saved.
        using (var scope = a.Services.CreateScope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
            var general = await settings.GetAsync<GeneralSettings>();
            general.PublicUrl = a.Url;
            await settings.SaveAsync(general);
        }
        var invite = await Json(await adminA.PostAsync("/api/admin/federation/invites", null));
        var code = invite.GetProperty("code").GetString()!;
        Assert.Equal(a.Url, invite.GetProperty("ownUrl").GetString());

        // The key alone carries A's address and the code (the helper's LinkAsync sends both separately).
        var res = await adminB.PostAsJsonAsync("/api/admin/federation/links",
            new { address = invite.GetProperty("key").GetString(), code = "", share = Array.Empty<Guid>(), acceptBackups = true, ownUrl = b.Url });
        // Json asserts a 200 answer, so a refused link fails here with the response body in the
        // assertion message.
        var linked = await Json(res);
        Assert.Equal("Active", linked.GetProperty("state").GetString());
        var linkOnB = linked.GetProperty("id").GetGuid();

        // Both overviews list the other side as active; the code was spent.
        var overviewA = await Json(await adminA.GetAsync("/api/admin/federation"));
        var rowA = Assert.Single(overviewA.GetProperty("links").EnumerateArray());
        Assert.Equal(("Active", b.Url), (rowA.GetProperty("state").GetString(), rowA.GetProperty("url").GetString()));
        var overviewB = await Json(await adminB.GetAsync("/api/admin/federation"));
        // B stored A's server id as the remote id, which ties B's row to A itself rather than only
        // to A's address.
        Assert.Equal(overviewA.GetProperty("serverId").GetGuid(), await b.DbAsync(db => db.LinkedServers.Select(l => l.RemoteServerId).SingleAsync()));
        Assert.Equal("Active", Assert.Single(overviewB.GetProperty("links").EnumerateArray()).GetProperty("state").GetString());
        // Sending the same code a second time gets 400, so one invite code yields one link only.
        var again = await adminB.PostAsJsonAsync("/api/admin/federation/links", new { address = a.Url, code, acceptBackups = false, ownUrl = b.Url });
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);

        // Edit what A shares with B: unknown library ids are dropped, the quota is clamped.
        var library = await a.DbAsync(async db => { var l = new Library { Name = "Films", Kind = LibraryKind.Movies }; db.Libraries.Add(l); await db.SaveChangesAsync(); return l.Id; });
        var linkOnA = rowA.GetProperty("id").GetGuid();
        // A quota of 0 is asked for and 1 is stored (checked below), and only the existing library
        // id survives in SharedLibraryIds.
        var put = await adminA.PutAsJsonAsync($"/api/admin/federation/links/{linkOnA}",
            new { share = new[] { library, Guid.NewGuid() }, showToEveryone = true, acceptBackups = false, backupQuotaGb = 0 });
        Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
        var stored = await a.DbAsync(db => db.LinkedServers.SingleAsync());
        Assert.Equal([library], stored.SharedLibraryIds);
        Assert.Equal((true, false, 1), (stored.ShowToEveryone, stored.AcceptBackups, stored.BackupQuotaGb));

        // B's check greets A and learns what A offers now.
        var check = await Json(await adminB.PostAsync($"/api/admin/federation/links/{linkOnB}/check", null));
        // The check reports no lastError, and B now records one remote library and no backup
        // acceptance, which matches A's edit above.
        Assert.Equal(("Active", null), (check.GetProperty("state").GetString(), check.GetProperty("lastError").GetString()));
        Assert.Equal((1, false), await b.DbAsync(async db => { var l = await db.LinkedServers.SingleAsync(); return (l.RemoteLibraryCount, l.RemoteAcceptsBackups); }));

        // Settings: closing to codeless requests is kept.
        Assert.Equal(HttpStatusCode.NoContent, (await adminA.PutAsJsonAsync("/api/admin/federation/settings", new { acceptRequests = false })).StatusCode);
        // Re-reading the overview proves the switch was stored, not just answered with 204.
        Assert.False((await Json(await adminA.GetAsync("/api/admin/federation"))).GetProperty("acceptRequests").GetBoolean());

        // Unlinking on B removes the row and the service account on both sides.
        Assert.Equal(HttpStatusCode.NoContent, (await adminB.DeleteAsync($"/api/admin/federation/links/{linkOnB}")).StatusCode);
        // Users with a LinkedServerId are the per-link service accounts; zero on A as well as on B
        // shows that B's delete reached A.
        Assert.Equal((0, 0), await b.DbAsync(async db => (await db.LinkedServers.CountAsync(), await db.Users.CountAsync(u => u.LinkedServerId != null))));
        Assert.Equal((0, 0), await a.DbAsync(async db => (await db.LinkedServers.CountAsync(), await db.Users.CountAsync(u => u.LinkedServerId != null))));
    }

    [Fact]
    public async Task A_request_without_code_waits_until_the_other_admin_approves_and_nudges()
    {
        var (adminA, adminB) = (servers.AdminA, servers.AdminB);
        // This test closes requests itself first, whatever state the other test left behind.
        await adminA.PutAsJsonAsync("/api/admin/federation/settings", new { acceptRequests = false });
        var closed = await adminB.PostAsJsonAsync("/api/admin/federation/links", new { address = a.Url, code = "", acceptBackups = false, ownUrl = b.Url });
        // Json is told to expect 400 here, and the error field names why the request was refused.
        Assert.Equal("requests_closed", (await Json(closed, HttpStatusCode.BadRequest)).GetProperty("error").GetString());

        await adminA.PutAsJsonAsync("/api/admin/federation/settings", new { acceptRequests = true });
        var waiting = await Json(await adminB.PostAsJsonAsync("/api/admin/federation/links", new { address = a.Url, code = "", acceptBackups = false, ownUrl = b.Url }));
        Assert.Equal("WaitingForThem", waiting.GetProperty("state").GetString());
        var verify = waiting.GetProperty("verifyCode").GetString();
        var linkOnB = waiting.GetProperty("id").GetGuid();

        var rowA = Assert.Single((await Json(await adminA.GetAsync("/api/admin/federation"))).GetProperty("links").EnumerateArray());
        // A's row carries the same verify code that B received, so the two admins can match the
        // request before it is approved.
        Assert.Equal(("WaitingForUs", verify), (rowA.GetProperty("state").GetString(), rowA.GetProperty("verifyCode").GetString()));
        // A check before approval leaves B waiting; the check alone cannot activate the link.
        var check = await Json(await adminB.PostAsync($"/api/admin/federation/links/{linkOnB}/check", null));
        Assert.Equal("WaitingForThem", check.GetProperty("state").GetString());

        // The anonymous status answer refuses a stranger's token.
        var stranger = await Json(await a.Client().PostAsJsonAsync("/api/federation/handshake/status", new { serverId = Guid.NewGuid(), token = "nfd_x" }));
        Assert.Equal("Rejected", stranger.GetProperty("status").GetString());

        // Approval nudges B, which checks in the background and turns active.
        var approve = await adminA.PostAsJsonAsync($"/api/admin/federation/links/{rowA.GetProperty("id").GetGuid()}/approve", new { share = Array.Empty<Guid>(), acceptBackups = true });
        Assert.Equal(HttpStatusCode.NoContent, approve.StatusCode);
        // B turns active in the background, so its database is polled every 100 ms for at most 50
        // rounds, about 5 seconds, and polling stops as soon as it reads Active.
        var state = LinkState.WaitingForThem;
        for (var i = 0; i < 50 && state != LinkState.Active; i++)
        {
            await Task.Delay(100);
            state = await b.DbAsync(db => db.LinkedServers.Select(l => l.State).SingleAsync());
        }
        Assert.Equal(LinkState.Active, state);
        Assert.Equal("Active", (await Json(await adminB.PostAsync($"/api/admin/federation/links/{linkOnB}/check", null))).GetProperty("state").GetString());
        Assert.True(await a.DbAsync(async db => (await db.LinkedServers.SingleAsync()).State == LinkState.Active));

        // Unlinking from A's side tells B as well.
        Assert.Equal(HttpStatusCode.NoContent, (await adminA.DeleteAsync($"/api/admin/federation/links/{rowA.GetProperty("id").GetGuid()}")).StatusCode);
        // Only B is checked: A's delete answered 204, and a zero row count on B shows that B was
        // told.
        Assert.Equal(0, await b.DbAsync(db => db.LinkedServers.CountAsync()));
    }

    /// <summary>
    /// The body is read before the assertion so that a wrong status fails with both the code and
    /// the text; Clone gives an element that no longer depends on the parsed JsonDocument.
    /// </summary>
    internal static async Task<JsonElement> Json(HttpResponseMessage res, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var body = await res.Content.ReadAsStringAsync();
        Assert.True(res.StatusCode == expected, $"{(int)res.StatusCode}: {body}");
        return JsonDocument.Parse(body).RootElement.Clone();
    }
}
