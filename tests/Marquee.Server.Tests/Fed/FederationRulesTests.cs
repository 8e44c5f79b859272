/*
 * Tests federation between servers. It covers address normalising and link keys, invite codes
 * checked against a settable clock, answering handshakes with and without a code, approval, status
 * polling and unlinking. It also covers outgoing requests that fail, the proxy's and the peer
 * guard's route allow-lists, rewriting proxied responses under a per-link prefix, and how peer
 * backups count against a quota. FedHost's HTTP client throws on every send, so each outgoing call
 * fails inside the process.
 */
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Federation;
using Marquee.Server.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Fed;

public sealed class FederationRulesTests
{
    [Fact]
    public void Addresses_are_normalised_and_keys_carry_address_and_code()
    {
        // Null or blank input, non-HTTP schemes and addresses with credentials all give null.
        Assert.Null(FederationService.NormalizeUrl(null));
        Assert.Null(FederationService.NormalizeUrl("  "));
        Assert.Null(FederationService.NormalizeUrl("ftp://nas/x"));
        Assert.Null(FederationService.NormalizeUrl("http://user:pw@nas"));
        Assert.Equal("http://nas:8101", FederationService.NormalizeUrl(" http://nas:8101/ "));
        Assert.Equal("http://nas:8101", FederationService.NormalizeUrl("nas:8101"));
        Assert.Equal("https://example.org/marquee", FederationService.NormalizeUrl("https://example.org/marquee/?a=1#top"));

        // A key round-trips through ParseKey to the same address, code and name; a bare address is
        // not a key.
        var key = FederationService.CreateKey("http://127.0.0.1:8101", "ABCD-EFGH", "Den");
        Assert.Equal(new FederationService.LinkKey("http://127.0.0.1:8101", "ABCD-EFGH", "Den"), FederationService.ParseKey(key));
        Assert.Null(FederationService.ParseKey("http://127.0.0.1:8101"));
    }

    [Fact]
    public void Invite_codes_are_single_use_dictation_tolerant_and_expire()
    {
        // A clock the test can move forward to reach expiry.
        var clock = new Clock();
        var invites = new LinkInvites(clock);
        var (code, expires) = invites.Create();
        // Two groups of four drawn from letters and digits without I, O, 0 and 1.
        Assert.Matches("^[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}$", code);
        Assert.Equal(clock.Now + LinkInvites.Lifetime, expires);

        // Lower case, a missing dash and a leading space are accepted. The code is then spent, so
        // the exact code fails next.
        Assert.True(invites.TryUse(" " + code.Replace("-", "").ToLowerInvariant()));
        Assert.False(invites.TryUse(code));

        var (late, _) = invites.Create();
        // Exactly one Lifetime later the code no longer works.
        clock.Now += LinkInvites.Lifetime;
        Assert.False(invites.TryUse(late));
    }

