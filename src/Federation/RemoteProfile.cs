using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Federation;

/// A profile of this server as presented to a linked server, carried in a header on
/// every forwarded call.
///
/// The same account and remote profile always map to the one local profile id
/// (<see cref="LocalId"/>).
public sealed record RemoteProfile(Guid Id, string Name, int? MaxAge, bool Kids,
    string Lang, string Audio, string AudioFallback, string Sub, string SubFallback,
    string SubMode)
{
    public const string Header = "X-NoFlix-Remote-Profile";

    /// <summary>
    /// Base64url without padding, so the value sits in a header unescaped.
    /// </summary>
    public string Encode() =>
        Convert.ToBase64String(
                JsonSerializer.SerializeToUtf8Bytes(this, SettingsService.Json))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// Null for anything but a well-formed value — a malformed header is the same as no
    /// header.
    public static RemoteProfile? Decode(string value)
    {
        // The length cap bounds the decode work before anything is parsed.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048) return null;
        try
        {
            var padded = value.Replace('-', '+').Replace('_', '/');
            // Restores the padding that Encode trimmed. For example, a length of 10 gains 2 '='
            // and a multiple of 4 gains none.
            padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
            var parsed = JsonSerializer.Deserialize<RemoteProfile>(
                Convert.FromBase64String(padded), SettingsService.Json);
            // An empty id is rejected. The name is trimmed and cut to 40 characters, and a blank
            // name becomes "?".
            return parsed is not null && parsed.Id != Guid.Empty ? parsed with { Name = Clip(parsed.Name, 40) } : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    private static string Clip(string s, int max) =>
        string.IsNullOrWhiteSpace(s) ? "?" : s.Trim()[..Math.Min(s.Trim().Length, max)];

    /// The local profile a remote (account, profile) pair is mirrored as: the first 16
    /// bytes of a SHA-256 over both ids.
    public static Guid LocalId(Guid accountId, Guid remoteProfileId)
    {
        // Account bytes first, then profile. Swapping the order yields a different id.
        ReadOnlySpan<byte> a = accountId.ToByteArray(), p = remoteProfileId.ToByteArray();
        Span<byte> input = stackalloc byte[32];
        a.CopyTo(input);
        p.CopyTo(input[16..]);
        // A hash of the same pair always gives the same id, so repeat visits map to one local
        // profile.
        return new Guid(SHA256.HashData(input)[..16]);
    }

    /// Builds the profile sent with a forwarded call from the signed-in principal and
    /// its stored language preferences.
    public static async Task<RemoteProfile?> FromPrincipalAsync(
        MarqueeDb db, ClaimsPrincipal principal, CancellationToken ct)
    {
        // With no profile claim, no row matches and every language field falls back to its default
        // below.
        var id = principal.ProfileId() ?? Guid.Empty;
        var profile = await db.Profiles.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return new(id, principal.ProfileName(), principal.MaxAge(), principal.IsKids(),
            profile?.UiLanguage ?? "en", profile?.PreferredAudioLanguage ?? "original",
            profile?.FallbackAudioLanguage ?? "original", profile?.PreferredSubtitleLanguage ?? "en",
            profile?.FallbackSubtitleLanguage ?? "none", profile?.SubtitleMode.ToString() ?? "ForeignAudioOnly");
    }
}
