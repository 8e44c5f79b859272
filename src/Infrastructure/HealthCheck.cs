/*
 * Gathers the server's state into a flat list of HealthItem entries, each with an id, a group, a
 * status, a message key, optional parameters and an optional admin route. The areas covered are
 * ffmpeg and the GPU encoder, metadata and subtitle keys, SMTP, backups, disks and library
 * folders, the public URL, proxy trust and the cached update result. RunAsync starts every check
 * at once. Each check except proxy trust runs on a fresh HealthCheck resolved from its own DI
 * scope through Own. Guard turns a check's non-cancellation exception into one Bad item, so the
 * other checks still report.
 */
using System.Net.Sockets;
using Marquee.Server.Backup;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Marquee.Server.Updates;
using Marquee.Server.Mail;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Infrastructure;

/// <summary>Runs the startup health checks and builds one worklist item each.</summary>
public sealed class HealthCheck(
    MarqueeDb db, SettingsService settings, FfmpegTools ffmpeg,
    MetadataService metadata, SubtitleService subtitles,
    IHttpClientFactory http, AppPaths paths, ILogger<HealthCheck> logger, IServiceScopeFactory scopes)
{
    /// <summary>
    /// Random per process. ReachabilityAsync compares it with the Id returned through the public
    /// URL, so a match shows the reply came from this same process.
    /// </summary>
    public static readonly string InstanceId = Guid.NewGuid().ToString("N");

    public async Task<List<HealthItem>> RunAsync(CancellationToken ct)
    {
        // Every check is started before any is awaited, so they run side by side. Task.WhenAll
        // returns results in argument order, so the worklist follows this listing, not finish
        // order. Each check runs on its own scope: one DbContext can't serve two at once.
        IEnumerable<HealthItem>[] groups = await Task.WhenAll(
            Guard("transcoding", Own(h => h.TranscodingAsync(ct))),
            Guard("metadata", Own(h => h.KeysAsync(ct))),
            Guard("mail", Own(h => h.MailAsync(ct))),
            Guard("backup", Own(h => h.BackupAsync(ct))),
            Guard("storage", Own(h => h.StorageAsync(ct))),
            Guard("network", Own(h => h.ReachabilityAsync(ct))),
            Guard("network", Task.FromResult(ProxyTrust(
                ServerConfig.Load(paths), ProxyWatch.Recent()))),
            Guard("updates", Own(h => h.UpdatesAsync(ct))));

        // Groups are flattened in argument order. A check that yields no items, such as proxy
        // trust with nothing seen, adds nothing to the list.
        return groups.SelectMany(x => x).ToList();
    }

    /// <summary>
    /// The scope lives until the check's task completes, and is disposed only then. Resolution
    /// failures surface inside this async method, so the surrounding Guard still catches them.
    /// </summary>
    private async Task<IEnumerable<HealthItem>> Own(Func<HealthCheck, Task<IEnumerable<HealthItem>>> check)
    {
        // The resolved instance gets this scope's own db and settings, which keeps concurrent
        // checks off a shared DbContext.
        await using var scope = scopes.CreateAsyncScope();
        return await check(scope.ServiceProvider.GetRequiredService<HealthCheck>());
    }

    /// <summary>One check that throws must not take the whole list with it.</summary>
    private async Task<IEnumerable<HealthItem>> Guard(string group, Task<IEnumerable<HealthItem>> check)
    {
        // Cancellation is rethrown rather than reported, so a cancelled token aborts the whole
        // RunAsync instead of yielding check_failed items.
        try { return await check; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Health check {Group} failed", group);
            // The group name serves as both id and group. Two failing network checks would
            // therefore produce two items with the same id.
            return [new HealthItem(group, group, HealthStatus.Bad, "check_failed",
                new Dictionary<string, string> { ["error"] = ex.Message })];
        }
    }

    private async Task<IEnumerable<HealthItem>> TranscodingAsync(CancellationToken ct)
    {
        TranscodingSettings transcoding = await settings.GetAsync<TranscodingSettings>(ct);
        // The configured folder is applied before DescribeAsync, so the probe uses the binary the
        // settings point at.
        ffmpeg.Configure(transcoding.FfmpegFolder);

        (string? version, IReadOnlyList<VideoEncoderKind> encoders, _, string error) =
            await ffmpeg.DescribeAsync(ct);

        List<HealthItem> items = [];
        // The version parameter keeps only the token after "version": "ffmpeg version X-build ..."
        // gives "X-build". If the pattern doesn't match, the full string is kept.
        items.Add(version is not null
            ? new("ffmpeg", "transcoding", HealthStatus.Ok, "ffmpeg_ok",
                new() { ["version"] = System.Text.RegularExpressions.Regex.Match(version, @"version\s+(\S+)") is { Success: true } m
                    ? m.Groups[1].Value : version })
            : new("ffmpeg", "transcoding", HealthStatus.Bad, "ffmpeg_missing",
                new() { ["error"] = error }, "/admin/playback"));

        // No ffmpeg, or transcoding switched off, means no encoder probe. The gpu item is reported
        // as Off together with the mode.
        if (transcoding.Mode == TranscodeMode.Off || version is null)
        {
            items.Add(new("gpu", "transcoding", HealthStatus.Off, "gpu_off",
                new() { ["mode"] = transcoding.Mode.ToString() }, "/admin/playback"));
            return items;
        }

        // A null result leads to the automatic branch below. A non-null result names the one
        // encoder the mode forces.
        VideoEncoderKind? forced = VideoEncoders.FromMode(transcoding.Mode);
        // A mode forcing software encoding has no GPU to test, so it is reported the same way as
        // Off.
        if (forced == VideoEncoderKind.Software)
        {
            items.Add(new("gpu", "transcoding", HealthStatus.Off, "gpu_off",
                new() { ["mode"] = transcoding.Mode.ToString() }, "/admin/playback"));
            return items;
        }
        // A forced encoder missing from the build's encoder list is Bad straight away, without
        // trying to open it.
        if (forced is { } chosen && !encoders.Contains(chosen))
        {
            items.Add(new("gpu", "transcoding", HealthStatus.Bad, "gpu_not_in_build",
                new() { ["encoder"] = chosen.ToString() }, "/admin/playback"));
            return items;
        }

        (EncoderOptions? options, _) = await ffmpeg.ResolveAsync(transcoding, hdr: false);
        // ResolveAsync has already run by this point, so a failed forced encoder can report which
        // kind playback falls back to.
        if (forced is { } mode)
        {
            // A null result means the encoder opened. A session limit or a " is busy (" message is
            // treated as temporary contention and gives gpu_busy. Any other error gives Warn with
            // the fallback kind, not Bad, because transcoding can still fall back.
            string? gpuError = await ffmpeg.EncoderErrorAsync(mode);
            if (gpuError is null)
                items.Add(new("gpu", "transcoding", HealthStatus.Ok, "gpu_ok_encoder",
                    new() { ["encoder"] = mode.ToString() }));
            else if (FfmpegTools.IsSessionLimit(gpuError) || gpuError.Contains(" is busy (", StringComparison.Ordinal))
                items.Add(new("gpu", "transcoding", HealthStatus.Warn, "gpu_busy",
                    new() { ["error"] = gpuError }));
            else
                items.Add(new("gpu", "transcoding", HealthStatus.Warn, "gpu_failed_fallback",
                    new() { ["encoder"] = mode.ToString(), ["fallback"] = options?.Kind.ToString(), ["error"] = gpuError },
                    "/admin/playback"));
        }
        else
        {
            // In automatic mode, Warn when resolution found no encoder or only software. Otherwise
            // Ok, naming the hardware kind chosen.
            items.Add(options?.Kind is null or VideoEncoderKind.Software
                ? new("gpu", "transcoding", HealthStatus.Warn, "gpu_auto_cpu", null, "/admin/playback")
                : new("gpu", "transcoding", HealthStatus.Ok, "gpu_auto",
                    new() { ["encoder"] = options!.Kind.ToString() }));
        }

        return items;
    }

    private async Task<IEnumerable<HealthItem>> KeysAsync(CancellationToken ct)
    {
        // All four providers are tested in one call. Each returned string is then mapped by Key,
        // and only tmdb counts as required.
        MediaAdminEndpoints.KeyTests t = await MediaAdminEndpoints.TestKeysAsync(
            settings, metadata, subtitles, http, ct);

        return
        [
            Key("tmdb", t.Tmdb, required: true),
            Key("fanart", t.Fanart, required: false),
            Key("omdb", t.Omdb, required: false),
            Key("opensubtitles", t.OpenSubtitles, required: false),
        ];
    }

    private async Task<IEnumerable<HealthItem>> MailAsync(CancellationToken ct)
    {
        MailSettings mail = await settings.GetAsync<MailSettings>(ct);
        // A disabled or blank host is reported without attempting any connection.
        if (!mail.Enabled || string.IsNullOrWhiteSpace(mail.Host))
            return [new HealthItem("smtp", "mail", HealthStatus.Warn, "mail_off", null, "/admin/mail")];

        // Only reachability is tested: a null error means the TCP connect succeeded.
        string? error = await MailConnectAsync(mail.Host, mail.Port, ct);
        return error is null
            ? [new HealthItem("smtp", "mail", HealthStatus.Ok, "mail_ok",
                new() { ["host"] = $"{mail.Host}:{mail.Port}" })]
            : [new HealthItem("smtp", "mail", HealthStatus.Bad, "mail_unreachable",
                new() { ["host"] = $"{mail.Host}:{mail.Port}", ["error"] = error },
                "/admin/mail")];
    }

    /// <remarks>A TCP connect, not a reply — what the worklist asks is whether a
    /// report can leave this server, and that is decided by the route, not by the
    /// credentials.</remarks>
    private static async Task<string?> MailConnectAsync(string host, int port, CancellationToken ct)
    {
        try
        {
            using TcpClient tcp = new();
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout source is linked to ct, so either the 8 second limit or the caller can
            // end the connect.
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            await tcp.ConnectAsync(host, port, timeout.Token);
            return null;
        }
        catch (Exception ex) when ((ex is SocketException or OperationCanceledException)
                                   && !ct.IsCancellationRequested)
        {
            // The filter admits only cases where the caller's token isn't cancelled. A
            // cancellation here therefore means the 8 second limit expired, while caller
            // cancellation propagates. Other exception types go up to Guard.
            return ex is OperationCanceledException ? "timeout" : ex.Message;
        }
    }

    private async Task<IEnumerable<HealthItem>> BackupAsync(CancellationToken ct)
    {
        BackupSettings options = await settings.GetAsync<BackupSettings>(ct);
        // Both the most recent run of any status and the most recent successful run are read, both
        // ordered by StartedAtUtc.
        int targets = await db.BackupTargets.CountAsync(ct);
        BackupRun? last = await db.BackupRuns.OrderByDescending(r => r.StartedAtUtc).FirstOrDefaultAsync(ct);
        BackupRun? lastOk = await db.BackupRuns.Where(r => r.Status == BackupStatus.Succeeded)
            .OrderByDescending(r => r.StartedAtUtc).FirstOrDefaultAsync(ct);

        List<HealthItem> items = [];
        // Precedence: no target is Bad, then an unscheduled backup is Warn, and only a scheduled
        // one is Ok.
        if (targets == 0)
        {
            items.Add(new("backup_target", "backup", HealthStatus.Bad, "backup_no_target", null, "/admin/backups"));
        }
        else if (!options.ScheduleEnabled)
        {
            items.Add(new("backup_target", "backup", HealthStatus.Warn, "backup_not_scheduled", null, "/admin/backups"));
        }
        else
        {
            items.Add(new("backup_target", "backup", HealthStatus.Ok, "backup_scheduled",
                new() { ["at"] = options.RunAt }));

            // If ScheduledTargetId matches no row, target is null and no offsite warning is added.
            BackupTarget? target = await db.BackupTargets.AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == options.ScheduledTargetId, ct);
            if (target?.Protocol == RemoteProtocol.LocalFolder)
                items.Add(new("backup_offsite", "backup", HealthStatus.Warn, "backup_local_only", null, "/admin/backups"));
        }

        // Encryption is judged only by whether a "backup-password" secret exists, and only when at
        // least one target exists.
        if (targets > 0)
            items.Add(await settings.HasSecretAsync("backup-password", ct)
                ? new HealthItem("backup_encryption", "backup", HealthStatus.Ok, "backup_encrypted")
                : new HealthItem("backup_encryption", "backup", HealthStatus.Warn, "backup_not_encrypted", null, "/admin/backups"));

        // A failed latest run outranks any earlier success. Otherwise the last success is aged:
        // started 4 days ago gives Warn with a link, 2 days ago gives Ok with no link.
        if (last is not null && last.Status == BackupStatus.Failed)
            items.Add(new("backup_last", "backup", HealthStatus.Bad, "backup_failed",
                new() { ["at"] = last.StartedAtUtc.ToString("o"), ["error"] = last.Message }, "/admin/backups"));
        else if (lastOk is not null)
        {
            TimeSpan age = DateTime.UtcNow - lastOk.StartedAtUtc;
            items.Add(new("backup_last", "backup", age > TimeSpan.FromDays(3) ? HealthStatus.Warn : HealthStatus.Ok,
                "backup_last", new() { ["at"] = lastOk.StartedAtUtc.ToString("o") },
                age > TimeSpan.FromDays(3) ? "/admin/backups" : null));
        }
        else if (targets > 0)
        {
            // Reached when no run has succeeded and the latest run didn't fail, including when
            // nothing has run at all.
            items.Add(new("backup_last", "backup", HealthStatus.Warn, "backup_never", null, "/admin/backups"));
        }

        return items;
    }

    private async Task<IEnumerable<HealthItem>> StorageAsync(CancellationToken ct)
    {
        // The data folder's disk comes first, followed by one item per library in name order.
        List<HealthItem> items = [Disk("disk_data", paths.Data, "data")];

        List<Library> libraries = await db.Libraries.AsNoTracking().OrderBy(l => l.Name).ToListAsync(ct);
        foreach (Library library in libraries)
        {
            // Every folder that doesn't exist is listed in the Bad item. When none are missing,
            // the Ok item shows the folder count instead.
            List<string> missing = library.Folders.Where(f => !Directory.Exists(f)).ToList();
            items.Add(missing.Count == 0
                ? new($"library_{library.Id:N}", "storage", HealthStatus.Ok, "library_ok",
                    new() { ["name"] = library.Name, ["folders"] = library.Folders.Count.ToString() })
                : new($"library_{library.Id:N}", "storage", HealthStatus.Bad, "library_missing",
                    new() { ["name"] = library.Name, ["folders"] = string.Join(", ", missing) },
                    "/admin/libraries"));
        }

        return items;
    }

    private static HealthItem Disk(string id, string path, string what)
    {
        try
        {
            // The check is made on the drive holding the full path's root, so a relative data path
            // is resolved against the current directory first.
            DriveInfo drive = new(Path.GetPathRoot(Path.GetFullPath(path))!);
            long free = drive.AvailableFreeSpace;
            // A zero total size gives a ratio of 1, so only the absolute byte thresholds can
            // trigger.
            double freeRatio = drive.TotalSize > 0 ? (double)free / drive.TotalSize : 1;

            // Bad below 2 GiB or 3% free, Warn below 10 GiB or 8%. Example: 30 GiB free on 500 GiB
            // is a ratio of 0.06. That isn't below 3% or 2 GiB or 10 GiB, but it is below 8%, so
            // the result is Warn.
            HealthStatus status = free < 2L * 1024 * 1024 * 1024 || freeRatio < .03
                ? HealthStatus.Bad
                : (free < 10L * 1024 * 1024 * 1024 || freeRatio < .08)
                    ? HealthStatus.Warn
                    : HealthStatus.Ok;

            return new HealthItem(id, "storage", status, "disk", new()
            {
                ["what"] = what,
                ["path"] = path,
                ["free"] = free.ToString(),
                ["total"] = drive.TotalSize.ToString(),
            });
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // Errors from path parsing, drive lookup or access give Warn rather than Bad, since
            // the free space is simply unknown.
            return new HealthItem(id, "storage", HealthStatus.Warn, "disk_unknown",
                new() { ["path"] = path, ["error"] = ex.Message });
        }
    }

    private async Task<IEnumerable<HealthItem>> ReachabilityAsync(CancellationToken ct)
    {
        GeneralSettings general = await settings.GetAsync<GeneralSettings>(ct);
        // Without a public URL there is nothing to probe.
        if (string.IsNullOrWhiteSpace(general.PublicUrl))
            return [new HealthItem("public_url", "network", HealthStatus.Warn, "public_url_missing", null, "/admin/general")];

        // The pair catches a reverse proxy pointed at the wrong upstream: that
        // answer exists but it is not this process.
        string url = general.PublicUrl.TrimEnd('/') + "/api/health/ping";
        // A trailing slash on PublicUrl is trimmed before the ping path is appended, avoiding a
        // double slash.
        try
        {
            using HttpClient client = http.CreateClient("health");
            Ping? ping = await client.GetFromJsonAsync<Ping>(url, ct);
            // A reply with a different Id, or a null body, counts as Bad: something answered, but
            // it wasn't this process.
            return ping?.Id == InstanceId
                ? [new HealthItem("public_url", "network", HealthStatus.Ok, "public_url_ok",
                    new() { ["url"] = general.PublicUrl })]
                : [new HealthItem("public_url", "network", HealthStatus.Bad, "public_url_other",
                    new() { ["url"] = general.PublicUrl }, "/admin/general")];
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException
                                    or NotSupportedException) && !ct.IsCancellationRequested)
        {
            // Transport, timeout and JSON failures give Warn, not Bad. TaskCanceledException while
            // ct is still live means the client's own timeout expired, reported as "timeout".
            return [new HealthItem("public_url", "network", HealthStatus.Warn, "public_url_unreachable",
                new() { ["url"] = general.PublicUrl, ["error"] = ex is TaskCanceledException ? "timeout" : ex.Message })];
        }
    }

    /// <summary>
    /// Shape of the ping reply, of which only Id is read.
    /// </summary>
    private sealed record Ping(string Id);

    /// <summary>
    /// null means the key works. "missing_key" is Bad only when the key is required and Off
    /// otherwise. Any unrecognised string is treated as error text and reported as Warn.
    /// </summary>
    internal static HealthItem Key(string id, string? result, bool required)
        => result switch
        {
            null => new(id, "metadata", HealthStatus.Ok, "key_ok"),
            "missing_key" => new(id, "metadata", required ? HealthStatus.Bad : HealthStatus.Off, "key_missing", null, "/admin/metadata"),
            "invalid_key" => new(id, "metadata", HealthStatus.Bad, "key_invalid", null, "/admin/metadata"),
            _ => new(id, "metadata", HealthStatus.Warn, "key_error", new() { ["error"] = result }, "/admin/metadata")
        };

    internal static IEnumerable<HealthItem> ProxyTrust(ServerConfig config, IReadOnlyList<ProxyWatch.Seen> seen)
    {
        // Configured proxies settle the check as Ok whatever has been seen.
        if (config.TrustedProxies.Count > 0)
            return [new HealthItem("proxy_trust", "network", HealthStatus.Ok, "proxy_trust_set",
                new() { ["proxies"] = string.Join(", ", config.TrustedProxies) })];

        // With no proxies configured and nothing seen, no item is produced at all.
        if (seen.Count == 0)
            return [];

        // Only the first seen entry's Ip is reported.
        return [new HealthItem("proxy_trust", "network", HealthStatus.Warn, "proxy_trust_broad",
            new() { ["ip"] = seen[0].Ip }, "/admin/general")];
    }

    /// <remarks>Reads the cached result, never checks.</remarks>
    private Task<IEnumerable<HealthItem>> UpdatesAsync(CancellationToken ct)
    {
        // Reads the last stored result and never triggers a check of its own.
        UpdateCheckResult? result = UpdateService.LastResult;
        // Arms are tried in order, so a result with both an error and an available update reports
        // the error.
        IEnumerable<HealthItem> items = (result, result?.Error, result?.UpdateAvailable) switch
        {
            (null, _, _) => [new HealthItem("update", "updates", HealthStatus.Off,
                "update_unchecked", null, "/admin/updates")],

            (_, { } error, _) => [new HealthItem("update", "updates", HealthStatus.Warn,
                "update_error", new() { ["error"] = error }, "/admin/updates")],

            (_, _, true) => [new HealthItem("update", "updates", HealthStatus.Warn, "update_available",
                new() { ["version"] = result!.Latest?.Version }, "/admin/updates")],

            _ => [new HealthItem("update", "updates", HealthStatus.Ok, "update_current",
                new() { ["version"] = result!.CurrentVersion })],
        };
        // Nothing here awaits, so the items are wrapped in a completed task to match the signature
        // Own and Guard expect.
        return Task.FromResult(items);
    }
}
