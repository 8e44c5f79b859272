using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Marquee.Server.Data;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static Marquee.Server.Tests.Jobs.Fed.PairingJobTests;

namespace Marquee.Server.Tests.Jobs.Fed;

/// <summary>B's users browse, search and open what A shares with B, and B's key on A reaches only the peer surface.</summary>
[Collection("app")]
public sealed class BrowseJobTests : IDisposable
{
    private readonly PeerApp a = new("browse-a");
    private readonly PeerApp b = new("browse-b");

    public void Dispose() { b.Dispose(); a.Dispose(); }

    [Fact]
    public async Task Linked_users_browse_search_and_open_shared_items_through_the_proxy()
    {
        var adminA = await a.AdminAsync();
        var adminB = await b.AdminAsync();
        var (films, movie) = await AddMovieAsync("Films", "Cosmic Voyage");
        var (_, hidden) = await AddMovieAsync("Private", "Cosmic Secret");
        var (onA, onB) = await Pair.LinkAsync(a, adminA, b, adminB, acceptBackups: false);
        await adminA.PutAsJsonAsync($"/api/admin/federation/links/{onA}", new { share = new[] { films }, showToEveryone = true, backupQuotaGb = 1 });
        await adminB.PostAsync($"/api/admin/federation/links/{onB}/check", null);

        var servers = await Json(await adminB.GetAsync("/api/federation/servers"));
        var server = Assert.Single(servers.EnumerateArray());
        Assert.True(server.GetProperty("reachable").GetBoolean());
        var names = server.GetProperty("libraries").EnumerateArray().Select(l => l.GetProperty("name").GetString()).ToList();
        Assert.Equal(["Films"], names);

        var search = await adminB.GetStringAsync("/api/federation/search?q=Cosmic");
        Assert.Contains("Cosmic Voyage", search);
        Assert.DoesNotContain("Cosmic Secret", search);

        var item = await adminB.GetAsync($"/api/federation/{onB}/api/items/{movie}");
        Assert.Contains("Cosmic Voyage", await Json(item).ContinueWith(t => t.Result.ToString()));
        Assert.NotEqual(HttpStatusCode.OK, (await adminB.GetAsync($"/api/federation/{onB}/api/items/{hidden}")).StatusCode);
        // A watcher's own mark goes through, kept on A under a profile of B's service account.
        var watched = await adminB.PostAsJsonAsync($"/api/federation/{onB}/api/items/{movie}/watched", new { watched = true });
        Assert.True(watched.IsSuccessStatusCode, $"{(int)watched.StatusCode}");
        var mark = await a.DbAsync(db => db.Progress.Where(p => p.ItemId == movie)
            .Select(p => new { p.Watched, Linked = db.Profiles.Where(f => f.Id == p.ProfileId).Select(f => db.Users.First(u => u.Id == f.UserId).LinkedServerId).First() }).SingleAsync());
        Assert.Equal((true, (Guid?)onA), (mark.Watched, mark.Linked));
        // Outside the allow-list: not forwarded.
        Assert.Equal(HttpStatusCode.NotFound, (await adminB.GetAsync($"/api/federation/{onB}/api/admin/users")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await adminB.GetAsync($"/api/federation/{Guid.NewGuid()}/api/libraries")).StatusCode);
    }

    [Fact]
    public async Task A_linked_servers_key_reaches_only_the_peer_routes_and_the_allow_list()
    {
        var adminA = await a.AdminAsync();
        var adminB = await b.AdminAsync();
        await Pair.LinkAsync(a, adminA, b, adminB);
        var token = await b.DbAsync(async db =>
        {
            var link = await db.LinkedServers.SingleAsync();
            using var scope = b.Services.CreateScope();
            return scope.ServiceProvider.GetRequiredService<SettingsService>().Unprotect(link.ProtectedToken)!;
        });
        var peer = a.LoopbackClient();
        peer.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        Assert.Equal(HttpStatusCode.OK, (await peer.GetAsync("/api/peer/hello")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await peer.GetAsync("/api/libraries")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await peer.GetAsync("/api/admin/federation")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await peer.GetAsync("/api/federation/servers")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await peer.GetAsync("/api/profiles")).StatusCode);
        // An ordinary admin is no linked server: the peer surface refuses it.
        Assert.Equal(HttpStatusCode.Forbidden, (await adminA.GetAsync("/api/peer/hello")).StatusCode);
    }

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
