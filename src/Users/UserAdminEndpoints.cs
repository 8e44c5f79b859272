/*
 * Registers the admin endpoints for listing, editing and deleting member accounts and for
 * creating, listing, re-issuing and deleting invites. Every handler reads and writes MarqueeDb
 * directly. The user edit and delete handlers first count the active admins so that at least one
 * remains. The invite create and resend handlers store only a hash of a new token and save it.
 * They then build the link from the configured public URL or the request host and may mail it,
 * with AppLinksAsync supplying client download links. Mail failures are caught and reported in the
 * response body, because the invite is already saved.
 */
using System.Linq;
using Marquee.Server.Auth;
using Marquee.Server.Clients;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Mail;
using static Marquee.Server.Mail.MailTemplates;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Users;

/// <summary>Member management + invites. Everything here is on the Admin group.</summary>
public static class UserAdminEndpoints
{
    /// <summary>
    /// The handlers do no role check of their own, so this must be called on the group that carries
    /// the admin restriction.
    /// </summary>
    public static void MapUserAdminEndpoints(this Microsoft.AspNetCore.Routing.RouteGroupBuilder admin)
    {
        admin.MapGet("/users", async (MarqueeDb db) =>
        {
            // The projection below sends only the listed fields, so other user columns such as
            // SecurityStamp never reach the client.
            var users = await db.Users.AsNoTracking().Where(u => u.LinkedServerId == null).OrderBy(u => u.Username).ToListAsync();
            // accounts linked to a server aren't members
            return Results.Ok(users.Select(u => new { u.Id, u.Username, u.Email, u.Role, u.Disabled, u.CreatedAtUtc,
                u.LastLoginAtUtc, u.UiLanguage, u.GroupIds, u.RemoteMaxMbps }));
        });

        // Request fields left null leave the matching user field unchanged. An early BadRequest
        // after some fields were assigned persists nothing, since SaveChangesAsync runs only at
        // the end.
        admin.MapPatch("/users/{id:guid}", async (Guid id, UpdateUserRequest req, MarqueeDb db, HttpContext http) =>
        {
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id);
            if (user == null) return Results.NotFound();

            // demoting the last admin — directly or by deactivating them — would lock everyone out
            var losesAdmin = user.Role == UserRole.Admin
                            && (req.Role is UserRole.User || req.Disabled == true);
            // The count includes the user being edited, so a result of 1 means the target is the
            // only active admin. With two active admins, disabling one gives a count of 2 and is
            // allowed.
            if (losesAdmin && await db.Users.CountAsync(u => u.Role == UserRole.Admin && !u.Disabled) <= 1)
                return Results.BadRequest(new { error = "last_admin" });

            // an empty string clears the address
            if (req.Email != null)
            {
                // The address is trimmed before it is checked, so "  " becomes empty and clears
                // the address rather than failing.
                var mail = req.Email.Trim();
                if (mail.Length > 254
                    || (mail.Length > 0 && !EmailAddress.IsValid(mail)))
                    return Results.BadRequest(new { error = "invalid_email" });
                user.Email = mail.Length == 0 ? null : mail;
            }

            // Keep only real library groups; unknown ids are dropped.
            if (req.Groups != null)
            {
                var valid = await db.Groups.Select(g => g.Id).ToListAsync();
                // This replaces the whole list: an empty request list clears all groups,
                // duplicates collapse, and the request's order is kept for the ids that survive.
                user.GroupIds = req.Groups.Where(valid.Contains).Distinct().ToList();
            }

            if (req.Remote != null)
            {
                // A null Mbps matches neither bound, so it passes and removes the limit; 0 through
                // 1000 inclusive are accepted.
                if (req.Remote.Mbps is < 0 or > 1000) return Results.BadRequest(new { error = "invalid_value" });
                user.RemoteMaxMbps = req.Remote.Mbps;
            }

            // Role is applied only after the last-admin check above has passed.
            if (req.Role.HasValue) user.Role = req.Role.Value;
            // Sending the current value again does nothing, so the security stamp is not rotated
            // and no sessions are voided.
            if (req.Disabled.HasValue && req.Disabled != user.Disabled)
            {
                // a different active state voids that user's sessions and API keys
                user.Disabled = req.Disabled.Value;
                user.SecurityStamp = Guid.NewGuid().ToString("N");
            }
            await db.SaveChangesAsync();
            return Results.NoContent();
        });

