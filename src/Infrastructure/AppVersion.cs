namespace Marquee.Server.Infrastructure;

using System;
using System.Reflection;

/// <summary>The installed build's version, taken from the assembly the build stamped.</summary>
public static class AppVersion
{
    static AppVersion()
    {
        Assembly me = typeof(AppVersion).Assembly;
        Current = me.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? me.GetName().Version?.ToString(3)
            ?? "0.0.0";
        // Set by the static constructor, so this is the first use of this class, not necessarily
        // process start.
        StartedAtUtc = DateTime.UtcNow;
    }

    /// <summary>The version string: the informational version, else the assembly version, else 0.0.0.</summary>
    public static string Current { get; }

    /// <summary>When this run came up.</summary>
    public static DateTime StartedAtUtc { get; }
}
