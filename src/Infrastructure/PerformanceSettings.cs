using Marquee.Server.Settings;

namespace Marquee.Server.Infrastructure;

/// <summary>
/// How much memory the server is allowed to use for keeping things ready.
///
/// The same three numbers used to live in the launcher's own file, which meant two programs had to agree
/// about them and the Admin page could not show or change them. They are ordinary settings now, behind the
/// same API as everything else on that page.
/// </summary>
public sealed class PerformanceSettings : ISettingsSection
{
    public static string Key => "performance";

    public int ImageCacheMb { get; set; } = 512;
    public int DatabaseCacheMb { get; set; } = 128;
    public bool MemoryMappedDatabase { get; set; } = true;

    /// <summary>
    /// 16384 MB is 16 GiB.
    /// </summary>
    public const int MaxImageCacheMb = 16384;
    public const int MinDatabaseCacheMb = 8;
    public const int MaxDatabaseCacheMb = 2048;

    /// <summary>
    /// Bounds are inclusive. A zero image cache passes, but the database cache has a floor of 8 MB.
    /// </summary>
    public bool IsValid() =>
        ImageCacheMb is >= 0 and <= MaxImageCacheMb
        && DatabaseCacheMb is >= MinDatabaseCacheMb and <= MaxDatabaseCacheMb;
}
