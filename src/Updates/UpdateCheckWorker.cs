/*
 * Runs the release check in the background, two minutes after start and then every 24 hours, but
 * only while the update settings have daily checks turned on.
 */
using Marquee.Server.Settings;

namespace Marquee.Server.Updates;

/// <summary>Checks for a new release once a day, when the admin has asked for that.</summary>
public sealed class UpdateCheckWorker(IServiceScopeFactory scopes) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);

        using var timer = new PeriodicTimer(TimeSpan.FromHours(24));
        // This is a do-while, so the first check comes right after the startup delay. Settings are
        // reread from a fresh scope on each round.
        do
        {
            await using var scope = scopes.CreateAsyncScope();
            var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
            var opts = await settings.GetAsync<UpdateSettings>(stoppingToken);
            if (opts.CheckDaily)
            {
                await scope.ServiceProvider.GetRequiredService<UpdateService>().CheckAsync(stoppingToken);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
