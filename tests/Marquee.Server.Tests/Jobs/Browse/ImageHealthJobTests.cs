/*
 * Checks that image fetches through /api/images update the metadata status. A good poster fetch
 * sets imagesOkAtUtc and leaves failing null. With the host down, a fetch gives 404 and a failing
 * code of unreachable. ImageHostApp adds a delegating handler to every HttpClient built by the
 * client factory, and that handler reads Down on each send, so flipping the flag mid-test takes
 * effect without rebuilding any client.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Browse;

/// <summary>The program with an image host that can be taken down: while Down, its calls go to a closed port.</summary>
public sealed class ImageHostApp : AppFactory
{
    public bool Down { get; set; }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.ConfigureTestServices(s => s.ConfigureHttpClientDefaults(b => b.AddHttpMessageHandler(() => new Closed(this))));
    }

    private sealed class Closed(ImageHostApp app) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only requests whose URI port is 9102 are rewritten, to port 9, and only while Down
            // is true; every other request passes through unchanged.
            if (app.Down && request.RequestUri is { Port: 9102 } uri) request.RequestUri = new UriBuilder(uri) { Port = 9 }.Uri;
            return base.SendAsync(request, ct);
        }
    }
}

/// <summary>The image half of the metadata status, as /api/images fetches from the image host.</summary>
[Collection("app")]
public sealed class ImageHealthJobTests(ImageHostApp app) : IClassFixture<ImageHostApp>
{
    [Fact]
    public async Task Poster_fetches_mark_the_image_host_reached_or_failing()
    {
        var admin = await app.AdminAsync();
        // The poster must be fetched successfully first, so the status has an images-ok time to
        // report before the host goes down.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/images/poster/matrix-poster.png")).StatusCode);
        var status = await admin.GetFromJsonAsync<JsonElement>("/api/admin/metadata/status");
        Assert.NotEqual(JsonValueKind.Null, status.GetProperty("imagesOkAtUtc").ValueKind);
        Assert.Equal(JsonValueKind.Null, status.GetProperty("failing").ValueKind);

        app.Down = true;
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/images/backdrop/matrix-backdrop.png")).StatusCode);
        status = await admin.GetFromJsonAsync<JsonElement>("/api/admin/metadata/status");
        Assert.Equal("unreachable", status.GetProperty("failing").GetProperty("code").GetString());
    }
}
