using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Maintenance;

/// <summary>
/// The nightly upkeep. At <see cref="MaintenanceSettings.RunAt"/> (server-local time) it runs the
/// tasks the settings switch on: the database (analyse, and once a week a full compaction), a
/// rescan of every library, a metadata refresh of the items described longest ago, and a cleanup
/// of leftovers. Each run is recorded as a <see cref="MaintenanceRun"/> with a result per task.
/// One run at a time; a run asked for while another is busy is dropped.
/// </summary>
public sealed class MaintenanceService(
    IServiceScopeFactory scopes, LibraryScanner scanner, AppPaths paths, ILogger<MaintenanceService> logger) : BackgroundService
{
    /// <summary>The task names a run can be asked for, in the order they run.</summary>
    public static readonly IReadOnlyList<string> Tasks = ["database", "libraries", "metadata", "cleanup"];

    /// <summary>A missed time is caught up within this window, so a late start does not run upkeep by day.</summary>
    private static readonly TimeSpan CatchUp = TimeSpan.FromHours(2);

    /// <summary>Transcode folders untouched this long belong to no live stream any more.</summary>
    private static readonly TimeSpan StaleTranscode = TimeSpan.FromDays(1);

    /// <summary>Run records are kept this long.</summary>
    private static readonly TimeSpan KeepRuns = TimeSpan.FromDays(90);

    private readonly SemaphoreSlim _gate = new(1, 1);

    public bool IsRunning => _gate.CurrentCount == 0;

    /// <summary>The task of the run in progress; null when idle.</summary>
    public string? CurrentTask { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A tick a minute, the first at startup, so a run missed while the server was down is
        // caught up.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        do
        {
            try { await TickAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                logger.LogError(ex, "Maintenance scheduler tick failed");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    private async Task TickAsync(CancellationToken ct)
    {
        MaintenanceSettings o;
        await using (var scope = scopes.CreateAsyncScope())
        {
            o = await scope.ServiceProvider.GetRequiredService<SettingsService>().GetAsync<MaintenanceSettings>(ct);
            if (!o.Enabled || LastDue(o.RunAt, DateTime.Now) is not { } due || DateTime.Now - due > CatchUp) return;
            var dueUtc = due.ToUniversalTime();
            var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
            if (await db.MaintenanceRuns.AnyAsync(r => r.Scheduled && r.StartedAtUtc >= dueUtc, ct)) return;
            if (ScheduledTasks(o) is not { Count: > 0 } tasks) return;
            await RunAsync(tasks, true, o.CompactWeekly && due.DayOfWeek == DayOfWeek.Sunday, ct);
        }
    }

    /// <summary>
    /// The most recent "HH:mm" at or before <paramref name="now"/> (local); null when the time
    /// does not parse.
    /// </summary>
    internal static DateTime? LastDue(string runAt, DateTime now)
    {
        if (!TimeOnly.TryParseExact(runAt, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
            return null;
        var due = now.Date + at.ToTimeSpan();
        return due > now ? due.AddDays(-1) : due;
    }

    /// <summary>The tasks a scheduled run does; a refresh age of 0 days turns the metadata refresh off.</summary>
    internal static List<string> ScheduledTasks(MaintenanceSettings o) =>
    [
        .. o.Database ? ["database"] : Array.Empty<string>(),
        .. o.Libraries ? ["libraries"] : Array.Empty<string>(),
        .. o.MetadataRefreshDays > 0 ? ["metadata"] : Array.Empty<string>(),
        .. o.Cleanup ? ["cleanup"] : Array.Empty<string>(),
    ];

    /// <summary>
    /// Runs the named tasks, or every task when <paramref name="tasks"/> is null, and records the
    /// run. <paramref name="compact"/> adds a full compaction to the database task.
    /// </summary>
    public async Task RunAsync(List<string>? tasks, bool scheduled, bool compact, CancellationToken ct)
    {
        if (!await _gate.WaitAsync(0, ct)) return;
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
            var o = await scope.ServiceProvider.GetRequiredService<SettingsService>().GetAsync<MaintenanceSettings>(ct);
            var run = new MaintenanceRun { Scheduled = scheduled };
            db.MaintenanceRuns.Add(run);
            await db.SaveChangesAsync(ct);

            List<MaintenanceTaskResult> results = [];
            foreach (var task in Tasks.Where(t => tasks is null || tasks.Contains(t)))
            {
                CurrentTask = task;
                var watch = Stopwatch.StartNew();
                try
                {
                    var detail = task switch
                    {
                        "database" => await DatabaseAsync(db, compact, ct),
                        "libraries" => await LibrariesAsync(db, ct),
                        "metadata" => await MetadataAsync(db, scope.ServiceProvider.GetRequiredService<MetadataService>(), o, ct),
                        _ => await CleanupAsync(db, ct),
                    };
                    results.Add(new(task, true, Math.Round(watch.Elapsed.TotalSeconds, 1), detail.Text, detail.Code, detail.Values));
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    logger.LogWarning(ex, "Maintenance task {Task} failed", task);
                    results.Add(new(task, false, Math.Round(watch.Elapsed.TotalSeconds, 1), ex.Message, "failed"));
                }
            }

            run.FinishedAtUtc = DateTime.UtcNow;
            run.Success = results.All(r => r.Ok);
            run.ResultsJson = JsonSerializer.Serialize(results, LibraryScanner.Json);
            await db.SaveChangesAsync(CancellationToken.None);
            logger.LogInformation("Maintenance finished: {Tasks}", string.Join(", ", results.Select(r => $"{r.Task} {(r.Ok ? "ok" : "failed")}")));
        }
        finally
        {
            CurrentTask = null;
            _gate.Release();
        }
    }

    /// <summary>Refreshes the query planner's statistics; with compact, also rewrites the file to drop free pages.</summary>
    private static async Task<TaskDetail> DatabaseAsync(MarqueeDb db, bool compact, CancellationToken ct)
    {
        var file = db.Database.GetDbConnection().DataSource;
        var before = File.Exists(file) ? new FileInfo(file).Length : 0;
        await db.Database.ExecuteSqlRawAsync("ANALYZE", ct);
        await db.Database.ExecuteSqlRawAsync("PRAGMA optimize", ct);
        if (!compact)
            return new("database_analysed", new() { ["size"] = before.ToString(CultureInfo.InvariantCulture) },
                "Statistics refreshed.");

        await db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE)", ct);
        await db.Database.ExecuteSqlRawAsync("VACUUM", ct);
        var after = File.Exists(file) ? new FileInfo(file).Length : 0;
        return new("database_compacted", new()
        {
            ["before"] = before.ToString(CultureInfo.InvariantCulture),
            ["after"] = after.ToString(CultureInfo.InvariantCulture),
        }, $"Compacted from {before / 1048576.0:0.0} MB to {after / 1048576.0:0.0} MB.");
    }

    /// <summary>Queues a scan of every library; the scanner works through them one by one.</summary>
    private async Task<TaskDetail> LibrariesAsync(MarqueeDb db, CancellationToken ct)
    {
        var ids = await db.Libraries.AsNoTracking().Select(l => l.Id).ToListAsync(ct);
        foreach (var id in ids) scanner.Enqueue(id);
        return new("libraries_queued", new() { ["count"] = ids.Count.ToString(CultureInfo.InvariantCulture) },
            $"{ids.Count} libraries queued for a scan.");
    }

    /// <summary>
    /// Refreshes at most MetadataRefreshPerNight matched movies and series whose description is
    /// older than MetadataRefreshDays, the oldest first.
    /// </summary>
    private async Task<TaskDetail> MetadataAsync(MarqueeDb db, MetadataService metadata, MaintenanceSettings o, CancellationToken ct)
    {
        var ids = await StaleItems(db, o, DateTime.UtcNow).ToListAsync(ct);
        int refreshed = 0, failed = 0;
        foreach (var id in ids)
        {
            try
            {
                if (await metadata.RefreshItemAsync(id, null, ct)) refreshed++;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                failed++;
                logger.LogDebug(ex, "Metadata refresh of {Item} failed", id);
            }
        }
        return new("metadata_refreshed", new()
        {
            ["refreshed"] = refreshed.ToString(CultureInfo.InvariantCulture),
            ["failed"] = failed.ToString(CultureInfo.InvariantCulture),
        }, $"{refreshed} items refreshed, {failed} failed.");
    }

    /// <summary>The ids the metadata task takes on: never described first, then the oldest.</summary>
    internal static IQueryable<Guid> StaleItems(MarqueeDb db, MaintenanceSettings o, DateTime nowUtc)
    {
        var cutoff = nowUtc.AddDays(-o.MetadataRefreshDays);
        return db.Items.AsNoTracking()
            .Where(i => (i.Type == ItemType.Movie || i.Type == ItemType.Show) && i.MetadataState == MetadataState.Matched
                && (i.MetadataUpdatedAtUtc == null || i.MetadataUpdatedAtUtc < cutoff))
            .OrderBy(i => i.MetadataUpdatedAtUtc ?? DateTime.MinValue)
            .Take(o.MetadataRefreshPerNight)
            .Select(i => i.Id);
    }

    /// <summary>Removes transcode folders no stream uses any more and run records past their keep time.</summary>
    private async Task<TaskDetail> CleanupAsync(MarqueeDb db, CancellationToken ct)
    {
        var folders = 0;
        if (Directory.Exists(paths.Transcode))
            foreach (var dir in Directory.GetDirectories(paths.Transcode))
            {
                if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(dir) < StaleTranscode) continue;
                try
                {
                    Directory.Delete(dir, true);
                    folders++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    logger.LogDebug(ex, "Could not remove {Folder}", dir);
                }
            }

        var cutoff = DateTime.UtcNow - KeepRuns;
        var runs = await db.MaintenanceRuns.Where(r => r.StartedAtUtc < cutoff).ExecuteDeleteAsync(ct);
        return new("cleanup_done", new()
        {
            ["folders"] = folders.ToString(CultureInfo.InvariantCulture),
            ["runs"] = runs.ToString(CultureInfo.InvariantCulture),
        }, $"{folders} transcode folders and {runs} old run records removed.");
    }
}
