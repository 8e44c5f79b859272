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

    /// <summary>Points the mail settings at the SMTP stand-in (no TLS, no sign-in).</summary>
    public static object SinkSettings(bool enabled = true) => new
    {
        enabled, host = "127.0.0.1", port = 9125, security = "None", requireAuthentication = false,
        fromAddress = "marquee@example.test", fromName = "Cinema", timeoutSeconds = 10,
    };

    /// <summary>The text of the mail the SMTP stand-in received for this address (waits up to 5 s).</summary>
    public static async Task<string> MailForAsync(string to)
    {
        for (var i = 0; i < 50; i++)
        {
            if (Directory.Exists(Stubs.MailFolder))
                foreach (var f in Directory.EnumerateFiles(Stubs.MailFolder))
                {
                    var text = await File.ReadAllTextAsync(f);
                    if (text.Contains("X-Stub-Rcpt-To: " + to, StringComparison.OrdinalIgnoreCase)) return text;
                }
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException("no mail for " + to);
    }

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
