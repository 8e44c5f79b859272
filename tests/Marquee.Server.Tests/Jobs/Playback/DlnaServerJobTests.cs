/*
 * Drives the DLNA media server end to end through KestrelApp's loopback listener, the way a TV
 * would reach it. While the server is off, its endpoints answer 404. The test then switches it on
 * through the admin settings API, reads the device and service descriptions, and browses
 * ContentDirectory from root "0" to the library container and on to the movie. From there it
 * fetches the media, subtitle and art URLs that the DIDL result hands out. BrowseAsync and
 * SoapAsync both wrap Soap, which builds the SOAP envelope and SOAPACTION header. The test ends by
 * showing that a forwarded request and a switched-off server both get 404.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Marquee.Server.Dlna;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Marquee.Server.Tests.Jobs.Playback;

/// <summary>The DLNA media server as a TV reaches it, over a real loopback connection (home network), advertiser left out.</summary>
[Collection("app")]
public sealed class DlnaServerJobTests(KestrelApp app) : IClassFixture<KestrelApp>
{
    [Fact]
    public async Task Dlna_server_when_enabled_describes_browses_and_serves_media_subtitles_and_art()
    {
        // KestrelApp strips SsdpAdvertiser from the services, so enabling the server here never
        // multicasts; this confirms the removal held.
        Assert.DoesNotContain(app.Services.GetServices<IHostedService>(), s => s is SsdpAdvertiser);
        var admin = await app.AdminAsync();
        var tv = app.Client();
        // The poster gives the item art, so the DIDL later carries a /dlna/art/ link for it.
        var (item, file) = await PlaybackMedia.AddMovieAsync(app, poster: "/keanu.png");
        // Before any settings change the server is off, and its description answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await tv.GetAsync("/dlna/description.xml")).StatusCode);

        var cfg = await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/dlna-server");
        Assert.False(cfg.GetProperty("enabled").GetBoolean());
        // The first offered profile id is reused in every PUT, so the saved selection can be
        // compared against it.
        var profile = cfg.GetProperty("profiles")[0].GetProperty("id").GetGuid();
        // A whitespace-only name is refused with 400, even with enabled set and a valid profile.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/settings/dlna-server", new { enabled = true, name = " ", profiles = new[] { profile } })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/settings/dlna-server", new { enabled = true, name = "Test DMS", profiles = new[] { profile } })).StatusCode);

        // "selected" reports back the profile list that was just saved.
        Assert.Equal(profile, (await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings/dlna-server")).GetProperty("selected")[0].GetGuid());

        var desc = XDocument.Parse(await tv.GetStringAsync("/dlna/description.xml"));
        XNamespace d = "urn:schemas-upnp-org:device-1-0";
        Assert.Equal("Test DMS", desc.Descendants(d + "friendlyName").Single().Value);
        // The UDN must begin with "uuid:", as UPnP device descriptions require.
        Assert.StartsWith("uuid:", desc.Descendants(d + "UDN").Single().Value);
        Assert.Contains("Browse", await tv.GetStringAsync("/dlna/cd.xml"));
        Assert.Contains("GetProtocolInfo", await tv.GetStringAsync("/dlna/cm.xml"));

        // Root → the library → the movie, following the object ids and links the DIDL gives.
        var root = await BrowseAsync(tv, "0");
        // The first container in the root's DIDL is taken as the library.
        var library = Regex.Match(root, "<container id=\"([^\"]+)\"").Groups[1].Value;
        var items = await BrowseAsync(tv, library);
        Assert.Contains("<dc:title>Clip</dc:title>", items);
        // These patterns pull absolute http URLs out of the DIDL text, stopping at a quote or '<'.
        // Later only the path and query are sent, against the client's own base address.
        var media = Regex.Match(items, @"http://[^<""]+/dlna/media/[^<""]+").Value;
        // The media URL carries the file id in "N" form (32 hex digits, no dashes).
        Assert.Contains($"{file:N}", media);
        var sub = Regex.Match(items, @"http://[^<""]+/dlna/sub/[^<""]+\.srt").Value;
        var art = Regex.Match(items, @"http://[^<""]+/dlna/art/[^<""]+").Value;
        Assert.Contains($"{item:N}", art);

        using (var req = new HttpRequestMessage(HttpMethod.Get, new Uri(media).PathAndQuery))
        {
            // Range 0-9 asks for the first ten bytes; a 206 reply shows the media route honours
            // byte ranges.
            req.Headers.Range = new RangeHeaderValue(0, 9);
            var got = await tv.SendAsync(req);
            Assert.Equal(HttpStatusCode.PartialContent, got.StatusCode);
            Assert.Equal("video/mp4", got.Content.Headers.ContentType!.MediaType);
        }
        var srt = await tv.GetStringAsync(new Uri(sub).PathAndQuery);
        // The sidecar is served as SRT with its original timing: the single cue from 1 s to 2 s.
        Assert.Contains("00:00:01,000 --> 00:00:02,000", srt);
        Assert.Contains("Hello there", srt);
        var poster = await tv.GetAsync(new Uri(art).PathAndQuery);
        Assert.Equal(HttpStatusCode.OK, poster.StatusCode);
        Assert.Equal("image/png", poster.Content.Headers.ContentType!.MediaType);

        var cm = await SoapAsync(tv, "cm", "ConnectionManager", "GetProtocolInfo", "");
        Assert.Contains("http-get:*:video/mp4:*", cm);
        // GetSystemUpdateID is expected to report 1.
        Assert.Contains("<Id>1</Id>", await SoapAsync(tv, "cd", "ContentDirectory", "GetSystemUpdateID", ""));
        // BrowseMetadata on an unknown object id must come back as a SOAP fault: HTTP 500 carrying
        // UPnP error code 701.
        var missing = await tv.SendAsync(Soap("cd", "ContentDirectory", "Browse", "<ObjectID>nope</ObjectID><BrowseFlag>BrowseMetadata</BrowseFlag>"));
        Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
        Assert.Contains("<errorCode>701</errorCode>", await missing.Content.ReadAsStringAsync());

        // Home network only: a forwarded request is turned away; switched off, nothing answers.
        using (var fwd = new HttpRequestMessage(HttpMethod.Get, "/dlna/description.xml"))
        {
            // The request still arrives over loopback, yet carrying X-Forwarded-For is enough for
            // it to be answered 404.
            fwd.Headers.Add("X-Forwarded-For", "203.0.113.9");
            Assert.Equal(HttpStatusCode.NotFound, (await tv.SendAsync(fwd)).StatusCode);
        }
        // Name and profiles are sent unchanged with enabled false. After this, even a media URL
        // handed out earlier answers 404.
        await admin.PutAsJsonAsync("/api/admin/settings/dlna-server", new { enabled = false, name = "Test DMS", profiles = new[] { profile } });
        Assert.Equal(HttpStatusCode.NotFound, (await tv.GetAsync(new Uri(media).PathAndQuery)).StatusCode);
    }

    /// <summary>
    /// Browses the direct children of an object. RequestedCount 0 means all children in UPnP. It
    /// asserts that at least one child came back and returns the Result text, which is the
    /// DIDL-Lite document unescaped by XDocument.
    /// </summary>
    private static async Task<string> BrowseAsync(HttpClient tv, string id)
    {
        var reply = XDocument.Parse(await SoapAsync(tv, "cd", "ContentDirectory", "Browse",
            $"<ObjectID>{id}</ObjectID><BrowseFlag>BrowseDirectChildren</BrowseFlag><Filter>*</Filter><StartingIndex>0</StartingIndex><RequestedCount>0</RequestedCount><SortCriteria></SortCriteria>"));
        // The names are unqualified, so this only matches if the server writes its output
        // arguments without a namespace.
        Assert.NotEqual("0", reply.Descendants("NumberReturned").Single().Value);
        return reply.Descendants("Result").Single().Value;
    }

    /// <summary>
    /// Builds, but does not send, a POST to /dlna/{path}/control. For example, Soap("cd",
    /// "ContentDirectory", "Browse", args) targets /dlna/cd/control with the header value
    /// "urn:schemas-upnp-org:service:ContentDirectory:1#Browse" in quotes.
    /// </summary>
    private static HttpRequestMessage Soap(string path, string service, string action, string args)
    {
        var type = $"urn:schemas-upnp-org:service:{service}:1";
        var req = new HttpRequestMessage(HttpMethod.Post, $"/dlna/{path}/control")
        {
            Content = new StringContent($"<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:{action} xmlns:u=\"{type}\">{args}</u:{action}></s:Body></s:Envelope>", Encoding.UTF8, "text/xml"),
        };
        req.Headers.TryAddWithoutValidation("SOAPACTION", $"\"{type}#{action}\"");
        return req;
    }

    /// <summary>
    /// Sends the action and fails the test on any non-success status, using the response body as
    /// the assertion message.
    /// </summary>
    private static async Task<string> SoapAsync(HttpClient tv, string path, string service, string action, string args)
    {
        var res = await tv.SendAsync(Soap(path, service, action, args));
        var body = await res.Content.ReadAsStringAsync();
        Assert.True(res.IsSuccessStatusCode, body);
        return body;
    }
}
