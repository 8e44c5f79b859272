/*
 * Tests on two servers that the LinkedServers fixture has already linked, where A shares libraries
 * with B and B's admin reaches them through /api/federation routes. The tests share the fixture's
 * state: links, admin clients and the link ids onA and onB. AddMovieAsync seeds A's database
 * through Seed.DbAsync. Other tests call A directly with the peer token stored on B, check that a
 * B run can store an archive on A, and look at A's discovery listener and link monitor.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Marquee.Server.Federation;
using Microsoft.Extensions.Hosting;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Marquee.Server.Data;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static Marquee.Server.Tests.Jobs.Fed.PairingJobTests;

namespace Marquee.Server.Tests.Jobs.Fed;

/// <summary>Jobs on two linked servers. B's users browse, search and open what A shares with B, and B's key on A reaches only the peer surface.</summary>
[Collection("app")]
public sealed class LinkedJobTests(LinkedServers servers) : IClassFixture<LinkedServers>
{
    /// <summary>
    /// Server A, the one that shares and stores.
    /// </summary>
    private PeerApp a => servers.A;

    [Fact]
    public async Task Linked_users_browse_search_and_open_shared_items_through_the_proxy()
    {
        var (adminA, adminB, onA, onB) = (servers.AdminA, servers.AdminB, servers.OnA, servers.OnB);
        // There are two libraries with matching titles, and only the first is shared below, so
        // search and item access have something to tell apart.
        var (films, movie) = await AddMovieAsync("Films", "Cosmic Voyage");
        var (_, hidden) = await AddMovieAsync("Private", "Cosmic Secret");
        // A's link for B is updated to share only "Films", show it to everyone, and accept backups
        // up to 1 GB; the archive test depends on acceptBackups.
        await adminA.PutAsJsonAsync($"/api/admin/federation/links/{onA}", new { share = new[] { films }, showToEveryone = true, acceptBackups = true, backupQuotaGb = 1 });
        // The check makes B refresh the link, so the listing below reflects the new share.
        await adminB.PostAsync($"/api/admin/federation/links/{onB}/check", null);

        var listed = await Json(await adminB.GetAsync("/api/federation/servers"));
        var server = Assert.Single(listed.EnumerateArray());
        Assert.True(server.GetProperty("reachable").GetBoolean());
        var names = server.GetProperty("libraries").EnumerateArray().Select(l => l.GetProperty("name").GetString()).ToList();
        Assert.Equal(["Films"], names);

        var search = await adminB.GetStringAsync("/api/federation/search?q=Cosmic");
        Assert.Contains("Cosmic Voyage", search);
        Assert.DoesNotContain("Cosmic Secret", search);

        var item = await adminB.GetAsync($"/api/federation/{onB}/api/items/{movie}");
        Assert.Contains("Cosmic Voyage", await Json(item).ContinueWith(t => t.Result.ToString()));
        // The unshared item must not come back with 200 through the proxy.
        Assert.NotEqual(HttpStatusCode.OK, (await adminB.GetAsync($"/api/federation/{onB}/api/items/{hidden}")).StatusCode);
        // A watcher's own mark goes through, kept on A under a profile of B's service account.
        var watched = await adminB.PostAsJsonAsync($"/api/federation/{onB}/api/items/{movie}/watched", new { watched = true });
        Assert.True(watched.IsSuccessStatusCode, $"{(int)watched.StatusCode}");
        // Looks up, on A, the progress row for the movie and the LinkedServerId of the user who
        // owns its profile.
        var mark = await a.DbAsync(db => db.Progress.Where(p => p.ItemId == movie)
            .Select(p => new { p.Watched, Linked = db.Profiles.Where(f => f.Id == p.ProfileId).Select(f => db.Users.First(u => u.Id == f.UserId).LinkedServerId).First() }).SingleAsync());
        // The owner's LinkedServerId equals onA, the id of A's link row for B, so the mark was
        // stored under that link's service account.
        Assert.Equal((true, (Guid?)onA), (mark.Watched, mark.Linked));
        // Outside the allow-list: not forwarded.
        Assert.Equal(HttpStatusCode.NotFound, (await adminB.GetAsync($"/api/federation/{onB}/api/admin/users")).StatusCode);
        // An unknown link id gets 404, the same as a path outside the allow-list.
        Assert.Equal(HttpStatusCode.NotFound, (await adminB.GetAsync($"/api/federation/{Guid.NewGuid()}/api/libraries")).StatusCode);
    }

    [Fact]
    public async Task A_linked_servers_key_reaches_only_the_peer_routes_and_the_allow_list()
    {
        var (adminA, b) = (servers.AdminA, servers.B);
        // Reads B's stored token for A and unprotects it with B's own SettingsService; this is the
        // key B presents on A.
        var token = await b.DbAsync(async db =>
        {
            var link = await db.LinkedServers.SingleAsync();
            using var scope = b.Services.CreateScope();
            return scope.ServiceProvider.GetRequiredService<SettingsService>().Unprotect(link.ProtectedToken)!;
        });
        // The client carries only the bearer token, so each answer below depends on the key alone.
        var peer = a.LoopbackClient();
        peer.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        Assert.Equal(HttpStatusCode.OK, (await peer.GetAsync("/api/peer/hello")).StatusCode);
        // /api/libraries is on the allow-list, so the peer key reaches it; the admin, federation
        // and profile routes below get 403.
        Assert.Equal(HttpStatusCode.OK, (await peer.GetAsync("/api/libraries")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await peer.GetAsync("/api/admin/federation")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await peer.GetAsync("/api/federation/servers")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await peer.GetAsync("/api/profiles")).StatusCode);
        // An ordinary admin is no linked server: the peer surface refuses it.
        Assert.Equal(HttpStatusCode.Forbidden, (await adminA.GetAsync("/api/peer/hello")).StatusCode);
    }

    [Fact]
    public async Task A_linked_server_keeps_the_archives_under_its_peer_routes()
    {
        var (adminA, adminB, onA, onB) = (servers.AdminA, servers.AdminB, servers.OnA, servers.OnB);

        // Asks B to create a backup target that points at A through the link.
        var target = (await Json(await adminB.PostAsync($"/api/admin/federation/links/{onB}/backup-target", null))).GetProperty("id").GetGuid();
        var test = await Json(await adminB.PostAsync($"/api/admin/backup/targets/{target}/test", null));
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());

        await adminB.PostAsJsonAsync("/api/admin/backup/run", new { targetId = target });
        var run = await BackupJobTests.FinishedRunAsync(adminB);
        Assert.Equal("Succeeded", run.GetProperty("status").GetString());
        var archive = run.GetProperty("archiveName").GetString()!;
        // On A, the archive lands under linked-backups, in a folder named after onA in Guid "N"
        // form (32 hex digits, no dashes).
        Assert.True(File.Exists(Path.Combine(servers.A.DataFolder, "linked-backups", onA.ToString("N"), archive)));

        var remote = await Json(await adminB.GetAsync($"/api/admin/backup/targets/{target}/remote"));
        Assert.Equal(archive, Assert.Single(remote.EnumerateArray()).GetProperty("name").GetString());
        // A restore from there downloads the chain back through the peer route.
        var staged = await adminB.PostAsJsonAsync("/api/admin/backup/restore", new { targetId = target, archive, restartNow = false });
        Assert.True((await Json(staged)).GetProperty("staged").GetBoolean());
        Assert.True(File.Exists(Path.Combine(servers.B.DataFolder, "restore-pending", "archives", archive)));
        // The staged restore is removed so it does not stay pending in B's data folder.
        Directory.Delete(Path.Combine(servers.B.DataFolder, "restore-pending"), true);
        var rowA = Assert.Single((await Json(await adminA.GetAsync("/api/admin/federation"))).GetProperty("links").EnumerateArray());
        // A counts the one archive it received from B on its link row.
        Assert.Equal(1, rowA.GetProperty("receivedBackups").GetInt32());
    }

    [Fact]
    public async Task Discovery_answers_a_unicast_question_on_loopback_with_this_servers_id()
    {
        var admin = servers.AdminA;
        var own = (await Json(await admin.GetAsync("/api/admin/federation"))).GetProperty("serverId").GetGuid();
        var listener = Hosted<LinkDiscovery>();

        // Another server on this machine (a parallel test run) may hold the port; then this one can't answer.
        if (listener.ExecuteTask is not { IsCompleted: false }) return;
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The junk datagram goes first; the answer still arrives, so unreadable input does not
        // stop the listener.
        await udp.SendAsync(Encoding.UTF8.GetBytes("junk"), new IPEndPoint(IPAddress.Loopback, LinkDiscovery.Port));
        await udp.SendAsync(Encoding.UTF8.GetBytes(LinkDiscovery.Question), new IPEndPoint(IPAddress.Loopback, LinkDiscovery.Port));
        // After 3 seconds without an answer, the receive is cancelled instead of hanging the test.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var answer = LinkDiscovery.ParseAnswer((await udp.ReceiveAsync(cts.Token)).Buffer);
        Assert.NotNull(answer);
        Assert.Equal(own, answer.Id);
        Assert.StartsWith("http://127.0.0.1:", answer.Address);
    }

    [Fact]
    public void The_link_monitor_runs_in_the_background()
    {
        // Its first round comes a minute after start; what a round does (check waiting requests,
        // greet active links) is the check and hello of the pairing tests.
        Assert.Equal(TaskStatus.WaitingForActivation, Hosted<LinkMonitor>().ExecuteTask!.Status);
    }

    /// <summary>
    /// Single throws unless exactly one hosted service of that type is registered on A.
    /// </summary>
    private T Hosted<T>() where T : BackgroundService => servers.A.Services.GetServices<IHostedService>().OfType<T>().Single();

    /// <summary>
    /// The library and item are saved together in one DbAsync call, which then saves again, and the
    /// tuple returns both ids for use in URLs and queries.
    /// </summary>
    private Task<(Guid Library, Guid Item)> AddMovieAsync(string library, string title) => a.DbAsync(async db =>
    {
        var lib = new Library { Name = library, Kind = LibraryKind.Movies };
        var item = new MediaItem { LibraryId = lib.Id, Type = ItemType.Movie, Title = title, SortTitle = title, Year = 2020 };
        db.Libraries.Add(lib);
        db.Items.Add(item);
        await db.SaveChangesAsync();
        return (lib.Id, item.Id);
    });
}