    [Fact]
    public async Task Handshake_with_code_links_at_once_and_without_code_waits_for_approval()
    {
        using var host = new FedHost();
        var fed = host.Federation;
        var own = await fed.ServerIdAsync(default);
        // The server id stays the same across calls.
        Assert.Equal(own, await fed.ServerIdAsync(default));

        // A valid code: active at once, our token goes back and signs in as the link's account.
        var (code, _) = host.Invites.Create();
        var a = Guid.NewGuid();
        // The trailing slash in the caller's address is gone from the stored link URL, as the next
        // check shows.
        var answer = await fed.AnswerHandshakeAsync(new(a, "A", "http://127.0.0.1:8102/", "1.0", "nfd_a", code), default);
        Assert.Equal((FederationService.Active, own), (answer.Status, answer.ServerId));
        var linkA = await host.Db.LinkedServers.SingleAsync(l => l.RemoteServerId == a);
        Assert.Equal((LinkState.Active, "http://127.0.0.1:8102"), (linkA.State, linkA.Url));
        var account = await host.Db.Users.SingleAsync(u => u.LinkedServerId == linkA.Id);
        // The returned token is stored only as a hash on a device belonging to the link's account.
        Assert.True(await host.Db.Devices.AnyAsync(d => d.UserId == account.Id && d.TokenHash == AuthHelpers.HashToken(answer.Token)));

        // Refusals: a used code, our own id, no code while requests are closed.
        var used = await Assert.ThrowsAsync<FederationException>(() => fed.AnswerHandshakeAsync(new(Guid.NewGuid(), "B", "http://b", "1", "nfd_b", code), default));
        Assert.Equal("invalid_code", used.Code);
        var self = await Assert.ThrowsAsync<FederationException>(() => fed.AnswerHandshakeAsync(new(own, "Me", "http://me", "1", "nfd_m", ""), default));
        Assert.Equal("self", self.Code);
        // Closing requests refuses a handshake without a code; the setting is opened again
        // afterwards for the rest of the test.
        await host.Settings.SaveAsync(new FederationSettings { ServerId = own, AcceptRequests = false });
        var closed = await Assert.ThrowsAsync<FederationException>(() => fed.AnswerHandshakeAsync(new(Guid.NewGuid(), "C", "http://c", "1", "nfd_c", ""), default));
        Assert.Equal("requests_closed", closed.Code);
        await host.Settings.SaveAsync(new FederationSettings { ServerId = own, AcceptRequests = true });

        // No code: the request waits with a verify code and hands out no token until approved.
        var b = Guid.NewGuid();
        var pending = await fed.AnswerHandshakeAsync(new(b, "B", "http://127.0.0.1:8103", "1.0", "nfd_b", ""), default);
        Assert.Equal(FederationService.Pending, pending.Status);
        // While pending no token is handed out, only a six-digit verify code.
        Assert.Equal("", pending.Token);
        Assert.Matches("^[0-9]{6}$", pending.VerifyCode);
        // A status check with the wrong token is rejected; the right one still reads pending.
        Assert.Equal(FederationService.Rejected, (await fed.AnswerStatusAsync(new(b, "nfd_wrong"), default)).Status);
        Assert.Equal(FederationService.Pending, (await fed.AnswerStatusAsync(new(b, "nfd_b"), default)).Status);

        // Approval works even when the nudge can't get through; the next status check gets a token.
        var linkB = await host.Db.LinkedServers.SingleAsync(l => l.RemoteServerId == b);
        // The library id passed matches no library, and the link ends up with none shared. The
        // nudge to the partner fails offline, yet approval completes.
        await fed.ApproveAsync(linkB, [Guid.NewGuid()], acceptBackups: true, default);
        Assert.Equal((LinkState.Active, 0), (linkB.State, linkB.SharedLibraryIds.Count));
        var approved = await fed.AnswerStatusAsync(new(b, "nfd_b"), default);
        Assert.Equal(FederationService.Active, approved.Status);
        // The token is handed out only on the status check after approval.
        Assert.StartsWith(DeviceAuthHandler.TokenPrefix, approved.Token);

        // Unlinking removes the row, its account and what the partner stored here.
        Directory.CreateDirectory(PeerBackupStore.Folder(host.Paths, linkB.Id));
        // The unlink notice cannot get through, but the row, the account and the partner's folder
        // are still removed.
        await fed.UnlinkAsync(linkB, notify: true, default);
        Assert.False(await host.Db.LinkedServers.AnyAsync(l => l.RemoteServerId == b));
        Assert.False(await host.Db.Users.AnyAsync(u => u.LinkedServerId == linkB.Id));
        Assert.False(Directory.Exists(PeerBackupStore.Folder(host.Paths, linkB.Id)));
    }

    [Fact]
    public async Task A_request_to_an_unreachable_server_leaves_nothing_behind()
    {
        using var host = new FedHost();
        // FedHost's client refuses every call, so this surfaces as "unreachable".
        var ex = await Assert.ThrowsAsync<FederationException>(() =>
            host.Federation.RequestAsync("http://127.0.0.1:9", "ABCD-EFGH", "http://127.0.0.1:8101", [], false, default));
        Assert.Equal("unreachable", ex.Code);
        // An address that cannot be normalised is refused before any call.
        var bad = await Assert.ThrowsAsync<FederationException>(() =>
            host.Federation.RequestAsync("not a url", "", "http://127.0.0.1:8101", [], false, default));
        Assert.Equal("invalid_address", bad.Code);
        // Neither failure leaves a user or a link row behind.
        Assert.False(await host.Db.Users.AnyAsync());
        Assert.False(await host.Db.LinkedServers.AnyAsync());
    }

