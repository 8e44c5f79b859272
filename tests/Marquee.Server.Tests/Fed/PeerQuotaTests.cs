/*
 * Checks that the peer-backup upload endpoint holds a linked server to its 1 GiB quota. A link row
 * is saved to the FedHost database, and its backup folder is pre-filled with a sparse file 1000
 * bytes short of the quota. The peer endpoints are hosted in-process with an authentication scheme
 * that signs every request in as that link. PutAsync then sends uploads with and without a
 * declared length, and the test checks the status codes and the files left in the folder.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Marquee.Server.Data;
using Marquee.Server.Federation;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Marquee.Server.Tests.Fed;

public sealed class PeerQuotaTests
{
    [Fact]
    public async Task Uploads_stop_at_the_quota_whether_announced_or_not()
    {
        using var host = new FedHost();
        // BackupQuotaGb = 1 with AcceptBackups on gives this peer exactly 1 GiB of room.
        var link = new LinkedServer { RemoteServerId = Guid.NewGuid(), Name = "P", Url = "http://p", State = LinkState.Active, AcceptBackups = true, BackupQuotaGb = 1 };
        host.Db.LinkedServers.Add(link);
        await host.Db.SaveChangesAsync();
        // The folder is derived from the app paths and the link id, and is created so the sparse
        // file can be put there before the server starts.
        var dir = PeerBackupStore.Folder(host.Paths, link.Id);
        Directory.CreateDirectory(dir);
        const long GiB = 1024L * 1024 * 1024;
        // A sparse file fills most of the quota without writing it.
        await using (var big = File.Create(Path.Combine(dir, "marquee_20260101T000000Z_full.zip"))) big.SetLength(GiB - 1000);

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton(host.Paths);
        builder.Services.AddDbContext<MarqueeDb>(o => o.UseSqlite($"Data Source={host.Paths.Database};Pooling=False"));
        builder.Services.AddDataProtection();
        builder.Services.AddHttpClient();
        builder.Services.AddSingleton(TimeProvider.System).AddSingleton<LinkInvites>();
        builder.Services.AddScoped<SettingsService>().AddScoped<FederationService>();
        // ClaimsIssuer carries the link id, which AsLink copies into the LinkClaims claim of every
        // request.
        builder.Services.AddAuthentication("Peer").AddScheme<AuthenticationSchemeOptions, AsLink>("Peer", o => o.ClaimsIssuer = link.Id.ToString());
        builder.Services.AddAuthorization();
        await using var app = builder.Build();
        // Authentication is added before authorization, so the peer claim exists when endpoint
        // policies are checked.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapPeerEndpoints();
        await app.StartAsync();
        using var client = app.GetTestClient();

        // When announce is true, ByteArrayContent sends a Content-Length. When it is false, the
        // body is a stream with no declared length, so the quota cannot be judged from the header.
        async Task<HttpStatusCode> PutAsync(string name, int size, bool announce)
        {
            HttpContent content = announce ? new ByteArrayContent(new byte[size]) : new StreamContent(new MemoryStream(new byte[size]));
            // A seekable MemoryStream would otherwise let StreamContent compute a length, so the
            // header is cleared explicitly.
            if (!announce) content.Headers.ContentLength = null;
            using var res = await client.PutAsync("/api/peer/backups/" + name, content);
            return res.StatusCode;
        }

        // There is 1000 bytes of room. The 600 bytes fit, because GiB − 1000 + 600 = GiB − 400.
        Assert.Equal(HttpStatusCode.NoContent, await PutAsync("marquee_20260102T000000Z_incr.zip", 600, announce: true));
        // Only 400 bytes remain now, so another 600 would pass the quota by 200 and gets 507.
        Assert.Equal(HttpStatusCode.InsufficientStorage, await PutAsync("marquee_20260103T000000Z_incr.zip", 600, announce: true));
        // The same overflow is caught when no length is announced.
        Assert.Equal(HttpStatusCode.InsufficientStorage, await PutAsync("marquee_20260104T000000Z_incr.zip", 600, announce: false));
        // A name that is not a backup archive is refused with 403 before size matters.
        Assert.Equal(HttpStatusCode.Forbidden, await PutAsync("notes.txt", 10, announce: true));
        // Only the sparse file and the one accepted upload remain. Rejected uploads leave no file
        // behind.
        Assert.Equal(["marquee_20260101T000000Z_full.zip", "marquee_20260102T000000Z_incr.zip"],
            Directory.EnumerateFiles(dir).Select(Path.GetFileName).Order());
        await app.StopAsync();
    }

    /// <summary>Signs every request in as the linked server whose id the scheme's issuer holds.</summary>
    private sealed class AsLink(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        /// <summary>
        /// Every request authenticates successfully, with one claim holding the issuer string,
        /// which is the link id.
        /// </summary>
        protected override Task<AuthenticateResult> HandleAuthenticateAsync() =>
            Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(
                new ClaimsIdentity([new Claim(LinkClaims.Claim, Options.ClaimsIssuer!)], "Peer")), "Peer")));
    }
}
