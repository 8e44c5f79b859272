using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Federation;

/// <summary>
/// Keeps the links alive: retries handshakes that did not get through (the
/// other server may have been down when we asked) and says hello to active
/// partners so each side keeps a current name and address for the other.
/// </summary>
public sealed class LinkMonitor(
    IServiceScopeFactory scopes,
    ILogger<LinkMonitor> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var round = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first check runs a minute after start.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                await using var scope = scopes.CreateAsyncScope();
                var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
                var federation = scope.ServiceProvider.GetRequiredService<FederationService>();
                // Active links are greeted when round is 0, 10, 20 and so on, which means on the
                // first pass and then every tenth minute.
                var checkActive = round++ % 10 == 0;
                foreach (var link in await db.LinkedServers.ToListAsync(stoppingToken))
                {
                    if (link.State == LinkState.WaitingForThem)
                        await federation.CheckRequestAsync(link, stoppingToken);
                    else if (link.State == LinkState.Active && checkActive)
                        await federation.HelloAsync(link, stoppingToken);
                    else if (link.State == LinkState.WaitingForUs && DateTime.UtcNow - link.CreatedAtUtc > TimeSpan.FromDays(7))
                    {
                        // A request nobody answered for a week is forgotten.
                        db.LinkedServers.Remove(link);
                        // Saved per removal. An exception skips the rest of this round, and the
                        // next round tries again a minute later.
                        await db.SaveChangesAsync(stoppingToken);
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { logger.LogWarning(ex, "Checking linked servers failed"); }
        }
    }
}
