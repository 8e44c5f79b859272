/*
 * Exposes the admin API for reading, saving and testing the outgoing mail configuration. The GET
 * route returns the stored settings together with flags saying whether the password and DKIM key
 * secrets exist, so the secret values themselves are never sent back. The PUT route validates the
 * settings and then writes them and both secrets. The test route sends a template message through
 * MailService using the settings and password from the request body.
 */
using System.Security.Cryptography.X509Certificates;
using Marquee.Server.Settings;
using MimeKit;

namespace Marquee.Server.Mail;

public static class MailEndpoints
{
    public static void MapMailEndpoints(this RouteGroupBuilder admin)
    {
        admin.MapGet("/settings/mail", async (SettingsService settings) =>
        {
            var value = await settings.GetAsync<MailSettings>();
            var hasPassword = await settings.HasSecretAsync(MailSettings.PasswordSecret);
            var hasDkim = await settings.HasSecretAsync(MailSettings.DkimKeySecret);
            return Results.Ok(new { settings = value, hasPassword, hasDkimPrivateKey = hasDkim });
        });

        // Both secrets are written on every save with whatever the request carries, so the client
        // must resend them each time.
        admin.MapPut("/settings/mail", async (MailSettingsRequest req, SettingsService settings) =>
        {
            var value = req.Settings;
            // Only the port is checked when mail is disabled, which lets an incomplete
            // configuration be stored switched off.
            if (value.Port is < 1 or > 65535)
                return Results.BadRequest(new { error = "invalid_port" });
            if (value.Enabled
                && (string.IsNullOrWhiteSpace(value.Host) || !MailboxAddress.TryParse(value.FromAddress, out _)))
                return Results.BadRequest(new { error = "host_and_from_required" });

            await settings.SaveAsync(value);
            await settings.SetSecretAsync(MailSettings.PasswordSecret, req.Password);
            await settings.SetSecretAsync(MailSettings.DkimKeySecret, req.DkimPrivateKey);
            return Results.NoContent();
        });

        admin.MapPost("/settings/mail/test", async (TestMailRequest req, MailService mail, SettingsService settings,
            HttpContext http, ILogger<MailService> logger) =>
        {
            if (!MailboxAddress.TryParse(req.To, out _))
                return Results.BadRequest(new { error = "invalid_recipient" });

            var general = await settings.GetAsync<GeneralSettings>();
            // Only the prefix is checked: "nl-NL,en;q=0.8" gives "nl", but "en-US,nl" gives "en".
            var lang = http.Request.Headers.AcceptLanguage.ToString().StartsWith("nl") ? "nl" : "en";
            try
            {
                // Passing the request settings as an override makes MailService skip the Enabled
                // check, so a configuration can be tested before it is switched on.
                await mail.SendAsync(MailTemplates.Test(req.To, lang, general.ServerName),
                    http.RequestAborted, req.Settings, req.Password);
                return Results.Ok(new { ok = true });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Test mail failed");
                return Results.Ok(new { ok = false, error = ex.Message });
            }
        });
    }

    public sealed record MailSettingsRequest(MailSettings Settings, string? Password, string? DkimPrivateKey);
    public sealed record TestMailRequest(string To, MailSettings Settings, string? Password);
}
