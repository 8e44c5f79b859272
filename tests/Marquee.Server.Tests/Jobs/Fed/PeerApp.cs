using System.Collections.Concurrent;
using Marquee.Server.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Fed;

/// <summary>
/// The real program on its own data folder, reachable by the other servers of a test as
/// <c>http://{name}.test</c>: their "federation" HttpClient is routed to this in-memory server.
/// Started at construction, because NOFLIX_DATA is read when the host starts.
/// </summary>
public sealed class PeerApp : AppFactory
{
    private static readonly ConcurrentDictionary<string, PeerApp> Hosts = new(StringComparer.OrdinalIgnoreCase);
    public string Url { get; }

    public PeerApp(string name, string? dataFolder = null) : base(dataFolder ?? Directory.CreateTempSubdirectory("marquee-peer-").FullName)
    {
        Url = $"http://{name}.test";
        Hosts[name + ".test"] = this;
        _ = Server; // starts the host while NOFLIX_DATA names this folder
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.ConfigureTestServices(s => s.AddHttpClient("federation").ConfigurePrimaryHttpMessageHandler(() => new Router()));
    }

    /// <summary>A client as if from another machine at home (loopback), without cookies or headers.</summary>
    public HttpClient LoopbackClient() =>
        new(Server.CreateHandler(c => c.Connection.RemoteIpAddress = System.Net.IPAddress.Loopback)) { BaseAddress = Server.BaseAddress };

    /// <summary>Sends http://{name}.test/... to that server; anything else fails like an unknown host.</summary>
    private sealed class Router : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.RequestUri is not { } uri || !Hosts.TryGetValue(uri.Host, out var host))
                throw new HttpRequestException("unknown host " + request.RequestUri?.Host);
            using var invoker = new HttpMessageInvoker(host.Server.CreateHandler(c => c.Connection.RemoteIpAddress = System.Net.IPAddress.Loopback), disposeHandler: true);
            return await invoker.SendAsync(request, ct);
        }
    }
}

public static class AppDb
{
    /// <summary>Runs <paramref name="work"/> on the app's database in a scope of its own.</summary>
    public static async Task<T> DbAsync<T>(this AppFactory app, Func<MarqueeDb, Task<T>> work)
    {
        using var scope = app.Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<MarqueeDb>());
    }
}
