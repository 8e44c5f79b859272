using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;

namespace Marquee.Server.Media;

/// <summary>
/// Finds and downloads subtitles from OpenSubtitles. This happens in two places: a background pass
/// over one library that fills in missing languages, and the per-file picker.
/// Files are saved under the subtitles folder in AppData, with one folder per media file.
///
/// When the download limit is reached, the background pass pauses until the reset time.
/// </summary>
public sealed class SubtitleService(
    MarqueeDb db, SettingsService settings, AppPaths paths, IHttpClientFactory httpFactory, ILogger<SubtitleService> logger)
{
    private const string Api = "https://api.opensubtitles.com/api/v1/";

    /// <summary>
    /// The background pass does not search until this time. It is set after a rejected key or an
    /// exhausted quota, so that no calls are wasted. It lives only in memory.
    /// </summary>
    private static DateTime _blockedUntil;

    // Login token for /download. It is reused for 12 hours, so a batch does not log in again for every file.
    private static string? _token;
    private static string? _downloadBase;
    private static DateTime _tokenAt;

    // ------------------------------------------------------------------ bulk

    /// <summary>
    /// Returns the languages to fetch, in order. The configured subtitle languages come first,
    /// followed by the profiles' preferred and fallback languages when that option is enabled.
    /// The values "none", "original" and "off" are not languages and are skipped.
    /// The list is capped at eight, so that one item does not cause dozens of searches.
    /// </summary>
    public static async Task<List<string>> WantedLanguagesAsync(
        MarqueeDb db, MetadataSettings options, CancellationToken ct)
    {
        // Normalize gives null for codes it does not recognize, and OfType drops those.
        var languages = options.SubtitleLanguages.Select(LanguageCodes.Normalize).OfType<string>().ToList();
        if (options.IncludeProfileLanguages)
        {
            var profiles = await db.Profiles.AsNoTracking()
                .Select(p => new { p.PreferredSubtitleLanguage, p.FallbackSubtitleLanguage })
                .ToListAsync(ct);
            languages.AddRange(profiles
                .SelectMany(p => new[] { p.PreferredSubtitleLanguage, p.FallbackSubtitleLanguage })
                .Where(l => l is not null and not "none" and not "original" and not "off")
                .Select(LanguageCodes.Normalize).OfType<string>());
        }
        // Distinct keeps the first occurrence, so configured languages take precedence over
        // profile languages when the cap of eight is applied.
        return [.. languages.Distinct(StringComparer.OrdinalIgnoreCase).Take(8)];
    }

    /// <summary>
    /// Fills in subtitles for files of one library that lack a wanted language. One pass handles at most
    /// 300 files. Files that were searched within the last two weeks are skipped.
    /// </summary>
    public async Task ProcessPendingAsync(
        Guid libraryId, Action<int, int> progress, CancellationToken ct)
    {
        var apiKey = await settings.GetSecretAsync("subtitles.osApiKey", ct);
        // With no key, or while blocked, the pass returns without reporting any progress.
        if (!string.IsNullOrWhiteSpace(apiKey) && DateTime.UtcNow >= _blockedUntil)
        {
            var options = await settings.GetAsync<MetadataSettings>(ct);
            var wanted = await WantedLanguagesAsync(db, options, ct);
            if (wanted.Count > 0)
            {
                var retryBefore = DateTime.UtcNow.AddDays(-14);
                var files = await db.Files
                    .Where(f => f.LibraryId == libraryId && f.ProbedAtUtc != null && f.ProbeError == null
                        && (f.SubtitlesSearchedAtUtc == null || f.SubtitlesSearchedAtUtc < retryBefore)
                        && !db.Items.Any(i => i.Id == f.ItemId && i.Type == ItemType.Extra))
                    .OrderBy(f => f.SubtitlesSearchedAtUtc != null)
                    .ThenByDescending(f => f.AddedAtUtc)
                    .Take(300)
                    .ToListAsync(ct);
                progress(0, files.Count);

                var http = httpFactory.CreateClient("opensubtitles");
                int done = 0;
                foreach (var file in files)
                {
                    // Cancellation is checked between files, so files that were saved earlier stay
                    // saved.
                    ct.ThrowIfCancellationRequested();
                    var existing = LibraryScanner.Deserialize(file.SubtitlesJson);
                    // A language counts as present only when it has a text track that is not
                    // forced. Image-based or forced tracks still trigger a search.
                    var missing = wanted.Where(lang => !existing.Any(s => s.IsText && !s.Forced && LanguageCodes.Same(s.Language, lang))).ToList();
                    if (missing.Count > 0)
                    {
                        var item = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == file.ItemId, ct);
                        MediaItem? show = item?.ShowId is { } showId
                            ? await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == showId, ct)
                            : null;
                        // A missing item skips the file without a timestamp, so the file is picked
                        // up again on the next pass.
                        if (item is null) continue;

                        DownloadLimitException? limit = null;
                        try
                        {
                            foreach (var lang in missing)
                            {
                                SubtitleStream? found = await FindAndDownloadAsync(http, apiKey.Trim(), options, file, item, show, lang, ct);
                                if (found is not null) existing.Add(found);
                            }
                        }
                        catch (DownloadLimitException e)
                        {
                            limit = e;
                        }
                        catch (MetadataKeyException)
                        {
                            logger.LogWarning("OpenSubtitles refused the API key or login.");
                            // The current file is not stamped, and the pass ends. Searches resume
                            // an hour later.
                            _blockedUntil = DateTime.UtcNow.AddHours(1);
                            return;
                        }
                        catch (Exception e) when (e is HttpRequestException or JsonException or IOException
                            || e is TaskCanceledException && !ct.IsCancellationRequested)
                        {
                            // Network or parse errors do not stop the pass. The file is still
                            // stamped, so it waits 14 days before another try.
                            logger.LogWarning(e, "Subtitle search for {Path} failed", file.Path);
                        }

                        // On the limit, whatever was downloaded is saved, but the file is not
                        // stamped. That way it is retried once the block lifts, and the pass
                        // stops.
                        if (limit is not null)
                        {
                            _blockedUntil = limit.ResetAtUtc ?? DateTime.UtcNow.AddHours(6);
                            logger.LogInformation("OpenSubtitles download limit reached; continuing after {Reset:u}",
                                _blockedUntil);
                            file.SubtitlesJson = JsonSerializer.Serialize(existing, LibraryScanner.Json);
                            await db.SaveChangesAsync(ct);
                            break;
                        }
                        file.SubtitlesJson = JsonSerializer.Serialize(existing, LibraryScanner.Json);
                    }
                    // Files that already have every wanted language are stamped too. They are not
                    // checked again for 14 days.
                    file.SubtitlesSearchedAtUtc = DateTime.UtcNow;
                    await db.SaveChangesAsync(ct);
                    progress(++done, files.Count);
                }
            }
        }
    }

    private async Task<SubtitleStream?> FindAndDownloadAsync(
        HttpClient http, string apiKey, MetadataSettings options, MediaFile file, MediaItem item, MediaItem? show, string lang, CancellationToken ct)
    {
        var json = await SearchRawAsync(http, apiKey, file, item, show, lang, ct);
        // No pick means either a failed search or no usable hits, and both mean nothing is
        // downloaded.
        var pick = json is { } found ? PickBest(found, options.SkipMachineTranslated) : null;
        if (pick is not { } best) return null;

        var bytes = await DownloadAsync(http, apiKey, options, best.FileId, ct);
        if (bytes is null) return null;

        var dir = Path.Combine(paths.Subtitles, file.Id.ToString("N"));
        Directory.CreateDirectory(dir);
        // There is one file per language and hearing-impaired flag, for example "en.sdh.srt". A
        // later automatic download overwrites it.
        var target = Path.Combine(dir, lang + (best.HearingImpaired ? ".sdh" : "") + ".srt");
        await File.WriteAllBytesAsync(target, bytes, ct);
        logger.LogInformation("Downloaded {Lang} subtitles for {Path}", lang, file.Path);
        return new SubtitleStream(-1, "subrip", lang, "OpenSubtitles", false, false, best.HearingImpaired, target,
            "opensubtitles");
    }

    // --------------------------------------------------------------- search

    private static async Task<JsonElement?> SearchRawAsync(
        HttpClient http, string apiKey, MediaFile file, MediaItem item, MediaItem? show, string lang, CancellationToken ct)
    {
        var query = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (file.OsHash is not null) query["moviehash"] = file.OsHash;
        query["languages"] = lang;
        if (item.Type == ItemType.Episode)
        {
            // TrimStart removes the leading t's, so "tt0123456" is sent as "0123456".
            if (show?.ImdbId is { } imdbId) query["parent_imdb_id"] = imdbId.TrimStart('t');
            else if (show?.TmdbId is { } tmdbId) query["parent_tmdb_id"] = tmdbId.ToString();
            else query["query"] = show?.Title ?? item.Title;   // find the show by title when no ids are known
            // A missing season or episode number is sent as 0.
            query["season_number"] = (item.SeasonNumber ?? 0).ToString();
            query["episode_number"] = (item.EpisodeNumber ?? 0).ToString();
        }
        else if (item.ImdbId is not null) query["imdb_id"] = item.ImdbId.TrimStart('t');
        else if (item.TmdbId is not null) query["tmdb_id"] = item.TmdbId.Value.ToString();
        else { query["query"] = item.Title; if (item.Year is not null) query["year"] = item.Year.Value.ToString(); }

        // Keys come out in ordinal order and every value is lowercased, so the same search always
        // builds the same URL.
        var url = Api + "subtitles?" + string.Join("&", query.Select(kv => $"{kv.Key}={Uri.EscapeDataString(kv.Value.ToLowerInvariant())}"));
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        AddHeaders(req, apiKey);
        using var response = await http.SendAsync(req, ct);
        // Only 401 and 403 count as a key error. Any other failure returns null, which callers
        // treat as no results.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new MetadataKeyException("opensubtitles");
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<JsonElement>(ct)
            : null;
    }

    /// <summary>
    /// Creates one row per search result. Only results that contain exactly one file are kept, so that
    /// results bundling several episodes or a whole season are left out.
    ///
    /// Rows are ordered with hash matches first, then non hearing impaired before hearing impaired,
    /// then trusted uploaders, and finally by download count. Results with foreign parts only are dropped
    /// here. Machine translated results are dropped too when that option is on, so that
    /// <see cref="PickBest"/> never picks them either.
    /// </summary>
    internal static List<Hit> ParseHits(JsonElement json, bool skipMachineTranslated)
    {
        var hits = new List<Hit>();
        // A response without a data array gives an empty list.
        if (!json.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) return hits;
        foreach (var entry in data.EnumerateArray())
        {
            if (!entry.TryGetProperty("attributes", out var attributes)) continue;
            bool Flag(string name) =>
                attributes.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
            var machineTranslated = Flag("ai_translated") || Flag("machine_translated");
            if (Flag("foreign_parts_only")) continue;
            if (skipMachineTranslated && machineTranslated) continue;
            if (!attributes.TryGetProperty("files", out var files)
                || files.ValueKind != JsonValueKind.Array || files.GetArrayLength() != 1)
                continue;
            var fileId = files[0].GetProperty("file_id").GetInt32();
            var downloads = attributes.TryGetProperty("download_count", out var count)
                && count.ValueKind == JsonValueKind.Number ? count.GetInt32() : 0;
            var release = Str(attributes, "release");
            // When the release name is empty, the file name is used, and "#" plus the file id
            // after that.
            if (release is null or { Length: 0 }) release = Str(files[0], "file_name") ?? $"#{fileId}";
            var uploader = attributes.TryGetProperty("uploader", out var uploaderElement) ? Str(uploaderElement, "name") : null;
            var fps = attributes.TryGetProperty("fps", out var fpsElement)
                && fpsElement.ValueKind == JsonValueKind.Number && fpsElement.GetDouble() > 0
                    ? (double?)fpsElement.GetDouble() : null;
            var uploadDate = attributes.TryGetProperty("upload_date", out var ud)
                && ud.ValueKind == JsonValueKind.String && ud.TryGetDateTime(out var d)
                    ? (DateTime?)d.ToUniversalTime() : null;
            // Release names can be very long; clamping protects the picker UI.
            hits.Add(new Hit(fileId,
                LanguageCodes.Normalize(Str(attributes, "language")) ?? Str(attributes, "language") ?? "und",
                release.Length > 160 ? release[..160] : release, uploader, downloads, Flag("moviehash_match"), Flag("from_trusted"),
                Flag("hearing_impaired"), machineTranslated, fps, uploadDate));
        }
        // Hits that match the hash come first and hearing-impaired hits come last, because
        // ordering by a bool puts false before true.
        return hits.OrderByDescending(h => h.HashMatch).ThenBy(h => h.HearingImpaired).ThenByDescending(h => h.Trusted)
            .ThenByDescending(h => h.Downloads).ToList();
    }

    public sealed record Hit(int FileId, string Language, string Release, string? Uploader, int Downloads, bool HashMatch, bool Trusted, bool HearingImpaired, bool MachineTranslated, double? Fps, DateTime? UploadedAtUtc);

    internal readonly record struct Candidate(int FileId, bool HearingImpaired);

    /// <summary>
    /// Returns the first hit from <see cref="ParseHits"/>, so the automatic path
    /// follows the same order that the picker shows.
    /// </summary>
    internal static Candidate? PickBest(JsonElement json, bool skipMachineTranslated)
    {
        var hits = ParseHits(json, skipMachineTranslated);
        return hits is [var top, ..] ? new Candidate(top.FileId, top.HearingImpaired) : null;
    }

    // ------------------------------------------------------------------ picker

    /// <summary>
    /// Returns the OpenSubtitles hits for one file and one language, capped at 40.
    /// Each failure has its own code, so the dialog can show a fitting message.
    /// </summary>
    public async Task<List<Hit>> SearchAsync(MediaFile file, string language, CancellationToken ct)
    {
        var (http, apiKey, options) = await ConnectAsync(ct);
        var (item, show) = await ItemOfAsync(file, ct);
        try
        {
            var json = await SearchRawAsync(http, apiKey, file, item, show, language, ct);
            return json is { } found ? [.. ParseHits(found, options.SkipMachineTranslated).Take(40)] : [];
        }
        catch (MetadataKeyException)
        {
            throw new SubtitleSearchException("subtitles_key_refused", null);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogWarning(e, "OpenSubtitles search failed");
            throw new SubtitleSearchException("subtitles_unreachable", null);
        }
    }

    /// <summary>
    /// Downloads the subtitle file that the user picked. The file is saved under its OpenSubtitles file id,
    /// and it replaces earlier OpenSubtitles downloads in the same language.
    /// When the download limit is reached, the error carries the reset time.
    /// </summary>
    public async Task<SubtitleStream> DownloadChosenAsync(
        MediaFile file, int osFileId, string language, bool hearingImpaired, string? release, CancellationToken ct)
    {
        var (http, apiKey, options) = await ConnectAsync(ct);
        byte[]? bytes;
        try { bytes = await DownloadAsync(http, apiKey, options, osFileId, ct); }
        catch (DownloadLimitException e) { throw new SubtitleSearchException("subtitles_limit", e.ResetAtUtc); }
        catch (MetadataKeyException) { throw new SubtitleSearchException("subtitles_key_refused", null); }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogWarning(e, "OpenSubtitles download failed");
            throw new SubtitleSearchException("subtitles_unreachable", null);
        }
        if (bytes is null) throw new SubtitleSearchException("subtitles_unreachable", null);

        var dir = Path.Combine(paths.Subtitles, file.Id.ToString("N"));
        // The file name contains the OpenSubtitles file id, for example "en.sdh.os123.srt". Picks
        // of different files therefore never overwrite each other.
        var target = Path.Combine(dir, $"{language}{(hearingImpaired ? ".sdh" : "")}.os{osFileId}.srt");
        // The language becomes part of the file name. A value with separators or "..", such as
        // "../x", would resolve outside the folder of this media file, so it is rejected before
        // anything is written.
        if (!string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(Path.GetFullPath(target)) ?? ""),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)),
                StringComparison.Ordinal))
            throw new ArgumentException("Language is not a valid file name part.", nameof(language));
        Directory.CreateDirectory(dir);
        await File.WriteAllBytesAsync(target, bytes, ct);

        var streams = LibraryScanner.Deserialize(file.SubtitlesJson);
        // Earlier OpenSubtitles downloads in this language are replaced, whether they were hearing
        // impaired or not. ToList makes a copy, so that removing from streams does not break the
        // enumeration.
        foreach (var old in streams.Where(s => s.Source == "opensubtitles"
            && LanguageCodes.Same(s.Language, language) && s.ExternalPath != target).ToList())
        {
            streams.Remove(old);
            TryDelete(old.ExternalPath);
        }
        // Picking the same file again writes to the same path. Dropping its old entry keeps it
        // from being listed twice.
        streams.RemoveAll(s => s.ExternalPath == target);

        var title = string.IsNullOrWhiteSpace(release) ? "OpenSubtitles" : release.Length > 80 ? release[..80] : release;
        var stream = new SubtitleStream(-1, "subrip", language, title, Forced: false, Default: false,
            HearingImpaired: hearingImpaired, ExternalPath: target, Source: "opensubtitles");
        streams.Add(stream);

        file.SubtitlesJson = JsonSerializer.Serialize(streams, LibraryScanner.Json);
        // The timestamp also keeps the background pass away from this file for the next 14 days.
        file.SubtitlesSearchedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        logger.LogInformation("Downloaded chosen {Lang} subtitles {FileId} for {Path}", language, osFileId, file.Path);
        return stream;
    }

    /// <summary>
    /// Removes one downloaded OpenSubtitles track, matched by its <paramref name="key"/>,
    /// and deletes its file.
    /// </summary>
    public async Task<bool> RemoveAsync(MediaFile file, string key, CancellationToken ct)
    {
        var streams = LibraryScanner.Deserialize(file.SubtitlesJson);
        // Only OpenSubtitles tracks can be removed this way. Other tracks with the same key return
        // false.
        var victim = streams.FirstOrDefault(s => s.Key == key && s.Source == "opensubtitles");
        if (victim is null) return false;
        streams.Remove(victim);
        TryDelete(victim.ExternalPath);
        file.SubtitlesJson = JsonSerializer.Serialize(streams, LibraryScanner.Json);
        await db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<bool> ConfiguredAsync(CancellationToken ct)
        => await settings.HasSecretAsync("subtitles.osApiKey", ct);

    private void TryDelete(string? path)
    {
        // Only paths under the subtitles folder are deleted, so tracks that the scanner found next
        // to the media are never touched.
        if (path is null || !Path.GetFullPath(path).StartsWith(Path.GetFullPath(paths.Subtitles), StringComparison.OrdinalIgnoreCase))
            return;
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { logger.LogDebug(e, "Could not delete {Path}", path); }
    }

    private async Task<(HttpClient Http, string ApiKey, MetadataSettings Options)> ConnectAsync(CancellationToken ct)
    {
        var apiKey = await settings.GetSecretAsync("subtitles.osApiKey", ct);
        if (string.IsNullOrWhiteSpace(apiKey)) throw new SubtitleSearchException("subtitles_not_configured", null);
        var http = httpFactory.CreateClient("opensubtitles");
        return (http, apiKey.Trim(), await settings.GetAsync<MetadataSettings>(ct));
    }

    private async Task<(MediaItem Item, MediaItem? Show)> ItemOfAsync(MediaFile file, CancellationToken ct)
    {
        // Unlike the background pass, this throws when the item row is missing.
        var item = await db.Items.AsNoTracking().FirstAsync(i => i.Id == file.ItemId, ct);
        var show = item.ShowId is { } showId
            ? await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == showId, ct)
            : null;
        return (item, show);
    }

    private sealed class DownloadLimitException(DateTime? resetAtUtc) : Exception("Download limit reached")
    {
        public DateTime? ResetAtUtc { get; } = resetAtUtc;
    }

    private async Task<byte[]?> DownloadAsync(HttpClient http, string apiKey, MetadataSettings options, int fileId, CancellationToken ct)
    {
        await EnsureLoginAsync(http, apiKey, options, ct);
        // base_url from the login response sends downloads to the host the account was assigned.
        // Without a login, the default API host is used.
        var baseUrl = _downloadBase is null ? Api : $"https://{_downloadBase}/api/v1/";
        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "download") { Content = JsonContent.Create(new { file_id = fileId }) };
        AddHeaders(req, apiKey);
        if (_token is not null) req.Headers.Authorization = new("Bearer", _token);
        using var response = await http.SendAsync(req, ct);
        // The body is read as JSON before the status is checked, because the limit details can
        // come with a 406 response. A body that is not JSON throws JsonException, which both
        // callers catch.
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // A remaining count of zero is allowed, since the download that was just made used it.
        // Only a negative count, or a 406, means the quota is exhausted.
        if (response.StatusCode == System.Net.HttpStatusCode.NotAcceptable
            || json.TryGetProperty("remaining", out var remaining) && remaining.ValueKind == JsonValueKind.Number && remaining.GetInt32() < 0)
            throw new DownloadLimitException(json.TryGetProperty("reset_time_utc", out var reset) && reset.TryGetDateTime(out var resetAt)
                ? resetAt.ToUniversalTime() : null);
        // Clearing the token makes the next call log in again instead of reusing a token that was
        // rejected.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            _token = null;
            throw new MetadataKeyException("opensubtitles");
        }
        // A missing link gives null. The background pass treats that as "not found", and the
        // picker reports it as unreachable.
        if (!response.IsSuccessStatusCode || !json.TryGetProperty("link", out var link)) return null;
        // The service serves both UTF-8 and Windows-1252 files, and we want UTF-8.
        return ToUtf8(await http.GetByteArrayAsync(link.GetString(), ct));
    }

    /// <summary>
    /// OpenSubtitles serves subtitle files in either UTF-8 or Windows-1252, and nothing says which one
    /// you got. A strict UTF-8 decode decides. If the bytes decode cleanly they are kept as they are.
    /// Otherwise they are read as Windows-1252 and re-encoded as UTF-8.
    /// </summary>
    internal static byte[] ToUtf8(byte[] bytes)
    {
        try
        {
            // The decoded string is thrown away, because the call is only a strict validity check.
            // Pure ASCII and UTF-8 with a BOM both pass and are returned unchanged.
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            return bytes;
        }
        catch (DecoderFallbackException)
        {
            // .NET Core does not include code pages unless they are registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Every byte has a mapping in Windows-1252, so this fallback does not throw on any
            // input.
            return Encoding.UTF8.GetBytes(Encoding.GetEncoding(1252).GetString(bytes));
        }
    }

    /// <summary>
    /// Logs in with the configured OpenSubtitles account, if a username and password are set.
    /// The token is reused for 12 hours. Without an account, /download runs on the API key alone.
    /// A failed login is reported as a key error.
    /// </summary>
    private async Task EnsureLoginAsync(HttpClient http, string apiKey, MetadataSettings options, CancellationToken ct)
    {
        // The token is static, so it is shared by every instance and lasts until it is cleared or
        // the process restarts. It is only reused while it is younger than 12 hours; after that
        // the next download logs in again.
        if (_token is not null && DateTime.UtcNow - _tokenAt < TimeSpan.FromHours(12)) return;
        var password = await settings.GetSecretAsync("subtitles.osPassword", ct);
        // Without a username or a password no token is fetched, so DownloadAsync sends the request
        // with the Api-Key header only and uses the default host.
        if (string.IsNullOrWhiteSpace(options.OpenSubtitlesUsername) || string.IsNullOrEmpty(password)) return;

        using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.opensubtitles.com/api/v1/login")
        { Content = JsonContent.Create(new { username = options.OpenSubtitlesUsername, password = password }) };
        AddHeaders(req, apiKey);
        using var response = await http.SendAsync(req, ct);
        // Any failed login is reported as a key error. The picker shows "key refused", and
        // TestAsync returns "login_failed".
        if (!response.IsSuccessStatusCode) throw new MetadataKeyException("opensubtitles");

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // The response must contain a token. Without one, GetProperty throws.
        _token = json.GetProperty("token").GetString();
        _downloadBase = json.TryGetProperty("base_url", out var bu) ? bu.GetString() : null;
        _tokenAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Checks the API key and, if one is set, the account login, using the formats info call.
    /// This way a bad key fails here and not in the middle of a season.
    /// </summary>
    public async Task<string?> TestAsync(CancellationToken ct)
    {
        var apiKey = await settings.GetSecretAsync("subtitles.osApiKey", ct);
        if (string.IsNullOrWhiteSpace(apiKey)) return "missing_key";
        _token = null;  // force a fresh login check
        try
        {
            var http = httpFactory.CreateClient("opensubtitles");
            await EnsureLoginAsync(http, apiKey.Trim(), await settings.GetAsync<MetadataSettings>(ct), ct);
            using var req = new HttpRequestMessage(HttpMethod.Get, Api + "infos/formats");
            AddHeaders(req, apiKey.Trim());
            using var response = await http.SendAsync(req, ct);
            // infos/formats needs only the API key, so a non-success status here means the key
            // itself is rejected. Null means the check passed.
            return response.IsSuccessStatusCode ? null : "invalid_key";
        }
        catch (MetadataKeyException) { return "login_failed"; }
        catch (HttpRequestException e) { return e.Message; }
    }

    /// <summary>
    /// Forgets the cached login, so the next download logs in again.
    /// </summary>
    public static void ResetLogin() => _token = null;

    /// <summary>
    /// Sets the API key, a named User-Agent with the app version, and the JSON Accept header.
    /// Any build metadata after '+' is removed from the version.
    /// </summary>
    private static void AddHeaders(HttpRequestMessage req, string apiKey)
    {
        req.Headers.Add("Api-Key", apiKey);
        // For example, "1.4.2+abc" is sent as "1.4.2".
        req.Headers.UserAgent.ParseAdd("NO-Flix v" + AppVersion.Current.Split('+')[0]);
        req.Headers.Accept.ParseAdd("application/json");
    }

    internal static string? Str(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}
