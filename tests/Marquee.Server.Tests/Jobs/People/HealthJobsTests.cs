using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;

namespace Marquee.Server.Tests.Jobs.People;

/// <summary>The anonymous ping and healthz answers, and the checks that read them back over loopback.</summary>
[Collection("app")]
public sealed class HealthJobsTests(PeopleApp app) : IClassFixture<PeopleApp>
{
    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>A loopback HTTP address that hands GET requests to the program in the test host.</summary>
    private sealed class Forwarder : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }

        public Forwarder(HttpClient target)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); } catch (Exception) { return; }
                    using var res = await target.GetAsync(ctx.Request.RawUrl);
                    ctx.Response.StatusCode = (int)res.StatusCode;
                    ctx.Response.ContentType = res.Content.Headers.ContentType?.ToString();
                    var body = await res.Content.ReadAsByteArrayAsync();
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task Ping_and_healthz_answer_anonymously()
    {
        var anonymous = app.Client();
        var ping = await Json(await anonymous.GetAsync("/api/health/ping"));
        Assert.Equal(HealthCheck.InstanceId, ping.GetProperty("id").GetString());
        Assert.Equal("ok", (await Json(await anonymous.GetAsync("/healthz"))).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/admin/health")).StatusCode);
    }

    [Fact]
    public async Task Dashboard_reads_its_own_ping_at_the_public_url()
    {
        var admin = await app.AdminAsync();
        using var forwarder = new Forwarder(app.Client());
        await Seed.SettingsAsync<GeneralSettings>(app, g => g.PublicUrl = forwarder.Url);
        var items = await Json(await admin.GetAsync("/api/admin/health"));
        var reach = items.EnumerateArray().Single(i => i.GetProperty("id").GetString() == "public_url");
        Assert.Equal("public_url_ok", reach.GetProperty("code").GetString());
        Assert.Contains(items.EnumerateArray(), i => i.GetProperty("group").GetString() == "transcoding");

        await Seed.SettingsAsync<GeneralSettings>(app, g => g.PublicUrl = "http://127.0.0.1:9115");
        var other = (await Json(await admin.GetAsync("/api/admin/health"))).EnumerateArray().Single(i => i.GetProperty("id").GetString() == "public_url");
        Assert.NotEqual("public_url_ok", other.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Home_network_probe_knows_this_server_by_its_info_answer()
    {
        var admin = await app.AdminAsync();
        using var forwarder = new Forwarder(app.Client());
        await Seed.SettingsAsync<HomeNetworkSettings>(app, h => h.InternalUrls = [forwarder.Url, "http://127.0.0.1:9115"]);
        var page = (await Json(await admin.GetAsync("/api/admin/settings/home-network"))).ToString();
        using var doc = JsonDocument.Parse(page);
        var probes = FindArrayWith(doc.RootElement, "thisServer");
        Assert.True(probes.Single(p => p.GetProperty("url").GetString() == forwarder.Url).GetProperty("thisServer").GetBoolean(), page);
        Assert.False(probes.Single(p => p.GetProperty("url").GetString() == "http://127.0.0.1:9115").GetProperty("thisServer").GetBoolean());
    }

    private static List<JsonElement> FindArrayWith(JsonElement e, string property)
    {
        if (e.ValueKind == JsonValueKind.Array && e.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.Object && x.TryGetProperty(property, out _)))
            return [.. e.EnumerateArray()];
        if (e.ValueKind == JsonValueKind.Object)
            foreach (var p in e.EnumerateObject())
                if (FindArrayWith(p.Value, property) is { Count: > 0 } found) return found;
        return [];
    }
}
