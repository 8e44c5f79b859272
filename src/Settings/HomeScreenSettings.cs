namespace Marquee.Server.Settings;

/// <summary>The instance-wide home dashboard; per user overrides come from preferences.</summary>
public sealed class HomeScreenSettings : ISettingsSection
{
    public static string Key => "homeScreen";

    public int ContinueItems { get; set; } = 20;

    /// <summary>Earlier than this stops being the home screen's business. 0 lists everything.</summary>
    public int ContinueDays { get; set; } = 90;

    /// <summary>
    /// Off by default.
    /// </summary>
    public bool ShowHero { get; set; }

    /// <summary>4 is the floor.</summary>
    public int RecentItems { get; set; } = 24;

    /// <summary>
    /// Clamps in place and returns the same instance. ContinueItems is kept to 1–100, ContinueDays
    /// to 0–3650 (0 still lists everything), and RecentItems to 4–100, so 0 becomes 4 and 500
    /// becomes 100.
    /// </summary>
    public HomeScreenSettings Normalized()
    {
        ContinueItems = Math.Clamp(ContinueItems, 1, 100);
        ContinueDays = Math.Clamp(ContinueDays, 0, 3650);
        RecentItems = Math.Clamp(RecentItems, 4, 100);
        return this;
    }
}
