using System.Globalization;
using Marquee.Server.Data;
using Marquee.Server.Mail;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Newsletter;

/// <summary>
/// Sends the newsletter at its configured time. A tick a minute; a send is due
/// when the last occurrence of "that time, today" or "that time, on the chosen
/// weekday" has passed and no scheduled run exists since it — so a server that
/// was down at the time catches up once it's back.
/// </summary>
public sealed class NewsletterScheduler(
    IServiceScopeFactory scopes,
    ILogger<NewsletterScheduler> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // do/while runs a tick immediately at startup, then once a minute.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        do
        {
            // A failing tick is logged and the loop continues; only stopping the service ends it.
            try { await TickAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                log.LogError(ex, "Newsletter scheduler tick failed");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>The most recent time the schedule asked for, at or before
    /// <paramref name="now"/> (local). Null when the time is unparseable.</summary>
    internal static DateTime? LastDue(NewsletterSettings o, DateTime now)
    {
        // SendAt must parse as HH:mm in the invariant culture; otherwise nothing is ever sent.
        if (!TimeOnly.TryParseExact(o.SendAt, "HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
            return null;
        // Example: SendAt 08:00 at Wed 07:30 gives Tue 08:00; weekly on Monday then walks back to
        // Mon 08:00, at most six steps.
        var due = now.Date + at.ToTimeSpan();
        if (due > now) due = due.AddDays(-1);
        if (o.Frequency == NewsletterFrequency.Weekly)
            while (due.DayOfWeek != o.Day) due = due.AddDays(-1);
        return due;
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // A fresh scope per tick is needed because this hosted service outlives the scoped
        // services it resolves.
        await using var scope = scopes.CreateAsyncScope();
        var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
        var o = await settings.GetAsync<NewsletterSettings>(ct);
        if (!o.Enabled || !(await settings.GetAsync<MailSettings>(ct)).Enabled) return;
        // The schedule is in the server's local time.
        if (LastDue(o, DateTime.Now) is not { } due) return;
        // Catch up to six hours late (a server that was off for a while),
        // then give up on this occurrence and wait for the next.
        if (DateTime.Now - due > TimeSpan.FromHours(6)) return;

        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        // Converted to UTC to compare with SentAtUtc. Only scheduled runs at or after the due time
        // suppress a send; manual sends do not.
        var dueUtc = due.ToUniversalTime();
        if (await db.NewsletterRuns.AnyAsync(
                r => r.Scheduled && r.SentAtUtc >= dueUtc, ct)) return;

        await scope.ServiceProvider.GetRequiredService<NewsletterService>()
            .SendAsync(scheduled: true, null, ct);
    }
}
