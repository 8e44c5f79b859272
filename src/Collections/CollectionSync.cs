namespace Marquee.Server.Collections;

using Marquee.Server.Data;

/// <summary>
/// Cleans up the collections and syncs the sagas: first shortly after start,
/// then every six hours.
/// </summary>
public sealed class CollectionSync : BackgroundService
{
    private readonly IServiceScopeFactory scopes;
    private readonly ILogger<CollectionSync> log;

    public CollectionSync(IServiceScopeFactory scopes, ILogger<CollectionSync> logger)
    {
        this.scopes = scopes;
        log = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Both delays throw OperationCanceledException on shutdown; catching it out here ends the
        // loop quietly instead of faulting the service.
        try
        {
            // Let the scans, the provider import and the first metadata refresh
            // have their run before anything is placed.
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A fresh scope each pass, so the database context and services are disposed
                    // between runs rather than held for six hours.
                    await using var scope = scopes.CreateAsyncScope();
                    var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
                    await CollectionService.CleanUpAsync(db, stoppingToken);
                    await scope.ServiceProvider.GetRequiredService<CollectionService>()
                              .SyncSagasAsync(null, stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
                {
                    log.LogWarning(ex, "Collections could not be updated");
                }
                await Task.Delay(TimeSpan.FromHours(6), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
    }
}
