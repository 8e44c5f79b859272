/*
 * Maps admin HTTP endpoints under "/backup" on the given route group for the backup schedule, the
 * archive password, backup destinations, connection tests, manual runs, run history, remote
 * archive listing and restore. Target create and update both go through Apply, which validates the
 * request, writes it onto a BackupTarget and protects secrets through SettingsService; folder-type
 * protocols are handed to ApplyFolder instead. Targets leave the server only through ToDto, which
 * reports whether secrets exist but not their values. BackupService's static IsRunning flag blocks
 * password changes and manual runs while a backup is active. Manual runs execute in the background
 * and are observed by polling the run history.
 */
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Backup;

/// <summary>
/// /api/admin/backup/* — settings, targets, manual runs, run history, remote listing, restore.
/// Secrets on targets are protected before they're stored.
/// </summary>
public static class BackupEndpoints
{
    /// <summary>
    /// Body of create and update; a null Password, PrivateKey or PrivateKeyPassphrase leaves the
    /// stored secret as it is, and ResetHostKey forces the pinned host key to be dropped.
    /// </summary>
    public sealed record TargetRequest(string Name, RemoteProtocol Protocol, string Host, int? Port, string Username,
        string? Password, string? PrivateKey, string? PrivateKeyPassphrase, string RemotePath,
        bool ValidateCertificate = true, bool ResetHostKey = false);

    /// <summary>
    /// A null Kind falls back to the enum's default value when the run is started.
    /// </summary>
    public sealed record RunRequest(Guid TargetId, BackupKind? Kind);

    public sealed record RestoreRequest(Guid TargetId, string Archive, bool RestartNow = true,
        string? Password = null);

    public sealed record EncryptionRequest(string? Password);

