using System.Collections.Concurrent;
using System.Security.Cryptography;
using Marquee.Server.Data;

namespace Marquee.Server.Auth;

/// <summary>
/// Quick Connect — sign in on a TV without a keyboard.
///
/// The TV asks for a code; the TV keeps only a long random secret. Anyone
/// signed in to the server can approve the code ("it's me"). The TV waits by
/// asking with the secret; as soon as someone approves, the TV receives its
/// device token and is done.
///
/// Held in memory: codes live ten minutes, and if the server restarts the TV
/// simply asks for a new code — no half-signed-in state can be left behind.
/// </summary>
public sealed class QuickConnect(TimeProvider clock)
{
    /// <summary>Long enough to read it out loud; short enough that a glimpsed code goes stale.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// 31 symbols over 6 places gives 31^6 ≈ 887 million codes.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789"; // without 0/O/1/I
    public const int CodeLength = 6;

    /// <summary>A cap, not a security measure — nobody legitimate has this many open.</summary>
    public const int MaxPending = 200;

    private readonly ConcurrentDictionary<string, Request> _byCode = new();

    public Request Start(string deviceName, ClientPlatform platform, string? appVersion, string? installId)
    {
        // Expired entries are swept first so they don't count toward the cap.
        Sweep();
        if (_byCode.Count >= MaxPending)
            throw new InvalidOperationException("too_many_requests");

        Request r;
        // TryAdd fails only when the code is already taken. Then code and secret are both drawn
        // anew.
        do
        {
            r = new Request
            {
                Code = NewCode(),
                Secret = AuthHelpers.NewToken(),
                DeviceName = deviceName,
                Platform = platform,
                AppVersion = appVersion,
                InstallId = installId,
                ExpiresAt = clock.GetUtcNow() + Lifetime,
            };
        } while (!_byCode.TryAdd(r.Code, r));   // the odd collision → just try again
        return r;
    }

    /// <summary>By the code as shown on the TV. Also accepts sloppy formats ("abc 123").</summary>
    public Request? Find(string code)
    {
        var c = Normalize(code);
        // Expired and already approved entries return null, so a code can't be approved twice.
        // Nothing is removed here.
        return c is not null && _byCode.TryGetValue(c, out var r) && r.ExpiresAt > clock.GetUtcNow()
            && r.Token is null ? r : null;
    }

    /// <summary>The TV checks by asking with its secret. Hits if it's still pending or has just been approved.</summary>
    public Request? Poll(string secret, out bool expired)
    {
        expired = false;
        // Entries are keyed by code, so the secret is found by scanning them all (at most
        // MaxPending). A null secret matches nothing.
        var r = _byCode.Values.FirstOrDefault(r => secret is not null && FixedEquals(r.Secret, secret));
        // An unknown secret reads as expired, same as a swept or cancelled entry.
        if (r is null) { expired = true; return null; }
        // An approved entry is still handed over after its expiry. Only unapproved ones are
        // dropped as expired.
        if (r.ExpiresAt <= clock.GetUtcNow() && r.Token is null)
        {
            _byCode.TryRemove(r.Code, out _);
            expired = true; return null;
        }
        // The token is only handed to the TV once — then the entry is gone.
        if (r.Token is not null) _byCode.TryRemove(r.Code, out _);
        return r;
    }

    public void Cancel(string secret)
    {
        // A null secret removes nothing.
        foreach (var r in _byCode.Values.Where(r => secret is not null && FixedEquals(r.Secret, secret)))
            _byCode.TryRemove(r.Code, out _);
    }

    public static string? Normalize(string? code)
    {
        if (code is null) return null;
        // Letters and digits only; uppercase — the codes contain no ambiguous versions of any of those.
        var s = new string(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        // "abc 123" becomes "ABC123". Any other length gives null. Letters outside the alphabet
        // pass through here and simply won't match.
        return s.Length == CodeLength ? s : null;
    }

    private void Sweep()
    {
        var now = clock.GetUtcNow();
        // Also drops approved entries the TV never collected once their time is up.
        foreach (var r in _byCode.Values.Where(r => r.ExpiresAt <= now))
            _byCode.TryRemove(r.Code, out _);
    }

    private static string NewCode()
        => string.Create(CodeLength, 0, (span, _) =>
        {
            for (var i = 0; i < span.Length; i++)
                span[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        });

    /// <summary>
    /// FixedTimeEquals returns false right away when the byte lengths differ.
    /// </summary>
    private static bool FixedEquals(string a, string b)
        => CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b));

    public sealed class Request
    {
        public required string Code { get; init; }
        public required string Secret { get; init; }
        public required string DeviceName { get; init; }
        public required ClientPlatform Platform { get; init; }
        public string? AppVersion { get; init; }
        public string? InstallId { get; init; }
        public required DateTimeOffset ExpiresAt { get; init; }

        /// <summary>Set on approval (the approver's personal access token). Handed to the TV once.</summary>
        public string? Token { get; set; }
        public string? ApprovedBy { get; set; }
    }
}
