namespace Marquee.Server.Clients;

using Marquee.Server.Settings;

/// <summary>
/// Clamps a request to the admin's caps on it.
///
/// The cap is policy, not a preference: a phone asking for 1080p does not
/// earn it on this server.
/// </summary>
public static class ClientLimits
{
    /// <summary>
    /// The most the stream may be asked for: the smallest of the request and
    /// the admin's caps, or null where none of them sets one.
    /// </summary>
    public static int? MaxHeight(int? requested, long? fileBitrate, int? fileHeight, ClientSettings settings)
        => FitBitrate(Min(requested, settings.MaxHeight), fileBitrate, fileHeight, settings.MaxBitrateMbps);

    /// <summary>
    /// Lowers the height limit where the source's bitrate is over the cap.
    /// </summary>
    public static int? FitBitrate(int? limit, long? fileBitrate, int? fileHeight, int? maxMbps)
    {
        // With no bitrate cap, or an unknown source bitrate or one within the cap, the limit
        // passes through.
        if (maxMbps is not { } mbps) return limit;
        // The cap is in Mbps and the bitrate in bits per second: 8 Mbps compares against
        // 8,000,000.
        if (fileBitrate is not { } source || source <= mbps * 1_000_000L) return limit;

        // A height by the cap; a source no taller than that drops one step,
        // and one below 480 keeps its own height.
        var bitratePick = mbps >= 8 ? 1080 : mbps >= 4 ? 720 : 480;
        if (fileHeight is { } h && h <= bitratePick)
            bitratePick = h >= 1080 ? 720 : h > 480 ? 480 : h;
        return Min(limit, bitratePick);
    }

    /// <summary>
    /// Null means no limit, so a null side yields the other.
    /// </summary>
    private static int? Min(int? a, int? b)
        => a is null ? b : b is null ? a : Math.Min(a.Value, b.Value);
}
