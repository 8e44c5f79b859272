/*
 * Serves the newsletter over HTTP: admin routes to read and save settings, preview the next issue,
 * mail a test copy and send to the list; user routes to read and change one's own subscription and
 * email; and anonymous unsubscribe pages opened from mailed links. The admin preview routes read
 * the saved settings, ask NewsletterService for the next period, and build content for it, so what
 * they show tracks the current settings. The unsubscribe flow takes two requests: a GET that only
 * renders a confirmation form, then a POST carrying the same token that sets the opt-out. Both
 * unsubscribe routes render their HTML through Page.
 */
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Mail;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Newsletter;

public static class NewsletterEndpoints
{
    public static void MapNewsletterAdminEndpoints(this RouteGroupBuilder admin)
    {
        // Settings + a fresh preview of what would go out (first-run setup leans on the preview).
        admin.MapGet("/newsletter", async (
            SettingsService settings, MarqueeDb db, NewsletterService newsletter, CancellationToken ct) =>
        {
            var s = await settings.GetAsync<NewsletterSettings>(ct);
            var (from, to) = await newsletter.NextPeriodAsync(s, ct);
            var content = await newsletter.BuildAsync(s, from, to, ct);
            // LastDue gives the most recent scheduled slot before now (or null), which nextRunUtc
            // below pushes one period forward.
            var lastDue = NewsletterScheduler.LastDue(s, DateTime.Now);

            // nextRunUtc adds 1 day for Daily and 7 otherwise, so a weekly slot last due Friday
            // 18:00 yields the following Friday 18:00, converted to UTC; a null lastDue gives
            // null. The recipients count requires an enabled, non-opted-out user with a non-empty
            // email.
            return Results.Ok(new
            {
                settings = s,
                smtpEnabled = (await settings.GetAsync<MailSettings>(ct)).Enabled,
                publicUrl = (await settings.GetAsync<GeneralSettings>(ct)).PublicUrl,
                recipients = await db.Users.CountAsync(u => !u.Disabled && !u.NewsletterOptOut && u.Email != null && u.Email != "", ct),
                optedOut = await db.Users.CountAsync(u => u.NewsletterOptOut, ct),
                nextRunUtc = lastDue?.AddDays(s.Frequency == NewsletterFrequency.Daily ? 1 : 7).ToUniversalTime(),
                preview = new { from, to, movies = content.Movies.Count, shows = content.Shows.Count, episodes = content.EpisodeCount },
                recent = await db.NewsletterRuns.AsNoTracking().OrderByDescending(r => r.SentAtUtc).Take(20).ToListAsync(ct),
            });
        });

        // Saves the posted settings as a whole object, so any field the client omits takes its
        // default rather than keeping the old value.
        admin.MapPut("/newsletter", async (NewsletterSettings req, SettingsService settings, CancellationToken ct) =>
        {
            // Any single failure returns the same invalid_value error. SendAt must parse as a
            // 24-hour HH:mm time, MaxItems must be between 1 and 60 inclusive, and Message may be
            // null or up to 1000 characters.
            if (!TimeOnly.TryParseExact(req.SendAt, "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _) ||
                req.MaxItems is < 1 or > 60 || req.Message is { Length: > 1000 })
                return Results.BadRequest(new { error = "invalid_value" });

            await settings.SaveAsync(req, ct);
            return Results.NoContent();
        });

        // Rendered preview for the language toggle. The unsubscribe link is theirs, not one of yours, so
        // the admin preview shows a placeholder the recipient's real link replaces.
        admin.MapGet("/newsletter/preview", async (
            string? lang, SettingsService settings, NewsletterService newsletter, CancellationToken ct) =>
        {
            var s = await settings.GetAsync<NewsletterSettings>(ct);
            var g = await settings.GetAsync<GeneralSettings>(ct);
            var (from, to) = await newsletter.NextPeriodAsync(s, ct);
            var content = await newsletter.BuildAsync(s, from, to, ct);
            // Any value other than exactly "nl", including null, renders English.
            var language = lang == "nl" ? "nl" : "en";
            // Image paths are turned into thumbnail URLs under /api/images/thumb.
            var html = NewsletterService.Render(content, s, g, language, path => "/api/images/thumb" + path,
                NewsletterService.PublicLink(g, "/newsletter/unsubscribe?token=preview"));
            return Results.Ok(new { subject = NewsletterService.Subject(content, g, language), html, empty = content.IsEmpty });
        });

        // A copy to the admin's own address first, so you can see what the list will receive before
        // sending it out — the whole point of there being a preview step at all.
        admin.MapPost("/newsletter/test", async (
            System.Security.Claims.ClaimsPrincipal principal, MarqueeDb db, NewsletterService newsletter,
            CancellationToken ct) =>
        {
            // FirstAsync throws if the signed-in user's row no longer exists, rather than
            // returning a 4xx.
            var me = await db.Users.AsNoTracking().FirstAsync(u => u.Id == AuthHelpers.UserId(principal), ct);
            if (string.IsNullOrWhiteSpace(me.Email))
                return Results.BadRequest(new { error = "no_own_email" });

            // onlyTo limits the send to this one user.
            var result = await newsletter.SendAsync(scheduled: false, onlyTo: me, ct);

            // A failed test still answers 200; ok=false plus the error tells the caller the mail
            // did not go out.
            return result.Failed > 0
                ? Results.Ok(new { ok = false, to = me.Email, error = result.Error })
                : Results.Ok(new { ok = true, to = me.Email });
        });

        admin.MapPost("/newsletter/send", async (NewsletterService newsletter, CancellationToken ct) =>
        {
            // With no onlyTo the send is not limited to one user; the counts and error come
            // straight from the send result.
            var result = await newsletter.SendAsync(scheduled: false, onlyTo: null, ct);
            return Results.Ok(new { result.Recipients, result.Failed, result.Skipped, result.Error });
        });
    }

    public sealed record SubscriptionRequest(bool Subscribed, string? Email = null);

    public static void MapNewsletterUserEndpoints(this RouteGroupBuilder api)
    {
        // Owner-or-admin (/users/{id}) — the parent group already chose which account.
        api.MapGet("/newsletter", async (System.Security.Claims.ClaimsPrincipal principal, MarqueeDb db,
                SettingsService settings, CancellationToken ct) =>
        {
            // Reads the account identified by the principal's user id, not the profile id.
            var user = await db.Users.AsNoTracking().FirstAsync(u => u.Id == AuthHelpers.UserId(principal), ct);
            var s = await settings.GetAsync<NewsletterSettings>(ct);

            return Results.Ok(new
            {
                enabled = s.Enabled,
                frequency = s.Frequency,
                subscribed = !user.NewsletterOptOut,
                email = user.Email,
            });
        });

        // A profile can only be touched by its own account — an all-profiles dashboard is an operator
        // view and shouldn't silently rewrite someone's personal newsletter choice.
        api.MapPut("/newsletter", async (SubscriptionRequest req, System.Security.Claims.ClaimsPrincipal principal,
                MarqueeDb db, CancellationToken ct) =>
        {
            // Rejects the request when the principal's profile id and user id differ.
            if (AuthHelpers.ProfileId(principal) != AuthHelpers.UserId(principal))
                return Results.Json(new { error = "not_allowed" }, statusCode: 403);

            var user = await db.Users.FirstAsync(u => u.Id == AuthHelpers.UserId(principal), ct);

            // A null Email leaves the stored address unchanged; only a supplied value is validated
            // and written.
            if (req.Email != null)
            {
                var email = req.Email.Trim();
                // Trimmed first, so whitespace-only input becomes empty and clears the address. A
                // too-long or malformed address returns 400 before anything changes, so the
                // subscription flag is not saved either.
                if (email.Length > 254 || (email.Length > 0 && !EmailAddress.IsValid(email)))
                    return Results.BadRequest(new { error = "invalid_email" });

                user.Email = email.Length == 0 ? null : email;
            }

            // The subscription choice is written on every accepted request, whether or not Email
            // was sent.
            user.NewsletterOptOut = !req.Subscribed;
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });
    }

    // Plain Marquee pages, not server JSON — this is what a clicked email link opens, in a browser.
    // Anonymous because the mail client isn't logged in to anything; the signed token is the proof.
    public static void MapNewsletterUnsubscribe(this WebApplication app)
    {
        app.MapGet("/newsletter/unsubscribe", async (string? token, NewsletterService newsletter,
                SettingsService settings, MarqueeDb db, CancellationToken ct) =>
        {
            var g = await settings.GetAsync<GeneralSettings>(ct);
            // A token that does not read back to a user id, like one naming a deleted user, falls
            // through to the "not valid" page.
            var userId = newsletter.ReadUnsubscribeToken(token);
            var user = userId is null ? null :
                await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct);
            // With no matching user the language comes from the server default.
            var nl = (user?.UiLanguage ?? g.DefaultLanguage) == "nl";

            if (user is null)
                return Page(g, nl ? "Link werkt niet" : "Link doesn't work",
                    nl ? "Deze afmeldlink is niet geldig." : "This unsubscribe link is not valid.", null);

            // The form posts back to the POST route with the same token, URL-encoded so it
            // survives as a query value; the GET itself changes nothing.
            var action = $"<form method=\"post\" action=\"/newsletter/unsubscribe?token={System.Net.WebUtility.UrlEncode(token)}\">" +
                         $"<button type=\"submit\" style=\"background:#FFB23F;color:#06070B;font-weight:700;font-size:16px;" +
                         $"border:0;padding:16px 28px;border-radius:999px;cursor:pointer\">" +
                         $"{(nl ? "Afmelden" : "Unsubscribe")}</button></form>";

            return Page(g,
                nl ? "Afmelden voor de nieuwsbrief" : "Unsubscribe from the newsletter",
                nl ? $"Wil je de nieuwsbrief van {g.ServerName} niet meer ontvangen?" : $"Stop receiving the {g.ServerName} newsletter?",
                action);
        }).AllowAnonymous();

        app.MapPost("/newsletter/unsubscribe", async (string? token, NewsletterService newsletter,
                SettingsService settings, MarqueeDb db, CancellationToken ct) =>
        {
            var g = await settings.GetAsync<GeneralSettings>(ct);
            var userId = newsletter.ReadUnsubscribeToken(token);
            // Tracked load, unlike the GET, because the opt-out is written back below.
            var user = userId is null ? null : await db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
            // An invalid token here gets a bare 400, not a styled page.
            if (user is null)
                return Results.BadRequest();

            // Setting the flag again is harmless, so repeating the POST gives the same result.
            user.NewsletterOptOut = true;
            await db.SaveChangesAsync(ct);

            var nl = user.UiLanguage == "nl";
            return Page(g, nl ? "Afgemeld" : "Unsubscribed",
                nl ? "Je krijgt de nieuwsbrief niet meer. Je kunt je weer aanmelden in je profiel." : "You won't get the newsletter anymore. You can sign up again in your profile.", null);
        }).AllowAnonymous().DisableAntiforgery();
    }

