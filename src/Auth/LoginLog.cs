using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Auth;

/// <summary>
/// Writing to and reading from the login log for the Statistics → Logins
/// tab. Call SucceededAsync/FailedAsync as the last step of the flow, once the outcome is known.
/// </summary>
public static class LoginLog
{
    /// <summary>
    /// Null when there is no HttpContext or the connection has no remote address. Such rows are
    /// stored without an address and count as not remote.
    /// </summary>
    public static string? Address(HttpContext http) =>
        http?.Connection.RemoteIpAddress?.ToString();

    /// <summary>Whether the sign-in came from outside the LAN.</summary>
    public static bool IsRemote(HttpContext http) =>
        http?.Connection.RemoteIpAddress is { } a
        && !NetworkAddress.IsLocal(a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a);

    public static string? Browser(HttpContext http) =>
        http is null ? null : UserAgent.Describe(http.Request.Headers.UserAgent.ToString());

    /// <summary>App client: "NO-Flix 1.0.0 · macOS".</summary>
    public static string AppClient(ClientPlatform platform, string? version, string method = "app") =>
        (method == "jellyfin" ? "Jellyfin app" : "NO-Flix")
        + (string.IsNullOrWhiteSpace(version) ? "" : " " + version)
        + " · " + PlatformName(platform);

    public static string PlatformName(ClientPlatform p) => p switch
    {
        ClientPlatform.AndroidTv => "Android TV",
        ClientPlatform.MacOS => "macOS",
        _ => p.ToString(),
    };

    /// <summary>Successful sign-in → security notice check + a log row.</summary>
    public static async Task SucceededAsync(MarqueeDb db, HttpContext http, User user,
        string kind, string? client, string? device = null, CancellationToken ct = default)
    {
        // Must run before the log row is written. The notice check looks at earlier successful
        // rows, so writing this row first would make every address look already seen. Any failure
        // except cancellation is swallowed so the sign-in still gets logged.
        try { await SecurityAlerts.NewSignInAsync(db, http, user, client, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { /* best effort */ }

        await AddAsync(db, new LoginEvent
        {
            UserId = user.Id, Username = user.Username, Success = true,
            Kind = kind, Client = Cut(client, 120), Device = Cut(device, 100),
            IpAddress = Address(http), Remote = IsRemote(http),
        }, ct);
    }

    /// <summary>An attempt that doesn't work. <paramref name="typedName"/>
    /// is what was typed, the user is looked up by it if it matches — an
    /// unknown name stays without a tie, so the list shows what was tried.</summary>
    public static async Task FailedAsync(MarqueeDb db, HttpContext http, string? typedName,
        string failure, string kind, string? client, string? device = null,
        CancellationToken ct = default)
    {
        // A null or blank name skips the lookup and leaves the row without a user.
        var normalized = AuthHelpers.Normalize(typedName ?? "");
        Guid? userId = normalized.Length == 0 ? null
            : await db.Users.AsNoTracking().Where(u => u.NormalizedUsername == normalized)
                .Select(u => (Guid?)u.Id).FirstOrDefaultAsync(ct);

        // A null failure is logged as "invalid_credentials". Lengths are cut to fit the columns.
        await AddAsync(db, new LoginEvent
        {
            UserId = userId, Username = Cut(typedName?.Trim(), 100) ?? "",
            Success = false, Failure = Cut(failure ?? "invalid_credentials", 40),
            Kind = kind, Client = Cut(client, 120), Device = Cut(device, 100),
            IpAddress = Address(http), Remote = IsRemote(http),
        }, ct);
    }

    /// <summary>Updating the account that last logged in from somewhere.
    /// Not on every check (the app checks now and again while it's open) —
    /// one write per five minutes outside address changes.</summary>
    public static async Task TouchAsync(MarqueeDb db, User user, HttpContext http, string? client)
    {
        var now = DateTime.UtcNow;
        var address = Address(http);
        // Skips the write only when both are true: seen under five minutes ago and from the same
        // address. Seen at 12:00 from A, a check at 12:03 from A skips, but from B it writes.
        if (user.LastSeenAtUtc is { } at && now - at < SeenInterval && user.LastSeenAddress == address)
            return;
        client = Cut(client, 120);

        try
        {
            // Updates the row directly, bypassing the change tracker. So it needs no SaveChanges
            // and doesn't flush other changes the caller has pending.
            await db.Users.Where(u => u.Id == user.Id).ExecuteUpdateAsync(u => u
                .SetProperty(x => x.LastSeenAtUtc, now)
                .SetProperty(x => x.LastSeenAddress, address)
                .SetProperty(x => x.LastSeenClient, client));
            user.LastSeenAtUtc = now;      // keeps the object the caller holds in sync
            user.LastSeenAddress = address;
            user.LastSeenClient = client;
        }
        catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException)
        {
            // Best effort — never cause the request to be lost just because of this.
        }
    }

    private static async Task AddAsync(MarqueeDb db, LoginEvent e, CancellationToken ct)
    {
        try
        {
            db.Logins.Add(e);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException)
        {
            // Without detaching, the failed row stays Added and the caller's next SaveChangesAsync
            // would try it again and fail.
            db.Entry(e).State = EntityState.Detached;   // a failing log must never cause an abort
        }
    }

    /// <summary>
    /// Null stays null, and strings of at most max characters come back unchanged.
    /// </summary>
    private static string? Cut(string? s, int max) => s?.Length > max ? s[..max] : s;

    private static readonly TimeSpan SeenInterval = TimeSpan.FromMinutes(5);

    /// <summary>How long the log is kept.</summary>
    public static readonly TimeSpan Keep = TimeSpan.FromDays(365);
}
