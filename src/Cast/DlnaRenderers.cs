/*
 * Finds DLNA media renderers at addresses the admin listed, and controls them by SOAP. FindAsync
 * probes all addresses at once, answering each from the per-address cache when it is fresh, or
 * else through DiscoverAsync: a unicast M-SEARCH, a wait of up to three seconds for that host's
 * LOCATION, then a read of the device description for its AVTransport and ConnectionManager
 * control URLs. Every renderer found is also filed by Id in a second dictionary, so Known can hand
 * it back to later calls. The load, play, pause, stop, seek, status and sink-type calls all go
 * through SoapAsync, which turns transport errors, unreadable replies and device faults into
 * DlnaException.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace Marquee.Server.Cast;

/// <summary>What a renderer's AVTransport reports: its transport state, and position and length in seconds when known.</summary>
public sealed record DlnaStatus(string State, double? Position, double? Duration);

/// <summary>
/// The server as a UPnP control point for the renderers at the addresses the admin chose: finds each by an SSDP
/// M-SEARCH sent straight to its address (never multicast), reads its device description, and drives its
/// AVTransport with SOAP. Device faults come back as <see cref="DlnaException"/> carrying the UPnP error code.
/// </summary>
public sealed class DlnaRenderers(IHttpClientFactory http, ILogger<DlnaRenderers> log)
{
    /// <summary>
    /// XML namespaces of the device description, the SOAP envelope, and the UPnP error detail
    /// inside a fault. Elements are matched by full name against these.
    /// </summary>
    private const string DeviceNs = "urn:schemas-upnp-org:device-1-0";
    private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
    private const string ControlNs = "urn:schemas-upnp-org:control-1-0";
    /// <summary>
    /// Misses are cached as well as hits, so an address where nothing answered is not probed again
    /// for ten minutes unless the caller asks for a refresh.
    /// </summary>
    private static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Renderers by Id (UDN, or LOCATION when there is none). Entries are only added or replaced
    /// here, so Known still finds a renderer after its address entry goes stale.
    /// </summary>
    private readonly ConcurrentDictionary<string, DlnaRenderer> _known = new();
    /// <summary>
    /// Keyed by the address string exactly as given, including strings that are not IP addresses. A
    /// null Renderer records that nothing usable answered.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DlnaRenderer? Renderer, DateTime FoundAtUtc)> _byAddress = new();

    /// <summary>The renderers answering at <paramref name="addresses"/>; cached for ten minutes unless <paramref name="refresh"/>.</summary>
    public async Task<IReadOnlyList<DlnaRenderer>> FindAsync(bool refresh, List<string> addresses, CancellationToken ct)
    {
        // Each address gets its own probe with its own three-second wait, so a refresh takes about
        // as long as the slowest address, not the sum of them all.
        var found = await Task.WhenAll(addresses.Select(async a =>
        {
            if (!refresh && _byAddress.TryGetValue(a, out var hit) && DateTime.UtcNow - hit.FoundAtUtc < CacheTime)
                return hit.Renderer;
            DlnaRenderer? r = null;
            // A string that does not parse as an IP address yields null without a probe, and that
            // null is cached like any other miss.
            try { r = IPAddress.TryParse(a, out var ip) ? await DiscoverAsync(ip, ct) : null; }
            catch (Exception ex) when (ex is SocketException or HttpRequestException or TaskCanceledException or System.Xml.XmlException or UriFormatException)
            {
                // If the caller cancelled, the exception is rethrown so cancellation is not
                // mistaken for an empty address. Exception types outside the filter list also
                // propagate out of Task.WhenAll.
                if (ct.IsCancellationRequested) throw;
                log.LogDebug(ex, "No renderer at {Address}", a);
            }
            // Written on hits from discovery and on misses alike; this restarts the ten-minute
            // window for the address.
            _byAddress[a] = (r, DateTime.UtcNow);
            if (r is not null) _known[r.Id] = r;
            return r;
        }));
        // Task.WhenAll keeps address order, so when two addresses lead to the same device Id, the
        // first one listed wins.
        return found.OfType<DlnaRenderer>().DistinctBy(r => r.Id).ToList();
    }

    /// <summary>
    /// Only renderers that FindAsync has found at some point during this process are known; any
    /// other id gives null.
    /// </summary>
    public DlnaRenderer? Known(string id) => _known.TryGetValue(id, out var r) ? r : null;

    /// <summary>The MIME types in the renderer's ConnectionManager Sink list; empty when it has none to ask.</summary>
    public async Task<List<string>> SinkTypesAsync(DlnaRenderer r, CancellationToken ct)
    {
        // Without a ConnectionManager service there is nothing to ask, so no request is sent.
        if (r.ConnectionManager is null || r.ConnectionManagerType is null) return [];
        var reply = await SoapAsync(r.ConnectionManager, r.ConnectionManagerType, "GetProtocolInfo", [], ct);
        // Each protocolInfo entry is protocol:network:contentFormat:extra; the third field is the
        // MIME type. For example, "http-get:*:video/mp4:DLNA.ORG_PN=AVC" gives "video/mp4".
        // Entries with fewer than three fields are dropped, and the rest are lowercased and
        // de-duplicated.
        return (Value(reply, "Sink") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split(':'))
            .Where(p => p.Length >= 3)
            .Select(p => p[2].ToLowerInvariant())
            .Distinct()
            .ToList();
    }

    /// <summary>Hands the renderer a URL with DIDL-Lite metadata, then plays it and seeks to the start when asked.</summary>
    public async Task LoadAsync(DlnaRenderer r, string url, string mime, string title, bool play, double startSeconds, CancellationToken ct)
    {
        XNamespace didl = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        XNamespace dc = "http://purl.org/dc/elements/1.1/";
        XNamespace upnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";
        // A single item whose res carries the URL and a protocolInfo built from mime; for example
        // "video/mp4" gives "http-get:*:video/mp4:*". The class is videoItem whatever the mime is.
        var meta = new XElement(didl + "DIDL-Lite",
            new XAttribute(XNamespace.Xmlns + "dc", dc), new XAttribute(XNamespace.Xmlns + "upnp", upnp),
            new XElement(didl + "item", new XAttribute("id", "0"), new XAttribute("parentID", "-1"), new XAttribute("restricted", "1"),
                new XElement(dc + "title", title),
                new XElement(upnp + "class", "object.item.videoItem"),
                new XElement(didl + "res", new XAttribute("protocolInfo", $"http-get:*:{mime}:*"), url)));
        // The metadata is sent as the text of an argument element, so its markup is escaped once
        // more inside the SOAP envelope.
        await SoapAsync(r.AvTransport, r.AvTransportType, "SetAVTransportURI",
            [("InstanceID", "0"), ("CurrentURI", url), ("CurrentURIMetaData", meta.ToString(SaveOptions.DisableFormatting))], ct);
        // The steps run in order: set the URI, then Play if asked, then Seek. A start of zero or
        // less skips the seek.
        if (play) await PlayAsync(r, ct);
        if (startSeconds > 0) await SeekAsync(r, startSeconds, ct);
    }

    /// <summary>
    /// InstanceID 0 addresses the renderer's single transport instance in every AVTransport call
    /// here. Speed "1" is normal speed.
    /// </summary>
    public Task PlayAsync(DlnaRenderer r, CancellationToken ct) =>
        SoapAsync(r.AvTransport, r.AvTransportType, "Play", [("InstanceID", "0"), ("Speed", "1")], ct);

    public Task PauseAsync(DlnaRenderer r, CancellationToken ct) =>
        SoapAsync(r.AvTransport, r.AvTransportType, "Pause", [("InstanceID", "0")], ct);

    public Task StopAsync(DlnaRenderer r, CancellationToken ct) =>
        SoapAsync(r.AvTransport, r.AvTransportType, "Stop", [("InstanceID", "0")], ct);

    /// <summary>
    /// The target is relative track time in whole seconds, for example 3725.4 s gives "1:02:05".
    /// </summary>
    public Task SeekAsync(DlnaRenderer r, double seconds, CancellationToken ct) =>
        SoapAsync(r.AvTransport, r.AvTransportType, "Seek",
            [("InstanceID", "0"), ("Unit", "REL_TIME"), ("Target", Clock(seconds))], ct);

    public async Task<DlnaStatus> StatusAsync(DlnaRenderer r, CancellationToken ct)
    {
        // The two queries run one after the other. A missing CurrentTransportState becomes "", and
        // unreadable or NOT_IMPLEMENTED times become null.
        var transport = await SoapAsync(r.AvTransport, r.AvTransportType, "GetTransportInfo", [("InstanceID", "0")], ct);
        var position = await SoapAsync(r.AvTransport, r.AvTransportType, "GetPositionInfo", [("InstanceID", "0")], ct);
        return new DlnaStatus(Value(transport, "CurrentTransportState") ?? "",
            Seconds(Value(position, "RelTime")), Seconds(Value(position, "TrackDuration")));
    }

    /// <summary>The server's LAN IPv4 addresses on interfaces that are up.</summary>
    public static IEnumerable<IPAddress> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(u => u.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)
                && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
            .ToList();

    /// <summary>H:MM:SS as UPnP writes times.</summary>
    internal static string Clock(double seconds)
    {
        // Rounds to whole seconds and clamps negatives to 0. Hours use TotalHours and do not wrap,
        // so 90000 s gives "25:00:00".
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";
    }

    /// <summary>Seconds from "H:MM:SS[.fff]"; null for NOT_IMPLEMENTED or anything unreadable.</summary>
    internal static double? Seconds(string? clock)
    {
        // For example, "0:01:30.500" gives 90.5. "NOT_IMPLEMENTED" has no colons, so it splits
        // into one part and yields null.
        var parts = clock?.Split(':');
        if (parts is not { Length: 3 }) return null;
        // NumberStyles.None rejects signs and spaces in the hour and minute fields. Minutes are
        // not range-checked, so "0:75:00" gives 4500.
        return int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var h)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var m)
            && double.TryParse(parts[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var s)
            ? h * 3600 + m * 60 + s : null;
    }

    /// <summary>An M-SEARCH sent to the address itself, then the device description at the LOCATION it answers with.</summary>
    private async Task<DlnaRenderer?> DiscoverAsync(IPAddress address, CancellationToken ct)
    {
        // SSDP port at the renderer's own unicast address.
        var target = new IPEndPoint(address, 1900);
        using var udp = new UdpClient(address.AddressFamily);
        var search = Encoding.ASCII.GetBytes(
            $"M-SEARCH * HTTP/1.1\r\nHOST: {target}\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\n" +
            "ST: urn:schemas-upnp-org:device:MediaRenderer:1\r\n\r\n");
        await udp.SendAsync(search, target, ct);
        // Three-second reply window, linked so that the caller's cancellation still ends the wait
        // at once.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(TimeSpan.FromSeconds(3));
        Uri? location = null;
        try
        {
            // Packets from other hosts are skipped. A reply without a readable LOCATION leaves
            // location null, so the loop keeps reading until the window closes.
            while (location is null)
            {
                var got = await udp.ReceiveAsync(wait.Token);
                if (!got.RemoteEndPoint.Address.Equals(address)) continue;
                // The slice l[9..] drops the nine characters of "LOCATION:" before the URL is
                // parsed.
                location = Encoding.ASCII.GetString(got.Buffer).Split("\r\n")
                    .Where(l => l.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))
                    .Select(l => Uri.TryCreate(l[9..].Trim(), UriKind.Absolute, out var u) ? u : null)
                    .FirstOrDefault();
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the three-second timeout lands here and means nobody answered. A cancellation
            // by the caller propagates.
            return null;
        }

        var client = http.CreateClient("dlna");
        // HTTP and XML errors from this point propagate to FindAsync, which logs them and treats
        // the address as empty.
        var doc = XDocument.Parse(await client.GetStringAsync(location, ct));
        XNamespace ns = DeviceNs;
        // The first device anywhere in the tree, including embedded ones, whose deviceType
        // contains ":MediaRenderer:".
        var device = doc.Descendants(ns + "device")
            .FirstOrDefault(d => ((string?)d.Element(ns + "deviceType"))?.Contains(":MediaRenderer:") == true);
        if (device is null) return null;
        var baseUri = Uri.TryCreate((string?)doc.Root?.Element(ns + "URLBase"), UriKind.Absolute, out var b) ? b : location;
        (Uri Url, string Type)? Service(string kind) => device.Descendants(ns + "service")
            .Where(s => ((string?)s.Element(ns + "serviceType"))?.Contains($":{kind}:") == true)
            .Select(s => ((Uri, string)?)(new Uri(baseUri, ((string?)s.Element(ns + "controlURL") ?? "").Trim()),
                ((string?)s.Element(ns + "serviceType"))!.Trim()))
            .FirstOrDefault();
        // A device without AVTransport cannot be driven, so it is not returned as a renderer.
        if (Service("AVTransport") is not { } av) return null;
        // ConnectionManager is optional. Its URL and type stay null when it is absent, and
        // SinkTypesAsync then returns an empty list.
        var cm = Service("ConnectionManager");
        // Id falls back to the LOCATION URL and the name to the IP text. The last argument is this
        // server's own address toward the renderer.
        return new DlnaRenderer(
            ((string?)device.Element(ns + "UDN"))?.Trim() ?? location.ToString(),
            ((string?)device.Element(ns + "friendlyName"))?.Trim() ?? address.ToString(),
            ((string?)device.Element(ns + "manufacturer"))?.Trim(),
            ((string?)device.Element(ns + "modelName"))?.Trim(),
            location, av.Url, av.Type, cm?.Url, cm?.Type, Facing(address));
    }

    /// <summary>The server's own address on the route to the renderer (a connected UDP socket sends nothing).</summary>
    internal static IPAddress Facing(IPAddress address)
    {
        // Connecting a UDP socket only picks a route and a local endpoint; no packet is sent. This
        // makes LocalEndPoint non-null after Connect.
        using var s = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        s.Connect(address, 1900);
        return ((IPEndPoint)s.LocalEndPoint!).Address;
    }

    /// <summary>One SOAP action; the response element, or a <see cref="DlnaException"/> with the UPnP error code.</summary>
    private async Task<XElement> SoapAsync(Uri control, string serviceType, string action,
        (string Name, string Value)[] args, CancellationToken ct)
    {
        XNamespace s = SoapNs;
        // The action element sits in the service-type namespace, for example
        // "urn:schemas-upnp-org:service:AVTransport:1". The argument elements below carry no
        // namespace.
        XNamespace u = serviceType;
        var envelope = new XDocument(new XElement(s + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", s), new XAttribute(s + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
            new XElement(s + "Body", new XElement(u + action, new XAttribute(XNamespace.Xmlns + "u", u),
                args.Select(a => new XElement(a.Name, a.Value))))));
        // The envelope is sent unformatted as text/xml in UTF-8.
        using var request = new HttpRequestMessage(HttpMethod.Post, control)
        {
            Content = new StringContent(envelope.Declaration + envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
        };
        // Gives the header value text/xml; charset="utf-8", with the charset in quotes.
        request.Content.Headers.ContentType!.CharSet = "\"utf-8\"";
        // Quoted "serviceType#action", added without header validation, for example
        // "urn:schemas-upnp-org:service:AVTransport:1#Play".
        request.Headers.TryAddWithoutValidation("SOAPACTION", $"\"{serviceType}#{action}\"");
        string body;
        HttpResponseMessage response;
        try
        {
            // Connection errors, and timeouts that the caller did not cause, become a
            // DlnaException with no error code. The caller's own cancellation propagates as it is.
            response = await http.CreateClient("dlna").SendAsync(request, ct);
            body = await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new DlnaException($"{action} failed: {ex.Message}", null, ex);
        }
        using (response)
        {
            XDocument doc;
            // A body that is not XML, such as an HTML error page, becomes "Play failed: HTTP 500"
            // or similar, even when the status itself was a success.
            try { doc = XDocument.Parse(body); }
            catch (System.Xml.XmlException ex)
            {
                throw new DlnaException($"{action} failed: HTTP {(int)response.StatusCode}", null, ex);
            }
            XNamespace c = ControlNs;
            // Either a non-success status or a SOAP Fault anywhere in the reply counts as a
            // failure.
            if (!response.IsSuccessStatusCode || doc.Descendants(s + "Fault").Any())
            {
                // The UPnPError detail supplies the message and code. Without it, the message
                // falls back to the HTTP status and the code is null.
                var error = doc.Descendants(c + "UPnPError").FirstOrDefault();
                throw new DlnaException(
                    (string?)error?.Element(c + "errorDescription") ?? $"{action} failed: HTTP {(int)response.StatusCode}",
                    (string?)error?.Element(c + "errorCode"));
            }
            // Fallbacks in order: the ActionResponse element, then the first child of Body, then
            // an empty element. The last one makes Value lookups give null instead of failing.
            return doc.Descendants(u + (action + "Response")).FirstOrDefault()
                ?? doc.Descendants(s + "Body").Elements().FirstOrDefault()
                ?? new XElement(action + "Response");
        }
    }

    /// <summary>
    /// Matches by local name only, among direct children, so argument elements in any namespace are
    /// found. The first match's text is returned, or null.
    /// </summary>
    private static string? Value(XElement reply, string name) =>
        reply.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
}
