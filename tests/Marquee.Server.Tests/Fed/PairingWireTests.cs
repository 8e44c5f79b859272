/*
 * Runs server A's federation handshake endpoints in an in-process test host that shares A's
 * database, paths and invite store, then has servers B and C send pairing requests to it through
 * HTTP clients routed into that host. B pairs at once with an invite code. C sends no code, so it
 * is refused while A's AcceptRequests setting is off, left waiting while it is on, and becomes
 * active only after A approves the pending row in its own database. SetAcceptAsync flips that
 * setting between steps, and HeaderRequired inspects each request B and C send.
 */
using Marquee.Server.Data;
using Marquee.Server.Federation;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Threading.RateLimiting;

namespace Marquee.Server.Tests.Fed;

/// <summary>Server B pairs with server A over A's real handshake endpoints (in-process, nothing on the network).</summary>
public sealed class PairingWireTests
{
    [Fact]
    public async Task Requests_pair_over_the_wire_with_a_code_or_after_approval()
    {
        using var a = new FedHost();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Logging.ClearProviders();
        // a.Invites is registered as a singleton, so the code created on it below is the one the
        // handshake endpoints check.
        builder.Services.AddSingleton(a.Paths).AddSingleton(a.Invites);
        // The context opens the same SQLite file as A's FedHost. With pooling off, each connection
        // is closed when it is disposed, so no pooled connection keeps the file open.
        builder.Services.AddDbContext<MarqueeDb>(o => o.UseSqlite($"Data Source={a.Paths.Database};Pooling=False"));
        builder.Services.AddDataProtection();
        builder.Services.AddSingleton<IHttpClientFactory, FedHost.Offline>();
        builder.Services.AddScoped<SettingsService>().AddScoped<FederationService>();
        // Both named policies are given no limiter, so repeated handshake calls in this test are
        // never throttled.
        builder.Services.AddRateLimiter(o =>
        {
            o.AddPolicy("auth", _ => RateLimitPartition.GetNoLimiter(0));
            o.AddPolicy("poll", _ => RateLimitPartition.GetNoLimiter(0));
        });
        await using var app = builder.Build();
        app.UseRateLimiter();
        app.MapFederationHandshake();
        await app.StartAsync();
        // Every request B and C send passes through HeaderRequired before it reaches A's
        // in-process server.
        var guarded = new HeaderRequired(app.GetTestServer().CreateHandler());

        // Factory hands B the wrapped test handler, so B's calls to "a.test" land on A's test
        // server whatever host name they carry.
        using var b = new FedHost(new Factory(guarded));
        var (code, _) = a.Invites.Create();
        var linked = await b.Federation.RequestAsync("a.test", code, "http://b.test", [], true, default);
        Assert.Equal((LinkState.Active, "http://a.test"), (linked.State, linked.Url));
        // The token is stored in protected form. Unprotecting it with B's own settings must give a
        // value.
        Assert.NotNull(b.Settings.Unprotect(linked.ProtectedToken));

        // Codeless: refused while A is closed, waiting while open, active once A approves.
        using var c = new FedHost(new Factory(guarded));
        await SetAcceptAsync(app, false);
        // With AcceptRequests false, a codeless request fails with a FederationException whose
        // Code is "requests_closed".
        var closed = await Assert.ThrowsAsync<FederationException>(() => c.Federation.RequestAsync("http://a.test", "", "http://c.test", [], false, default));
        Assert.Equal("requests_closed", closed.Code);
        await SetAcceptAsync(app, true);
        // Once requests are accepted, a codeless request is not refused. It comes back
        // WaitingForThem with a six-digit VerifyCode.
        var waiting = await c.Federation.RequestAsync("http://a.test", "", "http://c.test", [], false, default);
        Assert.Equal(LinkState.WaitingForThem, waiting.State);
        Assert.Matches("^[0-9]{6}$", waiting.VerifyCode!);
        // Polling before A approves leaves the state unchanged.
        Assert.Equal(LinkState.WaitingForThem, await c.Federation.CheckRequestAsync(waiting, default));

        // The DbContext and FederationService are scoped, so they are resolved from a scope that
        // is disposed before C polls again.
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
            var row = await db.LinkedServers.SingleAsync(l => l.Url == "http://c.test");
            // A stores C's request as WaitingForUs, with the same verify code C received.
            Assert.Equal((LinkState.WaitingForUs, waiting.VerifyCode), (row.State, row.VerifyCode));
            await scope.ServiceProvider.GetRequiredService<FederationService>().ApproveAsync(row, [], false, default);
        }
        // After approval the poll returns Active and also updates the state on the waiting object
        // passed in.
        Assert.Equal(LinkState.Active, await c.Federation.CheckRequestAsync(waiting, default));
        Assert.Equal(LinkState.Active, waiting.State);
        await app.StopAsync();
    }

    /// <summary>
    /// Reads FederationSettings, changes AcceptRequests and saves it back through a fresh scope,
    /// because SettingsService is scoped.
    /// </summary>
    private static async Task SetAcceptAsync(WebApplication app, bool accept)
    {
        using var scope = app.Services.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
        var config = await settings.GetAsync<FederationSettings>();
        config.AcceptRequests = accept;
        await settings.SaveAsync(config);
    }

    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// disposeHandler is false, so disposing one client leaves the shared handler usable for
        /// the next request.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }

    /// <summary>What ApiRequestGuard asks of every non-GET /api call.</summary>
    private sealed class HeaderRequired(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // A GET passes as is. Any other method must carry ApiRequestGuard.HeaderName, or the
            // assertion throws inside the send and the call fails.
            Assert.True(request.Method == HttpMethod.Get || request.Headers.Contains(ApiRequestGuard.HeaderName));
            return base.SendAsync(request, ct);
        }
    }
}
