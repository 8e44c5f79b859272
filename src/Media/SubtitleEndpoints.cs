/*
 * Maps three subtitle routes for a media file: search, download of a chosen result, and removal by
 * key. Search and download normalize and pattern-check the language, then load the file through
 * FileAsync. FileAsync checks that the API key secret exists, that the caller may search, and that
 * the file's item passes the caller's age filter. Guard turns SubtitleSearchException into JSON
 * errors, while deletion only requires the Admin role.
 */
using System.Security.Claims;
using System.Text.RegularExpressions;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

public static class SubtitleEndpoints {
    public static void MapSubtitleEndpoints(this RouteGroupBuilder api) {
        api.MapGet("/files/{id:guid}/subtitles/search",
            async (Guid id, string language, ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
                SubtitleService subtitles, CancellationToken ct) => {
                string? lang = Language(language);
                if (lang == null) return Results.BadRequest(new { error = "invalid_language" });
                (MediaFile? file, IResult denial) = await FileAsync(id, principal, db, settings, ct);
                if (file == null) return denial;
                return await Guard(async () =>
                    Results.Ok(await subtitles.SearchAsync(file, lang, ct)));
            });

        api.MapPost("/files/{id:guid}/subtitles/download",
            async (Guid id, DownloadRequest req, ClaimsPrincipal principal, MarqueeDb db, SettingsService settings,
                SubtitleService subtitles, CancellationToken ct) => {
                string? lang = Language(req.Language);
                // A non-positive FileId is rejected too, but it reports the same invalid_language
                // error code.
                if (lang == null || req.FileId <= 0) return Results.BadRequest(new { error = "invalid_language" });
                (MediaFile? file, IResult denial) = await FileAsync(id, principal, db, settings, ct, true);
                if (file == null) return denial;
                return await Guard(async () => {
                    SubtitleStream stream = await subtitles.DownloadChosenAsync(
                        file, req.FileId, lang, req.HearingImpaired, req.Release, ct);
                    // The response is a projection of selected stream fields, not the stream
                    // object itself.
                    return Results.Ok(new { stream.Key, stream.Codec, stream.Language, stream.Title,
                        stream.Forced, stream.HearingImpaired, stream.IsText, stream.Source });
                });
            });

        api.MapDelete("/files/{id:guid}/subtitles/{key}",
            async (Guid id, string key, ClaimsPrincipal principal, MarqueeDb db, SubtitleService subtitles,
                CancellationToken ct) => {
                // Deletion skips the key, search-permission and age checks, so a non-admin gets
                // 403 before any lookup.
                if (!principal.IsInRole("Admin")) return Results.Forbid();
                MediaFile? file = await db.Files.FirstOrDefaultAsync(f => f.Id == id, ct);
                // A missing file and a false result from RemoveAsync both produce 404.
                return file != null && await subtitles.RemoveAsync(file, key, ct)
                    ? Results.NoContent() : Results.NotFound();
            });
    }

    private static string? Language(string value) {
        string? normalized = LanguageCodes.Normalize(value);
        // A normalized value such as "pt-br" passes, while one with uppercase letters, digits or a
        // suffix longer than four letters becomes null, as does a null from Normalize.
        return normalized != null && Regex.IsMatch(normalized, "^[a-z]{2,3}(-[a-z]{2,4})?$") ? normalized : null;
    }

    // Subtitle search is available only when a key exists and the user may search: admins, or viewers the
    // toggle admits.
    public static async Task<bool> MaySearchAsync(ClaimsPrincipal principal, SettingsService settings,
        CancellationToken ct) {
        // The && and || short-circuit, so the settings object is read only when the key exists and
        // the caller is not an admin.
        return await settings.HasSecretAsync("subtitles.osApiKey", ct)
            && (principal.IsInRole("Admin")
                || (await settings.GetAsync<MetadataSettings>(ct)).ViewersSearchSubtitles);
    }

    // The file an endpoint acts on: 409 without a key, 403 when the caller may not search, then the file.
    private static async Task<(MediaFile?, IResult)> FileAsync(Guid id, ClaimsPrincipal principal,
        MarqueeDb db, SettingsService settings, CancellationToken ct, bool tracked = false) {
        // The order of checks makes a missing key report 409 before a 403 or a 404.
        if (!await settings.HasSecretAsync("subtitles.osApiKey", ct))
            return (null, Results.Conflict(new { error = "subtitles_not_configured" }));
        if (!await MaySearchAsync(principal, settings, ct))
            return (null, Results.Json(new { error = "subtitles_not_allowed" }, statusCode: 403));
        IQueryable<MediaFile> query = tracked ? db.Files : db.Files.AsNoTracking();
        MediaFile? file = await query.FirstOrDefaultAsync(f => f.Id == id, ct);
        // A file whose item is excluded by the caller's age filter gets 404, the same as a missing
        // file.
        bool ok = file != null && await AgeFilter.AllowedFor(db.Items.AsNoTracking(),
            db, principal.Access()).AnyAsync(i => i.Id == file.ItemId, ct);
        // On success the denial result is null, so callers must test the file and not the result.
        return ok ? (file!, null) : (null, Results.NotFound());
    }

    private static async Task<IResult> Guard(Func<Task<IResult>> action) {
        try {
            return await action();
        } catch (SubtitleSearchException exception) {
            // For example, code "subtitles_limit" maps to 429, and any unlisted code maps to 502.
            // Other exception types are not caught here.
            int status = exception.Code switch {
                "subtitles_not_configured" => 409,
                "subtitles_limit" => 429,
                _ => 502
            };
            return Results.Json(new { error = exception.Code, resetAtUtc = exception.ResetAtUtc }, statusCode: status);
        }
    }

    /// <summary>
    /// FileId is the integer passed to DownloadChosenAsync, distinct from the route's Guid file id.
    /// </summary>
    public sealed record DownloadRequest(int FileId, string Language, bool HearingImpaired, string? Release);
}
