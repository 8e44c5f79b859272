using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Marquee.Server.Tests.Jobs.Foundation;

/// <summary>The restart button on its own host: it answers at once and then stops the application (a supervisor
/// starts it again; outside a Windows service nothing else is spawned).</summary>
[Collection("app")]
public sealed class RestartTests(FoundationApp own) : IClassFixture<FoundationApp>
{
    [Fact]
    public async Task Restart_answers_then_stops_the_host()
    {
        var admin = await own.AdminAsync();
        var stopping = own.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsync("/api/admin/server/restart", null)).StatusCode);
        Assert.False(stopping.IsCancellationRequested);
        await Task.Delay(TimeSpan.FromSeconds(10), stopping).ContinueWith(_ => { });
        Assert.True(stopping.IsCancellationRequested);
    }
}
