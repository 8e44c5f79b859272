/*
 * Imports media-server users as password-less accounts and gives admins endpoints under
 * /imported-users to manage them. EnsureAsync creates or reuses a user keyed by source and source
 * id, builds a unique username through FreeUsernameAsync and adds a main profile. An account
 * counts as activated once it has a password hash. The activation endpoint gives each unactivated
 * user who has an email a fresh invite token, mails the link, and records either the send time or
 * the error on the invite. Listing pairs each user with their newest invite, and deletion is
 * refused for activated accounts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Marquee.Server.Data;
using Marquee.Server.Mail;
using Marquee.Server.Auth;
using Marquee.Server.Settings;
using Marquee.Server.Infrastructure;

namespace Marquee.Server.Users;

/// <summary>
/// Accounts without a password — created when importing users from a Jellyfin server.
/// They stay inactive until the admin asks us to mail an activation link.
/// </summary>
public static class ImportedAccounts
{
    /// <summary>
    /// Lifetime of an activation invite in days; the activation endpoint adds it to the current UTC
    /// time to set ExpiresAtUtc.
    /// </summary>
    public const int ActivationDays = 14;

    public static async Task<User> EnsureAsync(MarqueeDb db, string source, string sourceId, string name, string? email, string language, CancellationToken ct)
    {
        // Matching on source plus sourceId makes a repeated import return the same account instead
        // of creating a duplicate.
        var existing = await db.Users.FirstOrDefaultAsync(u => u.ImportedFrom == source && u.ImportedId == sourceId, ct);
        if (existing is not null)
        {
            // A re-import only fills a missing email and never overwrites one that an admin or
            // user already set.
            if (existing.Email is null && ValidEmail(email))
            {
                existing.Email = email!.Trim();
                await db.SaveChangesAsync(ct);
            }
            return existing;
        }

        var username = await FreeUsernameAsync(db, name, ct);
        var user = new User
        {
            Username = username,
            NormalizedUsername = AuthHelpers.Normalize(username),
            Email = ValidEmail(email) ? email!.Trim() : null,
            ImportedFrom = source,
            ImportedId = sourceId,
            UiLanguage = language == "nl" ? "nl" : "en",
        };
        db.Users.Add(user);
        db.Profiles.Add(AuthHelpers.NewMainProfile(user));
        await db.SaveChangesAsync(ct);
        return user;
    }

    /// <summary>True once the account has an own password — set during activation.</summary>
    public static bool Activated(User user) => !string.IsNullOrEmpty(user.PasswordHash);

    /// <summary>
    /// Validates the trimmed value, which is also the form that gets stored.
    /// </summary>
    private static bool ValidEmail(string? email) => !string.IsNullOrWhiteSpace(email) && EmailAddress.IsValid(email.Trim());

    internal static async Task<string> FreeUsernameAsync(MarqueeDb db, string name, CancellationToken ct)
    {
        // Jellyfin names can hold spaces and anything else; keep Marquee usernames tidy.
        var clean = new string(name.Trim().Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : c == ' ' ? '.' : '\0').Where(c => c != '\0').ToArray()).Trim('.');
        // A too-short result gets "user" appended: "Al" becomes "Aluser", and an empty result
        // becomes "user".
        if (clean.Length < 3) clean = (clean + "user").PadRight(3, '0');
        // The base is capped at 28 characters before any numeric suffix is added.
        clean = clean[..Math.Min(clean.Length, 28)];
        var candidate = clean;
        // Tries the base name first, then the base with 2, 3 and so on appended until no
        // normalized username matches, so if "jan" is taken the next tries are "jan2", then
        // "jan3".
        for (var n = 2; await db.Users.AnyAsync(u => u.NormalizedUsername == AuthHelpers.Normalize(candidate), ct); n++)
            candidate = $"{clean}{n}";
        return candidate;
    }

    /// <summary>Admin-only management of accounts imported from a media server.</summary>
    public static void MapImportedAccountEndpoints(this RouteGroupBuilder admin)
    {
        var group = admin.MapGroup("/imported-users");

        group.MapGet("", async (MarqueeDb db, CancellationToken ct) =>
        {
            var users = await db.Users.AsNoTracking().Where(u => u.ImportedFrom != null).OrderBy(u => u.Username).ToListAsync(ct);
            var ids = users.Select(u => (Guid?)u.Id).ToList();
            // Groups invites by user and keeps only the one with the latest CreatedAtUtc, so the
            // listing shows the most recent mailing state.
            var invites = (await db.Invites.AsNoTracking().Where(i => ids.Contains(i.UserId)).ToListAsync(ct))
                .GroupBy(i => i.UserId!.Value).ToDictionary(g => g.Key, g => g.OrderByDescending(i => i.CreatedAtUtc).First());
            return Results.Ok(users.Select(u =>
            {
                var invite = invites.GetValueOrDefault(u.Id);
                return new
                {
                    u.Id, u.Username, u.Email, u.ImportedFrom, u.CreatedAtUtc,
                    Activated = Activated(u), u.LastLoginAtUtc,
                    invite?.LastMailedAtUtc, invite?.ExpiresAtUtc, invite?.MailError,
                };
            }));
        });

        group.MapPut("/{id:guid}/email", async (Guid id, SetEmailRequest req, MarqueeDb db, CancellationToken ct) =>
        {
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id && u.ImportedFrom != null, ct);
            if (user is null) return Results.NotFound();
            // A blank email clears the address, while a non-blank invalid one is rejected without
            // any change.
            if (!string.IsNullOrWhiteSpace(req.Email) && !ValidEmail(req.Email)) return Results.BadRequest(new { error = "invalid_email" });
            user.Email = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email!.Trim();
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });

        group.MapPost("/activation", async (ActivationRequest req, MarqueeDb db, SettingsService settings, MailService mail, HttpContext http, ILogger<MailService> logger, CancellationToken ct) =>
        {
            var general = await settings.GetAsync<GeneralSettings>(ct);
            // Links use the configured public URL when one is set, otherwise the scheme and host
            // of this request, with a trailing slash removed.
            var baseUrl = (general.PublicUrl ?? $"{http.Request.Scheme}://{http.Request.Host}").TrimEnd('/');
            var users = await db.Users.Where(u => u.ImportedFrom != null && req.UserIds.Contains(u.Id)).ToListAsync(ct);
            var results = new List<object>();
            var links = new Dictionary<string, (List<MailTemplates.AppLink> Apps, bool NeedsSignIn)>();
            // At most 200 matching users are handled per request; the rest get no entry in the
            // results.
            foreach (var user in users.Take(200))
            {
                if (Activated(user))
                {
                    results.Add(new { UserId = user.Id, Ok = false, Error = "already_activated" });
                    continue;
                }
                if (user.Email is null) { results.Add(new { UserId = user.Id, Ok = false, Error = "no_email" }); continue; }

                // Unused invites are deleted before a new one is created, so only the most
                // recently mailed link stays valid.
                await db.Invites.Where(i => i.UserId == user.Id && i.UsedAtUtc == null).ExecuteDeleteAsync(ct);
                var token = AuthHelpers.NewToken();
                var invite = new Invite
                {
                    TokenHash = AuthHelpers.HashToken(token),
                    Email = user.Email,
                    Role = user.Role,
                    UserId = user.Id,
                    ExpiresAtUtc = DateTime.UtcNow.AddDays(ActivationDays),
                    CreatedById = AuthHelpers.UserId(http.User)!.Value,
                };
                db.Invites.Add(invite);
                // An explicit "nl" or "en" in the request wins; otherwise the user's own UI
                // language is used if it is "nl", and the server default applies in every other
                // case.
                var lang = req.Language is "nl" or "en" ? req.Language! : user.UiLanguage == "nl" ? "nl" : general.DefaultLanguage;
                // App links are fetched once per language and reused for later users in the same
                // batch.
                if (!links.TryGetValue(lang, out var appLinks))
                    links[lang] = appLinks = await UserAdminEndpoints.AppLinksAsync(http.RequestServices, baseUrl, lang);
                try
                {
                    await mail.SendAsync(MailTemplates.Activation(user.Email, lang, general.ServerName, http.User.Identity!.Name!, user.Username, user.ImportedFrom, $"{baseUrl}/invite/{token}", invite.ExpiresAtUtc, baseUrl, appLinks.Apps, appLinks.NeedsSignIn));
                    invite.LastMailedAtUtc = DateTime.UtcNow;
                    results.Add(new { UserId = user.Id, Ok = true });
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Activation mail to {User} failed", user.Username);
                    // A missing mail configuration is stored as a fixed code, and any other
                    // failure stores the exception message, which the listing endpoint then
                    // reports.
                    invite.MailError = ex is MailNotConfiguredException ? "mail_not_configured" : ex.Message;
                    results.Add(new { UserId = user.Id, Ok = false, Error = invite.MailError });
                }
                // Saving once per user keeps the new invite even when its mail failed, so the
                // error remains visible.
                await db.SaveChangesAsync(ct);
            }
            return Results.Ok(results);
        });

        group.MapDelete("/{id:guid}", async (Guid id, MarqueeDb db, CancellationToken ct) =>
        {
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id && u.ImportedFrom != null, ct);
            // Anyone who set their own password is the import's owner now, not a ghost.
            if (user is null || Activated(user)) return Results.BadRequest(new { error = "not_removable" });
            // Dependent rows are removed before the user: first invites, then progress belonging
            // to the user's profiles, then the profiles themselves, and only then the user.
            await db.Invites.Where(i => i.UserId == id).ExecuteDeleteAsync(ct);
            await db.Progress.Where(p => db.Profiles.Any(pr => pr.Id == p.ProfileId && pr.UserId == id)).ExecuteDeleteAsync(ct);
            await db.Profiles.Where(p => p.UserId == id).ExecuteDeleteAsync(ct);
            db.Users.Remove(user);
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// A null or blank Email clears the stored address.
    /// </summary>
    public sealed record SetEmailRequest(string? Email);
    /// <summary>
    /// Language may be "nl", "en" or null, and any other value is treated like null.
    /// </summary>
    public sealed record ActivationRequest(List<Guid> UserIds, string? Language);
}
