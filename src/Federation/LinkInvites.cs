using System.Collections.Concurrent;
using System.Security.Cryptography;
using Marquee.Server.Federation;

namespace Marquee.Server.Federation;

/// The one-time codes that complete a federation link. Short-lived and single-use;
/// restart-volatile, which a 15-minute window tolerates.
public sealed class LinkInvites(TimeProvider time)
{
    /// How long a code stays redeemable.
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

    /// <summary>
    /// 32 symbols with no I, O, 0 or 1, so codes read aloud unambiguously.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private readonly ConcurrentDictionary<string, DateTimeOffset> _codes = new();

    public (string Code, DateTimeOffset ExpiresAt) Create()
    {
        // Pruned on each Create so unredeemed codes don't accumulate.
        Prune();
        var chars = new char[8];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        var code = $"{new string(chars, 0, 4)}-{new string(chars, 4, 4)}";
        var expiresAt = time.GetUtcNow() + Lifetime;
        _codes[code] = expiresAt;
        return (code, expiresAt);
    }

    /// Dictation-tolerant: case-insensitive, and a code typed without its hyphen still
    /// matches a stored one.
    public static string Normalize(string code)
    {
        var bare = code.Trim().ToUpperInvariant().Replace(" ", "");
        // "abcd efgh" and "ABCDEFGH" both become "ABCD-EFGH". Any other length is only trimmed and
        // upper-cased.
        return bare.Length == 8 ? $"{bare[..4]}-{bare[4..]}" : code.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// The code is removed before its expiry is checked, so it is consumed either way and a second
    /// use always fails.
    /// </summary>
    public bool TryUse(string code) =>
        !string.IsNullOrWhiteSpace(code) &&
        _codes.TryRemove(Normalize(code), out var expiry) && expiry > time.GetUtcNow();

    /// Discard an unredeemed code.
    public void Revoke(string code) => _codes.TryRemove(Normalize(code), out _);

    private void Prune()
    {
        var now = time.GetUtcNow();
        // ConcurrentDictionary allows removal while it is being enumerated.
        foreach (var (code, expiry) in _codes)
            if (expiry <= now)
                _codes.TryRemove(code, out _);
    }
}
