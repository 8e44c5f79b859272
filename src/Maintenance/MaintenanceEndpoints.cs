/*
 * Serves the admin maintenance routes: GET reports saved settings, live run state from
 * MaintenanceService and recent run history, PUT validates and saves settings, and POST starts a
 * run in the background. Run history comes from stored records whose per-task results are JSON, so
 * callers see a started run's outcome by polling GET.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Marquee.Server.Data;
using Marquee.Server.Media;

namespace Marquee.Server.Maintenance;

public static class MaintenanceEndpoints
{
    public static void MapMaintenanceEndpoints(this RouteGroupBuilder admin)
    {
        admin.MapGet("/maintenance", async (Marquee.Server.Settings.SettingsService settings, MarqueeDb db, MaintenanceService maintenance, CancellationToken ct) =>
        {
            // Newest first, capped at 20 records, and read without change tracking since they are
            // only returned.
            var runs = await db.MaintenanceRuns.AsNoTracking().OrderByDescending(r => r.StartedAtUtc).Take(20).ToListAsync(ct);
            var opts = await settings.GetAsync<MaintenanceSettings>(ct);
            // A ResultsJson that deserializes to null is returned as an empty results list.
            return Results.Ok(new
            {
                settings = opts,
                isRunning = maintenance.IsRunning,
                currentTask = maintenance.CurrentTask,
                tasks = MaintenanceService.Tasks,
                runs = runs.Select(r => new { r.Id, r.StartedAtUtc, r.FinishedAtUtc, r.Scheduled, r.Success, results = JsonSerializer.Deserialize<List<MaintenanceTaskResult>>(r.ResultsJson, LibraryScanner.Json) ?? [] })
            });
        });

        admin.MapPut("/maintenance", async (MaintenanceSettings req, Marquee.Server.Settings.SettingsService settings, CancellationToken ct) =>
        {
            // The time must be exact 24-hour "HH:mm": "04:00" passes, "4:00" and "4 AM" fail.
            var badTime = !TimeOnly.TryParseExact(req.RunAt, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);
            // Both ranges are inclusive, so 0 refresh days and 1000 per night are accepted.
            if (badTime || req.MetadataRefreshDays is < 0 or > 3650 || req.MetadataRefreshPerNight is < 1 or > 1000)
                return Results.BadRequest(new { error = "invalid_value" });
            await settings.SaveAsync(req, ct);
            return Results.NoContent();
        });

        // RunAsync gets the application-stopping token rather than a request token, so the run
        // outlives the HTTP request and is cancelled only at shutdown.
        admin.MapPost("/maintenance/run", (RunRequest r, MaintenanceService maintenance, Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) =>
        {
            // An empty list is passed on as null, not as an empty selection.
            var tasks = r.Tasks.Count == 0 ? null : r.Tasks;
            // Fire-and-forget; poll GET /maintenance for the run record.
            _ = Task.Run(() => maintenance.RunAsync(tasks, false, false, lifetime.ApplicationStopping));
            return Results.Accepted();
        });
    }

    public sealed record RunRequest(List<string> Tasks);
}

public sealed record MaintenanceTaskResult(string Task, bool Ok, double Seconds, string Detail, string? Code = null, Dictionary<string, string>? Values = null);

internal sealed record TaskDetail(string Code, Dictionary<string, string> Values, string Text);
