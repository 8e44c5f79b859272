using System.Collections.Concurrent;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Mail;
using Marquee.Server.Notifications;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Auth;

/// <summary>
/// The security settings and the notices they trigger. Whether an address is
/// beyond the LAN comes only from the remote address.
/// </summary>
public sealed class SecuritySettings : ISettingsSection
{
    public static string Key => "security";

    /// <summary>How long a session lasts without use. A user's keep-me-signed-in
    /// sessions get double this; the per-device session on a shared login keeps
    /// the normal length. 1–365 days.</summary>
    public int SignInDays { get; set; } = 30;

    /// <summary>How many active streams one account may run at a time — the
    /// main defence against someone pointing a leaked or shared login at a
    /// second screen and riding a paid account. 0 = no limit; 1–50 is the useful range.</summary>
    public int MaxStreamsPerAccount { get; set; } = 0;

    public bool LockoutEnabled { get; set; } = true;
    /// <summary>Wrong passwords before the account is paused. 3–50.</summary>
    public int LockoutAttempts { get; set; } = 5;
    /// <summary>How long the pause lasts. 1–1440.</summary>
    public int LockoutMinutes { get; set; } = 15;

    /// <summary>Only the admin account asks for its password again when an
    /// address signs in outside the LAN too. Other accounts don't.</summary>
    public bool AdminFromAway { get; set; } = true;

    /// <summary>Mail (and in-app) to someone when their account signs in from
    /// an address not seen there before. Only outside the LAN.</summary>
    public bool NotifyNewSignIn { get; set; } = true;

    /// <summary>Notice to all admins when an account is paused.</summary>
    public bool NotifyAdminsOnLockout { get; set; } = true;

    /// <summary>
    /// Returns the error code of the first rule that fails, checked in this order. Null means all
    /// settings are in range.
    /// </summary>
    public string? Validate() =>
        SignInDays is < 1 or > 365 ? "invalid_sign_in_days"
        : LockoutAttempts is < 3 or > 50 ? "invalid_lockout_attempts"
        : LockoutMinutes is < 1 or > 1440 ? "invalid_lockout_minutes"
        : MaxStreamsPerAccount is < 0 or > 50 ? "invalid_max_streams"
        : null;
}

public static class SecurityAlerts
{
    /// <summary>Called after a successful login: if the setting is on, the
    /// address is beyond the LAN and this account has signed in before but
    /// never from this address, a notice goes to the account — in-app, and
    /// by mail if it has an address. Fire and forget. Inside the LAN
    /// nothing: the whole household is there.</summary>
    public static async Task NewSignInAsync(
        MarqueeDb db, HttpContext http, User user, string? client, CancellationToken ct)
    {
        // Local sign-ins return before any settings or database lookup.
        if (http is null || !LoginLog.IsRemote(http) || LoginLog.Address(http) is not { } ip) return;

        var settings = http.RequestServices.GetRequiredService<SettingsService>();
        var security = await settings.GetAsync<SecuritySettings>(ct);
        if (!security.NotifyNewSignIn) return;

        // Only what an attacker couldn't also arrange for themselves: the
        // remote address can be proven — a browser flag can't. A fresh browser
        // on a known address (cleared cookies, a private window) is almost as
        // often your own sign-in — and a mail every time you clear cookies
        // trains people to ignore the one that matters.
        var earlier = db.Logins.AsNoTracking()
            .Where(l => l.UserId == user.Id && l.Success);
        // Relies on this sign-in's own row not being written yet. LoginLog.SucceededAsync adds it
        // after this returns.
        if (!await earlier.AnyAsync(ct)) return;   // first ever sign-in
        // Compares the address strings exactly as stored.
        if (await earlier.AnyAsync(l => l.IpAddress == ip, ct)) return;   // a place they've signed in from before

        var scopes = http.RequestServices.GetRequiredService<IServiceScopeFactory>();
        // The background work captures only the id, address and client, never the request's
        // DbContext or HttpContext.
        var userId = user.Id;
        // Not awaited, and the request token isn't passed, so the notice goes out after the
        // response. Failures are logged in SendAsync.
        _ = Task.Run(() => SendAsync(scopes, [userId], nl =>
            (nl ? "Nieuwe inlog op je account" : "New sign-in to your account",
             nl ? $"Er is op je account ingelogd vanaf een nieuw adres buitenshuis: {ip}{Via(client, nl)}."
                +" Was jij dit niet? Verander dan meteen je wachtwoord."
                : $"Your account was signed in from a new address away from home: {ip}{Via(client, nl)}."
                +" Wasn't this you? Change your password right away."),
            "security_sign_in", new { ip, client }));
    }

