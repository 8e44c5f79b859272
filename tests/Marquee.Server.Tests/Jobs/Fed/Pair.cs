using System.Net.Http.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Jobs.Fed;

/// <summary>Links <c>b</c> to <c>a</c> with an invite code of a, through both admin APIs.</summary>
public static class Pair
{
    /// <returns>The link's id on a and on b.</returns>
    public static async Task<(Guid OnA, Guid OnB)> LinkAsync(PeerApp a, HttpClient adminA, PeerApp b, HttpClient adminB, bool acceptBackups = true)
    {
        var invite = await PairingJobTests.Json(await adminA.PostAsync("/api/admin/federation/invites", null));
        var linked = await PairingJobTests.Json(await adminB.PostAsJsonAsync("/api/admin/federation/links",
            new { address = a.Url, code = invite.GetProperty("code").GetString(), acceptBackups, ownUrl = b.Url }));
        var onA = await a.DbAsync(db => db.LinkedServers.Select(l => l.Id).SingleAsync());
        if (acceptBackups)
            await adminA.PutAsJsonAsync($"/api/admin/federation/links/{onA}", new { acceptBackups = true, backupQuotaGb = 1 });
        return (onA, linked.GetProperty("id").GetGuid());
    }
}
