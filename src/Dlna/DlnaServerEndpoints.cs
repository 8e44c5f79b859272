/*
 * Exposes a UPnP/DLNA media server over HTTP under /dlna, plus admin endpoints that read and save
 * its settings. Every /dlna request first passes a filter that answers 404 unless the caller is on
 * a local network and the feature is enabled. After that, renderers fetch the device description
 * and service descriptions, send SOAP actions to the control URLs, then stream media, subtitles
 * and artwork through URLs that embed a profile id and a file id. ReadSoapAsync parses incoming
 * actions, and Soap or Fault build the replies. Browsing and file lookup go to DlnaServer.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Marquee.Server.Cast;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;
using Marquee.Server.Playback;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;
namespace Marquee.Server.Dlna;

/// <summary>UPnP/DLNA media server endpoints.</summary>
public static class DlnaServerEndpoints {
    public static void MapDlnaServerEndpoints(this WebApplication app) {
        // The filter checks the network before reading settings, so callers from elsewhere never
        // cause a settings lookup. Both rejections return 404 rather than 403, so the endpoints
        // look absent instead of forbidden.
        var endpoints = app.MapGroup("/dlna").AllowAnonymous().AddEndpointFilter(async (ctx, next) => {
            var http = ctx.HttpContext;
            if (!FromHomeNetwork(http)) return Results.NotFound();
            var settings = http.RequestServices.GetRequiredService<SettingsService>();
            var cfg = await settings.GetAsync<DlnaServerSettings>(http.RequestAborted);
            if (!cfg.Enabled) return Results.NotFound();
            return await next(ctx);
        });
        endpoints.MapGet("/description.xml", async (SettingsService settings, CancellationToken ct) => {
            var cfg = await DlnaServer.SettingsAsync(settings, ct);
            return Results.Text(Description(cfg.Name, cfg.DeviceId), "text/xml; charset=utf-8");
        });
        // The route constraint accepts only "cd" or "cm". SUBSCRIBE echoes the caller's SID when
        // it sends one and otherwise issues a fresh uuid, always with a fixed 1800-second timeout.
        // This handler stores no subscription state, and UNSUBSCRIBE simply returns 200.
        endpoints.MapMethods("/{service:regex(^(cd|cm)$)}/events", ["SUBSCRIBE", "UNSUBSCRIBE"], (HttpContext http) => {
            if (HttpMethods.Equals(http.Request.Method, "SUBSCRIBE")) {
                var existing = http.Request.Headers["SID"].ToString();
                http.Response.Headers["SID"] = string.IsNullOrEmpty(existing) ? $"uuid:{Guid.NewGuid()}" : existing;
                http.Response.Headers["TIMEOUT"] = "Second-1800";
            }
            return Results.Ok();
        });
        endpoints.MapGet("/cd.xml", () => Results.Text(ContentDirectoryScpd, "text/xml; charset=utf-8"));
        endpoints.MapGet("/cm.xml", () => Results.Text(ConnectionManagerScpd, "text/xml; charset=utf-8"));
        endpoints.MapGet("/icon.png", (IWebHostEnvironment env) => {
            var file = Path.Combine(env.WebRootPath ?? "", "icon-192.png");
            return File.Exists(file) ? Results.File(file, "image/png") : Results.NotFound();
        });
        endpoints.MapPost("/cd/control", async (HttpContext http, DlnaServer server, CancellationToken ct) => {
            var (action, args) = await ReadSoapAsync(http, ct);
            // Built from the request's Host header, so the links in the DIDL result point back at
            // whichever address the renderer used to reach the server.
            var baseUrl = $"http://{http.Request.Host}";
            switch (action) {
                case "Browse":
                    // Missing or unparsable StartingIndex and RequestedCount become 0, and a
                    // missing ObjectID means the root "0". Any BrowseFlag other than
                    // "BrowseMetadata", including a missing one, is treated as a request for
                    // direct children.
                    var browse = await server.BrowseAsync(args.GetValueOrDefault("ObjectID") ?? "0", args.GetValueOrDefault("BrowseFlag") != "BrowseMetadata", int.TryParse(args.GetValueOrDefault("StartingIndex"), out var start) ? start : 0, int.TryParse(args.GetValueOrDefault("RequestedCount"), out var count) ? count : 0, baseUrl, ct);
                    // A null result means the object id was not found, which maps to UPnP error
                    // 701.
                    if (browse == null) return Fault(701, "No such object");
                    // The DIDL string is escaped by Soap, so it travels as text inside the Result
                    // element. UpdateID is fixed at "1", matching GetSystemUpdateID.
                    return Soap("ContentDirectory", action, ("Result", browse.Didl), ("NumberReturned", browse.Returned.ToString()), ("TotalMatches", browse.Total.ToString()), ("UpdateID", "1"));
                case "GetSearchCapabilities": return Soap("ContentDirectory", action, ("SearchCaps", ""));
                case "GetSortCapabilities": return Soap("ContentDirectory", action, ("SortCaps", ""));
                case "GetSystemUpdateID": return Soap("ContentDirectory", action, ("Id", "1"));
                // Returns a feature list document that names container "0" as holding video items.
                // Soap escapes it like any other value.
                case "X_GetFeatureList": return Soap("ContentDirectory", action, ("FeatureList", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Features xmlns=\"urn:schemas-upnp-org:av:avs\"><Feature name=\"samsung.com_BASICVIEW\" version=\"1\"><container id=\"0\" type=\"object.item.videoItem\"/></Feature></Features>"));
                default: return Fault(401, "Invalid Action");
            }
        });
        endpoints.MapPost("/cm/control", async (HttpContext http, CancellationToken ct) => {
            var (action, _) = await ReadSoapAsync(http, ct);
            return action switch {
                "GetProtocolInfo" => Soap("ConnectionManager", action, ("Source", string.Join(",", ((string[])["video/mp4", "video/x-matroska", "video/mpeg", "video/x-msvideo", "video/webm"]).Select(m => "http-get:*:" + m + ":*"))), ("Sink", "")),
                "GetCurrentConnectionIDs" => Soap("ConnectionManager", action, ("ConnectionIDs", "0")),
                "GetCurrentConnectionInfo" => Soap("ConnectionManager", action, ("RcsID", "-1"), ("AVTransportID", "-1"), ("ProtocolInfo", ""), ("PeerConnectionManager", ""), ("PeerConnectionID", "-1"), ("Direction", "Output"), ("Status", "OK")),
                _ => Fault(401, "Invalid Action"),
            };
        });
        endpoints.MapMethods("/media/{profile:guid}/{file}", ["GET", "HEAD"], async (Guid profile, string file, HttpContext http, DlnaServer server, NetworkShareConnector shares, CancellationToken ct) => {
            (MediaFile File, DlnaServer.Viewer Viewer) found = default;
            // The file segment looks like "<32 hex digits>.mkv". Only the part before the first
            // '.' is parsed, and it must be in "N" format. The lookup runs only when that parse
            // succeeds, and it yields a nullable file/viewer pair keyed by profile.
            if (!(!Guid.TryParseExact(file.Split('.')[0], "N", out var id)) && await server.FileAsync(profile, id, ct) is var match and not null)
                found = match.Value;
            if (found.File == null) return Results.NotFound();
            // Runs before File.Exists because the path may sit on a network share that has to be
            // connected first; otherwise a valid file could look missing.
            await shares.EnsureConnectedAsync(found.File.Path, ct);
            if (!File.Exists(found.File.Path)) return Results.NotFound();
            http.Response.Headers["transferMode.dlna.org"] = "Streaming";
            http.Response.Headers["contentFeatures.dlna.org"] = "DLNA.ORG_OP=01;DLNA.ORG_CI=0;DLNA.ORG_FLAGS=01700000000000000000000000000000";
            // Range processing lets renderers seek and resume. Because the route also accepts
            // HEAD, clients can probe the size and headers without a body.
            return Results.File(found.File.Path, CastEndpoints.MimeOf(found.File.Path), enableRangeProcessing: true);
        });
        endpoints.MapGet("/sub/{profile:guid}/{file:guid}/{key}.srt", async (Guid profile, Guid file, string key, DlnaServer server, SubtitleConverter converter, NetworkShareConnector shares, CancellationToken ct) => {
            if (await server.FileAsync(profile, file, ct) is not { } found) return Results.NotFound();
            // Picks the first subtitle whose key matches and which is text-based. Image subtitles
            // are skipped, so asking for them returns 404.
            var sub = LibraryScanner.Deserialize(found.Item1.SubtitlesJson).FirstOrDefault(x => x.Key == key && x.IsText);
            if (sub == null) return Results.NotFound();
            // An external subtitle file may live on a different share than the video, so that
            // path's share is connected when it exists.
            await shares.EnsureConnectedAsync(sub.ExternalPath ?? found.Item1.Path, ct);
            var vtt = await converter.GetVttAsync(found.Item1.Id, found.Item1.Path, sub, ct);
            // The converter returns a path to a VTT file. Its contents are read and converted to
            // SRT for renderers that take SRT.
            return Results.Text(DlnaServer.VttToSrt(await File.ReadAllTextAsync(vtt, ct)), "text/srt; charset=utf-8");
        });
        endpoints.MapGet("/art/{item}", async (string item, DlnaServer server, AppPaths paths, IHttpClientFactory httpFactory, MetadataHealth health, CancellationToken ct) => {
            MediaItem? media = null;
            // Accepts ids such as "<hex>.jpg" and ignores the extension. A poster must be longer
            // than one character, so an empty value or a lone "/" counts as no artwork.
            if (!(!Guid.TryParseExact(item.Split('.')[0], "N", out var id)) && await server.ArtworkItemAsync(id, ct) is var m && m?.Poster is { Length: > 1 })
                media = m;
            if (media == null) return Results.NotFound();
            // Requests the "w342" size with the leading slash removed. The helper returns null
            // when no image can be cached, which becomes 404.
            var path = await BrowseEndpoints.CachedImageAsync(paths, httpFactory, health, "w342", media.Poster!.TrimStart('/'), ct);
            // Any path that does not end in ".png" is served as JPEG.
            return path == null ? Results.NotFound() : Results.File(path, path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
        });
    }
    public static void MapDlnaServerAdminEndpoints(this RouteGroupBuilder admin) {
        admin.MapGet("/settings/dlna-server", async (SettingsService settings, MarqueeDb db, CancellationToken ct) => {
            var cfg = await DlnaServer.SettingsAsync(settings, ct);
            // Lists only profiles whose account has no LinkedServerId and is not disabled, ordered
            // by account name and then profile name. hasPin exposes only whether a PIN hash
            // exists, never the hash itself.
            var profiles = await db.Profiles.AsNoTracking().Join(db.Users.AsNoTracking().Where(u => u.LinkedServerId == null), p => p.UserId, u => u.Id, (p, u) => new { p.Id, p.Name, p.Avatar, p.IsKids, p.MaxAge, hasPin = p.PinHash != null, account = u.Username, u.Disabled }).Where(x => !x.Disabled).OrderBy(x => x.account).ThenBy(x => x.Name).ToListAsync(ct);
            // running is always reported as true.
            return Results.Ok(new { cfg.Enabled, cfg.Name, selected = cfg.Profiles, profiles, running = true });
        });
        admin.MapPut("/settings/dlna-server", async (SettingsRequest req, SettingsService settings, CancellationToken ct) => {
            var name = req.Name.Trim();
            // The name is trimmed first, so a name of only spaces counts as empty. The trimmed
            // length must be between 1 and 60.
            if (name.Length is 0 or > 60) return Results.BadRequest(new { error = "invalid_name" });
            var cfg = await DlnaServer.SettingsAsync(settings, ct);
            cfg.Enabled = req.Enabled;
            cfg.Name = name;
            // Duplicates are removed before the cap, so 25 ids containing 3 repeats give 22
            // distinct ids, of which the first 20 are kept.
            cfg.Profiles = [.. req.Profiles.Distinct().Take(20)];
            await settings.SaveAsync(cfg, ct);
            return Results.NoContent();
        });
    }
    public sealed record SettingsRequest(bool Enabled, string Name, List<Guid> Profiles);
    internal static bool FromHomeNetwork(HttpContext http) {
        if (http.Request.Headers.ContainsKey("X-Forwarded-For") || http.Request.Headers.ContainsKey("X-Original-For") || http.Request.Headers.ContainsKey("Forwarded")) return false;
        var remote = http.Connection.RemoteIpAddress;
        return remote != null && NetworkAddress.IsLocal(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote);
    }
    /// <summary>
    /// Takes the action from the SOAPACTION header after '#', for example
    /// "urn:schemas-upnp-org:service:ContentDirectory:1#Browse" gives "Browse". If no element has
    /// that name, it falls back to the first child of Body, and that element's name becomes the
    /// returned action. Arguments come from the element's children; for duplicate names the first
    /// wins. Malformed XML keeps the header action and returns no arguments.
    /// </summary>
    private static async Task<(string Action, Dictionary<string, string> Args)> ReadSoapAsync(HttpContext http, CancellationToken ct) {
        using var reader = new StreamReader(http.Request.Body);
        var xml = await reader.ReadToEndAsync(ct);
        var header = http.Request.Headers["SOAPACTION"].ToString().Trim('"');
        var action = header.Contains('#') ? header[(header.IndexOf('#') + 1)..] : "";
        try {
            var body = DlnaServer.LoadSoap(xml);
            var element = body.Descendants().FirstOrDefault(e => e.Name.LocalName == action) ?? body.Descendants().FirstOrDefault(e => e.Parent?.Name.LocalName == "Body");
            return element == null ? (action, new Dictionary<string, string>()) : (element.Name.LocalName, element.Elements().GroupBy(e => e.Name.LocalName).ToDictionary(g => g.Key, g => g.First().Value));
        } catch (XmlException) {
            return (action, new Dictionary<string, string>());
        }
    }
    /// <summary>
    /// Wraps each value in an element named after it inside a u:{action}Response element, escaping
    /// values but not names. Callers pass only fixed names.
    /// </summary>
    private static IResult Soap(string service, string action, params (string Name, string Value)[] values) {
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>");
        xml.Append($"<u:{action}Response xmlns:u=\"urn:schemas-upnp-org:service:{service}:1\">");
        foreach (var (name, value) in values)
            xml.Append($"<{name}>{System.Security.SecurityElement.Escape(value)}</{name}>");
        xml.Append($"</u:{action}Response></s:Body></s:Envelope>");
        return Results.Text(xml.ToString(), "text/xml; charset=\"utf-8\"");
    }
    /// <summary>
    /// Returns HTTP 500 with a UPnPError detail block, the form UPnP control clients expect for
    /// action errors. Callers pass 401 for unknown actions and 701 for missing objects.
    /// </summary>
    private static IResult Fault(int code, string description) => Results.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">" + $"<errorCode>{code}</errorCode><errorDescription>{System.Security.SecurityElement.Escape(description)}</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>", "text/xml; charset=\"utf-8\"", statusCode: 500);
    /// <summary>
    /// The friendly name is escaped because administrators can set it. The model number keeps only
    /// the text before the first '+' of the app version. The icon, SCPD, control and event URLs
    /// here must match the routes mapped above.
    /// </summary>
    private static string Description(string name, string uuid) => $"""
                        <?xml version="1.0" encoding="utf-8"?>
                        <root xmlns="urn:schemas-upnp-org:device-1-0" xmlns:dlna="urn:schemas-dlna-org:device-1-0" xmlns:sec="http://www.sec.co.kr/dlna">
                          <specVersion><major>1</major><minor>0</minor></specVersion>
                          <device>
                            <dlna:X_DLNADOC>DMS-1.50</dlna:X_DLNADOC>
                            <deviceType>urn:schemas-upnp-org:device:MediaServer:1</deviceType>
                            <friendlyName>{System.Security.SecurityElement.Escape(name)}</friendlyName>
                            <manufacturer>NO-Dravetec</manufacturer>
                            <modelName>NO-Dravetec media server</modelName>
                            <modelNumber>{System.Security.SecurityElement.Escape(AppVersion.Current.Split('+')[0])}</modelNumber>
                            <UDN>uuid:{uuid}</UDN>
                            <sec:ProductCap>smi,DCM10,getMediaInfo.sec,getCaptionInfo.sec</sec:ProductCap>
                            <iconList><icon><mimetype>image/png</mimetype><width>192</width><height>192</height><depth>24</depth><url>/dlna/icon.png</url></icon></iconList>
                            <serviceList>
                              <service>
                                <serviceType>urn:schemas-upnp-org:service:ContentDirectory:1</serviceType>
                                <serviceId>urn:upnp-org:serviceId:ContentDirectory</serviceId>
                                <SCPDURL>/dlna/cd.xml</SCPDURL>
                                <controlURL>/dlna/cd/control</controlURL>
                                <eventSubURL>/dlna/cd/events</eventSubURL>
                              </service>
                              <service>
                                <serviceType>urn:schemas-upnp-org:service:ConnectionManager:1</serviceType>
                                <serviceId>urn:upnp-org:serviceId:ConnectionManager</serviceId>
                                <SCPDURL>/dlna/cm.xml</SCPDURL>
                                <controlURL>/dlna/cm/control</controlURL>
                                <eventSubURL>/dlna/cm/events</eventSubURL>
                              </service>
                            </serviceList>
                          </device>
                        </root>
                        """;
    /// <summary>
    /// Built once when the type is initialized, from the Arg and Var helpers. BrowseFlag is
    /// declared inline because it needs an allowed-value list that Var cannot express.
    /// </summary>
    private static readonly string ContentDirectoryScpd = "<?xml version=\"1.0\" encoding=\"utf-8\"?><scpd xmlns=\"urn:schemas-upnp-org:service-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion><actionList><action><name>Browse</name><argumentList>"
        + Arg("ObjectID", "in", "A_ARG_TYPE_ObjectID") + Arg("BrowseFlag", "in", "A_ARG_TYPE_BrowseFlag") + Arg("Filter", "in", "A_ARG_TYPE_Filter") + Arg("StartingIndex", "in", "A_ARG_TYPE_Index") + Arg("RequestedCount", "in", "A_ARG_TYPE_Count") + Arg("SortCriteria", "in", "A_ARG_TYPE_SortCriteria") + Arg("Result", "out", "A_ARG_TYPE_Result") + Arg("NumberReturned", "out", "A_ARG_TYPE_Count") + Arg("TotalMatches", "out", "A_ARG_TYPE_Count") + Arg("UpdateID", "out", "A_ARG_TYPE_UpdateID") + "</argumentList></action><action><name>GetSearchCapabilities</name><argumentList>" + Arg("SearchCaps", "out", "SearchCapabilities") + "</argumentList></action><action><name>GetSortCapabilities</name><argumentList>" + Arg("SortCaps", "out", "SortCapabilities") + "</argumentList></action><action><name>GetSystemUpdateID</name><argumentList>" + Arg("Id", "out", "SystemUpdateID") + "</argumentList></action></actionList><serviceStateTable>" + Var("A_ARG_TYPE_ObjectID", "string") + Var("A_ARG_TYPE_Result", "string") + Var("A_ARG_TYPE_Filter", "string") + Var("A_ARG_TYPE_SortCriteria", "string") + Var("A_ARG_TYPE_Index", "ui4") + Var("A_ARG_TYPE_Count", "ui4") + Var("A_ARG_TYPE_UpdateID", "ui4") + Var("SearchCapabilities", "string") + Var("SortCapabilities", "string") + Var("SystemUpdateID", "ui4", true) + "<stateVariable sendEvents=\"no\"><name>A_ARG_TYPE_BrowseFlag</name><dataType>string</dataType><allowedValueList><allowedValue>BrowseMetadata</allowedValue><allowedValue>BrowseDirectChildren</allowedValue></allowedValueList></stateVariable></serviceStateTable></scpd>";
    /// <summary>
    /// All three state variables are evented, set through Var's events flag.
    /// </summary>
    private static readonly string ConnectionManagerScpd = "<?xml version=\"1.0\" encoding=\"utf-8\"?><scpd xmlns=\"urn:schemas-upnp-org:service-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion><actionList><action><name>GetProtocolInfo</name><argumentList>" + Arg("Source", "out", "SourceProtocolInfo") + Arg("Sink", "out", "SinkProtocolInfo") + "</argumentList></action><action><name>GetCurrentConnectionIDs</name><argumentList>" + Arg("ConnectionIDs", "out", "CurrentConnectionIDs") + "</argumentList></action></actionList><serviceStateTable>" + Var("SourceProtocolInfo", "string", true) + Var("SinkProtocolInfo", "string", true) + Var("CurrentConnectionIDs", "string", true) + "</serviceStateTable></scpd>";
    private static string Arg(string name, string direction, string variable) => $"<argument><name>{name}</name><direction>{direction}</direction><relatedStateVariable>{variable}</relatedStateVariable></argument>";
    /// <summary>
    /// events picks sendEvents "yes" or "no"; it defaults to "no".
    /// </summary>
    private static string Var(string name, string type, bool events = false) => $"<stateVariable sendEvents=\"{(events ? "yes" : "no")}\"><name>{name}</name><dataType>{type}</dataType></stateVariable>";
}