    /// <summary>
    /// Builds a standalone dark-themed HTML page. Title, body and server name are HTML-encoded, but
    /// action is inserted as raw markup so callers can pass a form; null adds nothing.
    /// </summary>
    private static IResult Page(GeneralSettings g, string title, string body, string? action)
    {
        static string E(string s) => System.Net.WebUtility.HtmlEncode(s);
        var html =
            $"<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>{E(title)}</title></head>\r\n" +
            $"<body style=\"margin:0;min-height:100vh;display:grid;place-items:center;background:#06070B;color:#EDEFF5;font-family:'Inter Tight',Segoe UI,Arial,sans-serif;padding:16px;box-sizing:border-box\">\r\n" +
            $"<main style=\"max-width:480px;width:100%;background:#0F1118;border:1px solid #1D212E;border-radius:24px;padding:32px;box-sizing:border-box\">\r\n" +
            $"<div style=\"font-weight:900;font-size:22px;letter-spacing:6px;margin-bottom:24px\">{E(g.ServerName.ToUpperInvariant())}</div>\r\n" +
            $"<h1 style=\"font-size:34px;line-height:1;text-transform:uppercase;margin:0 0 14px\">{E(title)}</h1>\r\n" +
            $"<p style=\"color:#B9BFD0;line-height:1.6;margin:0 0 24px\">{E(body)}</p>\r\n" +
            $"{action}\r\n</main></body></html>";
        return Results.Content(html, "text/html; charset=utf-8");
    }
}
