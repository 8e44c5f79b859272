namespace Marquee.Server.Data;

/// <summary>One entry per login attempt — successes included.</summary>
public sealed class LoginEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The user the login resolved to — even on a failed attempt (null when the
    /// name matched nobody).</summary>
    public Guid? UserId { get; set; }

    /// <summary>As typed — a failed attempt's only identity.</summary>
    public string Username { get; set; } = "";

    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
    public bool Success { get; set; }

    /// <summary>Empty on success; otherwise the reason the attempt failed.</summary>
    public string? Failure { get; set; }

    /// <summary>The kind of client that logged in; "web" unless set otherwise.</summary>
    public string? Kind { get; set; } = "web";

    public string? Client { get; set; }
    public string? Device { get; set; }

    public string? IpAddress { get; set; }

    /// <summary>
    /// Stored per attempt alongside IpAddress instead of being worked out from it later.
    /// </summary>
    public bool Remote { get; set; }
}
