/*
 * Finds releases on GitHub and installs or rolls back to them. CheckAsync fetches non-draft
 * releases, picks the newest for the configured channel and keeps the outcome in static properties
 * shared by all instances. StartApplyAsync takes the static Gate, runs a check and hands the
 * release to a background task. That task downloads the installer, verifies its SHA-256 checksum,
 * snapshots data, starts a silent install and then releases the Gate. RollbackAsync holds the same
 * Gate while it either stages a snapshot and restarts, or downloads the older installer first.
 * Progress is reported through the shared UpdateProgress object.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;

namespace Marquee.Server.Updates;

/// <summary>
/// Finding and installing a new release.
/// </summary>
public sealed class UpdateService(
    IHttpClientFactory http,
    SettingsService settings,
    AppPaths paths,
    UpdateProgress progress,
    IServiceScopeFactory scopes,
    IHostApplicationLifetime lifetime,
    ILogger<UpdateService> logger)
{
    /// <summary>The installer file on a release.</summary>
    public const string InstallerSuffix = "-setup.exe";

    /// <summary>Serialises installs and rollbacks, so there is never more than one at a time.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>The last version check this process ran.</summary>
    public static UpdateCheckResult? LastResult { get; private set; }

    /// <summary>All releases found at this process's last check.</summary>
    public static IReadOnlyList<ReleaseInfo> LastReleases { get; private set; } = [];

    /// <summary>
    /// Settings are read outside the try, so a settings failure propagates. Fetch and parse
    /// failures are recorded in LastResult with Error set and returned instead of thrown.
    /// Cancellation is rethrown and leaves LastResult as it was.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        var opts = await settings.GetAsync<UpdateSettings>(ct);
        var current = AppVersion.Current;

        try
        {
            // LastReleases is assigned only once the fetch completes, so a failed fetch keeps the
            // previous list while LastResult records the error.
            var releases = LastReleases = await FetchReleasesAsync(opts, ct);
            // PickLatest drops releases whose version does not parse, so a non-null latest always
            // parses on the next line.
            var latest = PickLatest(releases, opts.Channel);

            SemVer.TryParse(current, out var cur);
            // Example: running 1.4.0 with a latest of 1.5.0 gives isNewer.
            var isNewer = latest is not null && SemVer.TryParse(latest.Version, out var other) && other > cur;
            // A latest that is not newer counts as a downgrade unless its version text equals the
            // parsed current version's text, e.g. running 1.4.0 with a latest of 1.3.2.
            var isDowngrade = latest is not null && !isNewer && latest.Version != cur.ToString();

            LastResult = new(current, opts.Channel, latest, isNewer, isDowngrade, DateTime.UtcNow, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Update check failed");
            LastResult = new(current, opts.Channel, null, false, false, DateTime.UtcNow, ex.Message);
        }

        return LastResult;
    }

    /// <summary>
    /// Picks the newest release with a readable version for a channel; only the test channel sees
    /// pre-releases.
    /// </summary>
    public static ReleaseInfo? PickLatest(IEnumerable<ReleaseInfo> releases, UpdateChannel channel) =>
        releases.Where(r => channel == UpdateChannel.Test || !r.PreRelease)
            .Select(r => (ok: SemVer.TryParse(r.Version, out var v), v, r))
            .Where(x => x.ok)
            .OrderByDescending(x => x.v)
            .Select(x => x.r)
            .FirstOrDefault();

    /// <summary>
    /// Checks for a release, then downloads and starts its installer in the background. The version
    /// is returned once a release to install has been found, before anything has been downloaded.
    /// </summary>
    public async Task<string> StartApplyAsync(bool allowDowngrade, CancellationToken ct)
    {
        // This is checked before the Gate is taken, so an unsupported platform never holds it.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Installing updates from the web interface is only supported on Windows.");
        }

        // WaitAsync(0) returns false at once instead of queueing, so a second request fails
        // immediately. When progress.Busy is true, the Gate is not touched at all.
        if (progress.Busy || !await Gate.WaitAsync(0, ct))
        {
            throw new InvalidOperationException("An update is already being installed.");
        }

        // Build metadata is stripped, e.g. "2.1.0+abc" becomes "2.1.0". The target is unknown
        // until the check below.
        progress.Begin(AppVersion.Current.Split('+')[0], null);
        ReleaseInfo release;
        try
        {
            // CheckAsync does not throw on fetch failures, so its Error is surfaced here when no
            // release was found.
            var check = await CheckAsync(ct);
            release = check.Latest
                ?? throw new InvalidOperationException(check.Error ?? "No release found for this channel.");

            // Continues if a newer release exists, or if the caller allows downgrades and the
            // latest is older. The same version is refused.
            if (!check.UpdateAvailable && !(allowDowngrade && check.IsDowngrade))
            {
                throw new InvalidOperationException("Already on the latest version.");
            }

            // Checked here so a release without assets fails while the caller is still waiting,
            // not in the background.
            if (release.InstallerAssetUrl is null || release.ChecksumAssetUrl is null)
            {
                throw new InvalidOperationException(
                    $"Release {release.Tag} has no installer or checksum file.");
            }
        }
        catch (Exception ex)
        {
            // Any failure before the hand-off releases the Gate here, because RunApplyAsync will
            // not run to release it.
            progress.Fail(ex.Message);
            Gate.Release();
            throw;
        }
        progress.Set(UpdatePhase.Downloading, release.Version);

        // Detached from the request, so a dropped connection cannot cancel the download.
        _ = Task.Run(() => RunApplyAsync(release, lifetime.ApplicationStopping), CancellationToken.None);
        // The background task uses ApplicationStopping, so host shutdown still cancels it. The
        // version is returned before downloading begins, and progress reports the rest.
        return release.Version;
    }

    /// <summary>The background part of an install.</summary>
    private async Task RunApplyAsync(ReleaseInfo release, CancellationToken ct)
    {
        // This method owns the Gate taken by StartApplyAsync and releases it in finally. Failures
        // reach only the log and progress, since nothing awaits this task.
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            // Services come from a scope this task owns, because the scope that built the calling
            // instance may be disposed once StartApplyAsync returns.
            var self = scope.ServiceProvider.GetRequiredService<UpdateService>();

            // The database and settings snapshot is taken only after the installer is verified, so a
            // failed download or checksum never leaves a snapshot behind.
            var installer = await self.DownloadInstallerAsync(release, ct);
            progress.Set(UpdatePhase.BackingUp, null);
            var current = AppVersion.Current.Split('+')[0];
            // The snapshot records both the current and the target version. RollbackAsync later
            // compares its FromVersion with the running version.
            var snapshot = await UpdateSnapshots.CreateAsync(paths, current, release.Version, ct);
            logger.LogWarning("Installing {Version} (snapshot {Snapshot})", release.Version, snapshot.Id);

            progress.MarkInstalling();
            // The installer runs as a separate process, and the Gate is released right after it
            // starts, not when it finishes.
            StartInstaller(installer, release.Version);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Update to {Version} failed", release.Version);
            progress.Fail(ex.Message);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Puts back a snapshot taken before an update. When the snapshot was taken from the running
    /// version, only the data is put back and the server restarts; otherwise the old version is
    /// installed again as well.
    /// </summary>
    public async Task<string> RollbackAsync(string snapshotId, ServerRestarter restarter, CancellationToken ct)
    {
        // The snapshot is looked up before the Gate is taken, so an unknown id fails without
        // blocking other operations.
        var snapshot = UpdateSnapshots.Find(paths, snapshotId)
            ?? throw new InvalidOperationException("Snapshot not found.");

        if (!await Gate.WaitAsync(0, ct))
        {
            throw new InvalidOperationException("An update is already being installed.");
        }

        try
        {
            // When the snapshot came from the running version, only the snapshot is staged and the
            // server restarted, with no download. The Gate is still released by finally.
            if (snapshot.FromVersion == AppVersion.Current.Split('+')[0])
            {
                UpdateSnapshots.StageRollback(paths, snapshot.Id);
                logger.LogWarning("Putting back the database from snapshot {Snapshot}", snapshot.Id);
                restarter.Restart();
                return snapshot.FromVersion;
            }

            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException(
                    "Installing updates from the web interface is only supported on Windows.");
            }

            var opts = await settings.GetAsync<UpdateSettings>(ct);
            // Matches by exact version string with no channel filter, so a pre-release can be
            // found on any channel.
            var release = (await FetchReleasesAsync(opts, ct))
                .FirstOrDefault(r => r.Version == snapshot.FromVersion)
                ?? throw new InvalidOperationException(
                    $"Release {snapshot.FromVersion} is no longer on GitHub.");

            progress.Begin(AppVersion.Current.Split('+')[0], release.Version);
            string installer;
            // Unlike StartApplyAsync, the download runs inside this call with the caller's token.
            // A failure marks progress failed and rethrows, and finally releases the Gate.
            try { installer = await DownloadInstallerAsync(release, ct); }
            catch (Exception ex) { progress.Fail(ex.Message); throw; }

            // The rollback is staged only after the installer is verified, so a failed download
            // leaves no rollback staged.
            UpdateSnapshots.StageRollback(paths, snapshot.Id);
            progress.MarkInstalling();
            logger.LogWarning("Rolling back to {Version} with snapshot {Snapshot}",
                release.Version, snapshot.Id);

            StartInstaller(installer, release.Version);
            return release.Version;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Downloads an installer and checks it against the checksum file, without starting it.</summary>
    private async Task<string> DownloadInstallerAsync(ReleaseInfo release, CancellationToken ct)
    {
        // RollbackAsync reaches this point without the asset check that StartApplyAsync does, so
        // the check is repeated here.
        if (release.InstallerAssetUrl is null || release.ChecksumAssetUrl is null)
        {
            throw new InvalidOperationException(
                $"Release {release.Tag} has no installer or checksum file.");
        }

        var client = await CreateClientAsync(ct);
        var installer = Path.Combine(paths.Updates, $"NO-Flix-{release.Version}{InstallerSuffix}");

        progress.Set(UpdatePhase.Downloading, null);
        var expected = (await DownloadStringAsync(client, release.ChecksumAssetUrl, ct))
            .Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.ToLowerInvariant()
            ?? throw new InvalidDataException("Empty checksum file.");

        // progress.Bytes receives the bytes done and the total, when the total is known.
        await DownloadFileAsync(client, release.InstallerAssetUrl, installer, progress.Bytes, ct);

        progress.Set(UpdatePhase.Verifying, null);
        string actual;
        // A block scope closes the stream before the file may be deleted below.
        await using (var file = File.OpenRead(installer))
        {
            // The hash is written as lowercase hex to match the lowercased expected value.
            actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct));
        }
        if (actual != expected)
        {
            // A mismatching file is deleted so it cannot be started later.
            File.Delete(installer);
            throw new InvalidDataException(
                "The downloaded installer does not match its checksum; the update was not installed.");
        }

        return installer;
    }

    /// <summary>
    /// Starts the installer with silent-mode switches and a per-version log under paths.Logs, then
    /// returns without waiting for it to exit.
    /// </summary>
    private void StartInstaller(string installer, string version)
    {
        // Silent install, logged to disk.
        Process.Start(new ProcessStartInfo
        {
            FileName = installer,
            Arguments =
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"" +
                Path.Combine(paths.Logs, $"update-{version}.log") + "\"",
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    /// <summary>
    /// Reads one page of up to 50 releases; the path is relative, so the "github" client needs a
    /// base address. A null JSON body gives an empty list, and drafts are dropped.
    /// </summary>
    private async Task<IReadOnlyList<ReleaseInfo>> FetchReleasesAsync(UpdateSettings options, CancellationToken ct)
    {
        var client = await CreateClientAsync(ct);
        var releases = await client.GetFromJsonAsync<List<GitHubRelease>>(
            $"repos/{options.Repository}/releases?per_page=50", ct) ?? [];

        return releases
            .Where(r => !r.Draft)
            .Select(r =>
            {
                // The installer is the first asset ending in -setup.exe, ignoring case. Its
                // checksum must carry the same name plus ".sha256", e.g. "X-setup.exe.sha256".
                var installer = r.Assets.FirstOrDefault(a =>
                    a.Name.EndsWith(InstallerSuffix, StringComparison.OrdinalIgnoreCase));
                var checksum = installer is null ? null : r.Assets.FirstOrDefault(a =>
                    a.Name.Equals(installer.Name + ".sha256", StringComparison.OrdinalIgnoreCase));
                // The version is the tag without leading v or V, e.g. "v1.2.3" becomes "1.2.3". A
                // missing name falls back to the tag, and a missing body to an empty string.
                return new ReleaseInfo(
                    r.TagName.TrimStart('v', 'V'), r.TagName, r.Name ?? r.TagName, r.PreRelease,
                    r.PublishedAt, r.Body ?? "", r.HtmlUrl, installer?.Url, checksum?.Url);
            })
            .ToList();
    }

    /// <summary>
    /// A blank or missing token leaves requests anonymous. The header is set on this client
    /// instance only.
    /// </summary>
    private async Task<HttpClient> CreateClientAsync(CancellationToken ct)
    {
        var client = http.CreateClient("github");
        var token = await settings.GetSecretAsync("updates.githubToken", ct);
        if (!string.IsNullOrWhiteSpace(token))
        {
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
        return client;
    }

    /// <summary>
    /// Asset URLs are API URLs, so the octet-stream Accept header asks for the file content instead
    /// of JSON metadata. A non-success status throws.
    /// </summary>
    private static async Task<string> DownloadStringAsync(HttpClient client, string assetUrl, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, assetUrl);
        req.Headers.Accept.ParseAdd("application/octet-stream");
        using var res = await client.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsStringAsync(ct);
    }

    private static async Task DownloadFileAsync(
        HttpClient client, string assetUrl, string path, Action<long, long?> report, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, assetUrl);
        req.Headers.Accept.ParseAdd("application/octet-stream");
        // ResponseHeadersRead streams the body instead of buffering a whole installer in memory.
        using var res = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();

        // This is null when no Content-Length is sent, and report then gets an unknown total.
        var total = res.Content.Headers.ContentLength;
        await using var file = File.Create(path);
        await using var body = await res.Content.ReadAsStreamAsync(ct);

        var buffer = new byte[1024 * 80];
        long done = 0;
        // Reporting zero first lets progress show the total before any data arrives.
        report(0, total);
        int read;
        while ((read = await body.ReadAsync(buffer, ct)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            report(done, total);
        }
    }

    /// <summary>
    /// Maps the fields read from a GitHub release JSON object. Defaults keep the required strings
    /// and the asset list non-null when a field is absent.
    /// </summary>
    private sealed class GitHubRelease
    {
        [JsonPropertyName("tag_name")] public string TagName { get; set; } = "";
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("prerelease")] public bool PreRelease { get; set; }
        [JsonPropertyName("draft")] public bool Draft { get; set; }
        [JsonPropertyName("published_at")] public DateTime? PublishedAt { get; set; }
        [JsonPropertyName("body")] public string? Body { get; set; }
        [JsonPropertyName("html_url")] public string HtmlUrl { get; set; } = "";
        [JsonPropertyName("assets")] public List<GitHubAsset> Assets { get; set; } = [];
    }

    private sealed class GitHubAsset
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        /// <summary>
        /// This is the asset's API URL, which the downloads request with an octet-stream Accept
        /// header.
        /// </summary>
        [JsonPropertyName("url")] public string Url { get; set; } = "";
    }
}

/// <summary>The outcome of a version check.</summary>
public sealed record UpdateCheckResult(
    string CurrentVersion, UpdateChannel Channel, ReleaseInfo? Latest,
    bool UpdateAvailable, bool IsDowngrade, DateTime CheckedAtUtc, string? Error);
