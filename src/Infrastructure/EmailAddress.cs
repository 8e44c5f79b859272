namespace Marquee.Server.Infrastructure;

using System;
using MimeKit;

/// <summary>The email address shape accepted: a bare address with a local part and a dotted domain, no display name.</summary>
public static class EmailAddress
{
    public static bool IsValid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 254
            || !MailboxAddress.TryParse(value.Trim(), out MailboxAddress? parsed))
        {
            return false;
        }

        int at = parsed.Address.LastIndexOf('@');
        return at > 0 && parsed.Address.IndexOf('.', at) > at + 1
            && !parsed.Address.EndsWith('.')
            && string.IsNullOrEmpty(parsed.Name);
    }
}
