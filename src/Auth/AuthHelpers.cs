/*
 * Sign-in helpers for cookie authentication: claim names, readers for those claims, principal
 * construction, and token, password and PIN handling. CreatePrincipal turns a user, a profile and
 * the user's group access into cookie claims. ValidatePrincipal rebuilds those claims from the
 * database on every request and swaps the principal when they differ. The stamp claim ties a
 * cookie to the user's current security stamp, while profile claims can change without signing
 * anyone out. MainProfileAsync supplies the fallback profile whose ID equals the user ID, which
 * ProfileId also relies on for cookies without a profile claim.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Auth;

public static class AuthHelpers
{
    public static readonly PasswordHasher<User> Hasher = new();

    /// <summary>Claim fingerprint das Benutzerzustands. Passwortwechsel und
    /// Deaktivierung ändern ihn und lassen Besucherinnen abmelden.</summary>
    public const string StampClaim = "marquee:stamp";
    /// <summary>Aktuelles Profil des Benutzerkontos. Es ändert _nicht_ den Stempel:
    /// ein Profilwechsel darf keine weiteren Geräte und Sitzungen abmelden.</summary>
    public const string ProfileClaim    = "marquee:profile";
    public const string ProfileNameClaim = "marquee:profile-name";
    public const string KidsClaim       = "marquee:kids";
    /// <summary>Strengste Altersgrenze dieses Profils; fehlt sie, gibt es keine
    /// Beschränkung.</summary>
    public const string MaxAgeClaim     = "marquee:max-age";

    public const string CookieName = "marquee.auth";

    /// <summary>
    /// Lookup form of a username: surrounding whitespace removed and upper-cased invariantly, so "
    /// user_1 " becomes "USER_1".
    /// </summary>
    public static string Normalize(string username) => username.Trim().ToUpperInvariant();

    public static Guid? UserId(this ClaimsPrincipal principal)
        => Guid.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;

    /// <summary>Das ausgewählte Profil. Jedes Benutzerkonto hat ein Hauptprofil mit
    /// derselben ID; ältere Cookies ohne Profil-Claim verweisen direkt auf den Benutzer.</summary>
    public static Guid? ProfileId(this ClaimsPrincipal principal)
        => Guid.TryParse(principal.FindFirstValue(ProfileClaim), out var id) ? id : principal.UserId();

    public static int? MaxAge(this ClaimsPrincipal principal)
        => int.TryParse(principal.FindFirstValue(MaxAgeClaim), out var v) ? v : null;

    /// <summary>Ist dieses Profil ein Kinderprofil?</summary>
    public static bool IsKids(this ClaimsPrincipal principal)
        => principal.FindFirstValue(KidsClaim) == "1";

    public static string ProfileName(this ClaimsPrincipal principal)
        => principal.FindFirstValue(ProfileNameClaim) ?? principal.Identity?.Name ?? "";

    public static ClaimsPrincipal CreatePrincipal(User user, Profile profile, GroupAccess access)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Name, user.Username),
            new(ClaimTypes.Role, profile.IsKids ? UserRole.User.ToString() : user.Role.ToString()),
            new(StampClaim, user.SecurityStamp),
            new(ProfileClaim, profile.Id.ToString()),
            new(ProfileNameClaim, profile.Name),
        };
        if (profile.IsKids) claims.Add(new(KidsClaim, "1"));
        if (user.LinkedServerId is { } linked)
            claims.Add(new("marquee:linked-server", linked.ToString()));
        // Profile and group limits are combined here; the claim is only added when a limit
        // results, so an absent claim means no restriction.
        var maxAge = GroupAccess.StricterAge(profile.MaxAge, access.MaxAge);
        if (maxAge is { } m) 
            claims.Add(new(MaxAgeClaim, m.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        AccessClaims.Add(claims, access);
        return new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme));
    }

    /// <summary>Lädt das Hauptprofil (gleiche ID wie der Benutzer) und legt es an,
    /// falls es noch fehlt.</summary>
    public static async Task<Profile> MainProfileAsync(MarqueeDb db, User user)
    {
        var main = await db.Profiles.FirstOrDefaultAsync(p => p.Id == user.Id);
        if (main is null)
        {
            main = NewMainProfile(user);
            db.Profiles.Add(main);
            // Saved at once, so a later lookup by the same ID finds the row instead of inserting a
            // second main profile.
            await db.SaveChangesAsync();
        }
        return main;
    }

    public static Profile NewMainProfile(User user) =>
        new()
        {
            Id                       = user.Id,
            UserId                   = user.Id,
            Name                     = user.Username,
            UiLanguage               = user.UiLanguage,
            PreferredSubtitleLanguage = user.UiLanguage,
            FallbackSubtitleLanguage = user.UiLanguage == "en" ? "none" : "en",
        };

    /// <summary>
    /// SHA-256 as uppercase hex (64 characters); being deterministic, it lets a presented token be
    /// found by comparing hashes.
    /// </summary>
    public static string HashToken(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// 32 random bytes give 44 Base64 characters with one '=' of padding; trimming it and swapping
    /// '+' and '/' yields a 43-character URL-safe token.
    /// </summary>
    public static string NewToken()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
           .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Benutzernamen aus Unicode-Buchstaben, Ziffern und <c>.-_</c>.</summary>
    public static bool IsValidUsername(string username)
    {
        if (string.IsNullOrWhiteSpace(username)) return false;
        var trimmed = username.Trim();
        // Length is checked after trimming and counted in UTF-16 units: "ab" fails, " abc "
        // passes.
        return trimmed.Length is >= 3 and <= 32
               && trimmed.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');
    }

    /// <summary>Prüft Passwortlänge (mind. 10 Zeichen, höchstens 256).</summary>
    public static string? ValidatePassword(string? password)
    {
        // Returns an error code instead of throwing; null means the password is acceptable.
        if (password is null || password.Length < 10) return "password_too_short";
        if (password.Length > 256) return "password_too_long";
        return null;
    }

    /// <summary>Prüft bei jeder Anfrage, ob das Cookie zu einem aktiven Benutzer mit
    /// unverändertem Sicherheitsstempel gehört, und erneuert es, wenn sich Rolle,
    /// Profil oder Zugänge geändert haben.</summary>
    public static async Task ValidatePrincipal(CookieValidatePrincipalContext context)
    {
        var id     = context.Principal?.UserId();
        var stamp  = context.Principal?.FindFirstValue(StampClaim);
        // Cookies without a parsable user ID or stamp are rejected before any database access.
        if (id is null || stamp is null) { context.RejectPrincipal(); return; }

        var db   = context.HttpContext.RequestServices.GetRequiredService<MarqueeDb>();
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id);
        if (user is null || user.Disabled || user.SecurityStamp != stamp)
        {
            context.RejectPrincipal();
            // Rejecting only drops the principal for this request; signing out also removes the
            // cookie from the browser.
            await context.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return;
        }
        await LoginLog.TouchAsync(db, user, context.HttpContext, LoginLog.Browser(context.HttpContext));
        var profileId = context.Principal!.ProfileId();
        // The profile must belong to this user; if it was deleted or belongs to someone else, the
        // main profile is used and recreated if missing.
        var profile = await db.Profiles.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == profileId && p.UserId == user.Id)
            ?? await MainProfileAsync(db, user);

        var access    = await GroupAccess.ForUserAsync(db, user);
        var refreshed = CreatePrincipal(user, profile, access);
        // Comparing claims avoids reissuing the cookie on every request; it is renewed only when
        // role, profile, age limit or access actually changed.
        if (!SameClaims(context.Principal!, refreshed))
        {
            context.ReplacePrincipal(refreshed);
            context.ShouldRenew = true;
        }
    }

    /// <summary>Vergleicht die Claims unabhängig von ihrer Reihenfolge.</summary>
    static bool SameClaims(ClaimsPrincipal a, ClaimsPrincipal b)
    {
        // Sorting the "type=value" pairs makes two principals equal when they hold the same claims
        // in any order.
        string Key(ClaimsPrincipal p) => string.Join("|", p.Claims
            .Select(c => c.Type + "=" + c.Value).Order());
        return Key(a) == Key(b);
    }

    /// <summary>PINs werden wie Passwörter gehasht.</summary>
    public static string? HashPin(Profile profile, string pin) => PinHasher.HashPassword(profile, pin);

    /// <summary>
    /// A profile without a PIN hash accepts any PIN; a result needing rehash still counts as a
    /// match.
    /// </summary>
    public static bool VerifyPin(Profile profile, string pin)
        => profile.PinHash is null
           || (pin is not null && PinHasher.VerifyHashedPassword(profile, profile.PinHash, pin)
                                  != PasswordVerificationResult.Failed);

    /// <summary>
    /// Only ASCII digits pass, so Unicode digits are rejected; "1234" is valid, "123" and "12a4"
    /// are not.
    /// </summary>
    public static bool IsValidPin(string pin)
        => pin is { Length: >= 4 and <= 6 }
           && pin.All(char.IsAsciiDigit);

    static readonly PasswordHasher<Profile> PinHasher = new();
}