    public static void MapBackupEndpoints(this RouteGroupBuilder admin)
    {
        // Routes below are relative to the admin group passed in, so they resolve to that group's
        // prefix plus "/backup".
        var g = admin.MapGroup("/backup");

        // settings
        g.MapGet("/settings", async (SettingsService s) => Results.Ok(await s.GetAsync<BackupSettings>()));

        g.MapPut("/settings", async (BackupSettings req, SettingsService s, MarqueeDb db) =>
        {
            // RunAt must be exactly two-digit 24-hour "HH:mm" under the invariant culture: "02:30"
            // passes, while "2:30" and "2:30 PM" fail.
            if (!TimeOnly.TryParseExact(req.RunAt, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
                return Results.BadRequest(new { error = "invalid_time" });
            // Both limits are inclusive: FullEveryDays 1–90 and KeepFullBackups 1–100; 0 or 91
            // full-backup days is rejected.
            if (req.FullEveryDays is < 1 or > 90 || req.KeepFullBackups is < 1 or > 100)
                return Results.BadRequest(new { error = "out_of_range" });
            // A scheduled target is only required, and only checked against the database, when the
            // schedule is enabled.
            if (req.ScheduleEnabled && (req.ScheduledTargetId is null ||
                !await db.BackupTargets.AnyAsync(t => t.Id == req.ScheduledTargetId)))
                return Results.BadRequest(new { error = "target_required" });

            await s.SaveAsync(req);
            return Results.NoContent();
        });

        // encryption (the off-site archive password)
        g.MapGet("/encryption", async (SettingsService s, CancellationToken ct) =>
            Results.Ok(new { IsSet = await s.HasSecretAsync("backup-password", ct), MinLength = BackupEncryption.MinPasswordLength }));

        g.MapPut("/encryption", async (EncryptionRequest req, BackupService backups, CancellationToken ct) =>
        {
            // A null or empty password skips the length check entirely, since that request clears
            // the password rather than setting one.
            if (!string.IsNullOrEmpty(req.Password))
            {
                if (req.Password.Length is < BackupEncryption.MinPasswordLength or > 200)
                    return Results.BadRequest(new { error = "backup_password_too_short" });
            }
            // The conflict check comes after validation but before the password is touched, so no
            // change is made while a run is active.
            if (BackupService.IsRunning) return Results.Conflict(new { error = "backup_running" });

            await backups.SetPasswordAsync(req.Password, ct);
            // IsSet mirrors the request, so sending null or "" reports false.
            return Results.Ok(new { IsSet = !string.IsNullOrEmpty(req.Password) });
        });

        // targets
        g.MapGet("/targets", async (MarqueeDb db) =>
        {
            var targets = await db.BackupTargets.AsNoTracking().OrderBy(t => t.Name).ToListAsync();
            return Results.Ok(targets.Select(ToDto));
        });

        g.MapPost("/targets", async (TargetRequest req, MarqueeDb db, SettingsService s, AppPaths paths) =>
        {
            // Placeholder values satisfy the required members; Apply overwrites them before
            // anything is saved, and on a validation error the entity is never added.
            var target = new BackupTarget { Name = "", Host = "", Username = "" };
            var error = Apply(req, target, s, paths);
            if (error is not null) return Results.BadRequest(new { error });

            db.BackupTargets.Add(target);
            await db.SaveChangesAsync();
            return Results.Ok(ToDto(target));
        });

        g.MapPut("/targets/{id:guid}", async (Guid id, TargetRequest req, MarqueeDb db, SettingsService s, AppPaths paths) =>
        {
            var target = await db.BackupTargets.FirstOrDefaultAsync(t => t.Id == id);
            if (target is null) return Results.NotFound();

            var error = Apply(req, target, s, paths);
            if (error is not null) return Results.BadRequest(new { error });

            await db.SaveChangesAsync();
            return Results.Ok(ToDto(target));
        });

        g.MapDelete("/targets/{id:guid}", async (Guid id, MarqueeDb db) =>
        {
            // Deletes in the database without loading the entity; the affected row count tells a
            // missing id (0) from a real delete.
            var removed = await db.BackupTargets.Where(t => t.Id == id).ExecuteDeleteAsync();
            return removed == 0 ? Results.NotFound() : Results.NoContent();
        });

        // test the connection (and report the host key)
        g.MapPost("/targets/{id:guid}/test", async (Guid id, MarqueeDb db, BackupService backups, AppPaths paths, HttpContext http) =>
        {
            var target = await db.BackupTargets.FirstOrDefaultAsync(t => t.Id == id);
            if (target is null) return Results.NotFound();

            // A unique name in the staging folder keeps parallel tests from colliding on the local
            // probe file.
            var probe = Path.Combine(paths.BackupStaging, $"probe-{Guid.NewGuid():N}.txt");
            try
            {
                await File.WriteAllTextAsync(probe, $"NO-Flix connection test {DateTime.UtcNow:O}");
                // Upload, delete and then list proves in one pass that the destination accepts
                // writes and deletes and can be read back.
                await using var remote = await backups.OpenAsync(target, http.RequestAborted);
                var name = Path.GetFileName(probe);
                await remote.UploadAsync(probe, name, http.RequestAborted);
                await remote.DeleteAsync(name, http.RequestAborted);
                var files = await remote.ListAsync(http.RequestAborted);

                // Only names that parse as backup archives are counted, and the fingerprint is
                // read from the target after the connection has been opened.
                return Results.Ok(new
                {
                    ok = true,
                    archives = files.Count(f => BackupArchive.TryParseName(f.Name, out _, out _)),
                    hostKeyFingerprint = target.HostKeyFingerprint
                });
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                return Results.Ok(new { ok = false, error = e.Message });   // a failed test isn't a request error
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the local probe never
                // outlives the request.
                File.Delete(probe);
            }
        });

        // run history + trigger manual runs
        g.MapGet("/runs", async (MarqueeDb db, int? take) =>
        {
            // Take defaults to 50 and is clamped: 1000 becomes 500 and 0 becomes 1.
            var runs = await db.BackupRuns.AsNoTracking().OrderByDescending(r => r.StartedAtUtc).Take(Math.Clamp(take ?? 50, 1, 500)).ToListAsync();
            return Results.Ok(new { running = BackupService.IsRunning, runs });
        });

        g.MapPost("/run", async (RunRequest req, MarqueeDb db, IServiceScopeFactory scopes) =>
        {
            // Existence of the target is checked here so the caller gets 404 immediately, rather
            // than the background task failing unseen.
            if (BackupService.IsRunning) return Results.Conflict(new { error = "backup_running" });
            if (!await db.BackupTargets.AnyAsync(t => t.Id == req.TargetId)) return Results.NotFound();

            // Run in the background on its own scope; the HTTP request returns immediately and the
            // client polls /runs for progress.
            _ = Task.Run(async () =>
            {
                // The request's scope, and its database context, are disposed when the response is
                // sent, so the background run needs its own scope.
                await using var scope = scopes.CreateAsyncScope();
                var backups = scope.ServiceProvider.GetRequiredService<BackupService>();
                // CancellationToken.None lets the run continue after the client disconnects.
                await backups.RunAsync(req.TargetId, req.Kind ?? default(BackupKind), scheduled: false, CancellationToken.None);
            });

            return Results.Accepted();
        });

        g.MapGet("/targets/{id:guid}/remote", async (Guid id, BackupService backups, HttpContext http) =>
        {
            try
            {
                // A KeyNotFoundException from the listing maps to 404, and any other
                // non-cancellation failure maps to 502 with the exception message.
                var files = await backups.ListRemoteAsync(id, http.RequestAborted);
                return Results.Ok(files.Select(f =>
                {
                    // The parse result is ignored; files whose names don't parse are still listed,
                    // with default taken and kind values.
                    BackupArchive.TryParseName(f.Name, out var taken, out var kind);
                    return new { f.Name, size = f.Size, takenAtUtc = taken, kind };
                }));
            }
            catch (KeyNotFoundException) { return Results.NotFound(); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                return Results.Json(new { error = e.Message }, statusCode: StatusCodes.Status502BadGateway);
            }
        });

        g.MapPost("/restore", async (RestoreRequest req, BackupService backups, ServerRestarter restarter, HttpContext http) =>
        {
            try
            {
                // Staging uses the request's abort token, so a client that disconnects cancels it
                // and the exception propagates instead of being mapped to a status.
                await backups.StageRestoreAsync(req.TargetId, req.Archive, req.Password, http.RequestAborted);
            }
            catch (BackupPasswordException ex)
            {
                // The archive's encrypted and the password is missing or didn't decrypt it — ask for one.
                return Results.BadRequest(new { error = "backup_" + ex.Code });
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException is reported as 409 with its message as the error text.
                return Results.Conflict(new { error = ex.Message });
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                return Results.Json(new { error = e.Message }, statusCode: StatusCodes.Status502BadGateway);
            }

            // A restart is only triggered once staging has returned without an exception, and only
            // when the caller asked for it.
            if (req.RestartNow) restarter.Restart();
            return Results.Ok(new { staged = true, restartNow = req.RestartNow });
        });
    }

    /// <summary>Validates the request and writes it onto the target. Returns an error code name, or null.</summary>
    private static string? Apply(TargetRequest req, BackupTarget t, SettingsService s, AppPaths paths)
    {
        // Names must be non-blank and at most 100 characters; length is checked before trimming.
        if (string.IsNullOrWhiteSpace(req.Name) || req.Name.Length > 100) return "invalid_name";

        // Folder protocols branch off before the host, port and credential checks, since they
        // carry none of these.
        if (req.Protocol is RemoteProtocol.LocalFolder or RemoteProtocol.NetworkShare) return ApplyFolder(req, t, s, paths);

        // IsDefined rejects numeric enum values with no named member, and LinkedServer cannot be
        // created through this endpoint.
        if (!Enum.IsDefined(req.Protocol) || req.Protocol == RemoteProtocol.LinkedServer) return "invalid_protocol";
        // 253 is the longest host name allowed; whitespace anywhere, even inside the name, is
        // rejected.
        if (string.IsNullOrWhiteSpace(req.Host) || req.Host.Length > 253 || req.Host.Any(char.IsWhiteSpace)) return "invalid_host";
        if (string.IsNullOrWhiteSpace(req.Username)) return "username_required";

        // An omitted port takes the protocol's default; an explicit 0 or 70000 fails the range
        // check.
        var port = req.Port ?? RemoteStorageFactory.DefaultPort(req.Protocol);
        if (port is < 1 or > 65535) return "invalid_port";

        var remotePath = string.IsNullOrWhiteSpace(req.RemotePath) ? "/no-flix-backups" : req.RemotePath.Trim();
        // Any ".." substring is refused, including in a name like "a..b", not just as a path
        // segment.
        if (remotePath.Contains("..")) return "invalid_path";

        // Anything that changes the host identity (or explicitly resets) throws away the pinned key so
        // the next test records a fresh one — this is the "I reinstalled the NAS" path.
        if (t.Host != req.Host.Trim() || t.Port != port || t.Protocol != req.Protocol || req.ResetHostKey)
            t.HostKeyFingerprint = null;

        // The stored host is trimmed, and the comparison above also trims, so whitespace-only
        // edits don't drop the pinned key.
        t.Name = req.Name.Trim();
        t.Protocol = req.Protocol;
        t.Host = req.Host.Trim();
        t.Port = port;
        t.Username = req.Username.Trim();
        t.RemotePath = remotePath;
        t.ValidateCertificate = req.ValidateCertificate;

        // Secrets: a null field means "unchanged", "" means "clear it".
        if (req.Password is not null) t.ProtectedPassword = req.Password.Length == 0 ? null : s.Protect(req.Password);
        // Credential checks run after the secrets are applied, so an update that omits Password
        // still passes when one is already stored.
        if (req.PrivateKey is not null) t.ProtectedPrivateKey = req.PrivateKey.Length == 0 ? null : s.Protect(req.PrivateKey);
        if (req.PrivateKeyPassphrase is not null) t.ProtectedPrivateKeyPassphrase = req.PrivateKeyPassphrase.Length == 0 ? null : s.Protect(req.PrivateKeyPassphrase);

        if (t.ProtectedPassword is null && t.ProtectedPrivateKey is null) return "password_or_key_required";
        if (t.Protocol != RemoteProtocol.Scp && t.ProtectedPassword is null) return "password_required";   // only SCP can go by key alone

        return null;
    }

    /// <summary>
    /// Destinations that are folders rather than connections — a mapped network share or a local /
    /// mounted NAS path. No host, port, key or certificate; just a path, and a domain account when the
    /// share wants credentials.
    /// </summary>
    internal static string? ApplyFolder(TargetRequest req, BackupTarget t, SettingsService s, AppPaths paths)
    {
        // Trailing separators are trimmed: "D:\Backups\" becomes "D:\Backups". Only a whole ".."
        // segment is refused here, so "a..b" is accepted, unlike in Apply.
        var path = (req.RemotePath ?? "").Trim().TrimEnd('\\', '/');
        if (path.Length == 0 || path.Length > 400 || path.Split('\\', '/').Contains("..")) return "invalid_path";

        var isShare = req.Protocol == RemoteProtocol.NetworkShare;
        if (isShare)
        {
            // A share path is valid only if ShareRoot can extract a root from it.
            if (NetworkShareConnector.ShareRoot(path) is null) return "invalid_share_path";
        }
        else
        {
            if (NetworkShareConnector.IsUnc(path)) return "use_network_share";     // a UNC path belongs to a network-share target
            // Relative paths are refused so the folder can't move with the process's working
            // directory.
            if (!Path.IsPathFullyQualified(path)) return "invalid_path";

            var full = Path.GetFullPath(path);
            var dataDir = Path.GetFullPath(paths.Data).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Appending the separator to both sides catches the data folder itself and avoids
            // prefix false matches: with data at "/srv/data", "/srv/data" and "/srv/data/x" are
            // refused, but "/srv/database" is allowed.
            if ((full + Path.DirectorySeparatorChar).StartsWith(dataDir, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                return "inside_data_folder";                            // backing up onto the catalog it backs up

            // Local folders are stored as the normalised full path.
            path = full;
        }

        t.Name = req.Name.Trim();
        t.Protocol = req.Protocol;
        // Only shares keep a username; local folders run as the server process.
        t.Username = isShare ? (req.Username ?? "").Trim() : "";
        // The server name is the first segment: "//nas/media/backups" becomes
        // "\\nas\media\backups", then "nas\media\backups" after trimming, then "nas".
        t.Host = isShare ? path.Replace('/', '\\').TrimStart('\\').Split('\\')[0] : "";   // the server
        // Folder targets never use a port, host key or certificate check, so fixed values are
        // written.
        t.Port = 0;
        t.RemotePath = path;                                            // the share's directory — or the folder itself
        t.ValidateCertificate = true;
        t.HostKeyFingerprint = null;

        // Any keys a folder target used to carry are no use; drop them with the share credentials.
        t.ProtectedPrivateKey = null;
        // This runs on every folder save, so switching a remote target to a folder discards its
        // key material.
        t.ProtectedPrivateKeyPassphrase = null;
        // A password survives only for a share with a username; there, null keeps the stored one
        // and "" clears it, as in Apply.
        if (!isShare || t.Username.Length == 0) t.ProtectedPassword = null;
        else if (req.Password is not null) t.ProtectedPassword = req.Password.Length == 0 ? null : s.Protect(req.Password);

        return null;
    }

    /// <summary>Public view of a target — never the protected blobs.</summary>
    private static object ToDto(BackupTarget t) => new
    {
        t.Id,
        t.Name,
        t.Protocol,
        t.Host,
        t.Port,
        t.Username,
        t.RemotePath,
        t.ValidateCertificate,
        t.HostKeyFingerprint,
        t.CreatedAtUtc,
        hasPassword = t.ProtectedPassword is not null,
        hasPrivateKey = t.ProtectedPrivateKey is not null
    };
}
