/*
 * Defines the persisted mail configuration, stored under section key "mail", along with the
 * transport security choices. The password and DKIM private key are kept as separate named
 * secrets, not as properties. This keeps them out of the serialized section that the GET endpoint
 * returns. The defaults describe port 587 with STARTTLS, authentication, certificate validation
 * and TLS 1.2 or newer.
 */
using Marquee.Server.Settings;

namespace Marquee.Server.Mail;

public enum MailSecurity
{
    Auto,
    StartTls,
    ImplicitTls,
    None
}

public sealed class MailSettings : ISettingsSection
{
    public const string PasswordSecret = "mail.password";
    public const string DkimKeySecret = "mail.dkimPrivateKey";

    public static string Key => "mail";

    public bool Enabled { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; } = 587;
    public MailSecurity Security { get; set; } = MailSecurity.StartTls;
    public bool RequireAuthentication { get; set; } = true;
    public string? Username { get; set; }
    private string _fromName = "NO-Flix";
    public string FromName
    {
        get => _fromName;
        // The setter replaces one specific stored name with the default display name and keeps
        // every other value as given.
        set => _fromName = value == "Marquee" ? "NO-Flix" : value;
    }
    public string FromAddress { get; set; } = "";
    public string? ReplyTo { get; set; }
    public string? HeloName { get; set; }
    public bool ValidateCertificate { get; set; } = true;
    public bool RequireModernTls { get; set; } = true;
    public bool DkimEnabled { get; set; }
    public string? DkimDomain { get; set; }
    public string? DkimSelector { get; set; }
    /// <summary>
    /// Clamped to 5–300 when the client timeout is set, so out-of-range values are tolerated.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
}
