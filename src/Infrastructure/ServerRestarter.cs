using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace Marquee.Server.Infrastructure;

/// <summary>
/// Restarts the server. When running as a Windows service a delayed
/// <c>sc start</c> is spawned before the service stops, so the service comes
/// back under the same identity. Otherwise the process just exits and relies
/// on a supervisor to start it again.
/// </summary>
public sealed class ServerRestarter
{
    public const string WindowsServiceName = "NOFlixServer";

    private readonly IHostApplicationLifetime lifetime;
    private readonly ILogger<ServerRestarter> logger;

    public ServerRestarter(IHostApplicationLifetime lifetime, ILogger<ServerRestarter> logger)
    {
        this.lifetime = lifetime;
        this.logger = logger;
    }

    public void Restart()
    {
        logger.LogWarning("Restart requested");
        // The helper is spawned before stopping starts, so it already exists when the service
        // process exits.
        if (OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService())
        {
            // The helper survives the service stopping and brings it back.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"""/c ping -n 6 127.0.0.1 >nul & sc start {WindowsServiceName}""",
                CreateNoWindow = true,
                UseShellExecute = false,
            });
        }
        // Stopping runs on a background task after 500 ms, so Restart returns at once instead of
        // blocking its caller.
        _ = Task.Run(async () =>
        {
            await Task.Delay(500);
            lifetime.StopApplication();
        });
    }
}
