using System.Net;
using System.Net.Sockets;
using System.Text;
using Marquee.Server.Federation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static Marquee.Server.Tests.Jobs.Fed.PairingJobTests;

namespace Marquee.Server.Tests.Jobs.Fed;

/// <summary>The background parts of linking: discovery answers on UDP, the link monitor runs.</summary>
[Collection("app")]
public sealed class LinkServicesJobTests(FedApp app) : IClassFixture<FedApp>
{
    [Fact]
    public async Task Discovery_answers_a_unicast_question_on_loopback_with_this_servers_id()
    {
        var admin = await app.AdminAsync();
        var own = (await Json(await admin.GetAsync("/api/admin/federation"))).GetProperty("serverId").GetGuid();
        var listener = Hosted<LinkDiscovery>();

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await udp.SendAsync(Encoding.UTF8.GetBytes("junk"), new IPEndPoint(IPAddress.Loopback, LinkDiscovery.Port));
        await udp.SendAsync(Encoding.UTF8.GetBytes(LinkDiscovery.Question), new IPEndPoint(IPAddress.Loopback, LinkDiscovery.Port));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var answer = LinkDiscovery.ParseAnswer((await udp.ReceiveAsync(cts.Token)).Buffer);
        Assert.NotNull(answer);
        // When another server on this machine holds the port, that one answers instead.
        if (listener.ExecuteTask is { IsCompleted: false })
            Assert.Equal(own, answer.Id);
        Assert.StartsWith("http://127.0.0.1:", answer.Address);
    }

    [Fact]
    public void The_link_monitor_runs_in_the_background()
    {
        // Its first round comes a minute after start; what a round does (check waiting requests,
        // greet active links) is the check and hello of the pairing tests.
        Assert.Equal(TaskStatus.WaitingForActivation, Hosted<LinkMonitor>().ExecuteTask!.Status);
    }

    private T Hosted<T>() where T : BackgroundService => app.Services.GetServices<IHostedService>().OfType<T>().Single();
}
