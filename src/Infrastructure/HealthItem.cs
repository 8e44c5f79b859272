namespace Marquee.Server.Infrastructure;

using System.Collections.Generic;

/// <summary>One line of the health dashboard: a stable id, its group and status, a code with its data from which
/// the message is assembled by whoever renders it, and an optional link to where it can be fixed.</summary>
public sealed record HealthItem(
    string Id,
    string Group,
    HealthStatus Status,
    string Code,
    Dictionary<string, string>? Data = null,
    string? Link = null);
