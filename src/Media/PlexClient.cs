/*
 * Talks to plex.tv and to one Plex Media Server through a single shared HttpClient and turns their
 * JSON and XML replies into small records. Request builds every call with the client headers and
 * an optional token. SendAsync turns transport failures and 401/403 replies into PlexException
 * keys, and JsonAsync and XmlAsync add status and parse checks on top. Sign-in creates a PIN and
 * polls it until a token appears. AccountsAsync then uses that token and the machine id from
 * MachineIdAsync to list the owner, shared users and home users, while SectionsAsync and
 * ItemsAsync read the library from the server itself.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Marquee.Server.Infrastructure;

namespace Marquee.Server.Media;

/// <summary>
/// The slice of the Plex API this app actually uses — deliberately not a SDK. X-Plex-Token rides in
/// the header everywhere so it never lands in a URL or a log. Every failure comes back as
/// <see cref="PlexException"/> with one of a small fixed set of keys; the UI maps those to plain
/// language and nothing else gets through to the parent's face. The client identifier must be
/// stable, because plex.tv remembers it against the owner's Allowed Clients.
/// </summary>
public sealed class PlexClient
{
    /// <summary>
    /// The trailing slash matters: every plex.tv path below is appended without a leading slash.
    /// </summary>
    public const string PlexTv = "https://plex.tv/";

    private HttpClient _http;
    /// <summary>
    /// Sent on every request as X-Plex-Client-Identifier and also embedded in the sign-in URL that
    /// CreatePinAsync builds.
    /// </summary>
    private string _clientId;

    public PlexClient(HttpClient http, string clientId)
    {
        _http = http;
        _clientId = clientId;
    }

    /// <summary>
    /// Id is what CheckPinAsync polls; AuthUrl is the page the person opens to approve the code.
    /// </summary>
    public sealed record Pin(long Id, string Code, string AuthUrl);
    /// <summary>
    /// Kind is set to "owner", "shared" or "home" by AccountsAsync, and Note carries "no_access" or
    /// "protected" when Token is null.
    /// </summary>
    public sealed record Account(string Id, string Name, string Kind, string? Token, string? Note, string? Email = null);
    public sealed record Section(string Key, string Type, string Title);
    /// <summary>
    /// Season and Episode come from the server's parentIndex and index fields, and ShowTitle from
    /// grandparentTitle.
    /// </summary>
    public sealed record Item(string RatingKey, string Type, string Title, int? Year, int ViewCount, long ViewOffsetMs, long DurationMs, long? LastViewedAt, List<string> Guids, string? GrandparentRatingKey, int? Season, int? Episode, string? ShowTitle);

    /// <summary>
    /// JSON is the default Accept; the token header is added only when one is given, so the PIN
    /// calls go out without it.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string url, string? token)
    {
        var req = new HttpRequestMessage(method, url);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        req.Headers.Add("X-Plex-Product", "NO-Flix");
        req.Headers.Add("X-Plex-Version", AppVersion.Current);
        req.Headers.Add("X-Plex-Client-Identifier", _clientId);
        if (token is not null) req.Headers.Add("X-Plex-Token", token);
        return req;
    }

    /// <summary>
    /// The when filter skips conversion if the caller cancelled, so that cancellation still
    /// surfaces as a cancellation. A timeout, where ct is not cancelled, becomes an unreachable
    /// key. Other non-success responses are returned undisposed for the caller to check.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, bool plexTv, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try { resp = await _http.SendAsync(req, ct); }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        { throw new PlexException(plexTv ? "plex_tv_unreachable" : "server_unreachable", e.Message); }
        // A 401 or 403 from either host maps to token_refused; the response is disposed here
        // because it is never returned.
        if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        { resp.Dispose(); throw new PlexException("token_refused"); }
        return resp;
    }

    private async Task<JsonElement> JsonAsync(HttpRequestMessage req, bool plexTv, CancellationToken ct)
    {
        using var resp = await SendAsync(req, plexTv, ct);
        if (!resp.IsSuccessStatusCode) throw new PlexException(plexTv ? "plex_tv_unreachable" : "server_unreachable", $"HTTP {(int)resp.StatusCode}");
        // A body that is not JSON reports plex_tv_unreachable for plex.tv but not_a_plex_server
        // for a server address.
        try
        {
            using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
            // The clone is required because the JsonDocument is disposed when this block exits,
            // which would invalidate RootElement.
            return doc.RootElement.Clone();
        }
        catch (JsonException) { throw new PlexException(plexTv ? "plex_tv_unreachable" : "not_a_plex_server"); }
    }

    /// <summary>
    /// Used only for plex.tv endpoints. It swaps the JSON Accept header for XML, and a bad body
    /// surfaces as XmlException, which the callers below catch.
    /// </summary>
    private async Task<XElement> XmlAsync(HttpRequestMessage req, CancellationToken ct)
    {
        req.Headers.Accept.Clear();
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
        using var resp = await SendAsync(req, true, ct);
        if (!resp.IsSuccessStatusCode) throw new PlexException("plex_tv_unreachable", $"HTTP {(int)resp.StatusCode}");
        return XElement.Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    // ─── plex.tv side ───────────────────────────────────────────────────

    public async Task<Pin> CreatePinAsync(CancellationToken ct)
    {
        var j = await JsonAsync(Request(HttpMethod.Post, PlexTv + "api/v2/pins?strong=true", null), true, ct);
        var id = j.GetProperty("id").GetInt64();
        var code = j.GetProperty("code").GetString()!;
        // Both the client id and the code are escaped because they go into the URL fragment as
        // query-style pairs.
        var url = "https://app.plex.tv/auth#?clientID=" + Uri.EscapeDataString(_clientId)
                + "&code=" + Uri.EscapeDataString(code) + "&context%5Bdevice%5D%5Bproduct%5D=NO-Flix";
        return new Pin(id, code, url);
    }

    public async Task<string?> CheckPinAsync(long id, CancellationToken ct)
    {
        var j = await JsonAsync(Request(HttpMethod.Get, $"{PlexTv}api/v2/pins/{id}", null), true, ct);
        // Null means the PIN has not been claimed yet; a missing, non-string or empty authToken
        // all count as not yet.
        return j.TryGetProperty("authToken", out var t) && t.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(t.GetString()) ? t.GetString() : null;
    }

    public async Task<string?> MachineIdAsync(string server, string token, CancellationToken ct)
    {
        var j = await JsonAsync(Request(HttpMethod.Get, server.TrimEnd('/') + "/identity", token), false, ct);
        // Missing either MediaContainer or machineIdentifier means the address answered but not
        // like a Plex server.
        if (!j.TryGetProperty("MediaContainer", out var mc) || !mc.TryGetProperty("machineIdentifier", out var mid))
            throw new PlexException("not_a_plex_server");
        return mid.GetString();
    }

    /// <summary>Owner first, then whoever the owner has shared the server with, then home users.
    /// Protected home users are listed without a token.</summary>
    public async Task<List<Account>> AccountsAsync(string server, string token, CancellationToken ct)
    {
        // These first two calls sit outside any try, so a failure here aborts the whole listing;
        // the owner entry is always first.
        var machineId = await MachineIdAsync(server, token, ct);
        var me = await JsonAsync(Request(HttpMethod.Get, PlexTv + "api/v2/user", token), true, ct);
        var ownerId = Str(me, "id") ?? "owner";
        var accounts = new List<Account> { new(ownerId, Str(me, "title") ?? Str(me, "username") ?? "Plex", "owner", token, null, Str(me, "email")) };

        // The shared and home lookups are best effort: a PlexException or XmlException drops the
        // rest of that block but keeps the accounts already gathered.
        try
        {
            var shared = await XmlAsync(Request(HttpMethod.Get, PlexTv + "api/servers/" + machineId + "/shared_servers", token), ct);
            foreach (var s in shared.Elements("SharedServer"))
            {
                var id = (string?)s.Attribute("userID");
                // The Id check keeps only the first entry for a user, so someone listed both as
                // shared and as home appears once, as shared.
                if (id is null || accounts.Any(a => a.Id == id)) continue;
                var name = (string?)s.Attribute("username") ?? (string?)s.Attribute("email") ?? id;
                var t = (string?)s.Attribute("accessToken");
                // An empty or absent accessToken yields a null token with the note no_access.
                accounts.Add(new Account(id, name, "shared", string.IsNullOrEmpty(t) ? null : t, string.IsNullOrEmpty(t) ? "no_access" : null, (string?)s.Attribute("email")));
            }
        }
        catch (Exception e) when (e is PlexException or XmlException) { }

        try
        {
            var homes = await XmlAsync(Request(HttpMethod.Get, PlexTv + "api/home/users", token), ct);
            foreach (var u in homes.Elements("User"))
            {
                var id = (string?)u.Attribute("id");
                if (id is null || accounts.Any(a => a.Id == id)) continue;
                var name = (string?)u.Attribute("title") ?? (string?)u.Attribute("username") ?? id;
                // Protected home users get no switch attempt, since they are listed with a null
                // token and the note protected.
                if ((string?)u.Attribute("protected") == "1") { accounts.Add(new Account(id, name, "home", null, "protected", (string?)u.Attribute("email"))); continue; }
                // Each unprotected home user costs two sequential plex.tv calls inside
                // HomeUserTokenAsync.
                accounts.Add(new Account(id, name, "home", await HomeUserTokenAsync(id, machineId, token, ct), null, (string?)u.Attribute("email")));
            }
        }
        catch (Exception e) when (e is PlexException or XmlException) { }
        // Any account still lacking both token and note, such as a home user whose token lookup
        // returned null, is marked no_access.
        return accounts.Select(a => a.Token is not null || a.Note is not null ? a : a with { Note = "no_access" }).ToList();
    }

    /// <summary>
    /// A home user's access token for this server, obtained by switching to that user with the
    /// owner's credential.
    /// </summary>
    private async Task<string?> HomeUserTokenAsync(string userId, string? machineId, string ownerToken, CancellationToken ct)
    {
        try
        {
            // The switch reply carries the user's token under one of two attribute names, and both
            // are tried.
            var issued = await XmlAsync(Request(HttpMethod.Post, PlexTv + "api/home/users/" + userId + "/switch", ownerToken), ct);
            var userToken = (string?)issued.Attribute("authenticationToken") ?? (string?)issued.Attribute("authToken");
            if (string.IsNullOrEmpty(userToken)) return null;
            // The switched user's resource list is searched for the entry whose clientIdentifier
            // equals this server's machine id; its accessToken is the server-specific one. No
            // match returns null.
            var resources = await JsonAsync(Request(HttpMethod.Get, PlexTv + "api/v2/resources?includeHttps=1", userToken), true, ct);
            foreach (var r in resources.EnumerateArray())
                if (Str(r, "clientIdentifier") == machineId) return Str(r, "accessToken");
        }
        catch (Exception e) when (e is PlexException or XmlException) { }
        return null;
    }

    // ─── Plex Media Server side ─────────────────────────────────────────

    public async Task<List<Section>> SectionsAsync(string server, string token, CancellationToken ct)
    {
        // A reply without Directory yields an empty list, and missing fields become empty strings.
        var j = await JsonAsync(Request(HttpMethod.Get, server.TrimEnd('/') + "/library/sections", token), false, ct);
        var dirs = new List<Section>();
        if (j.TryGetProperty("MediaContainer", out var mc) && mc.TryGetProperty("Directory", out var d))
            foreach (var s in d.EnumerateArray()) dirs.Add(new Section(Str(s, "key") ?? "", Str(s, "type") ?? "", Str(s, "title") ?? ""));
        return dirs;
    }

    public async Task<List<Item>> ItemsAsync(string server, string token, string section, int type, CancellationToken ct)
    {
        var all = new List<Item>();
        long start = 0;
        while (true)
        {
            var req = Request(HttpMethod.Get, $"{server.TrimEnd('/')}/library/sections/{section}/all?type={type}&includeGuids=1", token);
            // Paging uses headers rather than query parameters, and the offset is formatted
            // invariantly.
            req.Headers.Add("X-Plex-Container-Start", start.ToString(CultureInfo.InvariantCulture));
            req.Headers.Add("X-Plex-Container-Size", "500");
            var j = await JsonAsync(req, false, ct);
            if (!j.TryGetProperty("MediaContainer", out var mc)) break;
            // Counts only the rows in this response, and is compared with the page size below.
            var page = 0;
            if (mc.TryGetProperty("Metadata", out var md))
                foreach (var m in md.EnumerateArray())
                {
                    page++;
                    all.Add(new Item(Str(m, "ratingKey") ?? "", Str(m, "type") ?? "", Str(m, "title") ?? "", Int(m, "year"), Int(m, "viewCount") ?? 0,
                        Long(m, "viewOffset") ?? 0, Long(m, "duration") ?? 0, Long(m, "lastViewedAt"),
                        m.TryGetProperty("Guid", out var g) && g.ValueKind == JsonValueKind.Array ? g.EnumerateArray().Select(x => Str(x, "id")).OfType<string>().ToList() : new(),
                        Str(m, "grandparentRatingKey"), Int(m, "parentIndex"), Int(m, "index"), Str(m, "grandparentTitle")));
                }
            // Some older servers ignore Container-Size. An exact 500-page still terminates when the
            // server reports a total smaller than the rows actually requested.
            var total = Int(mc, "totalSize") ?? Int(mc, "size") ?? 0;
            // With totalSize 1200, pages of 500, 500 and 200 are fetched, and the short third page
            // stops the loop. With totalSize 1000, the loop stops after the second full page
            // because 1000 >= 1000, so no empty third request is made.
            if (page < 500 || all.Count >= total) break;
            start += 500;
        }
        return all;
    }

    /// <summary>
    /// Accepts strings or numbers, returning numbers as their raw text, so an id of 12345 becomes
    /// "12345". Null, boolean, object and array values give null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null : null;
    /// <summary>
    /// Parses through Str, so both "2019" and 2019 work; 12.5 or a value beyond int range gives
    /// null.
    /// </summary>
    private static int? Int(JsonElement e, string name)
        => int.TryParse(Str(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// Used for millisecond offsets, durations and timestamps that can exceed the int range.
    /// </summary>
    private static long? Long(JsonElement e, string name)
        => long.TryParse(Str(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
}
