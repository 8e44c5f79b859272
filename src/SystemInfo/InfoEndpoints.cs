/*
 * Serves two descriptions of the server. The public one is built from the general settings and the
 * server id. The admin one adds the runtime, the host, the data directory and the last update
 * result. The admin route needs the "admin" policy and also passes an extra endpoint filter.
 */
using System.Runtime.InteropServices;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;

namespace Marquee.Server.SystemInfo;

/// <summary>System information: a public identity card and a fuller one for admins.</summary>
public static class InfoEndpoints
{
    public static void MapInfoEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/info", async (SettingsService s, CancellationToken ct) =>
        {
            var general = await s.GetAsync<GeneralSettings>(ct);
            var id = await Jellyfin.JellyfinEndpoints.ServerIdAsync(s, ct);
            return Results.Ok(new
            {
                serverId = id,
                serverName = general.ServerName,
                version = AppVersion.Current,
                defaultLanguage = general.DefaultLanguage,
                defaultTheme = general.DefaultTheme
            });
        });

        app.MapGet("/api/admin/info", async (SettingsService s, AppPaths paths) =>
        {
            // Only the update channel is read from these settings.
            var update = await s.GetAsync<Updates.UpdateSettings>();
            // isService asks about the Windows service host only on Windows, so it is false on
            // every other platform.
            return Results.Ok(new
            {
                version = AppVersion.Current,
                update.Channel,
                startedAt = AppVersion.StartedAtUtc,
                osDescription = RuntimeInformation.OSDescription,
                dotnet = RuntimeInformation.FrameworkDescription,
                machineName = Environment.MachineName,
                dataDirectory = paths.Data,
                isService = OperatingSystem.IsWindows() && Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService(),
                lastUpdate = Updates.UpdateService.LastResult
            });
        }).RequireAuthorization("admin").AddEndpointFilter(Auth.SecurityGuard.AdminFromAwayFilter);
    }
}
