using System.Collections.Concurrent;

namespace Marquee.Server.Auth;

/// <summary>
/// Limits wrong-PIN attempts per device+account. Not per IP: on one public
/// WiFi several families might share it — one wrong code would otherwise
/// block the other. Counter resets on success and after 24 hours of quiet.
/// </summary>
public static class PinAttempts
{
    private const int MaxTries = 5;

    /// <summary>
    /// 0 means not blocked: either no entry or the block has passed. Otherwise the seconds are
    /// rounded up, so 0.2 s left gives 1.
    /// </summary>
    public static int RetryAfter(string key)
    {
        if (!tries.TryGetValue(key, out var t) || t.Until <= DateTime.UtcNow) return 0;
        return (int)Math.Ceiling((t.Until - DateTime.UtcNow).TotalSeconds);
    }

    public static IResult TooMany(int seconds) => Results.Json(
        new { error = "too_many_attempts", seconds }, statusCode: 429);

    public static void Failed(string key)
    {
        var now = DateTime.UtcNow;
        // Until is carried over, so a failure during a block never shortens it. A last failure
        // more than 24 hours back restarts the count from zero.
        tries.AddOrUpdate(key, _ => Hold(0, now, now), (_, t) =>
            Hold(t.At + ForgetFailuresAfter < now ? 0 : t.Fails, t.Until, now));
    }

    public static void Clear(string key) => tries.TryRemove(key, out _);

    // Tests only: all tries depend on the wall clock, so the test server would
    // otherwise inherit lockouts between test methods.
    internal static void ClearAll() => tries.Clear();

    /// <summary>A block on every fifth failure: 1 minute, then doubling, max 1 hour.</summary>
    internal static (int Fails, DateTime Until, DateTime At) Hold(int fails, DateTime until, DateTime now)
    {
        fails++;
        if (fails % MaxTries == 0)
        {
            // The 5th failure blocks 1 minute, the 10th 2, the 15th 4. The 35th and every fifth
            // after it get tier 6, whose 64 minutes are capped at 60. Failures in between leave
            // Until as it was.
            var tier = Math.Min(fails / MaxTries - 1, 6); // 1,2,4,8,16,32,64 min → 1 h max
            var block = TimeSpan.FromTicks(Math.Min(BlockFor.Ticks << tier, MaxBlock.Ticks));
            until = now + block;
        }
        return (fails, until, now);
    }

    private static readonly TimeSpan BlockFor = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MaxBlock = TimeSpan.FromHours(1);
    private static readonly TimeSpan ForgetFailuresAfter = TimeSpan.FromHours(24);

    private static readonly ConcurrentDictionary<string, (int Fails, DateTime Until, DateTime At)> tries = new();
}
