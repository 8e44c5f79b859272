/*
 * Lists app builds published as GitHub release assets and serves them from a local folder after
 * checking them against a published SHA-256 file. GetPackagesAsync turns the releases listing into
 * ClientPackage records, using ParseAssetName to recognise builds by file name and pairing each
 * with a sibling .sha256 asset; the result is cached for ten minutes. PickLatest reduces such a
 * list to one build per platform for a channel. GetFileAsync downloads a chosen package under a
 * single lock, verifies it, moves it into place and prunes older copies, and GetChecksumAsync
 * hashes that local file. Both network paths share one client setup that adds an optional bearer
 * token from settings.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;
using Marquee.Server.Updates;

namespace Marquee.Server.Clients;

/// <summary>A downloadable app build: one platform, one version, one file.</summary>
public sealed record ClientPackage(
    string Platform, string Version, string Tag, bool PreRelease,
    DateTime? PublishedAtUtc, string Notes,
    string FileName, long Size, string AssetUrl, string? ChecksumAssetUrl);

/// <summary>
/// Finds the app builds attached to GitHub releases and hands them out.
///
/// Assets are accepted by file name rather than by release title, so a bad upload with
/// the wrong title is skipped instead of breaking the list.
///
/// Downloads are cached in <c>/updates/clients</c> and checked against the published
/// SHA-256. The GitHub API is only consulted a few times an hour.
/// </summary>
public sealed partial class ClientReleaseService(
    IHttpClientFactory http,
    IServiceScopeFactory scopes,
    AppPaths paths,
    ILogger<ClientReleaseService> logger)
{
    /// <summary>
    /// The order here sets the order of PickLatest's output, and ParseAssetName only ever yields
    /// these names.
    /// </summary>
    public static readonly string[] Platforms = ["windows", "macos", "linux", "android", "kodi"];
    public string Folder => Path.Combine(paths.Updates, "clients");

    /// <summary>
    /// The pattern is anchored only at the end, so text before App- is allowed while the matching
    /// .sha256 files never match. Example: MyApp-2.0.0-Linux.tar.gz gives p=Linux and v=2.0.0, and
    /// a pre-release suffix such as 1.3.0-rc.1 stays part of v.
    /// </summary>
    [GeneratedRegex(@"App-(?<v>\d+\.\d+\.\d+(?:-[0-9A-Za-z.]+)?)-(?:(?<p>windows)\.exe|(?<p>android)\.apk|(?<p>macos)\.zip|(?<p>linux)\.tar\.gz)$", RegexOptions.IgnoreCase)]
    private static partial Regex AssetName();

    [GeneratedRegex(@"-Kodi-(?<v>\d+\.\d+\.\d+(?:-[0-9A-Za-z.]+)?)\.zip$", RegexOptions.IgnoreCase)]
    private static partial Regex KodiAssetName();

    /// <summary>
    /// The app pattern is tried first and the second pattern only when it fails. The platform from
    /// the app pattern is lowercased so it matches Platforms, and null means the file is not a
    /// build.
    /// </summary>
    public static (string Platform, string Version)? ParseAssetName(string name) =>
        AssetName().Match(name) is { Success: true } m
            ? ((string Platform, string Version)?)(m.Groups["p"].Value.ToLowerInvariant(), m.Groups["v"].Value)
            : KodiAssetName().Match(name) is { Success: true } k ? ("kodi", k.Groups["v"].Value) : null;

    /// <summary>Latest build per platform, honouring the chosen channel. Pure, for tests.</summary>
    public static IReadOnlyList<ClientPackage> PickLatest(IEnumerable<ClientPackage> packages, UpdateChannel channel) =>
        packages
            .Where(p => channel == UpdateChannel.Test || !p.PreRelease)
            .Select(p => (ok: SemVer.TryParse(p.Version, out var v), v, p))
            .Where(x => x.ok)
            .GroupBy(x => x.p.Platform)
            .Select(g => g.OrderByDescending(x => x.v).First().p)
            .OrderBy(p => Array.IndexOf(Platforms, p.Platform))
            .ToList();

    /// <summary>
    /// Unless refresh is set, a list built less than ten minutes ago is returned as is. Otherwise
    /// the releases are fetched again and the new list replaces the cache, even when it holds no
    /// packages.
    /// </summary>
    public async Task<IReadOnlyList<ClientPackage>> GetPackagesAsync(bool refresh, CancellationToken ct)
    {
        if (!refresh && _cache is { } c && DateTime.UtcNow - c.At < CacheFor)
            return c.Packages;

        await using var scope = scopes.CreateAsyncScope();
        var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
        var options = await settings.GetAsync<UpdateSettings>(ct);
        using var client = await CreateClientAsync(settings, ct);

        // Only the first page of up to 50 releases is read, so builds on older releases are not
        // listed. A null body becomes an empty list.
        var releases = await client.GetFromJsonAsync<List<GitHubRelease>>(
            $"repos/{options.Repository}/releases?per_page=50", ct) ?? [];

        var found = new List<ClientPackage>();
        // Drafts are skipped, but pre-releases are kept and flagged so PickLatest can filter them
        // per channel.
        foreach (var release in releases.Where(r => !r.Draft))
        {
            foreach (var asset in release.Assets)
            {
                var parsed = ParseAssetName(asset.Name);
                if (parsed is null) continue;

                // The checksum is the asset named exactly like the build plus .sha256, ignoring
                // case. Without one, ChecksumAssetUrl is null and GetFileAsync refuses the
                // package.
                var sum = release.Assets.FirstOrDefault(a => a.Name.Equals(asset.Name + ".sha256", StringComparison.OrdinalIgnoreCase));
                found.Add(new ClientPackage(
                    parsed.Value.Platform, parsed.Value.Version, release.TagName,
                    release.PreRelease, release.PublishedAt, release.Body ?? "",
                    asset.Name, asset.Size, asset.Url, sum?.Url));
            }
        }

        _cache = (DateTime.UtcNow, found);
        return found;
    }

    /// <summary>The package on disk, downloading and verifying it first if needed.</summary>
    public async Task<string> GetFileAsync(ClientPackage package, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        // GetFileName drops any directory parts from the asset name, so the file lands inside
        // Folder.
        var dest = Path.Combine(Folder, Path.GetFileName(package.FileName));
        // A file appears at dest only through the final move after verification, so finding it is
        // enough to return without taking the lock.
        if (File.Exists(dest))
            return dest;

        // One download at a time; concurrent requests for the same file share the result.
        await _gate.WaitAsync(ct);
        try
        {
            // This is checked again under the lock because a request that waited may find the file
            // already placed by the request before it.
            if (File.Exists(dest)) return dest;
            if (package.ChecksumAssetUrl is null)
                throw new InvalidDataException(package.FileName + " has no checksum file.");

            await using var scope = scopes.CreateAsyncScope();
            var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
            using var client = await CreateClientAsync(settings, ct);

            var expected = await DownloadChecksumAsync(client, package.ChecksumAssetUrl, ct);

            // Data is written to a .part file first, so an interrupted or rejected download never
            // sits at dest.
            var partial = dest + ".part";
            using (var req = new HttpRequestMessage(HttpMethod.Get, package.AssetUrl))
            {
                // The asset URL is an API URL, and this Accept header makes the API return the
                // file bytes rather than the asset's JSON description.
                req.Headers.Accept.ParseAdd("application/octet-stream");
                using var res = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                res.EnsureSuccessStatusCode();
                await using var file = File.Create(partial);
                await res.Content.CopyToAsync(file, ct);
            }

            // The write stream was closed when the block above ended, so the hash reads the
            // complete file.
            await using (var file = File.OpenRead(partial))
            {
                var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct));
                // Both sides are lowercase hex, because DownloadChecksumAsync lowercases the
                // published value.
                if (actual != expected)
                {
                    File.Delete(partial);
                    throw new InvalidDataException(package.FileName + " does not match its checksum.");
                }
            }

            File.Move(partial, dest, overwrite: true);
            // Pruning runs only after a fresh download, never on the fast path.
            RemoveOldCopies(package.Platform, dest);
            logger.LogInformation("Downloaded app package {File}", package.FileName);
            return dest;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// This hashes the local copy, which after GetFileAsync matches the verified published
    /// checksum.
    /// </summary>
    public async Task<string> GetChecksumAsync(ClientPackage package, CancellationToken ct)
    {
        var path = await GetFileAsync(package, ct);
        await using var file = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct));
    }

    // Keep the version just handed out plus the two newest others for rollback; the rest waste disk.
    private void RemoveOldCopies(string platform, string keep)
    {
        // Other files of the same platform are sorted newest first by write time; the first two
        // are kept and the rest deleted. Example: with 1.4 just placed and 1.1, 1.2 and 1.3 on
        // disk, only the earliest-written of those three is removed.
        foreach (var file in Directory.GetFiles(Folder)
            .Where(f => f != keep && ParseAssetName(Path.GetFileName(f))?.Platform == platform)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Skip(2))
        {
            // A file that cannot be deleted now is left for a later prune.
            try { File.Delete(file); } catch (IOException) { /* still in use */ }
        }
    }

    private async Task<HttpClient> CreateClientAsync(SettingsService settings, CancellationToken ct)
    {
        var client = http.CreateClient("github");
        // Without a non-blank token the client sends no Authorization header.
        var token = await settings.GetSecretAsync("updates.githubToken", ct);
        if (!string.IsNullOrWhiteSpace(token))
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    private static async Task<string> DownloadChecksumAsync(HttpClient client, string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Accept.ParseAdd("application/octet-stream");
        using var res = await client.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        var text = await res.Content.ReadAsStringAsync(ct);
        // The first whitespace-separated token is taken, so both a bare hash and the "hash
        // filename" line form work. A file holding only whitespace throws.
        return text.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant()
            ?? throw new InvalidDataException("Empty checksum file.");
    }

    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(10);
    /// <summary>
    /// One gate covers all packages, so downloads of different files also wait for each other.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The cache is null until the first fetch and is always replaced as a whole.
    /// </summary>
    private (DateTime At, IReadOnlyList<ClientPackage> Packages)? _cache;

    /// <summary>
    /// This mirrors only the release fields used above, and absent strings and lists default to
    /// empty.
    /// </summary>
    private sealed class GitHubRelease
    {
        [JsonPropertyName("tag_name")] public string TagName { get; set; } = "";
        [JsonPropertyName("prerelease")] public bool PreRelease { get; set; }
        [JsonPropertyName("draft")] public bool Draft { get; set; }
        [JsonPropertyName("published_at")] public DateTime? PublishedAt { get; set; }
        [JsonPropertyName("body")] public string? Body { get; set; }
        [JsonPropertyName("assets")] public List<GitHubAsset> Assets { get; set; } = [];
    }

    private sealed class GitHubAsset
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; } = "";
    }
}
