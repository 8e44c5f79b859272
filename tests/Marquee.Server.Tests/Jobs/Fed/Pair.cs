using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Jobs.Fed;

/// <summary>Two servers a and b of one test class, each started and with a signed-in admin client.</summary>
public class TwoServers : IAsyncLifetime
{
    public PeerApp A { get; }
    public PeerApp B { get; }
    public HttpClient AdminA { get; private set; } = null!;
    public HttpClient AdminB { get; private set; } = null!;

    public TwoServers() : this("a") { }

    protected TwoServers(string prefix)
    {
        A = new PeerApp(prefix + "-a");
        B = new PeerApp(prefix + "-b");
    }

    public virtual async Task InitializeAsync()
    {
        var a = A.AdminAsync();
        var b = B.AdminAsync();
        (AdminA, AdminB) = (await a, await b);
    }

    public Task DisposeAsync()
    {
        B.Dispose();
        A.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>Links b to a with an invite code of a, through both admin APIs; a then accepts b's backups.</summary>
    /// <returns>The link's id on a and on b.</returns>
    public async Task<(Guid OnA, Guid OnB)> LinkAsync()
    {
        var invite = await PairingJobTests.Json(await AdminA.PostAsync("/api/admin/federation/invites", null));
        var linked = await PairingJobTests.Json(await AdminB.PostAsJsonAsync("/api/admin/federation/links",
            new { address = A.Url, code = invite.GetProperty("code").GetString(), acceptBackups = true, ownUrl = B.Url }));
        var onA = await A.DbAsync(db => db.LinkedServers.Select(l => l.Id).SingleAsync());
        await AdminA.PutAsJsonAsync($"/api/admin/federation/links/{onA}", new { acceptBackups = true, backupQuotaGb = 1 });
        return (onA, linked.GetProperty("id").GetGuid());
    }
}

/// <summary>Two servers already linked: b to a with a code.</summary>
public sealed class LinkedServers() : TwoServers("linked")
{
    public Guid OnA { get; private set; }
    public Guid OnB { get; private set; }

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        (OnA, OnB) = await LinkAsync();
    }
}
