using System.Net;

namespace Marquee.Server.Mail;

/// <summary>
/// The HTML and plain-text versions of the mails the server sends, built with the same
/// look as the site: dark layout with the server name on top. Kept free of images so they
/// don't depend on the mail client loading them.
/// </summary>
public static class MailTemplates
{
    /// <summary>An app mentioned in the "there are apps" block: display name plus an absolute link.</summary>
    public sealed record AppLink(string Label, string Url);

    /// <param name="apps">The clients (plus the PWA) reachable from this server. Rendered as a
    /// "there are apps" block with each name linked straight to its download, and the
    /// download page for the rest, so a new user knows they don't have to stay on the browser.</param>
    /// <param name="appsNeedSignIn">True when the download page asks people to sign in first,
    /// so it's noted next to the link rather than hidden.</param>
    public static OutgoingMail Invite(string to, string language, string serverName, string inviterName,
        string link, DateTime expiresUtc, string serverUrl, IReadOnlyList<AppLink> apps, bool appsNeedSignIn)
    {
        // Only the exact value "nl" gives Dutch. Anything else, including "nl-NL" or "NL", falls
        // back to English.
        bool nl = language == "nl";
        // The format and the culture are picked together so the month name matches the text, e.g.
        // "5 maart 2025" or "March 5, 2025". The UTC value is printed as it is, with no local time
        // conversion.
        string date = expiresUtc.ToString(nl ? "d MMMM yyyy" : "MMMM d, yyyy",
            new System.Globalization.CultureInfo(nl ? "nl-NL" : "en-US"));

        string subject = nl ? $"{inviterName} nodigt je uit voor {serverName}" : $"{inviterName} invited you to {serverName}";
        string title = nl ? "Je bent uitgenodigd" : "You're invited";
        string body = nl
            ? $"{inviterName} heeft je uitgenodigd om films, series en live tv te kijken op {serverName}. Kies een gebruikersnaam en wachtwoord om te beginnen."
            : $"{inviterName} invited you to watch movies, series and live TV on {serverName}. Pick a username and password to get started.";
        string button = nl ? "Uitnodiging accepteren" : "Accept invitation";
        string footer = nl ? $"Deze link is geldig tot {date}." : $"This link is valid until {date}.";

        var (extraHtml, extraText) = AppsBlock(nl, serverUrl, apps, appsNeedSignIn);

        // extraText already ends in "\n", so the footer starts on its own line after it.
        string text =
            $"{title}\n\n{body}\n\n{button}: {link}\n\n{extraText}\n{footer}";
        // Layout encodes title, body and footer itself but inserts extraHtml as it is, which is
        // why AppsBlock encodes its own values.
        return new OutgoingMail(to, subject, Layout(serverName, title, body, button, link, footer, extraHtml), text);
    }

    /// <summary>
    /// Mail a user gets once an account is made FOR them because they switched over from another
    /// server: no invitation to accept, their username is already theirs, and the only thing for
    /// them to do is choose a password. <paramref name="source"/> is the server they left ("plex",
    /// "jellyfin" or "emby"), named in the mail so it's clear why they got it.
    /// </summary>
    public static OutgoingMail Activation(string to, string language, string serverName, string inviterName,
        string username, string source, string link, DateTime expiresUtc, string serverUrl,
        IReadOnlyList<AppLink> apps, bool appsNeedSignIn)
    {
        bool nl = language == "nl";
        // Any other source value, including an unknown one, is named Plex.
        string from =
            source == "jellyfin" ? "Jellyfin" :
            source == "emby" ? "Emby" : "Plex";
        string date = expiresUtc.ToString(nl ? "d MMMM yyyy" : "MMMM d, yyyy",
            new System.Globalization.CultureInfo(nl ? "nl-NL" : "en-US"));

        string subject = nl ? $"Je account op {serverName} staat klaar" : $"Your account on {serverName} is ready";
        string title = nl ? "Je account staat klaar" : "Your account is ready";
        string body = nl
            ? $"{inviterName} is overgestapt van {from} naar {serverName}. Je account is al aangemaakt en wat je in {from} gekeken hebt, is meegekomen. Je gebruikersnaam is {username}. Kies een wachtwoord om je account te activeren."
            : $"{inviterName} moved from {from} to {serverName}. Your account has been made, and what you watched in {from} came along. Your username is {username}. Choose a password to activate your account.";
        string button = nl ? "Account activeren" : "Activate account";
        string footer = nl ? $"Deze link is geldig tot {date}." : $"This link is valid until {date}.";

        var (extraHtml, extraText) = AppsBlock(nl, serverUrl, apps, appsNeedSignIn);

        string text =
            $"{title}\n\n{body}\n\n{button}: {link}\n\n{extraText}\n{footer}";
        return new OutgoingMail(to, subject, Layout(serverName, title, body, button, link, footer, extraHtml), text);
    }