    [Fact]
    public void Proxy_allows_only_the_watching_calls_and_peers_only_those_and_their_own_routes()
    {
        var id = Guid.NewGuid().ToString();
        // Leading and trailing slashes are tolerated, and item ids pass in both dashed and N
        // format.
        Assert.True(FederationProxy.IsAllowed("GET", "/libraries/"));
        Assert.True(FederationProxy.IsAllowed("HEAD", $"items/{id}/similar"));
        Assert.True(FederationProxy.IsAllowed("POST", $"items/{id:N}/watched"));
        Assert.True(FederationProxy.IsAllowed("DELETE", $"playback/sessions/{id}"));
        // Admin paths, extra segments, other methods and deleting an item are all refused.
        Assert.False(FederationProxy.IsAllowed("GET", "admin/users"));
        Assert.False(FederationProxy.IsAllowed("POST", "playback/start/extra"));
        Assert.False(FederationProxy.IsAllowed("PUT", "progress"));
        Assert.False(FederationProxy.IsAllowed("DELETE", $"items/{id}"));

        // Builds a bare request with the given method and path for PeerAccessGuard.
        static bool Peer(string method, string path)
        {
            var http = new DefaultHttpContext();
            http.Request.Method = method;
            http.Request.Path = path;
            return PeerAccessGuard.IsAllowed(http.Request);
        }
        // A peer may reach the peer backup routes and ordinary API routes like home, but not the
        // federation list, static files or admin actions.
        Assert.True(Peer("PUT", "/api/peer/backups/x"));
        Assert.True(Peer("GET", "/api/home"));
        Assert.False(Peer("GET", "/api/federation/servers"));
        Assert.False(Peer("GET", "/index.html"));
        Assert.False(Peer("POST", "/api/admin/backup/run"));
    }

    [Fact]
    public void Responses_come_back_under_the_link_prefix()
    {
        var link = Guid.NewGuid();
        var prefix = $"/api/federation/{link:N}/api/";
        // Only root-relative "/api/" strings gain the link prefix; absolute URLs that contain
        // /api/ stay as they are.
        Assert.Equal($"{{\"poster\":\"{prefix}images/1\",\"web\":\"https://x/api/y\"}}",
            FederationProxy.Rewrite("{\"poster\":\"/api/images/1\",\"web\":\"https://x/api/y\"}", link, false));
        // With true, lines are rewritten one by one; the mixed line endings and the absolute line
        // are kept, and empty input stays empty.
        Assert.Equal($"#EXTM3U\r\n{prefix}playback/s/1.ts\r\nhttp://other/api/z\n",
            FederationProxy.Rewrite("#EXTM3U\r\n/api/playback/s/1.ts\r\nhttp://other/api/z\n", link, true));
        Assert.Equal("", FederationProxy.Rewrite("", link, true));
    }

    [Fact]
    public async Task Peer_backups_are_counted_against_the_quota_and_names_are_checked()
    {
        using var host = new FedHost();
        var link = new LinkedServer { Name = "P", Url = "http://p", BackupQuotaGb = 2, AcceptBackups = true, SharedLibraryIds = [Guid.NewGuid()] };
        var dir = PeerBackupStore.Folder(host.Paths, link.Id);
        Directory.CreateDirectory(dir);
        await File.WriteAllBytesAsync(Path.Combine(dir, "marquee_20260101T000000Z_full.zip"), new byte[300]);
        await File.WriteAllBytesAsync(Path.Combine(dir, "stray.bin"), new byte[20]);

        var hello = await host.Federation.OwnHelloAsync(link, default);
        // The quota is 2 × 1024³ bytes. Used bytes count both files, 300 + 20 = 320, stray one
        // included. Libraries is 1 from SharedLibraryIds.
        Assert.Equal((2L * 1024 * 1024 * 1024, 320L, 1, true), (hello.QuotaBytes, hello.UsedBytes, hello.Libraries, hello.AcceptsBackups));
        // Only files named like archives are listed.
        Assert.Equal(["marquee_20260101T000000Z_full.zip"], PeerBackupStore.List(host.Paths, link.Id).Select(f => f.Name));

        // Probe files are valid names; path traversal and the database file name are not.
        Assert.True(PeerBackupStore.IsValidName($"probe-{Guid.NewGuid():N}.txt"));
        Assert.False(PeerBackupStore.IsValidName("../marquee_20260101T000000Z_full.zip"));
        Assert.False(PeerBackupStore.IsValidName("marquee.db"));
    }

    /// <summary>
    /// A TimeProvider whose UTC time is whatever Now is set to.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 12, 14, 6, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
