/*
 * Builds and delivers outgoing mail over SMTP using the stored mail settings, or a supplied
 * override for test sends. SendAsync resolves and checks the settings, composes a MIME message
 * with HTML and text bodies, inline images and extra headers, and optionally DKIM-signs it. It
 * then connects with the configured TLS mode, authenticates if required, sends, and disconnects.
 * The SMTP client is disposed on both success and failure.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Marquee.Server.Settings;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Cryptography;
using MimeKit.Utils;

namespace Marquee.Server.Mail;

public sealed record OutgoingMail(
    string To,
    string Subject,
    string Html,
    string Text)
{
    /// <summary>
    /// Images and Headers default to empty collections, so the loops in SendAsync can run without
    /// null checks.
    /// </summary>
    public IReadOnlyList<InlineImage> Images { get; init; } = Array.Empty<InlineImage>();
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// ContentId is what the HTML body refers to with a cid: reference. The image is read from Path.
/// </summary>
public sealed record InlineImage(string ContentId, string Path, string MediaType);

/// <summary>
/// Thrown before any connection is opened, when no usable host or sender exists, or when stored
/// settings are disabled.
/// </summary>
public sealed class MailNotConfiguredException()
    : Exception("Mail server is not configured or not enabled.");

public sealed class MailService
{
    private readonly SettingsService _settings;
    private readonly ILogger<MailService> _logger;

    public MailService(SettingsService settings, ILogger<MailService> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    public async Task SendAsync(OutgoingMail mail, CancellationToken ct = default,
        MailSettings? overrideSettings = null, string? overridePassword = null)
    {
        var settings = overrideSettings ?? await _settings.GetAsync<MailSettings>(ct);
        // Enabled is enforced only for stored settings, but Host and FromAddress are required in
        // every case.
        if ((!settings.Enabled && overrideSettings is null)
            || string.IsNullOrWhiteSpace(settings.Host)
            || string.IsNullOrWhiteSpace(settings.FromAddress))
            throw new MailNotConfiguredException();

        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(settings.FromName, settings.FromAddress));
        message.To.Add(MailboxAddress.Parse(mail.To));
        if (!string.IsNullOrWhiteSpace(settings.ReplyTo))
            message.ReplyTo.Add(MailboxAddress.Parse(settings.ReplyTo));
        message.Subject = mail.Subject;
        message.Date = DateTimeOffset.UtcNow;
        message.MessageId = MimeUtils.GenerateMessageId(
            settings.FromAddress.Split('@').LastOrDefault() ?? "no-flix.local");
        message.Headers.Add("Auto-Submitted", "auto-generated");
        // HeaderList.Add appends, so a key that already exists gets a second header rather than
        // replacing the first.
        foreach (var (key, value) in mail.Headers)
            message.Headers.Add(key, value);

        var builder = new BodyBuilder { HtmlBody = mail.Html, TextBody = mail.Text };
        foreach (var image in mail.Images)
        {
            var resource = await builder.LinkedResources.AddAsync(
                image.Path, ContentType.Parse(image.MediaType), ct);
            // The generated Content-Id is replaced so that the cid: links in the HTML resolve to
            // this part.
            resource.ContentId = image.ContentId;
        }
        message.Body = builder.ToMessageBody();

        // Signing happens after the body is final, because the DKIM signature covers the body and
        // the listed headers.
        if (settings.DkimEnabled)
            await SignDkimAsync(message, settings, ct);

        var client = new SmtpClient();
        // The setting is in seconds and the client expects milliseconds, clamped to 5–300 s: 2
        // becomes 5000, 30 becomes 30000, and 900 becomes 300000.
        client.Timeout = Math.Clamp(settings.TimeoutSeconds, 5, 300) * 1000;
        try
        {
            if (!string.IsNullOrWhiteSpace(settings.HeloName))
                client.LocalDomain = settings.HeloName;
            if (settings.RequireModernTls)
                client.SslProtocols = System.Security.Authentication.SslProtocols.Tls12
                                      | System.Security.Authentication.SslProtocols.Tls13;
            client.CheckCertificateRevocation = settings.ValidateCertificate;
            if (!settings.ValidateCertificate)
                client.ServerCertificateValidationCallback = (_, _, _, _) => true;

            // Auto, and any value outside the enum, map to SecureSocketOptions.Auto, which lets
            // MailKit choose the TLS mode from the port.
            var security = settings.Security switch
            {
                MailSecurity.ImplicitTls => SecureSocketOptions.SslOnConnect,
                MailSecurity.StartTls => SecureSocketOptions.StartTls,
                MailSecurity.None => SecureSocketOptions.None,
                _ => SecureSocketOptions.Auto
            };
            await client.ConnectAsync(settings.Host, settings.Port, security, ct);

            if (settings.RequireAuthentication)
            {
                // The password comes from the override first, then the stored secret, then an
                // empty string. The username falls back to the sender address.
                var password = overridePassword
                               ?? await _settings.GetSecretAsync(MailSettings.PasswordSecret, ct) ?? "";
                await client.AuthenticateAsync(settings.Username ?? settings.FromAddress, password, ct);
            }

            await client.SendAsync(message, ct);
            // Passing true sends QUIT so that the server closes the session cleanly.
            await client.DisconnectAsync(true, ct);
            _logger.LogInformation("Mail '{Subject}' sent to {To}", mail.Subject, mail.To);
        }
        finally
        {
            client.Dispose();
        }
    }

    private async Task SignDkimAsync(MimeMessage message, MailSettings settings, CancellationToken ct)
    {
        // When DKIM is enabled but the key, domain or selector is missing, a warning is logged and
        // the message is sent unsigned instead of failing.
        var key = await _settings.GetSecretAsync(MailSettings.DkimKeySecret, ct);
        if (string.IsNullOrWhiteSpace(key)
            || string.IsNullOrWhiteSpace(settings.DkimDomain)
            || string.IsNullOrWhiteSpace(settings.DkimSelector))
        {
            _logger.LogWarning("DKIM is enabled but domain, selector or private key is missing; sending unsigned");
            return;
        }

        // The secret is expected to be a PEM private key, and it is read as ASCII bytes.
        using var pem = new MemoryStream(Encoding.ASCII.GetBytes(key));
        var signer = new DkimSigner(pem, settings.DkimDomain, settings.DkimSelector,
            DkimSignatureAlgorithm.RsaSha256)
        {
            HeaderCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed,
            BodyCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed,
            AgentOrUserIdentifier = "@" + settings.DkimDomain
        };
        // The message is fixed into its 8-bit transfer form before signing, so it is not
        // re-encoded afterwards and the body hash stays valid.
        message.Prepare(EncodingConstraint.EightBit);
        signer.Sign(message, new List<HeaderId>
        {
            HeaderId.From, HeaderId.To, HeaderId.Subject, HeaderId.Date, HeaderId.MessageId
        });
    }
}
