using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Marquee.Server.Requests;

/// <summary>
/// Talks to Radarr and Sonarr over their HTTP API: <c>/api/v3/...</c> with an <c>X-Api-Key</c> header.
/// <paramref name="baseUrl"/> is whatever the admin typed - it gets normalised so "localhost:7878"
/// and "http://host/api/" all end up at the same place.
/// </summary>
public sealed class ArrClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _apiKey;

    public ArrClient(HttpClient http, string baseUrl, string apiKey)
    {
        _http = http;
        _baseUrl = baseUrl;
        _apiKey = apiKey;
    }

    public static string Normalize(string url)
    {
        // Trailing slashes go first so that an "/api/" ending is still caught by the suffix check
        // below.
        var u = url.Trim().TrimEnd('/');
        if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            u = "http://" + u;
        return u.EndsWith("/api", StringComparison.OrdinalIgnoreCase) ? u[..^4] : u;
    }

    public Task<Status> StatusAsync(CancellationToken ct) => GetAsync<Status>("system/status", ct);

    public async Task<List<Option>> QualityProfilesAsync(CancellationToken ct)
        => await GetAsync<List<Option>>("qualityprofile", ct) ?? [];

    /// <summary>Sonarr only - Radarr has no language profiles (and would answer 404).</summary>
    public async Task<List<Option>> LanguageProfilesAsync(CancellationToken ct)
    {
        // Every ArrException is swallowed here, including a refused key or a timeout, so any
        // failure yields an empty list.
        try { return await GetAsync<List<Option>>("languageprofile", ct) ?? []; }
        catch (ArrException) { return []; }
    }

    public async Task<List<Folder>> RootFoldersAsync(CancellationToken ct)
        => await GetAsync<List<Folder>>("rootfolder", ct) ?? [];

    /// <summary>Adds a movie by TMDB id, or returns its Radarr id when it is already there.</summary>
    public async Task<int> AddMovieAsync(int tmdbId, ArrConnection c, CancellationToken ct)
    {
        // Already in the library? Radarr keys on tmdbId exactly like this, and a 422 on a dupe helps nobody.
        if (await GetAsync<JsonArray>($"movie?tmdbId={tmdbId}", ct) is [JsonObject existing, ..])
            if (existing["id"]?.GetValue<int>() is { } id) return id;

        var lookup = await GetAsync<JsonObject>($"movie/lookup/tmdb?tmdbId={tmdbId}", ct)
                     ?? throw new ArrException("Radarr does not know this movie.");
        // The required settings are checked only after the existence check. A movie already in the
        // library returns its id even when no profile or folder is configured.
        lookup["qualityProfileId"] = c.QualityProfileId ?? throw new ArrException("No quality profile chosen.");
        lookup["rootFolderPath"] = c.RootFolder ?? throw new ArrException("No root folder chosen.");
        lookup["monitored"] = true;
        lookup["minimumAvailability"] = "released";
        lookup["addOptions"] = new JsonObject { ["searchForMovie"] = c.SearchOnAdd };

        var added = await PostAsync("movie", lookup, ct);
        return (added["id"] ?? throw new ArrException("Radarr did not return an id.")).GetValue<int>();
    }

    /// <summary>Adds a series by TVDB id (the id a Jellyfin show exposes), or returns its Sonarr id when present.</summary>
    public async Task<int> AddSeriesAsync(int tvdbId, ArrConnection c, CancellationToken ct)
    {
        if (await GetAsync<JsonArray>($"series?tvdbId={tvdbId}", ct) is [JsonObject existing, ..])
            if (existing["id"]?.GetValue<int>() is { } id) return id;

        // Sonarr's lookup answers with an array; only the first hit is added.
        var lookup = await GetAsync<JsonArray>($"series/lookup?term=tvdb:{tvdbId}", ct) is [JsonObject hit, ..]
            ? hit
            : throw new ArrException("Sonarr does not know this series.");
        lookup["qualityProfileId"] = c.QualityProfileId ?? throw new ArrException("No quality profile chosen.");
        lookup["rootFolderPath"] = c.RootFolder ?? throw new ArrException("No root folder chosen.");
        // "is > 0" skips null and zero. The lookup then keeps whatever languageProfileId Sonarr
        // put in it.
        if (c.LanguageProfileId is > 0) lookup["languageProfileId"] = c.LanguageProfileId;
        lookup["monitored"] = true;
        lookup["seasonFolder"] = true;
        lookup["addOptions"] = new JsonObject { ["monitor"] = "all", ["searchForMissingEpisodes"] = c.SearchOnAdd };

        var added = await PostAsync("series", lookup, ct);
        return (added["id"] ?? throw new ArrException("Sonarr did not return an id.")).GetValue<int>();
    }

    private async Task<T?> GetAsync<T>(string path, CancellationToken ct) where T : class
    {
        using var req = Request(HttpMethod.Get, path);
        using var res = await SendAsync(req, ct);
        // A JSON "null" body gives null, which the list callers turn into an empty list. A
        // non-JSON body, such as an HTML page, raises JsonException and becomes the address hint.
        try { return await res.Content.ReadFromJsonAsync<T>(Json, ct); }
        catch (JsonException) { throw new ArrException("Unexpected answer: is this the right address?"); }
    }

    private async Task<JsonObject> PostAsync(string path, JsonObject body, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Post, path);
        req.Content = new StringContent(body.ToJsonString(Json), Encoding.UTF8, "application/json");
        using var res = await SendAsync(req, ct);
        // An empty or null answer becomes an empty object, so the callers report a missing id.
        return await res.Content.ReadFromJsonAsync<JsonObject>(Json, ct) ?? new JsonObject();
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, Normalize(_baseUrl) + "/api/v3/" + path);
        req.Headers.Add("X-Api-Key", _apiKey);
        return req;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        HttpResponseMessage res;
        // The filter reads (HttpRequestException or TaskCanceledException) and not cancelled by
        // the caller. A caller's own cancellation passes through unchanged, while an HttpClient
        // timeout arrives as TaskCanceledException and becomes a timeout message.
        try { res = await _http.SendAsync(req, ct); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new ArrException(e is TaskCanceledException ? "No answer (timeout)." : $"Cannot connect: {e.Message}");
        }

        if (res.IsSuccessStatusCode) return res;
        // Only failed responses are disposed here. A successful one is handed to the caller, which
        // disposes it with its own using.
        using (res)
        {
            // Radarr and Sonarr answer requests without a valid X-Api-Key with a plain HTTP 401 - no
            // matter how well the path or the key was typed. So a 401 means the key itself was refused,
            // and no amount of URL fiddling will change that.
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new ArrException(
                    $"The API key was refused (HTTP 401) by {Host(req)}. Copy it again from Radarr/Sonarr: " +
                    $"Settings → General → Security → API Key.");

            // 403/407 is a different animal: something ELSE answers those (a reverse proxy, a firewall
            // or a login page in front of the app) - because Radarr and Sonarr themselves turn a wrong
            // key into a 401. Only there does "the path may be wrong" mean anything.
            if (res.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.ProxyAuthenticationRequired)
            {
                // The Server header, when present, helps name the proxy that blocked the request.
                var served = res.Headers.Server.Count > 0 ? $" (answered by {res.Headers.Server})" : "";
                throw new ArrException(
                    $"Access denied (HTTP {(int)res.StatusCode}) by {Host(req)}{served}. Radarr and Sonarr answer a wrong " +
                    $"API key with 401, so a reverse proxy, firewall or login page in between is blocking NO-Flix. Use the " +
                    $"direct address instead (for example http://localhost:7878 for Radarr or http://localhost:8989 for " +
                    $"Sonarr when they run on this machine), or allow this server in the proxy's access rules.");
            }

            var body = await res.Content.ReadAsStringAsync(ct);
            string? detail = null;
            try
            {
                // Only JsonException is caught. A non-JSON body therefore falls back to the status
                // message.
                var node = JsonNode.Parse(body);
                // FluentValidation sends a list of { propertyName, errorMessage }; everything else sends { message }.
                detail = node is JsonArray arr
                    ? string.Join(" ", arr.Select(e => e?["errorMessage"]?.GetValue<string>()).Where(m => m != null))
                    : node?["message"]?.GetValue<string>();
            }
            catch (JsonException) { /* not JSON - fall through to the status check below */ }

            // The detail is the useful part - "movie already exists", "path not configured".
            // Keep the status when there is no detail.
            var msg = !string.IsNullOrWhiteSpace(detail)
                ? (detail.Length > 300 ? detail[..300] : detail)
                : $"{Host(req)} answered HTTP {(int)res.StatusCode} ({res.ReasonPhrase}) to {req.Method} {req.RequestUri?.AbsolutePath}.";
            throw new ArrException(msg);
        }
    }

    /// <summary>The server being called - the part that actually failed, for error messages.</summary>
    private static string Host(HttpRequestMessage req)
        => req.RequestUri?.GetLeftPart(UriPartial.Authority) ?? "the server";

    /// <summary>
    /// Web defaults use camelCase and case-insensitive names, so the records bind to "appName",
    /// "freeSpace" and the like.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public sealed record Status(string AppName, string Version);
    public sealed record Option(int Id, string? Name);
    public sealed record Folder(int Id, string Path, double? FreeSpace);
}
