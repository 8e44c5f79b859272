using System.Net;
using Marquee.Server.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Foundation;

/// <summary>
/// The shared AppFactory with a caller address on every request (the test server leaves it empty): 127.0.0.1, or
/// the address in the X-Test-Remote header, so the home-network and from-away rules can be driven.
/// </summary>
public sealed class FoundationApp : AppFactory
{
    public const string RemoteHeader = "X-Test-Remote";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.ConfigureTestServices(s => s.AddSingleton<IStartupFilter, RemoteAddressFilter>());
    }

    private Task<HttpClient>? admin;

    /// <summary>One signed-in admin client for the whole class (sign-ins are rate limited).</summary>
    public Task<HttpClient> Admin() => admin ??= AdminAsync();

    /// <summary>Runs a piece of work against the database in its own scope.</summary>
    public async Task<T> DbAsync<T>(Func<MarqueeDb, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<MarqueeDb>());
    }

    private sealed class RemoteAddressFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((http, nxt) =>
            {
                http.Connection.RemoteIpAddress = http.Request.Headers.TryGetValue(RemoteHeader, out var v)
                    ? IPAddress.Parse(v.ToString()) : IPAddress.Loopback;
                return nxt(http);
            });
            next(app);
        };
    }
}
