/*
 * Checks MaintenanceService's pure scheduling rules: the last due run time from an "HH:mm"
 * setting, and which tasks the settings switch on. It also checks the selection of stale metadata
 * against a test database. The last test builds a small service provider on the same SQLite file
 * and runs the database and cleanup tasks for real. It then checks the file system and the
 * MaintenanceRun row that the run records.
 */
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Maintenance;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Marquee.Server.Tests.Core;

public sealed class MaintenanceRulesTests
{
    [Fact]
    public void Schedule_runs_at_the_last_run_time_and_only_the_tasks_switched_on()
    {
        var now = new DateTime(2026, 12, 14, 3, 0, 0);
        // At 03:00 today's 04:00 has not come yet, so the last due time is 04:00 the day before.
        // One hour later, at 04:00, it is today's 04:00.
        Assert.Equal(new DateTime(2026, 12, 13, 4, 0, 0), MaintenanceService.LastDue("04:00", now));
        Assert.Equal(new DateTime(2026, 12, 14, 4, 0, 0), MaintenanceService.LastDue("04:00", now.AddHours(1)));
        // A time that is not in "HH:mm" form gives null rather than throwing.
        Assert.Null(MaintenanceService.LastDue("4am", now));

        Assert.Equal(["database", "libraries", "metadata", "cleanup"], MaintenanceService.ScheduledTasks(new MaintenanceSettings()));
        // Turning Libraries off drops "libraries", and a refresh age of 0 drops "metadata".
        // Database and cleanup stay.
        Assert.Equal(["database", "cleanup"], MaintenanceService.ScheduledTasks(
            new MaintenanceSettings { Libraries = false, MetadataRefreshDays = 0 }));
    }

    [Fact]
    public async Task Metadata_refresh_takes_the_oldest_matched_titles_up_to_the_nightly_cap()
    {
        using var t = new TestDb();
        var now = DateTime.UtcNow;
        MediaItem Item(ItemType type, MetadataState state, int? daysAgo) => new()
        {
            Type = type, Title = "x", MetadataState = state,
            MetadataUpdatedAtUtc = daysAgo is { } d ? now.AddDays(-d) : null,
        };
        var never = Item(ItemType.Movie, MetadataState.Matched, null);
        var oldest = Item(ItemType.Show, MetadataState.Matched, 400);
        var old = Item(ItemType.Movie, MetadataState.Matched, 100);
        // Three candidates are stale under 90 days: never refreshed, 400 days old and 100 days
        // old. The 10-day item is too fresh, the episode is handled through its show, and the
        // locked one is skipped.
        t.Db.Items.AddRange(old, oldest, never,
            Item(ItemType.Movie, MetadataState.Matched, 10),        // fresh enough
            Item(ItemType.Episode, MetadataState.Matched, 400),     // refreshed through its show
            Item(ItemType.Movie, MetadataState.Locked, 400));       // the admin fixed it by hand
        await t.Db.SaveChangesAsync();

        var o = new MaintenanceSettings { MetadataRefreshDays = 90, MetadataRefreshPerNight = 2 };
        // With a cap of 2, the item never refreshed comes first, then the oldest at 400 days. The
        // 100-day movie is cut off.
        Assert.Equal([never.Id, oldest.Id], await MaintenanceService.StaleItems(t.Db, o, now).ToListAsync());
        o.MetadataRefreshPerNight = 10;
        // Raising the cap to 10 returns all three candidates and no more.
        Assert.Equal(3, await MaintenanceService.StaleItems(t.Db, o, now).CountAsync());
    }

    [Fact]
    public async Task A_run_compacts_the_database_removes_stale_transcode_folders_and_records_its_results()
    {
        using var t = new TestDb();
        // MaintenanceService opens its own scopes through IServiceScopeFactory, so the context and
        // SettingsService are registered on the test database's connection string.
        var services = new ServiceCollection()
            .AddDbContext<MarqueeDb>(o => o.UseSqlite(t.Db.Database.GetConnectionString()))
            .AddSingleton<IDataProtectionProvider>(new EphemeralDataProtectionProvider())
            .AddScoped<SettingsService>()
            .BuildServiceProvider();
        var paths = new AppPaths(Path.Combine(t.Folder, "data"));
        var stale = Directory.CreateDirectory(Path.Combine(paths.Transcode, "old")).FullName;
        // The "old" folder is backdated two days and "live" is fresh, so the cleanup must tell
        // them apart by last write time.
        Directory.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-2));
        var live = Directory.CreateDirectory(Path.Combine(paths.Transcode, "live")).FullName;

        var maintenance = new MaintenanceService(services.GetRequiredService<IServiceScopeFactory>(), null!, paths,
            NullLogger<MaintenanceService>.Instance);
        await maintenance.RunAsync(["database", "cleanup"], false, true, default);

        Assert.False(Directory.Exists(stale));
        Assert.True(Directory.Exists(live));
        // One MaintenanceRun row is expected, marked successful and finished. Its ResultsJson
        // holds one result per task, in run order.
        var run = Assert.Single(await t.Db.MaintenanceRuns.AsNoTracking().ToListAsync());
        Assert.True(run.Success);
        Assert.NotNull(run.FinishedAtUtc);
        var results = JsonSerializer.Deserialize<List<MaintenanceTaskResult>>(run.ResultsJson, JsonSerializerOptions.Web)!;
        Assert.Equal([("database", "database_compacted"), ("cleanup", "cleanup_done")], results.Select(r => (r.Task, r.Code!)));
        // The cleanup result reports one removed folder, the backdated "old" one.
        Assert.Equal("1", results[1].Values!["folders"]);
        // IsRunning is already false once RunAsync's task has completed.
        Assert.False(maintenance.IsRunning);
    }
}
