/*
 * Pulls a user's watch history from a media server's REST API and turns it into WatchRecord rows.
 * MediaBrowserImportSettings keeps one URL per kind and names the secret-store key for each kind's
 * API key, and MediaBrowserClient is built from a URL and key plus an HttpClient. InfoAsync checks
 * that the server is reachable and that the key works, UsersAsync lists accounts, and HistoryAsync
 * reads series and then played or resumable items through the paged ItemsAsync. Every request goes
 * through JsonAsync, which turns network, auth, HTTP and parse failures into coded exceptions.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;

namespace Marquee.Server.Media;

/// <summary>A Jellyfin / Emby server to pull watch history from — both speak the same REST API.</summary>
public sealed class MediaBrowserImportSettings : ISettingsSection
{
    /// <summary>
    /// The name this section is stored under in the settings.
    /// </summary>
    public static string Key { get; } = "mediaBrowserImport";

    /// <summary>Jellyfin / Emby server URL, one per kind.</summary>
    public string JellyfinUrl { get; set; } = "http://127.0.0.1:8096";
    public string EmbyUrl { get; set; } = "http://127.0.0.1:8096";

    /// <summary>The secret-store key an API key is filed under.</summary>
    public static string KeySecret(string kind) => kind + ".apiKey";

    /// <summary>
    /// Any kind other than "emby", including an unknown one, gets JellyfinUrl.
    /// </summary>
    public string UrlFor(string kind) => kind == "emby" ? EmbyUrl : JellyfinUrl;
}

/// <summary>Calls a Jellyfin / Emby server's REST API — both are clones, so one client speaks to either.</summary>
public sealed class MediaBrowserClient(HttpClient http, string kind, string server, string apiKey)
{
    /// <summary>
    /// Items asked for per request; ItemsAsync stops when a page comes back shorter than this.
    /// </summary>
    const int PageSize = 500;

    public static bool IsKind(string kind) => kind is "jellyfin" or "emby";

    /// <summary>
    /// Strips trailing slashes so that paths, which all begin with "/", don't make a double slash.
    /// </summary>
    string Base => server.TrimEnd('/');

    /// <summary>How the connect page identifies the server, and proves the API key works.</summary>
    public async Task<ServerInfo> InfoAsync(CancellationToken ct)
    {
        // The public endpoint is called first, without a key, so an unreachable server is told
        // apart from a refused key.
        var info = await JsonAsync("/System/Info/Public", auth: false, ct);
        var product = Str(info, "ProductName") ?? (kind == "emby" ? "Emby Server" : "Jellyfin Server");
        // Fails outright if the API key is wrong.
        await JsonAsync("/System/Info", auth: true, ct);
        // Falls back to the product name when the server has no name, and to an empty version.
        return new(Str(info, "ServerName") ?? product, product, Str(info, "Version") ?? "");
    }

    /// <summary>Every account on the server.</summary>
    public async Task<List<User>> UsersAsync(CancellationToken ct)
    {
        var data = await JsonAsync("/Users", auth: true, ct);
        return data.EnumerateArray().Select(u =>
        {
            // A missing Policy gives a default element of kind Undefined, so both flags below come
            // out false.
            var policy = u.TryGetProperty("Policy", out var p) ? p : default;
            var id = Str(u, "Id") ?? "";
            var name = Str(u, "Name") ?? "";
            var admin = policy.ValueKind == JsonValueKind.Object
                        && policy.TryGetProperty("IsAdministrator", out var a) && a.ValueKind == JsonValueKind.True;
            var disabled = policy.ValueKind == JsonValueKind.Object
                        && policy.TryGetProperty("IsDisabled", out var d) && d.ValueKind == JsonValueKind.True;
            // A missing or unparsable date gives null; a timestamp with no offset is read as UTC.
            DateTime? last = DateTime.TryParse(Str(u, "LastActivityDate"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var l) ? l : null;
            return new User(id, name, admin, disabled, last);
        }).Where(u => u.Id.Length > 0).ToList();
    }

    /// <summary>
    /// The played and the part-played items, mapped onto watch rows a field at a time. <c>IsPlayed</c>
    /// and <c>IsResumable</c> are both asked for; an item found by both counts once.
    /// </summary>
    public async Task<List<WatchRecord>> HistoryAsync(string userId, CancellationToken ct)
    {
        // The series are read once so each episode can carry its show's ids.
        var series = new Dictionary<string, (string Name, int? Tmdb, string Imdb, int? Tvdb)>();
        // Series without an Id are filed under "" and are never matched, because only a present
        // SeriesId is looked up.
        foreach (var s in await ItemsAsync(userId, types: "Series", filter: null, ct))
        {
            var (tmdb, imdb, tvdb) = Providers(s);
            series[Str(s, "Id") ?? ""] = (Str(s, "Name") ?? "", tmdb, imdb, tvdb);
        }

        // Keyed by item Id so that an item in both filters counts once; TryAdd keeps the copy from
        // the IsPlayed pass. An item without an Id gets a fresh Guid, so it is never merged.
        var seen = new Dictionary<string, JsonElement>();
        foreach (var filter in new[] { "IsPlayed", "IsResumable" })
            foreach (var i in await ItemsAsync(userId, types: "Movie,Episode", filter, ct))
                seen.TryAdd(Str(i, "Id") ?? Guid.NewGuid().ToString(), i);

        return seen.Values.Select(i =>
        {
            var user = i.TryGetProperty("UserData", out var u) ? u : default;
            var (tmdb, imdb, tvdb) = Providers(i);
            var isEpisode = Str(i, "Type") == "Episode";
            var show = isEpisode && Str(i, "SeriesId") is { } sid && series.TryGetValue(sid, out var s)
                ? s : default;
            DateTime? viewedAt = DateTime.TryParse(Str(user, "LastPlayedDate"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var v) ? v : null;
            // Ticks are 100 ns, so dividing by 1e7 gives seconds: a RunTimeTicks of 36,000,000,000
            // becomes 3600 seconds. Missing ticks give 0.
            return new WatchRecord(
                isEpisode,
                Title: Str(i, "Name") ?? "",
                Year: Int(i, "ProductionYear"),
                Tmdb: tmdb,
                Imdb: imdb,
                Tvdb: tvdb,
                PlayCount: Int(user, "PlayCount") ?? 0,
                Played: user.ValueKind == JsonValueKind.Object && user.TryGetProperty("Played", out var p) && p.ValueKind == JsonValueKind.True,
                PositionSeconds: (Long(user, "PlaybackPositionTicks") ?? 0) / 1e7,
                DurationSeconds: (Long(i, "RunTimeTicks") ?? 0) / 1e7,
                LastPlayedUtc: viewedAt)
            {
                // When the series wasn't found, show is default with a null Name, so the item's
                // own SeriesName is used. Movies get no show fields.
                ShowTitle = isEpisode ? show.Name ?? Str(i, "SeriesName") : null,
                ShowTmdb = show.Tmdb,
                ShowImdb = show.Imdb,
                ShowTvdb = show.Tvdb,
                Season = isEpisode ? Int(i, "ParentIndexNumber") : null,
                Episode = isEpisode ? Int(i, "IndexNumber") : null,
            };
        }).ToList();
    }

    /// <summary>
    /// Reads every page of one query and returns the items in the order the server sent them.
    /// </summary>
    async Task<List<JsonElement>> ItemsAsync(string userId, string types, string? filter, CancellationToken ct)
    {
        var all = new List<JsonElement>();
        var start = 0;
        while (true)
        {
            // The user id is escaped, while types and filter go in unescaped, so they must stay
            // plain comma-separated names.
            var path = $"/Users/{Uri.EscapeDataString(userId)}/Items?Recursive=true&IncludeItemTypes={types}"
                     + $"&Fields=ProviderIds,ProductionYear&EnableImages=false"
                     + (filter is null ? "" : "&Filters=" + filter)
                     + $"&StartIndex={start}&Limit={PageSize}";
            var page = await JsonAsync(path, auth: true, ct);
            var items = page.TryGetProperty("Items", out var it) ? it.EnumerateArray().ToList() : [];
            all.AddRange(items);
            // With no usable TotalRecordCount, the count read so far stands in, which ends the
            // loop after the first page.
            var total = page.TryGetProperty("TotalRecordCount", out var t) && t.TryGetInt32(out var n) ? n : all.Count;
            // Example: with 1200 items, pages start at 0, 500 and 1000, and the last brings 200,
            // which is fewer than 500, so the loop stops.
            if (items.Count < PageSize || all.Count >= total) break;
            start += PageSize;
        }
        return all;
    }

    async Task<JsonElement> JsonAsync(string path, bool auth, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Base + path);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The client identifier the server keys devices on.
        if (auth)
        {
            // The token goes both in the Authorization header and in X-Emby-Token, so either
            // server kind can read it.
            req.Headers.TryAddWithoutValidation("Authorization",
                $"MediaBrowser Client=\"NO-Flix\", Device=\"NO-Flix import\", DeviceId=\"noflix-import\", Version=\"{AppVersion.Current}\", Token=\"{apiKey}\"");
            req.Headers.Add("X-Emby-Token", apiKey);
        }
        HttpResponseMessage resp;
        // A timeout shows up as TaskCanceledException while ct is not cancelled, so it is reported
        // as an unreachable server; a cancellation by the caller passes through unchanged.
        try { resp = await http.SendAsync(req, ct); }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        { throw new PlexException("server_unreachable", ex.Message); }
        using (resp)
        {
            // A 401 or 403 means the key was refused, and is kept apart from other non-success
            // codes.
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new PlexException("key_refused", null);
            if (!resp.IsSuccessStatusCode)
                throw new PlexException("server_unreachable", $"HTTP {(int)resp.StatusCode}");
            try
            {
                // The element is cloned because disposing the document would invalidate
                // RootElement.
                using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
                return doc.RootElement.Clone();
            }
            catch (JsonException) { throw new PlexException("not_a_media_server", null); }
        }
    }

    /// <summary>
    /// Provider names are matched case-insensitively, and only string values count. A "Tmdb" of
    /// "603" gives 603, while a non-numeric value gives null.
    /// </summary>
    static (int? Tmdb, string? Imdb, int? Tvdb) Providers(JsonElement item)
    {
        if (!item.TryGetProperty("ProviderIds", out var ids) || ids.ValueKind != JsonValueKind.Object)
            return (null, null, null);
        static string? Get(string name, JsonElement ids) =>
            ids.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value switch
            { { ValueKind: JsonValueKind.String } v => v.GetString(), _ => null };
        return (int.TryParse(Get("Tmdb", ids), out var t) ? t : null, Get("Imdb", ids),
                int.TryParse(Get("Tvdb", ids), out var v) ? v : null);
    }

    /// <summary>
    /// Numbers come back as their raw text so that Int and Long can parse them. Any other value
    /// kind, a missing property or a non-object element gives null.
    /// </summary>
    static string? Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        ? v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number => v.GetRawText(), _ => null } : null;
    /// <summary>
    /// Parses with the invariant culture, so a value such as "2019.0" fails and gives null.
    /// </summary>
    static int? Int(JsonElement e, string name) => int.TryParse(Str(e, name), System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    static long? Long(JsonElement e, string name) => long.TryParse(Str(e, name), System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <param name="IsAdmin">An administrator on the server.</param>
    public sealed record User(string Id, string Name, bool IsAdmin, bool IsDisabled, DateTime? LastActivityUtc);
    public sealed record ServerInfo(string Name, string Product, string Version);
}
