using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Backup;

/// <summary>
/// Runs the scheduled backup once a day at the configured time. Backups take one at a time;
/// a schedule that comes due while another runs simply waits for the next check.
/// </summary>
public sealed class BackupScheduler(IServiceScopeFactory scopes, ILogger<BackupScheduler> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wake up once a minute; cheap, and the schedule has at most one-minute precision.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        // The do/while runs the first check right at startup instead of waiting a minute for the
        // first tick.
        do
        {
            // Any failure is logged and the next minute tries again; only stopping the service
            // ends the loop.
            try
            {
                await TickAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                logger.LogError(ex, "Backup scheduler tick failed");
            }
        } while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    private async Task TickAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var settings = scope.ServiceProvider.GetRequiredService<Settings.SettingsService>();
        var options = await settings.GetAsync<BackupSettings>(ct);
        if (!options.ScheduleEnabled || options.ScheduledTargetId is not { } targetId)
            return;
        // RunAsync throws when the gate is held, so checking first avoids a logged error every
        // minute while a run is in progress.
        if (BackupService.IsRunning)
            return; // try again on the next tick
        // A RunAt that is not exactly "HH:mm" turns the schedule off without any error.
        if (!TimeOnly.TryParseExact(options.RunAt, "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var at))
            return;

        var now = DateTime.Now;
        // Local wall-clock time. With RunAt "03:00", a tick at 02:59 returns, and every tick from
        // 03:00 on tries to start the run.
        var todayAt = now.Date + at.ToTimeSpan();
        if (now < todayAt)
            return;

        // One scheduled run per day: skip if the most recent scheduled run began after today's mark.
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        var dueUtc = todayAt.ToUniversalTime();
        // Any scheduled run row counts, whatever its status, so a failed scheduled run is not
        // retried until the next day.
        var alreadyRanToday = await db.BackupRuns.AnyAsync(
            r => r.Scheduled && r.StartedAtUtc >= dueUtc, ct);
        if (alreadyRanToday)
            return;

        logger.LogInformation("Starting scheduled backup");
        var backups = scope.ServiceProvider.GetRequiredService<BackupService>();
        await backups.RunAsync(targetId, null, scheduled: true, ct);
    }
}