        admin.MapDelete("/users/{id:guid}", async (Guid id, MarqueeDb db, HttpContext http) =>
        {
            // The caller's id comes from its claims, and self-deletion is refused before any
            // database lookup.
            if (AuthHelpers.UserId(http.User) == id)
                return Results.BadRequest(new { error = "cannot_delete_self" });
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id);
            // A disabled admin does not count as an active admin, so it can be deleted even when
            // only one active admin would remain.
            if (user == null) return Results.NotFound();
            // As with PATCH, only active admins count: removing the last one would lock everyone out.
            if (user.Role == UserRole.Admin && !user.Disabled
                && await db.Users.CountAsync(u => u.Role == UserRole.Admin && !u.Disabled) <= 1)
                return Results.BadRequest(new { error = "last_admin" });

            // Progress, watchlists and row layouts reference the member's profiles,
            // so they are removed before the profiles and the user.
            var profileIds = await db.Profiles.Where(p => p.UserId == id).Select(p => p.Id).ToListAsync();
            // Each ExecuteDeleteAsync runs as its own statement at once and is not batched with
            // the SaveChangesAsync below. These rows are therefore gone even if removing the user
            // later fails.
            await db.Progress.Where(p => profileIds.Contains(p.ProfileId)).ExecuteDeleteAsync();
            await db.WatchlistItems.Where(w => profileIds.Contains(w.ProfileId)).ExecuteDeleteAsync();
            await db.Watchlists.Where(w => profileIds.Contains(w.ProfileId)).ExecuteDeleteAsync();
            await db.HomeLayouts.Where(l => profileIds.Contains(l.ProfileId)).ExecuteDeleteAsync();
            await db.Profiles.Where(p => p.UserId == id).ExecuteDeleteAsync();

            // Only this removal is tracked; it is committed by the SaveChangesAsync that follows.
            db.Users.Remove(user);
            await db.SaveChangesAsync();
            return Results.NoContent();
        });

        admin.MapGet("/invites", async (MarqueeDb db) =>
        {
            // UserId == null means the invite has not been redeemed. The current time is captured
            // once so the query compares against a fixed value.
            var now = DateTime.UtcNow;
            // spent and expired invites aren't pending anything; let them fall off the list
            var invites = await db.Invites.AsNoTracking()
                .Where(i => i.UserId == null && i.UsedAtUtc == null && i.ExpiresAtUtc > now)
                .OrderByDescending(i => i.CreatedAtUtc).ToListAsync();
            return Results.Ok(invites.Select(i => new { i.Id, i.Email, i.Role, i.CreatedAtUtc, i.ExpiresAtUtc,
                i.GroupIds }));
        });

        admin.MapPost("/invites", async (CreateInviteRequest req, MarqueeDb db, SettingsService settings,
                                         MailService mail, HttpContext http, ILogger<MailService> logger) =>
        {
            // A missing or empty email is allowed, which gives a link-only invite. The address is
            // validated untrimmed here but stored trimmed below.
            if (req.Email is { Length: > 0 } && !EmailAddress.IsValid(req.Email))
                return Results.BadRequest(new { error = "invalid_email" });

            var general = await settings.GetAsync<GeneralSettings>();
            var baseUrl = (general.PublicUrl ?? $"{http.Request.Scheme}://{http.Request.Host}").TrimEnd('/');

            // The plain token appears only in the link and the response; the database keeps its
            // hash. The expiry clamp turns 0 days into 1 and 90 days into 30.
            var token = AuthHelpers.NewToken();
            var invite = new Invite
            {
                TokenHash = AuthHelpers.HashToken(token),
                Email = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email.Trim(),
                Role = req.Role,
                ExpiresAtUtc = DateTime.UtcNow.AddDays(Math.Clamp(req.ExpiresInDays, 1, 30)),
                CreatedById = AuthHelpers.UserId(http.User)!.Value,
                // only groups that still exist are kept
                GroupIds = req.Groups is { Count: > 0 }
                    ? await db.Groups.Where(g => req.Groups.Contains(g.Id)).Select(g => g.Id).ToListAsync()
                    : [],
            };
            // The GroupIds query above keeps only groups that exist and lists each one once, even
            // if the request repeated an id.
            db.Invites.Add(invite);
            // The invite is saved before mailing, so it exists even if the mail fails.
            await db.SaveChangesAsync();

            var link = $"{baseUrl}/invite/{token}";
            string? mailError = null;
            var mailSent = false;
            // With SendMail set but no address, nothing is attempted, and the response has
            // mailSent false and mailError null.
            if (req.SendMail && invite.Email != null)
            {
                try
                {
                    // Only "nl" is taken from the request; any other value falls back to the
                    // server's default language.
                    var lang = req.Language == "nl" ? "nl" : general.DefaultLanguage;
                    var (appLinks, appsNeedSignIn) = await AppLinksAsync(http.RequestServices, baseUrl, lang);
                    await mail.SendAsync(MailTemplates.Invite(invite.Email, lang,
                        general.ServerName, http.User.Identity!.Name!, link, invite.ExpiresAtUtc, baseUrl,
                        appLinks, appsNeedSignIn));
                    mailSent = true;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Invite mail failed");
                    // A missing mail setup returns a fixed code the client can recognise; other
                    // failures return the raw exception message.
                    mailError = ex is MailNotConfiguredException ? "mail_not_configured" : ex.Message;
                }
            }
            // The link is always returned, so the admin can share it by hand when mail was not
            // sent.
            return Results.Ok(new { invite.Id, link, expiresAt = invite.ExpiresAtUtc, mailSent, mailError });
        });

        // Generates a fresh link for an unused invite that went stale (bounced mail,
        // expired) without rebuilding it. The old link is dead on rotation; the
        // new one gets a full window and goes out again when there is an address.
        admin.MapPost("/invites/{id:guid}/resend", async (Guid id, ResendInviteRequest? req, MarqueeDb db,
                                                          SettingsService settings, MailService mail,
                                                          HttpContext http, ILogger<MailService> logger) =>
        {
            // Unlike the listing, this also accepts expired invites; only used ones are refused.
            var invite = await db.Invites.FirstOrDefaultAsync(i => i.Id == id && i.UsedAtUtc == null);
            if (invite == null) return Results.NotFound();

            var general = await settings.GetAsync<GeneralSettings>();
            var baseUrl = (general.PublicUrl ?? $"{http.Request.Scheme}://{http.Request.Host}").TrimEnd('/');

            // CreatedAtUtc is never updated here, so the window keeps growing. For example, an
            // invite created on day 0 that expires on day 7 gets 7 days. If it is resent on day
            // 10, it expires on day 17, and the next resend computes a window of 17 days, capped
            // at 30.
            var window = (invite.ExpiresAtUtc - invite.CreatedAtUtc).TotalDays;
            var days = Math.Clamp((int)Math.Round(window), 1, 30);
            var token = AuthHelpers.NewToken();
            // Replacing the hash is what makes the old link stop working.
            invite.TokenHash = AuthHelpers.HashToken(token);
            invite.ExpiresAtUtc = DateTime.UtcNow.AddDays(days);
            await db.SaveChangesAsync();

            var link = $"{baseUrl}/invite/{token}";
            string? mailError = null;
            var mailSent = false;
            // There is no SendMail flag here; a mail is sent whenever the invite has an address.
            if (invite.Email != null)
            {
                try
                {
                    // The body is optional, so req may be null, and then the default language is
                    // used.
                    var lang = req?.Language == "nl" ? "nl" : general.DefaultLanguage;
                    var (appLinks, appsNeedSignIn) = await AppLinksAsync(http.RequestServices, baseUrl, lang);
                    await mail.SendAsync(MailTemplates.Invite(invite.Email, lang,
                        general.ServerName, http.User.Identity!.Name!, link, invite.ExpiresAtUtc, baseUrl,
                        appLinks, appsNeedSignIn));
                    mailSent = true;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Invite mail failed");
                    mailError = ex is MailNotConfiguredException ? "mail_not_configured" : ex.Message;
                }
            }
            return Results.Ok(new { invite.Id, link, expiresAt = invite.ExpiresAtUtc, mailSent, mailError });
        });

        admin.MapDelete("/invites/{id:guid}", async (Guid id, MarqueeDb db) =>
        {
            // This deletes the invite whatever its state, including used ones; n is the number of
            // rows removed.
            var n = await db.Invites.Where(i => i.Id == id).ExecuteDeleteAsync();
            return n == 0 ? Results.NotFound() : Results.NoContent();
        });
    }

    /// <summary>
    /// Null Role, Disabled, Email, Groups or Remote means that field is left unchanged.
    /// </summary>
    public sealed record UpdateUserRequest(UserRole? Role, bool? Disabled, string? Email = null,
                                           List<Guid>? Groups = null, RemoteLimit? Remote = null);
    // null removes the limit and restores the server default
    public sealed record RemoteLimit(int? Mbps);
    /// <summary>
    /// By default an invite makes a plain user, lasts 7 days (clamped to 1–30 by the handler) and
    /// is mailed when it has an address.
    /// </summary>
    public sealed record CreateInviteRequest(string? Email, UserRole Role = UserRole.User, int ExpiresInDays = 7,
                                             bool SendMail = true, string? Language = null,
                                             List<Guid>? Groups = null);
    public sealed record ResendInviteRequest(string? Language);

    /// <summary>The server's currently published client downloads for a mail.
    /// Empty (with the flag set) when admin has public downloads off; empty without the flag
    /// when the release packages could not be fetched.</summary>
    internal static async Task<(List<AppLink> Links, bool NeedsSignIn)> AppLinksAsync(
        IServiceProvider services, string baseUrl, string language)
    {
        var settings = await services.GetRequiredService<SettingsService>().GetAsync<ClientSettings>();
        // The true flag tells the mail that downloads require signing in.
        if (!settings.PublicDownloads) return ([], true);

        try
        {
            // This caps the release lookup at 8 seconds; on timeout the cancellation lands in the
            // catch below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var all = await services.GetRequiredService<ClientReleaseService>()
                .GetPackagesAsync(refresh: false, timeout.Token);
            // Only the newest package per platform on the server's default channel is offered, and
            // the download URL carries that same channel.
            var latest = ClientReleaseService.PickLatest(all, settings.DefaultChannel);
            var nl = language == "nl";
            // Known platforms get fixed labels, and Dutch changes only the Kodi and Android
            // wording. Unknown platforms fall back to the raw platform name.
            return (latest.Select(p => new AppLink(
                p.Platform == "windows" ? $"Windows · {p.Version}"
                : p.Platform == "macos" ? $"macOS · {p.Version}"
                : p.Platform == "linux" ? $"Linux · {p.Version}"
                : p.Platform == "kodi" ? (nl ? $"Kodi-add-on · {p.Version}" : $"Kodi add-on · {p.Version}")
                : p.Platform == "android" ? (nl ? $"Android, Android TV en Formuler (APK) · {p.Version}"
                                                 : $"Android, Android TV and Formuler (APK) · {p.Version}")
                : $"{p.Platform} · {p.Version}",
                $"{baseUrl}/api/clients/download/{p.Platform}?channel={settings.DefaultChannel}")).ToList(), false);
        }
        // if the release source is unreachable the invite still goes out
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
            // Only these three exception types are swallowed here. Any other exception propagates
            // into the invite handlers' catch blocks and is reported as mailError.
            return ([], false);
        }
    }
}
