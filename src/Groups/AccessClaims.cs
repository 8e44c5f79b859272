/*
 * Turns a user's group access into sign-in claims and reads them back into an Access record for
 * each request. Add writes the library list as sorted, comma-joined GUIDs in "N" format and marks
 * withheld Live TV with its own claim. Libraries parses that list and drops entries that fail to
 * parse or are empty GUIDs.
 */
using System.Globalization;
using System.Security.Claims;
using Marquee.Server.Auth;

namespace Marquee.Server.Groups;

/// <summary>
/// What a session may see, as claims.
/// </summary>
public static class AccessClaims
{
    public const string LibrariesClaim = "marquee:libraries";
    public const string NoLiveTvClaim = "marquee:no-live";

    internal static void Add(List<Claim> claims, GroupAccess access)
    {
        if (access.Libraries is { } libraries)
            claims.Add(new Claim(LibrariesClaim, string.Join(',',
                libraries.Order().Select(l => l.ToString("N", CultureInfo.InvariantCulture)))));
        if (!access.LiveTv) claims.Add(new Claim(NoLiveTvClaim, "1"));
    }

    public static Access Access(this ClaimsPrincipal principal) => new(
        AuthHelpers.MaxAge(principal),
        Libraries(principal),
        LibraryLocks.LockedFor(principal));

    /// <summary>Null means no restriction.</summary>
    public static IReadOnlyList<Guid>? Libraries(this ClaimsPrincipal principal)
    {
        var raw = principal.FindFirstValue(LibrariesClaim);
        // An absent claim means no restriction. A group union with no libraries is written as an
        // empty value, which gives an empty list here, so no library is visible.
        if (raw is null) return null;
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => Guid.TryParse(v, out var id) ? id : Guid.Empty)
            .Where(g => g != Guid.Empty)
            .ToList();
    }

    /// <summary>True by default; false when a group withholds Live TV or an age limit applies.</summary>
    public static bool LiveTvAllowed(this ClaimsPrincipal principal)
        => principal.FindFirstValue(NoLiveTvClaim) is null
           && !AuthHelpers.MaxAge(principal).HasValue;
}
