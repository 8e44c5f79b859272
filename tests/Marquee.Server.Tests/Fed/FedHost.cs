using Marquee.Server.Data;
using Marquee.Server.Federation;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace Marquee.Server.Tests.Fed;

/// <summary>
/// A data folder with a SQLite database created from the current model (EnsureCreated, since the
/// model has members the migration does not have yet) and a FederationService whose outgoing calls
/// all fail at once: nothing leaves the process.
/// </summary>
public sealed class FedHost : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("marquee-fed-").FullName;
    public MarqueeDb Db { get; }
    public SettingsService Settings { get; }
    public AppPaths Paths { get; }
    public LinkInvites Invites { get; } = new(TimeProvider.System);
    public FederationService Federation { get; }

    public FedHost(IHttpClientFactory? http = null)
    {
        Paths = new AppPaths(Path.Combine(Folder, "data"));
        Db = new MarqueeDb(new DbContextOptionsBuilder<MarqueeDb>()
            .UseSqlite($"Data Source={Paths.Database};Pooling=False").Options);
        Db.Database.EnsureCreated();
        Settings = new SettingsService(Db, new EphemeralDataProtectionProvider());
        Federation = new FederationService(Db, Settings, Invites, Paths, http ?? new Offline(), NullLogger<FederationService>.Instance);
    }

    public void Dispose()
    {
        Db.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    public sealed class Offline : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(new Refuse());
    }

    private sealed class Refuse : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            throw new HttpRequestException("offline");
    }
}
