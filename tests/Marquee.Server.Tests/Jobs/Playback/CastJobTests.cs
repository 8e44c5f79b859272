/*
 * Tests casting against a KestrelApp: a DLNA flow and a Chromecast grant flow. The DLNA flow
 * covers settings checks, discovery through SsdpRelay, start, control, status, the token stream
 * route and deletion, then a transcoded cast with a seek. The Chromecast flow covers anonymous
 * stream and subtitle URLs. The shared Renderer client reads the renderer's /state, and
 * RendererAsync polls it until a condition holds. The relay must exist before discovery runs, and
 * it holds UDP port 1900 on loopback until it is disposed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Marquee.Server.Playback;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Playback;

/// <summary>
/// Casting to the renderer stand-in (HTTP 127.0.0.1:9116). DlnaRenderers sends its M-SEARCH to port 1900 of each
/// configured address, and the stand-in answers SSDP on UDP 9117, so a unicast relay on 127.0.0.1:1900 passes it on.
/// The server runs on a real loopback listener because the renderer fetches the URLs it is handed.
/// </summary>
[Collection("app")]
public sealed class CastJobTests(KestrelApp app) : IClassFixture<KestrelApp>
{
    /// <summary>
    /// Static and shared by both tests. It only reads the renderer's state endpoint.
    /// </summary>
    private static readonly HttpClient Renderer = new() { BaseAddress = new Uri("http://127.0.0.1:9116") };

    [Fact]
    public async Task Cast_to_a_renderer_finds_starts_controls_and_ends()
    {
        // Created first, so the refresh below can find the renderer through it.
        using var relay = new SsdpRelay();
        var admin = await app.AdminAsync();
        var (item, file) = await PlaybackMedia.AddMovieAsync(app);

        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/settings/cast", new { renderers = new[] { "8.8.8.8" } })).StatusCode);
        var saved = await (await admin.PutAsJsonAsync("/api/admin/settings/cast", new { renderers = new[] { "127.0.0.1" } })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, saved.GetProperty("devices").GetArrayLength());
        var devices = await admin.GetFromJsonAsync<JsonElement>("/api/cast/devices?refresh=true");
        var device = devices.GetProperty("devices")[0];
        var deviceId = device.GetProperty("id").GetString();
        Assert.StartsWith("uuid:", deviceId);

        // Direct play: the renderer is told the token's /stream URL and fetches it.
        var res = await admin.PostAsJsonAsync("/api/cast/start", new { itemId = item, startSeconds = 0, target = "dlna", deviceId });
        var cast = await res.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(res.IsSuccessStatusCode, cast.ToString());
        Assert.Equal("DirectPlay", cast.GetProperty("method").GetString());
        var url = cast.GetProperty("url").GetString()!;
        // The URL path must be /cast/, then 64 lowercase hex digits, then /stream. The renderer's
        // fetch of it must come back as 206.
        Assert.Matches("/cast/[0-9a-f]{64}/stream$", url);
        var id = cast.GetProperty("id").GetGuid();
        var state = await RendererAsync(s => s.GetProperty("state").GetString() == "PLAYING");
        Assert.Equal(url, state.GetProperty("uri").GetString());
        Assert.Equal(206, state.GetProperty("fetch").GetProperty("status").GetInt32());

        // Local helper: asserts a success status, showing the body on failure, and returns the
        // parsed reply.
        async Task<JsonElement> Control(object body)
        {
            var r = await admin.PostAsJsonAsync($"/api/cast/{id}/control", body);
            Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
            return await r.Content.ReadFromJsonAsync<JsonElement>();
        }
        await Control(new { action = "pause" });
        Assert.Equal("paused", (await admin.GetFromJsonAsync<JsonElement>($"/api/cast/{id}/status")).GetProperty("state").GetString());
        await Control(new { action = "play" });
        // The seek reply reports the new position. The status afterwards must be playing at 2 s or
        // later, out of a 3-second duration.
        Assert.Equal(2, (await Control(new { action = "seek", position = 2.0 })).GetProperty("currentTime").GetDouble());
        var status = await admin.GetFromJsonAsync<JsonElement>($"/api/cast/{id}/status");
        Assert.Equal("playing", status.GetProperty("state").GetString());
        Assert.True(status.GetProperty("currentTime").GetDouble() >= 2);
        Assert.Equal(3, status.GetProperty("duration").GetDouble());
        // An unknown action is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/cast/{id}/control", new { action = "dance" })).StatusCode);
        await Control(new { action = "stop" });
        Assert.Equal("stopped", (await admin.GetFromJsonAsync<JsonElement>($"/api/cast/{id}/status")).GetProperty("state").GetString());

        // The token route itself, as a device calls it: ranges and the DLNA headers, no sign-in.
        var anon = app.Client();
        // Range 10–19 is inclusive, so 10 bytes must come back as 206 with the DLNA streaming
        // header, and no sign-in is needed.
        using (var req = new HttpRequestMessage(HttpMethod.Get, new Uri(url).PathAndQuery))
        {
            req.Headers.Range = new RangeHeaderValue(10, 19);
            var got = await anon.SendAsync(req);
            Assert.Equal(HttpStatusCode.PartialContent, got.StatusCode);
            Assert.Equal("Streaming", got.Headers.GetValues("transferMode.dlna.org").Single());
            Assert.Equal(10, (await got.Content.ReadAsByteArrayAsync()).Length);
        }
        // Deleting the cast revokes its token, so the stream URL and the status then give 404. A
        // second delete of the same id still gives 204.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/cast/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync(new Uri(url).PathAndQuery)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/cast/{id}/status")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/cast/{id}")).StatusCode);

        // A height cap forces a transcode: the renderer gets the HLS playlist and fetches its first segment.
        var hls = await (await admin.PostAsJsonAsync("/api/cast/start", new { itemId = item, startSeconds = 0, target = "dlna", deviceId, maxHeight = 120 }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Transcode", hls.GetProperty("method").GetString());
        Assert.EndsWith("/hls/index.m3u8", hls.GetProperty("url").GetString());
        var fetched = (await RendererAsync(s => s.GetProperty("state").GetString() == "PLAYING")).GetProperty("fetch");
        Assert.Equal("application/vnd.apple.mpegurl", fetched.GetProperty("content_type").GetString());
        Assert.Equal(200, fetched.GetProperty("next").GetProperty("status").GetInt32());
        // A seek in a transcode replaces the stream session at the target and reloads the renderer.
        var hid = hls.GetProperty("id").GetGuid();
        // Exactly one stream session must exist before the seek and after it, but with a different
        // id. Deleting the cast must leave no sessions.
        var sessions = app.Services.GetRequiredService<StreamSessionManager>();
        var before = Assert.Single(sessions.Sessions).Id;
        var seek = await admin.PostAsJsonAsync($"/api/cast/{hid}/control", new { action = "seek", position = 1.0 });
        Assert.True(seek.IsSuccessStatusCode, await seek.Content.ReadAsStringAsync());
        Assert.Equal(1, (await seek.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("currentTime").GetDouble());
        Assert.NotEqual(before, Assert.Single(sessions.Sessions).Id);
        // The renderer counts from the new stream's start, which is 1 s into the file.
        Assert.InRange((await admin.GetFromJsonAsync<JsonElement>($"/api/cast/{hid}/status")).GetProperty("currentTime").GetDouble(), 1, 3);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/cast/{hid}")).StatusCode);
        Assert.Equal(0, app.Services.GetRequiredService<StreamSessionManager>().Sessions.Count);
    }

    [Fact]
    public async Task Chromecast_grant_serves_the_stream_and_shifted_subtitles()
    {
        var admin = await app.AdminAsync();
        var (item, _) = await PlaybackMedia.AddMovieAsync(app);
        var cast = await (await admin.PostAsJsonAsync("/api/cast/start",
            new { itemId = item, startSeconds = 0, target = "chromecast", subtitleKey = PlaybackMedia.SrtTrack.Key })).Content.ReadFromJsonAsync<JsonElement>();
        var anon = app.Client();
        var sub = await anon.GetAsync(new Uri(cast.GetProperty("subtitleUrl").GetString()!).PathAndQuery);
        Assert.Equal(HttpStatusCode.OK, sub.StatusCode);
        Assert.Contains("Hello there", await sub.Content.ReadAsStringAsync());
        Assert.Equal("*", sub.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal(HttpStatusCode.OK, (await anon.GetAsync(new Uri(cast.GetProperty("url").GetString()!).PathAndQuery)).StatusCode);
        // Chromecast grants have no renderer to drive.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync($"/api/cast/{cast.GetProperty("id").GetGuid()}/control", new { action = "play" })).StatusCode);
        // An unknown target is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/cast/start", new { itemId = item, target = "tv" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync($"/cast/{new string('0', 64)}/stream")).StatusCode);
    }

    /// <summary>The stand-in's state once <paramref name="done"/> holds (up to 10 s).</summary>
    private static async Task<JsonElement> RendererAsync(Func<JsonElement, bool> done)
    {
        // Up to 100 tries, 100 ms apart. Assert.Fail throws, so the return after it is not
        // reached.
        JsonElement s = default;
        for (var i = 0; i < 100; i++)
        {
            s = await Renderer.GetFromJsonAsync<JsonElement>("/state");
            if (done(s)) return s;
            await Task.Delay(100);
        }
        Assert.Fail("renderer state: " + s);
        return s;
    }

    /// <summary>Unicast SSDP relay on 127.0.0.1:1900 to the stand-in's UDP port; loopback only.</summary>
    private sealed class SsdpRelay : IDisposable
    {
        /// <summary>
        /// Binds loopback UDP port 1900 when the relay is constructed.
        /// </summary>
        private readonly UdpClient _front = new(new IPEndPoint(IPAddress.Loopback, 1900));
        private readonly CancellationTokenSource _stop = new();

        /// <summary>
        /// Starts the relay loop without awaiting it.
        /// </summary>
        public SsdpRelay() => _ = RunAsync();

        private async Task RunAsync()
        {
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    // For each M-SEARCH, the relay opens a new socket on an ephemeral port,
                    // forwards the datagram to port 9117, and sends every reply received within 2
                    // s back to the asker's endpoint. The next request is read only after that
                    // window closes.
                    var ask = await _front.ReceiveAsync(_stop.Token);
                    using var back = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                    await back.SendAsync(ask.Buffer, new IPEndPoint(IPAddress.Loopback, 9117), _stop.Token);
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                    wait.CancelAfter(TimeSpan.FromSeconds(2));
                    try
                    {
                        while (true)
                        {
                            var reply = await back.ReceiveAsync(wait.Token);
                            await _front.SendAsync(reply.Buffer, ask.RemoteEndPoint, _stop.Token);
                        }
                    }
                    catch (OperationCanceledException) when (!_stop.IsCancellationRequested) { }
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Cancels first and then disposes the socket. The loop catches the resulting
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            _stop.Cancel();
            _front.Dispose();
        }
    }
}
