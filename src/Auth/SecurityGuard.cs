using Marquee.Server.Data;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Auth;

/// <summary>
/// The security rules that sit in front of sign-in and the admin pages: the lockout after too
/// many wrong passwords, and admin use from outside the home network.
/// </summary>
public static class SecurityGuard
{
    /// <summary>
    /// Refuses admin calls from beyond the home network when AdminFromAway is off.
    /// </summary>
    public static async ValueTask<object?> AdminFromAwayFilter(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        if (LoginLog.IsRemote(http))
        {
            var settings = http.RequestServices.GetRequiredService<SettingsService>();
            var security = await settings.GetAsync<SecuritySettings>(http.RequestAborted);
            if (!security.AdminFromAway)
                return Results.Json(new { error = "admin_from_away" }, statusCode: StatusCodes.Status403Forbidden);
        }
        return await next(context);
    }

    /// <summary>
    /// Minutes left on a lockout for this name, or null when sign-in is open. A name is locked
    /// once LockoutAttempts wrong passwords stand within LockoutMinutes with no success after
    /// them; the pause runs from the last of them.
    /// </summary>
    public static async Task<int?> LockedMinutesAsync(MarqueeDb db, SettingsService settings, HttpContext http,
        string? username, CancellationToken ct = default)
    {
        var security = await settings.GetAsync<SecuritySettings>(ct);
        var name = username?.Trim().ToLowerInvariant();
        if (!security.LockoutEnabled || string.IsNullOrEmpty(name)) return null;

        var since = DateTime.UtcNow.AddMinutes(-security.LockoutMinutes);
        var recent = await db.Logins.AsNoTracking()
            .Where(e => e.AtUtc >= since && e.Username.ToLower() == name)
            .OrderByDescending(e => e.AtUtc)
            .Select(e => new { e.AtUtc, e.Success })
            .ToListAsync(ct);
        var failures = recent.TakeWhile(e => !e.Success).ToList();
        if (failures.Count < security.LockoutAttempts) return null;

        var left = failures[0].AtUtc.AddMinutes(security.LockoutMinutes) - DateTime.UtcNow;
        var minutes = Math.Max(1, (int)Math.Ceiling(left.TotalMinutes));
        if (security.NotifyAdminsOnLockout)
            await SecurityAlerts.LockoutAsync(http, username, LoginLog.Address(http), security.LockoutMinutes, ct);
        return minutes;
    }

    /// <summary>The answer to a sign-in while the name is locked.</summary>
    public static IResult LockedResult(int minutes)
        => Results.Json(new { error = "account_locked", minutes }, statusCode: StatusCodes.Status429TooManyRequests);
}