    /// <summary>The "there are apps" paragraph plus its download links, for its own HTML block and its plain-text part.</summary>
    static (string Html, string Text) AppsBlock(bool nl, string serverUrl, IReadOnlyList<AppLink> apps, bool appsNeedSignIn)
    {
        // serverUrl is joined as it is, so it is expected without a trailing slash. A base X gives
        // X/download.
        string downloadUrl = serverUrl + "/download";
        string heading = nl ? "De apps" : "The apps";
        string lead = nl
            ? "Kijk in de browser, of installeer de app op je computer, telefoon of tv. Vul in de app dit serveradres in: " + serverUrl
            : "Watch in the browser, or install the app on your computer, phone or TV. In the app, enter this server address: " + serverUrl;
        string footnote = appsNeedSignIn
            ? (nl ? "Na het aanmelden vind je alle apps en de uitleg op" : "After signing up you'll find all apps and how to install them at")
            : (nl ? "Alle apps en hoe je ze installeert:" : "All apps and how to install them:");

        // An empty list gives no link rows, but the heading, the lead and the download link are
        // still shown.
        string links = string.Concat(apps.Select(a =>
            $"<tr><td style=\"padding:4px 0\"><a href=\"{Encode(a.Url)}\" style=\"color:#FFB23F;font-weight:700;text-decoration:none\">&#8595; {Encode(a.Label)}</a></td></tr>"));

        // These are <tr> rows because Layout places them inside its inner table. Every value is
        // encoded here because Layout adds this block unencoded.
        string html =
            $"<tr><td style=\"font-family:'Big Shoulders Display',Impact,sans-serif;font-weight:900;font-size:22px;letter-spacing:2px;text-transform:uppercase;padding:4px 0 8px\">{Encode(heading)}</td></tr>\r\n" +
            $"<tr><td style=\"font-size:14px;line-height:1.6;color:#B9BFD0;padding-bottom:10px\">{Encode(lead)}</td></tr>\r\n" +
            links +
            $"\r\n<tr><td style=\"font-size:14px;line-height:1.6;color:#B9BFD0;padding:10px 0 24px\">{Encode(footnote)} <a href=\"{Encode(downloadUrl)}\" style=\"color:#FFB23F\">{Encode(downloadUrl)}</a></td></tr>";

        string text = heading + "\n" + lead + "\n" + string.Concat(apps.Select(a => $"- {a.Label}: {a.Url}\n"))
            + footnote + " " + downloadUrl + "\n";
        return (html, text);
    }

    /// <summary>Sent to check the SMTP settings work before anyone relies on them.</summary>
    public static OutgoingMail Test(string to, string language, string serverName)
    {
        bool nl = language == "nl";
        string subject = nl ? $"Testmail van {serverName}" : $"Test mail from {serverName}";
        string title = nl ? "Het werkt" : "It works";
        string body = nl
            ? "Je mailserver is goed ingesteld. Uitnodigingen, nieuwsbrieven en meldingen worden via deze server verstuurd."
            : "Your mail server is set up correctly. Invitations, newsletters and notifications will be sent through it.";
        // The send time is always UTC and uses the same format in both languages.
        string footer = $"{serverName} · {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC";

        // With a null button and link the button row is left out, and the plain text carries no
        // link.
        return new OutgoingMail(to, subject, Layout(serverName, title, body, null, null, footer), $"{title}\n\n{body}\n\n{footer}");
    }

    /// <summary>
    /// extra is inserted raw, so callers must pass HTML rows that are already encoded.
    /// </summary>
    internal static string Layout(string serverName, string title, string body, string? button, string? link, string footer, string extra = "")
    {
        string E(string s) => WebUtility.HtmlEncode(s);
        // Nine dots in the accent colour, built from spans, so the header needs no image.
        string dots = string.Concat(Enumerable.Repeat("<span style=\"display:inline-block;width:7px;height:7px;border-radius:50%;background:#FFB23F;margin-right:6px\"></span>", 9));
        // The button shows only when both label and link are given.
        string buttonBlock = button is null || link is null ? "" :
            $"<tr><td style=\"padding:8px 0 28px\"><a href=\"{E(link)}\" style=\"display:inline-block;background:#FFB23F;color:#06070B;font-weight:700;font-size:16px;text-decoration:none;padding:16px 28px;border-radius:999px\">{E(button)}</a></td></tr>";

        // In a $$ raw string only {{...}} interpolates, so the markup needs no escaping.
        return $$"""
<!doctype html>
<html><body style="margin:0;background:#06070B;font-family:'Inter Tight',Segoe UI,Arial,sans-serif;color:#EDEFF5">
<table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="background:#06070B;padding:32px 16px">
<tr><td align="center">
<table role="presentation" width="560" cellpadding="0" cellspacing="0" style="max-width:560px;width:100%;background:#0F1118;border:1px solid #1D212E;border-radius:24px;padding:36px">
<tr><td style="padding-bottom:6px">{{dots}}</td></tr>
<tr><td style="font-family:'Big Shoulders Display',Impact,sans-serif;font-weight:900;font-size:26px;letter-spacing:6px;padding-bottom:28px">{{E(serverName.ToUpperInvariant())}}</td></tr>
<tr><td style="font-family:'Big Shoulders Display',Impact,sans-serif;font-weight:900;font-size:40px;line-height:1;text-transform:uppercase;padding-bottom:16px">{{E(title)}}</td></tr>
<tr><td style="font-size:16px;line-height:1.6;color:#B9BFD0;padding-bottom:24px">{{E(body)}}</td></tr>
{{buttonBlock}}
{{extra}}
<tr><td style="font-size:12px;color:#9AA1B5;border-top:1px solid #1D212E;padding-top:18px">{{E(footer)}}</td></tr>
</table></td></tr></table></body></html>
""";
    }

    /// <summary>HTML-encodes text dropped into the templates, so names and messages can't inject markup.</summary>
    internal static string Encode(string v) => WebUtility.HtmlEncode(v);
}
