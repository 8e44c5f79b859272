using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Groups;

public static class LibraryLocks
{
    /// How long an unlock lasts.
    public static readonly TimeSpan UnlockFor = TimeSpan.FromHours(4);

    /// The claim type a principal's open unlocks ride on, as library ids.
    public const string UnlockedClaim = "marquee:unlocked";
    public const string CookieName = "noflix.unlock";

    private static readonly PasswordHasher<Library> Hasher = new();

    /// <summary>
    /// Always replaced whole and never changed in place, so a reader that takes one reference sees
    /// a consistent set.
    /// </summary>
    private static volatile IReadOnlyCollection<Guid> locked = [];

    /// <summary>
    /// The outer key comes from KeyFor and is per profile and device or browser. The inner map
    /// holds library id to UTC expiry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, DateTime>> unlocks = new();

    public static IReadOnlyCollection<Guid> Locked => locked;

    public static bool IsValidPin(string? pin) =>
        pin is { Length: >= 4 and <= 6 } && pin.All(char.IsAsciiDigit);

    public static string? Hash(Library library, string pin) => Hasher.HashPassword(library, pin);

    public static bool Verify(Library library, string pin) =>
        library.PinHash is not null && Hasher.VerifyHashedPassword(library, library.PinHash, pin) != PasswordVerificationResult.Failed;

    /// Refreshes the cached set the request middleware and everything else reads: the libraries with a pin.
    public static async Task RefreshAsync(MarqueeDb db, CancellationToken ct = default) =>
        locked = (await db.Libraries.AsNoTracking().Where(l => l.PinHash != null).Select(l => l.Id).ToListAsync(ct)).ToHashSet();

    internal static void Set(IEnumerable<Guid> ids)
    {
        locked = ids.ToHashSet();
        // Clears every open unlock on every key.
        unlocks.Clear(); // no unlock survives a change of the locked set
        PinAttempts.ClearAll();
    }

    public static string? KeyFor(HttpContext http, bool create = false)
    {
        var principal = http.User;
        var profile = principal.ProfileId();
        if (profile is null) return null;

        // A signed-in device keys the unlocks by itself; otherwise a per-browser cookie does.
        if (principal.FindFirstValue("marquee:device") is { } device) return $"{profile:N}:d:{device}";

        var token = http.Request.Cookies[CookieName];
        // A missing, empty or over-long cookie gives no browser key. Only with create set is a new
        // 32-hex-character token issued.
        if (string.IsNullOrEmpty(token) || token.Length > 64)
        {
            if (!create) return null;
            token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            http.Response.Cookies.Append(CookieName, token, new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Lax,
                Secure = http.Request.IsHttps,
                IsEssential = true,
            });
        }
        // The b: and d: markers stop a browser token from matching a device id with the same text.
        return $"{profile:N}:b:{token}";
    }

    public static IReadOnlyList<Guid> UnlockedFor(string key)
    {
        if (!unlocks.TryGetValue(key, out var open)) return [];
        var now = DateTime.UtcNow;
        foreach (var (id, at) in open)
            if (at <= now || !locked.Contains(id)) open.TryRemove(id, out _);
        return [.. open.Keys];
    }

    /// The key failed pin attempts on a library are counted under, per profile.
    public static string? AttemptKey(HttpContext http, Guid library) =>
        http.User.ProfileId() is { } profile ? $"{profile:N}:{library:N}" : null;

    /// <summary>
    /// The library: prefix keeps these counters apart from other keys in PinAttempts.
    /// </summary>
    public static int RetryAfter(string key) => PinAttempts.RetryAfter($"library:{key}");
    public static void Failed(string key) => PinAttempts.Failed($"library:{key}");
    public static void ClearFailures(string key) => PinAttempts.Clear($"library:{key}");

    public static void Unlock(string key, Guid library)
    {
        PinAttempts.Clear($"library:{key}");
        // Each success restarts the window, so an unlock at 10:00 UTC lasts until 14:00.
        unlocks.GetOrAdd(key, _ => new())[library] = DateTime.UtcNow + UnlockFor;
    }

    public static void Lock(string key, Guid library)
    {
        if (unlocks.TryGetValue(key, out var open))
            open.TryRemove(library, out _);
    }

    /// The locked libraries the principal holds no unlock claim for, or null if there are none.
    public static IReadOnlyCollection<Guid>? LockedFor(ClaimsPrincipal principal)
    {
        var lockedNow = locked;
        // Null means no filtering is needed.
        if (lockedNow.Count == 0) return null;
        var open = principal.FindAll(UnlockedClaim)
            .Select(c => Guid.TryParse(c.Value, out var id) ? id : Guid.Empty).ToHashSet();
        var missing = lockedNow.Where(id => !open.Contains(id)).ToList();
        return missing.Count == 0 ? null : missing;
    }
}
