/*
 * Tests the maintenance admin routes and the nightly scheduler against the shared AppFactory. The
 * first test checks settings validation and read-back, then runs the database and cleanup tasks on
 * demand and polls until a finished run shows their results and a stale transcode folder is gone.
 * The second test seeds settings due a minute ago and calls the scheduler's private TickAsync
 * twice by reflection. It then checks that exactly one scheduled run recorded only the chosen
 * task, and finally turns the schedule off again.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Infrastructure;
using Marquee.Server.Maintenance;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.People;

/// <summary>Maintenance settings, last runs, run now, and the nightly scheduler.</summary>
[Collection("app")]
public sealed class MaintenanceJobsTests(AppFactory app) : IClassFixture<AppFactory>
{
    /// <summary>
    /// Asserts a success status, with the code and body as the failure message, before parsing the
    /// body as JSON.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Settings_run_now_and_last_runs()
    {
        var admin = await app.AdminAsync();
        // A runAt of "4:00" is refused while "03:15" below is accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/maintenance", new { runAt = "4:00", metadataRefreshPerNight = 10 })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/maintenance",
            new { enabled = false, runAt = "03:15", database = true, libraries = false, metadataRefreshDays = 30, metadataRefreshPerNight = 5, cleanup = true })).StatusCode);
        var got = await Json(await admin.GetAsync("/api/admin/maintenance"));
        Assert.Equal("03:15", got.GetProperty("settings").GetProperty("runAt").GetString());
        // "tasks" lists the task names that can be run, and "cleanup" must be one of them.
        Assert.Contains("cleanup", got.GetProperty("tasks").EnumerateArray().Select(t => t.GetString()));

        // A transcode folder untouched for two days is a leftover.
        var stale = Path.Combine(app.Services.GetRequiredService<AppPaths>().Transcode, "old-session");
        Directory.CreateDirectory(stale);
        // The folder is backdated two days so the cleanup task counts it as a leftover.
        Directory.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-2));

        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsJsonAsync("/api/admin/maintenance/run", new { tasks = new[] { "database", "cleanup" } })).StatusCode);
        JsonElement run = default;
        for (var i = 0; i < 100; i++)
        {
            got = await Json(await admin.GetAsync("/api/admin/maintenance"));
            // Takes the first run with a finish time; when there is none, FirstOrDefault yields a
            // default JsonElement whose ValueKind is Undefined, and the loop keeps polling for up
            // to about 10 s.
            run = got.GetProperty("runs").EnumerateArray().FirstOrDefault(r => r.GetProperty("finishedAtUtc").ValueKind != JsonValueKind.Null);
            if (run.ValueKind != JsonValueKind.Undefined) break;
            await Task.Delay(100);
        }
        Assert.True(run.GetProperty("success").GetBoolean(), run.ToString());
        Assert.False(run.GetProperty("scheduled").GetBoolean());
        // Results are listed in the order the tasks were requested.
        Assert.Equal(["database", "cleanup"], run.GetProperty("results").EnumerateArray().Select(r => r.GetProperty("task").GetString()));
        Assert.False(Directory.Exists(stale));
    }

    [Fact]
    public async Task Scheduler_runs_the_chosen_tasks_when_due()
    {
        await app.AdminAsync();
        // Clearing earlier runs lets the SingleAsync below prove that the two ticks started
        // exactly one run.
        await Seed.DbAsync(app, db => db.MaintenanceRuns.ExecuteDeleteAsync());
        await Seed.SettingsAsync<MaintenanceSettings>(app, m =>
        {
            // Only the database task is switched on, so the results must name "database" and not
            // "cleanup".
            m.Enabled = true; m.Database = true; m.Libraries = false; m.MetadataRefreshDays = 0; m.Cleanup = false;
            // RunAt is one minute before the current local time, formatted as HH:mm with the
            // invariant culture, so the first tick finds the run due.
            m.RunAt = DateTime.Now.AddMinutes(-1).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        });
        // One tick of the running scheduler (it ticks once a minute); a second tick finds the run done.
        var service = app.Services.GetRequiredService<MaintenanceService>();
        var tick = typeof(MaintenanceService).GetMethod("TickAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        await (Task)tick.Invoke(service, [CancellationToken.None])!;
        await (Task)tick.Invoke(service, [CancellationToken.None])!;

        var run = await Seed.DbAsync(app, db => db.MaintenanceRuns.AsNoTracking().SingleAsync());
        Assert.True(run.Scheduled && run.Success && run.FinishedAtUtc is not null);
        Assert.Contains("\"database\"", run.ResultsJson);
        Assert.DoesNotContain("\"cleanup\"", run.ResultsJson);
        // Turns the schedule off so the shared AppFactory's running scheduler starts no further
        // runs during later tests.
        await Seed.SettingsAsync<MaintenanceSettings>(app, m => m.Enabled = false);
    }
}
