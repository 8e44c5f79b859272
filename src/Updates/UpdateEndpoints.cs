/*
 * Maps the HTTP routes for updates: a changelog route on the user API group, and an admin
 * "/updates" group for settings, status, progress, snapshots, rollback, check and apply. Settings
 * are read and written through SettingsService, status comes from a static result held on
 * UpdateService, and check, apply and rollback are handed to an injected UpdateService. Rollback
 * and apply turn four listed exception types into a 400 response carrying the exception message,
 * and any other exception propagates.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Marquee.Server.Auth;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Marquee.Server.Updates;

public static class UpdateEndpoints
{
    public static void MapChangelogEndpoints(this RouteGroupBuilder userApi)
    {
        userApi.MapGet("/changelog", async (SettingsService s, CancellationToken ct) =>
        {
            var c = await s.GetAsync<UpdateSettings>(ct);
            // Strips build metadata after '+', so "1.4.0+abc" is reported and compared as "1.4.0".
            var current = AppVersion.Current.Split('+')[0];
            // The parse success flag is discarded, and currentVer is used as-is in the Newer
            // comparison below.
            _ = SemVer.TryParse(current, out var currentVer);
            var releases = UpdateService.LastReleases;
            var entries = Changelog.Merge(Changelog.Bundled, releases, c.Channel).Select(e =>
            {
                _ = SemVer.TryParse(e.Version, out var v);
                // A release is matched by exact version string; when none matches, Url is null.
                var rel = releases.FirstOrDefault(r => r.Version == e.Version);
                // Current uses case-insensitive string equality while Newer uses SemVer ordering,
                // so an entry 1.4.0 against a running 1.3.9 gives Newer true and Current false.
                return new
                {
                    Version = e.Version,
                    Date = e.Date,
                    AppVersion = e.AppVersion,
                    PreRelease = v.IsPreRelease,
                    Current = string.Equals(e.Version, current, StringComparison.OrdinalIgnoreCase),
                    Newer = v > currentVer,
                    Url = rel?.Url,
                    Languages = e.Languages
                };
            });
            // entries is a lazy Select, so the merge projection runs while the response is
            // serialized.
            return Results.Ok(new { version = current, channel = c.Channel, entries });
        });
    }

    public static void MapUpdateEndpoints(this RouteGroupBuilder admin)
    {
        var g = admin.MapGroup("/updates");

        g.MapGet("/settings", async (SettingsService s) =>
        {
            var c = await s.GetAsync<UpdateSettings>();
            // Only whether a token is stored is returned, never the token itself.
            var hasToken = await s.HasSecretAsync("updates.githubToken");
            return Results.Ok(new { settings = c, hasToken });
        });

        g.MapPut("/settings", async (UpdateSettingsRequest req, SettingsService s) =>
        {
            var current = await s.GetAsync<UpdateSettings>();
            // A blank or missing Repository keeps the stored value, and a supplied one is trimmed
            // before validation, so " owner/repo " is accepted.
            var repo = string.IsNullOrWhiteSpace(req.Repository) ? current.Repository : req.Repository.Trim();
            // The update lookup needs a bare "owner/repo" — not a URL, not a git clone address.
            if (repo.Count(c => c == '/') != 1 || repo.Any(char.IsWhiteSpace))
                return Results.BadRequest(new { error = "invalid_repository" });
            // The whole settings object is replaced, and Channel and CheckDaily are always taken
            // from the request.
            await s.SaveAsync(new UpdateSettings
            {
                Channel = req.Channel,
                Repository = repo,
                CheckDaily = req.CheckDaily
            });
            // The request token is passed to SetSecretAsync on every save, even when it is null.
            await s.SetSecretAsync("updates.githubToken", req.GitHubToken);
            return Results.NoContent();
        });

        // Returns the last result held statically on UpdateService, without starting a new check.
        g.MapGet("/status", () => Results.Ok(UpdateService.LastResult));

        // In-app "Service updated" guard: the SPA polls this while its own status is
        // 'restarting' to detect the new build coming up.
        g.MapGet("/progress", (UpdateProgress progress) => Results.Ok(progress.Snapshot()));

        // The client dismissed the notice.
        g.MapPost("/progress/dismiss", (UpdateProgress progress) => { progress.Dismiss(); return Results.NoContent(); });

        g.MapGet("/snapshots", (AppPaths paths) => Results.Ok(new
        {
            current = AppVersion.Current,
            rollbackPending = UpdateSnapshots.RollbackPending(paths),
            snapshots = UpdateSnapshots.List(paths)
        }));

        // Responds 204 whenever Delete returns without throwing.
        g.MapDelete("/snapshots/{id}", (string id, AppPaths paths) =>
        {
            UpdateSnapshots.Delete(paths, id);
            return Results.NoContent();
        });

        g.MapPost("/snapshots/{id}/rollback", async (string id, UpdateService updates, ServerRestarter restarter, HttpContext http) =>
        {
            try
            {
                // The request's abort token is handed to RollbackAsync, and the returned version
                // is sent back.
                var version = await updates.RollbackAsync(id, restarter, http.RequestAborted);
                // 202 with no Location header, and the body carries the version.
                return Results.Accepted((string?)null, new { version });
            }
            catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException or InvalidDataException or HttpRequestException)
            {
                // Only the four exception types in the filter become a 400; anything else
                // propagates.
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        g.MapPost("/check", async (UpdateService updates, HttpContext http) =>
        {
            // Unlike apply and rollback, a failing check is not caught here.
            return Results.Ok(await updates.CheckAsync(http.RequestAborted));
        });

        g.MapPost("/apply", async (ApplyRequest req, UpdateService updates, HttpContext http) =>
        {
            try
            {
                // AllowDowngrade is false when the body omits it, through the record's default
                // parameter value.
                var version = await updates.StartApplyAsync(req.AllowDowngrade, http.RequestAborted);
                return Results.Accepted((string?)null, new { version });
            }
            catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException or InvalidDataException or HttpRequestException)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });
    }

    /// <summary>
    /// Repository and GitHubToken may be null, while Channel and CheckDaily are value types.
    /// </summary>
    public sealed record UpdateSettingsRequest(UpdateChannel Channel, string? Repository, bool CheckDaily, string? GitHubToken);

    public sealed record ApplyRequest(bool AllowDowngrade = false);
}