    /// <summary>Notice to all admins when an account is paused — at most once
    /// per name and address for the length of the pause.</summary>
    public static Task LockoutAsync(HttpContext http, string? typedName, string? ip, int minutes, CancellationToken ct)
    {
        var key = typedName?.Trim().ToLowerInvariant() + "|" + ip;
        var now = DateTime.UtcNow;
        // The quiet window equals the pause. With 15 minutes, a second pause at +10 min sends
        // nothing, while one at +16 min sends again.
        if (LastLockoutAlert.TryGetValue(key, out var last) && now - last < TimeSpan.FromMinutes(minutes))
            return Task.CompletedTask;
        LastLockoutAlert[key] = now;

        var scopes = http.RequestServices.GetRequiredService<IServiceScopeFactory>();
        var name = string.IsNullOrWhiteSpace(typedName) ? "?" : typedName.Trim();
        _ = Task.Run(async () =>
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
            // Disabled admins get no notice.
            var admins = await db.Users.AsNoTracking()
                .Where(u => u.Role == UserRole.Admin && !u.Disabled).Select(u => u.Id).ToListAsync();
            await SendAsync(scopes, admins, nl => nl
                ? ("Inloggen gepauzeerd", $"Te veel verkeerde wachtwoorden voor \"{name}\" vanaf {ip ?? "?"}. Inloggen is {minutes} minuten gepauzeerd. Zie Beheer → Statistieken → Gebruikers voor de pogingen.")
                : ("Sign-in paused", $"Too many wrong passwords for \"{name}\" from {ip ?? "?"}. Sign-in is paused for {minutes} minutes. See Admin → Statistics → Users for the attempts."),
                "security_lockout", new { name, ip, minutes });
        }, ct);
        // Returns at once; awaiting it never waits for delivery.
        return Task.CompletedTask;
    }

    private static string Via(string? client, bool nl)
        => string.IsNullOrWhiteSpace(client) ? "" : (nl ? $" met {client}" : $" with {client}");

    // Own scope and own context — this runs after the response has been sent
    // and must not touch the request's DbContext.
    private static async Task SendAsync(IServiceScopeFactory scopes, IReadOnlyList<Guid> userIds,
        Func<bool, (string Title, string Body)> text, string kind, object data)
    {
        try
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
            var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
            var mail = scope.ServiceProvider.GetRequiredService<MailService>();
            // Settings are read once for the whole batch of recipients.
            var general = await settings.GetAsync<GeneralSettings>();
            var mailOn = (await settings.GetAsync<MailSettings>()).Enabled;

            foreach (var id in userIds)
            {
                var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id);
                // The profile is the one whose Id equals the user's Id. A user without one gets
                // neither the notice nor the mail.
                var profile = await db.Profiles.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id);
                if (user is null || profile is null) continue;
                // Only exactly "nl" gives Dutch. Anything else, including null, gives English.
                var nl = profile.UiLanguage == "nl";
                var (title, body) = text(nl);

                db.Notifications.Add(new Notification
                {
                    ProfileId = profile.Id, Kind = kind, Title = title,
                    DataJson = System.Text.Json.JsonSerializer.Serialize(new { text = body, data }, NotificationService.Json),
                });
                // Saved per recipient, so notices already stored stay if a later one throws. That
                // exception ends the loop for everyone after.
                await db.SaveChangesAsync();

                // The in-app notice always goes out. Mail only when mail is enabled and the user
                // has an address.
                if (mailOn && !string.IsNullOrWhiteSpace(user.Email))
                {
                    // The time of sending, in UTC.
                    var when = $"{general.ServerName} · {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC";
                    await mail.SendAsync(new OutgoingMail(user.Email,
                        general.ServerName + ": " + title,
                        MailTemplates.Layout(general.ServerName, title, body, null, null, when),
                        $"{title}\n\n{body}\n\n{when}"));
                }
            }
        }
        catch (Exception ex)
        {
            // A new scope is needed: the one from the try block has already been disposed here.
            // Only the message is logged.
            scopes.CreateScope().ServiceProvider.GetRequiredService<ILoggerFactory>()
                .CreateLogger(typeof(SecurityAlerts))
                .LogWarning("Security notice ({Kind}) failed: {Error}", kind, ex.Message);
        }
    }

    /// <summary>
    /// Process-wide and in memory, so a restart forgets which pauses were already reported.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> LastLockoutAlert = new();
}
