/*
 * Holds the native-client options stored under the clients key, with property defaults, and a
 * Validate check that returns the first error code it finds or null when every set value is in
 * range.
 */
using Marquee.Server.Settings;
using Marquee.Server.Updates;

namespace Marquee.Server.Clients;

/// <summary>Controls the native clients.</summary>
public sealed class ClientSettings : ISettingsSection
{
    public static string Key => "clients";

    /// <summary>"original" for full quality, otherwise a height in pixels.</summary>
    public string DefaultQuality { get; set; } = "original";

    /// <summary>
    /// Null means no limit, and Validate bounds any value that is set.
    /// </summary>
    public int? MaxHeight { get; set; }
    public int? MaxBitrateMbps { get; set; }

    public ConnectionPolicy ConnectionPolicy { get; set; } = ConnectionPolicy.SecureOutsideHome;
    public bool QuickConnect { get; set; } = true;
    public UpdateChannel DefaultChannel { get; set; }
    public bool LockChannel { get; set; }
    public bool PublicDownloads { get; set; } = true;

    /// <summary>
    /// Heights must be 240–4320 and bitrates 1–400, both inclusive. DefaultQuality must be exactly
    /// "original" (case-sensitive) or an integer height in the same range, so 1080 passes while
    /// Original and 4k fail.
    /// </summary>
    public static string? Validate(ClientSettings s)
    {
        if (s.MaxHeight is { } h && h is < 240 or > 4320)
            return "invalid_max_height";
        if (s.MaxBitrateMbps is { } m && m is < 1 or > 400)
            return "invalid_max_bitrate";
        if (s.DefaultQuality != "original" &&
            (!int.TryParse(s.DefaultQuality, out var q) || q is < 240 or > 4320))
            return "invalid_default_quality";
        return null;
    }
}
